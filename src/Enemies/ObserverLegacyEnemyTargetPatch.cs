/*
 * Host-side patches that let legacy enemy targeting pick remote players. Results of TrackPlayer
 * and TrackPlayerIfAllowed go through LegacyEnemyTargetSelection, which may swap the native target
 * for a remote player's proxy target. UpdateTarget is wrapped so that a still-valid remote target
 * survives a switch back to a player. GetVelocity reports a remote proxy's velocity.
 */
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Events;
using ULTRAKILL.Bloodlink.Network;
using ULTRAKILL.Bloodlink.Patches;
using ULTRAKILL.Portal;

namespace ULTRAKILL.Bloodlink.Enemies
{
    internal static class LegacyEnemyTargetSelection
    {
        /// <summary>
        /// Shared by every enemy and both track patches; incremented on each call that passes the
        /// remote-lock check.
        /// </summary>
        private static uint targetChoice;

        public static void ReplaceWithRemoteTarget(ref EnemyTarget current)
        {
            BloodlinkPlugin instance = BloodlinkPlugin.Instance;
            if (current == null || instance == null || !instance.IsConnected || !instance.IsHost)
            {
                return;
            }
            RemotePlayerTargetProxy locked = RemoteLegacyTarget.Resolve(current);
            if (locked != null && locked.ValidForLegacyTarget)
            {
                return;
            }
            NewMovement localPlayer = NewMovement.Instance;
            targetChoice++;
            // While the local player is alive, odd counts keep the native target, so about every
            // other call goes remote; with the local player dead or absent every call tries a
            // remote target. Example: counts 1 and 3 keep, 2 and 4 swap.
            if (localPlayer != null && !localPlayer.dead && (targetChoice & 1u) != 0)
            {
                return;
            }
            // With no remote target available, the native result stays.
            if (!RemotePlayerTargetProxy.TryGetNextLegacyTarget(out RemotePlayerTargetProxy remote) ||
                remote == null)
            {
                return;
            }
            current = remote.LegacyTarget;
        }
    }

    /// <summary>
    /// Host-only: keeps a remote player target that was still valid before
    /// the native target update.
    /// </summary>
    [HarmonyPatch(typeof(EnemyIdentifier), "UpdateTarget")]
    internal static class KeepLivingEnemyTargetPatch
    {
        private static void Prefix(EnemyIdentifier __instance, out EnemyTarget __state)
        {
            __state = __instance.target;
        }

        private static void Postfix(EnemyIdentifier __instance, EnemyTarget __state)
        {
            BloodlinkPlugin instance = BloodlinkPlugin.Instance;
            if (instance == null || !instance.IsHost || !instance.IsConnected || __instance.dead)
            {
                return;
            }
            EnemyTarget current = __instance.target;
            // Only a switch to a player target is overridden; a change to a non-player target
            // stands.
            if (current == null || !current.isPlayer)
            {
                return;
            }
            RemotePlayerTargetProxy held = RemoteLegacyTarget.Resolve(__state);
            if (held != null && held.ValidForLegacyTarget)
            {
                __instance.target = held.LegacyTarget;
            }
        }
    }

    [HarmonyPatch(typeof(EnemyTarget), "TrackPlayerIfAllowed")]
    internal static class TrackPlayerIfAllowedPatch
    {
        private static void Postfix(ref EnemyTarget __result)
        {
            LegacyEnemyTargetSelection.ReplaceWithRemoteTarget(ref __result);
        }
    }

    [HarmonyPatch(typeof(EnemyTarget), "TrackPlayer")]
    internal static class TrackPlayerPatch
    {
        private static void Postfix(ref EnemyTarget __result)
        {
            LegacyEnemyTargetSelection.ReplaceWithRemoteTarget(ref __result);
        }
    }

    [HarmonyPatch(typeof(EnemyTarget), "GetVelocity")]
    internal static class EnemyTargetVelocityPatch
    {
        private static bool Prefix(EnemyTarget __instance, ref Vector3 __result)
        {
            // Non-player targets and players without a RemotePlayerTargetProxy on their transform
            // use the native GetVelocity. Otherwise the proxy's Velocity is returned and the
            // original is skipped.
            if (__instance == null || !__instance.isPlayer || __instance.targetTransform == null)
            {
                return true;
            }
            RemotePlayerTargetProxy remote =
                __instance.targetTransform.GetComponent<RemotePlayerTargetProxy>();
            if (remote == null)
            {
                return true;
            }
            __result = remote.Velocity;
            return false;
        }
    }
}
