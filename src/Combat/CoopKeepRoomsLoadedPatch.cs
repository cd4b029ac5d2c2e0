/*
 * Harmony prefix that lets the native Door.Optimize run only when RoomStreaming.Optimize returns
 * false.
 */
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Combat;

// Vanilla Door optimization unloads rooms, which in co-op may remove content another player
// still needs. RoomStreaming decides whether the native Optimize runs.
[HarmonyPatch(typeof(Door), "Optimize")]
internal static class CoopKeepRoomsLoadedPatch
{
    /// <summary>
    /// A Harmony prefix returning false skips the original, so a true result from RoomStreaming
    /// suppresses the native unload.
    /// </summary>
    private static bool Prefix(Door __instance) =>
        !RoomStreaming.Optimize(__instance);
}
