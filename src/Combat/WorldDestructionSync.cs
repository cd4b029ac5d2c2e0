/*
 * Harmony hooks that turn local destruction into scene-object sync. Each prefix captures state
 * before the original runs, and its postfix commits that state afterward through Harmony's
 * __state. Both prefixes skip capture while remote state is being applied or WorldObjectSync
 * reports a native mutation, so changes replayed from the network are not echoed.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    [HarmonyLib.HarmonyPatch(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Destroy), new[] { typeof(UnityEngine.Object) })]
    internal static class GenericSceneObjectDestroySyncPatch
    {
        // Only the single-argument Destroy overload is hooked. A GameObject is captured as a
        // Destroy operation and a component through CaptureSceneObjectComponent; any other object
        // yields no state.
        static void Prefix(UnityEngine.Object obj, out SceneObjectState __state)
        {
            __state = null;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || SceneObjectStateSync.IsApplyingRemote ||
                WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation) return;
            var gameObject = obj as GameObject;
            if (gameObject != null)
            {
                __state = plugin.CaptureSceneObjectState(gameObject, SceneObjectOperation.Destroy, false, 0f);
                return;
            }
            var component = obj as Component;
            if (component != null) __state = plugin.CaptureSceneObjectComponent(component, 0f);
        }

        static void Postfix(SceneObjectState __state)
        {
            if (__state == null) return;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected) plugin.CommitSceneObjectState(__state);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Breakable), nameof(Breakable.Break), new[] { typeof(float) })]
    internal static class BreakableSyncPatch
    {
        // Always lets Break run. Native-mutation mode starts only when a mutation was captured;
        // the Destroy prefix checks that mode.
        static bool Prefix(Breakable __instance, float damage, out WorldMutation __state)
        {
            __state = null;
            if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation || SceneObjectStateSync.IsApplyingRemote) return true;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            __state = plugin.CaptureBreakableMutation(__instance, damage);
            if (__state != null) WorldObjectSync.BeginNativeMutation();
            return true;
        }

        static void Postfix(WorldMutation __state)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected && __state != null)
                plugin.CommitCapturedWorldMutation(__state);
        }

        // Runs even when Break throws and ends native-mutation mode only if the prefix began it.
        // The exception is returned unchanged, so it still propagates.
        static Exception Finalizer(Exception __exception, WorldMutation __state)
        {
            if (__state != null) WorldObjectSync.EndNativeMutation();
            return __exception;
        }
    }
}
