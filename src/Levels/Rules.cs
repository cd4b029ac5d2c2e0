/*
 * Holds Harmony patches for level rules: a prefix and postfix pair that gates the health-based
 * wave check while connected, and a transpiler helper that redirects calls on native hook events
 * to routing methods.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    // While connected, only the host or the health wave the coordinator has
    // permitted may run the wave check.
    [HarmonyPatch(typeof(ActivateNextWaveHP), "Update")]
    internal static class HealthWaveAuthorityPatch
    {
        /// <summary>
        /// __state keeps activated as it was before Update, so the postfix can compare it with the
        /// value afterwards.
        /// </summary>
        static bool Prefix(ActivateNextWaveHP __instance, out bool __state)
        {
            __state = __instance.activated;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            return plugin == null || !plugin.IsConnected || plugin.IsHost
                || LevelProgressionCoordinator.PermittedHealthWave == __instance;
        }

        /// <summary>
        /// Harmony runs the postfix even when the prefix skipped Update, so the coordinator hears
        /// of every call along with the earlier activated value.
        /// </summary>
        static void Postfix(ActivateNextWaveHP __instance, bool __state)
        {
            LevelProgressionCoordinator.HealthWaveCompleted(__instance, __state);
        }
    }

    internal static class HookEventInstructions
    {
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
            MethodInfo invoke, MethodInfo route, MethodInfo revert, MethodInfo routeRevert, byte action)
        {
            // route must take the invoke target, the string argument, a third value and the action
            // byte, and routeRevert the revert target and one more value. action must lie from 1
            // to 4. Any other shape throws, so the patch fails rather than emitting mismatched IL.
            if (invoke == null || revert == null || route == null || routeRevert == null
                || invoke.GetParameters().Length != 1
                || invoke.GetParameters()[0].ParameterType != typeof(string)
                || route.GetParameters().Length != 4
                || route.GetParameters()[0].ParameterType != invoke.DeclaringType
                || route.GetParameters()[1].ParameterType != typeof(string)
                || route.GetParameters()[3].ParameterType != typeof(byte)
                || revert.GetParameters().Length != 0
                || routeRevert.GetParameters().Length != 2
                || routeRevert.GetParameters()[0].ParameterType != revert.DeclaringType
                || action < 1 || action > 4)
            {
                throw new InvalidOperationException("Unsupported native hook event signature.");
            }
            foreach (CodeInstruction instruction in instructions)
            {
                bool forwards = instruction.Calls(invoke);
                bool reverts = instruction.Calls(revert);
                if (!forwards && !reverts)
                {
                    yield return instruction;
                    continue;
                }
                // Keep the replaced call's labels and pass the owning instance
                // to the router.
                yield return new CodeInstruction(instruction)
                    { opcode = OpCodes.Ldarg_0, operand = null };
                // The stack at the call site already holds the target and the string argument.
                // Pushing the instance and action after them matches route's four parameters,
                // while a revert call gets only the instance after its target, matching
                // routeRevert's two.
                if (forwards) yield return new CodeInstruction(OpCodes.Ldc_I4, (int)action);
                yield return new CodeInstruction(OpCodes.Call, forwards ? route : routeRevert);
            }
        }
    }
}
