/*
 * Runs the party-wide restart flow, the Museum chess arrival handshake and the mod's own
 * preferences, all driven from per-frame updates and incoming network messages. A restart goes
 * through epoch-numbered stages. The host starts it by raising the world epoch and broadcasting
 * Prepare. Each peer then either reloads the scene or resets to a shared checkpoint while the game
 * is frozen. Peers answer Ready, and once every tracked peer is ready the host broadcasts Start so
 * all of them resume together, while any failure broadcasts Abort from the host and ends the
 * session. Chess arrival uses a token-matched request and grant exchange so that only the host
 * picks seats at the board.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using InputSystemUIInputModule = UnityEngine.InputSystem.UI.InputSystemUIInputModule;
using SteamId = Steamworks.SteamId;
using SteamworksClient = Steamworks.SteamClient;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Draws one of two fixed hint labels: the cinema key list while the free camera is active with
    /// controls shown, or the recording notice while a replay is being written outside the panel
    /// and cinema view.
    /// </summary>
    private void DrawCinemaStatus()
    {
        if (cinemaCamera != null && !cinemaHideControls)
        {
            GUI.Label(new Rect(20f, 20f, 1000f, 60f), "BLOODLINK CINEMA // F6/ESC: RETURN // WASD + Q/E // Z/X: ROLL // WHEEL: FOV // SHIFT: FAST // F10: HIDE");
        }
        if (replayWriter != null && !showPanel && cinemaCamera == null)
        {
            GUI.Label(new Rect(20f, 20f, 600f, 28f), "BLOODLINK // RECORDING REPLAY // F8: STOP");
        }
    }
    /// <summary>
    /// A connected client reports the mode received from the host in remoteGameMode; the host and
    /// offline play read the local config value.
    /// </summary>
    internal int SelectedGameMode => network.IsConnected && !network.IsHost ? remoteGameMode : gameModeConfig.Value;
    internal bool IsNormalCoop => SelectedGameMode == CoopDeathPolicy.Normal;
    /// <summary>
    /// Binds the persisted preferences. GameMode is limited to 0..2 and Language to "en" or
    /// "pt-BR". The localization flag is set from the stored value at once, so text is correct
    /// before anything is drawn.
    /// </summary>
    private void InitializeModPreferences()
    {
        gameModeConfig = Config.Bind("Multiplayer", "GameMode", 0,
            new ConfigDescription("0: Normal - checkpoint revives and native party-wipe resets; 1: Museum chess; 2: Chaos - free respawn.", new AcceptableValueRange<int>(0, 2)));
        languageConfig = Config.Bind("Interface", "Language", "en",
            new ConfigDescription("Interface language.", new AcceptableValueList<string>("en", "pt-BR")));
        hudMotionConfig = Config.Bind("Interface", "HudMotion", 1f,
            new ConfigDescription("Sway strength of the extra 3D BLOODLINK panels (session status and teammates). The next-map card follows the native weapon HUD instead. 0 disables the movement, 1 matches the native HUD language.", new AcceptableValueRange<float>(0f, 1f)));
        BloodlinkLocalization.Portuguese = languageConfig.Value == "pt-BR";
    }
    /// <summary>
    /// Persists the choice, switches localization, then redraws the current terminal screen so its
    /// text is rebuilt in the new language.
    /// </summary>
    private void SetModLanguage(string language)
    {
        languageConfig.Value = language;
        BloodlinkLocalization.Portuguese = language == "pt-BR";
        ShowTerminalScreen(terminalScreen);
    }
    /// <summary>
    /// Per-frame driver for chess mode. Each step returns early until its precondition holds, so
    /// the sequence resumes on a later frame: scene and mode check, readiness, board lookup, museum
    /// initialization, player placement, then session start.
    /// </summary>
    private void UpdateChessGameMode()
    {
        // Leaving chess mode, the museum scene or the session clears all placement state, so
        // re-entering always starts a fresh arrival.
        if (!IsConnected || SelectedGameMode != CoopDeathPolicy.Chess || SceneHelper.CurrentScene != "CreditsMuseum2")
        {
            positionedChessBoard = null;
            chessPlayerPositioned = false;
            chessSceneInitialized = false;
            chessArrivalRequests.Clear();
            return;
        }
        if (SceneLoadPatch.IsGameLoading || localPlayer == null)
        {
            return;
        }
        if (localPlayer.dead)
        {
            // A dead player is marked unplaced so a new seat is requested once they are alive
            // again.
            chessPlayerPositioned = false;
            return;
        }
        if (SceneLoadPatch.CanManuallyReady)
        {
            SceneLoadPatch.MarkLocalReady();
        }
        // The board is usable only once its collision bounds have a real size (squared magnitude
        // at least 0.1); an unsized board would give meaningless spawn offsets.
        if (SceneLoadPatch.IsTransitionInProgress || !network.SceneSnapshotSyncReady ||
            !MonoSingleton<ChessManager>.TryGetInstance(out ChessManager board) ||
            board.colBounds.size.sqrMagnitude < 0.1f)
        {
            return;
        }
        // A different board instance, such as after a scene reload, restarts the handshake and
        // bumps the arrival token so grants issued for the old board no longer match.
        if (positionedChessBoard != board)
        {
            positionedChessBoard = board;
            chessPlayerPositioned = false;
            chessSceneInitialized = false;
            chessArrivalRequests.Clear();
            uint arrivalToken = chessArrivalToken + 1u;
            // Token zero is skipped on wrap-around: 0xFFFFFFFF + 1 becomes 0, which is stored as
            // 1.
            chessArrivalToken = arrivalToken == 0u ? 1u : arrivalToken;
        }
        if (!chessSceneInitialized)
        {
            if (!InitializeChessMuseum())
            {
                return;
            }
            chessSceneInitialized = true;
        }
        // Placement attempts are throttled to one per second of unscaled time. The host seats
        // itself directly; a client asks the host and waits for a grant in ReceiveChessArrival.
        if (!chessPlayerPositioned && Time.unscaledTime >= nextChessPositionAttempt)
        {
            nextChessPositionAttempt = Time.unscaledTime + 1f;
            if (IsHost &&
                TryChessSpawn(network.LocalPlayerId, out Vector3 hostSpawn))
            {
                CompleteChessArrival(hostSpawn);
            }
            else if (!IsHost)
            {
                network.SendToHost(MessageType.ChessArrival,
                    ChessArrivalCodec.Request(chessArrivalToken));
            }
        }
        // The host starts the chess session once it is seated and at least two players are
        // present; the session's Active flag stops repeated requests.
        if (IsHost && chessPlayerPositioned && network.Players.Count >= 2 &&
            !MuseumChessSession.Active)
        {
            MuseumChessSession.RequestStart();
        }
    }
    /// <summary>
    /// Brings the museum into a playable state through the game's own activation path. It returns
    /// false, to be retried next frame, while the readiness UI is shown or the player cannot be
    /// activated yet.
    /// </summary>
    private bool InitializeChessMuseum()
    {
        if (localPlayer == null || localPlayer.cc == null ||
            SceneLoadPatch.ShowReadinessUi)
        {
            return false;
        }
        SetLoadingOverlayInputState(false);
        UpdateNativeReadiness();
        if (!localPlayer.activated || !localPlayer.cc.activated)
        {
            // Activators in other scenes, or ones already fired, are skipped. The loop stops as
            // soon as both the player and its camera report activated, so no further activators
            // run.
            foreach (PlayerActivator activator in
                     FindObjectsOfType<PlayerActivator>(true))
            {
                if (activator.gameObject.scene == localPlayer.gameObject.scene &&
                    !activator.activated)
                {
                    activator.Activate();
                    if (localPlayer.activated && localPlayer.cc.activated)
                    {
                        break;
                    }
                }
            }
        }
        if (!localPlayer.activated || !localPlayer.cc.activated ||
            !MonoSingleton<OnLevelStart>.TryGetInstance(out OnLevelStart start))
        {
            return false;
        }
        start.StartLevel(false, false);
        Logger.LogInfo("Chess Museum entry initialized through native player activation and level-start events.");
        return true;
    }
    /// <summary>
    /// Finds a standing spot beside the board. The local player's side lies below min.z and every
    /// other id above max.z, and ids above 2 are shifted 2 units on x. Margins of 3, then 4.5, then
    /// 6 are tried in order. Example: a remote id 2 with max.z 10 first probes z 13, then 14.5,
    /// then 16.
    /// </summary>
    private bool TryChessSpawn(uint playerId, out Vector3 standing)
    {
        standing = Vector3.zero;
        if (positionedChessBoard == null)
        {
            return false;
        }
        Bounds board = positionedChessBoard.colBounds;
        float side = playerId == network.LocalPlayerId ? -1f : 1f;
        foreach (float margin in new[] { 3f, 4.5f, 6f })
        {
            Vector3 origin = new(board.center.x + (playerId > 2u ? 2f : 0f),
                board.min.y + 2f, side < 0f ? board.min.z - margin : board.max.z + margin);
            if (TryFindStandingPosition(origin, out standing))
            {
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Turns the player toward the board centre on the horizontal plane. When the board is almost
    /// directly overhead or underneath (projected length squared 0.01 or less) it keeps identity
    /// rotation, because LookRotation needs a non-zero direction.
    /// </summary>
    private void CompleteChessArrival(Vector3 standing)
    {
        if (positionedChessBoard == null)
        {
            return;
        }
        Vector3 toBoard = Vector3.ProjectOnPlane(
            positionedChessBoard.colBounds.center - standing, Vector3.up);
        RecoverLocalPlayer(standing,
            toBoard.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toBoard) : Quaternion.identity,
            "chess table spawn");
        chessPlayerPositioned = true;
        MuseumChessSession.RequestStart();
    }
    /// <summary>
    /// Handles both sides of the arrival exchange. The host treats the payload as a request and
    /// answers with a grant; a client treats it as a grant. Either side ignores it until its own
    /// chess scene is fully initialized and snapshot sync is ready.
    /// </summary>
    private void ReceiveChessArrival(uint senderId, byte[] payload)
    {
        if (SelectedGameMode != CoopDeathPolicy.Chess || SceneHelper.CurrentScene != "CreditsMuseum2" ||
            positionedChessBoard == null || !chessSceneInitialized ||
            SceneLoadPatch.IsGameLoading || !network.SceneSnapshotSyncReady)
        {
            return;
        }
        if (IsHost)
        {
            if (senderId == network.LocalPlayerId ||
                !network.Players.ContainsKey(senderId))
            {
                return;
            }
            uint token = ChessArrivalCodec.ReadRequest(payload);
            // Requests from one sender closer than 0.5 seconds apart are dropped, which caps grant
            // traffic from the client's one-per-second retries.
            if (chessArrivalRequests.TryGetValue(senderId, out float lastRequest) &&
                Time.unscaledTime - lastRequest < 0.5f)
            {
                return;
            }
            chessArrivalRequests[senderId] = Time.unscaledTime;
            if (!TryChessSpawn(senderId, out Vector3 spawn))
            {
                return;
            }
            // The sender is allowed to be repositioned before the grant goes out, and the grant
            // echoes the requester's token so the client can match it against its current attempt.
            network.AllowPlayerReposition(senderId);
            network.SendToPlayer(senderId, MessageType.ChessArrival,
                ChessArrivalCodec.Grant(token, spawn));
            return;
        }
        // Clients accept grants only from player id 1, only while unplaced, and only when the
        // echoed token equals the current one. The shared spawn is then re-resolved locally into a
        // standing position.
        if (senderId != 1u || chessPlayerPositioned ||
            ChessArrivalCodec.ReadGrant(payload, out Vector3 sharedSpawn) !=
                chessArrivalToken || !TryFindStandingPosition(sharedSpawn, out Vector3 standing))
        {
            return;
        }
        CompleteChessArrival(standing);
    }
    /// <summary>
    /// True only while a restart is inside the native reset calls in StartLocalPartyRestart and
    /// PrepareNativePartyCheckpoint.
    /// </summary>
    internal bool ApplyingNativePartyReset => partyNativeReset;
    /// <summary>
    /// Host-only entry point for a restart. Automatic wipes require normal co-op mode, while manual
    /// requests skip that check. With fromStart, or when no checkpoint is current, the checkpoint
    /// path is empty, which StartLocalPartyRestart treats as a full scene reload.
    /// </summary>
    private void BeginNormalPartyRestart(bool manual = false, bool fromStart = false)
    {
        if (!network.IsHost || (!manual && !IsNormalCoop) || partyRestartInProgress ||
            partyReloadFromStart || SceneLoadPatch.IsTransitionInProgress)
        {
            return;
        }
        CheckPoint checkpoint = fromStart
            ? null
            : CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
        // The epoch is sent as a ushort, so once it reaches 65535 no further restart generation
        // can be numbered and the session must be rebuilt.
        if (network.WorldEpoch == ushort.MaxValue)
        {
            FailPartyRestart("Restart generation exhausted; reconnect the party.");
            return;
        }
        uint epoch = network.WorldEpoch + 1u;
        string checkpointPath = checkpoint != null
            ? CheckpointCoordinator.GetStablePath(checkpoint)
            : "";
        // A checkpoint that exists but has no stable path cannot be found by peers. The restart is
        // refused rather than falling back to a scene reload.
        if (checkpoint != null && string.IsNullOrEmpty(checkpointPath))
        {
            FailPartyRestart("Cannot identify the party checkpoint; no unsafe respawn was performed.");
            return;
        }
        // The Prepare data is round-tripped through the codec so the host restarts from exactly
        // the decoded values the clients will receive.
        PartyRestartData data = PartyRestartCodec.Decode(PartyRestartCodec.Encode(epoch,
            PartyRestartStage.Prepare, SceneHelper.CurrentScene, checkpointPath ?? ""));
        // Snapshot sync is paused and the epoch raised before broadcasting, so the host treats
        // incoming world state as stale from this point.
        network.SetSceneSnapshotSyncReady(false);
        network.SetWorldEpoch((ushort)epoch);
        network.BroadcastReliable(MessageType.PartyRestart, PartyRestartCodec.Encode(epoch,
            PartyRestartStage.Prepare, data.Scene, data.CheckpointPath));
        StartLocalPartyRestart(data);
        AddSystemChat("party-wipe:" + epoch, "Party wiped. Restarting the checkpoint and encounter.",
            "O grupo morreu. Reiniciando o checkpoint e o encontro.", 3f);
    }
    /// <summary>
    /// Shared by host and client and throttled to one request per second. A mission restart maps to
    /// a restart from the start, and a checkpoint restart to the current checkpoint.
    /// </summary>
    internal void RequestMenuRestart(bool mission)
    {
        if (!network.IsConnected || Time.unscaledTime < nextMenuRestart)
        {
            return;
        }
        nextMenuRestart = Time.unscaledTime + 1f;
        if (network.IsHost)
        {
            BeginNormalPartyRestart(true, mission);
        }
        else
        {
            network.SendToHost(MessageType.RestartRequest, new[] { (byte)(mission ? 1 : 0) });
        }
    }
    /// <summary>
    /// Accepts only a single byte of 0 or 1 from a known player whose snapshot is at most 3 seconds
    /// old. The request then goes through RequestMenuRestart, so the host's own one-second throttle
    /// also applies.
    /// </summary>
    private void ReceiveMenuRestart(uint sender, byte[] payload)
    {
        if (!network.IsHost || payload == null || payload.Length != 1 ||
            payload[0] > 1 || !network.Players.ContainsKey(sender) ||
            !network.HasFreshPlayerSnapshot(sender, 3f))
        {
            return;
        }
        RequestMenuRestart(payload[0] == 1);
    }
    private void ReceivePartyRestart(uint sender, byte[] payload)
    {
        if (!network.IsConnected)
        {
            return;
        }
        PartyRestartData data = PartyRestartCodec.Decode(payload);
        // Epochs above 65535 cannot be stored in the ushort world epoch, and messages for another
        // scene are ignored.
        if (data.Epoch > ushort.MaxValue || data.Scene != SceneHelper.CurrentScene)
        {
            return;
        }
        if (network.IsHost)
        {
            // On the host, only a Ready that matches the running restart's epoch and checkpoint
            // path counts toward the barrier.
            if (!partyRestartInProgress || partyRestart == null || data.Epoch != partyRestart.Epoch ||
                data.Stage != PartyRestartStage.Ready ||
                data.CheckpointPath != partyRestart.CheckpointPath)
            {
                return;
            }
            partyRestartBarrier.MarkReady(sender, data.Epoch);
            return;
        }
        if (sender != 1u)
        {
            return;
        }
        if (data.Stage == PartyRestartStage.Prepare)
        {
            // Stale Prepares, at or below the last completed epoch or behind the current world
            // epoch, are ignored. A duplicate of the running restart re-sends Ready once the reset
            // is prepared, which covers a lost Ready.
            if (data.Epoch <= completedPartyRestart || data.Epoch < network.WorldEpoch)
            {
                return;
            }
            if (partyRestartInProgress)
            {
                if (partyRestart.Epoch == data.Epoch && partyResetPrepared)
                {
                    SendPartyRestartReady();
                }
                return;
            }
            // An epoch equal to the current world epoch has already been applied, and a scene
            // reload in progress cannot be interrupted.
            if (partyReloadFromStart || data.Epoch == network.WorldEpoch)
            {
                return;
            }
            network.SetSceneSnapshotSyncReady(false);
            network.SetWorldEpoch((ushort)data.Epoch);
            StartLocalPartyRestart(data);
        }
        else if (partyRestartInProgress && partyRestart != null &&
                 data.Epoch == partyRestart.Epoch &&
                 data.CheckpointPath == partyRestart.CheckpointPath)
        {
            if (data.Stage == PartyRestartStage.Start && partyResetPrepared)
            {
                FinishPartyRestart();
            }
            else if (data.Stage == PartyRestartStage.Abort)
            {
                FailPartyRestart("Host aborted checkpoint reset.");
            }
        }
    }
    /// <summary>
    /// Closes the panel, chat and pause menu so no UI holds input during the reset.
    /// </summary>
    private void StartLocalPartyRestart(PartyRestartData data)
    {
        partyRestart = data;
        SetPanelVisible(false);
        if (chatTyping)
        {
            CloseChatInput();
        }
        if (MonoSingleton<OptionsManager>.TryGetInstance(out OptionsManager pausedOptions) &&
            pausedOptions != null && pausedOptions.paused)
        {
            pausedOptions.UnPause();
        }
        partyRestartAt = Time.unscaledTime;
        // An empty checkpoint path means a full scene reload. Only the host triggers it, with the
        // native-reset flag held just for that call. Clients record the old scene handle and wait
        // for the reload, and TickPartyRestart detects completion by a changed handle.
        if (string.IsNullOrEmpty(data.CheckpointPath))
        {
            partyReloadFromStart = true;
            partyReloadOldHandle = SceneManager.GetActiveScene().handle;
            spectator.PrepareForRespawn();
            if (network.IsHost)
            {
                partyNativeReset = true;
                try { SceneHelper.RestartSceneAsync(); }
                finally { partyNativeReset = false; }
            }
            return;
        }
        partyRestartInProgress = true;
        partyResetPrepared = false;
        // A time scale of 0 is saved as 1, so restoring after a restart that began while frozen
        // does not leave the game paused.
        partyPreviousTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
        Time.timeScale = 0f;
        if (network.IsHost)
        {
            partyRestartBarrier.Begin(data.Epoch, network.Players.Keys, network.LocalPlayerId);
        }
        partyRestartCoroutine = StartCoroutine(PrepareNativePartyCheckpoint());
    }
    /// <summary>
    /// Two-phase checkpoint reset. The try blocks are split because C# does not allow yield return
    /// inside a try with a catch clause. The first phase runs after one frame and the second after
    /// two more. Any exception aborts through FailPartyRestart.
    /// </summary>
    private IEnumerator PrepareNativePartyCheckpoint()
    {
        yield return null;
        try
        {
            CheckPoint checkpoint = CheckpointCoordinator.FindByStablePath(partyRestart.CheckpointPath);
            if (checkpoint == null || localPlayer == null)
            {
                throw new InvalidOperationException("The shared checkpoint is missing on this peer.");
            }
            // Pending checkpoint state, spectator mode and replicated enemies are cleared before
            // the stats manager restarts, so the native reset rebuilds from the shared checkpoint
            // alone.
            CheckpointCoordinator.ResetPendingForPartyRestart();
            spectator.PrepareForRespawn();
            MonoSingleton<StatsManager>.Instance.currentCheckPoint = checkpoint;
            EnemyReplicaFactory.ClearRuntimeReplicasForCheckpoint();
            partyNativeReset = true;
            try
            {
                MonoSingleton<StatsManager>.Instance.Restart();
                // When a checkpoint has no rooms to reload, the player is respawned explicitly by
                // CompleteNativeEmptyCheckpoint, and then the result is validated either way.
                if (checkpoint.newRooms.Count == 0)
                {
                    CompleteNativeEmptyCheckpoint(checkpoint);
                }
                ValidateNativeCheckpointRespawn(checkpoint);
            }
            finally
            {
                partyNativeReset = false;
            }
            // After the native reset the game is re-frozen and the player made kinematic and
            // inactive, so nobody moves until the host's Start arrives.
            Time.timeScale = 0f;
            localPlayer.activated = false;
            localPlayer.cc.activated = false;
            localPlayer.rb.isKinematic = true;
        }
        catch (Exception ex)
        {
            FailPartyRestart(ex.Message);
            yield break;
        }
        yield return null;
        yield return null;
        try
        {
            // Sync state is reset only after the extra frames, once the native reset has settled.
            // The peer then reports Ready: the host marks itself in the barrier and clients send
            // to the host, retrying every second from TickPartyRestart.
            ResetWorldAfterNativeCheckpoint();
            partyResetPrepared = true;
            partyRestartReadyRetry = Time.unscaledTime + 1f;
            if (network.IsHost)
            {
                partyRestartBarrier.MarkReady(network.LocalPlayerId, partyRestart.Epoch);
            }
            else
            {
                SendPartyRestartReady();
            }
        }
        catch (Exception ex)
        {
            FailPartyRestart(ex.Message);
        }
        partyRestartCoroutine = null;
    }
    /// <summary>
    /// Repeats the native respawn steps for a checkpoint with no new rooms. The spawn lies 1.25
    /// units along the checkpoint's up axis, which is the same point
    /// ValidateNativeCheckpointRespawn checks.
    /// </summary>
    private void CompleteNativeEmptyCheckpoint(CheckPoint checkpoint)
    {
        if (checkpoint.toActivate != null)
        {
            checkpoint.toActivate.SetActive(true);
        }
        checkpoint.onRestart?.Invoke();
        if (checkpoint == null || localPlayer == null || localPlayer.rb == null ||
            localPlayer.cc == null || localPlayer.gc == null)
        {
            throw new InvalidOperationException("The checkpoint restart callback removed required player or checkpoint state.");
        }
        NewMovement player = localPlayer;
        Rigidbody rb = player.rb;
        CameraController cc = player.cc;
        Vector3 position = checkpoint.transform.position + checkpoint.transform.up * 1.25f;
        player.transform.position = position;
        rb.velocity = Vector3.zero;
        rb.SetCustomGravityMode(false);
        cc.gravityRotation = Quaternion.identity;
        cc.gravityVec = Physics.gravity.normalized;
        cc.rotationOffset = Quaternion.identity;
        cc.transitionRotationZ = cc.transitionRotationZSmooth = 0f;
        cc.tiltRotationZ = cc.tiltRotationZSmooth = 0f;
        // On a parent tagged Moving the parent's yaw is subtracted, since the camera yaw is
        // applied relative to it. Example: checkpoint yaw 90, extra rotation 0 and parent yaw 30
        // give 60.01.
        float yaw = checkpoint.transform.eulerAngles.y + 0.01f + checkpoint.additionalSpawnRotation;
        if (player.transform.parent != null && player.transform.parent.gameObject.CompareTag("Moving"))
        {
            yaw -= player.transform.parent.rotation.eulerAngles.y;
        }
        cc.ResetCamera(yaw, 0f);
        cc.ApplyRotations(false);
        rb.SetCustomGravity(checkpoint.gravity);
        rb.SetCustomGravityMode(true);
        player.gc.heavyFall = false;
        cc.Transform(Matrix4x4.identity, checkpoint.gravity, null);
        cc.activated = true;
        rb.position = position;
        player.enabled = true;
        player.Respawn();
        player.GetHealth(0, true, false, true);
        cc.StopShake();
        player.ActivatePlayer();
    }
    /// <summary>
    /// Fails the restart if the player is still dead or is more than 8 units (squared distance 64)
    /// from the checkpoint spawn point. NaN or infinite distances also fail.
    /// </summary>
    private void ValidateNativeCheckpointRespawn(CheckPoint checkpoint)
    {
        if (localPlayer == null || checkpoint == null || localPlayer.dead)
        {
            throw new InvalidOperationException("Native checkpoint reset did not revive the local player.");
        }
        Vector3 player = localPlayer.transform.position;
        Vector3 expected = checkpoint.transform.position + checkpoint.transform.up * 1.25f;
        float distanceSquared = (player - expected).sqrMagnitude;
        if (float.IsNaN(distanceSquared) || float.IsInfinity(distanceSquared) || distanceSquared > 64f)
        {
            throw new InvalidOperationException("Native checkpoint reset left the player outside the checkpoint spawn area.");
        }
    }
    /// <summary>
    /// Every replication subsystem is reset first. Scene identities, object state and weapon
    /// pickups are then rebuilt from the reset scene, so the rebuild sees only post-reset objects.
    /// </summary>
    private void ResetWorldAfterNativeCheckpoint()
    {
        enemySync.ResetForLevel();
        enemyProjectileSync.Reset();
        enemyExplosionSync.Reset();
        EnemyMeleeSync.Reset();
        doorStateSync.ResetForScene();
        worldObjectSync.Reset();
        sceneObjectStateSync.Reset();
        ItemSync.Reset();
        NativeMechanisms.Reset();
        WorldInputSync.Reset();
        RoomStreaming.Reset();
        TramSync.Reset();
        PhysicalShockwaveSync.Reset();
        SharedPuzzleSync.Reset();
        BloodFillerSync.Reset();
        CoinMechanismSync.Reset();
        PrimeAttackEffectSync.Reset();
        WorldMechanismSync.Reset();
        SharedHookEvents.Reset();
        FraudAttackSync.Reset();
        LevelProgressionCoordinator.Reset();
        WaveIntegrityVerifier.Reset();
        EncounterRecovery.Reset();
        LevelExitCoordinator.Reset();
        NativeTraversalAuthority.Reset();
        SceneChangeAuthority.Reset();
        SecretMissionSync.Reset();
        weaponPickupSync.Reset();
        SceneObjectIdentity.PrimeScene(SceneManager.GetActiveScene());
        sceneObjectStateSync.OnSceneChanged();
        weaponPickupSync.CaptureScene();
        pendingDamage.Clear();
        pendingRemoteAnimations.Clear();
        pendingClientSecretBonus = null;
        collectedSecretBonuses.Clear();
        pendingSecretBonusRelays.Clear();
        pendingClientSecretBonusKey = "";
        pendingClientSecretBonusExpiresAt = pendingClientSecretBonusNextAt = 0f;
        // Request sequence counters and position-correction history are cleared, so earlier
        // requests and positions from before the restart are not compared with new ones.
        PlayerVitalsRequestAuthority.Reset();
        playerVitalsRequestSequences.Clear();
        damageRequestSequences.Clear();
        hasLastSafePlayerPosition = false;
        hasPreviousNetworkPlayerPosition = false;
        pendingLocalPositionCorrection = Vector3.zero;
        automaticWorldResyncStarted = false;
        automaticResyncsRemaining = 0;
        ClearRemotePlayers();
        network.ResetLocalPrediction();
    }
    private void SendPartyRestartReady()
    {
        network.SendToHost(MessageType.PartyRestart, PartyRestartCodec.Encode(partyRestart.Epoch,
            PartyRestartStage.Ready, partyRestart.Scene, partyRestart.CheckpointPath));
    }
    /// <summary>
    /// Per-frame wrapper; any exception during a tick fails the whole restart.
    /// </summary>
    private void UpdatePartyRestart()
    {
        try
        {
            TickPartyRestart();
        }
        catch (Exception ex)
        {
            FailPartyRestart(ex.Message);
        }
    }
    private void TickPartyRestart()
    {
        // Losing the connection cancels any restart locally without broadcasting anything.
        if (!network.IsConnected)
        {
            if (partyRestartInProgress || partyReloadFromStart)
            {
                ResetPartyRestart();
            }
            return;
        }
        if (partyReloadFromStart)
        {
            if (SceneLoadPatch.CanManuallyReady)
            {
                SceneLoadPatch.MarkLocalReady();
            }
            // The reload counts as done once the active scene handle differs from the recorded
            // one, snapshot sync is ready again and no transition is running. After 90 seconds the
            // restart fails.
            if (SceneManager.GetActiveScene().handle != partyReloadOldHandle &&
                network.SceneSnapshotSyncReady && !SceneLoadPatch.IsTransitionInProgress)
            {
                completedPartyRestart = partyRestart.Epoch;
                partyReloadFromStart = false;
                partyRestart = null;
                teamWipeTimer = 0f;
                restartRequested = false;
                RestoreCoopGameplayCursor();
            }
            else if (Time.unscaledTime - partyRestartAt > 90f)
            {
                FailPartyRestart("Party restart scene load timed out.");
            }
            return;
        }
        if (!partyRestartInProgress)
        {
            return;
        }
        // Time is forced to 0 every tick while a checkpoint restart runs, and the whole exchange
        // is limited to 30 seconds.
        Time.timeScale = 0f;
        if (Time.unscaledTime - partyRestartAt > 30f)
        {
            FailPartyRestart("Checkpoint reset did not complete on every peer.");
            return;
        }
        if (network.IsHost)
        {
            // Players who left are pruned so they cannot block the barrier. Start is broadcast
            // before the host finishes locally.
            partyRestartBarrier.Prune(network.Players.Keys.ToArray());
            if (!partyRestartBarrier.AllReady)
            {
                return;
            }
            network.BroadcastReliable(MessageType.PartyRestart, PartyRestartCodec.Encode(partyRestart.Epoch,
                PartyRestartStage.Start, partyRestart.Scene, partyRestart.CheckpointPath));
            FinishPartyRestart();
        }
        else if (partyResetPrepared && Time.unscaledTime >= partyRestartReadyRetry)
        {
            partyRestartReadyRetry = Time.unscaledTime + 1f;
            SendPartyRestartReady();
        }
    }
    /// <summary>
    /// Wraps completion so an exception during resume aborts the session instead of leaving the
    /// game frozen.
    /// </summary>
    private void FinishPartyRestart()
    {
        try
        {
            CompletePartyRestart();
        }
        catch (Exception ex)
        {
            FailPartyRestart(ex.Message);
        }
    }
    /// <summary>
    /// Records the epoch as completed, so late Prepares for it are ignored, then unfreezes time and
    /// reactivates the local player.
    /// </summary>
    private void CompletePartyRestart()
    {
        completedPartyRestart = partyRestart.Epoch;
        partyRestartInProgress = false;
        partyResetPrepared = false;
        Time.timeScale = 1f;
        spectator.PrepareForRespawn();
        if (localPlayer != null)
        {
            localPlayer.rb.isKinematic = false;
            localPlayer.cc.enabled = true;
            localPlayer.ActivatePlayer();
        }
        network.SetSceneSnapshotSyncReady(true);
        pendingLocalVitals = null;
        if (network.IsHost)
        {
            // The host refills every player's health and allows them to be moved. Peers that took
            // part in the barrier get a fresh enemy snapshot; the others get the session state.
            foreach (PlayerSnapshot snapshot in network.Players.Values.ToArray())
            {
                network.AllowPlayerReposition(snapshot.PlayerId);
                network.SetAuthoritativePlayerVitals(snapshot.PlayerId, network.MaximumPlayerHealth, false);
                if (snapshot.PlayerId != network.LocalPlayerId)
                {
                    if (partyRestartBarrier.Contains(snapshot.PlayerId))
                    {
                        SendInitialEnemySnapshot(snapshot.PlayerId);
                    }
                    else
                    {
                        network.SendToPlayer(snapshot.PlayerId, MessageType.JoinSessionState,
                            JoinSessionStateCodec.Encode(SceneHelper.CurrentScene, (byte)SessionDifficulty));
                    }
                }
            }
        }
        else
        {
            // Clients rebuild their world from the host through an automatic resync.
            BeginAutomaticWorldResync();
        }
        partyRestart = null;
        partyRestartBarrier.Reset();
        teamWipeTimer = 0f;
        restartRequested = false;
        SetLoadingOverlayInputState(false);
        RestoreCoopGameplayCursor();
    }
    /// <summary>
    /// The host broadcasts Abort before disconnecting so clients stop waiting. Any failure ends the
    /// session.
    /// </summary>
    private void FailPartyRestart(string reason)
    {
        Logger.LogError("Party checkpoint reset failed: " + reason);
        if (network.IsHost && partyRestart != null)
        {
            network.BroadcastReliable(MessageType.PartyRestart, PartyRestartCodec.Encode(partyRestart.Epoch,
                PartyRestartStage.Abort, partyRestart.Scene, partyRestart.CheckpointPath));
        }
        DisconnectSession();
        status = "Checkpoint restart failed: " + reason;
    }
    /// <summary>
    /// Local cleanup for a disconnect. It stops the prepare coroutine, restores the saved time
    /// scale and returns control to a living player, or shows the death sequence for a dead one.
    /// Resetting completedPartyRestart to 0 lets a new session accept epochs from 1 again.
    /// </summary>
    private void ResetPartyRestart()
    {
        if (partyRestartCoroutine != null)
        {
            StopCoroutine(partyRestartCoroutine);
        }
        partyRestartCoroutine = null;
        if (partyRestartInProgress)
        {
            Time.timeScale = partyPreviousTimeScale;
            if (localPlayer != null && localPlayer.rb != null)
            {
                localPlayer.rb.isKinematic = false;
                if (!localPlayer.dead)
                {
                    localPlayer.cc.enabled = true;
                    localPlayer.ActivatePlayer();
                }
                else if (localPlayer.deathSequence != null)
                {
                    localPlayer.deathSequence.gameObject.SetActive(true);
                }
            }
        }
        partyRestartInProgress = partyNativeReset = partyResetPrepared = partyReloadFromStart =
            checkpointReviveAuthorized = false;
        partyRestart = null;
        completedPartyRestart = 0u;
        pendingCoopInputActivation = false;
        partyRestartBarrier.Reset();
    }
    /// <summary>
    /// Flags co-op input as pending and completes it straight away, then requests the gameplay
    /// input restore.
    /// </summary>
    private void RestoreCoopGameplayCursor()
    {
        pendingCoopInputActivation = true;
        CompleteDeferredCoopInput();
        RequestGameplayInputRestore();
    }
}
