/*
 * Two Harmony transpilers change how the game pauses during Coop. In OptionsManager.LateUpdate,
 * every call to the Time.timeScale setter is rerouted to SetMenuTimeScale. In
 * TimeController.FixedUpdate, every read of OptionsManager.paused is replaced by SimulationPaused.
 * Both depend on KeepWorldRunning, which holds only when the session is connected, scene snapshot
 * sync is ready, there is more than one player, and at least one remote player is alive with a
 * snapshot fresh within one second.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.UI;

// ULTRAKILL pauses from OptionsManager.LateUpdate. During Coop with another
// live, fresh player, the Time.timeScale=0 request is swallowed so the native
// pause menu opens while the world keeps running.
[HarmonyPatch(typeof(OptionsManager), "LateUpdate")]
internal static class CoopNativePausePatch
{
    internal static bool KeepWorldRunning()
    {
        NetworkService network = BloodlinkPlugin.Instance?.Network;
        if (network == null || !network.IsConnected
            || !network.SceneSnapshotSyncReady
            || network.Players.Count <= 1) return false;
        foreach (PlayerSnapshot snapshot in network.Players.Values)
        {
            // Null entries, the local player, players dead by health or by flag, and players whose
            // snapshot is older than one second are skipped. The first player that passes all
            // these checks is enough to keep the world running.
            if (snapshot == null || snapshot.PlayerId == network.LocalPlayerId
                || snapshot.Health <= 0 || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0
                || !network.HasFreshPlayerSnapshot(snapshot.PlayerId, 1f)) continue;
            return true;
        }
        return false;
    }

    private static void SetMenuTimeScale(float timeScale)
    {
        // Only a request for zero is dropped. Any non-zero value, such as resuming at 1, always
        // reaches Time.timeScale.
        if (timeScale == 0f && KeepWorldRunning()) return;
        Time.timeScale = timeScale;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo setter = AccessTools.PropertySetter(typeof(Time), nameof(Time.timeScale));
        MethodInfo route = AccessTools.Method(
            typeof(CoopNativePausePatch), nameof(SetMenuTimeScale));
        // SetMenuTimeScale takes the same single float as the static setter, so the stack is
        // unchanged when the call is rerouted. The copied instruction keeps its opcode and swaps
        // only the target.
        foreach (CodeInstruction instruction in instructions)
            yield return instruction.Calls(setter)
                ? new CodeInstruction(instruction) { operand = route }
                : instruction;
    }
}

// TimeController asks whether the game is paused. While the world keeps
// running in Coop, it is reported as not paused.
[HarmonyPatch(typeof(TimeController), "FixedUpdate")]
internal static class CoopTimeControllerPausePatch
{
    private static bool SimulationPaused(OptionsManager options)
    {
        return options.paused && !CoopNativePausePatch.KeepWorldRunning();
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo paused = AccessTools.Field(typeof(OptionsManager), nameof(OptionsManager.paused));
        MethodInfo route = AccessTools.Method(
            typeof(CoopTimeControllerPausePatch), nameof(SimulationPaused));
        // ldfld pops the OptionsManager reference and pushes a bool. A static call to
        // SimulationPaused(OptionsManager) consumes the same reference and returns a bool, so the
        // opcode becomes Call and the surrounding IL still balances.
        foreach (CodeInstruction instruction in instructions)
            yield return instruction.LoadsField(paused)
                ? new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = route }
                : instruction;
    }
}
