/*
 * Checks client hit requests before the host applies damage, using no state of its own. IsValid
 * bounds the enemy id, weapon name, damage and critical multipliers, knockback force and hit
 * point. Its limits come from the normalized weapon name and, for the fist, from the hitter
 * string. The other public checks each cover one separate question: whether the requested weapon
 * matches the selected one, whether an impact lies near its target, and whether a hitter belongs
 * to a weapon family. Every weapon-name comparison first trims the name and strips a trailing
 * "(Clone)", then compares ordinally.
 */
using System;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Checks untrusted hit requests before the host applies them.
    /// </summary>
    public static class DamageRequestPolicy
    {
        /// <summary>
        /// Global ceiling on the damage multiplier. Every per-weapon and per-hitter limit used in
        /// IsValid is at or below it, so both checks apply.
        /// </summary>
        public const float MaximumDamageMultiplier = 25f;
        /// <summary>
        /// Critical ceiling for revolver, railcannon, railgun and coin hits. Every other request
        /// gets a critical limit of 0.
        /// </summary>
        public const float MaximumCriticalMultiplier = 5f;
        /// <summary>
        /// Default knockback cap, compared against the force vector's length through squared
        /// values.
        /// </summary>
        public const float MaximumForceMagnitude = 20000f;
        /// <summary>
        /// Its square, 1e10, is the literal bound IsValid puts on the hit point's squared distance
        /// from the origin. It also serves as the heavypunch force cap.
        /// </summary>
        public const float MaximumWorldCoordinate = 100000f;

        public static bool IsValid(uint enemyId, string weaponName, float multiplier,
            float criticalMultiplier, bool ignoreEnemyDamageScale,
            float forceX, float forceY, float forceZ,
            float hitX, float hitY, float hitZ, string hitter = null)
        {
            // The 48-character limit applies to the raw name, before trimming or "(Clone)"
            // removal.
            if (enemyId == 0 || string.IsNullOrWhiteSpace(weaponName) ||
                weaponName.Length > 48)
            {
                return false;
            }

            string canonical = NormalizeWeaponName(weaponName);
            // "Fist" matches no prefix, so it gets the default 25 here; the fist branch below
            // always replaces it.
            float damageLimit = GetMaximumDamageMultiplier(canonical);
            float forceLimit = MaximumForceMagnitude;
            // A fist request must name one of three punch hitters. Each hitter replaces both the
            // damage cap and the force cap, and any other hitter, including null, is rejected.
            if (IsFistWeapon(weaponName))
            {
                if (hitter == "punch")
                {
                    damageLimit = 1f;
                    forceLimit = 25000f;
                }
                else if (hitter == "heavypunch")
                {
                    damageLimit = 2.5f;
                    forceLimit = MaximumWorldCoordinate;
                }
                else if (hitter == "drillpunch")
                {
                    damageLimit = 10f;
                    forceLimit = 1000f;
                }
                else
                {
                    return false;
                }
            }
            // The conditional operator binds looser than ||, so the whole chain picks 5 or 0. A
            // "coin" hitter earns critical room whatever the weapon. For example, a Shotgun
            // request with critical multiplier 0.5 fails because its limit is 0.
            float criticalLimit = canonical.StartsWith(
                    "Revolver", StringComparison.Ordinal) ||
                canonical.StartsWith("Railcannon", StringComparison.Ordinal) ||
                canonical.StartsWith("Railgun", StringComparison.Ordinal) ||
                hitter == "coin" ? MaximumCriticalMultiplier : 0f;
            // NaN fails every comparison, so finiteness must be tested explicitly before the range
            // checks mean anything.
            if (!Finite(multiplier) || multiplier < 0f ||
                multiplier > MaximumDamageMultiplier ||
                !Finite(criticalMultiplier) || criticalMultiplier < 0f ||
                criticalMultiplier > criticalLimit)
            {
                return false;
            }
            // A Revolver request with multiplier 15 passes the global cap of 25 but fails here
            // against its own limit of 12.
            if (multiplier > damageLimit)
            {
                return false;
            }

            // Squared lengths avoid a square root. For example, force (3000, 4000, 0) has length
            // 5000: it passes the default 20000 cap but fails the drillpunch cap of 1000.
            if (!Finite(forceX) || !Finite(forceY) || !Finite(forceZ) ||
                forceX * forceX + forceY * forceY + forceZ * forceZ >
                    forceLimit * forceLimit)
            {
                return false;
            }

            // The hit point must be finite and no farther than 100000 units from the world origin.
            return Finite(hitX) && Finite(hitY) && Finite(hitZ) &&
                (hitX * hitX + hitY * hitY + hitZ * hitZ) <= 10000000000.0f;
        }

        /// <summary>
        /// Both names are normalized and then compared ordinally and case-sensitively, so
        /// "Shotgun(Clone)" matches "Shotgun" but "shotgun" does not. A blank name on either side
        /// always fails.
        /// </summary>
        public static bool IsSelectedWeapon(string requestedWeapon, string selectedWeapon)
        {
            if (string.IsNullOrWhiteSpace(requestedWeapon) ||
                string.IsNullOrWhiteSpace(selectedWeapon))
            {
                return false;
            }

            return string.Equals(
                NormalizeWeaponName(requestedWeapon),
                NormalizeWeaponName(selectedWeapon),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares squared distances to skip the square root. A maximumDistance of 0 accepts only
        /// an exact coincidence, and a negative or non-finite distance rejects everything.
        /// </summary>
        public static bool IsImpactNearTarget(
            float hitX, float hitY, float hitZ,
            float targetX, float targetY, float targetZ,
            float maximumDistance)
        {
            if (!Finite(hitX) || !Finite(hitY) || !Finite(hitZ) ||
                !Finite(targetX) || !Finite(targetY) || !Finite(targetZ) ||
                !Finite(maximumDistance) || maximumDistance < 0f)
            {
                return false;
            }
            float deltaX = hitX - targetX;
            float deltaY = hitY - targetY;
            float deltaZ = hitZ - targetZ;
            return deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ <=
                maximumDistance * maximumDistance;
        }

        /// <summary>
        /// Fist weapons accept only the three punch hitters. For other weapons, an empty or null
        /// hitter is accepted whenever the family is supported, and a hitter over 32 characters is
        /// rejected. Otherwise the family, found by name prefix, decides the allowed hitters. Every
        /// non-fist family accepts "explosion" and "ffexplosion". An unknown family returns false.
        /// </summary>
        public static bool IsValidHitterForWeapon(string weaponName, string hitter)
        {
            string canonical = NormalizeWeaponName(weaponName);
            if (IsFistWeapon(canonical))
            {
                return hitter == "punch" || hitter == "heavypunch" ||
                    hitter == "drillpunch";
            }
            if (string.IsNullOrEmpty(hitter))
            {
                return IsSupportedWeaponName(canonical);
            }
            if (hitter.Length > 32)
            {
                return false;
            }
            if (canonical.StartsWith("Revolver", StringComparison.Ordinal))
            {
                return hitter == "revolver" || hitter == "coin" ||
                    hitter == "explosion" || hitter == "ffexplosion";
            }
            if (canonical.StartsWith("Shotgun", StringComparison.Ordinal))
            {
                return hitter == "shotgun" || hitter == "shotgunzone" ||
                    hitter == "hammer" || hitter == "hammerzone" ||
                    hitter == "chainsaw" || hitter == "chainsawbounce" ||
                    hitter == "chainsawzone" || hitter == "explosion" ||
                    hitter == "ffexplosion";
            }
            if (canonical.StartsWith("Railcannon", StringComparison.Ordinal) ||
                canonical.StartsWith("Railgun", StringComparison.Ordinal))
            {
                return hitter == "railcannon" || hitter == "lightningbolt" ||
                    hitter == "harpoon" || hitter == "drill" ||
                    hitter == "explosion" || hitter == "ffexplosion";
            }
            if (canonical.StartsWith("Nailgun", StringComparison.Ordinal))
            {
                return hitter == "nail" || hitter == "sawblade" ||
                    hitter == "chainsawprojectile" || hitter == "drill" ||
                    hitter == "zap" || hitter == "zapper" ||
                    hitter == "explosion" || hitter == "ffexplosion";
            }
            if (canonical.StartsWith("RocketLauncher", StringComparison.Ordinal) ||
                canonical.StartsWith("Rocket Launcher", StringComparison.Ordinal))
            {
                return hitter == "rocket" || hitter == "cannonball" ||
                    hitter == "explosion" || hitter == "ffexplosion" ||
                    hitter == "heavypunch";
            }
            return false;
        }

        /// <summary>
        /// Matching is by prefix, so any name that begins with a listed family name counts as
        /// supported.
        /// </summary>
        public static bool IsSupportedWeaponName(string weaponName)
        {
            string canonical = NormalizeWeaponName(weaponName);
            return IsFistWeapon(canonical) ||
                canonical.StartsWith("Revolver", StringComparison.Ordinal) ||
                canonical.StartsWith("Shotgun", StringComparison.Ordinal) ||
                canonical.StartsWith("Railcannon", StringComparison.Ordinal) ||
                canonical.StartsWith("Railgun", StringComparison.Ordinal) ||
                canonical.StartsWith("Nailgun", StringComparison.Ordinal) ||
                canonical.StartsWith("RocketLauncher", StringComparison.Ordinal) ||
                canonical.StartsWith("Rocket Launcher", StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires exactly "Fist" after normalization; no prefix match applies here.
        /// </summary>
        public static bool IsFistWeapon(string weaponName)
        {
            return string.Equals(
                NormalizeWeaponName(weaponName), "Fist",
                StringComparison.Ordinal);
        }

        public static bool IsFistHitter(string hitter)
        {
            return hitter == "punch" || hitter == "heavypunch" ||
                hitter == "drillpunch";
        }

        /// <summary>
        /// Only punch hitters may be relayed without a weapon; this is the same test as
        /// IsFistHitter.
        /// </summary>
        public static bool CanRelayWeaponlessDamage(string hitter)
        {
            return IsFistHitter(hitter);
        }

        /// <summary>
        /// A blank name becomes empty, which matches no prefix and equals no weapon. Only the outer
        /// whitespace is trimmed, so whitespace just before "(Clone)" survives: "Nailgun (Clone)"
        /// becomes "Nailgun ", which still passes the prefix checks but is not equal to "Nailgun".
        /// </summary>
        private static string NormalizeWeaponName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }
            string result = name.Trim();
            return result.EndsWith("(Clone)", StringComparison.Ordinal)
                ? result.Substring(0, result.Length - "(Clone)".Length)
                : result;
        }

        /// <summary>
        /// Revolver prefixes allow 12 and the other listed families allow 20. Any other name,
        /// including "Fist", falls through to the global 25.
        /// </summary>
        private static float GetMaximumDamageMultiplier(string weaponName)
        {
            if (weaponName.StartsWith("Revolver", StringComparison.Ordinal))
            {
                return 12f;
            }
            if (weaponName.StartsWith("Shotgun", StringComparison.Ordinal))
            {
                return 20f;
            }
            if (weaponName.StartsWith("Railcannon", StringComparison.Ordinal) ||
                weaponName.StartsWith("Railgun", StringComparison.Ordinal))
            {
                return 20f;
            }
            if (weaponName.StartsWith("Nailgun", StringComparison.Ordinal))
            {
                return 20f;
            }
            if (weaponName.StartsWith("RocketLauncher", StringComparison.Ordinal) ||
                weaponName.StartsWith("Rocket Launcher", StringComparison.Ordinal))
            {
                return 20f;
            }
            return MaximumDamageMultiplier;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
