/*
 * Coordinates multiplayer level changes around the game's scene loader with a readiness barrier.
 * On the host, the LoadSceneAsync prefix turns each unblocked request into a numbered transition,
 * opens the shared readiness barrier and broadcasts Prepare. Clients receive Prepare through
 * ReceiveHostTransition, load the same scene under a one-shot allowSceneLoad permission, and send
 * Ready after the player clicks READY. When every participant is ready the host sends Start,
 * clients complete, snapshots resume and the frozen time scale is restored. Abort, disconnect and
 * reset paths cancel any pending load, clear the static state and reload the scene recorded before
 * the transition, and Update must run each frame to retry Ready, resume deferred snapshots and
 * hold the freeze.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Levels
{
    // SceneHelper.LoadSceneAsync is the game's common gate for campaign progression,
    // restart actions, and debug jumps. The host's request becomes a freeze barrier;
    // clients mirror only the exact target scene the host prepared.
    [HarmonyPatch(typeof(SceneHelper), "LoadSceneAsync")]
    internal static class SceneLoadPatch
    {
        /// <summary>
        /// Coroutine returned by the game's loader for the current transition or recovery load;
        /// CancelPendingSceneLoad stops it and then drops the handle.
        /// </summary>
        private static Coroutine transitionLoadCoroutine;
        /// <summary>
        /// One-shot permission that Prefix checks and clears so this class's own LoadSceneAsync
        /// calls pass through while connected; every place that sets it clears it again in a
        /// finally block.
        /// </summary>
        private static bool allowSceneLoad;
        /// <summary>
        /// Set by the restart patch for a connected host and consumed by the next Prefix call,
        /// which copies it into activeForceReload.
        /// </summary>
        private static bool forceNextReload;
        /// <summary>
        /// Counter for host-issued transition ids; it is incremented before use and skips 0 on
        /// wraparound, so 0 always means no transition.
        /// </summary>
        private static uint nextTransitionId;
        /// <summary>
        /// Id that incoming messages are matched against; on a client it is copied from the host's
        /// Prepare.
        /// </summary>
        private static uint activeTransitionId;
        private static string activeSceneName;
        /// <summary>
        /// Scene the host was in when its transition began, used by the cancel and reset paths to
        /// reload the last working level.
        /// </summary>
        private static string hostPreviousSceneName;
        /// <summary>
        /// Scene the client was in when Prepare arrived, used by the Abort, lost-host and reset
        /// paths to reload it.
        /// </summary>
        private static string clientPreviousSceneName;
        /// <summary>
        /// Set when the host opens a transition. A normal transition leaves it set after Start, so
        /// most checks pair it with !readiness.IsStarted; the join-only barrier and the cancel
        /// paths clear it.
        /// </summary>
        private static bool hostTransitionActive;
        /// <summary>
        /// Marks a barrier opened only to bring a late joiner into the host's current scene; the
        /// host is already ready and is never frozen for it.
        /// </summary>
        private static bool joinOnlyBarrier;
        private static bool activeForceReload;
        /// <summary>
        /// Set once OnSceneLoaded sees the target activate on the host; it only changes the phase
        /// text from LOADING LEVEL to FINISHING LEVEL SETUP.
        /// </summary>
        private static bool hostSceneLoadObserved;
        private static bool clientTransitionActive;
        /// <summary>
        /// True after the client's READY or the host's Start; it gates Ready retries, the freeze
        /// and the READY button.
        /// </summary>
        private static bool clientSceneReady;
        /// <summary>
        /// Set after a successful manual READY so the client overlay hides and the freeze is lifted
        /// while the client still waits for Start.
        /// </summary>
        private static bool clientReadyOverlayDismissed;
        private static bool clientStartReceived;
        private static bool clientSceneLoadObserved;
        /// <summary>
        /// Set while a RestorePreviousScene reload runs; OnSceneLoaded clears it when the named
        /// scene arrives, and until then the overlay shows the recovery text.
        /// </summary>
        private static bool recoveryTransitionActive;
        private static string recoverySceneName;
        /// <summary>
        /// Scene whose full load Update waits for before turning snapshot sync back on and starting
        /// a world resync.
        /// </summary>
        private static string snapshotRecoveryScene;
        /// <summary>
        /// Ready and total counts last received from the host, shown in the client overlay.
        /// </summary>
        private static byte clientReadyPlayerCount;
        private static byte clientTotalPlayerCount;
        /// <summary>
        /// Unscaled time before which Update does not resend Ready; each send pushes it 1.5 seconds
        /// ahead.
        /// </summary>
        private static float nextClientReadyRetryAt;
        /// <summary>
        /// True while savedTimeScale holds a value to restore; FreezeTimeScale saves only once and
        /// RestoreTimeScale does nothing while it is false.
        /// </summary>
        private static bool timeScaleSaved;

        /// <summary>
        /// Tears down all transition state when the session ends, and reloads the pre-transition
        /// scene if a load was pending or the local player was frozen behind a barrier. The
        /// previous scene name is read before the fields are cleared, and the pending load is
        /// cancelled first so the restore is not rejected as overlapping.
        /// </summary>
        internal static void ResetSession()
        {
            var plugin = BloodlinkPlugin.Instance;
            string restorePreviousScene = plugin != null && plugin.IsHost
                ? hostPreviousSceneName
                : clientPreviousSceneName;
            // A join-only barrier does not freeze the host and a started barrier has already been
            // released, so neither counts; a client counts for its whole transition.
            bool hadLoadingFreeze = (hostTransitionActive && !joinOnlyBarrier && !readiness.IsStarted) || clientTransitionActive;
            // The non-short-circuit | makes sure the pending load is cancelled even when the
            // freeze alone already calls for a restore.
            bool restorePreviousSessionScene = CancelPendingSceneLoad(plugin) | hadLoadingFreeze;
            // When a restore will run, Update resumes snapshots after that scene loads; otherwise
            // sync is marked ready immediately below.
            snapshotRecoveryScene = restorePreviousSessionScene ? restorePreviousScene : null;
            if (plugin != null) plugin.Network.SetLocalSnapshotsDuringBarrier(false);
            if (plugin != null) plugin.SetSceneSnapshotSyncReady(!restorePreviousSessionScene);
            SessionDifficultyOverride.Clear();
            RestoreTimeScale();
            CheckpointCoordinator.OnSceneLoaded(SceneHelper.CurrentScene);
            LevelProgressionCoordinator.Reset();
            nextTransitionId = 0;
            activeTransitionId = 0;
            activeSceneName = null;
            hostPreviousSceneName = null;
            clientPreviousSceneName = null;
            activeForceReload = false;
            forceNextReload = false;
            hostTransitionActive = false;
            joinOnlyBarrier = false;
            hostSceneLoadObserved = false;
            clientTransitionActive = false;
            clientSceneReady = false;
            clientReadyOverlayDismissed = false;
            clientStartReceived = false;
            clientSceneLoadObserved = false;
            recoveryTransitionActive = false;
            recoverySceneName = null;
            clientReadyPlayerCount = 0;
            clientTotalPlayerCount = 0;
            clientReadyPlayerIds = Array.Empty<uint>();
            nextClientReadyRetryAt = 0f;
            readiness.Reset();
            // Cleared before the restore below; RestorePreviousScene grants and clears the
            // permission around its own call.
            allowSceneLoad = false;
            // Runs after every field is cleared, and RestorePreviousScene then sets the recovery
            // flags and the role's previous scene name again.
            if (restorePreviousSessionScene)
                RestorePreviousScene(plugin,
                    restorePreviousScene,
                    plugin != null && plugin.IsHost ? "host" : "client");
        }

        /// <summary>
        /// Harmony postfix on the loader. A call skipped by Prefix leaves __result null, so only a
        /// real load's coroutine is kept, and only while a host or client transition is open, for a
        /// later cancel to stop.
        /// </summary>
        static void Postfix(Coroutine __result)
        {
            if (__result != null && (hostTransitionActive || clientTransitionActive))
                transitionLoadCoroutine = __result;
        }

        // The native gate stores a pending scene and may leave a loading blocker
        // active. Clear both so a later LoadSceneAsync call is not ignored.
        private static bool CancelPendingSceneLoad(BloodlinkPlugin plugin)
        {
            // Returns true only when the game had a pending scene and it was cleared; callers use
            // that to force the restore reload even if the previous scene still looks loaded.
            if (string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                // With nothing pending, the stored handle is dropped so a stale coroutine is never
                // stopped later.
                transitionLoadCoroutine = null;
                return false;
            }

            try
            {
                var sceneHelper = SceneHelper.Instance;
                if (sceneHelper != null && transitionLoadCoroutine != null)
                    sceneHelper.StopCoroutine(transitionLoadCoroutine);
                transitionLoadCoroutine = null;
                SceneHelper.PendingScene = null;
                SceneHelper.DismissBlockers();
                return true;
            }
            catch (Exception ex)
            {
                if (plugin != null)
                    plugin.LogLevelTransition("Could not cancel the pending scene load cleanly: " + ex.Message);
                // A failed cancel reports false, so the caller's restore does not force a reload.
                return false;
            }
        }

        /// <summary>
        /// True between a client's Prepare and the host's Start.
        /// </summary>
        internal static bool IsClientWaitingForStart =>
            clientTransitionActive && !clientStartReceived;

        /// <summary>
        /// Also true for any pending game load, even one this class did not start.
        /// </summary>
        internal static bool IsTransitionInProgress =>
            (hostTransitionActive && !readiness.IsStarted) ||
            clientTransitionActive ||
            !string.IsNullOrEmpty(SceneHelper.PendingScene);

        /// <summary>
        /// The client overlay hides after a manual READY even though the client still waits for
        /// Start; a recovery reload shows it in either role.
        /// </summary>
        internal static bool ShowLoadingOverlay =>
            (hostTransitionActive && !readiness.IsStarted) ||
            (clientTransitionActive && !clientReadyOverlayDismissed) ||
            recoveryTransitionActive;

        /// <summary>
        /// Builds the multi-line overlay text. Recovery takes precedence, then the host barrier,
        /// then the client barrier; an empty string means no text.
        /// </summary>
        internal static string LoadingStatus
        {
            get
            {
                if (recoveryTransitionActive)
                    return "RECOVERING AFTER A LEVEL LOAD FAILURE\n" +
                        (recoverySceneName ?? "Previous level") + "\n" +
                        "RETURNING TO THE LAST WORKING LEVEL";

                if (hostTransitionActive && !readiness.IsStarted)
                {
                    // The host phase reads SYNCHRONIZING JOINER for a join barrier, WAITING FOR
                    // PLAYERS once the host is ready, and otherwise the loader's own progress.
                    string hostPhase = joinOnlyBarrier
                        ? "SYNCHRONIZING JOINER"
                        : readiness.IsHostReady
                        ? "WAITING FOR PLAYERS"
                        : GetSceneLoadPhase(activeSceneName, hostSceneLoadObserved);
                    return (activeSceneName ?? "Unknown level") + "\n" +
                        hostPhase + AppendSceneLoadDiagnostic(activeSceneName) + "\n" +
                        "PLAYERS READY  " + ReadyPlayerCount() + " / " + TotalPlayerCount() + "\n" +
                        "READY: " + FormatReadyPlayerNames(readiness.GetReadyPlayerIds()) +
                        (joinOnlyBarrier || readiness.IsHostReady ? string.Empty : "\nCLICK READY WHEN THE LEVEL IS VISIBLE");
                }

                if (clientTransitionActive)
                {
                    // After Start the client only waits for its own load, so the load phase is
                    // shown although clientSceneReady is set; before Start, a ready client waits
                    // on the host.
                    string clientPhase = clientStartReceived
                        ? GetSceneLoadPhase(activeSceneName, clientSceneLoadObserved)
                        : clientSceneReady
                        ? "READY - WAITING FOR HOST"
                        : GetSceneLoadPhase(activeSceneName, clientSceneLoadObserved);
                    // Client counts come from the host's last Prepare, Progress or Start message
                    // rather than from a local barrier.
                    return (activeSceneName ?? "Unknown level") + "\n" +
                        clientPhase + AppendSceneLoadDiagnostic(activeSceneName) + "\n" +
                        "PLAYERS READY  " + clientReadyPlayerCount + " / " + clientTotalPlayerCount + "\n" +
                        "READY: " + FormatReadyPlayerNames(clientReadyPlayerIds) +
                        (clientSceneReady ? string.Empty : "\nCLICK READY WHEN THE LEVEL IS VISIBLE");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Harmony prefix on the game's scene loader; returning false skips the original and leaves
        /// __result null. It decides, in this order, between a vanilla load, an internally
        /// permitted load, a rejected client load, a rejected overlapping host load and a new host
        /// barrier.
        /// </summary>
        static bool Prefix(string sceneName, bool noBlocker, ref Coroutine __result)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected)
            {
                // Runs for every connected call, including ones rejected below, clearing the
                // position flag, velocity and wooshTime of each PlayerPosInfo.
                foreach (var posInfo in Object.FindObjectsOfType<PlayerPosInfo>())
                {
                    posInfo.noPosition = true;
                    posInfo.velocity = Vector3.zero;
                    posInfo.wooshTime = 0f;
                }
            }

            // Capture any pending restart reload intent before the load is handled.
            bool requestedReload = forceNextReload;
            // Cleared even when the call goes vanilla or is rejected, so a restart intent never
            // carries over to a later load.
            forceNextReload = false;

            var activePlugin = BloodlinkPlugin.Instance;

            // Single-player remains exactly vanilla. An internal LoadSceneAsync call is allowed
            // only while this class has granted permission for it.
            if (activePlugin == null || !activePlugin.IsConnected)
                return true;
            // The permission is single use: clearing it here means a second load in the same
            // window is judged normally.
            if (allowSceneLoad)
            {
                allowSceneLoad = false;
                return true;
            }
            // A connected client never starts its own load; only paths that set allowSceneLoad get
            // through.
            if (!activePlugin.IsHost)
            {
                __result = null;
                activePlugin.LogRejectedClientTransition(sceneName);
                return false;
            }

            // Reject a new host scene request while another transition or load is still running.
            if ((hostTransitionActive && !readiness.IsStarted) || !string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                __result = null;
                activePlugin.SetLevelTransitionStatus("Another level transition is still in progress.");
                activePlugin.LogLevelTransition("Ignored overlapping host scene request for " + sceneName + ".");
                return false;
            }

            // Example: after id 4294967295 the increment wraps to 0, which is skipped to 1 because
            // 0 means no transition.
            nextTransitionId++;
            if (nextTransitionId == 0) nextTransitionId = 1;
            activeTransitionId = nextTransitionId;
            // The game's own current-scene name is preferred over Unity's active scene as the
            // level a cancel returns to.
            hostPreviousSceneName = SceneHelper.CurrentScene ?? SceneManager.GetActiveScene().name;
            activeSceneName = sceneName;
            activeForceReload = requestedReload;
            hostTransitionActive = true;
            joinOnlyBarrier = false;
            hostSceneLoadObserved = false;
            snapshotRecoveryScene = null;
            // Snapshot sync stays off until TryStartHostTransition releases the barrier or a
            // cancel resumes it.
            activePlugin.SetSceneSnapshotSyncReady(false);
            readiness.Begin(activeTransitionId, sceneName, activePlugin.Network.Players.Keys, activePlugin.Network.LocalPlayerId);

            // Prepare carries the force-reload flag, current counts, ready ids and session
            // difficulty so clients load the same target.
            activePlugin.Network.BroadcastReliable(
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Prepare,
                    sceneName, activeForceReload, ReadyPlayerCount(), TotalPlayerCount(),
                    readiness.GetReadyPlayerIds(), (byte)activePlugin.SessionDifficulty));
            activePlugin.LogLevelTransition("Preparing level " + activeTransitionId + ": " + sceneName);
            // Returning true lets the host's own load run; the host then waits in the loaded scene
            // for its manual READY.
            return true;
        }

        /// <summary>
        /// Client handler for the host's LevelTransition messages, dispatching on stage. Every
        /// stage except Prepare must match the open transition's id and scene, so stale or repeated
        /// messages for another transition are dropped.
        /// </summary>
        internal static void ReceiveHostTransition(uint senderId, byte[] payload)
        {
            var plugin = BloodlinkPlugin.Instance;
            // Only a sender id of 1 is accepted, and nothing runs on a host or while disconnected.
            if (plugin == null || plugin.IsHost || !plugin.IsConnected || senderId != 1)
                return;

            var transition = LevelTransitionCodec.Decode(payload);
            if (transition.Stage == LevelTransitionStage.Prepare)
            {
                BeginClientTransition(plugin, transition);
                return;
            }

            if (transition.Stage == LevelTransitionStage.Abort)
            {
                // An Abort for a different transition, or when none is open, is ignored.
                if (!clientTransitionActive || transition.TransitionId != activeTransitionId ||
                    !string.Equals(transition.SceneName, activeSceneName, StringComparison.Ordinal))
                    return;
                // Read before the field is cleared below; RestorePreviousScene sets it again for
                // the recovery load.
                string restoreScene = clientPreviousSceneName;
                // When a pending load was cancelled, the restore reload is forced even if the old
                // scene still reports as loaded.
                bool hadPendingScene = CancelPendingSceneLoad(plugin);
                plugin.Network.SetLocalSnapshotsDuringBarrier(false);
                clientTransitionActive = false;
                clientSceneReady = false;
                clientReadyOverlayDismissed = false;
                clientStartReceived = false;
                clientSceneLoadObserved = false;
                clientPreviousSceneName = null;
                RestoreTimeScale();
                RestorePreviousScene(plugin, restoreScene, "client", hadPendingScene);
                DeferSnapshotResume(plugin, restoreScene);
                plugin.SetLevelTransitionStatus("Host cancelled the level change; restored the previous level.");
                plugin.LogLevelTransition("Host cancelled transition " + transition.TransitionId + "; restored the previous level.");
                return;
            }

            if (transition.Stage == LevelTransitionStage.Progress)
            {
                if (!clientTransitionActive || transition.TransitionId != activeTransitionId ||
                    !string.Equals(transition.SceneName, activeSceneName, StringComparison.Ordinal))
                    return;
                // Progress only refreshes the overlay counts and the difficulty; it never changes
                // barrier state.
                clientReadyPlayerCount = transition.ReadyPlayerCount;
                clientTotalPlayerCount = transition.TotalPlayerCount;
                clientReadyPlayerIds = transition.ReadyPlayerIds;
                SessionDifficultyOverride.Apply(transition.Difficulty);
                return;
            }

            if (transition.Stage != LevelTransitionStage.Start)
                return;

            // Ignore a START that does not match the transition this client is waiting for.
            if (!clientTransitionActive ||
                !LevelSceneReadinessPolicy.MatchesTransition(activeTransitionId, activeSceneName,
                    transition.TransitionId, transition.SceneName))
            {
                plugin.LogLevelTransition("Ignored START for transition " + transition.TransitionId +
                    " (" + transition.SceneName + "); client is waiting for " + activeTransitionId +
                    " (" + (activeSceneName ?? "none") + ").");
                return;
            }

            // Start also sets clientSceneReady, so a client that never clicked READY is still
            // released by it.
            activeForceReload = transition.ForceReload;
            clientStartReceived = true;
            SessionDifficultyOverride.Apply(transition.Difficulty);
            clientReadyPlayerCount = transition.ReadyPlayerCount;
            clientTotalPlayerCount = transition.TotalPlayerCount;
            clientReadyPlayerIds = transition.ReadyPlayerIds;
            clientSceneReady = true;
            // If the target has not finished loading, Update completes the transition once it has,
            // because clientStartReceived and clientSceneReady are both set now.
            if (IsTargetSceneFullyLoaded(activeSceneName))
                CompleteClientTransition(plugin);
            else
                plugin.LogLevelTransition("Host authorized transition " + transition.TransitionId + "; waiting for local scene load.");
        }

        /// <summary>
        /// Opens or refreshes the client side of a host transition from a Prepare. A repeated
        /// Prepare for the same id and scene only refreshes the reload flag and resends Ready if
        /// already ready; a new one resets all client state, pauses snapshots and loads the target
        /// unless it is already loaded or another load is pending.
        /// </summary>
        private static void BeginClientTransition(BloodlinkPlugin plugin, LevelTransition transition)
        {
            // Difficulty is applied before any branch so a load started below already uses it.
            SessionDifficultyOverride.Apply(transition.Difficulty);
            if (clientTransitionActive && transition.TransitionId == activeTransitionId &&
                string.Equals(activeSceneName, transition.SceneName, StringComparison.Ordinal))
            {
                activeForceReload = transition.ForceReload;
                // Resends READY without logging a failure, since Update retries it while waiting.
                if (clientSceneReady)
                    SendClientReady(plugin, logFailure: false);
                return;
            }

            activeTransitionId = transition.TransitionId;
            activeSceneName = transition.SceneName;
            activeForceReload = transition.ForceReload;
            clientPreviousSceneName = SceneHelper.CurrentScene ?? SceneManager.GetActiveScene().name;
            clientTransitionActive = true;
            clientSceneReady = false;
            clientReadyOverlayDismissed = false;
            plugin.Network.SetLocalSnapshotsDuringBarrier(false);
            clientStartReceived = false;
            nextClientReadyRetryAt = 0f;
            clientSceneLoadObserved = false;
            snapshotRecoveryScene = null;
            plugin.SetSceneSnapshotSyncReady(false);
            clientReadyPlayerCount = transition.ReadyPlayerCount;
            clientTotalPlayerCount = transition.TotalPlayerCount;
            clientReadyPlayerIds = transition.ReadyPlayerIds;

            // A forced reload always loads, even when the target is already the current scene.
            if (!transition.ForceReload && IsTargetSceneFullyLoaded(transition.SceneName))
            {
                clientSceneLoadObserved = true;
                plugin.LogLevelTransition("The requested scene is already active. Waiting for the client to press READY.");
                return;
            }

            // A prepared scene name may arrive while an unrelated load is still active.
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                plugin.LogLevelTransition("Waiting for the existing scene load to finish before preparing transition " + transition.TransitionId + ".");
                return;
            }

            // The permission lets Prefix pass this call through; finally clears it even if the
            // loader throws.
            allowSceneLoad = true;
            try
            {
                SceneHelper.LoadSceneAsync(transition.SceneName, noBlocker: false);
            }
            finally
            {
                allowSceneLoad = false;
            }
            plugin.LogLevelTransition("Loading prepared level " + transition.TransitionId + ": " + transition.SceneName);
        }

        /// <summary>
        /// Scene-loaded hook. It ends a recovery reload when that scene arrives and records that
        /// the transition target has activated; activation only updates status text, readiness
        /// still needs a manual READY.
        /// </summary>
        internal static void OnSceneLoaded(string sceneName)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (recoveryTransitionActive && string.Equals(sceneName, recoverySceneName, StringComparison.Ordinal))
            {
                recoveryTransitionActive = false;
                recoverySceneName = null;
                if (plugin != null)
                    plugin.SetLevelTransitionStatus("Returned to the previous level.");
            }
            // Names are compared ordinally, so only the exact transition target counts.
            if (plugin == null || !plugin.IsConnected || !string.Equals(sceneName, activeSceneName, StringComparison.Ordinal))
                return;

            if (plugin.IsHost && hostTransitionActive && !hostSceneLoadObserved)
            {
                hostSceneLoadObserved = true;
                plugin.LogLevelTransition("Host scene activated. Host readiness requires a manual READY confirmation.");
            }
            else if (!plugin.IsHost && clientTransitionActive && !clientSceneLoadObserved)
            {
                clientSceneLoadObserved = true;
                plugin.LogLevelTransition("Client scene activated. Client readiness requires a manual READY confirmation.");
            }
        }

        /// <summary>
        /// Hands the game's current and pending scene names and Unity's active-scene validity and
        /// load state to the readiness policy, which makes the decision.
        /// </summary>
        private static bool IsTargetSceneFullyLoaded(string sceneName)
        {
            var activeScene = SceneManager.GetActiveScene();
            return LevelSceneReadinessPolicy.IsFullyLoaded(
                sceneName, SceneHelper.CurrentScene, SceneHelper.PendingScene,
                activeScene.IsValid(), activeScene.isLoaded);
        }

        /// <summary>
        /// Example: a name such as "Level 1-1" counts as a campaign level, while a name without the
        /// exact, case-sensitive "Level " prefix does not.
        /// </summary>
        private static bool IsCampaignLevel(string sceneName)
        {
            return !string.IsNullOrEmpty(sceneName) && sceneName.StartsWith("Level ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the phase text: a different pending scene means an unrelated load is in the way, a
        /// pending target means loading, an unloaded target means awaiting activation, and a
        /// campaign level without active player movement means waiting for spawn.
        /// </summary>
        private static string GetSceneLoadPhase(string targetScene, bool sceneObserved)
        {
            string pending = SceneHelper.PendingScene;
            if (!string.IsNullOrEmpty(pending))
            {
                if (!string.Equals(pending, targetScene, StringComparison.Ordinal))
                    return "WAITING FOR SCENE LOAD: " + pending;
                return sceneObserved ? "FINISHING LEVEL SETUP" : "LOADING LEVEL";
            }

            if (!IsTargetSceneFullyLoaded(targetScene))
                return "WAITING FOR SCENE ACTIVATION";

            var plugin = BloodlinkPlugin.Instance;
            if (IsCampaignLevel(targetScene) && (plugin == null || !plugin.HasActivePlayerMovement))
                return "WAITING FOR PLAYER SPAWN";
            return "FINALIZING LEVEL SETUP";
        }

        /// <summary>
        /// Adds one diagnostic line: the pending scene if any, else the game and Unity scene names
        /// when they differ from the target or the scene is not loaded, else whether position sync
        /// has resumed.
        /// </summary>
        private static string AppendSceneLoadDiagnostic(string targetScene)
        {
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene))
                return "\nSCENE LOAD: " + SceneHelper.PendingScene;
            string current = SceneHelper.CurrentScene ?? "unset";
            var activeScene = SceneManager.GetActiveScene();
            string active = activeScene.name ?? "unset";
            if (!string.Equals(current, targetScene, StringComparison.Ordinal) || !activeScene.IsValid() || !activeScene.isLoaded)
                return "\nSCENE STATE: game=" + current + " / active=" + active;
            return "\nPOSITION SYNC: " +
                (BloodlinkPlugin.Instance != null && BloodlinkPlugin.Instance.Network.SceneSnapshotSyncReady ? "ACTIVE" : "PAUSED DURING LOAD");
        }

        /// <summary>
        /// READY can be pressed only after the target scene is fully loaded; a host cannot press it
        /// in a join-only barrier, after Start or twice, and a client only once per transition.
        /// </summary>
        internal static bool CanManuallyReady
        {
            get
            {
                var plugin = BloodlinkPlugin.Instance;
                if (plugin == null || !plugin.IsConnected || !IsTargetSceneFullyLoaded(activeSceneName))
                    return false;
                if (plugin.IsHost)
                    return hostTransitionActive && !joinOnlyBarrier && !readiness.IsStarted && !readiness.IsHostReady;
                return clientTransitionActive && !clientSceneReady;
            }
        }

        /// <summary>
        /// The state after READY has been confirmed, using the same role conditions as
        /// CanManuallyReady.
        /// </summary>
        internal static bool IsLocallyReady
        {
            get
            {
                var plugin = BloodlinkPlugin.Instance;
                if (plugin == null) return false;
                return plugin.IsHost
                    ? (hostTransitionActive && !joinOnlyBarrier && !readiness.IsStarted && readiness.IsHostReady)
                    : (clientTransitionActive && clientSceneReady);
            }
        }

        /// <summary>
        /// Empty unless the local player has confirmed READY.
        /// </summary>
        internal static string LocalReadyStatus
        {
            get
            {
                var plugin = BloodlinkPlugin.Instance;
                if (plugin == null || !IsLocallyReady) return string.Empty;
                if (plugin.IsHost)
                    return "READY CONFIRMED - WAITING FOR THE PARTY";
                return clientStartReceived
                    ? "HOST STARTED - FINISHING LEVEL LOAD"
                    : "READY CONFIRMED - WAITING FOR HOST";
            }
        }

        /// <summary>
        /// Handles the READY button. The host marks itself in the barrier, broadcasts progress and
        /// tries to start; a client must succeed in sending Ready before its state changes, and on
        /// success the overlay hides, time resumes and local snapshots run while it waits for
        /// Start.
        /// </summary>
        internal static bool MarkLocalReady()
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected || !CanManuallyReady)
                return false;

            if (plugin.IsHost)
            {
                // The barrier can refuse the mark, for example on a mismatched id or scene,
                // leaving the host unready.
                if (!readiness.MarkHostReady(activeTransitionId, activeSceneName))
                    return false;
                plugin.Network.SetLocalSnapshotsDuringBarrier(true);
                plugin.LogLevelTransition("Host manually confirmed READY for " + activeSceneName + ".");
                BroadcastReadinessProgress(plugin);
                TryStartHostTransition(plugin);
                return true;
            }

            // Set before sending and rolled back if the send fails, so a failed click leaves the
            // button usable.
            clientSceneReady = true;
            if (!SendClientReady(plugin))
            {
                clientSceneReady = false;
                return false;
            }
            clientReadyOverlayDismissed = true;
            // With the overlay now dismissed, the freeze conditions in Update and the
            // TimeController patch no longer hold for this client, so time stays running.
            RestoreTimeScale();
            plugin.Network.SetLocalSnapshotsDuringBarrier(true);
            plugin.LogLevelTransition("Client manually confirmed READY for " + activeSceneName + ".");
            // A Start that arrived before this click completes the transition now instead of on
            // the next Update.
            if (clientStartReceived && IsTargetSceneFullyLoaded(activeSceneName))
                CompleteClientTransition(plugin);
            return true;
        }

        /// <summary>
        /// Cancelling is possible only before Start.
        /// </summary>
        internal static bool CanCancelHostTransition => hostTransitionActive && !readiness.IsStarted;
        internal static bool IsJoinOnlyBarrier => joinOnlyBarrier;

        /// <summary>
        /// Gives the user cancel the same guards as the shared cancel path, plus a null plugin
        /// check.
        /// </summary>
        internal static void CancelHostTransitionByUser()
        {
            var plugin = BloodlinkPlugin.Instance;
            if (!CanCancelHostTransition || plugin == null || !plugin.IsHost)
                return;
            CancelHostTransition(plugin);
        }

        /// <summary>
        /// Clears barrier and overlay state after a disconnect without loading any scene, and turns
        /// snapshot sync back on.
        /// </summary>
        internal static void ReleaseOverlayAfterDisconnect(BloodlinkPlugin plugin)
        {
            hostTransitionActive = false;
            joinOnlyBarrier = false;
            readiness.Reset();
            clientTransitionActive = false;
            clientSceneReady = false;
            clientReadyOverlayDismissed = false;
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
            if (plugin != null) plugin.SetSceneSnapshotSyncReady(true);
        }

        /// <summary>
        /// With no scene to wait for, sync resumes immediately; otherwise Update resumes it once
        /// that scene is fully loaded and no transition is open.
        /// </summary>
        private static void DeferSnapshotResume(BloodlinkPlugin plugin, string sceneName)
        {
            if (plugin == null) return;
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                snapshotRecoveryScene = null;
                plugin.SetSceneSnapshotSyncReady(true);
                return;
            }
            // The recovery load is asynchronous. Snapshots resume once Update sees
            // the restored scene fully loaded.
            snapshotRecoveryScene = sceneName;
        }

        /// <summary>
        /// Host handler for a client's Ready. The sender must be a known remote player and the
        /// message must match the open transition. Before Start it marks the player and either
        /// completes a join-only barrier or tries to start; after Start it sends that player the
        /// checkpoint, enemy snapshot and a personal START.
        /// </summary>
        internal static void ReceiveClientReady(uint senderId, byte[] payload)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || senderId == plugin.Network.LocalPlayerId ||
                !plugin.Network.Players.ContainsKey(senderId))
                return;
            var ready = LevelTransitionCodec.Decode(payload);
            if (ready.Stage != LevelTransitionStage.Ready ||
                !LevelSceneReadinessPolicy.MatchesTransition(
                    activeTransitionId, activeSceneName,
                    ready.TransitionId, ready.SceneName))
                return;
            // This branch also answers Ready retries from a client whose START was lost, since
            // those retries carry the same id and scene.
            if (readiness.IsStarted)
            {
                readiness.MarkPlayerReady(senderId, activeTransitionId, activeSceneName);
                // The barrier has already started. Send the current checkpoint, enemies
                // and START to this late arrival individually.
                plugin.SendCurrentCheckpointToPlayer(senderId, activeSceneName);
                plugin.SendInitialEnemySnapshot(senderId);
                plugin.Network.SendToPlayer(senderId, MessageType.LevelTransition,
                    LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Start,
                        activeSceneName, activeForceReload,
                        ReadyPlayerCount(), TotalPlayerCount(),
                        readiness.GetReadyPlayerIds(), (byte)plugin.SessionDifficulty));
                return;
            }
            // When the barrier does not accept the mark, nothing is broadcast.
            if (!readiness.MarkPlayerReady(senderId, activeTransitionId, activeSceneName))
                return;
            BroadcastReadinessProgress(plugin);
            if (joinOnlyBarrier)
                CompleteJoinOnlyBarrier(plugin);
            else
                TryStartHostTransition(plugin);
        }

        /// <summary>
        /// Brings a newly joined player into the host's flow. With no open transition it opens a
        /// join-only barrier on the current scene with the host already ready; with one open, the
        /// joiner is added to it. Either way the joiner gets a Prepare and everyone gets a progress
        /// update; it returns false when not hosting or when no scene is known.
        /// </summary>
        internal static bool SendPrepareToJoiningPlayer(uint playerId)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected)
                return false;
            if (!hostTransitionActive)
            {
                string sceneName = SceneHelper.CurrentScene;
                if (string.IsNullOrWhiteSpace(sceneName)) return false;
                nextTransitionId++;
                if (nextTransitionId == 0) nextTransitionId = 1;
                activeTransitionId = nextTransitionId;
                activeSceneName = sceneName;
                // The previous scene equals the target, so a cancel of this barrier restores to
                // the same level.
                hostPreviousSceneName = sceneName;
                activeForceReload = false;
                hostTransitionActive = true;
                joinOnlyBarrier = true;
                readiness.Begin(activeTransitionId, sceneName, new[] { playerId }, plugin.Network.LocalPlayerId);
                // The host is already in the level, so only the joining player must confirm.
                readiness.MarkHostReady(activeTransitionId, sceneName);
            }
            // Guards a transition that is flagged active while its id or scene has been cleared.
            if (activeTransitionId == 0 || string.IsNullOrEmpty(activeSceneName)) return false;

            // Also adds the player to an already open normal barrier, so a joiner during a level
            // change must confirm before Start.
            readiness.AddPlayer(playerId);
            plugin.Network.SendToPlayer(
                playerId,
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(
                    activeTransitionId, LevelTransitionStage.Prepare,
                    activeSceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(),
                    readiness.GetReadyPlayerIds(), (byte)plugin.SessionDifficulty));
            BroadcastReadinessProgress(plugin);
            return true;
        }

        /// <summary>
        /// Removes a departed player and re-evaluates the barrier, since the leaver may have been
        /// the last unready player. An empty join-only barrier is dropped, a join barrier whose
        /// remaining players are all ready completes, and otherwise an unstarted host transition
        /// with a ready host tries to start.
        /// </summary>
        internal static void OnPlayerLeft(uint playerId)
        {
            var plugin = BloodlinkPlugin.Instance;
            readiness.RemovePlayer(playerId);
            if (plugin != null && plugin.IsHost && hostTransitionActive && !readiness.IsStarted)
                BroadcastReadinessProgress(plugin);
            if (joinOnlyBarrier && readiness.ParticipantCount == 0)
            {
                hostTransitionActive = false;
                joinOnlyBarrier = false;
                readiness.Reset();
            }
            else if (joinOnlyBarrier && plugin != null && readiness.ReadyCount == readiness.ParticipantCount)
                CompleteJoinOnlyBarrier(plugin);
            else if (plugin != null && plugin.IsHost && hostTransitionActive &&
                     !readiness.IsStarted && readiness.IsHostReady)
                TryStartHostTransition(plugin);
        }

        /// <summary>
        /// Per-frame driver. In order it completes a client whose Start and READY are both in once
        /// the scene has loaded, resends Ready while waiting for Start, resumes deferred snapshots,
        /// unwinds a client transition when the host connection is lost, and keeps time frozen
        /// while a ready player waits in a loaded level.
        /// </summary>
        internal static void Update()
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null) return;

            if (!plugin.IsHost && clientTransitionActive && clientStartReceived && clientSceneReady &&
                IsTargetSceneFullyLoaded(activeSceneName))
            {
                // Returns so the remaining checks run next frame against the cleared state.
                CompleteClientTransition(plugin);
                return;
            }
            if (!plugin.IsHost && clientTransitionActive && clientSceneReady && !clientStartReceived &&
                Time.unscaledTime >= nextClientReadyRetryAt)
            {
                // READY is idempotent. Retrying while waiting recovers from a lost packet.
                SendClientReady(plugin, logFailure: false);
                // Example: a send at unscaled time 10.0 sets the next retry to 11.5; unscaled time
                // keeps retries running while timeScale is 0.
                nextClientReadyRetryAt = Time.unscaledTime + 1.5f;
            }

            // Resume snapshots once a restored or joined scene has finished loading.
            if (!hostTransitionActive && !clientTransitionActive && !string.IsNullOrEmpty(snapshotRecoveryScene) &&
                IsTargetSceneFullyLoaded(snapshotRecoveryScene))
            {
                string resumedScene = snapshotRecoveryScene;
                snapshotRecoveryScene = null;
                plugin.SetSceneSnapshotSyncReady(true);
                plugin.BeginAutomaticWorldResync();
                plugin.LogLevelTransition("Resumed player snapshots after restoring " + resumedScene + ".");
            }
            // Mirrors the Abort handling for a lost connection, and also clears the counts shown
            // in the overlay.
            if (!plugin.IsHost && clientTransitionActive && !plugin.IsConnected)
            {
                uint abandonedTransition = activeTransitionId;
                string restoreScene = clientPreviousSceneName;
                bool hadPendingScene = CancelPendingSceneLoad(plugin);
                plugin.Network.SetLocalSnapshotsDuringBarrier(false);
                clientTransitionActive = false;
                clientSceneReady = false;
                clientReadyOverlayDismissed = false;
                clientStartReceived = false;
                clientSceneLoadObserved = false;
                clientPreviousSceneName = null;
                clientReadyPlayerCount = 0;
                clientTotalPlayerCount = 0;
                clientReadyPlayerIds = Array.Empty<uint>();
                RestoreTimeScale();
                plugin.LogLevelTransition("Released the loading freeze after losing the host during transition " + abandonedTransition + ".");
                RestorePreviousScene(plugin, restoreScene, "client", hadPendingScene);
                DeferSnapshotResume(plugin, restoreScene);
                return;
            }
            // The host freezes only after its own READY in a normal transition; a client only
            // after READY while its overlay is still shown and Start has not arrived.
            if ((plugin.IsHost && hostTransitionActive && !joinOnlyBarrier && readiness.IsHostReady && !readiness.IsStarted) ||
                (!plugin.IsHost && clientTransitionActive && clientSceneReady && !clientReadyOverlayDismissed && !clientStartReceived))
            {
                // Keep the game paused while waiting on the barrier in a loaded level.
                if (IsTargetSceneFullyLoaded(activeSceneName)) FreezeTimeScale();
            }
        }

        /// <summary>
        /// Aborts the host's transition: broadcasts Abort so clients unwind, cancels any pending
        /// load, clears host state and the barrier, restores time and reloads the scene recorded
        /// before the transition. Abort is sent first because it is built from the current id,
        /// scene and barrier contents.
        /// </summary>
        private static void CancelHostTransition(BloodlinkPlugin plugin)
        {
            if (!hostTransitionActive || plugin == null || !plugin.IsHost) return;
            plugin.Network.BroadcastReliable(
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(
                    activeTransitionId, LevelTransitionStage.Abort,
                    activeSceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
            bool cancelledJoinBarrier = joinOnlyBarrier;
            plugin.LogLevelTransition((cancelledJoinBarrier ? "Host cancelled late-join synchronization " : "Host cancelled level ") +
                activeTransitionId + ". " + AppendSceneLoadDiagnostic(activeSceneName).Trim());
            plugin.SetLevelTransitionStatus(cancelledJoinBarrier
                ? "Join synchronization cancelled."
                : "Host cancelled the level change; returning to the previous level.");
            // Read before clearing; a cancelled pending load forces the restore reload.
            string restoreScene = hostPreviousSceneName;
            bool hadPendingScene = CancelPendingSceneLoad(plugin);
            hostTransitionActive = false;
            joinOnlyBarrier = false;
            hostSceneLoadObserved = false;
            readiness.Reset();
            RestoreTimeScale();
            hostPreviousSceneName = null;
            RestorePreviousScene(plugin, restoreScene, "host", hadPendingScene);
            DeferSnapshotResume(plugin, restoreScene);
        }

        /// <summary>
        /// Starts the barrier once CanStart allows it. Ready remote players receive the checkpoint
        /// and enemy snapshot before the Start broadcast, and MarkStarted runs first so any later
        /// Ready takes the late-arrival path in ReceiveClientReady.
        /// </summary>
        private static void TryStartHostTransition(BloodlinkPlugin plugin)
        {
            if (!hostTransitionActive || !readiness.CanStart()) return;
            // Send the checkpoint and enemy state to every ready remote player before START.
            foreach (uint id in plugin.Network.Players.Keys)
            {
                if (id != plugin.Network.LocalPlayerId && readiness.IsPlayerReady(id))
                {
                    plugin.SendCurrentCheckpointToPlayer(id, activeSceneName);
                    plugin.SendInitialEnemySnapshot(id);
                }
            }
            readiness.MarkStarted();
            plugin.Network.BroadcastReliable(
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(
                    activeTransitionId, LevelTransitionStage.Start,
                    activeSceneName, activeForceReload,
                    ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
            // The host's snapshots and time resume here; hostTransitionActive stays set, with
            // IsStarted marking the barrier as finished.
            plugin.SetSceneSnapshotSyncReady(true);
            RestoreTimeScale();
            plugin.SetLevelTransitionStatus("All players are ready in " + activeSceneName + ".");
            plugin.LogLevelTransition("All connected players are ready for level " + activeTransitionId + ".");
        }

        /// <summary>
        /// Releases a join-only barrier once every participant is ready: ready players get the
        /// checkpoint and enemy snapshot, every remote player gets a direct Start, and the host
        /// flags are cleared. The host's time scale and snapshot sync are not touched, since this
        /// barrier never freezes or pauses the host.
        /// </summary>
        private static void CompleteJoinOnlyBarrier(BloodlinkPlugin plugin)
        {
            if (!joinOnlyBarrier || readiness.IsStarted || readiness.ReadyCount != readiness.ParticipantCount) return;
            foreach (var id in plugin.Network.Players.Values)
                if (readiness.IsPlayerReady(id.PlayerId))
                {
                    plugin.SendCurrentCheckpointToPlayer(id.PlayerId, activeSceneName);
                    plugin.SendInitialEnemySnapshot(id.PlayerId);
                }
            readiness.MarkStarted();
            // Start goes to each remote player individually, including players who were already in
            // the level.
            foreach (var id in plugin.Network.Players.Values)
                if (id.PlayerId != plugin.Network.LocalPlayerId)
                    plugin.Network.SendToPlayer(id.PlayerId, MessageType.LevelTransition,
                        LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Start,
                            activeSceneName, activeForceReload,
                            ReadyPlayerCount(), TotalPlayerCount(), readiness.GetReadyPlayerIds(),
                            (byte)plugin.SessionDifficulty));
            hostTransitionActive = false;
            joinOnlyBarrier = false;
            plugin.LogLevelTransition("Late joiners synchronized with the active level.");
        }

        /// <summary>
        /// Sends Ready with the client's current id, scene and reload flag and zero counts; the
        /// host checks only the stage, id and scene. The next retry is scheduled 1.5 seconds out
        /// whether or not the send succeeded.
        /// </summary>
        private static bool SendClientReady(BloodlinkPlugin plugin, bool logFailure = true)
        {
            bool sent = plugin.Network.SendToHost(
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(activeTransitionId, LevelTransitionStage.Ready,
                    activeSceneName, activeForceReload, 0, 0, null, 2));
            nextClientReadyRetryAt = Time.unscaledTime + 1.5f;
            if (sent)
                plugin.LogLevelTransition("Client is ready for level " + activeTransitionId + ".");
            else if (logFailure)
                plugin.LogLevelTransition("Could not send READY for transition " + activeTransitionId + "; will retry while connected.");
            return sent;
        }

        private static byte ReadyPlayerCount() => (byte)readiness.GetReadyPlayerIds().Length;

        /// <summary>
        /// ParticipantCount plus one, capped at 4; example: 2 gives 3 and 6 gives 4.
        /// </summary>
        private static byte TotalPlayerCount() =>
            (byte)Math.Min(4, readiness.ParticipantCount + 1);

        /// <summary>
        /// Progress is sent only while an unstarted host barrier with a valid id and scene is open.
        /// </summary>
        private static void BroadcastReadinessProgress(BloodlinkPlugin plugin)
        {
            if (plugin == null || !plugin.IsHost || !hostTransitionActive || readiness.IsStarted ||
                activeTransitionId == 0 || string.IsNullOrEmpty(activeSceneName))
                return;

            byte total = TotalPlayerCount();
            if (total == 0) return;
            plugin.Network.BroadcastReliable(
                MessageType.LevelTransition,
                LevelTransitionCodec.Encode(
                    activeTransitionId, LevelTransitionStage.Progress,
                    activeSceneName, activeForceReload,
                    ReadyPlayerCount(), total, readiness.GetReadyPlayerIds(),
                    (byte)plugin.SessionDifficulty));
        }

        /// <summary>
        /// Joins ready ids into a comma-separated list of player names, falling back to "Player "
        /// plus the id; example: ids 3 and 7 where only 3 has a name give that name followed by
        /// "Player 7".
        /// </summary>
        private static string FormatReadyPlayerNames(uint[] readyPlayerIds)
        {
            if (readyPlayerIds == null || readyPlayerIds.Length == 0) return "none yet";
            var plugin = BloodlinkPlugin.Instance;
            string names = string.Empty;
            for (int i = 0; i < readyPlayerIds.Length; i++)
            {
                string name = plugin != null && plugin.Network.Players.TryGetValue(readyPlayerIds[i], out var player) &&
                              !string.IsNullOrWhiteSpace(player.PlayerName)
                    ? player.PlayerName
                    : "Player " + readyPlayerIds[i];
                if (names.Length > 0) names += ", ";
                names += name;
            }
            return names;
        }

        /// <summary>
        /// Finishes the client side after Start: clears the transition flags, restores time,
        /// resumes snapshots and starts a world resync, then applies the host's enemy snapshot.
        /// clientSceneReady and clientStartReceived keep their values, but the cleared
        /// clientTransitionActive disables every check that reads them.
        /// </summary>
        private static void CompleteClientTransition(BloodlinkPlugin plugin)
        {
            clientTransitionActive = false;
            clientReadyOverlayDismissed = false;
            clientSceneLoadObserved = false;
            nextClientReadyRetryAt = 0f;
            RestoreTimeScale();
            clientPreviousSceneName = null;
            plugin.SetSceneSnapshotSyncReady(true);
            plugin.BeginAutomaticWorldResync();
            plugin.SetLevelTransitionStatus("Connected to " + activeSceneName + ".");
            plugin.LogLevelTransition("Started level " + activeTransitionId + " after host readiness barrier.");
            try
            {
                // A failure here is logged without undoing the transition, which is already
                // released.
                plugin.ApplyInitialEnemySnapshot();
            }
            catch (Exception ex)
            {
                plugin.LogLevelTransition("Initial enemy snapshot failed after releasing READY: " + ex);
            }
        }

        /// <summary>
        /// Reloads a scene after a cancelled or lost transition, flagging a recovery so the overlay
        /// stays up until OnSceneLoaded sees that scene. It is skipped for a blank name, or when
        /// the scene is already fully loaded unless forceReload says a pending load was just
        /// cancelled.
        /// </summary>
        private static void RestorePreviousScene(BloodlinkPlugin plugin, string sceneName, string role, bool forceReload = false)
        {
            if (string.IsNullOrWhiteSpace(sceneName) || (!forceReload && IsTargetSceneFullyLoaded(sceneName))) return;
            allowSceneLoad = true;
            try
            {
                // Records the scene as the role's previous scene again, so a later reset during
                // recovery restores to it.
                if (role == "host") hostPreviousSceneName = sceneName;
                else clientPreviousSceneName = sceneName;
                recoveryTransitionActive = true;
                recoverySceneName = sceneName;
                if (plugin != null)
                    plugin.SetLevelTransitionStatus("Returning to the previous level: " + sceneName + ".");
                // Stored directly because the Postfix keeps a coroutine only while a transition is
                // open.
                transitionLoadCoroutine = SceneHelper.LoadSceneAsync(sceneName, noBlocker: false);
                if (plugin != null)
                    plugin.LogLevelTransition("Restoring " + role + " to the previous level: " + sceneName + ".");
            }
            catch (Exception ex)
            {
                if (plugin != null)
                    plugin.LogLevelTransition("Could not restore " + role + " to the previous level: " + ex.Message);
            }
            finally
            {
                allowSceneLoad = false;
            }
        }

        /// <summary>
        /// Time scale to restore; a saved value of 0 is replaced by 1 so a restore never leaves the
        /// game paused.
        /// </summary>
        private static float savedTimeScale = 1f;
        /// <summary>
        /// Only the first call saves the current scale, so Update can call this every frame without
        /// overwriting it with 0.
        /// </summary>
        private static void FreezeTimeScale()
        {
            if (!timeScaleSaved)
            {
                savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                timeScaleSaved = true;
            }
            Time.timeScale = 0f;
        }

        private static void RestoreTimeScale()
        {
            if (!timeScaleSaved) return;
            Time.timeScale = savedTimeScale;
            timeScaleSaved = false;
        }

        // TimeController may reset the time scale when it initializes; re-impose
        // the barrier freeze afterwards while a player is still waiting.
        [HarmonyPatch(typeof(TimeController), "InitializeValues")]
        private static class TimeControllerBarrierPatch
        {
            static void Postfix()
            {
                // Acts only while a freeze is saved, and then only under the same barrier
                // condition Update freezes under.
                if (!timeScaleSaved) return;

                bool holdBarrier =
                    (hostTransitionActive && !joinOnlyBarrier && readiness.IsHostReady && !readiness.IsStarted) ||
                    (clientTransitionActive && clientSceneReady && !clientReadyOverlayDismissed && !clientStartReceived);
                if (holdBarrier)
                    Time.timeScale = 0f;
            }
        }

        /// <summary>
        /// Client handler for the host's current scene and difficulty on join. A transition already
        /// open for that scene is treated as started; a scene already loaded resumes sync at once;
        /// otherwise the scene is loaded and Update resumes snapshots when it finishes. A load
        /// already pending makes it wait without loading.
        /// </summary>
        internal static void ReceiveJoinSessionState(string sceneName, byte difficulty)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || plugin.IsHost || !plugin.IsConnected || string.IsNullOrWhiteSpace(sceneName))
                return;
            SessionDifficultyOverride.Apply(difficulty);  // apply before every scene load below
            if (clientTransitionActive && string.Equals(sceneName, activeSceneName, StringComparison.Ordinal))
            {
                // The join-only barrier may have raced with this message. Let it release us.
                clientStartReceived = true;
                // Completes only if READY was already given and the scene is loaded; otherwise
                // Update completes it once both hold.
                if (clientSceneReady && IsTargetSceneFullyLoaded(sceneName)) CompleteClientTransition(plugin);
                return;
            }

            // If the host's scene is already active, resume syncing immediately;
            // only a different scene needs a load.
            if (IsTargetSceneFullyLoaded(sceneName))
            {
                if (!plugin.Network.SceneSnapshotSyncReady) plugin.SetSceneSnapshotSyncReady(true);
                plugin.BeginAutomaticWorldResync();
                return;
            }
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                plugin.LogLevelTransition("Waiting for the current scene load before joining the host's active scene " +
                    sceneName + ".");
                return;
            }
            // Set before loading so Update turns sync back on once this scene is fully loaded.
            snapshotRecoveryScene = sceneName;
            plugin.SetSceneSnapshotSyncReady(false);
            allowSceneLoad = true;
            try { SceneHelper.LoadSceneAsync(sceneName, noBlocker: false); }
            finally { allowSceneLoad = false; }
            plugin.LogLevelTransition("Joined the host's active scene: " + sceneName);
        }

        /// <summary>
        /// Barrier state for the host side, read throughout the class and reset by the session
        /// reset, disconnect and cancel paths.
        /// </summary>
        private static readonly LevelReadinessBarrier readiness = new LevelReadinessBarrier();
        /// <summary>
        /// Ready ids from the host's last message, shown by name in the client overlay.
        /// </summary>
        private static uint[] clientReadyPlayerIds = Array.Empty<uint>();

        /// <summary>
        /// Prefix on the game's restart: a death restart the plugin intercepts is skipped with a
        /// null result, and a connected host's restart sets the flag that the next LoadSceneAsync
        /// prefix turns into a forced reload.
        /// </summary>
        [HarmonyPatch(typeof(SceneHelper), "RestartSceneAsync")]
        private static class RestartScenePatch
        {
            static bool Prefix(ref Coroutine __result)
            {
                var plugin = BloodlinkPlugin.Instance;
                if (plugin != null && plugin.InterceptDeathRestart())
                {
                    __result = null;
                    return false;
                }
                // A connected host restart goes through the readiness barrier as a forced reload.
                if (plugin != null && plugin.IsHost && plugin.IsConnected)
                    forceNextReload = true;
                return true;
            }
        }
    }
}
