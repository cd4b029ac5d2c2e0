/*
 * Gates scene loading in a networked session so the host and every client change level together.
 * Harmony patches on SceneHelper's load calls let an unconnected game load freely, turn a host
 * load into a numbered readiness barrier announced with a PREPARE message, and refuse loads that a
 * client starts by itself. Players confirm READY by hand, and the host then sends START after
 * sending checkpoint and enemy state. All of this lives in one set of static fields shared by both
 * roles, and network handlers, the scene-loaded callback and a per-frame Update move it forward.
 * Cancelling, aborting or disconnecting reloads the previous scene and keeps snapshot sync paused
 * until that scene is loaded, and late joiners get a separate join-only barrier on the host's
 * current scene.
 */
using HarmonyLib;
using System;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels {
    [HarmonyPatch(typeof(SceneHelper), nameof(SceneHelper.LoadSceneAsync))]
    static class SceneLoadPatch {
        /// <summary>
        /// Harmony runs this postfix even when Prefix skipped the original, so it sees either the
        /// real coroutine or the null that Prefix wrote. It keeps the coroutine only while a host
        /// or client transition is active, so that CancelPendingSceneLoad has something to stop.
        /// Loads made outside a transition are not tracked.
        /// </summary>
        static void Postfix(Coroutine __result) {
            if (__result != null && (hostTransitionActive || clientTransitionActive))
                transitionLoadCoroutine = __result;
        }

        /// <summary>
        /// This is the load coroutine of the current transition or rollback. It is stopped and
        /// cleared by CancelPendingSceneLoad, and it is also cleared whenever no scene is pending.
        /// </summary>
        static Coroutine transitionLoadCoroutine;
        /// <summary>
        /// allowSceneLoad is a one-shot pass through Prefix. Internal loads set it in a try block,
        /// reset it in finally, and Prefix also clears it when used. forceNextReload is set by
        /// RestartScenePatch on the host and is used up by the very next Prefix call, whatever that
        /// call decides.
        /// </summary>
        static bool allowSceneLoad, forceNextReload;
        /// <summary>
        /// activeTransitionId names the barrier that messages must match. A value of 0 means no
        /// barrier, which is why the counter skips 0 when it wraps.
        /// </summary>
        static uint nextTransitionId, activeTransitionId;
        /// <summary>
        /// The previous-scene names are the rollback targets for cancel, abort, disconnect and
        /// session reset. Each role keeps its own name.
        /// </summary>
        static string activeSceneName, hostPreviousSceneName, clientPreviousSceneName;
        /// <summary>
        /// joinOnlyBarrier marks a host barrier made for late joiners on the host's current scene,
        /// not a level change. hostSceneLoadObserved is only used to choose the loading-phase text.
        /// </summary>
        static bool hostTransitionActive, joinOnlyBarrier, activeForceReload, hostSceneLoadObserved;
        /// <summary>
        /// On a client the usual order is: transition active, then scene ready after READY, then
        /// overlay dismissed, then START received. A START can also set scene ready by itself.
        /// </summary>
        static bool clientTransitionActive, clientSceneReady, clientReadyOverlayDismissed, clientStartReceived, clientSceneLoadObserved;
        static bool clientLoadIssued;
        /// <summary>
        /// nextClientLoadAttempt is shared by the deferred transition load and the join-recovery
        /// load in Update. It spaces both retries at least one unscaled second apart.
        /// </summary>
        static float nextClientLoadAttempt;
        /// <summary>
        /// While set, the loading overlay shows recovery text. OnSceneLoaded clears it when the
        /// named scene activates.
        /// </summary>
        static bool recoveryTransitionActive;
        static string recoverySceneName;
        /// <summary>
        /// This is the scene that must be fully loaded before snapshot sync is turned back on.
        /// Update retries the load on clients and turns sync back on once the scene is loaded and
        /// no barrier is active.
        /// </summary>
        static string snapshotRecoveryScene;
        /// <summary>
        /// Works out the rollback data first and clears the state afterwards. RestorePreviousScene
        /// then writes the previous-scene name and recovery flags again, so calling it before the
        /// reset would have its writes erased. A load counts as pending if a real pending load was
        /// cancelled or if an unstarted barrier existed. In that case snapshot sync stays off until
        /// the rollback scene is loaded.
        /// </summary>
        internal static void ResetSession() {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            // The role is read before anything is reset. A null plugin falls back to the client's
            // previous scene.
            string rollbackScene = plugin != null && plugin.IsHost
                ? hostPreviousSceneName : clientPreviousSceneName;
            // Any session that never received the start signal may already have
            // loaded a scene and destroyed the active-level boundary. Cancellation
            // must therefore remain armed until the restored level is fully live.
            bool hadRollbackTransition = (hostTransitionActive
                                          && !joinOnlyBarrier
                                          && !readiness.IsStarted)
                                         || clientTransitionActive;
            // CancelPendingSceneLoad runs first, so a pending load is stopped even when the
            // rollback check alone would already decide the result.
            bool hadPendingLoad = CancelPendingSceneLoad(plugin) || hadRollbackTransition;
            snapshotRecoveryScene = hadPendingLoad ? rollbackScene : null;
            if (plugin != null) plugin.Network.SetLocalSnapshotsDuringBarrier(false);
            if (plugin != null) plugin.SetSceneSnapshotSyncReady(!hadPendingLoad);
            SessionDifficultyOverride.Clear();
            RestoreTimeScale();
            CheckpointCoordinator.OnSceneLoaded(SceneHelper.CurrentScene);
            LevelProgressionCoordinator.Reset();
            nextTransitionId = 0;
            activeTransitionId = 0;
            activeSceneName = null;
            hostPreviousSceneName = clientPreviousSceneName = null;
            activeForceReload = false;
            forceNextReload = false;
            hostTransitionActive = joinOnlyBarrier = hostSceneLoadObserved = false;
            clientTransitionActive = clientSceneReady = clientReadyOverlayDismissed = clientStartReceived = clientSceneLoadObserved = false;
            clientLoadIssued = false;
            nextClientLoadAttempt = 0f;
            recoveryTransitionActive = false;
            recoverySceneName = null;
            clientReadyPlayerCount = clientTotalPlayerCount = 0;
            clientReadyPlayerIds = new uint[0];
            nextClientReadyRetryAt = 0f;
            readiness.Reset();
            allowSceneLoad = false;
            // This runs after allowSceneLoad has been cleared. RestorePreviousScene sets the pass
            // again for its own load and does nothing if the scene name is blank or the scene is
            // already loaded.
            if (hadPendingLoad) {
                RestorePreviousScene(plugin, rollbackScene,
                    plugin != null && plugin.IsHost ? "host" : "client");
            }
        }

        /// <summary>
        /// Returns true only when a scene was pending and every cancel step finished without
        /// throwing. The caller then forces a reload of the previous scene, because the interrupted
        /// load may already have replaced parts of it. If nothing is pending, the stored coroutine
        /// is only cleared.
        /// </summary>
        static bool CancelPendingSceneLoad(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            if (string.IsNullOrEmpty(SceneHelper.PendingScene)) {
                transitionLoadCoroutine = null;
                return false;
            }
            try {
                var helper = MonoSingleton<SceneHelper>.Instance;
                // The coroutine can be null when the load started outside a transition. In that
                // case only the pending marker and the blockers are cleared.
                if (helper != null && transitionLoadCoroutine != null)
                    helper.StopCoroutine(transitionLoadCoroutine);
                transitionLoadCoroutine = null;
                SceneHelper.PendingScene = null;
                SceneHelper.DismissBlockers();
                return true;
            } catch (Exception e) {
                if (plugin != null)
                    plugin.LogLevelTransition("Could not cancel the pending scene load cleanly: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs before every SceneHelper.LoadSceneAsync. It returns true to let the load run and
        /// false to block it, with __result set to null so the Postfix ignores it. Outside a
        /// session, and for internal loads holding the one-shot pass, the load runs unchanged.
        /// Clients never start loads of their own. On the host a request opens a new barrier. It is
        /// refused while an unstarted barrier is open (a join-only one counts) or while another
        /// load is pending.
        /// </summary>
        static bool Prefix(string sceneName, bool noBlocker, ref Coroutine __result) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            // Every connected load attempt clears the tracked player position and velocity,
            // including loads that are then refused.
            if (plugin != null && plugin.IsConnected) {
                foreach (var position in UnityEngine.Object.FindObjectsOfType<PlayerPosInfo>()) {
                    position.noPosition = true;
                    position.velocity = Vector3.zero;
                    position.wooshTime = 0f;
                }
            }
            // The restart flag is taken before any early return, so it applies only to this call.
            // Example: a restart sets it to true, this call copies true into reloadAccepted and
            // clears the field, and the next ordinary load sees false.
            bool reloadAccepted = forceNextReload;
            forceNextReload = false;
            if (plugin == null || !plugin.IsConnected) return true;
            if (allowSceneLoad) { allowSceneLoad = false; return true; }
            if (!plugin.IsHost) {
                __result = null;
                plugin.LogRejectedClientTransition(sceneName);
                return false;
            }
            if ((hostTransitionActive && !readiness.IsStarted)
                || !string.IsNullOrEmpty(SceneHelper.PendingScene)) {
                __result = null;
                plugin.SetLevelTransitionStatus("Another level transition is still in progress.");
                plugin.LogLevelTransition("Ignored overlapping host scene request for " + sceneName + ".");
                return false;
            }
            // An unchecked uint wraps from uint.MaxValue to 0. The check below then moves it to 1,
            // so 0 stays reserved for "no transition".
            nextTransitionId++;
            if (nextTransitionId == 0) nextTransitionId = 1;
            activeTransitionId = nextTransitionId;
            // Falls back to Unity's active scene name when SceneHelper has no current scene yet,
            // for example on the first load.
            hostPreviousSceneName = SceneHelper.CurrentScene
                ?? SceneManager.GetActiveScene().name;
            activeSceneName = sceneName;
            activeForceReload = reloadAccepted;
            hostTransitionActive = true;
            joinOnlyBarrier = false;
            hostSceneLoadObserved = false;
            snapshotRecoveryScene = null;
            // Snapshot sync stays paused from here until TryStartHostTransition or a rollback
            // turns it back on.
            plugin.SetSceneSnapshotSyncReady(false);
            // The barrier is opened before the PREPARE is encoded, so the message already carries
            // its ready count, total and id list.
            readiness.Begin(activeTransitionId, sceneName, plugin.Network.Players.Keys,
                plugin.Network.LocalPlayerId);
            plugin.Network.BroadcastReliable(MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId,
                    LevelTransitionStage.Prepare, sceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
            // Publish the upcoming level before any participant enters the
            // barrier. Late joiners then cannot receive an older checkpoint after
            // the host has moved the official peer list to the new level.
            plugin.PublishNextDestination(sceneName);
            plugin.LogLevelTransition("Preparing level " + activeTransitionId + ": " + sceneName);
            // Lets the original load run. The Postfix then stores its coroutine, because
            // hostTransitionActive is already true.
            return true;
        }

        /// <summary>
        /// Handles host messages on a client only. Payloads from any sender id other than 1 are
        /// dropped. PREPARE opens or repeats a barrier. ABORT and PROGRESS are used only when both
        /// transition id and scene name match exactly. START must pass the readiness policy's match
        /// check and is logged when refused.
        /// </summary>
        internal static void ReceiveHostTransition(uint senderId, byte[] payload) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null || plugin.IsHost || !plugin.IsConnected || senderId != 1)
                return;
            var transition = LevelTransitionCodec.Decode(payload);
            if (transition.Stage == LevelTransitionStage.Prepare) {
                BeginClientTransition(plugin, transition);
                return;
            }
            if (transition.Stage == LevelTransitionStage.Abort) {
                if (!clientTransitionActive || transition.TransitionId != activeTransitionId
                    || !string.Equals(transition.SceneName, activeSceneName,
                        StringComparison.Ordinal)) {
                    return;
                }
                // The rollback target is read before clientPreviousSceneName is cleared below.
                string rollbackScene = clientPreviousSceneName;
                bool cancelledPendingLoad = CancelPendingSceneLoad(plugin);
                plugin.Network.SetLocalSnapshotsDuringBarrier(false);
                clientTransitionActive = false;
                clientSceneReady = clientReadyOverlayDismissed = clientStartReceived = false;
                clientSceneLoadObserved = false;
                clientPreviousSceneName = null;
                RestoreTimeScale();
                // When a pending load was really cancelled, the previous scene is reloaded even if
                // it reports as loaded.
                RestorePreviousScene(plugin, rollbackScene, "client", cancelledPendingLoad);
                // Snapshot sync stays off until the rollback scene is fully loaded. With no
                // rollback scene, sync is turned on at once.
                DeferSnapshotResume(plugin, rollbackScene);
                plugin.SetLevelTransitionStatus(
                    "Host cancelled the level change; restored the previous level.");
                plugin.LogLevelTransition("Host cancelled transition "
                    + transition.TransitionId + "; restored the previous level.");
                return;
            }
            if (transition.Stage == LevelTransitionStage.Progress) {
                if (!clientTransitionActive || transition.TransitionId != activeTransitionId
                    || !string.Equals(transition.SceneName, activeSceneName,
                        StringComparison.Ordinal)) return;
                // PROGRESS only refreshes the display counters and the difficulty. It never
                // changes the barrier state.
                clientReadyPlayerCount = transition.ReadyPlayerCount;
                clientTotalPlayerCount = transition.TotalPlayerCount;
                clientReadyPlayerIds = transition.ReadyPlayerIds;
                SessionDifficultyOverride.Apply(transition.Difficulty);
                return;
            }
            if (transition.Stage != LevelTransitionStage.Start) return;
            if (!clientTransitionActive
                || !LevelSceneReadinessPolicy.MatchesTransition(activeTransitionId,
                    activeSceneName, transition.TransitionId, transition.SceneName)) {
                plugin.LogLevelTransition("Ignored START for transition "
                    + transition.TransitionId + " (" + transition.SceneName
                    + "); client is waiting for " + activeTransitionId + " ("
                    + (activeSceneName ?? "none") + ").");
                return;
            }
            // START overrides the force-reload flag with the host's latest value.
            activeForceReload = transition.ForceReload;
            clientStartReceived = true;
            SessionDifficultyOverride.Apply(transition.Difficulty);
            clientReadyPlayerCount = transition.ReadyPlayerCount;
            clientTotalPlayerCount = transition.TotalPlayerCount;
            clientReadyPlayerIds = transition.ReadyPlayerIds;
            // START counts as readiness even if READY was never pressed. The client completes as
            // soon as the target scene is fully loaded, either here or later in Update.
            clientSceneReady = true;
            if (IsTargetSceneFullyLoaded(activeSceneName)) CompleteClientTransition(plugin);
            else plugin.LogLevelTransition("Host authorized transition " + transition.TransitionId
                + "; waiting for local scene load.");
        }

        /// <summary>
        /// Opens the client barrier for a PREPARE. The flags are set before any load call so the
        /// Postfix stores its coroutine. There are three outcomes: the scene is already loaded, so
        /// only manual READY is awaited; another load is pending, so Update issues the load later
        /// because clientLoadIssued stays false; or the target is loaded now.
        /// </summary>
        static void BeginClientTransition(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin,
                LevelTransition transition) {
            // Difficulty is applied for every PREPARE, repeats included.
            SessionDifficultyOverride.Apply(transition.Difficulty);
            // Duplicate PREPARE messages for the current transition keep the
            // existing barrier and re-acknowledge it.
            if (clientTransitionActive
                && transition.TransitionId == activeTransitionId
                && string.Equals(activeSceneName, transition.SceneName, StringComparison.Ordinal)) {
                // A repeated PREPARE keeps the barrier but takes the latest force-reload flag. It
                // sends READY again only if this client already confirmed.
                activeForceReload = transition.ForceReload;
                if (clientSceneReady) SendClientReady(plugin, logFailure: false);
                return;
            }
            activeTransitionId = transition.TransitionId;
            activeSceneName = transition.SceneName;
            activeForceReload = transition.ForceReload;
            // Falls back to Unity's active scene name so a rollback target exists even before
            // SceneHelper records a scene.
            clientPreviousSceneName = SceneHelper.CurrentScene
                ?? SceneManager.GetActiveScene().name;
            clientTransitionActive = true;
            clientSceneReady = false;
            clientReadyOverlayDismissed = false;
            plugin.Network.SetLocalSnapshotsDuringBarrier(false);
            clientStartReceived = false;
            nextClientReadyRetryAt = 0f;
            clientSceneLoadObserved = false;
            clientLoadIssued = false;
            nextClientLoadAttempt = 0f;
            // A second level transition supersedes an older join-only load.
            snapshotRecoveryScene = null;
            plugin.SetSceneSnapshotSyncReady(false);
            clientReadyPlayerCount = transition.ReadyPlayerCount;
            clientTotalPlayerCount = transition.TotalPlayerCount;
            clientReadyPlayerIds = transition.ReadyPlayerIds;
            // With force reload on, the target is loaded even when it is already active, so the
            // host's restart reaches this client.
            if (!transition.ForceReload && IsTargetSceneFullyLoaded(transition.SceneName)) {
                // The requested scene is already active; only the manual READY is missing.
                clientSceneLoadObserved = true;
                plugin.LogLevelTransition(
                    "The requested scene is already active. Waiting for the client to press READY.");
                return;
            }
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene)) {
                plugin.LogLevelTransition("Waiting for the existing scene load to finish before preparing transition "
                                          + transition.TransitionId + ".");
                return;
            }
            clientLoadIssued = true;
            // The one-shot pass lets this load through Prefix, which would otherwise refuse any
            // client load. finally clears it even if the load throws.
            allowSceneLoad = true;
            try {
                SceneHelper.LoadSceneAsync(transition.SceneName, false);
            } finally {
                allowSceneLoad = false;
            }
            plugin.LogLevelTransition("Loading prepared level " + transition.TransitionId
                + ": " + transition.SceneName);
        }

        /// <summary>
        /// The recovery overlay clears when its scene activates, whether or not the session is
        /// still connected. Load observations are recorded only for the active target, once per
        /// barrier. They change the phase text and stop Update from issuing a deferred load.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (recoveryTransitionActive && string.Equals(sceneName, recoverySceneName,
                    StringComparison.Ordinal)) {
                recoveryTransitionActive = false;
                recoverySceneName = null;
                if (plugin != null) plugin.SetLevelTransitionStatus("Returned to the previous level.");
            }
            // A newly activated scene only proves that its hierarchy is present.
            // Readiness still requires a manual READY confirmation.
            if (plugin == null || !plugin.IsConnected
                || !string.Equals(sceneName, activeSceneName, StringComparison.Ordinal))
                return;
            if (plugin.IsHost && hostTransitionActive && !hostSceneLoadObserved) {
                hostSceneLoadObserved = true;
                plugin.LogLevelTransition("Host scene activated. Host readiness requires a manual READY confirmation.");
            }
            else if (!plugin.IsHost && clientTransitionActive && !clientSceneLoadObserved) {
                clientSceneLoadObserved = true;
                plugin.LogLevelTransition("Client scene activated. Client readiness requires a manual READY confirmation.");
            }
        }

        /// <summary>
        /// Combines SceneHelper's current and pending scene with Unity's active-scene validity and
        /// load state. The readiness policy decides whether the target counts as fully loaded.
        /// </summary>
        static bool IsTargetSceneFullyLoaded(string sceneName) {
            Scene active = SceneManager.GetActiveScene();
            return LevelSceneReadinessPolicy.IsFullyLoaded(
                sceneName, SceneHelper.CurrentScene, SceneHelper.PendingScene,
                active.IsValid(), active.isLoaded);
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive. For example, "Level 1-1" and "Endless" need a
        /// spawned player, while "level 1-1" and an empty name do not.
        /// </summary>
        static bool RequiresPlayerSpawn(string sceneName) {
            return !string.IsNullOrEmpty(sceneName) && (sceneName.StartsWith("Level ", StringComparison.Ordinal)
                || sceneName == "uk_construct" || sceneName == "Endless");
        }

        /// <summary>
        /// Picks the overlay's phase line in order: a pending load, then scene activation, then
        /// player spawn for gameplay scenes. Example: if the target is pending and no load was
        /// observed, this returns LOADING LEVEL. If another scene is pending, it names that scene
        /// instead.
        /// </summary>
        static string GetSceneLoadPhase(string targetScene, bool sceneObserved) {
            string pending = SceneHelper.PendingScene;
            if (!string.IsNullOrEmpty(pending)) {
                return string.Equals(pending, targetScene, StringComparison.Ordinal)
                    ? (sceneObserved ? "FINISHING LEVEL SETUP" : "LOADING LEVEL")
                    : "WAITING FOR SCENE LOAD: " + pending;
            }
            // Scenes that need a spawn wait here until the plugin reports active player movement.
            // A null plugin also counts as not spawned.
            if (!IsTargetSceneFullyLoaded(targetScene)) return "WAITING FOR SCENE ACTIVATION";
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (RequiresPlayerSpawn(targetScene) && (plugin == null || !plugin.HasActivePlayerMovement))
                return "WAITING FOR PLAYER SPAWN";
            return "FINALIZING LEVEL SETUP";
        }

        /// <summary>
        /// The returned text always starts with a newline so it can be appended to the overlay. The
        /// host cancel log trims that newline off. It shows a pending load first, then a mismatch
        /// between SceneHelper's scene and Unity's active scene, and otherwise whether position
        /// sync is running.
        /// </summary>
        static string AppendSceneLoadDiagnostic(string targetScene) {
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene))
                return "\nSCENE LOAD: " + SceneHelper.PendingScene;
            string gameScene = SceneHelper.CurrentScene ?? "unset";
            Scene active = SceneManager.GetActiveScene();
            string physicalScene = active.name ?? "unset";
            if (!string.Equals(gameScene, targetScene, StringComparison.Ordinal)
                || !active.IsValid() || !active.isLoaded) {
                return "\nSCENE STATE: game=" + gameScene + " / active=" + physicalScene;
            }
            return "\nPOSITION SYNC: " + ((ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance != null
                && ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance.Network.SceneSnapshotSyncReady)
                ? "ACTIVE" : "PAUSED DURING LOAD");
        }

        /// <summary>
        /// When the readiness UI is hidden, READY is allowed only for a main-menu target that is
        /// loaded and not still loading. This lets Update confirm READY automatically for menu
        /// targets. The host can confirm only once per unstarted level-change barrier, and a client
        /// only before its scene is marked ready.
        /// </summary>
        internal static bool CanManuallyReady {
            get {
                var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
                if (plugin == null || !plugin.IsConnected) return false;
                if (!ShowReadinessUi && (!LevelSceneReadinessPolicy.IsMainMenu(activeSceneName)
                        || IsGameLoading || !IsTargetSceneFullyLoaded(activeSceneName))) return false;
                return plugin.IsHost
                    ? hostTransitionActive && !joinOnlyBarrier
                        && !readiness.IsStarted && !readiness.IsHostReady
                    : clientTransitionActive && !clientSceneReady;
            }
        }

        /// <summary>
        /// True after local confirmation while the barrier is still waiting. On the host a
        /// join-only barrier never counts, because the host is pre-marked there.
        /// </summary>
        internal static bool IsLocallyReady {
            get {
                var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
                if (plugin == null) return false;
                return plugin.IsHost
                    ? hostTransitionActive && !joinOnlyBarrier
                        && !readiness.IsStarted && readiness.IsHostReady
                    : clientTransitionActive && clientSceneReady;
            }
        }

        /// <summary>
        /// Empty unless locally ready. A client that already has START is told it is finishing its
        /// load, not waiting.
        /// </summary>
        internal static string LocalReadyStatus {
            get {
                var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
                if (plugin == null || !IsLocallyReady) return string.Empty;
                if (plugin.IsHost) return "READY CONFIRMED - WAITING FOR THE PARTY";
                if (!clientStartReceived) return "READY CONFIRMED - WAITING FOR HOST";
                return "HOST STARTED - FINISHING LEVEL LOAD";
            }
        }

        /// <summary>
        /// Records manual READY. The host marks itself ready in the barrier, enables barrier
        /// snapshots, broadcasts progress and starts at once if everyone is ready. A client sets
        /// its ready flag, sends READY, and undoes the flag if sending fails so the button stays
        /// usable. It then dismisses its overlay and unfreezes time, and it completes right away if
        /// START already arrived and the scene is loaded.
        /// </summary>
        internal static bool MarkLocalReady() {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !CanManuallyReady) return false;
            if (plugin.IsHost) {
                if (!readiness.MarkHostReady(activeTransitionId, activeSceneName))
                    return false;
                // Local snapshots are only turned on after the barrier has accepted the host's
                // READY.
                plugin.Network.SetLocalSnapshotsDuringBarrier(true);
                plugin.LogLevelTransition("Host manually confirmed READY for " + activeSceneName + ".");
                BroadcastReadinessProgress(plugin);
                TryStartHostTransition(plugin);
                return true;
            }
            clientSceneReady = true;
            bool sent = SendClientReady(plugin, logFailure: true);
            if (!sent) {
                clientSceneReady = false;
                return false;
            }
            // Dismissing the overlay also makes the client's frozen-barrier check false, so Update
            // does not freeze time again while waiting for START.
            clientReadyOverlayDismissed = true;
            RestoreTimeScale();
            plugin.Network.SetLocalSnapshotsDuringBarrier(true);
            plugin.LogLevelTransition("Client manually confirmed READY for " + activeSceneName + ".");
            if (clientStartReceived && IsTargetSceneFullyLoaded(activeSceneName)) CompleteClientTransition(plugin);
            return true;
        }

        /// <summary>
        /// Only an unstarted host barrier can be cancelled. Join-only barriers count.
        /// </summary>
        internal static bool CanCancelHostTransition {
            get { return hostTransitionActive && !readiness.IsStarted; }
        }

        internal static bool IsJoinOnlyBarrier {
            get { return joinOnlyBarrier; }
        }

        internal static void CancelHostTransitionByUser() {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (!CanCancelHostTransition || plugin == null || !plugin.IsHost) return;
            CancelHostTransition(plugin);
        }

        /// <summary>
        /// Drops every barrier, overlay and recovery flag without loading any scene and without
        /// stopping a pending load. The transition counter and previous-scene names stay as they
        /// are. Sync is turned back on unconditionally, so a pending snapshot recovery is
        /// abandoned.
        /// </summary>
        internal static void ReleaseOverlayAfterDisconnect(
                ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            hostTransitionActive = joinOnlyBarrier = false;
            readiness.Reset();
            clientTransitionActive = false;
            clientSceneReady = clientReadyOverlayDismissed = false;
            if (plugin != null) plugin.Network.SetLocalSnapshotsDuringBarrier(false);
            clientStartReceived = false;
            clientSceneLoadObserved = false;
            recoveryTransitionActive = false;
            recoverySceneName = null;
            snapshotRecoveryScene = null;
            activeSceneName = null;
            activeTransitionId = 0;
            nextClientReadyRetryAt = 0f;
            RestoreTimeScale();
            // A disconnect fails closed and re-enables scene snapshot sync.
            if (plugin != null) plugin.SetSceneSnapshotSyncReady(true);
        }

        /// <summary>
        /// With a rollback scene, sync stays off and Update turns it back on once that scene is
        /// fully loaded. Without one there is nothing to wait for, so sync resumes at once.
        /// </summary>
        static void DeferSnapshotResume(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin,
                string sceneName) {
            if (plugin == null) return;
            if (string.IsNullOrWhiteSpace(sceneName)) {
                snapshotRecoveryScene = null;
                plugin.SetSceneSnapshotSyncReady(true);
                return;
            }
            snapshotRecoveryScene = sceneName;
        }

        /// <summary>
        /// On the host, accepts READY only from a known remote player, for the active transition
        /// and scene. After START it replies to that sender alone. Before START it records the
        /// player, broadcasts progress, and either releases a late joiner on its own or tries to
        /// start the whole barrier. A repeated READY that the barrier rejects stops before any
        /// broadcast.
        /// </summary>
        internal static void ReceiveClientReady(uint senderId, byte[] payload) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected
                || senderId == plugin.Network.LocalPlayerId
                || !plugin.Network.Players.ContainsKey(senderId)) return;
            var transition = LevelTransitionCodec.Decode(payload);
            if (transition.Stage != LevelTransitionStage.Ready
                || !LevelSceneReadinessPolicy.MatchesTransition(activeTransitionId,
                    activeSceneName, transition.TransitionId, transition.SceneName))
                return;
            // Joins that arrive after the level has started do not contribute to the old
            // host-only barrier. Each joiner has its own request/ready/start cycle.
            if (readiness.IsStarted) {
                // The result is ignored here, so a repeated READY after START gets the checkpoint,
                // enemy state and START again.
                readiness.MarkPlayerReady(senderId, activeTransitionId, activeSceneName);
                plugin.SendCurrentCheckpointToPlayer(senderId, activeSceneName);
                // Send the already-known enemy map directly before START.
                plugin.SendInitialEnemySnapshot(senderId);
                plugin.Network.SendToPlayer(senderId, MessageType.LevelTransition,
                    LevelTransitionCodec.Encode(activeTransitionId,
                        LevelTransitionStage.Start, activeSceneName, activeForceReload,
                        ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                        (byte)plugin.SessionDifficulty));
                return;
            }
            if (!readiness.MarkPlayerReady(senderId, activeTransitionId, activeSceneName))
                return;
            BroadcastReadinessProgress(plugin);
            if (joinOnlyBarrier) {
                CompleteJoiningPlayer(plugin, senderId);
                return;
            }
            TryStartHostTransition(plugin);
        }

        // Prepare one player for a late join without freezing or reloading anyone
        // already actively playing.
        internal static bool SendPrepareToJoiningPlayer(uint playerId) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected) return false;
            if (!hostTransitionActive || readiness.IsStarted) {
                string currentScene = SceneHelper.CurrentScene;
                if (string.IsNullOrWhiteSpace(currentScene)
                    || LevelSceneReadinessPolicy.IsMainMenu(currentScene)) return false;
                nextTransitionId++;
                if (nextTransitionId == 0) nextTransitionId = 1;
                activeTransitionId = nextTransitionId;
                activeSceneName = currentScene;
                hostPreviousSceneName = currentScene;
                activeForceReload = true;
                hostTransitionActive = true;
                joinOnlyBarrier = true;
                readiness.Begin(activeTransitionId, currentScene, new[] { playerId },
                    plugin.Network.LocalPlayerId);
                readiness.MarkHostReady(activeTransitionId, currentScene);
            }
            // This also blocks an open barrier that has lost its id or scene. The join-only branch
            // above always sets both.
            if (activeTransitionId == 0 || string.IsNullOrEmpty(activeSceneName)) return false;
            readiness.AddPlayer(playerId);
            plugin.Network.SendToPlayer(playerId, MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Prepare,
                    activeSceneName, activeForceReload, ReadyPlayerCount(), TotalPlayerCount(),
                    readiness.GetReadyPlayerIds(), (byte)plugin.SessionDifficulty));
            // Players already in the barrier see the higher total, so the READY count compares
            // against the new joiner too.
            BroadcastReadinessProgress(plugin);
            return true;
        }

        /// <summary>
        /// Runs in either role. A departure can close a join-only barrier or complete it when
        /// everyone left is ready. On the host it can also start a level-change barrier that was
        /// only waiting on the player who left.
        /// </summary>
        internal static void OnPlayerLeft(uint playerId) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            readiness.RemovePlayer(playerId);
            if (plugin != null && plugin.IsHost && hostTransitionActive && !readiness.IsStarted)
                BroadcastReadinessProgress(plugin);
            // The last joiner is gone, so the join-only barrier is closed without sending START to
            // anyone.
            if (joinOnlyBarrier && readiness.ParticipantCount == 0) {
                hostTransitionActive = joinOnlyBarrier = false;
                readiness.Reset();
                return;
            }
            if (joinOnlyBarrier && plugin != null && readiness.ReadyCount == readiness.ParticipantCount) {
                CompleteJoinOnlyBarrier(plugin);
                return;
            }
            // Example: the host and two players are in the barrier, one player is ready and the
            // other leaves. The barrier can now start.
            if (plugin != null && plugin.IsHost && hostTransitionActive
                && !readiness.IsStarted && readiness.IsHostReady)
                TryStartHostTransition(plugin);
        }

        /// <summary>
        /// Runs each frame and advances the local barrier in a fixed order. It issues the client's
        /// deferred load, auto-confirms menu targets, completes a client that has START, re-sends
        /// READY, and retries the joiner's recovery load. It then turns sync back on after recovery
        /// and cleans up a client that lost its host mid-transition. Last, it freezes time while a
        /// locally confirmed barrier waits with its scene loaded.
        /// </summary>
        internal static void Update() {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null) return;
            // A client whose PREPARE arrived during another load has no target load yet. This
            // waits for the pending load to clear, spacing tries one second apart.
            if (!plugin.IsHost && plugin.IsConnected && clientTransitionActive && !clientLoadIssued
                && !clientSceneLoadObserved && string.IsNullOrEmpty(SceneHelper.PendingScene)
                && Time.unscaledTime >= nextClientLoadAttempt) {
                nextClientLoadAttempt = Time.unscaledTime + 1f;
                // Without force reload, a target that is already loaded counts as observed, and no
                // load is issued.
                if (!activeForceReload && IsTargetSceneFullyLoaded(activeSceneName)) {
                    clientSceneLoadObserved = true;
                } else {
                    allowSceneLoad = true;
                    try {
                        clientLoadIssued = true;
                        transitionLoadCoroutine = SceneHelper.LoadSceneAsync(activeSceneName, false);
                    } catch (Exception e) {
                        clientLoadIssued = false;
                        plugin.LogLevelTransition("Deferred client load failed: " + e.Message);
                    } finally { allowSceneLoad = false; }
                    plugin.LogLevelTransition("Resumed deferred client map load: " + activeSceneName);
                }
            }
            // Menu targets are confirmed automatically, since CanManuallyReady only allows them
            // when loaded and not loading.
            if (LevelSceneReadinessPolicy.IsMainMenu(activeSceneName) && CanManuallyReady)
                MarkLocalReady();
            // Covers the case where START arrived before the scene finished loading.
            if (!plugin.IsHost && clientTransitionActive && clientStartReceived
                && clientSceneReady && IsTargetSceneFullyLoaded(activeSceneName)) {
                CompleteClientTransition(plugin);
                return;
            }
            // A client that sent READY keeps sending it every 1.5 unscaled seconds until START
            // arrives, which covers lost or early READY messages.
            if (!plugin.IsHost && clientTransitionActive && clientSceneReady
                && !clientStartReceived && Time.unscaledTime >= nextClientReadyRetryAt) {
                SendClientReady(plugin, logFailure: false);
                nextClientReadyRetryAt = Time.unscaledTime + 1.5f;
            }
            // A joiner retries loading the host's scene until it is the actual
            // active Unity scene.
            if (!plugin.IsHost && plugin.IsConnected && !clientTransitionActive
                && !string.IsNullOrEmpty(snapshotRecoveryScene)
                && string.IsNullOrEmpty(SceneHelper.PendingScene)
                && !IsTargetSceneFullyLoaded(snapshotRecoveryScene)
                && Time.unscaledTime >= nextClientLoadAttempt) {
                nextClientLoadAttempt = Time.unscaledTime + 1f;
                allowSceneLoad = true;
                try { SceneHelper.LoadSceneAsync(snapshotRecoveryScene, false); }
                catch (Exception e) { plugin.LogLevelTransition("Deferred join load failed: " + e.Message); }
                finally { allowSceneLoad = false; }
            }
            // Runs in both roles once no barrier is active. Main-menu restores turn sync back on
            // without a world resync.
            if (!hostTransitionActive && !clientTransitionActive
                && !string.IsNullOrEmpty(snapshotRecoveryScene)
                && IsTargetSceneFullyLoaded(snapshotRecoveryScene)) {
                string restoredScene = snapshotRecoveryScene;
                snapshotRecoveryScene = null;
                plugin.SetSceneSnapshotSyncReady(true);
                if (!LevelSceneReadinessPolicy.IsMainMenu(restoredScene))
                    plugin.BeginAutomaticWorldResync();
                plugin.LogLevelTransition("Resumed player snapshots after restoring "
                    + restoredScene + ".");
            }
            // Connection was lost mid-transition. The rollback target is read before the name is
            // cleared, and a cancelled pending load forces a reload of that scene. The return
            // skips the freeze check for this frame.
            if (!plugin.IsHost && clientTransitionActive && !plugin.IsConnected) {
                uint abandonedTransition = activeTransitionId;
                string rollbackScene = clientPreviousSceneName;
                bool cancelledPendingLoad = CancelPendingSceneLoad(plugin);
                plugin.Network.SetLocalSnapshotsDuringBarrier(false);
                clientTransitionActive = clientSceneReady = clientReadyOverlayDismissed = false;
                clientStartReceived = false;
                clientSceneLoadObserved = false;
                clientPreviousSceneName = null;
                clientReadyPlayerCount = clientTotalPlayerCount = 0;
                clientReadyPlayerIds = new uint[0];
                RestoreTimeScale();
                plugin.LogLevelTransition("Released the loading freeze after losing the host during transition "
                    + abandonedTransition + ".");
                RestorePreviousScene(plugin, rollbackScene, "client", cancelledPendingLoad);
                DeferSnapshotResume(plugin, rollbackScene);
                return;
            }

            // The host freezes after its own READY until START, but never for join-only barriers.
            // A client freezes only while its scene is marked ready with its overlay still showing
            // and START not yet received, which happens when START did not supply readiness and
            // READY was not pressed by hand.
            bool frozenBarrier = (plugin.IsHost && hostTransitionActive && !joinOnlyBarrier && readiness.IsHostReady
                    && !readiness.IsStarted)
                || (!plugin.IsHost && clientTransitionActive && clientSceneReady && !clientReadyOverlayDismissed
                    && !clientStartReceived);
            if (frozenBarrier && IsTargetSceneFullyLoaded(activeSceneName))
                FreezeTimeScale();
        }

        /// <summary>
        /// Broadcasts ABORT before clearing anything, because the message and the diagnostic log
        /// read the active fields. It then stops any pending load, drops the barrier, unfreezes
        /// time and reloads the previous host scene. A cancelled load forces that reload. Snapshot
        /// sync stays off until that scene is loaded.
        /// </summary>
        static void CancelHostTransition(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            if (!hostTransitionActive || plugin == null || !plugin.IsHost) return;
            plugin.Network.BroadcastReliable(MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId,
                    LevelTransitionStage.Abort, activeSceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
            bool joinCancel = joinOnlyBarrier;
            plugin.LogLevelTransition((joinCancel ? "Host cancelled late-join synchronization "
                    : "Host cancelled level ") + activeTransitionId
                + ". " + AppendSceneLoadDiagnostic(activeSceneName).Trim());
            plugin.SetLevelTransitionStatus(joinCancel
                ? "Join synchronization cancelled."
                : "Host cancelled the level change; returning to the previous level.");
            string rollbackScene = hostPreviousSceneName;
            bool cancelledPendingLoad = CancelPendingSceneLoad(plugin);
            // The host's own loading screen must disappear even if the vanilla load finished its
            // interrupted coroutine before this message arrived.
            hostTransitionActive = joinOnlyBarrier = hostSceneLoadObserved = false;
            readiness.Reset();
            RestoreTimeScale();
            hostPreviousSceneName = null;
            RestorePreviousScene(plugin, rollbackScene, "host", cancelledPendingLoad);
            DeferSnapshotResume(plugin, rollbackScene);
        }

        /// <summary>
        /// Does nothing until the barrier reports it can start. Each ready remote player gets its
        /// checkpoint and enemy snapshot first. The barrier is marked started before START is
        /// encoded, and then sync resumes and time unfreezes on the host.
        /// </summary>
        static void TryStartHostTransition(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            if (!hostTransitionActive || !readiness.CanStart()) return;
            // Ready participants receive the destination checkpoint and enemy
            // snapshot before the START frame.
            foreach (var participantId in plugin.Network.Players.Keys) {
                if (participantId == plugin.Network.LocalPlayerId
                    || !readiness.IsPlayerReady(participantId)) continue;
                plugin.SendCurrentCheckpointToPlayer(participantId, activeSceneName);
                plugin.SendInitialEnemySnapshot(participantId);
            }
            readiness.MarkStarted();
            plugin.Network.BroadcastReliable(MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId,
                    LevelTransitionStage.Start, activeSceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
            plugin.SetSceneSnapshotSyncReady(true);
            RestoreTimeScale();
            plugin.SetLevelTransitionStatus("All players are ready in " + activeSceneName + ".");
            plugin.LogLevelTransition("All connected players are ready for level "
                + activeTransitionId + ".");
        }

        /// <summary>
        /// A late joiner that is ready gets state and START, then leaves the barrier so the rest
        /// are counted without it. Example: with two joiners, the first READY releases that player
        /// and broadcasts progress for the remaining one. The second READY leaves zero
        /// participants, so the barrier is marked started and closed.
        /// </summary>
        static void CompleteJoiningPlayer(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin,
                uint playerId) {
            if (!joinOnlyBarrier || !readiness.IsPlayerReady(playerId)) return;
            plugin.SendCurrentCheckpointToPlayer(playerId, activeSceneName);
            plugin.SendInitialEnemySnapshot(playerId);
            plugin.Network.SendToPlayer(playerId, MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Start,
                    activeSceneName, activeForceReload, ReadyPlayerCount(), TotalPlayerCount(),
                    readiness.GetReadyPlayerIds(), (byte)plugin.SessionDifficulty));
            readiness.RemovePlayer(playerId);
            if (readiness.ParticipantCount == 0) {
                readiness.MarkStarted();
                hostTransitionActive = joinOnlyBarrier = false;
            } else BroadcastReadinessProgress(plugin);
            plugin.LogLevelTransition("Late join player " + playerId
                + " started independently in " + activeSceneName);
        }

        /// <summary>
        /// Releases a join-only barrier once every remaining participant is ready, as after a
        /// player leaves. State goes to each ready player first. START is then sent to every remote
        /// player, and clients that are not waiting on this transition drop it in
        /// ReceiveHostTransition.
        /// </summary>
        static void CompleteJoinOnlyBarrier(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            if (!joinOnlyBarrier || readiness.IsStarted
                || readiness.ReadyCount != readiness.ParticipantCount) return;
            // Queue authoritative checkpoint/enemy state before the START fence.
            foreach (var participant in plugin.Network.Players.Values) {
                if (!readiness.IsPlayerReady(participant.PlayerId)) continue;
                plugin.SendCurrentCheckpointToPlayer(participant.PlayerId, activeSceneName);
                plugin.SendInitialEnemySnapshot(participant.PlayerId);
            }
            readiness.MarkStarted();
            foreach (var participant in plugin.Network.Players.Values)
                if (participant.PlayerId != plugin.Network.LocalPlayerId)
                    plugin.Network.SendToPlayer(participant.PlayerId,
                        MessageType.LevelTransition,
                        LevelTransitionCodec.Encode(activeTransitionId,
                            LevelTransitionStage.Start, activeSceneName, activeForceReload,
                            ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                            (byte)plugin.SessionDifficulty));
            hostTransitionActive = joinOnlyBarrier = false;
            plugin.LogLevelTransition("Late joiners synchronized with the active level.");
        }

        /// <summary>
        /// Sends READY for the active transition with zero counts and no id list, since the host
        /// ignores those fields for READY. The retry timer is pushed back 1.5 seconds whether or
        /// not the send worked.
        /// </summary>
        static bool SendClientReady(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin,
                bool logFailure = true) {
            bool sent = plugin.Network.SendToHost(MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Ready,
                    activeSceneName, activeForceReload, 0, 0, null, 2));
            nextClientReadyRetryAt = Time.unscaledTime + 1.5f;
            if (sent)
                plugin.LogLevelTransition("Client is ready for level " + activeTransitionId + ".");
            else if (logFailure)
                plugin.LogLevelTransition("Could not send READY for transition " + activeTransitionId
                    + "; will retry while connected.");
            return sent;
        }

        /// <summary>
        /// The length is cast to a byte. The barrier's ready list is the source, so the host always
        /// counts its own view.
        /// </summary>
        static byte ReadyPlayerCount() {
            return (byte)readiness.GetReadyPlayerIds().Length;
        }

        /// <summary>
        /// The total is the participant count plus one, capped at 4. Example: 2 participants give
        /// 3, and 5 participants give 4.
        /// </summary>
        static byte TotalPlayerCount() {
            return (byte)Math.Min(4, readiness.ParticipantCount + 1);
        }

        /// <summary>
        /// Sends PROGRESS only from the host during an unstarted barrier that has an id and a
        /// scene. Clients use it only for the overlay counts, the ready names and the difficulty.
        /// </summary>
        static void BroadcastReadinessProgress(
                ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            if (plugin == null || !plugin.IsHost || !hostTransitionActive
                    || readiness.IsStarted || activeTransitionId == 0
                    || string.IsNullOrEmpty(activeSceneName))
                return;
            byte totalPlayers = TotalPlayerCount();
            if (totalPlayers == 0) return;
            plugin.Network.BroadcastReliable(MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId,
                    LevelTransitionStage.Progress, activeSceneName, activeForceReload,
                    ReadyPlayerCount(), totalPlayers, readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
        }

        /// <summary>
        /// Uses display names when known and falls back to "Player " plus the id. Example: ids 2
        /// and 5, where only 2 has a name such as Alex, give "Alex, Player 5". A null or empty
        /// array gives "none yet".
        /// </summary>
        static string FormatReadyPlayerNames(uint[] readyPlayerIds) {
            if (readyPlayerIds == null || readyPlayerIds.Length == 0) return "none yet";
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            string names = string.Empty;
            for (int index = 0; index < readyPlayerIds.Length; index++) {
                string name;
                if (plugin == null || !plugin.Network.Players.TryGetValue(readyPlayerIds[index], out var player)
                    || string.IsNullOrWhiteSpace(player.PlayerName)) name = "Player " + readyPlayerIds[index];
                else name = player.PlayerName;
                if (names.Length > 0) names += ", ";
                names += name;
            }
            return names;
        }

        /// <summary>
        /// Closes the client barrier, unfreezes time, turns sync back on and starts a world resync.
        /// The initial enemy snapshot is applied last, and its failure is only logged, so the
        /// client stays released. clientStartReceived and clientSceneReady keep their values, but
        /// the barrier reads them only while a transition is active.
        /// </summary>
        static void CompleteClientTransition(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin) {
            clientTransitionActive = false;
            clientReadyOverlayDismissed = false;
            // Do not carry an old load observation into the next readiness pass.
            clientSceneLoadObserved = false;
            nextClientReadyRetryAt = 0f;
            RestoreTimeScale();
            clientPreviousSceneName = null;
            plugin.SetSceneSnapshotSyncReady(true);
            plugin.BeginAutomaticWorldResync();
            plugin.SetLevelTransitionStatus("Connected to " + activeSceneName + ".");
            plugin.LogLevelTransition("Started level " + activeTransitionId
                + " after host readiness barrier.");
            try { plugin.ApplyInitialEnemySnapshot(); }
            catch (Exception e) {
                plugin.LogLevelTransition("Initial enemy snapshot failed after releasing READY: " + e);
            }
        }

        /// <summary>
        /// Reloads a rollback scene with the one-shot pass, unless the name is blank or the scene
        /// is already fully loaded and no forced reload was asked for. The scene is stored again as
        /// the role's previous scene, so another failure returns there too. The recovery flag shows
        /// the overlay until OnSceneLoaded sees the scene. The coroutine is stored so a later
        /// cancel can stop it.
        /// </summary>
        static void RestorePreviousScene(ULTRAKILL.Bloodlink.Core.BloodlinkPlugin plugin,
                string sceneName, string role, bool forceReload = false) {
            if (string.IsNullOrWhiteSpace(sceneName)
                    || (!forceReload && IsTargetSceneFullyLoaded(sceneName)))
                return;
            allowSceneLoad = true;
            try {
                if (role == "host") hostPreviousSceneName = sceneName;
                else clientPreviousSceneName = sceneName;
                // This is an internal return to a level that was already active. Re-arm
                // the loading overlay even after a pending target load was cancelled;
                // it must not be mistaken for a player-selected level transition.
                recoveryTransitionActive = true;
                recoverySceneName = sceneName;
                if (plugin != null)
                    plugin.SetLevelTransitionStatus("Returning to the previous level: " + sceneName + ".");
                transitionLoadCoroutine = SceneHelper.LoadSceneAsync(sceneName, false);
                plugin?.LogLevelTransition("Restoring " + role + " to the previous level: " + sceneName + ".");
            } catch (Exception e) {
                plugin?.LogLevelTransition("Could not restore " + role + " to the previous level: " + e.Message);
            } finally { allowSceneLoad = false; }
        }

        /// <summary>
        /// Saves the time scale only on the first freeze, so freezing every frame keeps the value
        /// from before the barrier. A scale of 0 is saved as 1. Example: 0.5 is saved, later calls
        /// keep 0.5, and RestoreTimeScale puts 0.5 back.
        /// </summary>
        static void FreezeTimeScale() {
            if (!timeScaleSaved) {
                savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                timeScaleSaved = true;
            }
            Time.timeScale = 0f;
        }

        /// <summary>
        /// Does nothing unless a freeze saved a value, so the frequent calls on cancel and
        /// completion leave an unfrozen time scale alone.
        /// </summary>
        static void RestoreTimeScale() {
            if (!timeScaleSaved) return;
            Time.timeScale = savedTimeScale;
            timeScaleSaved = false;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. A join-only barrier never blocks shared simulation,
        /// but an unstarted level change, any client transition or any pending load does.
        /// </summary>
        internal static bool BlocksSharedWorldSimulation {
            get { return hostTransitionActive && !joinOnlyBarrier
                        && !readiness.IsStarted || clientTransitionActive
                        || !string.IsNullOrEmpty(SceneHelper.PendingScene); }
        }

        internal static bool IsClientWaitingForStart {
            get { return clientTransitionActive && !clientStartReceived; }
        }

        /// <summary>
        /// Decides whether a player's inputs may drive shared mechanisms during a barrier. With no
        /// open barrier, everyone may. In a join-only barrier, players who are not participants may
        /// act, and joiners may act once ready. In a level change, the host needs its own READY and
        /// other players need theirs.
        /// </summary>
        internal static bool CanDriveMechanisms(uint playerId) {
            if (!hostTransitionActive || readiness.IsStarted) return true;
            if (joinOnlyBarrier)
                return !readiness.ContainsParticipant(playerId) || readiness.IsPlayerReady(playerId);
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            return plugin != null && playerId == plugin.Network.LocalPlayerId
                ? readiness.IsHostReady : readiness.IsPlayerReady(playerId);
        }
        /// <summary>
        /// Unlike BlocksSharedWorldSimulation, this also counts an unstarted join-only barrier.
        /// </summary>
        internal static bool IsTransitionInProgress {
            get { return hostTransitionActive && !readiness.IsStarted || clientTransitionActive
                        || !string.IsNullOrEmpty(SceneHelper.PendingScene); }
        }

        [HarmonyPatch(typeof(TimeController), "InitializeValues")]
        static class TimeControllerBarrierPatch {
            // Freeze again after TimeController re-applies its value so the barrier holds.
            static void Postfix() {
                // Acts only while a freeze is saved and the same barrier conditions as Update's
                // freeze check still hold.
                if (timeScaleSaved && ((hostTransitionActive && !joinOnlyBarrier
                        && readiness.IsHostReady && !readiness.IsStarted)
                    || (clientTransitionActive && clientSceneReady && !clientReadyOverlayDismissed
                        && !clientStartReceived)))
                    Time.timeScale = 0f;
            }
        }

        /// <summary>
        /// Shows for any unstarted host barrier, join-only included, for a client until READY
        /// dismisses the overlay, and during a rollback load.
        /// </summary>
        internal static bool ShowLoadingOverlay {
            get { return (hostTransitionActive && !readiness.IsStarted)
                         || (clientTransitionActive && !clientReadyOverlayDismissed)
                         || recoveryTransitionActive; }
        }

        /// <summary>
        /// Counts the pending-scene marker or a visible loading blocker on SceneHelper.
        /// </summary>
        internal static bool IsGameLoading {
            get {
                if (!string.IsNullOrEmpty(SceneHelper.PendingScene)) return true;
                return SceneHelper.TryGetInstance(out var helper)
                    && helper.loadingBlocker != null
                    && helper.loadingBlocker.activeInHierarchy;
            }
        }

        /// <summary>
        /// Hidden while SceneHelper's current scene is the main menu. Otherwise the readiness
        /// policy decides, from the overlay state, the load state and whether the target needs a
        /// spawned player.
        /// </summary>
        internal static bool ShowReadinessUi {
            get {
                var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
                return !LevelSceneReadinessPolicy.IsMainMenu(SceneHelper.CurrentScene)
                    && LevelSceneReadinessPolicy.CanPresentOverlay(
                        ShowLoadingOverlay, IsGameLoading,
                        IsTargetSceneFullyLoaded(activeSceneName),
                        RequiresPlayerSpawn(activeSceneName),
                        plugin != null && plugin.HasActivePlayerMovement);
            }
        }

        /// <summary>
        /// Builds the overlay text, with recovery taking priority over the host barrier and the
        /// host barrier over the client one. Example host text: the scene name, then WAITING FOR
        /// PLAYERS after the host's READY, the diagnostic line, "PLAYERS READY  2 / 3" and the
        /// ready names. The click hint disappears once the local side is ready.
        /// </summary>
        internal static string LoadingStatus {
            get {
                if (recoveryTransitionActive)
                    return "RECOVERING AFTER A LEVEL LOAD FAILURE\n"
                        + (recoverySceneName ?? "Previous level") + "\nRETURNING TO THE LAST WORKING LEVEL";
                if (hostTransitionActive && !readiness.IsStarted) {
                    return (activeSceneName ?? "Unknown level") + "\n"
                        + (joinOnlyBarrier ? "SYNCHRONIZING JOINER"
                            : readiness.IsHostReady ? "WAITING FOR PLAYERS"
                                : GetSceneLoadPhase(activeSceneName, hostSceneLoadObserved))
                        + AppendSceneLoadDiagnostic(activeSceneName) + "\n"
                        + "PLAYERS READY  " + ReadyPlayerCount() + " / "
                        + TotalPlayerCount() + "\n"
                        + "READY: " + FormatReadyPlayerNames(readiness.GetReadyPlayerIds())
                        + (joinOnlyBarrier || readiness.IsHostReady ? string.Empty
                            : "\nCLICK READY WHEN THE LEVEL IS VISIBLE");
                }
                if (clientTransitionActive) {
                    return (activeSceneName ?? "Unknown level") + "\n"
                        + (clientStartReceived ? GetSceneLoadPhase(activeSceneName, clientSceneLoadObserved)
                            : clientSceneReady ? "READY - WAITING FOR HOST"
                                : GetSceneLoadPhase(activeSceneName, clientSceneLoadObserved))
                        + AppendSceneLoadDiagnostic(activeSceneName) + "\n"
                        + "PLAYERS READY  " + clientReadyPlayerCount + " / "
                        + clientTotalPlayerCount + "\n"
                        + "READY: " + FormatReadyPlayerNames(clientReadyPlayerIds)
                        + (clientSceneReady ? string.Empty : "\nCLICK READY WHEN THE LEVEL IS VISIBLE");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// This is the single barrier that records participants, ready players and whether START
        /// was sent, for whichever transition the host has open.
        /// </summary>
        static readonly LevelReadinessBarrier readiness = new LevelReadinessBarrier();
        /// <summary>
        /// These are the host's counts and ids as last reported in a PREPARE, PROGRESS or START.
        /// The client shows them and never computes them itself.
        /// </summary>
        static uint[] clientReadyPlayerIds = new uint[0];
        static byte clientReadyPlayerCount, clientTotalPlayerCount;
        static float nextClientReadyRetryAt;
        static float savedTimeScale = 1f;
        static bool timeScaleSaved;

        [HarmonyPatch(typeof(SceneHelper), nameof(SceneHelper.RestartSceneAsync))]
        static class RestartScenePatch {
            /// <summary>
            /// A death restart the plugin takes over is skipped, and no coroutine is returned. On a
            /// connected host, other restarts set the force-reload flag, which the next
            /// LoadSceneAsync prefix call uses up.
            /// </summary>
            static bool Prefix(ref Coroutine __result) {
                var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
                if (plugin != null && plugin.InterceptDeathRestart()) {
                    __result = null;
                    return false;
                }
                if (plugin != null && plugin.IsHost && plugin.IsConnected)
                    forceNextReload = true;
                return true;
            }
        }

        /// <summary>
        /// Applies the host's scene and difficulty when a client joins. The join policy picks one
        /// action from whether the scene is the menu, whether it is already loaded, whether it
        /// matches the active barrier and whether a load is pending. Depending on the action, the
        /// barrier completes, the loaded scene resyncs, the load waits for Update to retry it, or
        /// it loads now with sync paused until it is loaded.
        /// </summary>
        internal static void ReceiveJoinSessionState(string sceneName, byte difficulty) {
            var plugin = ULTRAKILL.Bloodlink.Core.BloodlinkPlugin.Instance;
            if (plugin == null || plugin.IsHost || !plugin.IsConnected
                || string.IsNullOrWhiteSpace(sceneName)) return;
            // Apply before either immediate resync or the barrier's eventual START.
            SessionDifficultyOverride.Apply(difficulty);
            JoinSceneAction action = JoinScenePolicy.Resolve(
                LevelSceneReadinessPolicy.IsMainMenu(sceneName), IsTargetSceneFullyLoaded(sceneName),
                clientTransitionActive && string.Equals(sceneName, activeSceneName, StringComparison.Ordinal),
                !string.IsNullOrEmpty(SceneHelper.PendingScene));
            if (action == JoinSceneAction.Ignore) return;
            // The host's scene matches the barrier this client is waiting on, so the session state
            // counts as START.
            if (action == JoinSceneAction.CompleteBarrier) {
                // If this client has already reported READY and the scene is loaded,
                // consume the START now.
                clientStartReceived = true;
                if (clientSceneReady && IsTargetSceneFullyLoaded(sceneName))
                    CompleteClientTransition(plugin);
                return;
            }
            if (action == JoinSceneAction.ResyncExisting) {
                // The scene is already loaded, so sync is switched back on if it was off before
                // the resync.
                if (!plugin.Network.SceneSnapshotSyncReady)
                    plugin.SetSceneSnapshotSyncReady(true);
                plugin.BeginAutomaticWorldResync();
                return;
            }
            // The recovery scene is recorded before either load path, so Update resumes sync, and
            // for a deferred load issues the load, once the scene is fully loaded.
            snapshotRecoveryScene = sceneName;
            if (action == JoinSceneAction.DeferLoad) {
                plugin.SetSceneSnapshotSyncReady(false);
                plugin.LogLevelTransition("Deferred joining the host's scene until the current load completes: " + sceneName);
                return;
            }
            snapshotRecoveryScene = sceneName;
            plugin.SetSceneSnapshotSyncReady(false);
            allowSceneLoad = true;
            try { SceneHelper.LoadSceneAsync(sceneName, false); }
            finally { allowSceneLoad = false; }
            plugin.LogLevelTransition("Joined the host's active scene: " + sceneName);
        }
    }
}
