/*
 * Keeps the most recent latency samples up to a fixed capacity and reports their 95th percentile.
 * Add evicts the oldest samples first, and the percentile is re-sorted from a copy only when
 * samples changed since the last read.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Small fixed-capacity latency aggregator.</summary>
    public sealed class LatencyWindow
    {
        private readonly Queue<int> samples;
        private readonly int capacity;
        private readonly List<int> ordered;
        /// <summary>
        /// dirty marks percentile95 as stale; Add sets it, and the getter clears it after
        /// recomputing.
        /// </summary>
        private bool dirty;
        private int percentile95;

        public LatencyWindow(int capacity = 128)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            this.capacity = capacity;
            samples = new Queue<int>(capacity);
            ordered = new List<int>(capacity);
        }

        public int Count { get { return samples.Count; } }

        public void Add(int milliseconds)
        {
            // Negative samples are dropped without marking the cache stale.
            if (milliseconds < 0) return;
            while (samples.Count >= capacity) samples.Dequeue();
            samples.Enqueue(milliseconds);
            dirty = true;
        }

        /// <summary>The value whose rank is ceil(0.95*n), a true p95 latency sample.</summary>
        public int Percentile95
        {
            get
            {
                if (samples.Count == 0) return 0;
                if (!dirty) return percentile95;
                ordered.Clear();
                foreach (int value in samples) ordered.Add(value);
                ordered.Sort();
                // This is the zero-based index of the ceil(0.95 n)-th smallest value: 10 samples
                // give index 9, the largest, and 128 samples give ceil(121.6) - 1 = 121.
                int rank = (int)Math.Ceiling(ordered.Count * 0.95) - 1;
                percentile95 = ordered[Math.Max(0, Math.Min(rank, ordered.Count - 1))];
                dirty = false;
                return percentile95;
            }
        }

        public void Clear()
        {
            // Clears the cache as well, so Percentile95 reads 0 until a new sample arrives.
            samples.Clear(); ordered.Clear(); dirty = false; percentile95 = 0;
        }
    }
}
