/*
 * Harmony patch that replicates Breakable.ForceBreak to connected peers. The prefix captures a
 * world mutation only for a local break while connected, then opens a native-mutation scope. The
 * postfix commits that capture after the original runs, and the finalizer closes the scope.
 */
using System;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

[HarmonyPatch(typeof(Breakable), nameof(Breakable.ForceBreak))]
internal static class ForceBreakSyncPatch
{
    private static void Prefix(Breakable __instance, out WorldMutation? __state)
    {
        __state = null;
        if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation || SceneObjectStateSync.IsApplyingRemote)
            return;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected)
            return;
        __state = plugin.CaptureBreakableMutation(__instance, 99999f);
        if (__state is not null)
            WorldObjectSync.BeginNativeMutation();
    }

    private static void Postfix(WorldMutation? __state)
    {
        if (__state is not null)
            BloodlinkPlugin.Instance?.CommitCapturedWorldMutation(__state);
    }

    /// <summary>
    /// Runs even when ForceBreak throws, so each BeginNativeMutation is paired with an
    /// EndNativeMutation. Returning the exception unchanged lets it propagate.
    /// </summary>
    private static Exception? Finalizer(Exception? __exception, WorldMutation? __state)
    {
        if (__state is not null)
            WorldObjectSync.EndNativeMutation();
        return __exception;
    }
}
