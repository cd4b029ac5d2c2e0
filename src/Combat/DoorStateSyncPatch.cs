/*
 * Keeps door state consistent across connected players by patching Door methods. While connected,
 * room optimization is skipped, clients send open requests to the host, and clients skip Close,
 * Lock, Unlock, LockOpen and LockClose. Each postfix reports its mutation through
 * BroadcastDoorMutation. Every patch lets calls through untouched while
 * DoorStateSync.IsApplyingRemote or ItemSync.IsApplyingScenario is set, so applying remote state
 * is neither blocked nor reported again.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    // Door optimization is skipped while connected, so rooms stay active for
    // every player.
    [HarmonyPatch(typeof(Door), "Optimize")]
    static class CoopKeepRoomsLoadedPatch
    {
        /// <summary>
        /// Returning false skips the native Optimize whenever a plugin exists and is connected.
        /// </summary>
        static bool Prefix()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected;
        }
    }

    [HarmonyPatch(typeof(Door), "Open")]
    static class DoorOpenSyncPatch
    {
        static bool Prefix(Door __instance, bool enemy, bool skull)
        {
            // Replicated or scenario changes run natively and are not sent to the host as
            // requests.
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || plugin.IsHost) return true;

            // Clients ask the host to open the door; a locked door stays shut
            // locally.
            plugin.RequestDoorOpen(__instance, enemy, skull);
            // An unlocked door opens locally at once while the request is sent; for a locked door,
            // returning the negation of locked skips the native Open.
            return !__instance.locked;
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped Open, so a client's locked door
        /// still reaches BroadcastDoorMutation; what gets sent then is decided there.
        /// </summary>
        static void Postfix(Door __instance, bool enemy, bool skull)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
            BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance,
                DoorMutation.Open, enemy, skull, false);
        }
    }

    [HarmonyPatch(typeof(Door), "Close")]
    static class DoorCloseSyncPatch
    {
        /// <summary>
        /// Clients skip the native Close; only the host, or a game with no connection, closes doors
        /// here.
        /// </summary>
        static bool Prefix()
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected || plugin.IsHost;
        }

        /// <summary>
        /// The force argument of Close is passed along with the Close mutation.
        /// </summary>
        static void Postfix(Door __instance, bool force)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
            BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance,
                DoorMutation.Close, false, false, force);
        }
    }

    [HarmonyPatch(typeof(Door), "Lock")]
    static class DoorLockSyncPatch
    {
        /// <summary>
        /// Same rule as Close: on a connected client the native Lock does not run.
        /// </summary>
        static bool Prefix()
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected || plugin.IsHost;
        }

        static void Postfix(Door __instance)
        {
            if (!DoorStateSync.IsApplyingRemote && !ItemSync.IsApplyingScenario)
                BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance,
                    DoorMutation.Lock, false, false, false);
        }
    }

    [HarmonyPatch(typeof(Door), "Unlock")]
    static class DoorUnlockSyncPatch
    {
        /// <summary>
        /// Unlock follows the same host-only rule.
        /// </summary>
        static bool Prefix()
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected || plugin.IsHost;
        }

        static void Postfix(Door __instance)
        {
            if (!DoorStateSync.IsApplyingRemote && !ItemSync.IsApplyingScenario)
                BloodlinkPlugin.Instance?.BroadcastDoorMutation(__instance,
                    DoorMutation.Unlock, false, false, false);
        }
    }

    // LockOpen()/LockClose() run other door calls inside them. The host groups
    // those into one compound mutation, so replicas replay a single net state.
    [HarmonyPatch(typeof(Door), "LockOpen")]
    static class DoorLockOpenSyncPatch
    {
        /// <summary>
        /// Clients skip LockOpen entirely. On the host, BeginCompoundMutation opens the group
        /// before the native body makes its nested door calls.
        /// </summary>
        static bool Prefix(Door __instance)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            if (!plugin.IsHost) return false;

            plugin.DoorStateSync.BeginCompoundMutation(__instance);
            return true;
        }

        /// <summary>
        /// On a client whose prefix returned false, this postfix still runs and stops at the host
        /// check. On the host, the compound group is ended before the single LockOpen mutation is
        /// broadcast.
        /// </summary>
        static void Postfix(Door __instance)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !plugin.IsHost) return;

            plugin.DoorStateSync.EndCompoundMutation(__instance);
            plugin.BroadcastDoorMutation(__instance,
                DoorMutation.LockOpen, false, false, false);
        }
    }

    [HarmonyPatch(typeof(Door), "LockClose")]
    static class DoorLockCloseSyncPatch
    {
        /// <summary>
        /// Mirrors LockOpen: the BeginCompoundMutation here must be matched by EndCompoundMutation
        /// in the postfix.
        /// </summary>
        static bool Prefix(Door __instance)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            if (!plugin.IsHost) return false;

            plugin.DoorStateSync.BeginCompoundMutation(__instance);
            return true;
        }

        /// <summary>
        /// Ends the group and broadcasts LockClose, on the host only.
        /// </summary>
        static void Postfix(Door __instance)
        {
            if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !plugin.IsHost) return;

            plugin.DoorStateSync.EndCompoundMutation(__instance);
            plugin.BroadcastDoorMutation(__instance,
                DoorMutation.LockClose, false, false, false);
        }
    }
}
