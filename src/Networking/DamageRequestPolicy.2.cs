/*
 * Decides whether a client-reported enemy hit is plausible before the host accepts it, and
 * throttles how often each player may send such requests. Weapon names are normalized by trimming
 * and removing one trailing "(Clone)". They are then matched by family prefix, except the fist,
 * which must match exactly. IsValid bounds damage, critical multiplier, force and hit position per
 * weapon and, for fists, per hitter. IsValidHitterForWeapon separately checks which hitter
 * identities each family may report. DamageRequestRateLimiter keeps one token bucket per player
 * id, refilled from caller-supplied timestamps.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Bounds client-reported damage requests by weapon, hitter, damage, force and hit position.
    /// </summary>
    public static class DamageRequestPolicy
    {
        public const float MaximumDamageMultiplier = 25f;
        public const float MaximumCriticalMultiplier = 5f;
        public const float MaximumForceMagnitude = 20000f;
        public const float MaximumWorldCoordinate = 100000f;

        public static bool IsValid(uint enemyId, string weaponName, float multiplier,
            float criticalMultiplier, bool ignoreEnemyDamageScale, float forceX,
            float forceY, float forceZ, float hitX, float hitY, float hitZ,
            string hitter = null)
        {
            // Rejects zero enemy ids and blank or over-48-character weapon names before any
            // normalization.
            if (enemyId == 0 || string.IsNullOrWhiteSpace(weaponName) || weaponName.Length > 48)
                return false;
            string normalizedWeapon = NormalizeWeaponName(weaponName);
            float maxDamage = GetMaximumDamageMultiplier(normalizedWeapon);
            float maxForce = MaximumForceMagnitude;
            // Fist limits depend on the hitter and replace the family defaults; an unknown or null
            // hitter with a fist is always invalid. The heavy punch reuses the world-coordinate
            // constant as its force cap, allowing 100000.
            if (IsFistWeapon(weaponName))
            {
                if (hitter == "punch") { maxDamage = 1f; maxForce = 25000f; }
                else if (hitter == "heavypunch") { maxDamage = 2.5f; maxForce = MaximumWorldCoordinate; }
                else if (hitter == "drillpunch") { maxDamage = 10f; maxForce = 1000f; }
                else return false;
            }
            // Only the revolver and rail families, or any weapon with the coin hitter, may report
            // a critical multiplier, capped at 5; for everything else the cap is 0, so any
            // positive value fails.
            float maxCriticalDamage = normalizedWeapon.StartsWith("Revolver", StringComparison.Ordinal)
                || normalizedWeapon.StartsWith("Railcannon", StringComparison.Ordinal)
                || normalizedWeapon.StartsWith("Railgun", StringComparison.Ordinal)
                || hitter == "coin" ? MaximumCriticalMultiplier : 0f;
            // The global cap of 25 is checked first and the per-weapon cap below it; e.g. a
            // "Revolver(Clone)" request with multiplier 15 passes this test but fails against the
            // revolver cap of 12.
            if (!Finite(multiplier) || multiplier < 0f || multiplier > MaximumDamageMultiplier
                || !Finite(criticalMultiplier) || criticalMultiplier < 0f
                || criticalMultiplier > maxCriticalDamage)
                return false;
            if (multiplier > maxDamage) return false;
            // Magnitudes are compared squared: force (3000, 4000, 0) has a squared length of
            // 25,000,000, within 20000² = 400,000,000.
            if (!Finite(forceX) || !Finite(forceY) || !Finite(forceZ)
                || (forceX * forceX + forceY * forceY + forceZ * forceZ)
                    > maxForce * maxForce)
                return false;
            // The hit point must lie within 100000 units of the world origin.
            if (!Finite(hitX) || !Finite(hitY) || !Finite(hitZ)
                || (hitX * hitX + hitY * hitY + hitZ * hitZ)
                    > MaximumWorldCoordinate * MaximumWorldCoordinate)
                return false;
            return true;
        }

        /// <summary>Strict, case-sensitive identity used to ensure a peer is using the reported weapon.</summary>
        public static bool IsSelectedWeapon(string requestedWeapon, string selectedWeapon)
        {
            // Equality is exact after normalization, so "Revolver(Clone)" matches "Revolver" but
            // "revolver" or "Revolver Alt" does not.
            if (string.IsNullOrWhiteSpace(requestedWeapon) || string.IsNullOrWhiteSpace(selectedWeapon))
                return false;
            return string.Equals(NormalizeWeaponName(requestedWeapon), NormalizeWeaponName(selectedWeapon),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a hit point lies no farther than the given distance from the target.
        /// </summary>
        public static bool IsImpactNearTarget(float hitX, float hitY, float hitZ,
            float targetX, float targetY, float targetZ, float maximumDistance)
        {
            if (!Finite(hitX) || !Finite(hitY) || !Finite(hitZ)
                || !Finite(targetX) || !Finite(targetY) || !Finite(targetZ)
                || !Finite(maximumDistance) || maximumDistance < 0f)
                return false;
            // Squared distance is compared against the squared limit; a limit of 0 accepts only a
            // hit exactly on the target.
            float dx = hitX - targetX; float dy = hitY - targetY; float dz = hitZ - targetZ;
            return dx * dx + dy * dy + dz * dz <= maximumDistance * maximumDistance;
        }

        /// <summary>
        /// Accepts the native networked damage identities used by each supported
        /// weapon or limb. Empty identities are accepted for supported weapons.
        /// </summary>
        public static bool IsValidHitterForWeapon(string weaponName, string hitter)
        {
            string name = NormalizeWeaponName(weaponName);
            // The fist check runs before the empty-hitter shortcut, so a fist request always needs
            // one of the three punch hitters.
            if (IsFistWeapon(name))
            {
                return hitter == "punch" || hitter == "heavypunch" || hitter == "drillpunch";
            }
            if (string.IsNullOrEmpty(hitter))
                return IsSupportedWeaponName(name);
            // Overlong hitters are rejected before any family comparison.
            if (hitter.Length > 32)
                return false;
            if (name.StartsWith("Revolver", StringComparison.Ordinal))
            {
                return hitter == "revolver" || hitter == "coin" || hitter == "explosion" || hitter == "ffexplosion";
            }
            if (name.StartsWith("Shotgun", StringComparison.Ordinal))
            {
                return hitter == "shotgun" || hitter == "shotgunzone" || hitter == "hammer"
                    || hitter == "hammerzone" || hitter == "chainsaw"
                    || hitter == "chainsawbounce" || hitter == "chainsawzone"
                    || hitter == "explosion" || hitter == "ffexplosion";
            }
            if (name.StartsWith("Railcannon", StringComparison.Ordinal)
                || name.StartsWith("Railgun", StringComparison.Ordinal))
            {
                return hitter == "railcannon" || hitter == "lightningbolt" || hitter == "harpoon"
                    || hitter == "drill" || hitter == "explosion" || hitter == "ffexplosion";
            }
            if (name.StartsWith("Nailgun", StringComparison.Ordinal))
            {
                return hitter == "nail" || hitter == "sawblade" || hitter == "chainsawprojectile"
                    || hitter == "drill"
                    || hitter == "zap" || hitter == "zapper" || hitter == "explosion" || hitter == "ffexplosion";
            }
            // Both spellings of the rocket launcher family are recognized, and the heavy punch is
            // also accepted for it.
            if (name.StartsWith("RocketLauncher", StringComparison.Ordinal)
                || name.StartsWith("Rocket Launcher", StringComparison.Ordinal))
            {
                return hitter == "rocket" || hitter == "cannonball" || hitter == "explosion"
                    || hitter == "ffexplosion" || hitter == "heavypunch";
            }
            // A name outside every listed family, including a blank name normalized to empty,
            // rejects any non-empty hitter.
            return false;
        }

        public static bool IsSupportedWeaponName(string weaponName)
        {
            string name = NormalizeWeaponName(weaponName);
            // Family membership is by prefix, so any name beginning with a family word counts,
            // while the fist needs an exact match.
            return IsFistWeapon(name) || name.StartsWith("Revolver", StringComparison.Ordinal)
                || name.StartsWith("Shotgun", StringComparison.Ordinal)
                || name.StartsWith("Railcannon", StringComparison.Ordinal)
                || name.StartsWith("Railgun", StringComparison.Ordinal)
                || name.StartsWith("Nailgun", StringComparison.Ordinal)
                || name.StartsWith("RocketLauncher", StringComparison.Ordinal)
                || name.StartsWith("Rocket Launcher", StringComparison.Ordinal);
        }

        /// <summary>Fist identity is exact, while projectile identities are accepted by family.</summary>
        public static bool IsFistWeapon(string weaponName)
        {
            return string.Equals(NormalizeWeaponName(weaponName), "Fist", StringComparison.Ordinal);
        }

        /// <summary>Only these hitters can occur without an equipped weapon request.</summary>
        public static bool IsFistHitter(string hitter)
        {
            return hitter == "punch" || hitter == "heavypunch" || hitter == "drillpunch";
        }

        /// <summary>Weaponless damage is accepted for fist hitters only.</summary>
        public static bool CanRelayWeaponlessDamage(string hitter)
        {
            return IsFistHitter(hitter);
        }

        /// <summary>
        /// Returns empty for null or whitespace, so callers' StartsWith tests simply fail. Only one
        /// trailing "(Clone)" is removed and the result is not trimmed again, so "Revolver (Clone)"
        /// becomes "Revolver " with a trailing space.
        /// </summary>
        private static string NormalizeWeaponName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            string value = name.Trim();
            const string cloneSuffix = "(Clone)";
            return value.EndsWith(cloneSuffix, StringComparison.Ordinal)
                ? value.Substring(0, value.Length - cloneSuffix.Length)
                : value;
        }

        /// <summary>
        /// The revolver family is capped at 12, the other listed families at 20, and anything else
        /// falls back to the global 25, which IsValid overrides for fists.
        /// </summary>
        private static float GetMaximumDamageMultiplier(string weaponName)
        {
            if (weaponName.StartsWith("Revolver", StringComparison.Ordinal))
                return 12f;
            if (weaponName.StartsWith("Shotgun", StringComparison.Ordinal))
                return 20f;
            if (weaponName.StartsWith("Railcannon", StringComparison.Ordinal)
                || weaponName.StartsWith("Railgun", StringComparison.Ordinal))
                return 20f;
            if (weaponName.StartsWith("Nailgun", StringComparison.Ordinal))
                return 20f;
            if (weaponName.StartsWith("RocketLauncher", StringComparison.Ordinal)
                || weaponName.StartsWith("Rocket Launcher", StringComparison.Ordinal))
                return 20f;
            return MaximumDamageMultiplier;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>Limits each peer's damage requests with a token bucket.</summary>
    public sealed class DamageRequestRateLimiter
    {
        /// <summary>
        /// Tokens may be fractional; UpdatedAt holds the latest timestamp seen for the player.
        /// </summary>
        private sealed class Bucket { public float Tokens; public float UpdatedAt; }
        private readonly float capacity;
        private readonly float refillPerSecond;
        /// <summary>
        /// One entry per nonzero player id that has called TryAccept with a valid time; entries
        /// persist until Remove or Clear.
        /// </summary>
        private readonly Dictionary<uint, Bucket> buckets = new Dictionary<uint, Bucket>();

        public DamageRequestRateLimiter(float capacity = 64f, float refillPerSecond = 120f)
        {
            // A capacity below 1 could never pay the one-token cost of a request.
            if (capacity < 1f || refillPerSecond <= 0f) throw new ArgumentOutOfRangeException();
            this.capacity = capacity; this.refillPerSecond = refillPerSecond;
        }

        /// <summary>
        /// Refills the bucket for the time since the latest seen timestamp, then spends one token;
        /// a new player starts with a full bucket. With the defaults, 64 requests at t=0 empty the
        /// bucket, and at t=0.05 it holds 6 tokens again (0.05 × 120).
        /// </summary>
        public bool TryAccept(uint playerId, float now)
        {
            if (playerId == 0 || float.IsNaN(now) || float.IsInfinity(now) || now < 0f)
                return false;
            Bucket bucket;
            if (!buckets.TryGetValue(playerId, out bucket))
            { bucket = new Bucket { Tokens = capacity, UpdatedAt = now }; buckets.Add(playerId, bucket); }
            float elapsed = Math.Max(0f, now - bucket.UpdatedAt);
            bucket.Tokens = Math.Min(capacity, bucket.Tokens + elapsed * refillPerSecond);
            // Decreasing elapsed time cannot subtract previously earned tokens.
            bucket.UpdatedAt = Math.Max(bucket.UpdatedAt, now);
            // A refused request spends nothing, but the refill and the timestamp have already been
            // updated.
            if (bucket.Tokens < 1f) return false;
            bucket.Tokens -= 1f;
            return true;
        }

        /// <summary>
        /// Forgetting a player means its next request starts with a full bucket.
        /// </summary>
        public void Remove(uint playerId) { buckets.Remove(playerId); }
        public void Clear() { buckets.Clear(); }
    }
}
