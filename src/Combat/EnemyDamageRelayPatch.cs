/*
 * Routes every native DeliverDamage call during co-op. The prefix passes the call through
 * untouched while authoritative health is applied to that enemy, and swallows it during
 * authoritative replay. On the host it scales the multiplier and stores a capture in Harmony's
 * __state. On a replica it relays the hit and skips native damage. The postfix publishes the
 * capture, and the finalizer, which runs even when damage throws, closes it with EndCapture.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

/// <summary>
/// Carried from prefix to postfix through __state: the enemy, its network identity, its transform
/// and health before damage, and the encoded impact.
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

// DeliverDamage is the common native damage ingress. On the host the prefix scales the multiplier
// once and captures the pre-damage state; the postfix publishes the result. A replica relays the
// hit to the host instead of applying it.
[HarmonyPatch(typeof(EnemyIdentifier), nameof(EnemyIdentifier.DeliverDamage))]
internal static class EnemyDamageRelayPatch
{
    private static bool Prefix(EnemyIdentifier __instance,
                               GameObject target, Vector3 force, Vector3 hitPoint,
                               ref float multiplier, bool tryForExplode,
                               float critMultiplier, GameObject sourceWeapon,
                               bool ignoreTotalDamageTakenMultiplier, bool fromExplosion,
                               out EnemyDamageCapture __state)
    {
        __state = null;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        if (EnemySyncRegistry.IsApplyingAuthoritativeHealthFor(__instance)) return true;
        // Order matters: the per-enemy authoritative health exemption above takes precedence over
        // this blanket skip during replay.
        if (EnemySyncRegistry.IsReplayingAuthoritativeDamage) return false;

        if (plugin.IsHost)
        {
            // multiplier is passed by ref, so the scaled value is both what the native method
            // applies and what Capture encodes.
            plugin.ScaleEnemyDamageForCoop(ref multiplier);
            __state = plugin.CaptureHostEnemyDamage(
                __instance, target, force, hitPoint, multiplier, tryForExplode,
                critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
            return true;
        }

        plugin.TryRelayEnemyDamage(__instance, target, force, hitPoint, multiplier,
            tryForExplode, critMultiplier, sourceWeapon,
            ignoreTotalDamageTakenMultiplier, fromExplosion);
        return false;
    }

    private static void Postfix(EnemyDamageCapture __state)
    {
        if (__state != null) BloodlinkPlugin.Instance?.PublishHostEnemyDamage(__state);
    }

    /// <summary>
    /// Returning __exception rethrows any error unchanged. Tying EndCapture to a non-null state
    /// lowers the depth exactly once per capture.
    /// </summary>
    private static Exception Finalizer(Exception __exception, EnemyDamageCapture __state)
    {
        if (__state != null) DamageRequestAuthority.EndCapture();
        return __exception;
    }
}
