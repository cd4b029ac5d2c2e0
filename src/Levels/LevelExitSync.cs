/*
 * Harmony patches that route item pickups, put-downs, copies, placement checks, holds and throws
 * into the plugin's ItemSync. Pickup and put-down wrap each call in a BeginScenario and
 * EndScenario pair, prepare a transition before the native method and publish it afterwards. On a
 * connected client the native method is skipped unless a remote change is being applied, and it is
 * skipped whenever the hand is being restored. Placement-zone checks follow the same host
 * authority, and throws pass the held item from prefix to postfix through Harmony state.
 */
using System;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

[HarmonyPatch(typeof(ItemIdentifier), nameof(ItemIdentifier.PickUp))]
internal static class ItemPickedUpSyncPatch
{
    /// <summary>
    /// The transition is prepared before the run-or-skip decision, so the postfix, which Harmony
    /// runs even when the original is skipped, receives it either way.
    /// </summary>
    private static bool Prefix(ItemIdentifier __instance,
        out ItemSync.NativeTransition __state)
    {
        ItemSync.BeginScenario();
        var plugin = BloodlinkPlugin.Instance;
        __state = plugin != null
            ? plugin.ItemSync.PrepareTransition(__instance, ItemAction.PickUp, plugin.Network)
            : null;
        // Native pickup runs offline, on the host or while a remote change is applied, and never
        // while the hand is being restored.
        return !ItemSync.IsRestoringHand && (plugin == null || !plugin.IsConnected
            || plugin.IsHost || ItemSync.IsApplyingRemote);
    }

    private static void Postfix(ItemSync.NativeTransition __state)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
            plugin.ItemSync.PublishTransition(__state, plugin.Network);
    }

    /// <summary>
    /// Always closes the scenario opened in the prefix; whatever EndScenario returns is rethrown,
    /// and null means no exception.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        return ItemSync.EndScenario(__exception);
    }
}

[HarmonyPatch(typeof(ItemIdentifier), nameof(ItemIdentifier.PutDown))]
internal static class ItemPutDownSyncPatch
{
    private static bool Prefix(ItemIdentifier __instance,
        out ItemSync.NativeTransition __state)
    {
        ItemSync.BeginScenario();
        var plugin = BloodlinkPlugin.Instance;
        __state = plugin != null
            ? plugin.ItemSync.PrepareTransition(__instance, ItemAction.PutDown, plugin.Network)
            : null;
        // The same authority rule as pickup.
        return !ItemSync.IsRestoringHand && (plugin == null || !plugin.IsConnected
            || plugin.IsHost || ItemSync.IsApplyingRemote);
    }

    private static void Postfix(ItemSync.NativeTransition __state)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
            plugin.ItemSync.PublishTransition(__state, plugin.Network);
    }

    private static Exception Finalizer(Exception __exception)
    {
        return ItemSync.EndScenario(__exception);
    }
}

[HarmonyPatch(typeof(ItemIdentifier), nameof(ItemIdentifier.CreateCopy))]
internal static class ItemCopySyncPatch
{
    /// <summary>
    /// Runs after CreateCopy, so the new copy exists and can be registered against its source.
    /// </summary>
    private static void Postfix(ItemIdentifier __instance, ItemIdentifier __result)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
            plugin.ItemSync.RegisterCopy(__instance, __result, plugin.Network);
    }
}

[HarmonyPatch(typeof(ItemPlaceZone), nameof(ItemPlaceZone.CheckItem))]
internal static class ItemPlaceZoneAuthorityPatch
{
    /// <summary>
    /// Preliminary checks always run; the final check runs only offline, on the host or while a
    /// remote change is applied.
    /// </summary>
    private static bool Prefix(bool prelim)
    {
        var plugin = BloodlinkPlugin.Instance;
        return prelim || plugin == null || !plugin.IsConnected
            || plugin.IsHost || ItemSync.IsApplyingRemote;
    }
}

[HarmonyPatch(typeof(Punch), nameof(Punch.ForceHold))]
internal static class ItemPriorZonePatch
{
    /// <summary>
    /// On clients only, the item's zones are recorded before ForceHold runs.
    /// </summary>
    private static void Prefix(ItemIdentifier itid)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin != null && plugin.IsConnected && !plugin.IsHost)
            plugin.ItemSync.RememberPriorZones(itid);
    }
}

[HarmonyPatch(typeof(Punch), nameof(Punch.ForceThrow))]
internal static class ItemThrowSyncPatch
{
    /// <summary>
    /// Captures the item held when ForceThrow was called, because the postfix receives only this
    /// state.
    /// </summary>
    private static void Prefix(Punch __instance, out ItemIdentifier __state)
    {
        __state = __instance.heldItem;
    }

    private static void Postfix(ItemIdentifier __state)
    {
        var plugin = BloodlinkPlugin.Instance;
        if (plugin != null)
            plugin.ItemSync.NotifyThrow(__state, plugin.Network);
    }
}
