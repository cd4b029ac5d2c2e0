/*
 * Throttles requests per player with a token bucket keyed by player id. A player's first call
 * creates a full bucket. Each call first refills tokens in proportion to the time since the last
 * update, capped at capacity, then spends one token if at least one is available. Buckets persist
 * until Remove or Clear is called.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class DamageRequestRateLimiter
    {
        private readonly float capacity;
        private readonly float refillPerSecond;
        private readonly Dictionary<uint, Bucket> buckets =
            new Dictionary<uint, Bucket>();

        /// <summary>
        /// With the defaults, a new player can send 64 requests at once, then about 120 per second.
        /// A drained bucket holds 60 tokens again half a second later.
        /// </summary>
        public DamageRequestRateLimiter(float capacity = 64f,
            float refillPerSecond = 120f)
        {
            if (capacity < 1f || refillPerSecond <= 0f)
            {
                throw new ArgumentOutOfRangeException();
            }
            this.capacity = capacity;
            this.refillPerSecond = refillPerSecond;
        }

        public bool TryAccept(uint playerId, float now)
        {
            // Player id 0 and negative or non-finite times are refused without creating a bucket.
            if (playerId == 0 || float.IsNaN(now) || float.IsInfinity(now) || now < 0f)
            {
                return false;
            }
            Bucket bucket;
            if (!buckets.TryGetValue(playerId, out bucket))
            {
                bucket = new Bucket { Tokens = capacity, UpdatedAt = now };
                buckets.Add(playerId, bucket);
            }
            // A time earlier than the last update refills nothing. The next line keeps UpdatedAt
            // from moving backward.
            float elapsed = Math.Max(0f, now - bucket.UpdatedAt);
            bucket.Tokens = Math.Min(capacity, bucket.Tokens + elapsed * refillPerSecond);
            bucket.UpdatedAt = Math.Max(bucket.UpdatedAt, now);
            // Fractional tokens carry over between calls; a request needs one whole token.
            if (bucket.Tokens < 1f)
            {
                return false;
            }
            bucket.Tokens -= 1f;
            return true;
        }

        public void Remove(uint playerId)
        {
            buckets.Remove(playerId);
        }

        public void Clear()
        {
            buckets.Clear();
        }

        private sealed class Bucket
        {
            public float Tokens;
            public float UpdatedAt;
        }
    }
}
