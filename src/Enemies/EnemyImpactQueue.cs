using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Bounded queue of recently detected impacts; when full, the oldest entry
    /// is dropped.
    /// </summary>
    internal sealed class EnemyImpactQueue<T>
    {
        internal const int Capacity = 64;
        private readonly Queue<T> events = new Queue<T>();

        internal void Enqueue(T value)
        {
            // At 64 entries the oldest is removed first, so the newest impact is always kept.
            if (events.Count >= Capacity) events.Dequeue();
            events.Enqueue(value);
        }

        internal bool TryDequeue(out T value)
        {
            // An empty queue yields default(T) and false.
            if (events.Count == 0) { value = default(T); return false; }
            value = events.Dequeue();
            return true;
        }
    }
}
