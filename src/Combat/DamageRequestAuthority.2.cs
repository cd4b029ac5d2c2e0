/*
 * Lets the host replay damage that clients request, and wraps the host's own native enemy damage
 * for broadcast. Apply decodes a client request and filters it by sender, rate limit, sequence,
 * shooter state and distance, then calls DeliverDamage on the host's enemy. Capture snapshots an
 * enemy before native damage and raises a shared depth counter. Publish later sends that snapshot
 * together with the enemy's state after the hit, and EndCapture lowers the counter. Capture and
 * EndCapture must be paired, since IsCapturingNativeDamage reads that counter.
 */
using System;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    /// <summary>
    /// Snapshot of an enemy taken before a native hit, so the host can broadcast its health both
    /// before and after the hit.
    /// </summary>
    internal sealed class EnemyDamageCapture
    {
        public EnemyIdentifier Enemy;
        public uint NetworkId;
        public uint StableKey;
        public int EnemyType;
        public Vector3 Position;
        public Quaternion Rotation;
        public float HealthBefore;
        /// <summary>
        /// Encoded form of the hit itself, produced by DamageRequestCodec.Encode in Capture.
        /// </summary>
        public byte[] Impact;
    }

    // The host validates and replays client damage requests, and captures its
    // own native enemy damage for broadcast.
    internal static class DamageRequestAuthority
    {
        /// <summary>
        /// Nesting depth of open captures; Capture increments it and EndCapture decrements it,
        /// never below zero.
        /// </summary>
        static int captureDepth;

        internal static bool IsCapturingNativeDamage { get { return captureDepth > 0; } }

        internal static void EndCapture()
        {
            captureDepth = Math.Max(0, captureDepth - 1);
        }

        public static void Apply(uint senderId, byte[] payload, NetworkService network, EnemySyncRegistry registry, WindowedEventSequenceTracker sequences, DamageRequestRateLimiter limiter)
        {
            // Only the host applies requests, and only from a sender listed in the player table,
            // which the indexer lookup below relies on.
            if (network == null || !network.IsHost || !network.Players.ContainsKey(senderId)) return;
            // Because the check below short-circuits, a request rejected by the rate limiter never
            // reaches the sequence tracker, so its sequence number is not recorded.
            DamageRequestData data = DamageRequestCodec.Decode(payload);
            // Drop requests over the rate limit and repeated sequence numbers.
            if (!limiter.TryAccept(senderId, network.NetworkTimeSeconds) || !sequences.TryAccept(senderId, data.RequestSequence)) return;

            PlayerSnapshot shooter = network.Players[senderId];
            // A missing shooter, or one whose movement flags have the 4 bit set, deals no damage.
            if (shooter == null || (shooter.MovementFlags & 4) != 0) return;

            EnemyIdentifier enemy = registry.ResolveDamageTarget(data.EnemyId, data.StableKey, data.EnemyType, data.EnemyPosition);
            if (enemy == null || enemy.dead) return;
            // Distances are compared squared. The shooter may be at most 300 units from the
            // position it reported (300² = 90000), and the hit point at most 1500 units from the
            // host's enemy (1500² = 2250000).
            if ((shooter.Position - data.ShooterPosition).sqrMagnitude > 90000f ||
                (data.HitPoint - enemy.transform.position).sqrMagnitude > 2250000f) return;

            // An empty path aims at the enemy's root. A path that Find cannot resolve also yields
            // null, and DeliverDamage then falls back to the enemy's own GameObject.
            Transform target = string.IsNullOrEmpty(data.TargetPath) ? null : enemy.transform.Find(data.TargetPath);
            GameObject weapon = null;
            // The weapon passed on is the host's own current weapon, and only when
            // DamageRequestPolicy.IsSelectedWeapon matches it against the requested name;
            // otherwise null is passed.
            GunControl control = MonoSingleton<GunControl>.Instance;
            if (control != null && control.currentWeapon != null &&
                DamageRequestPolicy.IsSelectedWeapon(data.WeaponName, control.currentWeapon.name)) weapon = control.currentWeapon;

            enemy.hitter = data.Hitter;
            // Attributes are replaced, not merged, and integers that are not defined
            // HitterAttribute values are dropped.
            enemy.hitterAttributes.Clear();
            foreach (int attribute in data.HitterAttributes)
            {
                if (Enum.IsDefined(typeof(HitterAttribute), attribute)) enemy.hitterAttributes.Add((HitterAttribute)attribute);
            }

            // This DeliverDamage call goes through EnemyDamageRelayPatch like any other, so on the
            // host that patch's prefix and postfix run for it too.
            enemy.DeliverDamage(target != null ? target.gameObject : enemy.gameObject, data.Force, data.HitPoint, data.Multiplier, data.TryForExplode,
                data.CritMultiplier, weapon, data.IgnoreDamageMultiplier, data.FromExplosion);
        }

        public static EnemyDamageCapture Capture(EnemyIdentifier enemy, EnemySyncRegistry registry, PlayerSnapshot shooter, GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool explode, float critical, GameObject source, bool ignoreScale, bool fromExplosion)
        {
            if (enemy == null) return null;
            // Called before health is read, so that HealthBefore reflects the enemy's state ahead
            // of the hit.
            enemy.ForceGetHealth();
            uint enemyId = registry.EnsureNetworkId(enemy);
            // With no shooter, a snapshot is built with PlayerId 1, the enemy's position, identity
            // rotation and the source object's name, or "Unarmed" when there is no source.
            PlayerSnapshot captured = shooter ?? new PlayerSnapshot
            {
                PlayerId = 1, Position = enemy.transform.position, ViewRotation = Quaternion.identity,
                WeaponName = source != null ? source.name : "Unarmed"
            };
            EnemyDamageCapture capture = new EnemyDamageCapture
            {
                Enemy = enemy, NetworkId = enemyId, StableKey = EnemyIdentityKey.For(enemy.transform), EnemyType = (int)enemy.enemyType,
                Position = enemy.transform.position, Rotation = enemy.transform.rotation, HealthBefore = Mathf.Max(0f, enemy.health),
                Impact = DamageRequestCodec.Encode(1, enemyId, enemy, target, captured, captured.Position, force, hitPoint, multiplier,
                    explode, critical, source, ignoreScale, fromExplosion)
            };
            // Raised only after the capture is built. The caller must later call EndCapture once,
            // as EnemyDamageRelayPatch's finalizer does.
            captureDepth++;
            return capture;
        }

        public static void Publish(EnemyDamageCapture capture, NetworkService network, EnemySyncRegistry registry)
        {
            // Health, position and rotation are read from the enemy after the hit. If the enemy is
            // gone (Unity null), the captured pose, zero health and dead are sent instead, along
            // with HealthBefore from Capture.
            if (capture == null) return;
            EnemyIdentifier enemy = capture.Enemy;
            if (enemy != null) enemy.ForceGetHealth();
            registry.BroadcastNativeDamage(network, capture.NetworkId, capture.StableKey, capture.EnemyType, enemy != null ? enemy.transform.position : capture.Position,
                enemy != null ? enemy.transform.rotation : capture.Rotation, enemy != null ? Mathf.Max(0f, enemy.health) : 0f,
                enemy == null || enemy.dead, capture.HealthBefore, capture.Impact);
        }
    }
}
