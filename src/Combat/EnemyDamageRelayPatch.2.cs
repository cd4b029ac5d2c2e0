/*
 * Routes every EnemyIdentifier.DeliverDamage call while connected: the host scales the multiplier
 * and captures the hit, and clients relay it. The prefix hands a capture to the postfix, which
 * publishes it after native damage, and the finalizer closes the capture even when DeliverDamage
 * throws.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    // The host scales and broadcasts native enemy damage; clients forward
    // theirs to the host instead of applying it.
    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    internal static class EnemyDamageRelayPatch
    {
        static bool Prefix(EnemyIdentifier __instance, GameObject target, Vector3 force, Vector3 hitPoint, ref float multiplier, bool tryForExplode, float critMultiplier, GameObject sourceWeapon, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion, out EnemyDamageCapture __state)
        {
            __state = null;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            // Authoritative health updates for this enemy run natively, as does offline play; a
            // replay in progress skips the native call.
            if (EnemySyncRegistry.IsApplyingAuthoritativeHealthFor(__instance)) return true;
            if (EnemySyncRegistry.IsReplayingAuthoritativeDamage) return false;

            if (plugin.IsHost)
            {
                // The multiplier is passed by ref, so the scaled value is both used by the native
                // call and recorded in the capture.
                plugin.ScaleEnemyDamageForCoop(ref multiplier);
                __state = plugin.CaptureHostEnemyDamage(__instance, target, force, hitPoint,
                    multiplier, tryForExplode, critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
                return true;
            }

            // Clients never apply damage locally; the host's result sets their
            // enemy health.
            plugin.TryRelayEnemyDamage(__instance, target, force, hitPoint, multiplier,
                tryForExplode, critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
            return false;
        }

        static void Postfix(EnemyDamageCapture __state)
        {
            if (__state != null) BloodlinkPlugin.Instance?.PublishHostEnemyDamage(__state);
        }

        /// <summary>
        /// Runs even when DeliverDamage throws, so the capture depth is lowered although the
        /// postfix is skipped. The exception is returned unchanged and rethrown.
        /// </summary>
        static Exception Finalizer(Exception __exception, EnemyDamageCapture __state)
        {
            if (__state != null) DamageRequestAuthority.EndCapture();
            return __exception;
        }
    }
}
