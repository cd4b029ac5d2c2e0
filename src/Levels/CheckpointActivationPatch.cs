/*
 * Routes checkpoint activation through the host: a connected joiner sends a request instead of
 * activating, the host broadcasts each checkpoint it activates, and ApplyHostCommit replays a host
 * commit locally.
 */
using ULTRAKILL.Bloodlink.Core;
using HarmonyLib;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>Routes joiner checkpoint triggers through host validation.</summary>
    [HarmonyPatch(typeof(CheckPoint), "ActivateCheckPoint")]
    internal static class CheckpointActivationPatch
    {
        private static bool applyingHostCommit;

        private static bool Prefix(CheckPoint __instance)
        {
            var plugin = BloodlinkPlugin.Instance;
            // Returning false skips the game's activation; applyingHostCommit lets a
            // host-committed activation run unchanged.
            if (plugin == null || !plugin.IsConnected || plugin.IsHost || applyingHostCommit)
            { return true; }
            plugin.RequestCheckpoint(__instance);
            return false;
        }

        private static void Postfix(CheckPoint __instance)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || applyingHostCommit)
            { return; }
            plugin.BroadcastCheckpointCommit(__instance);
        }

        internal static void ApplyHostCommit(CheckPoint checkpoint)
        {
            if (checkpoint == null || checkpoint.activated) { return; }
            // While the flag is set, Prefix runs the original and Postfix skips broadcasting;
            // finally clears it even if activation throws.
            applyingHostCommit = true;
            try { checkpoint.ActivateCheckPoint(); }
            finally { applyingHostCommit = false; }
        }
    }
}
