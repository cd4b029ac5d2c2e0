/*
 * Harmony patches that make the host the authority over blood fillers, switch lock gates and
 * switches. On a connected guest, the native fill, lock and press methods are skipped, so these
 * objects change only through replicated state. CampaignGateAuthority packs a gate's lock states
 * into a bit mask and replays received masks. CampaignSwitchAuthority publishes host presses and
 * replays them on guests. Each replay sets a static applying field around the native call so that
 * the guest prefix lets that instance's calls run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels;

[HarmonyPatch(typeof(BloodFiller), "FillBloodSlider")]
internal static class HostBloodFillerDamagePatch
{
    /// <summary>
    /// Returning false on a connected guest skips the native method, so guests never fill locally.
    /// </summary>
    static bool Prefix() => BloodFillerSync.CanFill;
}

[HarmonyPatch(typeof(BloodFiller), "InstaFill")]
internal static class HostBloodFillerInstantPatch
{
    /// <summary>
    /// Instant fills are blocked the same way as damage-driven ones.
    /// </summary>
    static bool Prefix() => BloodFillerSync.CanFill;
}

// Bit N of MechanismState.Point is lock state N; bits past the native locks
// drive the boss locks.
[HarmonyPatch]
internal static class CampaignGateAuthority
{
    /// <summary>
    /// Gate whose native methods are being replayed; the prefix lets that instance through.
    /// </summary>
    private static LimboSwitchLock applying;

    /// <summary>
    /// The 31 limit keeps every lock bit, plus one bit for boss locks when present, inside a
    /// non-negative int mask.
    /// </summary>
    private static bool Supported(LimboSwitchLock gate)
    {
        if (gate == null || gate.type == SwitchLockType.Unassigned ||
            gate.locks == null) return false;
        int bossLocks = gate.primeBossLocks == null ||
            gate.primeBossLocks.Length == 0 ? 0 : 1;
        return gate.locks.Length != 0 &&
            gate.locks.Length + bossLocks <= 31 &&
            SceneObjectIdentity.HasPrimedIdentity(gate.transform) &&
            !SceneObjectIdentity.IsCheckpointBackup(gate.transform);
    }

    /// <summary>
    /// CheckSaves, OpenLock and CheckLocks all share the single Prefix below.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(LimboSwitchLock), "CheckSaves");
        yield return AccessTools.Method(typeof(LimboSwitchLock), "OpenLock");
        yield return AccessTools.Method(typeof(LimboSwitchLock), "CheckLocks");
    }

    /// <summary>
    /// Unsupported gates keep running natively on guests, since Capture and Apply do not handle
    /// them.
    /// </summary>
    static bool Prefix(LimboSwitchLock __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost ||
            applying == __instance || !Supported(__instance);
    }

    /// <summary>
    /// Example: lockStates [true, false, true] gives Point 5. Flags is 1 only when openedLocks
    /// equals the lock count.
    /// </summary>
    internal static bool Capture(LimboSwitchLock gate, MechanismState state)
    {
        if (!Supported(gate) || gate.lockStates == null) return false;
        int mask = 0;
        for (int i = 0; i < gate.lockStates.Length; i++)
            if (gate.lockStates[i]) mask |= 1 << i;
        state.Point = mask;
        state.Flags = (byte)(gate.openedLocks == gate.lockStates.Length ? 1 : 0);
        return true;
    }

    internal static bool Apply(LimboSwitchLock gate, MechanismState state,
        ref bool opened)
    {
        // Unsupported gates report success with nothing to do; false means the gate's runtime
        // arrays are not available.
        if (!Supported(gate)) return true;
        if (gate.lockStates == null || gate.block == null ||
            gate.lockIntensities == null) return false;
        bool full = (state.Flags & 1) != 0;
        // With three locks, valid is 7. A Point with a higher bit set, or a full flag without
        // every bit set, is ignored but still returns true.
        int valid = (1 << gate.lockStates.Length) - 1;
        if ((state.Point & ~valid) != 0 ||
            (full && state.Point != valid)) return true;
        for (int i = 0; i < gate.lockStates.Length; i++)
        {
            bool on = (state.Point & (1 << i)) != 0;
            bool changed = gate.lockStates[i] != on;
            gate.lockStates[i] = on;
            // Unchanged locks are skipped unless the gate is full and the light has not reached
            // intensity 2.
            if (!changed &&
                (!full || gate.lockIntensities[i] >= 2)) continue;
            if (i < gate.locks.Length)
            {
                // Native lock lights change here only when turning off or when the gate is full; a
                // lock turning on in a partly filled gate keeps its current intensity.
                if (!on || full)
                {
                    gate.lockIntensities[i] = on ? 2 : 0;
                    SetLight(gate.locks[i], gate.block, gate.lockIntensities[i]);
                }
            }
            else
            {
                gate.lockIntensities[i] = on ? 2 : 0;
                foreach (MeshRenderer renderer in gate.primeBossLocks)
                    SetLight(renderer, gate.block, gate.lockIntensities[i]);
            }
        }
        // The caller owns opened, so CheckLocks is invoked at most once per caller-held flag.
        // openedLocks is forced to the full count beforehand, and the previous applying value is
        // restored for nested replays.
        if (full && !opened)
        {
            opened = true;
            gate.openedLocks = gate.lockStates.Length;
            LimboSwitchLock previous = applying;
            applying = gate;
            try { gate.CheckLocks(); }
            finally { applying = previous; }
        }
        return true;
    }

    private static void SetLight(
        Renderer renderer, MaterialPropertyBlock block, float intensity)
    {
        if (renderer == null) return;
        // Reading the renderer's block first preserves its other properties when the shared block
        // is written back.
        renderer.GetPropertyBlock(block);
        block.SetFloat(UKShaderProperties.EmissiveIntensity, intensity);
        renderer.SetPropertyBlock(block);
    }
}

// Switch presses are decided by the host and replayed on guests.
[HarmonyPatch(typeof(LimboSwitch), "Pressed")]
internal static class CampaignSwitchAuthority
{
    private static LimboSwitch applying;

    static bool Prefix(LimboSwitch __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        return plugin == null || !plugin.IsConnected || plugin.IsHost ||
            applying == __instance ||
            !NativeMechanismCoordinator.Eligible(__instance);
    }

    /// <summary>
    /// Only host presses that actually set beenPressed are published.
    /// </summary>
    static void Postfix(LimboSwitch __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        if (plugin != null && plugin.IsConnected && plugin.IsHost &&
            __instance.beenPressed)
            plugin.NativeMechanisms.PublishCampaignSwitch(__instance);
    }

    /// <summary>
    /// Returns false without pressing when the switch is inactive or lacks its renderer or an
    /// AudioSource; otherwise it reports whether the replayed press set beenPressed.
    /// </summary>
    internal static bool Apply(LimboSwitch button)
    {
        if (!button.isActiveAndEnabled || button.mr == null ||
            button.gameObject.GetComponent<AudioSource>() == null) return false;
        LimboSwitch previous = applying;
        applying = button;
        try { button.Pressed(); }
        finally { applying = previous; }
        return button.beenPressed;
    }
}
