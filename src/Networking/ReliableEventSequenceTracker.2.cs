using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>
/// Modular ordering for authenticated reliable events. Peer IDs may be
/// reused, so callers must remove the tracker when a connection closes.
/// Arbitrary forward jumps are rejected because UInt32 otherwise wrongly
/// appears to move "forward" from high to low.
/// </summary>
public sealed class ReliableEventSequenceTracker
{
    private const uint MaximumForwardSequenceJump = 8192u;
    private readonly Dictionary<uint, uint> lastSequenceByPeer
        = new Dictionary<uint, uint>();

    public bool TryAccept(uint peerId, uint sequence)
    {
        if (peerId == 0 || sequence == 0)
            return false;
        uint previous;
        // The first sequence from a peer is accepted whatever its value.
        if (lastSequenceByPeer.TryGetValue(peerId, out previous))
        {
            // Unsigned subtraction wraps, so 3 after 0xFFFFFFFE is a forward step of 5. A replayed
            // or older sequence gives 0 or a huge difference and is refused.
            uint difference = sequence - previous;
            if (difference == 0
                || difference > MaximumForwardSequenceJump)
            {
                return false;
            }
        }
        lastSequenceByPeer[peerId] = sequence;
        return true;
    }

    public void Remove(uint peerId)
    {
        lastSequenceByPeer.Remove(peerId);
    }

    public void Clear()
    {
        lastSequenceByPeer.Clear();
    }
}
