/*
 * Keeps the most recent non-negative latency samples up to a fixed capacity, discarding the oldest
 * first, and reports their 95th percentile by nearest rank on a sorted copy.
 */
using System;
using System.Collections.Generic;
namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class LatencyWindow
    {
        private readonly Queue<int> samples;
        private readonly int capacity;

        public LatencyWindow(int capacity = 128)
        {
            if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
            samples = new Queue<int>(capacity);
        }

        public int Count { get { return samples.Count; } }

        /// <summary>
        /// Negative samples are ignored; when full, the oldest samples are evicted before the new
        /// one is added.
        /// </summary>
        public void Add(int milliseconds)
        {
            if (milliseconds < 0) return;
            while (samples.Count >= capacity) samples.Dequeue();
            samples.Enqueue(milliseconds);
        }

        public int Percentile95
        {
            get
            {
                if (samples.Count == 0) return 0;
                var ordered = new List<int>(samples);
                ordered.Sort();
                // Nearest rank: with 128 samples, ceil(121.6) - 1 = 121, the 122nd smallest; with
                // one sample the index is 0.
                int rank = (int)Math.Ceiling(ordered.Count * 0.95d) - 1;
                return ordered[Math.Max(0, Math.Min(rank, ordered.Count - 1))];
            }
        }

        public void Clear() { samples.Clear(); }
    }
}
