using System;

namespace ULTRAKILL.Bloodlink.Networking;

/// <summary>Small, allocation-free idempotency window shared by entity receivers.</summary>
internal sealed class AttackRevisionWindow
{
    /// <summary>
    /// Slots are indexed by id % 8192, so ids 8192 apart share a slot and the later one overwrites
    /// the earlier.
    /// </summary>
    private const int Capacity = 8192;
    private readonly uint[] ids = new uint[Capacity];
    private readonly uint[] revisions = new uint[Capacity];
    private uint newest;

    internal bool Accept(uint id, uint revision)
    {
        // Zero marks an empty slot, so a zero id or revision is never accepted.
        if (id == 0 || revision == 0)
        {
            return false;
        }

        // IDs that fall a full window behind the newest one can no longer be
        // tracked reliably, so they are rejected.
        if (newest != 0 && unchecked((int)(id - newest)) <= 0 && newest - id >= Capacity)
        {
            return false;
        }

        int slot = (int)(id % Capacity);
        // A repeated or older revision for the same id is rejected: revision 5 after 5, or 4 after
        // 5.
        if (ids[slot] == id && unchecked((int)(revision - revisions[slot])) <= 0)
        {
            return false;
        }

        if (newest == 0 || unchecked((int)(id - newest)) > 0)
        {
            newest = id;
        }
        ids[slot] = id;
        revisions[slot] = revision;
        return true;
    }

    internal void Clear()
    {
        Array.Clear(ids, 0, ids.Length);
        Array.Clear(revisions, 0, revisions.Length);
        newest = 0;
    }
}
