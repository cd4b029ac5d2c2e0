/*
 * Decides co-op death, respawn and team-wipe rules by mode. In a connected session, a patch sends
 * the menu mission restart through the plugin instead, and another reactivates certain
 * camera-visibility surfaces when more than one player is present.
 */
using HarmonyLib;
using Newtonsoft.Json;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class CoopDeathPolicy
{
    internal const int Normal = 0;
    internal const int Chess = 1;
    internal const int Chaos = 2;
    internal static bool AllowsManualRespawn(int mode) => mode == Chess || mode == Chaos;
    /// <summary>
    /// Only in Normal mode does a dead local player wait while the authoritative state still shows
    /// them alive and a checkpoint commit is pending.
    /// </summary>
    internal static bool MustWaitForCheckpoint(int mode, bool localIsDead,
        bool authoritativeIsDead, bool checkpointCommitPending) =>
        mode == Normal && localIsDead && !authoritativeIsDead &&
        checkpointCommitPending;
    /// <summary>
    /// A wipe needs at least one connected player, none alive, all snapshots fresh and no
    /// transition under way.
    /// </summary>
    internal static bool CanTeamWipe(int mode, int connectedCount,
        int aliveCount, bool allSnapshotsFresh, bool transitioning) =>
        mode == Normal && connectedCount > 0 && aliveCount == 0 && allSnapshotsFresh &&
        !transitioning;
}

[HarmonyPatch(typeof(OptionsManager), nameof(OptionsManager.RestartMission))]
internal static class CooperativeMissionMenuRestartPatch
{
    static bool Prefix()
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return true;
        plugin.RequestMenuRestart(true);
        return false;
    }
}

[HarmonyPatch(typeof(OnCameraVisible), "Update")]
internal static class CoopViewSurfacePatch
{
    /// <summary>
    /// After Update, an inactive object is switched back on when LocalViewCulling.PreserveSurface
    /// asks for it.
    /// </summary>
    static void Postfix(OnCameraVisible __instance)
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.Network.Players.Count <= 1 ||
            __instance == null || __instance.gameObject.activeSelf ||
            !LocalViewCulling.PreserveSurface(__instance)) return;
        __instance.gameObject.SetActive(true);
    }
}
