using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Accepts a reliable event from a peer only when its sequence moves forward by a bounded step.
    public sealed class ReliableEventSequenceTracker
    {
        // A forged, maximal sequence cannot poison one registered peer by making every
        // valid sequence compare as old.
        const uint MaximumForwardSequenceJump=8192;
        readonly Dictionary<uint,uint> lastSequenceByPeer=new Dictionary<uint,uint>();
                /// <summary>
                /// A peer's first nonzero sequence is always accepted. After that the step is taken
                /// with wraparound: previous 4294967290 and sequence 3 give forward 9, which is
                /// accepted. A rejected jump leaves the stored value unchanged.
                /// </summary>
                public bool TryAccept(uint peerId,uint sequence)
        {
            if(peerId==0||sequence==0)return false;

            uint previous;
            if(lastSequenceByPeer.TryGetValue(peerId,out previous))
            {
                uint forward=unchecked(sequence-previous);
                // Zero/backward is discarded; the rejected forged maximum cannot strand valid traffic.
                if(forward==0||forward>MaximumForwardSequenceJump)return false;
            }

            lastSequenceByPeer[peerId]=sequence;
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
}
