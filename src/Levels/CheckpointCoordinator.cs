/*
 * Tracks which checkpoint is current in each scene and lets a client predict a checkpoint touch
 * while the host decides. Request marks the checkpoint active locally, saves what it changed, and
 * sends the stable path and position to the host, resending every 0.2 seconds from Update.
 * ApplyCommit handles the host's answer: it resolves the checkpoint by path or nearby position,
 * undoes the prediction and applies the committed one, deferring itself while scene sync is
 * unready. The prediction fields are shared static state that only ClearPrediction may undo, and
 * OnSceneLoaded resets all of it.
 */
using System;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Identity;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class CheckpointCoordinator
    {
        /// <summary>
        /// Remembers the last committed checkpoint path per scene; GetCurrentCheckpoint falls back
        /// to it when the game's own pointer cannot be used.
        /// </summary>
        private static readonly CheckpointSessionState sessionState = new CheckpointSessionState();
        /// <summary>
        /// The checkpoint awaiting a host commit; Update keeps resending it until ApplyCommit, a
        /// scene load or a non-client state clears it.
        /// </summary>
        private static CheckPoint pendingRequest;
        private static float nextRequestAt;
        /// <summary>
        /// A host commit that could not be resolved yet; Update retries it once nextCommitAttemptAt
        /// has passed.
        /// </summary>
        private static CheckpointEventData pendingCommit;
        private static float nextCommitAttemptAt;
        /// <summary>
        /// What Request changed for the prediction: the touched checkpoint, the StatsManager
        /// pointer it replaced, and the activated flag and graphic visibility to restore.
        /// </summary>
        private static CheckPoint predictedCheckpoint;
        private static CheckPoint previousCheckpoint;
        private static bool predictionWasActivated;
        private static bool predictionGraphicVisible;
        /// <summary>
        /// Unscaled time after which Update rolls the prediction back.
        /// </summary>
        private static float predictionUntil;

        internal static void OnSceneLoaded(string sceneName)
        {
            // The persistent DontDestroyOnLoad scene is not a level, so loading it must not wipe
            // the current level's state.
            if (string.IsNullOrWhiteSpace(sceneName) ||
                sceneName == "DontDestroyOnLoad")
            {
                return;
            }

            sessionState.BeginScene(sceneName);
            ClearPrediction();
            pendingRequest = null;
            pendingCommit = null;
            nextRequestAt = 0f;
            nextCommitAttemptAt = 0f;
        }

        internal static void RecordCommit(string path, string sceneName)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                string.IsNullOrWhiteSpace(sceneName))
            {
                return;
            }

            sessionState.RecordCommit(sceneName, path);
        }

        /// <summary>
        /// True only when a commit has been recorded for sceneName; path then holds that commit's
        /// stable path.
        /// </summary>
        internal static bool TryGetCurrentCheckpoint(
            string sceneName,
            out string path)
        {
            return sessionState.TryGetForScene(sceneName, out path);
        }

        /// <summary>
        /// Returns null for a null checkpoint or when SceneObjectIdentity cannot build a path for
        /// its transform.
        /// </summary>
        internal static string GetStablePath(CheckPoint checkpoint)
        {
            if (checkpoint == null)
            {
                return null;
            }

            string path;
            return SceneObjectIdentity.TryBuildPath(
                       checkpoint.transform,
                       out path)
                ? path
                : null;
        }

        /// <summary>
        /// Accepts two path forms, looking only in the active scene. A path containing a colon goes
        /// to SceneObjectIdentity; any other is a slash-separated list of child indexes, so "2/0/3"
        /// means root 2, its child 0, then that child's child 3. A non-numeric, empty or negative
        /// segment returns null.
        /// </summary>
        internal static CheckPoint FindByStablePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path.IndexOf(':') >= 0)
            {
                return SceneObjectIdentity.Resolve<CheckPoint>(
                    SceneManager.GetActiveScene().name,
                    path,
                    0);
            }

            string[] segments = path.Split('/');
            int[] indexes = new int[segments.Length];
            for (int index = 0; index < segments.Length; index++)
            {
                if (!int.TryParse(segments[index], out indexes[index]) ||
                    indexes[index] < 0)
                {
                    return null;
                }
            }

            // Every loaded scene is visited, but only the active one gets past the filter below.
            for (int sceneIndex = 0;
                 sceneIndex < SceneManager.sceneCount;
                 sceneIndex++)
            {
                Scene scene = SceneManager.GetSceneAt(sceneIndex);
                if (!scene.isLoaded ||
                    scene != SceneManager.GetActiveScene())
                {
                    continue;
                }

                GameObject[] roots = scene.GetRootGameObjects();
                if (indexes[0] >= roots.Length)
                {
                    continue;
                }

                Transform current = roots[indexes[0]].transform;
                // The loop's step fetches the child only after the body has checked that index
                // against childCount, so an out-of-range index ends the walk with null.
                for (int index = 1;
                     index < indexes.Length && current != null;
                     current = current.GetChild(indexes[index]), index++)
                {
                    if (indexes[index] >= current.childCount)
                    {
                        current = null;
                        break;
                    }
                }

                if (current == null)
                {
                    continue;
                }

                CheckPoint checkpoint =
                    current.GetComponent<CheckPoint>();
                if (checkpoint != null)
                {
                    return checkpoint;
                }
            }

            return null;
        }

        /// <summary>
        /// The exact stable path wins; otherwise the nearest active checkpoint
        /// in the active scene close to the given position is used.
        /// </summary>
        internal static CheckPoint Resolve(string path, Vector3? position)
        {
            CheckPoint exact = FindByStablePath(path);
            if (exact != null &&
                exact.gameObject.activeInHierarchy &&
                (!position.HasValue ||
                 (exact.transform.position - position.Value).sqrMagnitude <
                     16f))
            {
                return exact;
            }

            // Without a position there is nothing to search near, so a missing or too-distant
            // exact match ends here.
            if (!position.HasValue)
            {
                return null;
            }

            CheckPoint nearest = null;
            // Squared distance, so the fallback only accepts checkpoints under 2 units away. With
            // candidates 1.5 and 1.8 units away (squared 2.25 and 3.24) the first wins; one 2.5
            // units away (6.25) is ignored.
            float bestDistance = 4f;
            CheckPoint[] checkpoints = Resources.FindObjectsOfTypeAll<CheckPoint>();
            for (int index = 0; index < checkpoints.Length; index++)
            {
                CheckPoint checkpoint = checkpoints[index];
                if (checkpoint == null ||
                    !checkpoint.gameObject.activeInHierarchy ||
                    checkpoint.gameObject.scene !=
                        SceneManager.GetActiveScene())
                {
                    continue;
                }

                float distance = (checkpoint.transform.position -
                                  position.Value).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = checkpoint;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Calling again with the checkpoint already pending does nothing, so repeated touches do
        /// not restart the prediction or the resend timer.
        /// </summary>
        internal static void Request(CheckPoint checkpoint)
        {
            if (pendingRequest == checkpoint)
            {
                return;
            }

            pendingRequest = checkpoint;
            nextRequestAt = 0f;

            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            // The host and disconnected players keep the pending field but get no prediction and
            // no send; Update clears the field on its next run.
            if (checkpoint == null ||
                plugin == null ||
                plugin.IsHost ||
                !plugin.IsConnected)
            {
                return;
            }

            // Rolls back any older prediction first so its saved values are restored before being
            // overwritten by this one.
            ClearPrediction();
            predictedCheckpoint = checkpoint;
            predictionWasActivated = checkpoint.activated;
            predictionGraphicVisible =
                checkpoint.graphic != null &&
                checkpoint.graphic.activeSelf;
            StatsManager statsManager = StatsManager.Instance;
            previousCheckpoint = statsManager != null
                ? statsManager.currentCheckPoint
                : null;

            if (statsManager != null)
            {
                statsManager.currentCheckPoint = checkpoint;
            }

            checkpoint.activated = true;
            if (checkpoint.graphic != null)
            {
                checkpoint.graphic.SetActive(false);
            }

            // Keeps the prediction for four times the ping in seconds, but at least 3 seconds:
            // 1000 ms gives 4 s, 200 ms gives 3 s.
            predictionUntil = Time.unscaledTime +
                Mathf.Max(3f, plugin.Network.PingMilliseconds * 0.004f);

            SendPendingRequest(plugin);
            nextRequestAt = Time.unscaledTime + 0.2f;
        }

        internal static void Update()
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null ||
                !plugin.IsConnected ||
                plugin.IsHost)
            {
                // Only a connected client predicts or waits on the host, so any other state drops
                // all pending work.
                ClearPrediction();
                pendingRequest = null;
                pendingCommit = null;
                return;
            }

            if (predictedCheckpoint != null &&
                Time.unscaledTime >= predictionUntil)
            {
                ClearPrediction();
            }

            // Commits and requests wait while scene snapshot sync is unready or a scene change is
            // pending, since paths and positions may not match yet.
            if (!plugin.Network.SceneSnapshotSyncReady ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                return;
            }

            if (pendingCommit != null &&
                Time.unscaledTime >= nextCommitAttemptAt)
            {
                ApplyCommit(pendingCommit);
            }

            if (pendingRequest == null ||
                Time.unscaledTime < nextRequestAt)
            {
                return;
            }

            // Redundant sends protect a player who touches the object before
            // the host has finished parenting or enabling its level subtree.
            nextRequestAt = Time.unscaledTime + 0.2f;
            SendPendingRequest(plugin);
        }

        private static void SendPendingRequest(BloodlinkPlugin plugin)
        {
            if (pendingRequest == null)
            {
                return;
            }

            // A checkpoint without a stable path is not sent, but stays pending and is tried again
            // on the next resend.
            string path = GetStablePath(pendingRequest);
            if (path == null)
            {
                return;
            }

            plugin.Network.SendToHost(
                MessageType.CheckpointEvent,
                CheckpointEventCodec.Encode(
                    CheckpointEventKind.Request,
                    path,
                    pendingRequest.transform.position));
        }

        internal static void ApplyCommit(CheckpointEventData data)
        {
            // Set first so every deferral below waits 0.25 seconds before Update retries.
            nextCommitAttemptAt = Time.unscaledTime + 0.25f;
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null ||
                !plugin.Network.SceneSnapshotSyncReady ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                pendingCommit = data;
                return;
            }

            CheckPoint checkpoint = Resolve(
                data.Path,
                data.HasPosition
                    ? (Vector3?)data.Position
                    : null);
            // The checkpoint may not exist locally yet, so the commit is kept and retried rather
            // than dropped.
            if (checkpoint == null)
            {
                pendingCommit = data;
                return;
            }

            pendingCommit = null;
            // The prediction is rolled back before the host commit is applied; in the other order
            // the restored activated flag and graphic would undo the commit when both name the
            // same checkpoint.
            ClearPrediction();
            pendingRequest = null;
            // Records the resolved checkpoint's own path, which differs from data.Path when the
            // position fallback chose it.
            RecordCommit(GetStablePath(checkpoint), SceneHelper.CurrentScene);
            CheckpointActivationPatch.ApplyHostCommit(checkpoint);

            StatsManager statsManager = StatsManager.Instance;
            if (statsManager != null)
            {
                statsManager.currentCheckPoint = checkpoint;
            }
        }

        private static void ClearPrediction()
        {
            // With no prediction there is nothing to restore; the saved previous pointer is
            // dropped.
            if (predictedCheckpoint == null)
            {
                predictedCheckpoint = null;
                previousCheckpoint = null;
                return;
            }

            predictedCheckpoint.activated = predictionWasActivated;
            if (predictedCheckpoint.graphic != null)
            {
                predictedCheckpoint.graphic.SetActive(
                    predictionGraphicVisible);
            }
            StatsManager statsManager = StatsManager.Instance;
            // The StatsManager pointer is put back only if it still holds the predicted
            // checkpoint, so a change made since then is kept.
            if (statsManager != null &&
                statsManager.currentCheckPoint == predictedCheckpoint)
            {
                statsManager.currentCheckPoint = previousCheckpoint;
            }

            predictedCheckpoint = null;
            previousCheckpoint = null;
        }

        /// <summary>
        /// Restores the current safe point for a scene transition. Prefer the
        /// game's own StatsManager pointer when it already belongs to this map.
        /// </summary>
        internal static CheckPoint GetCurrentCheckpoint(string sceneName)
        {
            StatsManager statsManager = StatsManager.Instance;
            if (statsManager != null &&
                statsManager.currentCheckPoint != null &&
                statsManager.currentCheckPoint.gameObject.activeInHierarchy &&
                statsManager.currentCheckPoint.gameObject.scene ==
                    SceneManager.GetActiveScene() &&
                SceneObjectIdentity.IsCurrentScene(sceneName))
            {
                return statsManager.currentCheckPoint;
            }

            string path;
            // The recorded path is used only if it resolves to a checkpoint that is active in the
            // hierarchy.
            CheckPoint checkpoint = TryGetCurrentCheckpoint(sceneName, out path)
                ? FindByStablePath(path)
                : null;
            return checkpoint != null && checkpoint.gameObject.activeInHierarchy
                ? checkpoint
                : null;
        }
    }
}
