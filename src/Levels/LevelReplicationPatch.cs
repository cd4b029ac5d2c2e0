/*
 * Harmony patches that run the game's activators, secret-code inputs, bookshelf books, moving
 * platforms and elevators through the plugin's NativeMechanisms coordinator. When
 * BloodlinkPlugin.Instance is null, every patch leaves the game's own behaviour unchanged.
 * Per-frame simulation methods of owned objects (activator Update, platform and elevator movement)
 * run only on the host, while discrete commands ask a Before* method on the coordinator whether
 * the original may run. The secret-code patches carry a SecretMechanismCall from prefix to postfix
 * and finalizer, so AfterCode sees the Before value captured earlier, and a scope opened in
 * BeforeCode is closed by ItemSync.EndScenario.
 */
namespace ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;

[HarmonyPatch(typeof(ObjectActivator), "get_playerDead")]
internal static class SharedActivatorAlivePatch
{
    private static void Postfix(ObjectActivator __instance, ref bool __result)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // For activators the coordinator owns, the game's playerDead value is replaced by the
        // negation of PartyAlive over the network, so the result depends on the party's state
        // rather than the local check.
        if (plugin != null && plugin.NativeMechanisms.OwnsActivator(__instance))
            __result = !NativeMechanismCoordinator.PartyAlive(plugin.Network);
    }
}

[HarmonyPatch(typeof(ObjectActivator), "Update")]
internal static class SharedActivatorDecisionPatch
{
    private static bool Prefix(ObjectActivator __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Returning false skips the original Update, so a non-host never runs the activation logic
        // for an owned activator; the host and unowned activators run it normally.
        return plugin == null || plugin.IsHost || !plugin.NativeMechanisms.OwnsActivator(__instance);
    }
}

[HarmonyPatch(typeof(SecretCode), nameof(SecretCode.Input), new[] { typeof(char) })]
internal static class SharedSecretInputPatch
{
    private static Exception Finalizer(Exception __exception, SecretMechanismCall __state)
    {
        // The finalizer runs whether or not Input threw, so a scope opened in the prefix is always
        // ended, and EndScenario receives the exception, or null on success. Returning __exception
        // unchanged rethrows it rather than swallowing it.
        if (__state.Scope) ItemSync.EndScenario(__exception);
        return __exception;
    }

    private static bool Prefix(SecretCode __instance, char entry, out SecretMechanismCall __state)
    {
        // An out parameter must be assigned before any return; default leaves Scope false, so the
        // finalizer ends nothing when the plugin is absent.
        __state = default;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // BeforeCode decides whether the original Input runs and fills Before and Scope for the
        // postfix and finalizer.
        return plugin == null || plugin.NativeMechanisms.BeforeCode(__instance, MechanismAction.Input, entry,
            out __state.Before, out __state.Scope);
    }
    // Harmony also runs this postfix when the prefix skipped the original, so AfterCode is called
    // in both cases with the Before value from the prefix.
    private static void Postfix(SecretCode __instance, char entry, SecretMechanismCall __state) =>
        BloodlinkPlugin.Instance?.NativeMechanisms.AfterCode(__instance, MechanismAction.Input, entry, __state.Before);
}

[HarmonyPatch(typeof(SecretCode), nameof(SecretCode.Reset))]
internal static class SharedSecretResetPatch
{
    private static Exception Finalizer(Exception __exception, SecretMechanismCall __state)
    {
        // Same rule as the Input finalizer: end the scenario only if BeforeCode opened one, and
        // rethrow any exception.
        if (__state.Scope) ItemSync.EndScenario(__exception);
        return __exception;
    }

    private static bool Prefix(SecretCode __instance, out SecretMechanismCall __state)
    {
        __state = default;
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Reset has no character argument, so 0 is passed as the entry.
        return plugin == null || plugin.NativeMechanisms.BeforeCode(__instance, MechanismAction.Reset, 0,
            out __state.Before, out __state.Scope);
    }
    private static void Postfix(SecretCode __instance, SecretMechanismCall __state) =>
        BloodlinkPlugin.Instance?.NativeMechanisms.AfterCode(__instance, MechanismAction.Reset, 0, __state.Before);
}

[HarmonyPatch(typeof(TerribleTasteBook), nameof(TerribleTasteBook.ActivateBookShelf))]
internal static class SharedBookshelfPatch
{
    private static bool Prefix(TerribleTasteBook __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // BeforeBook's result decides whether ActivateBookShelf runs at all on this machine.
        return plugin == null || plugin.NativeMechanisms.BeforeBook(__instance);
    }
}

[HarmonyPatch]
internal static class SharedPlatformSimulationPatch
{
    /// <summary>
    /// One prefix covers all four movement methods. Two are looked up by string name because nameof
    /// is not used for them.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MovingPlatform), nameof(MovingPlatform.FixedUpdate));
        yield return AccessTools.Method(typeof(MovingPlatform), "NextPoint");
        yield return AccessTools.Method(typeof(MovingPlatform), nameof(MovingPlatform.MoveToCurrentPoint));
        yield return AccessTools.Method(typeof(MovingPlatform), "ResetPosition");
    }
    private static bool Prefix(MovingPlatform __instance)
    {
        BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
        // Same host rule as activators: a non-host skips platform movement for owned platforms,
        // and the host's simulation drives them.
        return plugin == null || plugin.IsHost || !plugin.NativeMechanisms.OwnsPlatform(__instance);
    }
}

[HarmonyPatch(typeof(MovingPlatform), nameof(MovingPlatform.StartMoving))]
internal static class SharedPlatformStartPatch
{
    /// <summary>
    /// Start, stop and skip carry no point index, so 0 is passed; teleport and move pass newPoint.
    /// </summary>
    private static bool Prefix(MovingPlatform __instance) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforePlatformCommand(
            __instance, MechanismAction.PlatformStart, 0);
}

[HarmonyPatch(typeof(MovingPlatform), nameof(MovingPlatform.StopMoving))]
internal static class SharedPlatformStopPatch
{
    private static bool Prefix(MovingPlatform __instance) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforePlatformCommand(
            __instance, MechanismAction.PlatformStop, 0);
}

[HarmonyPatch(typeof(MovingPlatform), nameof(MovingPlatform.SkipWait))]
internal static class SharedPlatformSkipPatch
{
    private static bool Prefix(MovingPlatform __instance) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforePlatformCommand(
            __instance, MechanismAction.PlatformSkip, 0);
}

[HarmonyPatch(typeof(MovingPlatform), nameof(MovingPlatform.TeleportToPoint))]
internal static class SharedPlatformTeleportPatch
{
    private static bool Prefix(MovingPlatform __instance, int newPoint) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforePlatformCommand(
            __instance, MechanismAction.PlatformTeleport, newPoint);
}

[HarmonyPatch(typeof(MovingPlatform), nameof(MovingPlatform.MoveFastTo))]
internal static class SharedPlatformMovePatch
{
    private static bool Prefix(MovingPlatform __instance, int newPoint) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforePlatformCommand(
            __instance, MechanismAction.PlatformMove, newPoint);
}

[HarmonyPatch(typeof(Elevator), nameof(Elevator.FixedUpdate))]
internal static class SharedElevatorSimulationPatch
{
    /// <summary>
    /// Elevator FixedUpdate follows the same host-only rule as platforms for owned elevators.
    /// </summary>
    private static bool Prefix(Elevator __instance) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.IsHost ||
        !BloodlinkPlugin.Instance.NativeMechanisms.OwnsElevator(__instance);
}

[HarmonyPatch(typeof(Elevator), nameof(Elevator.MoveToFloor))]
internal static class SharedElevatorMovePatch
{
    /// <summary>
    /// The target floor is forwarded so BeforeElevatorCommand can act on the requested floor before
    /// deciding whether MoveToFloor runs.
    /// </summary>
    private static bool Prefix(Elevator __instance, int target) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforeElevatorCommand(
            __instance, MechanismAction.ElevatorMove, target);
}

[HarmonyPatch(typeof(Elevator), nameof(Elevator.TeleportToFloor))]
internal static class SharedElevatorTeleportPatch
{
    private static bool Prefix(Elevator __instance, int target) =>
        BloodlinkPlugin.Instance == null || BloodlinkPlugin.Instance.NativeMechanisms.BeforeElevatorCommand(
            __instance, MechanismAction.ElevatorTeleport, target);
}
