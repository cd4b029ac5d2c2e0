/*
 * Runs the plugin's Unity lifecycle for co-op play. Awake binds and validates configuration,
 * subscribes to network and scene events, and applies Harmony patches. Update runs once per frame
 * in a fixed order: it finds the local player and gun, has the host restore vitals after a level
 * load, builds a movement sample with a blended velocity for the network, then advances each sync
 * subsystem and the panel input handling. The multiplayer panel and the loading overlay each save
 * the cursor and game-input state, and each takes over the other's saved values when it opens
 * second, so closing them in either order restores the state from before either opened. Reconciled
 * position errors are stored by one handler and applied in clamped steps each frame.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine.SceneManagement;
using System;
using System.Linq;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Core {
public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{

    // ---- Unity lifecycle ----

    private void Awake()
    {
        // Keep the multiplayer client alive across scene transitions.
        DontDestroyOnLoad(transform.root.gameObject);
        Logger.LogInfo("Bloodlink startup: Awake entered.");
        // Instance is assigned before any configuration or subsystem work, so later steps of Awake
        // that reach the plugin statically find it already set.
        Instance = this;
        this.primaryColorConfig = Config.Bind("Appearance", "PrimaryColor", "#CC2F3D",
            "Main V1 armor color in #RRGGBB form.");
        this.secondaryColorConfig = Config.Bind("Appearance", "SecondaryColor", "#30343B",
            "Secondary V1 armor color in #RRGGBB form.");
        this.lightColorConfig = Config.Bind("Appearance", "LightColor", "#75D9FF",
            "V1 light/detail color in #RRGGBB form.");
        glowIntensityConfig = Config.Bind("Appearance", "GlowIntensity", 96,
            "V1 emission strength from 0 to 255.");
        this.sessionDifficultyConfig = Config.Bind("Multiplayer", "SessionDifficulty", 2,
            "Difficulty selected by the host for every level in the co-op session (0-4).");
        // Only the runtime value is clamped; the stored entry keeps what the file holds. For
        // example, a stored 7 gives SessionDifficulty 4, and -1 gives 0.
        SessionDifficulty = Mathf.Clamp(this.sessionDifficultyConfig.Value, 0, 4);
        this.cooperativeModeConfig = Config.Bind("Multiplayer", "CooperativeMode", 0,
            "Enemy durability profile: 0 Classic, 1 Balanced, 2 Chaos.");
        // The mode is clamped the same way, so a stored 5 runs as mode 2.
        CooperativeMode = Mathf.Clamp(this.cooperativeModeConfig.Value, 0, 2);
        InitializeModPreferences();
        InitializeEosPreferences();
        friendlyFireConfig = Config.Bind("Multiplayer", "FriendlyFire", false,
            "Allow teammates to damage one another. Controlled by the host.");
        this.terminalMovementSpeedConfig = Config.Bind("Multiplayer", "PlayerSpeedMultiplier", 1f,
            "Host-controlled player movement multiplier, from 0.5 to 1.5.");
        this.teamMarkerKeyConfig = Config.Bind("Multiplayer", "TeamMarkerKey", KeyCode.G,
            "Key used to place a temporary marker for connected teammates.");
        this.menuKeyConfig = Config.Bind("Multiplayer", "MenuKey", KeyCode.F7,
            "Key used to open and close the Bloodlink multiplayer panel.");
        this.relayProjectIdConfig = Config.Bind("Unity Relay", "ProjectId", "YOUR_UGS_PROJECT_ID",
            "Unity Gaming Services Project ID used for Relay rooms.");
        this.primaryColorText = this.primaryColorConfig.Value;
        this.secondaryColorText = this.secondaryColorConfig.Value;
        this.lightColorText = this.lightColorConfig.Value;
        // Each colour is checked once at startup. The chained assignment writes the default into
        // both the config entry and the working text, so an invalid value is also replaced in the
        // saved file.
        if (!ULTRAKILL.Bloodlink.UI.TerminalInputRules.IsRgb(this.primaryColorText))
        {
            this.primaryColorText = this.primaryColorConfig.Value = "#CC2F3D";
        }
        if (!ULTRAKILL.Bloodlink.UI.TerminalInputRules.IsRgb(this.secondaryColorText))
        {
            this.secondaryColorText = this.secondaryColorConfig.Value = "#30343B";
        }
        if (!ULTRAKILL.Bloodlink.UI.TerminalInputRules.IsRgb(this.lightColorText))
        {
            this.lightColorText = this.lightColorConfig.Value = "#75D9FF";
        }
        // This runs only after all three colour strings are validated, so it reads the corrected
        // text.
        UpdateAppearanceConfig();
        Logger.LogInfo($"Bloodlink startup: configuration initialized. Menu key: {this.menuKeyConfig.Value}.");
        // These network events are wired once. The plugin's root object survives scene loads
        // through DontDestroyOnLoad, so the subscriptions stay in place across levels.
        network.StatusChanged += OnNetworkStatus;
        network.PlayerJoined += OnPlayerJoined;
        network.PlayerLeft += OnPlayerLeft;
        network.PlayerLifecycleChanged += OnPlayerLifecycleChanged;
        network.LocalPositionReconciled += OnLocalPositionReconciled;
        network.MessageReceived += OnNetworkMessage;
        // Unity's sceneLoaded does not fire for the scene that is already active when the handler
        // is added, so the current scene is primed by hand here. lastSceneName lets OnSceneLoaded
        // recognise an additive reload of the same scene.
        lastSceneName = SceneManager.GetActiveScene().name;
        SceneObjectIdentity.PrimeScene(SceneManager.GetActiveScene());
        this.sceneObjectStateSync.PrimeScene();
        this.weaponPickupSync.CaptureScene();
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
        Logger.LogInfo("Bloodlink startup: applying Harmony patches.");
        // PatchAll applies every Harmony patch class in this assembly. It runs last, after the
        // configuration and event wiring it may depend on are in place.
        new Harmony(PluginGuid).PatchAll();
        Logger.LogInfo("Bloodlink startup: Harmony patches applied.");
        Logger.LogInfo("ULTRAKILL CO-OP: BLOODLINK 0.121.2 loaded. Multiplayer bootstrap initialized.");
    }

    private void Update()
    {
        // These three terminal/EOS updates run before the local player lookup, so they also tick
        // in menus where no player exists.
        UpdateEos();
        UpdateTerminalProfiles();
        UpdateNativeTerminal();
        if (!loggedUpdate)
        {
            loggedUpdate = true;
            Logger.LogInfo($"Update active. Scene: '{SceneManager.GetActiveScene().name}'.");
        }

        // Unity's null check is also true for destroyed objects. After a scene change, the stale
        // reference therefore reads as null and the scene is searched again. The search repeats
        // only while the reference is missing.
        if (localPlayer == null)
        {
            localPlayer = FindObjectOfType<NewMovement>();
        }
        UpdateTerminalMovementRule();
        if (localGun == null)
        {
            localGun = FindObjectOfType<GunControl>();
        }
        UpdateChessGameMode();
        MuseumChessSession.Update(this);
        EncounterRecovery.ObserveBoss(this);
        UpdateFallRecovery();

        if (localPlayer != null)
        {
            if (network.IsHost)
            {
                // The host republishes the health cap every frame, so changes to the local cap
                // reach the network layer at once.
                network.MaximumPlayerHealth = GetLocalPlayerHealthCap();
            }
            // OnSceneLoaded sets pendingSceneVitalsReset only on a connected host. It is consumed
            // once, after the host's own player exists.
            if (pendingSceneVitalsReset && network.IsHost && network.IsConnected)
            {
                // The host owns vitals and publishes them only after its own player has been restored.
                if (localPlayer.dead)
                {
                    localPlayer.Respawn();
                    if (localPlayer.rb != null) localPlayer.rb.velocity = Vector3.zero;
                }
                foreach (PlayerSnapshot peer in network.Players.Values)
                {
                    if (peer == null) continue;
                    // Bit 4 of MovementFlags is the dead flag, matching the value set on the local
                    // sample below.
                    bool peerDead = (peer.MovementFlags & 4) != 0;
                    // The local entry takes the host's real hp, clamped to 0–200. A dead peer
                    // comes back at full MaximumPlayerHealth. A living peer keeps its reported
                    // health, so a peer alive at 37 stays at 37.
                    ushort initialHealth = peer.PlayerId == network.LocalPlayerId
                        ? (ushort)Mathf.Clamp(localPlayer.hp, 0, 200)
                        : peerDead ? network.MaximumPlayerHealth : peer.Health;
                    network.SetAuthoritativePlayerVitals(peer.PlayerId, initialHealth, false);
                }
                pendingSceneVitalsReset = false;
            }
            UpdateAppearanceConfig();
            network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
            Vector3 localPosition = localPlayer.transform.position;
            Vector3 localVelocity = localPlayer.rb != null ? localPlayer.rb.velocity : Vector3.zero;
            // Unscaled time keeps the velocity estimate correct when the game's time scale is
            // slowed or paused.
            float now = Time.unscaledTime;
            if (hasPreviousNetworkPlayerPosition)
            {
                float elapsed = now - previousNetworkPlayerPositionAt;
                Vector3 displacement = localPosition - previousNetworkPlayerPosition;
                // No ordinary local action exceeds very fast boosted movement. Rejecting such a delta keeps all
                // clients visually stable; the next well-formed sample resumes normally.
                if (elapsed > 0.001f && displacement.sqrMagnitude > 0.0009f && displacement.sqrMagnitude <= 260.0f * 260.0f * elapsed * elapsed)
                {
                    Vector3 displacementVelocity = displacement / elapsed;
                    Vector3 measuredPlanar = Vector3.ProjectOnPlane(localVelocity, Vector3.up);
                    Vector3 displacementPlanar = Vector3.ProjectOnPlane(displacementVelocity, Vector3.up);
                    // Below 0.5 units per second of measured horizontal speed, the displacement
                    // velocity is used alone. Otherwise the result moves 65% of the way toward it:
                    // a measured x of 10 and a displacement x of 4 give 10 + 0.65 × (4 − 10) =
                    // 6.1.
                    Vector3 blendedPlanar = measuredPlanar.sqrMagnitude < 0.25f ? displacementPlanar
                        : Vector3.Lerp(measuredPlanar, displacementPlanar, 0.65f);
                    // Only the horizontal part is blended. The vertical component always comes
                    // from the rigidbody.
                    localVelocity = blendedPlanar + Vector3.up * localVelocity.y;
                }
            }
            // The reference point advances on every frame, including rejected ones, so the next
            // delta is measured from the current position rather than across a teleport.
            previousNetworkPlayerPosition = localPosition;
            previousNetworkPlayerPositionAt = now;
            hasPreviousNetworkPlayerPosition = true;
            // Flag bits are 1 boost, 2 sliding, 4 dead and 8 grounded. The dead bit is what the
            // vitals reset and the team-wipe check read back from peers.
            byte movementFlags = 0;
            if (localPlayer.boost) movementFlags |= 1;
            if (localPlayer.sliding) movementFlags |= 2;
            if (localPlayer.dead) movementFlags |= 4;
            if (localPlayer.gc != null && localPlayer.gc.onGround) movementFlags |= 8;
            // With no gun found, slot 1 and variation 0 are reported.
            byte weaponSlot = localGun != null
                ? ULTRAKILL.Bloodlink.Networking.WeaponInventoryPolicy.ToNetworkSlot(localGun.currentSlotIndex)
                : (byte)1;
            byte weaponVariation = localGun != null ? (byte)Mathf.Clamp(localGun.currentVariationIndex, 0, 255) : (byte)0;
            // Aim follows the camera when one is present; otherwise it falls back to the body
            // rotation.
            Quaternion aimRotation = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation;
            string weaponName = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.name : string.Empty;
            WeaponIdentifier localWeapon = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.GetComponent<WeaponIdentifier>() : null;
            network.Update(Time.unscaledDeltaTime, localPosition, localPlayer.transform.rotation, localVelocity,
                movementFlags, weaponSlot, weaponVariation, localPlayer.hp, aimRotation, weaponName, CaptureWeaponInventoryMask(), true, 0, 0f,
                localWeapon != null && localWeapon.alternateVersion);
        }
        else
        {
            // Without a local player, the network is still advanced each frame with a neutral
            // sample: origin position, slot 1, health 100, an empty inventory mask and the false
            // presence flag.
            UpdateAppearanceConfig();
            network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
            network.Update(Time.unscaledDeltaTime, Vector3.zero, Quaternion.identity,
                Vector3.zero, 0, 1, 0, 100, Quaternion.identity, string.Empty, 0UL, false, 0, 0f, false);
        }
        // At most one clamped step of any pending reconciliation is applied here, after this
        // frame's sample has been sent.
        ApplyLocalPositionCorrection();
        SceneLoadPatch.Update();
        LevelExitCoordinator.Update(this);
        WaveIntegrityVerifier.Update(this);
        UpdateAutomaticWorldResync();
        // The overlay input state follows the readiness UI every frame.
        // SetLoadingOverlayInputState only saves or restores state when the value actually
        // changes.
        SetLoadingOverlayInputState(SceneLoadPatch.ShowReadinessUi);
        UpdateNativeReadiness();
        SyncRemotePlayers();
        enemySync.Update(network, Time.unscaledDeltaTime);
        EnemyMeleeSync.Update(network);
        // While connected, combined sync diagnostics are logged at most once every 5 seconds of
        // unscaled time.
        if (network.IsConnected && Time.unscaledTime >= nextSyncDiagnosticsAt)
        {
            nextSyncDiagnosticsAt = Time.unscaledTime + 5.0f;
            Logger.LogInfo($"{enemySync.GetDiagnostics()} {worldObjectSync.Diagnostics} {sceneObjectStateSync.Diagnostics} {ItemSync.Diagnostics} {EnemyMeleeSync.Diagnostics}, outgoingHits={pendingDamage.Count}");
        }
        enemyProjectileSync.Update(network, Time.unscaledDeltaTime);
        doorStateSync.Update(network, Time.unscaledDeltaTime);
        worldObjectSync.Update(network, Time.unscaledDeltaTime);
        sceneObjectStateSync.Update(network);
        ItemSync.Update(network);
        LevelProgressionCoordinator.Update();
        CheckpointCoordinator.Update();
        weaponPickupSync.Update(network);
        RetrySecretBonusPickups();
        FlushPendingDamage();
        spectator.Update(localPlayer, network);
        // A respawn request from the spectator is consumed once, so each request triggers a single
        // respawn.
        if (spectator.ConsumeRespawnRequest())
        {
            RequestSpectatorRespawn();
        }
        // A client applies host vitals only once its player exists. The buffer is cleared before
        // applying, so each update is used once. OnSceneLoaded also discards it.
        if (!network.IsHost && network.IsConnected && pendingLocalVitals != null && localPlayer != null)
        {
            PlayerLifecycleUpdate vitals = pendingLocalVitals;
            pendingLocalVitals = null;
            ApplyAuthoritativePlayerVitals(vitals);
        }
        UpdateTeamMarkers();
        UpdateTeamWipe();
        // Escape closes the readiness screen only while the loading overlay holds input.
        if (loadingOverlayInputActive && Input.GetKeyDown(KeyCode.Escape))
        {
            ExitReadinessScreen();
        }
        if (Input.GetKeyDown(menuKeyConfig.Value))
        {
            ToggleMenuPanel();
        }
        // The input locks are reasserted every frame while the panel or overlay is up, in case the
        // game changed them since the last frame.
        if (showPanel || loadingOverlayInputActive)
        {
            EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
        }
        BroadcastAuthoritativeSceneState();
        EnsureMainMenuButton();
    }

    private void ToggleMenuPanel()
    {
        SetPanelVisible(!showPanel);
        Logger.LogInfo(showPanel ? "Bloodlink panel opened." : "Bloodlink panel closed.");
    }

    /// <summary>
    /// On the first open, the pre-panel cursor and input state is saved. If the loading overlay
    /// already captured that state, its saved originals are copied instead of the current
    /// overlay-locked values, so closing restores what was there before either opened.
    /// </summary>
    private void SetPanelVisible(bool visible)
    {
        if (visible && !showPanel)
        {
            previousCursorLockState = loadingOverlayInputActive && overlayCursorCaptured ? overlayPreviousCursorLockState : Cursor.lockState;
            previousCursorVisible = loadingOverlayInputActive && overlayCursorCaptured ? overlayPreviousCursorVisible : Cursor.visible;
            panelCursorCaptured = true;
            GameStateManager state = GameStateManager.Instance;
            if (state != null)
            {
                previousPlayerInputLocked = loadingOverlayInputActive && overlayStateCaptured ? overlayPreviousPlayerInputLocked : state.PlayerInputLocked;
                previousCameraLocked = loadingOverlayInputActive && overlayStateCaptured ? overlayPreviousCameraLocked : state.CameraLocked;
                previousGameCursorLocked = loadingOverlayInputActive && overlayStateCaptured ? overlayPreviousGameCursorLocked : state.CursorLocked;
                panelStateCaptured = true;
            }
        }
        showPanel = visible;
        SetNativeTerminalVisible(visible);
        GameStateManager gameState = GameStateManager.Instance;
        if (gameState != null && visible)
        {
            // The panel's GameState is registered only when it is not already active, so repeated
            // opens do not stack states. Its maximum priority unlocks the cursor and locks camera
            // and player input.
            if (!gameState.IsStateActive(MultiplayerPanelStateKey))
            {
                gameState.RegisterState(new GameState(MultiplayerPanelStateKey, gameObject)
                {
                    priority = int.MaxValue,
                    cursorLock = LockMode.Unlock,
                    cameraInputLock = LockMode.Lock,
                    playerInputLock = LockMode.Lock
                });
            }
        }
        else if (gameState != null && gameState.IsStateActive(MultiplayerPanelStateKey))
        {
            // Hiding the panel pops its state, if the panel had pushed it.
            gameState.PopState(MultiplayerPanelStateKey);
        }
        if (visible)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        else if (panelCursorCaptured)
        {
            // Game locks and cursor are restored only when a matching capture happened. The
            // captured flags are then cleared so a second close restores nothing.
            if (panelStateCaptured && gameState != null)
            {
                EnforceMultiplayerPanelInputStatePatch.Restore(gameState, previousPlayerInputLocked, previousCameraLocked, previousGameCursorLocked);
            }
            // If the loading overlay is still active, the cursor stays free and visible rather
            // than returning to its saved lock state.
            Cursor.lockState = loadingOverlayInputActive ? CursorLockMode.None : previousCursorLockState;
            Cursor.visible = loadingOverlayInputActive || previousCursorVisible;
            panelCursorCaptured = false;
            panelStateCaptured = false;
        }
    }

    private void SetLoadingOverlayInputState(bool active)
    {
        // Calling with an unchanged value saves or restores nothing; while active, it only
        // reapplies the input lock.
        if (active == loadingOverlayInputActive)
        {
            if (active)
            {
                EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
            }
            return;
        }
        GameStateManager state = GameStateManager.Instance;
        if (active)
        {
            // The same handoff as the panel uses: if the panel already holds the originals, the
            // overlay copies those rather than the panel's unlocked state.
            overlayPreviousCursorLockState = showPanel && panelCursorCaptured ? previousCursorLockState : Cursor.lockState;
            overlayPreviousCursorVisible = showPanel && panelCursorCaptured ? previousCursorVisible : Cursor.visible;
            overlayCursorCaptured = true;
            if (state != null)
            {
                overlayPreviousPlayerInputLocked = showPanel && panelStateCaptured ? previousPlayerInputLocked : state.PlayerInputLocked;
                overlayPreviousCameraLocked = showPanel && panelStateCaptured ? previousCameraLocked : state.CameraLocked;
                overlayPreviousGameCursorLocked = showPanel && panelStateCaptured ? previousGameCursorLocked : state.CursorLocked;
                overlayStateCaptured = true;
                if (!state.IsStateActive(LevelOverlayStateKey))
                {
                    state.RegisterState(new GameState(LevelOverlayStateKey, gameObject)
                    {
                        priority = int.MaxValue,
                        cursorLock = LockMode.Unlock,
                        cameraInputLock = LockMode.Lock,
                        playerInputLock = LockMode.Lock
                    });
                }
            }
            loadingOverlayInputActive = true;
            EnforceMultiplayerPanelInputStatePatch.Apply(state);
        }
        else
        {
            loadingOverlayInputActive = false;
            if (state != null && state.IsStateActive(LevelOverlayStateKey))
            {
                state.PopState(LevelOverlayStateKey);
            }
            if (overlayStateCaptured && state != null)
            {
                EnforceMultiplayerPanelInputStatePatch.Restore(state, overlayPreviousPlayerInputLocked, overlayPreviousCameraLocked, overlayPreviousGameCursorLocked);
            }
            if (overlayCursorCaptured)
            {
                // If the panel is still open when the overlay ends, the cursor stays free. The
                // panel's own close later restores the originals it inherited.
                if (showPanel)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                else
                {
                    Cursor.lockState = overlayPreviousCursorLockState;
                    Cursor.visible = overlayPreviousCursorVisible;
                }
            }
            // Both capture flags are cleared on deactivation even if nothing was captured, so the
            // next activation captures afresh.
            overlayCursorCaptured = false;
            overlayStateCaptured = false;
        }
    }

    /// <summary>
    /// The main menu is probed at most twice per second. The button component is attached only when
    /// a MainMenuAgony object exists and does not already carry one, so it is added at most once
    /// per such object.
    /// </summary>
    private void EnsureMainMenuButton()
    {
        if (Time.unscaledTime < nextMainMenuAttachAttempt) return;
        nextMainMenuAttachAttempt = Time.unscaledTime + 0.5f;
        string scene = SceneManager.GetActiveScene().name;
        MainMenuAgony agony = FindObjectOfType<MainMenuAgony>();
        OptionsManager options = MonoSingleton<OptionsManager>.Instance;
        bool mainMenuScene = options != null && options.mainMenu;
        // Any one of three signals marks the main menu as visible: the agony object, the options
        // flag, or a case-insensitive scene name match.
        mainMenuVisible = agony != null || mainMenuScene || string.Equals(scene, "Main Menu", StringComparison.OrdinalIgnoreCase);
        if (!loggedMenuProbe)
        {
            loggedMenuProbe = true;
            Logger.LogInfo($"Menu probe: scene='{scene}', MainMenuAgony={agony != null}, options.mainMenu={mainMenuScene}.");
        }
        if (!mainMenuVisible || agony == null || agony.GetComponent<MainMenuMultiplayerButton>() != null) return;
        agony.gameObject.AddComponent<MainMenuMultiplayerButton>();
    }

    /// <summary>
    /// The spectator camera is updated after every Update has run, so it follows positions as they
    /// stand at the end of the frame.
    /// </summary>
    private void LateUpdate()
    {
        spectator.LateUpdate(localPlayer, network);
    }

    internal bool TryGetSpectatorPose(uint playerId, out Vector3 position)
    {
        // The rendered remote view is preferred over the raw snapshot. With neither, the method
        // returns false and a zero position.
        if (remoteViews.TryGetValue(playerId, out RemotePlayerVisual view) && view != null)
        {
            position = view.transform.position;
            return true;
        }
        network.Players.TryGetValue(playerId, out PlayerSnapshot snapshot);
        position = snapshot != null ? snapshot.Position : Vector3.zero;
        return snapshot != null;
    }

    /// <summary>Encodes which weapon variations the local player owns in each slot.</summary>
    private ulong CaptureWeaponInventoryMask()
    {
        if (localGun == null || localGun.slots == null) return 0UL;
        ulong mask = 0UL;
        // At most 6 slots with up to 8 variations each are encoded. Slots go out 1-based, so a gun
        // whose first slot holds variations 0 and 2 adds (1,0) and (1,2). Null slots and null
        // entries are skipped.
        int carrierSlots = Math.Min(6, localGun.slots.Count);
        for (int slotIndex = 0; slotIndex < carrierSlots; slotIndex++)
        {
            List<GameObject> carrier = localGun.slots[slotIndex];
            if (carrier == null) continue;
            int variationCount = Math.Min(8, carrier.Count);
            for (int variation = 0; variation < variationCount; variation++)
            {
                if (carrier[variation] != null)
                {
                    mask = WeaponInventoryPolicy.Add(mask, (byte)(slotIndex + 1), (byte)variation);
                }
            }
        }
        return mask;
    }

    private void OnLocalPositionReconciled(PlayerSnapshot authoritative, Vector3 correction)
    {
        // The host itself is the simulation authority.
        if (network.IsHost || authoritative == null || !network.SceneSnapshotSyncReady) return;
        if (!PlayerPositionCorrectionPolicy.ShouldCorrect(correction.sqrMagnitude)) return;
        Vector3 pending = correction;
        float maximumPending = 64f;
        // A correction that is non-finite or over 8 units (64 squared) clears any pending value
        // instead of being stored. An accepted one replaces the previous pending correction rather
        // than adding to it.
        if (float.IsNaN(pending.sqrMagnitude) || float.IsInfinity(pending.sqrMagnitude) || pending.sqrMagnitude > maximumPending)
        {
            pendingLocalPositionCorrection = Vector3.zero;
            return;
        }
        pendingLocalPositionCorrection = pending;
    }

    internal void SetSceneSnapshotSyncReady(bool ready)
    {
        // Any pending correction is dropped whenever readiness changes, so an offset from the
        // previous state is never applied afterwards.
        pendingLocalPositionCorrection = Vector3.zero;
        network.SetSceneSnapshotSyncReady(ready);
    }

    private void ApplyLocalPositionCorrection()
    {
        if (network.IsHost || localPlayer == null) return;
        if (!network.SceneSnapshotSyncReady)
        {
            pendingLocalPositionCorrection = Vector3.zero;
            return;
        }
        // Remaining corrections under 0.01 units are left in place and no longer moved.
        if (pendingLocalPositionCorrection.sqrMagnitude < 0.0001f) return;
        Vector3 pending = pendingLocalPositionCorrection;
        float maximumPending = 8f;
        // This repeats the 8 unit limit from the reconcile handler, written as 8 × 8 against the
        // squared length.
        if (float.IsNaN(pending.sqrMagnitude) || float.IsInfinity(pending.sqrMagnitude) || pending.sqrMagnitude > maximumPending * maximumPending)
        {
            pendingLocalPositionCorrection = Vector3.zero;
            return;
        }
        // Each frame moves at most the policy's step for this delta time, and the remainder
        // carries over. For example, 3 units pending with a 0.5 step moves 0.5 now and leaves 2.5.
        Vector3 step = Vector3.ClampMagnitude(pending, PlayerPositionCorrectionPolicy.MaximumStep(Time.unscaledDeltaTime));
        pendingLocalPositionCorrection -= step;
        // The rigidbody position is moved when present, so physics sees the shift; otherwise the
        // transform is moved.
        if (localPlayer.rb != null) localPlayer.rb.position += step;
        else localPlayer.transform.position += step;
        // The applied step is reported back to the network layer, which can then account for
        // movement the client did not cause itself.
        network.RecordAppliedPositionCorrection(step);
    }

    /// <summary>
    /// When every connected player dies, revive the party without resetting the level. This deliberately
    /// preserves explored rooms, enemies, collected items and completed puzzle/world state.
    /// </summary>
    private void UpdateTeamWipe()
    {
        // Only a connected host with a dead local player counts toward a wipe. Any other case
        // resets the timer, and the guard is cleared once the local player is alive.
        if (!network.IsHost || !network.IsConnected || localPlayer == null || !localPlayer.dead)
        {
            teamWipeTimer = 0f;
            if (localPlayer != null && !localPlayer.dead) restartRequested = false;
            return;
        }
        // restartRequested lets each wipe trigger once, and an empty player table never counts as
        // a wipe.
        if (restartRequested || network.Players.Count == 0) return;
        bool allDead = network.Players.Values.All(delegate(PlayerSnapshot player)
        {
            return (player.MovementFlags & 0x04) != 0;
        });
        if (!allDead)
        {
            teamWipeTimer = 0f;
            return;
        }
        // All players must stay dead for 2.5 seconds of unscaled time. One live player at any
        // point resets the count to zero.
        teamWipeTimer += Time.unscaledDeltaTime;
        if (teamWipeTimer < 2.5f || string.IsNullOrEmpty(SceneHelper.CurrentScene)) return;

        restartRequested = true;
        Logger.LogInfo("All connected players are dead; reviving the party without rebuilding the level.");
        RequestSpectatorRespawn();
        // A copy of the player values is iterated. Only other dead players are set to full health;
        // the host revives itself through the respawn request above.
        foreach (PlayerSnapshot player in network.Players.Values.ToArray())
        {
            if (player.PlayerId != network.LocalPlayerId && (player.MovementFlags & 0x04) != 0)
            {
                network.SetAuthoritativePlayerVitals(player.PlayerId, network.MaximumPlayerHealth, false);
            }
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        SceneObjectIdentity.PrimeScene(scene);
        this.weaponPickupSync.CaptureScene();
        // Prime, weapon capture, difficulty override and vitals discard run for every load,
        // including additive ones. Only single-mode loads notify SceneLoadPatch.
        if (mode == LoadSceneMode.Single) SceneLoadPatch.OnSceneLoaded(SceneHelper.CurrentScene ?? scene.name);
        SessionDifficultyOverride.ApplyToLoadedPlayers();
        pendingLocalVitals = null;
        // The DontDestroyOnLoad scene, an additive reload of the same scene, and any other
        // additive load all stop here. Only a single-mode level load continues into the full reset
        // below.
        if (scene.name == "DontDestroyOnLoad" || (scene.name == lastSceneName && mode != LoadSceneMode.Single)) return;
        if (mode != LoadSceneMode.Single) return;

        MuseumChessSession.Reset();
        EncounterRecovery.Reset();
        LevelExitCoordinator.Reset();
        WaveIntegrityVerifier.Reset();
        automaticWorldResyncStarted = false;
        automaticResyncsRemaining = 0;
        hasLastSafePlayerPosition = false;
        lastSafeSceneName = null;
        fallRecoveryStartedAt = -1f;
        if (network.IsConnected)
        {
            TriggerGlitchEffect(0.28f);
        }
        worldObjectSync.Reset();
        sceneObjectStateSync.OnSceneChanged();
        ItemSync.Reset();
        LevelProgressionCoordinator.OnSceneChanged();
        // The host schedules the one-time vitals reset consumed in Update.
        pendingSceneVitalsReset = network.IsHost && network.IsConnected;
        lastSceneName = scene.name;
        // Velocity sampling restarts, so the spawn jump into the new level is never measured as
        // movement.
        hasPreviousNetworkPlayerPosition = false;
        previousNetworkPlayerPositionAt = 0f;
        if (network.IsHost && network.IsConnected) status = $"Hosting {scene.name}. Waiting for players.";
        CheckpointCoordinator.OnSceneLoaded(SceneHelper.CurrentScene ?? scene.name);
        teamWipeTimer = 0f;
        restartRequested = false;
        enemySync.ResetForLevel();
        EnemyMeleeSync.Reset();
        enemyProjectileSync.Reset();
        doorStateSync.ResetForScene();
        collectedSecretBonuses.Clear();
        pendingSecretBonusRelays.Clear();
        // The cached visual template and its search timer are cleared, because the template
        // belonged to the unloaded scene.
        playerVisualTemplate = null;
        nextPlayerVisualTemplateSearchAt = 0f;
        ClearRemotePlayers();
        Logger.LogInfo($"Level state cleared after loading {scene.name} ({mode}).");
    }

    private void OnSceneUnloaded(Scene scene)
    {
        // The panel closes when the scene hosting its terminal menu unloads, which also restores
        // the saved input state.
        if (showPanel && scene.handle == terminalMenuSceneHandle)
        {
            SetPanelVisible(false);
        }
        // The glitch effect plays on unload only while connected, and never for the
        // DontDestroyOnLoad scene.
        if (!network.IsConnected || scene.name == "DontDestroyOnLoad") return;
        TriggerGlitchEffect(0.28f);
    }

}

}
