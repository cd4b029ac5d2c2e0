/*
 * Keeps a bounded first-in, first-out queue of effect states tagged by owner and drains it under a
 * per-call budget while keeping each owner's entries in order. Process makes one pass over the
 * entries present at the start. Entries older than maximumAge are dropped. Entries past the
 * budget, or behind a deferred or failed entry of the same owner, go back to the tail. The blocked
 * set stops a later entry from running ahead of an earlier one from that owner.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class OrderedEffectQueue<T> where T : class
    {
        private struct Entry
        {
            internal uint Owner;
            internal T State;
            internal float Received;
        }

        private readonly Queue<Entry> entries;
        private readonly int capacity;
        private readonly HashSet<uint> blocked = new HashSet<uint>();

        internal OrderedEffectQueue(int capacity)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
            entries = new Queue<Entry>(capacity);
        }

        internal int Count { get { return entries.Count; } }

        internal bool Enqueue(uint owner, T state, float now)
        {
            // Owner 0 and null states are refused. A full queue returns false rather than evicting
            // an older entry.
            if (owner == 0 || state == null || entries.Count >= capacity) return false;
            entries.Enqueue(new Entry { Owner = owner, State = state, Received = now });
            return true;
        }

        internal void Clear() { entries.Clear(); blocked.Clear(); }

        internal int Process(float now, float maximumAge, int budget, Func<T, bool> apply)
        {
            blocked.Clear();
            // Only the entries present at the start are visited, so entries requeued during this
            // pass are not seen again until the next call.
            int remaining = entries.Count;
            int processed = 0;
            while (remaining-- > 0)
            {
                Entry entry = entries.Dequeue();
                // Stale entries are discarded even when the budget is already spent. An entry
                // exactly maximumAge old is kept.
                if (now - entry.Received > maximumAge) continue;
                if (processed >= budget || blocked.Contains(entry.Owner))
                {
                    blocked.Add(entry.Owner);
                    entries.Enqueue(entry);
                    continue;
                }
                // Counts attempts, so a failed apply still uses budget. For example, with budget 1
                // and entries A1, B1, A2: A1 is applied, then B1 and A2 are requeued.
                ++processed;
                if (!apply(entry.State))
                {
                    blocked.Add(entry.Owner);
                    entries.Enqueue(entry);
                }
            }
            return processed;
        }
    }
}
