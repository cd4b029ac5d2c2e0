/*
 * Keeps the latest arrival time for each player id and judges whether that time lies within a
 * given age of now. Both Record and IsFresh ignore player id 0, negative times, and NaN or
 * infinite values.
 */
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Records when each player's last snapshot arrived and answers whether
    /// it is still recent enough to use.
    /// </summary>
    public sealed class SnapshotFreshnessTracker
    {
        private readonly Dictionary<uint, float> receivedAtByPlayer =
            new Dictionary<uint, float>();

        public void Record(uint playerId, float now)
        {
            if (playerId == 0 || !Finite(now) || now < 0.0f)
                return;
            receivedAtByPlayer[playerId] = now;
        }

        public bool IsFresh(uint playerId, float now, float maximumAgeSeconds)
        {
            if (playerId == 0 || !Finite(now) || now < 0.0f ||
                !Finite(maximumAgeSeconds) || maximumAgeSeconds < 0.0f ||
                !receivedAtByPlayer.TryGetValue(playerId, out float receivedAt))
                return false;
            // Example: a record at 10.0 checked at 10.4 with a limit of 0.5 gives age 0.4 and
            // true. A time earlier than the record gives a negative age and false.
            float age = now - receivedAt;
            return age >= 0.0f && age <= maximumAgeSeconds;
        }

        public void Remove(uint playerId) { receivedAtByPlayer.Remove(playerId); }
        public void Clear() { receivedAtByPlayer.Clear(); }

        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
