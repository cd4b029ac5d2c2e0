/*
 * Host-side damage authority for co-op. Apply checks a hit relayed by a replica and replays it
 * through the native damage call. Capture and Publish bracket a native DeliverDamage on the host
 * so the enemy's state before and after can be broadcast. Capture records identity, health and an
 * encoded impact before damage lands and raises a nesting counter. Publish reads the enemy again
 * afterwards and sends both states through the registry. Each non-null Capture must be balanced by
 * one EndCapture, and IsCapturingNativeDamage reports whether any capture is open.
 */
using System;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

internal static class DamageRequestAuthority
{
    /// <summary>
    /// Nesting depth of open captures. Only Capture raises it, and EndCapture clamps at zero, so an
    /// extra EndCapture cannot make it negative.
    /// </summary>
    private static int captureDepth;
    internal static bool IsCapturingNativeDamage => captureDepth > 0;
    internal static void EndCapture() => captureDepth = Math.Max(0, captureDepth - 1);

    // Host receives resolved hits from replicas. The shooter is always the connection's sender,
    // never a player named in the payload.
    public static void Apply(uint senderId, byte[] payload, NetworkService network,
                             EnemySyncRegistry registry, WindowedEventSequenceTracker sequences,
                             DamageRequestRateLimiter limiter)
    {
        // Only the host applies requests. The sender must already be a known player, so an unknown
        // connection id is dropped before its payload is decoded.
        if (network == null || !network.IsHost ||
            !network.Players.TryGetValue(senderId, out PlayerSnapshot shooter)) return;

        DamageRequestData request = DamageRequestCodec.Decode(payload);
        // The rate limiter is checked first, and both checks are keyed by sender. When the limiter
        // rejects a request, the sequence tracker is never consulted for it.
        if (!limiter.TryAccept(senderId, network.NetworkTimeSeconds) ||
            !sequences.TryAccept(senderId, request.RequestSequence))
            return;

        // A shooter whose Dead movement bit is set cannot land hits.
        if (shooter == null || (shooter.MovementFlags & PlayerMovementFlags.Dead) != 0) return;

        // The target is resolved from network id, stable key, type and position. A missing or
        // already-dead enemy ends the request.
        EnemyIdentifier enemy = registry.ResolveDamageTarget(
            request.EnemyId, request.StableKey, request.EnemyType, request.EnemyPosition);
        if (enemy == null || enemy.dead) return;

        // The reported shooter must be within 300 units of the known position and the hit point
        // within 1500 units of the enemy.
        if ((shooter.Position - request.ShooterPosition).sqrMagnitude > 90000f ||
            (request.HitPoint - enemy.transform.position).sqrMagnitude > 2250000f) return;

        // An empty path hits the enemy root. A path that Find cannot resolve also falls back to
        // the root in the DeliverDamage call below.
        Transform hitPart = string.IsNullOrEmpty(request.TargetPath) ? null
            : enemy.transform.Find(request.TargetPath);

        // Critical animation/effect components need a live host weapon instance. Tie the weapon
        // claim to a real equipped item; never trust a name alone as authority.
        GameObject sourceWeapon = null;
        // With no GunControl or no equipped weapon, damage is delivered with a null source weapon.
        GunControl gunControl = GunControl.Instance;
        if (gunControl != null && gunControl.currentWeapon != null &&
            DamageRequestPolicy.IsSelectedWeapon(
                request.WeaponName, gunControl.currentWeapon.name))
        {
            sourceWeapon = gunControl.currentWeapon;
        }

        // Hitter and attributes are written onto the enemy before DeliverDamage, so the native
        // damage reads the remote shot's classification.
        enemy.hitter = request.Hitter;
        // Clearing first stops attributes from an earlier hit carrying into this one. Integers
        // that are not defined HitterAttribute values are dropped.
        enemy.hitterAttributes.Clear();
        foreach (int attribute in request.HitterAttributes)
            if (Enum.IsDefined(typeof(HitterAttribute), attribute))
                enemy.hitterAttributes.Add((HitterAttribute)attribute);

        // This goes through the patched DeliverDamage, so EnemyDamageRelayPatch's prefix, postfix
        // and finalizer also run for it.
        enemy.DeliverDamage(hitPart != null ? hitPart.gameObject : enemy.gameObject,
                            request.Force, request.HitPoint, request.Multiplier,
                            request.TryForExplode, request.CritMultiplier, sourceWeapon,
                            request.IgnoreDamageMultiplier, request.FromExplosion);
    }

    /// <summary>
    /// Snapshots an enemy just before native damage on the host. It returns null only for a null
    /// enemy; otherwise the caller must later pair the capture with EndCapture.
    /// </summary>
    public static EnemyDamageCapture Capture(EnemyIdentifier enemy, EnemySyncRegistry registry,
        PlayerSnapshot shooter, GameObject target, Vector3 force, Vector3 hitPoint,
        float multiplier, bool explode, float critical, GameObject source,
        bool ignoreScale, bool fromExplosion)
    {
        if (enemy == null) return null;
        enemy.ForceGetHealth();   // capture health before the native damage changes it
        // Assigns a network id if the enemy lacks one, so the later broadcast can reference it.
        uint networkId = registry.EnsureNetworkId(enemy);
        // Substituting a snapshot keeps Encode from receiving a null shooter. The encoded shooter
        // position then equals the enemy's position, and the weapon name comes from source or
        // "Unarmed".
        if (shooter == null)
        {
            // A host-side blast may have no live player shooter; encode a local origin at the enemy.
            shooter = new PlayerSnapshot
            {
                PlayerId = 1u,
                Position = enemy.transform.position,
                ViewRotation = Quaternion.identity,
                WeaponName = source != null ? source.name : "Unarmed"
            };
        }
        // HealthBefore is clamped at zero. Impact is encoded now, from the pre-damage state, and
        // only sent later by Publish.
        var capture = new EnemyDamageCapture
        {
            Enemy = enemy,
            NetworkId = networkId,
            StableKey = EnemyIdentityKey.For(enemy.transform),
            EnemyType = (int)enemy.enemyType,
            Position = enemy.transform.position,
            Rotation = enemy.transform.rotation,
            HealthBefore = Mathf.Max(0f, enemy.health),
            Impact = DamageRequestCodec.Encode(
                1u, networkId, enemy, target, shooter,
                shooter.Position, force, hitPoint, multiplier, explode, critical, source,
                ignoreScale, fromExplosion)
        };
        // Raised last, so an exception while building the capture leaves the depth unchanged and
        // no EndCapture is owed.
        captureDepth++;
        return capture;
    }

    /// <summary>
    /// Broadcasts post-damage state next to the captured pre-damage state. If the enemy object was
    /// destroyed during damage, the captured position and rotation are sent with zero health and
    /// the dead flag set.
    /// </summary>
    public static void Publish(EnemyDamageCapture capture, NetworkService network,
                               EnemySyncRegistry registry)
    {
        if (capture == null) return;
        EnemyIdentifier enemy = capture.Enemy;
        // Refreshes health so the value read below reflects the damage just applied.
        if (enemy != null) enemy.ForceGetHealth();
        registry.BroadcastNativeDamage(
            network, capture.NetworkId, capture.StableKey, capture.EnemyType,
            enemy != null ? enemy.transform.position : capture.Position,
            enemy != null ? enemy.transform.rotation : capture.Rotation,
            enemy != null ? Mathf.Max(0f, enemy.health) : 0f,
            enemy == null || enemy.dead, capture.HealthBefore, capture.Impact);
    }
}
