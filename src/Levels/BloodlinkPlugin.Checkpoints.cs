/*
 * Keeps checkpoint activation under host control in a networked session. On a connected client,
 * the activation patch blocks the game's own activation and sends it through the plugin's request
 * path instead. Meanwhile CheckpointCoordinator shows the activation locally as a prediction,
 * resends the request every 0.2 s, and rolls the prediction back if it times out. The host
 * activates normally and broadcasts a commit. Clients find the committed checkpoint by stable path
 * or nearby position and apply it through ApplyHostCommit. Separate patches re-register checkpoint
 * rooms when a checkpoint starts or resets its room.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels;

[HarmonyLib.HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.ActivateCheckPoint))]
internal static class CheckpointActivationPatch
{
    /// <summary>
    /// Set only while ApplyHostCommit runs. Both patch halves then let a host-issued activation
    /// through on a client without requesting it again or broadcasting it again.
    /// </summary>
    static bool applyingHostCommit;

    /// <summary>
    /// __state records whether this call is a fresh activation, meaning the checkpoint was not yet
    /// activated, so the postfix broadcasts only first activations. A connected non-host skips the
    /// original and hands the checkpoint to the plugin as a request.
    /// </summary>
    static bool Prefix(CheckPoint __instance, out bool __state)
    {
        __state = __instance != null && !__instance.activated;
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost || applyingHostCommit)
            return true;
        plugin.RequestCheckpoint(__instance);
        return false;
    }

    /// <summary>
    /// Runs on the host after the original. Re-activating a checkpoint that was already active
    /// broadcasts nothing.
    /// </summary>
    static void Postfix(CheckPoint __instance, bool __state)
    {
        if (!__state)
            return;
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsHost || !plugin.IsConnected || applyingHostCommit)
            return;
        plugin.BroadcastCheckpointCommit(__instance);
    }

    /// <summary>
    /// The flag must surround the original call; without it, the client prefix would turn the
    /// host's commit back into a request. Checkpoints that are already active are left alone.
    /// </summary>
    internal static void ApplyHostCommit(CheckPoint checkpoint)
    {
        if (checkpoint == null || checkpoint.activated)
            return;
        applyingHostCommit = true;
        try { checkpoint.ActivateCheckPoint(); }
        finally { applyingHostCommit = false; }
    }
}

/// <summary>
/// Holds client-side state for one outstanding request, one deferred host commit and one local
/// prediction. Every field is static, so each of these exists at most once at a time.
/// </summary>
internal static class CheckpointCoordinator
{
    static CheckPoint pendingRequest;
    static float nextRequestAt;
    static CheckpointEventData pendingCommit;
    static float nextCommitAttemptAt;
    static CheckPoint predictedCheckpoint;
    static CheckPoint previousCheckpoint;
    static bool predictionWasActivated;
    static bool predictionGraphicVisible;
    static float predictionUntil;
    static readonly Networking.CheckpointSessionState sessionState = new();
    internal static bool HasPendingCommit => pendingCommit != null;

    internal static void ResetPendingForPartyRestart()
    {
        ClearPrediction();
        pendingRequest = null;
        pendingCommit = null;
        nextRequestAt = nextCommitAttemptAt = 0;
    }

    /// <summary>
    /// Blank names and the persistent DontDestroyOnLoad scene leave the state untouched. Any other
    /// load starts a new scene record and drops outstanding requests, commits and predictions.
    /// </summary>
    internal static void OnSceneLoaded(string sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName) || sceneName == "DontDestroyOnLoad")
            return;
        sessionState.BeginScene(sceneName);
        ClearPrediction();
        pendingRequest = null;
        pendingCommit = null;
        nextRequestAt = nextCommitAttemptAt = 0;
    }

    /// <summary>
    /// A blank path or scene is ignored, so no empty record or chat line is produced.
    /// </summary>
    internal static void RecordCommit(string path, string sceneName)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(sceneName))
            return;
        sessionState.RecordCommit(sceneName, path);
        Core.BloodlinkPlugin.Instance?.AddSystemChat(
            "checkpoint:" + sceneName + ":" + path,
            "Party checkpoint activated.", "Checkpoint do grupo ativado.", 30f);
    }

    internal static bool TryGetCurrentCheckpoint(string sceneName, out string path) =>
        sessionState.TryGetForScene(sceneName, out path);

    internal static string GetStablePath(CheckPoint checkpoint)
    {
        return checkpoint == null || !SceneObjectIdentity.TryBuildPath(checkpoint.transform, out string path)
            ? null
            : path;
    }

    /// <summary>
    /// Paths containing ':' are handed to SceneObjectIdentity. Any other path is a chain of child
    /// indices from a root of the active scene; for example, "3/0/2" means root 3, then its child
    /// 0, then that child's child 2. A negative or non-numeric segment, or an index past the child
    /// count, yields null.
    /// </summary>
    internal static CheckPoint FindByStablePath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        if (path.IndexOf(':') >= 0)
            return SceneObjectIdentity.Resolve<CheckPoint>(SceneManager.GetActiveScene().name, path);
        string[] parts = path.Split('/');
        int[] indices = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out indices[i]) || indices[i] < 0)
                return null;
        // All loaded scenes are visited, but only the active one is searched.
        for (int s = 0; s < SceneManager.sceneCount; s++)
        {
            Scene scene = SceneManager.GetSceneAt(s);
            if (!scene.isLoaded || scene != SceneManager.GetActiveScene())
                continue;
            GameObject[] roots = scene.GetRootGameObjects();
            if (indices[0] >= roots.Length) continue;
            Transform current = roots[indices[0]].transform;
            for (int i = 1; i < indices.Length && current != null; i++)
            {
                if (indices[i] >= current.childCount)
                {
                    current = null;
                    break;
                }
                current = current.GetChild(indices[i]);
            }
            if (current != null && current.TryGetComponent(out CheckPoint checkpoint))
                return checkpoint;
        }
        return null;
    }

    /// <summary>
    /// A path match is accepted only if it is active and, when a position is given, lies within 4
    /// units (squared distance under 16). Otherwise the nearest active checkpoint in the active
    /// scene closer than 2 units wins. For example, candidates at 1.5 and 1.9 units give squared
    /// distances 2.25 and 3.61, so the first is returned. Without a position, a failed path match
    /// returns null.
    /// </summary>
    internal static CheckPoint Resolve(string path, Vector3? position)
    {
        var checkpoint = FindByStablePath(path);
        if (checkpoint != null && checkpoint.gameObject.activeInHierarchy &&
            (!position.HasValue ||
             (checkpoint.transform.position - position.Value).sqrMagnitude < 16f))
            return checkpoint;
        if (!position.HasValue)
            return null;
        CheckPoint best = null;
        float bestDistance = 4f;
        foreach (var candidate in Resources.FindObjectsOfTypeAll<CheckPoint>())
        {
            if (candidate == null || !candidate.gameObject.activeInHierarchy ||
                candidate.gameObject.scene != SceneManager.GetActiveScene())
                continue;
            float distance = (candidate.transform.position - position.Value).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }

    /// <summary>
    /// Repeat calls for the same checkpoint return early, so repeated trigger hits don't reset the
    /// retry timer. For a connected client the activation is shown at once: activated is set, the
    /// graphic is hidden and StatsManager's current checkpoint is replaced. The prior values are
    /// saved first for ClearPrediction.
    /// </summary>
    internal static void Request(CheckPoint checkpoint)
    {
        if (pendingRequest == checkpoint)
            return;
        pendingRequest = checkpoint;
        nextRequestAt = 0;
        var plugin = Core.BloodlinkPlugin.Instance;
        if (checkpoint == null || plugin == null || plugin.IsHost || !plugin.IsConnected)
            return;
        ClearPrediction();
        predictedCheckpoint = checkpoint;
        predictionWasActivated = checkpoint.activated;
        predictionGraphicVisible = checkpoint.graphic != null && checkpoint.graphic.activeSelf;
        var stats = MonoSingleton<StatsManager>.Instance;
        previousCheckpoint = stats != null ? stats.currentCheckPoint : null;
        if (stats != null)
            stats.currentCheckPoint = checkpoint;
        checkpoint.activated = true;
        if (checkpoint.graphic != null)
            checkpoint.graphic.SetActive(false);
        // The prediction lasts 4 ms per millisecond of ping, but never less than 3 s. A 500 ms
        // ping gives 2 s, so 3 s applies; a 1000 ms ping gives 4 s.
        predictionUntil = Time.unscaledTime + Mathf.Max(3f, plugin.Network.PingMilliseconds * .004f);
        SendPendingRequest(plugin);
        nextRequestAt = Time.unscaledTime + .2f;
    }

    /// <summary>
    /// On the host, or when disconnected, all state is dropped. An expired prediction is rolled
    /// back even during loading. Commits and request resends wait until snapshot sync is ready and
    /// no scene change is pending.
    /// </summary>
    internal static void Update()
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected || plugin.IsHost)
        {
            ClearPrediction();
            pendingRequest = null;
            pendingCommit = null;
            return;
        }
        if (predictedCheckpoint != null && Time.unscaledTime >= predictionUntil)
            ClearPrediction();
        if (!plugin.Network.SceneSnapshotSyncReady ||
            !string.IsNullOrEmpty(SceneHelper.PendingScene))
            return;
        if (pendingCommit != null && Time.unscaledTime >= nextCommitAttemptAt)
            ApplyCommit(pendingCommit);
        if (pendingRequest == null || Time.unscaledTime < nextRequestAt)
            return;
        nextRequestAt = Time.unscaledTime + .2f;
        SendPendingRequest(plugin);
    }

    /// <summary>
    /// Nothing is sent when no stable path can be built; Update keeps retrying.
    /// </summary>
    static void SendPendingRequest(Core.BloodlinkPlugin plugin)
    {
        if (pendingRequest == null)
            return;
        string path = GetStablePath(pendingRequest);
        if (path != null)
            plugin.Network.SendToHost(MessageType.CheckpointEvent,
                CheckpointEventCodec.Encode(CheckpointEventKind.Request, path, pendingRequest.transform.position));
    }

    /// <summary>
    /// Each attempt pushes the next retry 0.25 s out. If the session isn't ready or the target
    /// doesn't resolve yet, the data stays in pendingCommit for Update to retry.
    /// </summary>
    internal static void ApplyCommit(CheckpointEventData data)
    {
        nextCommitAttemptAt = Time.unscaledTime + .25f;
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.Network.SceneSnapshotSyncReady ||
            !string.IsNullOrEmpty(SceneHelper.PendingScene))
        {
            pendingCommit = data;
            return;
        }
        var target = Resolve(data.Path, data.HasPosition ? data.Position : null);
        if (target == null)
        {
            pendingCommit = data;
            return;
        }
        pendingCommit = null;
        // The prediction must be rolled back first because it set activated. ApplyHostCommit
        // returns early on an activated checkpoint, so a predicted target would otherwise never
        // run the game's own activation.
        ClearPrediction();
        pendingRequest = null;
        RecordCommit(GetStablePath(target), SceneHelper.CurrentScene);
        CheckpointActivationPatch.ApplyHostCommit(target);
        var stats = MonoSingleton<StatsManager>.Instance;
        if (stats != null)
            stats.currentCheckPoint = target;
    }

    /// <summary>
    /// Restores the activated flag and graphic visibility. StatsManager's current checkpoint is
    /// restored only if it still points at the prediction, so a newer assignment is not
    /// overwritten.
    /// </summary>
    static void ClearPrediction()
    {
        if (predictedCheckpoint == null)
        {
            predictedCheckpoint = null;
            previousCheckpoint = null;
            return;
        }
        predictedCheckpoint.activated = predictionWasActivated;
        if (predictedCheckpoint.graphic != null)
            predictedCheckpoint.graphic.SetActive(predictionGraphicVisible);
        var stats = MonoSingleton<StatsManager>.Instance;
        if (stats != null && stats.currentCheckPoint == predictedCheckpoint)
            stats.currentCheckPoint = previousCheckpoint;
        predictedCheckpoint = null;
        previousCheckpoint = null;
    }

    /// <summary>
    /// Prefers StatsManager's current checkpoint when it is active in the active scene and
    /// sceneName is the current scene. Otherwise it falls back to the path recorded for sceneName,
    /// which must also resolve to an active object.
    /// </summary>
    internal static CheckPoint GetCurrentCheckpoint(string sceneName)
    {
        var stats = MonoSingleton<StatsManager>.Instance;
        if (stats != null && stats.currentCheckPoint != null &&
            stats.currentCheckPoint.gameObject.activeInHierarchy &&
            stats.currentCheckPoint.gameObject.scene == SceneManager.GetActiveScene() &&
            SceneObjectIdentity.IsCurrentScene(sceneName))
            return stats.currentCheckPoint;
        CheckPoint checkpoint = TryGetCurrentCheckpoint(sceneName, out string path) ? FindByStablePath(path) : null;
        return checkpoint != null && checkpoint.gameObject.activeInHierarchy
            ? checkpoint
            : null;
    }
}

/// <summary>
/// Acts only in a connected session: it registers the checkpoint's rooms and marks the plugin's
/// room discovery for rebuild.
/// </summary>
internal static class CheckpointRoomIdentity
{
    internal static void Register(CheckPoint checkpoint)
    {
        var plugin = Core.BloodlinkPlugin.Instance;
        if (plugin == null || !plugin.IsConnected) return;
        SceneObjectIdentity.RegisterCheckpointRooms(checkpoint);
        plugin.InvalidateNativeRoomDiscovery();
    }
}

[HarmonyLib.HarmonyPatch(typeof(CheckPoint), "Start")]
internal static class CheckpointInitialRoomIdentityPatch
{
    static void Postfix(CheckPoint __instance) => CheckpointRoomIdentity.Register(__instance);
}

/// <summary>
/// ResetRoom calls can nest, and depth lets only the outermost call register. Finalizer lowers
/// depth even when the original throws, never below zero, and passes the same exception on.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(CheckPoint), nameof(CheckPoint.ResetRoom))]
internal static class CheckpointResetRoomIdentityPatch
{
    static int depth;
    static void Prefix(out bool __state) => __state = depth++ == 0;
    static void Postfix(CheckPoint __instance, bool __state)
    {
        if (__state)
            CheckpointRoomIdentity.Register(__instance);
    }
    static Exception Finalizer(Exception __exception)
    {
        depth = Math.Max(0, depth - 1);
        return __exception;
    }
}
