/*
 * Harmony patches that make the host the owner of door state in co-op. Each prefix lets the native
 * Door method run when disconnected, on the host, or while DoorStateSync or ItemSync is replaying
 * state, and otherwise blocks it or turns it into a request on replicas. Each postfix reports the
 * mutation to the plugin unless a replay is in progress. On the host, LockOpen and LockClose wrap
 * their native call in Begin/EndCompoundMutation so the Lock and Unlock they trigger belong to one
 * action. DoorController.Close is held off on the host while a living player is near the door.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Combat;

[HarmonyPatch(typeof(Door), "Open")]
internal static class DoorOpenSyncPatch
{
    /// <summary>
    /// Replica path: the open request always goes to the host, and the return value only decides
    /// whether the local animation runs now.
    /// </summary>
    private static bool Prefix(Door __instance, bool enemy, bool skull)
    {
        // Replays of host state must run natively and must not be re-sent, which is why these two
        // flags short-circuit every prefix and postfix here.
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost) return true;
        plugin.RequestDoorOpen(__instance, enemy, skull);
        // Preserve local animation/sound prediction for an unlocked door; if the host later
        // denies, its authoritative state message snaps the door back closed. A locked door
        // remains native and requests/blocks until the host grants it.
        return !__instance.locked;
    }

    /// <summary>
    /// Harmony runs postfixes even when the prefix skipped the original, so this call is also made
    /// after a blocked replica open.
    /// </summary>
    private static void Postfix(Door __instance, bool enemy, bool skull)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(
            __instance, DoorMutation.Open, enemy, skull, false);
    }
}

// On the host, a door controller does not close its door while any living player is near it.
[HarmonyPatch(typeof(DoorController), "Close")]
internal static class DoorControllerPresencePatch
{
    /// <summary>
    /// Returning false skips the close. With no Door above the controller, the native close is
    /// allowed.
    /// </summary>
    private static bool Prefix(DoorController __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost || __instance == null)
            return true;
        var door = __instance.GetComponentInParent<Door>();
        return door == null || !DoorPresence.AnyLivingPlayerNear(door, plugin.Network);
    }
}

[HarmonyPatch(typeof(Door), "Close")]
internal static class DoorCloseSyncPatch
{
    /// <summary>
    /// Replicas never close a door on their own. Only the host, a disconnected game or a replay
    /// runs the native close.
    /// </summary>
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    /// <summary>
    /// force is passed through with the mutation. The enemy and skull slots only apply to Open, so
    /// they carry false here.
    /// </summary>
    private static void Postfix(Door __instance, bool force)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(
            __instance, DoorMutation.Close, false, false, force);
    }
}

[HarmonyPatch(typeof(Door), "Lock")]
internal static class DoorLockSyncPatch
{
    /// <summary>
    /// Same host-only gate as Close, so a replica's lock state changes only through a replayed host
    /// message.
    /// </summary>
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(
            __instance, DoorMutation.Lock, false, false, false);
    }
}

[HarmonyPatch(typeof(Door), "Unlock")]
internal static class DoorUnlockSyncPatch
{
    private static bool Prefix()
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost;
    }

    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        BloodlinkPlugin.Instance?.BroadcastDoorMutation(
            __instance, DoorMutation.Unlock, false, false, false);
    }
}

[HarmonyPatch(typeof(Door), "LockOpen")]
internal static class DoorLockOpenSyncPatch
{
    /// <summary>
    /// A compound begins only on the host and only when the native call is about to run, matching
    /// the EndCompoundMutation call in the postfix.
    /// </summary>
    private static bool Prefix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        // LockOpen -> Lock -> Unlock are one intentional host action. Without suppression a
        // joiner can briefly use its normal Open path against its pre-update lock state.
        if (!plugin.IsHost) return false;
        plugin.DoorStateSync.BeginCompoundMutation(__instance);
        return true;
    }

    /// <summary>
    /// Begin and End bracket exactly the native LockOpen, including any Lock or Unlock it calls,
    /// and the LockOpen broadcast comes after End.
    /// </summary>
    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        var plugin = BloodlinkPlugin.Instance;
        // Replicas returned false in the prefix and never began a compound, so they must not end
        // one here.
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost) return;
        plugin.DoorStateSync.EndCompoundMutation(__instance);
        plugin.BroadcastDoorMutation(__instance, DoorMutation.LockOpen, false, false, false);
    }
}

[HarmonyPatch(typeof(Door), "LockClose")]
internal static class DoorLockCloseSyncPatch
{
    private static bool Prefix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        if (!plugin.IsHost) return false;
        // Same bracketing as LockOpen, opened here and closed in the postfix before the LockClose
        // broadcast.
        plugin.DoorStateSync.BeginCompoundMutation(__instance);
        return true;
    }

    private static void Postfix(Door __instance)
    {
        if (DoorStateSync.IsApplyingRemote || ItemSync.IsApplyingScenario) return;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || !plugin.IsHost) return;
        plugin.DoorStateSync.EndCompoundMutation(__instance);
        plugin.BroadcastDoorMutation(__instance, DoorMutation.LockClose, false, false, false);
    }
}
