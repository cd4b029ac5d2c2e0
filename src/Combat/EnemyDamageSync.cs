/*
 * Harmony patches that keep host and clients in agreement on secret bonuses, coins, doors, enemy
 * damage, enemy deaths, enemy explosions and enemy projectiles. When no session is connected, most
 * prefixes let the game's original run untouched. Connected clients either forward the action to
 * the host or skip the local original. The host runs the original and then broadcasts what
 * changed. Host enemy damage goes from the relay prefix, which captures the enemy's state before
 * the hit, through the original DeliverDamage, to the postfix, which publishes the state after it.
 * A finalizer keeps DamageRequestAuthority's capture counter balanced. Static flags such as
 * DoorStateSync.IsApplyingRemote let changes that arrived from the network run without being sent
 * back out.
 */
using ULTRAKILL.Bloodlink.Combat;
using System;
using System.Reflection;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat;

/// <summary>
/// Replicates picking up a secret bonus. A client asks the host instead of collecting the bonus
/// itself. The host collects it and announces it.
/// </summary>
[HarmonyPatch(typeof(Bonus), "OnTriggerEnter")]
internal static class SecretBonusReplicationPatch
{
    /// <summary>
    /// One slot handed from Prefix to Postfix within the same OnTriggerEnter call. Both methods
    /// clear it, so a location built for one trigger cannot leak into a later one.
    /// </summary>
    private static SecretBonusLocation pendingHostPickup;
    /// <summary>
    /// True only while ApplyRemotePickup runs the original. Prefix then lets the trigger through
    /// instead of sending a new request, and Postfix does not broadcast it a second time.
    /// </summary>
    private static bool applyingRemotePickup;

    internal static bool IsActivated(Bonus bonus)
    {
        return bonus != null && bonus.activated;
    }

    /// <summary>
    /// Runs the bonus trigger with the remote flag set. The finally block resets the flag even if
    /// the original throws. Returns false for a null bonus or collider, and otherwise whether the
    /// bonus ended up activated.
    /// </summary>
    internal static bool ApplyRemotePickup(Bonus bonus, Collider playerCollider)
    {
        if (bonus == null || playerCollider == null)
        {
            return false;
        }
        applyingRemotePickup = true;
        try
        {
            bonus.OnTriggerEnter(playerCollider);
        }
        finally
        {
            applyingRemotePickup = false;
        }
        return IsActivated(bonus) || bonus is null;
    }

    /// <summary>
    /// __state records whether the bonus was already activated before the original ran. Ghost
    /// bonuses, supercharge bonuses, bonuses with a negative secretNumber and colliders not tagged
    /// Player are all left to the original.
    /// </summary>
    private static bool Prefix(Bonus __instance, Collider other, out bool __state)
    {
        __state = false;
        pendingHostPickup = null;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || __instance == null || __instance.ghost || __instance.superCharge ||
            __instance.secretNumber < 0 || other == null || !other.CompareTag("Player"))
        {
            return true;
        }
        __state = IsActivated(__instance);
        if (__state || applyingRemotePickup)
        {
            return true;
        }
        // On a client the pickup becomes a request to the host, and the local trigger is
        // suppressed.
        if (!plugin.IsHost)
        {
            plugin.RequestSecretBonusPickup(__instance);
            return false;
        }
        // If TryBuild fails, no location is stored, so Postfix has nothing to broadcast even
        // though the host still collects the bonus.
        if (SceneObjectIdentity.TryBuild(__instance, out string scene, out string path, out byte type))
        {
            pendingHostPickup = new SecretBonusLocation(scene, path, type, __instance.secretNumber);
        }
        return true;
    }

    /// <summary>
    /// Broadcasts only on a connected host, and only for a bonus that was not active beforehand,
    /// was not applied from a remote request and had a location built in Prefix. The slot is taken
    /// and cleared before any early return.
    /// </summary>
    private static void Postfix(Bonus __instance, bool __state)
    {
        SecretBonusLocation pickup = pendingHostPickup;
        pendingHostPickup = null;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || __state || applyingRemotePickup || pickup == null)
        {
            return;
        }
        // A live bonus that the original left unactivated produced no pickup, so nothing is sent.
        if (!IsActivated(__instance) && __instance is not null)
        {
            return;
        }
        plugin.NotifyHostSecretBonusPickedUp(pickup);
    }
}

/// <summary>
/// Hands every coin to the plugin after its Start has run, whatever the role. The call is skipped
/// only when there is no plugin instance.
/// </summary>
[HarmonyPatch(typeof(Coin), "Start")]
internal static class CoinProjectilePatch
{
    private static void Postfix(Coin __instance)
    {
        BloodlinkPlugin.Instance?.NotifyLocalCoinSpawn(__instance);
    }
}

/// <summary>
/// Snapshot made on the host before DeliverDamage runs and carried to the postfix through Harmony's
/// __state. This lets Publish send the health before and after the same hit together. Impact holds
/// the encoded request built from the hit's arguments.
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
    public byte[] Impact;
}

internal static class DamageRequestAuthority
{
    /// <summary>
    /// Counts host DeliverDamage calls that are between Capture and EndCapture. A hit dealt from
    /// inside another DeliverDamage can raise it above one.
    /// </summary>
    private static int captureDepth;

    internal static bool IsCapturingNativeDamage => captureDepth > 0;
    internal static void EndCapture()
    {
        // Clamped at zero, so an extra EndCapture cannot make the count negative and leave
        // IsCapturingNativeDamage wrong afterwards.
        captureDepth = Math.Max(0, captureDepth - 1);
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }

    /// <summary>
    /// Host-side handling of a damage request from a client. The sender must be a known player and
    /// must pass the rate limiter and then the sequence tracker; the tracker is not consulted when
    /// the limiter rejects. Only finite values are accepted. The hit is then replayed through the
    /// local DeliverDamage, so it passes the DeliverDamage relay prefix like any host hit.
    /// </summary>
    public static void Apply(
        uint senderId,
        byte[] payload,
        NetworkService network,
        EnemySyncRegistry registry,
        WindowedEventSequenceTracker sequences,
        DamageRequestRateLimiter limiter)
    {
        if (network == null || !network.IsHost || !network.Players.ContainsKey(senderId))
        {
            return;
        }
        var request = DamageRequestCodec.Decode(payload);
        if (!limiter.TryAccept(senderId, network.NetworkTimeSeconds) || !sequences.TryAccept(senderId, request.RequestSequence))
        {
            return;
        }
        PlayerSnapshot sender = network.Players[senderId];
        // A missing snapshot, or the 4 bit set in the sender's MovementFlags, drops the request.
        if (sender == null || (sender.MovementFlags & 4) != 0)
        {
            return;
        }
        // Negative or non-finite multipliers, and vectors with NaN or infinite parts, are refused
        // before they reach game code.
        if (!float.IsFinite(request.Multiplier) || request.Multiplier < 0f ||
            !float.IsFinite(request.CritMultiplier) || request.CritMultiplier < 0f ||
            !IsFinite(request.Force) || !IsFinite(request.HitPoint) ||
            !IsFinite(request.ShooterPosition) || !IsFinite(request.EnemyPosition))
        {
            return;
        }
        EnemyIdentifier enemy = registry.ResolveDamageTarget(
            request.EnemyId,
            request.StableKey,
            request.EnemyType,
            request.EnemyPosition);
        if (enemy == null || enemy.dead)
        {
            return;
        }
        // Squared distances avoid a square root. 90000 is 300 units between the sender's last
        // known position and the claimed shooter position, and 2250000 is 1500 units between the
        // hit point and the enemy. For example, a shooter claim 301 units off gives 90601, which
        // is over 90000, so the request is dropped.
        if ((sender.Position - request.ShooterPosition).sqrMagnitude > 90000f ||
            (request.HitPoint - enemy.transform.position).sqrMagnitude > 2250000f)
        {
            return;
        }
        // The path is looked up under the enemy's own transform. An empty path, or one with no
        // match, makes the enemy's GameObject the damage target below.
        Transform targetTransform = string.IsNullOrEmpty(request.TargetPath) ? null : enemy.transform.Find(request.TargetPath);
        // Only the host's own selected weapon can be passed, and only when DamageRequestPolicy
        // matches its name to the requested one. Otherwise the weapon argument stays null.
        GameObject validatedWeapon = null;
        GunControl gunControl = GunControl.Instance;
        if (gunControl != null && gunControl.currentWeapon != null &&
            DamageRequestPolicy.IsSelectedWeapon(request.WeaponName, gunControl.currentWeapon.name))
        {
            validatedWeapon = gunControl.currentWeapon;
        }

        // Hitter attributes are replaced, not merged. Integers that are not defined
        // HitterAttribute values are dropped.
        enemy.hitter = request.Hitter;
        enemy.hitterAttributes.Clear();
        foreach (int attribute in request.HitterAttributes)
        {
            if (Enum.IsDefined(typeof(HitterAttribute), attribute))
            {
                enemy.hitterAttributes.Add((HitterAttribute)attribute);
            }
        }
        enemy.DeliverDamage(
            targetTransform != null ? targetTransform.gameObject : enemy.gameObject,
            request.Force,
            request.HitPoint,
            request.Multiplier,
            request.TryForExplode,
            request.CritMultiplier,
            validatedWeapon,
            request.IgnoreDamageMultiplier,
            request.FromExplosion);
    }

    /// <summary>
    /// Refreshes health first, so HealthBefore (clamped to zero or more) reflects the enemy right
    /// at the hit. Ensures the enemy has a network id, then encodes the hit. With no shooter
    /// snapshot, a fallback is encoded instead: PlayerId 1, placed at the enemy, named after the
    /// source object or "Unarmed". The depth counter rises only after the capture is built, so a
    /// null enemy returns null without raising it.
    /// </summary>
    public static EnemyDamageCapture Capture(
        EnemyIdentifier enemy,
        EnemySyncRegistry registry,
        PlayerSnapshot shooter,
        GameObject target,
        Vector3 force,
        Vector3 hitPoint,
        float multiplier,
        bool explode,
        float critical,
        GameObject source,
        bool ignoreScale,
        bool fromExplosion)
    {
        if (enemy == null)
        {
            return null;
        }
        enemy.ForceGetHealth();
        uint id = registry.EnsureNetworkId(enemy);
        PlayerSnapshot fallback = shooter ?? new PlayerSnapshot
        {
            PlayerId = 1u,
            Position = enemy.transform.position,
            ViewRotation = Quaternion.identity,
            WeaponName = source != null ? source.name : "Unarmed"
        };
        var capture = new EnemyDamageCapture
        {
            Enemy = enemy,
            NetworkId = id,
            StableKey = EnemyIdentityKey.For(enemy.transform),
            EnemyType = (int)enemy.enemyType,
            Position = enemy.transform.position,
            Rotation = enemy.transform.rotation,
            HealthBefore = Mathf.Max(0f, enemy.health),
            Impact = DamageRequestCodec.Encode(
                1u,
                id,
                enemy,
                target,
                fallback,
                fallback.Position,
                force,
                hitPoint,
                multiplier,
                explode,
                critical,
                source,
                ignoreScale,
                fromExplosion)
        };
        captureDepth++;
        return capture;
    }

    /// <summary>
    /// Re-reads health after the original has run. Broadcasts the current transform and health
    /// alongside the captured HealthBefore and Impact. If the enemy was destroyed in between, the
    /// captured position and rotation are sent instead, with health 0 and dead set to true.
    /// </summary>
    public static void Publish(EnemyDamageCapture capture, NetworkService network, EnemySyncRegistry registry)
    {
        if (capture == null)
        {
            return;
        }
        EnemyIdentifier enemy = capture.Enemy;
        if (enemy != null)
        {
            enemy.ForceGetHealth();
        }
        registry.BroadcastNativeDamage(
            network,
            capture.NetworkId,
            capture.StableKey,
            capture.EnemyType,
            enemy != null ? enemy.transform.position : capture.Position,
            enemy != null ? enemy.transform.rotation : capture.Rotation,
            enemy != null ? Mathf.Max(0f, enemy.health) : 0f,
            enemy == null || enemy.dead,
            capture.HealthBefore,
            capture.Impact);
    }
}

/// <summary>
/// While connected, Door.Optimize is skipped entirely. It runs normally offline or when there is no
/// plugin instance.
/// </summary>
[HarmonyPatch(typeof(Door), "Optimize")]
internal static class CoopKeepRoomsLoadedPatch
{
    private static bool Prefix()
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected;
    }
}

[HarmonyPatch(typeof(Door), "Open")]
internal static class DoorOpenSyncPatch
{
    /// <summary>
    /// Changes applied from remote state or a scenario run unmodified. A connected client sends an
    /// open request and still opens locally, but only when the door is unlocked. A locked door
    /// stays shut on the client.
    /// </summary>
    private static bool Prefix(Door __instance, bool enemy, bool skull)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost)
        {
            return true;
        }
        plugin.RequestDoorOpen(__instance, enemy, skull);
        return !__instance.locked;
    }

    /// <summary>
    /// Harmony runs this postfix even when the prefix skipped the original. So every Open call that
    /// is not remote-applied reaches BroadcastDoorMutation, together with its enemy and skull
    /// flags.
    /// </summary>
    private static void Postfix(Door __instance, bool enemy, bool skull)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return;
        }
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance, DoorMutation.Open, enemy, skull, false);
    }
}

[HarmonyPatch(typeof(Door), "Close")]
internal static class DoorCloseSyncPatch
{
    /// <summary>
    /// Connected clients skip Close locally and send no request. Only offline, host or
    /// remote-applied closes actually run.
    /// </summary>
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    /// <summary>
    /// The force argument is passed through as the last parameter; enemy and skull are always false
    /// for closes.
    /// </summary>
    private static void Postfix(Door __instance, bool force)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return;
        }
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance, DoorMutation.Close, false, false, force);
    }
}

[HarmonyPatch(typeof(Door), "Lock")]
internal static class DoorLockSyncPatch
{
    /// <summary>
    /// Same gate as Close: a connected client never locks a door on its own.
    /// </summary>
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    private static void Postfix(Door __instance)
    {
        if (!DoorStateSync.IsApplyingRemote && !ItemSync.IsApplyingScenario)
        {
            BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance, DoorMutation.Lock, false, false, false);
        }
    }
}

[HarmonyPatch(typeof(Door), "Unlock")]
internal static class DoorUnlockSyncPatch
{
    /// <summary>
    /// Same gate as Close: a connected client never unlocks a door on its own.
    /// </summary>
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    private static void Postfix(Door __instance)
    {
        if (!DoorStateSync.IsApplyingRemote && !ItemSync.IsApplyingScenario)
        {
            BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance, DoorMutation.Unlock, false, false, false);
        }
    }
}

[HarmonyPatch(typeof(Door), "LockOpen")]
internal static class DoorLockOpenSyncPatch
{
    /// <summary>
    /// Connected clients skip LockOpen. The host brackets the original with BeginCompoundMutation
    /// here and EndCompoundMutation in the postfix, for the same door.
    /// </summary>
    private static bool Prefix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected)
        {
            return true;
        }
        if (!plugin.IsHost)
        {
            return false;
        }
        plugin.DoorStateSync.BeginCompoundMutation(__instance);
        return true;
    }

    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return;
        }
        // The host check mirrors the prefix, so End is called only where Begin was. The compound
        // mutation is broadcast after End.
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost)
        {
            return;
        }
        plugin.DoorStateSync.EndCompoundMutation(__instance);
        plugin.BroadcastDoorMutation(__instance, DoorMutation.LockOpen, false, false, false);
    }
}

[HarmonyPatch(typeof(Door), "LockClose")]
internal static class DoorLockCloseSyncPatch
{
    /// <summary>
    /// Same bracketing as LockOpen, with LockClose broadcast afterwards.
    /// </summary>
    private static bool Prefix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return true;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected)
        {
            return true;
        }
        if (!plugin.IsHost)
        {
            return false;
        }
        plugin.DoorStateSync.BeginCompoundMutation(__instance);
        return true;
    }

    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario)
        {
            return;
        }
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost)
        {
            return;
        }
        plugin.DoorStateSync.EndCompoundMutation(__instance);
        plugin.BroadcastDoorMutation(__instance, DoorMutation.LockClose, false, false, false);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
internal static class EnemyDamageRelayPatch
{
    /// <summary>
    /// The order of checks matters. Damage applied as authoritative health for this enemy runs
    /// unchanged and is not captured. Any other damage during an authoritative replay is dropped.
    /// The host scales the multiplier by reference, so the original deals the coop-scaled amount
    /// and the capture records that same value. A client relays the hit and suppresses local
    /// damage.
    /// </summary>
    private static bool Prefix(EnemyIdentifier __instance, GameObject target, Vector3 force, Vector3 hitPoint, ref float multiplier,
        bool tryForExplode, float critMultiplier, GameObject sourceWeapon, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion,
        out EnemyDamageCapture __state)
    {
        __state = null;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected)
        {
            return true;
        }
        if (EnemySyncRegistry.IsApplyingAuthoritativeHealthFor(__instance))
        {
            return true;
        }
        if (EnemySyncRegistry.IsReplayingAuthoritativeDamage)
        {
            return false;
        }
        if (plugin.IsHost)
        {
            plugin.ScaleEnemyDamageForCoop(ref multiplier);
            __state = plugin.CaptureHostEnemyDamage(__instance, target, force, hitPoint, multiplier, tryForExplode,
                critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
            return true;
        }
        plugin.TryRelayEnemyDamage(__instance, target, force, hitPoint, multiplier, tryForExplode, critMultiplier,
            sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
        return false;
    }

    /// <summary>
    /// Runs only when the original returned normally, and publishes the after-state of a host
    /// capture.
    /// </summary>
    private static void Postfix(EnemyDamageCapture __state)
    {
        if (__state != null)
        {
            BloodlinkPlugin.Instance?.PublishHostEnemyDamage(__state);
        }
    }

    /// <summary>
    /// Harmony calls the finalizer even when the original throws, so each non-null capture calls
    /// EndCapture exactly once. Returning __exception rethrows it unchanged; it is null on success.
    /// </summary>
    private static Exception Finalizer(Exception __exception, EnemyDamageCapture __state)
    {
        if (__state != null)
        {
            DamageRequestAuthority.EndCapture();
        }
        return __exception;
    }
}

internal static class EnemyDeathAuthority
{
    /// <summary>
    /// Death effects apply offline, on the host, or on a client only when EnemySyncRegistry allows
    /// the authoritative death for that enemy.
    /// </summary>
    internal static bool CanApply(EnemyIdentifier enemy)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost || EnemySyncRegistry.CanApplyAuthoritativeDeathFor(enemy);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "InstaKill")]
internal static class ReplicaInstantDeathPatch
{
    private static bool Prefix(EnemyIdentifier __instance)
    {
        return EnemyDeathAuthority.CanApply(__instance);
    }
}

/// <summary>
/// The Type array picks the GoLimp(bool) overload. The EnemyIdentifier on the same GameObject goes
/// through the same authority check.
/// </summary>
[HarmonyPatch(typeof(global::Enemy), "GoLimp", new Type[] { typeof(bool) })]
internal static class ReplicaLimpAuthorityPatch
{
    private static bool Prefix(global::Enemy __instance)
    {
        EnemyIdentifier identifier = __instance.GetComponent<EnemyIdentifier>();
        return EnemyDeathAuthority.CanApply(identifier);
    }
}

[HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
internal static class ReplicaDeathCommitPatch
{
    /// <summary>
    /// __state is whether the enemy was already dead on entry. Such calls are skipped whatever the
    /// role, so a death is never committed twice. Otherwise, on the host, WaveIntegrityVerifier
    /// observes the enemy's parent ActivateNextWave before the death is processed.
    /// </summary>
    private static bool Prefix(EnemyIdentifier __instance, out bool __state)
    {
        __state = __instance != null && __instance.dead;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (!__state && __instance != null && plugin != null && plugin.IsHost)
        {
            WaveIntegrityVerifier.Observe(__instance.GetComponentInParent<ActivateNextWave>());
        }
        return !__state && EnemyDeathAuthority.CanApply(__instance);
    }

    /// <summary>
    /// Reports only a death that this call caused: not dead before, dead after, on a connected
    /// host.
    /// </summary>
    private static void Postfix(EnemyIdentifier __instance, bool __state)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (__state || __instance == null || !__instance.dead || plugin == null || !plugin.IsConnected || !plugin.IsHost)
        {
            return;
        }
        WaveIntegrityVerifier.RecordDeath(__instance);
        plugin.NotifyHostEnemyDeath(__instance);
    }
}

[HarmonyPatch(typeof(Explosion), "Start")]
internal static class EnemyExplosionPatch
{
    /// <summary>
    /// On connected clients, explosions flagged as enemy explosions lose their damage and player
    /// damage before Start runs.
    /// </summary>
    private static void Prefix(Explosion __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost || __instance == null || !__instance.enemy)
        {
            return;
        }
        // The host owns enemy damage and broadcasts authoritative enemy health.
        __instance.harmless = true;
        __instance.damage = 0;
        __instance.playerDamageOverride = 0;
    }

    /// <summary>
    /// Every started explosion is handed to the plugin, whatever the role.
    /// </summary>
    private static void Postfix(Explosion __instance)
    {
        BloodlinkPlugin.Instance?.NotifyEnemyExplosion(__instance);
    }
}

[HarmonyPatch(typeof(Projectile), "OnEnable")]
internal static class ProjectileEnabledPatch
{
    private static void Postfix(Projectile __instance)
    {
        BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, true);
    }
}

[HarmonyPatch(typeof(Projectile), "OnDisable")]
internal static class ProjectileDisabledPatch
{
    /// <summary>
    /// Unity calls OnDisable before OnDestroy when an enabled component is destroyed, so
    /// TrackEnemyProjectile can receive false twice for one projectile.
    /// </summary>
    private static void Prefix(Projectile __instance)
    {
        BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, false);
    }
}

[HarmonyPatch(typeof(Projectile), "OnDestroy")]
internal static class ProjectileDestroyedPatch
{
    private static void Prefix(Projectile __instance)
    {
        BloodlinkPlugin.Instance?.TrackEnemyProjectile(__instance, false);
    }
}
