using ULTRAKILL.Bloodlink.Core;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    // One narrow capability for presentation objects, not an unconditional
    // bypass of state synchronisation.  The only mechanisms allowed to hide a
    // portal or window are the sanctioned authored-state and streaming lanes,
    // whose explicit read-only continuity refreshes render them transparent or
    // wall-only. Native player portal culling remains authoritative.
    internal static class PortalPresentationGuard
    {
        internal static bool BlocksRemoteDeactivation(GameObject target)
        {
            if (target == null) return false;
            // A portal seam over a native room-exit blocker can be disabled
            // mid-transition. While a cooperative session has another player in
            // the scene, always retain the invisible seam presentation rather
            // than removing it from view and collider ownership simultaneously.
            BloodlinkPlugin preservingSession = BloodlinkPlugin.Instance;
            // In Level 8- scenes with more than one player, surfaces that LocalViewCulling
            // preserves stay active, even when no remote update is running.
            if (preservingSession != null && preservingSession.IsConnected &&
                preservingSession.Network.Players.Count > 1 &&
                (SceneHelper.CurrentScene ?? "").StartsWith("Level 8-", System.StringComparison.Ordinal) &&
                LocalViewCulling.PreserveSurface(target.GetComponent<OnCameraVisible>()))
                return true;
            // Otherwise deactivation is blocked only while one of these remote or streaming lanes
            // is applying.
            if (!SceneObjectStateSync.IsApplyingRemote && !DoorStateSync.IsApplyingRemote &&
                !WorldObjectSync.IsApplyingRemote &&
                !(preservingSession != null && preservingSession.NativeMechanisms.IsApplying) &&
                !RoomStreaming.IsApplying && !WorldInputSync.IsApplying) return false;
            // A portal or camera-visibility component on the object itself or on any child blocks
            // hiding it.
            return target.GetComponent<Portal.Portal>() != null ||
                   target.GetComponentInChildren<Portal.Portal>() != null ||
                   target.GetComponent<OnCameraVisible>() != null ||
                   target.GetComponentInChildren<OnCameraVisible>() != null;
        }
    }

    [HarmonyPatch(typeof(GameObject), nameof(GameObject.SetActive))]
    internal static class PortalPresentationGuardPatch
    {
        private static bool Prefix(GameObject __instance, bool value)
        {
            // FraudTvPassage decides first; when it handles the call, its result alone decides
            // whether native SetActive runs.
            if (FraudTvPassage.TryHandleActivation(__instance, value, out bool handledActivation))
                return handledActivation;
            // Activation always passes. Returning false skips the native SetActive, so the object
            // stays active.
            return value || !PortalPresentationGuard.BlocksRemoteDeactivation(__instance);
        }
    }
}
