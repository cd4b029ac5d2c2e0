/*
 * Applies the same capture, commit and scope steps as the breakable patch, here around
 * Glass.Shatter.
 */
using System;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat;

/// <summary>
/// Captures Glass.Shatter as a world mutation so it can be replicated to connected players.
/// The original game path always runs.
/// </summary>
[HarmonyPatch(typeof(Glass), nameof(Glass.Shatter))]
internal static class GlassSyncPatch
{
    private static bool Prefix(Glass __instance, out WorldMutation? __state)
    {
        __state = null;
        // No capture is made while a remote or native mutation is being applied, so a shatter
        // triggered during those is not recorded again.
        if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation || SceneObjectStateSync.IsApplyingRemote)
            return true;
        var plugin = BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected)
            return true;

        __state = plugin.CaptureGlassMutation(__instance);
        if (__state is not null)
            WorldObjectSync.BeginNativeMutation();
        return true;
    }

    private static void Postfix(WorldMutation? __state)
    {
        var plugin = BloodlinkPlugin.Instance;
        // The connection is checked again here, so a capture is dropped if the plugin instance is
        // gone or disconnected by the time Shatter returns. The finalizer still ends the scope
        // either way.
        if (plugin != null && plugin.IsConnected && __state is not null)
            plugin.CommitCapturedWorldMutation(__state);
    }

    private static Exception? Finalizer(Exception? __exception, WorldMutation? __state)
    {
        // Keyed on the captured state rather than the flag, so only the call that began the scope
        // ends it.
        if (__state is not null)
            WorldObjectSync.EndNativeMutation();
        return __exception;
    }
}
