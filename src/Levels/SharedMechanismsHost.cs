/*
 * Hooks ObjectActivator activation, deactivation and trigger contacts so the plugin's
 * NativeMechanisms decides whether the game's own logic runs. For Activate and Deactivate,
 * BeforeActivator can skip the original and reports through __state whether ItemSync.EndScenario
 * must be called afterwards, which the finalizer does even when the original throws. Trigger
 * contacts are skipped for activators NativeMechanisms owns, unless the host is handling an enemy
 * activator.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;

namespace ULTRAKILL.Bloodlink.Levels;

[HarmonyPatch(typeof(ObjectActivator), nameof(ObjectActivator.Activate), typeof(bool))]
static class SharedActivatorStartPatch
{
    /// <summary>
    /// Harmony runs finalizers whether or not the original threw; returning the same exception
    /// rethrows it, and null means no error occurred.
    /// </summary>
    static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state) ItemSync.EndScenario(__exception);
        return __exception;
    }

    static bool Prefix(ObjectActivator __instance, bool ignoreDisabled, out bool __state)
    {
        __state = false;
        var plugin = BloodlinkPlugin.Instance;
        // Without a plugin instance the original always runs; true tells BeforeActivator this is
        // an activation.
        return plugin == null || plugin.NativeMechanisms.BeforeActivator(__instance, true, ignoreDisabled, out __state);
    }

    static void Postfix(ObjectActivator __instance, bool __state)
        => BloodlinkPlugin.Instance?.NativeMechanisms.AfterActivator(__instance, true, __state);
}

[HarmonyPatch(typeof(ObjectActivator), nameof(ObjectActivator.Deactivate))]
static class SharedActivatorStopPatch
{
    static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state) ItemSync.EndScenario(__exception);
        return __exception;
    }

    static bool Prefix(ObjectActivator __instance, out bool __state)
    {
        __state = false;
        var plugin = BloodlinkPlugin.Instance;
        return plugin == null || plugin.NativeMechanisms.BeforeActivator(__instance, false, false, out __state);
    }

    static void Postfix(ObjectActivator __instance, bool __state)
        => BloodlinkPlugin.Instance?.NativeMechanisms.AfterActivator(__instance, false, __state);
}

[HarmonyPatch]
static class SharedActivatorContactsPatch
{
    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectActivator), "OnTriggerEnter");
        yield return AccessTools.Method(typeof(ObjectActivator), "OnTriggerExit");
    }

    static bool Prefix(ObjectActivator __instance)
    {
        var plugin = BloodlinkPlugin.Instance;
        // The original trigger handler runs with no plugin, on the host for enemy activators, or
        // when NativeMechanisms does not own the activator.
        return plugin == null || (plugin.IsHost && __instance.forEnemies) || !plugin.NativeMechanisms.OwnsActivator(__instance);
    }
}
