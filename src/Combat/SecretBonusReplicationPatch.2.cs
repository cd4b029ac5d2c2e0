using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    // Clients ask the host to collect secret bonuses. The host alone records
    // the pickup, so one secret cannot be awarded once per player.
    [HarmonyPatch(typeof(Bonus), "OnTriggerEnter")]
    static class SecretBonusReplicationPatch
    {
        /// <summary>
        /// Prefix sets this and Postfix consumes it within the same call. Both clear it, so a
        /// location never carries over to another pickup.
        /// </summary>
        static SecretBonusLocation pendingHostPickup;
        /// <summary>
        /// True only inside ApplyRemotePickup, so Prefix lets the replicated call run natively
        /// instead of sending another request.
        /// </summary>
        static bool applyingRemotePickup;

        internal static bool IsActivated(Bonus bonus)
        {
            return bonus != null && bonus.activated;
        }

        internal static bool ApplyRemotePickup(Bonus bonus, Collider playerCollider)
        {
            if (bonus == null || playerCollider == null) return false;

            // Let the native pickup run for this replicated award.
            applyingRemotePickup = true;
            try { bonus.OnTriggerEnter(playerCollider); }
            finally { applyingRemotePickup = false; }
            return IsActivated(bonus) || (object)bonus == null;
        }

        static bool Prefix(Bonus __instance, Collider other, out bool __state)
        {
            __state = false;
            pendingHostPickup = null;

            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // Ghost and supercharge bonuses, negative secret numbers and non-player colliders keep
            // native behaviour.
            if (plugin == null || !plugin.IsConnected || __instance == null || __instance.ghost
                || __instance.superCharge || __instance.secretNumber < 0
                || other == null || !other.CompareTag("Player")) return true;

            // Remember whether the bonus was already taken before the native
            // pickup runs.
            __state = IsActivated(__instance);
            if (__state || applyingRemotePickup) return true;

            if (!plugin.IsHost)
            {
                // The host decides the pickup; its answer is applied by
                // ApplyRemotePickup.
                plugin.RequestSecretBonusPickup(__instance);
                return false;
            }

            // Without a scene identity the pickup still happens natively, but it is not reported
            // because pendingHostPickup stays null.
            if (!SceneObjectIdentity.TryBuild(__instance, out string levelToken,
                    out string stableKey, out byte sceneOrder)) return true;
            pendingHostPickup = new SecretBonusLocation(
                levelToken, stableKey, sceneOrder, __instance.secretNumber);
            return true;
        }

        static void Postfix(Bonus __instance, bool __state)
        {
            SecretBonusLocation location = pendingHostPickup;
            pendingHostPickup = null;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // __state true means the bonus was already collected before this call, so there is
            // nothing new to report.
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || __state
                || applyingRemotePickup || location == null) return;
            if (!IsActivated(__instance) && (object)__instance != null) return;

            // Report the pickup only once the native call has collected it.
            plugin.NotifyHostSecretBonusPickedUp(location);
        }
    }
}
