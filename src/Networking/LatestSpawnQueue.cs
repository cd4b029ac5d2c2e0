/*
 * Buffers pending spawn states keyed by a nonzero id, keeping only the newest frame for each id
 * and handing them out in the order the ids first arrived. order holds one entry per id in
 * entries, and TryTake removes from both, so the two stay in step as long as only these methods
 * change them.
 */
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    // Keeps at most one unresolved spawn per logical ID.
    internal sealed class LatestSpawnQueue<T> where T : class
    {
        private sealed class Entry
        {
            internal uint Frame;
            /// <summary>
            /// Receive time, compared against maximumAge in TryTake.
            /// </summary>
            internal float Received;
            internal T State;
        }

        private readonly int capacity;
        private readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
        private readonly Queue<uint> order = new Queue<uint>();

        internal LatestSpawnQueue(int capacity)
        {
            if (capacity < 1) throw new System.ArgumentOutOfRangeException("capacity");
            this.capacity = capacity;
        }

        internal int Count { get { return entries.Count; } }
        internal void Clear() { entries.Clear(); order.Clear(); }

        internal bool Enqueue(uint id, uint frame, T state, float now)
        {
            if (id == 0 || frame == 0 || state == null) return false;
            Entry existing;
            if (entries.TryGetValue(id, out existing))
            {
                // Frames are compared by wrapping difference: an equal or older frame is ignored,
                // while frame 1 after 0xFFFFFFFF counts as newer because the difference is 2. A
                // newer state keeps the id's place in the queue and refreshes its receive time.
                if ((int)(frame - existing.Frame) <= 0) return false;
                existing.Frame = frame; existing.State = state; existing.Received = now;
                return true;
            }
            // When full, new ids are refused rather than evicting old ones; updates to ids already
            // held still succeed.
            if (entries.Count >= capacity) return false;
            entries[id] = new Entry { Frame = frame, State = state, Received = now };
            order.Enqueue(id);
            return true;
        }

        internal bool TryTake(float now, float maximumAge, out T state)
        {
            while (order.Count > 0)
            {
                uint id = order.Dequeue();
                Entry entry = entries[id];
                entries.Remove(id);
                // Entries older than maximumAge are discarded as the loop passes them, so one call
                // may drop several before returning a fresh one.
                if (now - entry.Received <= maximumAge) { state = entry.State; return true; }
            }
            state = null; return false;
        }
    }
}
