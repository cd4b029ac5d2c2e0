/*
 * Runs the plugin's startup and per-frame multiplayer loop. Awake binds configuration, subscribes
 * to network and scene events, primes an already loaded scene and applies Harmony patches. Update
 * feeds the local player's movement and weapon state into the network each frame and then runs the
 * sync subsystems in a fixed order; a party restart cuts that order short after the transport
 * step. The multiplayer panel and the loading overlay share the cursor and game-state locks, and
 * each one saves the gameplay state beneath the other so they can open and close in either order.
 * Player blood is applied by the host, which broadcasts it; clients accept it only from sender 1
 * and only for their current scene.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using System.Linq;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs each frame after UpdatePartyRestart and finishes a deferred input hand-back exactly
        /// once. It waits while no activation is pending, a restart or reload is running, or the
        /// local player is missing or dead.
        /// </summary>
        private void CompleteDeferredCoopInput()
        {
            if (!pendingCoopInputActivation || partyRestartInProgress || partyReloadFromStart || localPlayer == null || localPlayer.dead) return;
            // Any Bloodlink UI lock, or the game's pause, frozen or main-menu state, keeps the
            // hand-back pending until a later frame.
            bool blocked = IsUiInputLocked;
            if (MonoSingleton<OptionsManager>.TryGetInstance(out OptionsManager options) && options != null)
                blocked |= options.paused || options.frozen || options.mainMenu;
            if (blocked) return;

            // Going by how Restore is called elsewhere, these arguments leave player input and the
            // camera unlocked and the game cursor locked.
            EnforceMultiplayerPanelInputStatePatch.Restore(GameStateManager.Instance, false, false, true);
            if (MonoSingleton<InputManager>.TryGetInstance(out InputManager input) && input.InputSource != null)
                input.InputSource.Enable();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // Cleared only after input is restored, so an early return leaves the request pending.
            pendingCoopInputActivation = false;
        }
        /// <summary>
        /// Host-only revival of dead party members in normal co-op, skipped while a restart or
        /// reload is running.
        /// </summary>
        private void ReviveNormalCheckpointParty()
        {
            if (!network.IsHost || !IsNormalCoop || partyRestartInProgress || partyReloadFromStart) return;
            bool hostDown = localPlayer == null || localPlayer.dead;
            // A remote player counts as alive only with positive health, no Dead flag, and a
            // snapshot that passes HasFreshPlayerSnapshot with a window of 3.
            bool remoteAlive = network.Players.Values.Any(player =>
                player.PlayerId != network.LocalPlayerId &&
                player.Health > 0 &&
                (player.MovementFlags & PlayerMovementFlags.Dead) == 0 &&
                network.HasFreshPlayerSnapshot(player.PlayerId, 3f));
            // With the host down and no live remote player, the whole party is down, and this
            // method revives nobody.
            if (hostDown && !remoteAlive) return;

            // ToArray copies the values so the loop does not enumerate the live dictionary while
            // vitals are being written.
            foreach (PlayerSnapshot player in network.Players.Values.ToArray())
            {
                // Either a Dead movement flag or health at or below zero marks an entry as dead.
                bool remoteDead = (player.MovementFlags & PlayerMovementFlags.Dead) != 0 || player.Health <= 0;
                if (!remoteDead) continue;
                // For the host's own entry, the real player object is respawned as well as the
                // network record.
                if (player.PlayerId == network.LocalPlayerId && localPlayer != null && localPlayer.dead)
                {
                    // The authorization flag is raised only around this Respawn call, and finally
                    // lowers it even if Respawn throws.
                    checkpointReviveAuthorized = true;
                    try
                    {
                        localPlayer.Respawn();
                        localPlayer.hp = network.MaximumPlayerHealth;
                    }
                    finally { checkpointReviveAuthorized = false; }
                }
                // Every dead entry, the host's included, is given the current maximum health as
                // authoritative vitals.
                network.SetAuthoritativePlayerVitals(player.PlayerId, network.MaximumPlayerHealth, false);
            }
        }

        /// <summary>
        /// The host sends the blood event to clients and then plays it locally. Nothing is sent
        /// before scene snapshot sync is ready or while the scene name is empty.
        /// </summary>
        private void PublishPlayerBlood(uint victim, Vector3 position, Vector3 direction)
        {
            if (!network.IsHost || !network.SceneSnapshotSyncReady || string.IsNullOrEmpty(SceneHelper.CurrentScene))
                return;
            // The scene name goes into the payload so a client still in another scene can drop the
            // event.
            byte[] payload = PlayerBloodCodec.Encode(SceneHelper.CurrentScene, victim, position, direction);
            network.BroadcastReliable(MessageType.PlayerBlood, payload);
            PlayPlayerBlood(victim, position, direction);
        }
        private void ReceivePlayerBlood(uint sender, byte[] payload)
        {
            // Clients accept blood only from sender 1, the id treated here as the host; the host
            // ignores incoming blood.
            if (network.IsHost || sender != 1u || !network.SceneSnapshotSyncReady) return;
            PlayerBloodCodec.Decode(payload, out string scene, out uint victim,
                out Vector3 position, out Vector3 direction);
            // Events for another scene or for a victim absent from the player table are dropped.
            if (scene != SceneHelper.CurrentScene || !network.Players.ContainsKey(victim)) return;
            PlayPlayerBlood(victim, position, direction);
        }
        private void PlayPlayerBlood(uint victim, Vector3 position, Vector3 direction)
        {
            // A remote visual for the victim, if any, is marked first; the effect is spawned
            // facing opposite to the given direction.
            if (remoteViews.TryGetValue(victim, out RemotePlayerVisual visual) && visual != null)
                visual.MarkAuthoritativeBlood();
            PlayerBloodEffects.Spawn(position, -direction);
        }

        public static BloodlinkPlugin Instance { get; private set; }
        internal void LogRemoteAnimatorDiagnostics(string message) { Logger.LogInfo(message); }
        internal void LogPresentationWarning(string message) { Logger.LogWarning(message); }
        /// <summary>
        /// The host reads its own config; clients use the remoteFriendlyFire value they hold
        /// instead.
        /// </summary>
        public bool FriendlyFireEnabled => network.IsHost ? friendlyFireConfig.Value : remoteFriendlyFire;
        public bool IsHost => network.IsHost;
        public bool IsConnected => network.IsConnected;
        internal bool HasActivePlayerMovement => localPlayer != null && localPlayer.rb != null;
        internal bool IsMultiplayerPanelOpen => showPanel;
        /// <summary>
        /// True while the panel, readiness overlay, chat entry, cinema camera or a replay is
        /// active; CompleteDeferredCoopInput waits on this.
        /// </summary>
        internal bool IsUiInputLocked => showPanel || loadingOverlayInputActive || chatTyping || cinemaCamera != null || replayActive || replayLoading;
        /// <summary>
        /// Null when no terminal font has been loaded yet.
        /// </summary>
        internal Font NativeHudFont => terminalFont != null ? terminalFont.sourceFontFile : null;
        public NetworkService Network => network;
        public int CooperativeMode { get; private set; }
        /// <summary>
        /// Startup runs in this order: persist the object, bind and validate config, subscribe to
        /// events, prime the current scene, then patch.
        /// </summary>
        private void Awake()
        {
            // The root object is kept across scene loads so the session and its subscriptions
            // survive level changes.
            DontDestroyOnLoad(transform.root.gameObject);
            Logger.LogInfo("Bloodlink startup: Awake entered.");
            // Set before patching and subscribing, so anything that runs after this point can
            // reach the plugin through Instance.
            Instance = this;
            performanceTracingConfig = Config.Bind("Diagnostics", "PerformanceTracing", true,
                "Report bounded mod stage timings and frame spikes every five seconds while connected; no GPU measurement.");
            primaryColorConfig = Config.Bind("Appearance", "PrimaryColor", "#CC2F3D", "Main V1 armor color in #RRGGBB form.");
            secondaryColorConfig = Config.Bind("Appearance", "SecondaryColor", "#30343B", "Secondary V1 armor color in #RRGGBB form.");
            lightColorConfig = Config.Bind("Appearance", "LightColor", "#75D9FF", "V1 light/detail color in #RRGGBB form.");
            glowIntensityConfig = Config.Bind("Appearance", "GlowIntensity", 96, "V1 emission strength from 0 to 255.");
            sessionDifficultyConfig = Config.Bind("Multiplayer", "SessionDifficulty", 2, "Difficulty selected by the host for every level in the co-op session (0-4).");
            // Out-of-range config values are clamped for this session without rewriting the file;
            // for example, 7 becomes 4.
            SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
            cooperativeModeConfig = Config.Bind("Multiplayer", "CooperativeMode", 0, "Enemy durability profile: 0 Classic, 1 Balanced, 2 Chaos.");
            // Clamped to the three listed profiles; for example, -1 becomes 0 (Classic).
            CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
            InitializeModPreferences();
            InitializeSteamPreferences();
            InitializeVoice();
            friendlyFireConfig = Config.Bind("Multiplayer", "FriendlyFire", false, "Allow teammates to damage one another. Controlled by the host.");
            terminalMovementSpeedConfig = Config.Bind("Multiplayer", "PlayerSpeedMultiplier", 1.0f, "Host-controlled player movement multiplier, from 0.5 to 1.5.");
            teamMarkerKeyConfig = Config.Bind("Multiplayer", "TeamMarkerKey", KeyCode.G, "Key used to place a temporary marker for connected teammates.");
            menuKeyConfig = Config.Bind("Multiplayer", "MenuKey", KeyCode.F7, "Key used to open and close the Bloodlink multiplayer panel.");
            primaryColorText = primaryColorConfig.Value;
            secondaryColorText = secondaryColorConfig.Value;
            lightColorText = lightColorConfig.Value;
            // An invalid color string is replaced by the default, both in the working text and in
            // the stored config value.
            if (!TerminalInputRules.IsRgb(primaryColorText)) primaryColorText = primaryColorConfig.Value = "#CC2F3D";
            if (!TerminalInputRules.IsRgb(secondaryColorText)) secondaryColorText = secondaryColorConfig.Value = "#30343B";
            if (!TerminalInputRules.IsRgb(lightColorText)) lightColorText = lightColorConfig.Value = "#75D9FF";
            UpdateAppearanceConfig();
            Logger.LogInfo("Bloodlink startup: configuration initialized. Menu key: " + menuKeyConfig.Value + ".");
            network.StatusChanged += OnNetworkStatus;
            network.PlayerJoined += OnPlayerJoined;
            network.PlayerLeft += OnPlayerLeft;
            network.PlayerLifecycleChanged += OnPlayerLifecycleChanged;
            network.LocalPositionReconciled += OnLocalPositionReconciled;
            network.MessageReceived += OnNetworkMessage;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Scene activeScene = SceneManager.GetActiveScene();
            // sceneLoaded does not fire for a scene that was already loaded before the
            // subscription, so that scene is primed here by hand.
            if (activeScene.IsValid() && activeScene.isLoaded)
            {
                lastSceneName = activeScene.name;
                SceneObjectIdentity.PrimeScene(activeScene);
                sceneObjectStateSync.PrimeScene();
                weaponPickupSync.CaptureScene();
            }
            Logger.LogInfo("Bloodlink startup: applying Harmony patches.");
            // PatchAll applies every Harmony patch class in this assembly under the plugin's GUID.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("Bloodlink startup: Harmony patches applied.");
            Logger.LogInfo("Bloodlink replication registry: " + ReplicationManifest.Summary());
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Multiplayer bootstrap initialized.");
        }

        /// <summary>
        /// Forwards a native object to scene-object sync as an authoritative lifecycle change, so
        /// the game's own activation is not treated as drift.
        /// </summary>
        internal void AcknowledgeNativeObject(GameObject target)
        {
            sceneObjectStateSync.ObserveAuthoritativeLifecycle(target);
        }

        /// <summary>
        /// Acknowledges every object a native event will activate or deactivate. A null event or
        /// null list is skipped; list entries are passed on as they are.
        /// </summary>
        internal void AcknowledgeNativeMechanism(UltrakillEvent events)
        {
            if (events == null) return;
            if (events.toActivateObjects != null)
                foreach (GameObject target in events.toActivateObjects) AcknowledgeNativeObject(target);
            if (events.toDisActivateObjects != null)
                foreach (GameObject target in events.toDisActivateObjects) AcknowledgeNativeObject(target);
        }

        /// <summary>
        /// Physics-step sync uses the fixed timestep and, unlike Update, is not paused by replay
        /// mode.
        /// </summary>
        private void FixedUpdate()
        {
            NativeMechanisms.FixedUpdate(network, Time.fixedDeltaTime);
            ItemSync.FixedUpdate(network, Time.fixedDeltaTime);
        }
        private void Update()
        {
            // During a replay, or while one is loading, the whole frame is skipped, network
            // transport included.
            if (replayActive || replayLoading)
                return;
            // Tracing is on only while connected and with the PerformanceTracing option set.
            PerformanceTrace.Configure(network.IsConnected && performanceTracingConfig != null && performanceTracingConfig.Value);
            PerformanceTrace.Frame(Time.unscaledDeltaTime);
            UpdateCinemaShortcuts();
            using (PerformanceTrace.Measure(PerformanceStage.Voice)) UpdateVoice();
            UpdateChat();
            UpdateSlashCheats();
            UpdateSteam();
            UpdateTerminalProfiles();
            UpdateNativeTerminal();
            // Logs the first Update once, as a startup marker.
            if (!loggedUpdate)
            {
                loggedUpdate = true;
                Logger.LogInfo("Update active. Scene: '" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + "'.");
            }
            // The player and gun are searched for again on every frame they are null, for example
            // after a scene change destroys them.
            if (localPlayer == null) localPlayer = FindObjectOfType<NewMovement>();
            UpdateTerminalMovementRule();
            if (localGun == null) localGun = FindObjectOfType<GunControl>();
            UpdateChessGameMode();
            MuseumChessSession.Update(this);
            EncounterRecovery.ObserveBoss(this);
            UpdateFallRecovery();
            if (localPlayer != null)
            {
                // Only the host publishes the health cap that clients and revives use.
                if (network.IsHost) network.MaximumPlayerHealth = GetLocalPlayerHealthCap();
                // A one-shot scene-entry reset run by the host: it respawns itself if dead, then
                // rewrites all vitals. Its own entry gets its hp clamped to 0..200, dead remotes
                // get full health, and living remotes keep their health; a remote at 0 with the
                // Dead flag set gets the maximum.
                if (pendingSceneVitalsReset && network.IsHost && network.IsConnected)
                {
                    if (localPlayer.dead)
                    {
                        localPlayer.Respawn();
                        if (localPlayer.rb != null) localPlayer.rb.velocity = Vector3.zero;
                    }
                    foreach (PlayerSnapshot player in network.Players.Values)
                    {
                        if (player == null) continue;
                        bool playerDead = (player.MovementFlags & PlayerMovementFlags.Dead) != 0;
                        ushort health = player.PlayerId == network.LocalPlayerId
                            ? (ushort)Mathf.Clamp(localPlayer.hp, 0, 200)
                            : (playerDead ? network.MaximumPlayerHealth : player.Health);
                        network.SetAuthoritativePlayerVitals(player.PlayerId, health, false);
                    }
                    pendingSceneVitalsReset = false;
                }
                UpdateAppearanceConfig();
                network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
                Vector3 position = localPlayer.transform.position;
                Vector3 velocity = localPlayer.rb != null ? localPlayer.rb.velocity : Vector3.zero;
                float now = Time.unscaledTime;
                // Blends the observed frame displacement into the sent velocity. The sample is
                // used only if more than 0.001 s passed, the move exceeded 0.03 units (0.0009
                // squared), and the speed stayed at or under 260 units/s (67600 squared); a larger
                // jump, such as a teleport, falls back to the rigidbody velocity.
                if (hasPreviousNetworkPlayerPosition)
                {
                    float elapsed = now - previousNetworkPlayerPositionAt;
                    Vector3 displacement = position - previousNetworkPlayerPosition;
                    if (elapsed > 0.001f && displacement.sqrMagnitude > 0.0009f && displacement.sqrMagnitude <= 67600f * elapsed * elapsed)
                    {
                        Vector3 displacementVelocity = displacement / elapsed;
                        Vector3 ownedHorizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
                        Vector3 observedHorizontal = Vector3.ProjectOnPlane(displacementVelocity, Vector3.up);
                        // Below 0.5 units/s of rigidbody horizontal speed (0.25 squared), the
                        // observed value is used outright. Otherwise it blends 65% toward it: a
                        // rigidbody speed of 10 and an observed 20 give 16.5. Vertical speed
                        // always comes from the rigidbody.
                        Vector3 horizontal = ownedHorizontal.sqrMagnitude < 0.25f
                            ? observedHorizontal
                            : Vector3.Lerp(ownedHorizontal, observedHorizontal, 0.65f);
                        velocity = horizontal + Vector3.up * velocity.y;
                    }
                }
                // The reference point is updated every frame, even when the sample was rejected,
                // so the next delta spans only one frame.
                previousNetworkPlayerPosition = position;
                previousNetworkPlayerPositionAt = now;
                hasPreviousNetworkPlayerPosition = true;
                // Flag bits: 0x01 boost, 0x02 sliding, 0x04 dead, 0x08 grounded.
                byte flags = 0;
                if (localPlayer.boost) flags |= 0x01;
                if (localPlayer.sliding) flags |= 0x02;
                if (localPlayer.dead) flags |= 0x04;
                if (localPlayer.gc != null && localPlayer.gc.onGround) flags |= 0x08;
                // With no gun found, slot 0x01 and variation 0 are sent.
                byte weaponSlot = localGun != null ? WeaponInventoryPolicy.ToNetworkSlot(localGun.currentSlotIndex) : (byte)0x01;
                byte variation = localGun != null ? (byte)Mathf.Clamp(localGun.currentVariationIndex, 0, 255) : (byte)0;
                // The camera rotation is preferred as the aim; the body rotation is used when no
                // camera is found.
                Quaternion weaponRotation = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation;
                string currentWeaponName = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.name : string.Empty;
                WeaponIdentifier currentWeaponIdentity = localGun != null && localGun.currentWeapon != null
                    ? localGun.currentWeapon.GetComponent<WeaponIdentifier>() : null;
                using (PerformanceTrace.Measure(PerformanceStage.Transport))
                    network.Update(Time.unscaledDeltaTime, position, localPlayer.transform.rotation, velocity, flags, weaponSlot, variation, localPlayer.hp, weaponRotation, currentWeaponName, CaptureWeaponInventoryMask(), true, 0, 0f, currentWeaponIdentity != null && currentWeaponIdentity.alternateVersion);
            }
            else
            {
                // With no local player, transport still runs, sending a neutral state: zero
                // position, 100 health, no weapon and an empty inventory mask.
                UpdateAppearanceConfig();
                network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
                using (PerformanceTrace.Measure(PerformanceStage.Transport))
                    network.Update(Time.unscaledDeltaTime, Vector3.zero, Quaternion.identity, Vector3.zero, 0, 0x01, 0, 100, Quaternion.identity, "", 0UL, false, 0, 0f, false);
            }
            UpdatePartyRestart();
            CompleteDeferredCoopInput();
            // During a party restart, the readiness input lock is re-applied and every later sync
            // step is skipped for this frame.
            if (partyRestartInProgress)
            {
                SetLoadingOverlayInputState(true);
                EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
                return;
            }
            ApplyLocalPositionCorrection();
            SceneLoadPatch.Update();
            LevelExitCoordinator.Update(this);
            using (PerformanceTrace.Measure(PerformanceStage.Arenas))
                WaveIntegrityVerifier.Update(this);
            using (PerformanceTrace.Measure(PerformanceStage.Arenas))
                ArenaIntegrityMonitor.Update();
            UpdateAutomaticWorldResync();
            // Called every frame, so the overlay follows SceneLoadPatch's readiness UI and its
            // input lock is re-applied while it shows.
            SetLoadingOverlayInputState(SceneLoadPatch.ShowReadinessUi);
            UpdateNativeReadiness();
            using (PerformanceTrace.Measure(PerformanceStage.RemotePlayers)) SyncRemotePlayers();
            using (PerformanceTrace.Measure(PerformanceStage.Enemies)) enemySync.Update(network, Time.unscaledDeltaTime);
            EnemyMeleeSync.Update(network);
            // Every five seconds while connected, the timing report (if not empty) and one
            // combined sync diagnostics line are logged.
            if (network.IsConnected && Time.unscaledTime >= nextSyncDiagnosticsAt)
            {
                nextSyncDiagnosticsAt = Time.unscaledTime + 5f;
                string performanceReport = PerformanceTrace.TakeReport();
                if (performanceReport.Length > 0) Logger.LogInfo(performanceReport);
                Logger.LogInfo(enemySync.GetDiagnostics() + " " + worldObjectSync.Diagnostics + " " +
                    sceneObjectStateSync.Diagnostics + " " + RoomStreaming.Diagnostics + " " +
                    ItemSync.Diagnostics + " " + EnemyMeleeSync.Diagnostics +
                    ", " + ArenaIntegrityMonitor.Diagnostics +
                    ", outgoingHits=" + pendingDamage.Count.ToString() + ", " + ReplicationManifest.Summary());
            }
            using (PerformanceTrace.Measure(PerformanceStage.Projectiles))
            {
                enemyProjectileSync.Update(network, Time.unscaledDeltaTime);
                enemyExplosionSync.Update(network);
                FraudAttackSync.Update();
                PlayerSawSync.Update();
            }
            using (PerformanceTrace.Measure(PerformanceStage.Doors)) doorStateSync.Update(network, Time.unscaledDeltaTime);
            using (PerformanceTrace.Measure(PerformanceStage.WorldObjects)) worldObjectSync.Update(network, Time.unscaledDeltaTime);
            using (PerformanceTrace.Measure(PerformanceStage.SceneObjects)) sceneObjectStateSync.Update(network);
            using (PerformanceTrace.Measure(PerformanceStage.Items)) ItemSync.Update(network);
            LevelProgressionCoordinator.Update();
            using (PerformanceTrace.Measure(PerformanceStage.Mechanisms))
                NativeMechanisms.Update(network);
            FraudTvPassage.Update();
            TramSync.Update();
            SharedPuzzleSync.Update();
            BloodFillerSync.Update();
            CoinMechanismSync.Update();
            PrimeAttackEffectSync.Update();
            PhysicalShockwaveSync.Update();
            WorldMechanismSync.Update();
            RoomStreaming.Update();
            CheckpointCoordinator.Update();
            weaponPickupSync.Update(network);
            CyberGrindSync.Update(network);
            RetrySecretBonusPickups();
            RetryClientSecretBonusRequest();
            SecretMissionSync.Update(this);
            // Outgoing damage is flushed after all sync updates, so hits queued this frame are
            // sent in the same frame.
            FlushPendingDamage();
            spectator.Update(localPlayer, network);
            if (spectator.ConsumeRespawnRequest()) RequestSpectatorRespawn();
            // A client applies host vitals that arrived while it had no player object. The field
            // is cleared before the vitals are applied, so they are applied only once.
            if (!network.IsHost && network.IsConnected && pendingLocalVitals != null && localPlayer != null)
            {
                PlayerLifecycleUpdate vitals = pendingLocalVitals;
                pendingLocalVitals = null;
                ApplyAuthoritativePlayerVitals(vitals);
            }
            UpdateTeamMarkers();
            UpdateTeamWipe();
            // Escape on the readiness overlay leaves it, and the menu key toggles the panel. The
            // lock is then re-applied if either is still open.
            if (loadingOverlayInputActive && Input.GetKeyDown(KeyCode.Escape))
                ExitReadinessScreen();
            if (Input.GetKeyDown(menuKeyConfig.Value))
                ToggleMenuPanel();
            if (showPanel || loadingOverlayInputActive)
                EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
            BroadcastAuthoritativeSceneState();
            EnsureMainMenuButton();
        }

        private void ToggleMenuPanel()
        {
            SetPanelVisible(!showPanel);
            Logger.LogInfo(showPanel ? "Bloodlink panel opened." : "Bloodlink panel closed.");
        }

        /// <summary>
        /// Opens or hides the panel and saves or restores the cursor and game-state locks beneath
        /// it. Saving happens only on the hidden-to-visible transition, so repeated calls never
        /// overwrite the saved state with the panel's own unlocked cursor.
        /// </summary>
        private void SetPanelVisible(bool visible)
        {
            // Worked out before showPanel changes, because the closing-only steps below need the
            // old value.
            bool closingPanel = showPanel && !visible;
            if (!visible) voiceRebinding = false;
            // Panel Escape releases the menu without crossing the native pause
            // handler. The matching Escape key-up must not reopen ULTRAKILL's
            // pause menu.
            if (closingPanel)
                bloodlinkEscapeConsumedFrame = UnityEngine.Time.frameCount;
            // Opening the panel closes chat input and discards its draft.
            if (visible && chatTyping)
            {
                CloseChatInput();
                chatDraft = "";
            }
            if (visible && !showPanel)
            {
                // When a level overlay already owns the cursor, capture the
                // gameplay state beneath it rather than the overlay state. This
                // makes opening and closing the panel transparent regardless
                // of overlay or panel order.
                previousCursorLockState = loadingOverlayInputActive &&
                    overlayCursorCaptured ? overlayPreviousCursorLockState
                    : Cursor.lockState;
                previousCursorVisible = loadingOverlayInputActive &&
                    overlayCursorCaptured ? overlayPreviousCursorVisible
                    : Cursor.visible;
                panelCursorCaptured = true;
                GameStateManager state = GameStateManager.Instance;
                if (state != null)
                {
                    previousPlayerInputLocked = loadingOverlayInputActive &&
                        overlayStateCaptured ? overlayPreviousPlayerInputLocked
                        : state.PlayerInputLocked;
                    previousCameraLocked = loadingOverlayInputActive &&
                        overlayStateCaptured ? overlayPreviousCameraLocked
                        : state.CameraLocked;
                    previousGameCursorLocked = loadingOverlayInputActive &&
                        overlayStateCaptured ? overlayPreviousGameCursorLocked
                        : state.CursorLocked;
                    panelStateCaptured = true;
                }
            }
            showPanel = visible;
            SetNativeTerminalVisible(visible);
            GameStateManager gameState = GameStateManager.Instance;
            // On hide, the panel's game state is popped only if it is still active.
            if (!visible && gameState != null && gameState.IsStateActive(
                    MultiplayerPanelStateKey))
                gameState.PopState(MultiplayerPanelStateKey);
            if (visible)
            {
                EnforceMultiplayerPanelInputStatePatch.Apply(gameState);
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (panelCursorCaptured)
            {
                // Restores only what this panel saved; if the overlay is still up, the cursor
                // stays free for it.
                if (panelStateCaptured && gameState != null)
                    EnforceMultiplayerPanelInputStatePatch.Restore(gameState,
                        previousPlayerInputLocked, previousCameraLocked,
                        previousGameCursorLocked);
                Cursor.lockState = loadingOverlayInputActive ? CursorLockMode.None
                    : previousCursorLockState;
                Cursor.visible = loadingOverlayInputActive || previousCursorVisible;
                panelCursorCaptured = false;
                panelStateCaptured = false;
            }
            // The gameplay input restore is requested only on a real visible-to-hidden transition,
            // not on a redundant hide.
            if (closingPanel) RequestGameplayInputRestore();
        }

        /// <summary>
        /// Turns the readiness overlay's input lock on or off, mirroring the panel's save and
        /// restore. A call with the current state only re-applies the lock when it is active.
        /// </summary>
        private void SetLoadingOverlayInputState(bool active)
        {
            if (active == loadingOverlayInputActive)
            {
                if (active)
                    EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
                return;
            }

            GameStateManager state = GameStateManager.Instance;
            if (active)
            {
                // If the panel has already saved the gameplay state, that copy is reused; the live
                // values would be the panel's own unlocked state.
                overlayPreviousCursorLockState = showPanel && panelCursorCaptured
                    ? previousCursorLockState : Cursor.lockState;
                overlayPreviousCursorVisible = showPanel && panelCursorCaptured
                    ? previousCursorVisible : Cursor.visible;
                overlayCursorCaptured = true;
                if (state != null)
                {
                    overlayPreviousPlayerInputLocked = showPanel && panelStateCaptured
                        ? previousPlayerInputLocked : state.PlayerInputLocked;
                    overlayPreviousCameraLocked = showPanel && panelStateCaptured
                        ? previousCameraLocked : state.CameraLocked;
                    overlayPreviousGameCursorLocked = showPanel && panelStateCaptured
                        ? previousGameCursorLocked : state.CursorLocked;
                    overlayStateCaptured = true;
                }
                loadingOverlayInputActive = true;
                EnforceMultiplayerPanelInputStatePatch.Apply(state);
                return;
            }

            loadingOverlayInputActive = false;
            // Closing from Escape uses the game's resume path. Do not permit
            // that same frame's pause-menu toggle to reopen the block levels
            // "yet to complete, are you sure?" confirmation.
            bloodlinkEscapeConsumedFrame = UnityEngine.Time.frameCount;
            RequestGameplayInputRestore();
            // The level overlay's game state is popped before the saved locks are restored.
            if (state != null && state.IsStateActive(LevelOverlayStateKey))
                state.PopState(LevelOverlayStateKey);
            if (overlayStateCaptured && state != null)
                EnforceMultiplayerPanelInputStatePatch.Restore(state,
                    overlayPreviousPlayerInputLocked, overlayPreviousCameraLocked,
                    overlayPreviousGameCursorLocked);
            if (overlayCursorCaptured)
            {
                // With the panel still open, the cursor stays free; otherwise the state saved when
                // the overlay opened is restored.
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
            // Both capture flags are cleared so the next activation saves a fresh state.
            overlayCursorCaptured = false;
            overlayStateCaptured = false;
        }
    }
}
