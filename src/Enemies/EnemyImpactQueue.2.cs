/*
 * Keeps at most 64 values in first-in, first-out order. Enqueuing at capacity drops the oldest
 * value first.
 */
namespace ULTRAKILL.Bloodlink.Enemies;

/// <summary>A bounded queue that preserves only recent impact notifications.</summary>
internal sealed class EnemyImpactQueue<T>
{
    internal const int Capacity = 64;
    private readonly System.Collections.Generic.Queue<T> events = new();

    internal void Enqueue(T value)
    {
        // For example, the 65th enqueue without any dequeue discards the first value.
        if (events.Count >= Capacity) events.Dequeue();
        events.Enqueue(value);
    }

    internal bool TryDequeue(out T value)
    {
        if (events.Count == 0)
        {
            value = default;
            return false;
        }
        value = events.Dequeue();
        return true;
    }
}
