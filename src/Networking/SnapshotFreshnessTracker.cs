/*
 * Keeps the time each player's last snapshot arrived and answers whether it is recent enough.
 * Record ignores player 0 and non-finite or negative times. IsFresh returns false for those, for
 * unknown players, and for a negative or non-finite limit.
 */
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class SnapshotFreshnessTracker
    {
        private readonly Dictionary<uint, float> receivedAtByPlayer = new Dictionary<uint, float>();

        public void Record(uint playerId, float now)
        {
            if (playerId == 0 || !Finite(now) || now < 0) return;
            receivedAtByPlayer[playerId] = now;
        }

        public bool IsFresh(uint playerId, float now, float maximumAgeSeconds)
        {
            float recordedAt;
            if (playerId == 0 || !Finite(now) || now < 0 || !Finite(maximumAgeSeconds) || maximumAgeSeconds < 0 || !receivedAtByPlayer.TryGetValue(playerId, out recordedAt)) return false;
            // Recorded at 10.0 and asked at 10.4 with limit 0.5 gives true; asked at 9.0 the age
            // is negative and gives false.
            float age = now - recordedAt;
            return age >= 0 && age <= maximumAgeSeconds;
        }

        public void Remove(uint playerId) { receivedAtByPlayer.Remove(playerId); }
        public void Clear() { receivedAtByPlayer.Clear(); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
