/*
 * Runs the co-op plugin's main loop as a BepInEx plugin. Awake binds configuration, hooks network
 * and scene events and applies Harmony patches. Each frame, Update finds the local player and gun,
 * sends a movement snapshot to the network service, and then steps the enemy, projectile, door,
 * world, item and pickup sync helpers in a fixed order. It also manages the multiplayer panel and
 * the level-loading overlay, which save and restore cursor and game-state locks in two parallel
 * sets of fields. Remaining routines handle client position correction, the weapon inventory mask,
 * spectator poses and party revival after a team wipe.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.UI;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(10000)]
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "org.bloodlink.ultrakill.coop";
        private const string MultiplayerPanelStateKey = "bloodlink-multiplayer-panel";
        private const string LevelOverlayStateKey = "bloodlink-level-loading-overlay";
        public const string PluginName = "ULTRAKILL CO-OP: BLOODLINK";
        public const string PluginVersion = "0.114.0";

        private float nextManualResyncAt;
        private NewMovement localPlayer;
        /// <summary>
        /// Last sent position and its time, used on the next frame to measure actual velocity from
        /// displacement instead of trusting only the rigidbody velocity.
        /// </summary>
        private Vector3 previousNetworkPlayerPosition;
        private float previousNetworkPlayerPositionAt;
        private bool hasPreviousNetworkPlayerPosition;
        private GunControl localGun;
        private Vector2 startMissionScroll;

        private bool showPanel;
        /// <summary>
        /// Cursor and lock state saved when the panel opens; the panel*Captured flags say whether
        /// the saved values are valid to restore.
        /// </summary>
        private bool panelCursorCaptured;
        private CursorLockMode previousCursorLockState;
        private bool previousCursorVisible;
        private bool panelStateCaptured;
        private bool previousPlayerInputLocked;
        private bool previousCameraLocked;
        private bool previousGameCursorLocked;
        private bool loadingOverlayInputActive;
        /// <summary>
        /// Mirror of the panel capture fields for the loading overlay, kept separate so either
        /// modal can close without losing the state the other saved.
        /// </summary>
        private bool overlayCursorCaptured;
        private CursorLockMode overlayPreviousCursorLockState;
        private bool overlayPreviousCursorVisible;
        private bool overlayStateCaptured;
        private bool overlayPreviousPlayerInputLocked;
        private bool overlayPreviousCameraLocked;
        private bool overlayPreviousGameCursorLocked;
        private int menuTab;
        private Vector2 lobbyScroll;
        private Vector2 panelContentScroll;
        private Texture2D panelTexture;
        private Texture2D accentTexture;
        private Texture2D accentHoverTexture;
        private Texture2D fieldTexture;
        private Texture2D scrimTexture;
        private GUIStyle panelStyle;
        private GUIStyle scrimStyle;
        private GUIStyle titleStyle;
        private GUIStyle sectionStyle;
        private GUIStyle labelStyle;
        private GUIStyle statusStyle;
        private GUIStyle loadingStatusStyle;
        private GUIStyle hudTextStyle;
        private GUIStyle buttonStyle;
        private GUIStyle selectedTabStyle;
        private GUIStyle textFieldStyle;
        private ConfigEntry<string> primaryColorConfig;
        private ConfigEntry<string> secondaryColorConfig;
        private ConfigEntry<string> lightColorConfig;
        private ConfigEntry<int> glowIntensityConfig;
        private ConfigEntry<int> sessionDifficultyConfig;
        private ConfigEntry<int> cooperativeModeConfig;
        private ConfigEntry<bool> friendlyFireConfig;
        private bool remoteFriendlyFire;
        private ConfigEntry<KeyCode> teamMarkerKeyConfig;
        private ConfigEntry<KeyCode> menuKeyConfig;
        private ConfigEntry<string> relayProjectIdConfig;
        private bool relayStartPending;
        private string primaryColorText;
        private string secondaryColorText;
        private string lightColorText;
        /// <summary>
        /// Seconds that every connected player has been dead at once; it resets whenever anyone is
        /// alive.
        /// </summary>
        private float teamWipeTimer;
        private bool restartRequested;

        private float nextSyncDiagnosticsAt;
        private uint nextDamageRequestSequence;
        private uint nextPlayerVitalsRequestSequence;
        private uint nextTeamMarkerSequence;
        private uint nextSecretBonusSequence;
        private bool applyingAuthoritativeVitals;
        private PlayerLifecycleUpdate pendingLocalVitals;
        private bool pendingSceneVitalsReset;
        private Vector3 lastSafePlayerPosition;
        private string lastSafeSceneName;

        private bool hasLastSafePlayerPosition;
        private float lastSafePlayerAt;
        private float glitchEffectUntil;
        private uint glitchEffectSeed;
        /// <summary>
        /// Remaining client position offset from host reconciliation, applied a bounded step per
        /// frame by ApplyLocalPositionCorrection.
        /// </summary>
        private Vector3 pendingLocalPositionCorrection;
        private V1AppearancePreview appearancePreview;
        private int appearanceColorPart;
        private byte previewWeaponVariation;
        private string lastSceneName;
        private float nextMainMenuAttachAttempt;
        private float nextSceneStateBroadcastAt;
        private float nextPlayerVisualTemplateSearchAt;
        private float nextRemoteVisualWarningAt;
        private float nextAutomaticResyncAt;
        private int automaticResyncsRemaining;
        private bool automaticWorldResyncStarted;
        private float clientHitFeedbackUntil;
        private PlayerAnimations playerVisualTemplate;
        private bool loggedMainMenuFallback;
        private bool loggedPanelDraw;
        private bool loggedUpdate;
        private bool loggedOnGui;
        private bool loggedMenuProbe;
        private bool mainMenuVisible;
        private bool hasSavedRunInBackground;
        private bool previousRunInBackground;

        public static BloodlinkPlugin Instance { get; private set; }

        internal void LogRemoteAnimatorDiagnostics(string message)
        {
            Logger.LogInfo(message);
        }

        /// <summary>
        /// The host reads its own config; a client uses remoteFriendlyFire and ignores its local
        /// FriendlyFire setting.
        /// </summary>
        public bool FriendlyFireEnabled => network.IsHost ? friendlyFireConfig.Value : remoteFriendlyFire;
        public bool IsHost => network.IsHost;
        public bool IsConnected => network.IsConnected;
        internal bool HasActivePlayerMovement => localPlayer != null && localPlayer.rb != null;
        internal bool IsMultiplayerPanelOpen => showPanel;
        /// <summary>
        /// True while either modal (panel or loading overlay) owns input.
        /// </summary>
        internal bool IsUiInputLocked => showPanel || loadingOverlayInputActive;
        public NetworkService Network => network;
        /// <summary>0 Classic, 1 Balanced, 2 Chaos.</summary>
        public int CooperativeMode { get; private set; }

        private void Awake()
        {
            // Marks the root object as persistent so the plugin survives scene loads; Instance is
            // assigned right after.
            DontDestroyOnLoad(transform.root.gameObject);
            Logger.LogInfo("Bloodlink startup: Awake entered.");
            Instance = this;
            primaryColorConfig = Config.Bind("Appearance", "PrimaryColor", "#CC2F3D", "Main V1 armor color in #RRGGBB form.");
            secondaryColorConfig = Config.Bind("Appearance", "SecondaryColor", "#30343B", "Secondary V1 armor color in #RRGGBB form.");
            lightColorConfig = Config.Bind("Appearance", "LightColor", "#75D9FF", "V1 light/detail color in #RRGGBB form.");
            glowIntensityConfig = Config.Bind("Appearance", "GlowIntensity", 96, "V1 emission strength from 0 to 255.");
            sessionDifficultyConfig = Config.Bind("Multiplayer", "SessionDifficulty", 2,
                "Difficulty selected by the host for every level in the co-op session (0-4).");
            // Only the property is clamped and the config entry keeps its raw value: a stored 7
            // gives SessionDifficulty 4, and -1 gives 0.
            SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
            cooperativeModeConfig = Config.Bind("Multiplayer", "CooperativeMode", 0,
                "Enemy durability profile: 0 Classic, 1 Balanced, 2 Chaos.");
            // Same clamping as difficulty, into the 0 to 2 range.
            CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
            friendlyFireConfig = Config.Bind("Multiplayer", "FriendlyFire", false, "Allow teammates to damage one another. Controlled by the host.");
            teamMarkerKeyConfig = Config.Bind("Multiplayer", "TeamMarkerKey", KeyCode.G, "Key used to place a temporary marker for connected teammates.");
            menuKeyConfig = Config.Bind("Multiplayer", "MenuKey", KeyCode.F7, "Key used to open and close the Bloodlink multiplayer panel.");
            relayProjectIdConfig = Config.Bind(
                "Unity Relay",
                "ProjectId",
                "YOUR-UGS-PROJECT-ID",
                "Unity Gaming Services Project ID used for Relay rooms.");
            // Editable text copies of the colors are seeded from config before
            // UpdateAppearanceConfig derives the local appearance values.
            primaryColorText = primaryColorConfig.Value;
            secondaryColorText = secondaryColorConfig.Value;
            lightColorText = lightColorConfig.Value;
            UpdateAppearanceConfig();
            Logger.LogInfo($"Bloodlink startup: configuration initialized. Menu key: {menuKeyConfig.Value}.");
            // Subscriptions are made before any frame runs, so no network event that arrives in
            // the first Update is missed.
            network.StatusChanged += OnNetworkStatus;
            network.PlayerJoined += OnPlayerJoined;
            network.PlayerLeft += OnPlayerLeft;
            network.PlayerLifecycleChanged += OnPlayerLifecycleChanged;
            network.LocalPositionReconciled += OnLocalPositionReconciled;
            network.MessageReceived += OnNetworkMessage;
            // Unity does not raise sceneLoaded for a scene that is already loaded, so the starting
            // scene is recorded and primed by hand before the handlers subscribe.
            lastSceneName = SceneManager.GetActiveScene().name;
            SceneObjectIdentity.PrimeScene(SceneManager.GetActiveScene());
            sceneObjectStateSync.PrimeScene();
            weaponPickupSync.CaptureScene();
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Logger.LogInfo("Bloodlink startup: applying Harmony patches.");
            // All Harmony patches in this assembly are applied under the plugin GUID as the last
            // startup step.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("Bloodlink startup: Harmony patches applied.");
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Multiplayer bootstrap initialized.");
        }

        private void Update()
        {
            if (!loggedUpdate)
            {
                loggedUpdate = true;
                Logger.LogInfo($"Update active. Scene: '{SceneManager.GetActiveScene().name}'.");
            }
            // Lookups repeat every frame while the reference is null, so new player and gun
            // objects are found again after each scene change.
            if (localPlayer == null) localPlayer = FindObjectOfType<NewMovement>();
            if (localGun == null) localGun = FindObjectOfType<GunControl>();
            MuseumChessSession.Update(this);
            EncounterRecovery.ObserveBoss(this);

            UpdateFallRecovery();

            if (localPlayer != null)
            {
                if (network.IsHost)
                {
                    // On the host, the local health cap becomes the session maximum that later
                    // vitals resets use.
                    network.MaximumPlayerHealth = GetLocalPlayerHealthCap();
                }
                // One-time vitals reset after a scene change, done by the host only while
                // connected.
                if (pendingSceneVitalsReset && network.IsHost && network.IsConnected)
                {
                    if (localPlayer.dead)
                    {
                        localPlayer.Respawn();
                        if (localPlayer.rb != null) localPlayer.rb.velocity = Vector3.zero;
                    }
                    foreach (var snapshot in network.Players.Values)
                    {
                        if (snapshot == null) continue;
                        bool dead = (snapshot.MovementFlags & 4) != 0;
                        // The local player reports its own hp clamped to 0 to 200; a remote player
                        // flagged dead (bit 4) is restored to MaximumPlayerHealth; a living remote
                        // player keeps its snapshot health.
                        ushort health = snapshot.PlayerId == network.LocalPlayerId ? (ushort)Mathf.Clamp(localPlayer.hp, 0, 200) :
                            dead ? network.MaximumPlayerHealth : snapshot.Health;
                        network.SetAuthoritativePlayerVitals(snapshot.PlayerId, health, false);
                    }
                    pendingSceneVitalsReset = false;
                }
                UpdateAppearanceConfig();
                network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
                var localPosition = localPlayer.transform.position;
                var localVelocity = localPlayer.rb != null ? localPlayer.rb.velocity : Vector3.zero;
                float now = Time.unscaledTime;
                // Blends the rigidbody velocity with velocity measured from frame-to-frame
                // displacement. Movements under 0.03 units are ignored, and so are jumps faster
                // than 260 units per second: over 0.02 s any displacement above 5.2 units counts
                // as a teleport and is not blended.
                if (hasPreviousNetworkPlayerPosition)
                {
                    float elapsed = now - previousNetworkPlayerPositionAt;
                    Vector3 displacement = localPosition - previousNetworkPlayerPosition;
                    if (elapsed > 0.001f && displacement.sqrMagnitude > 0.0009f && displacement.sqrMagnitude <= 260f * 260f * elapsed * elapsed)
                    {
                        Vector3 measured = displacement / elapsed;
                        Vector3 reportedHorizontal = Vector3.ProjectOnPlane(localVelocity, Vector3.up);
                        Vector3 measuredHorizontal = Vector3.ProjectOnPlane(measured, Vector3.up);
                        // If the reported horizontal speed is under 0.5 the measured value is used
                        // outright; otherwise it lerps 65% toward measured. Reported (10,0,0) with
                        // measured (20,0,0) gives (16.5,0,0). Vertical velocity stays the
                        // rigidbody's.
                        Vector3 horizontal = reportedHorizontal.sqrMagnitude < 0.25f
                            ? measuredHorizontal
                            : Vector3.Lerp(reportedHorizontal, measuredHorizontal, 0.65f);
                        localVelocity = horizontal + Vector3.up * localVelocity.y;
                    }
                }
                // The baseline is updated every frame, even when the blend was skipped, so a
                // teleport affects only one measurement.
                previousNetworkPlayerPosition = localPosition;
                previousNetworkPlayerPositionAt = now;
                hasPreviousNetworkPlayerPosition = true;
                // Movement bit flags: 1 boost, 2 sliding, 4 dead, 8 grounded. Bit 4 is the dead
                // test used by the vitals reset and the team wipe check.
                byte flags = 0;
                if (localPlayer.boost) flags |= 1;
                if (localPlayer.sliding) flags |= 2;
                if (localPlayer.dead) flags |= 4;
                if (localPlayer.gc != null && localPlayer.gc.onGround) flags |= 8;
                // Without a gun the snapshot reports slot 1 and variation 0; a variation index is
                // clamped into a byte.
                byte slot = localGun != null ? WeaponInventoryPolicy.ToNetworkSlot(localGun.currentSlotIndex) : (byte)1;
                byte variation = localGun != null ? (byte)Mathf.Clamp(localGun.currentVariationIndex, 0, 255) : (byte)0;
                // Aim rotation comes from the camera when one exists, while the body rotation is
                // sent separately as the transform rotation.
                var localRotation = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation;
                string weaponName = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.name : string.Empty;
                var localWeaponIdentifier = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.GetComponent<WeaponIdentifier>() : null;
                network.Update(Time.unscaledDeltaTime, localPosition, localPlayer.transform.rotation, localVelocity, flags, slot, variation, localPlayer.hp, localRotation, weaponName, CaptureWeaponInventoryMask(), true, 0, 0f, localWeaponIdentifier != null && localWeaponIdentifier.alternateVersion);
            }
            else
            {
                // With no local player, the network still updates with appearance and a neutral
                // placeholder snapshot (slot 1, 100 hp, identity rotations) so the connection
                // keeps running in menus and between levels.
                UpdateAppearanceConfig();
                network.SetLocalAppearance(localPrimaryColor, localSecondaryColor, localLightColor, localGlowIntensity);
                network.Update(Time.unscaledDeltaTime, Vector3.zero, Quaternion.identity, Vector3.zero, 0, 1, 0, 100, Quaternion.identity, string.Empty, 0UL, false, 0, 0f, false);
            }
            // Correction runs after the snapshot for this frame has been sent, so the step it
            // applies goes out with the next snapshot.
            ApplyLocalPositionCorrection();
            SceneLoadPatch.Update();
            LevelExitCoordinator.Update(this);
            WaveIntegrityVerifier.Update(this);

            UpdateAutomaticWorldResync();

            // Overlay input locking follows the scene-load patch's overlay flag every frame,
            // before remote players and world sync are processed.
            SetLoadingOverlayInputState(SceneLoadPatch.ShowLoadingOverlay);
            SyncRemotePlayers();
            enemySync.Update(network, Time.unscaledDeltaTime);
            EnemyMeleeSync.Update(network);
            if (network.IsConnected && Time.unscaledTime >= nextSyncDiagnosticsAt)
            {
                nextSyncDiagnosticsAt = Time.unscaledTime + 5f;
                // Diagnostics are logged at most every 5 seconds, and only while connected.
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
            // The spectator may ask for a respawn once; ConsumeRespawnRequest clears it so the
            // request is sent a single time.
            if (spectator.ConsumeRespawnRequest()) RequestSpectatorRespawn();
            // Host vitals for a client are held in pendingLocalVitals until a local player exists,
            // then applied once and cleared.
            if (!network.IsHost && network.IsConnected && pendingLocalVitals != null && localPlayer != null)
            {
                var update = pendingLocalVitals;
                pendingLocalVitals = null;
                ApplyAuthoritativePlayerVitals(update);
            }
            UpdateTeamMarkers();
            UpdateTeamWipe();
            // Escape leaves the readiness screen only while the loading overlay owns input.
            if (loadingOverlayInputActive && Input.GetKeyDown(KeyCode.Escape))
            {
                ExitReadinessScreen();
            }
            if (Input.GetKeyDown(menuKeyConfig.Value)) ToggleMenuPanel();
            // Other plugins can reassert normal gameplay state while a multiplayer modal is visible.
            // Reapply the winning lock every frame instead of relying on transient state registration.
            if (showPanel || loadingOverlayInputActive)
            {
                EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
            }
            BroadcastAuthoritativeSceneState();
            EnsureMainMenuButton();
        }

        /// <summary>
        /// Opening the panel resets its content scroll to the top.
        /// </summary>
        private void ToggleMenuPanel()
        {
            SetPanelVisible(!showPanel);
            if (showPanel) panelContentScroll = Vector2.zero;
            Logger.LogInfo(showPanel ? "Bloodlink panel opened." : "Bloodlink panel closed.");
        }

        /// <summary>
        /// Saves cursor and game-state locks only on a hidden-to-visible change, so repeated calls
        /// never overwrite the saved state with the panel's own locked state.
        /// </summary>
        private void SetPanelVisible(bool visible)
        {
            if (visible && !showPanel)
            {
                previousCursorLockState = Cursor.lockState;
                previousCursorVisible = Cursor.visible;
                panelCursorCaptured = true;
                var gameState = GameStateManager.Instance;
                if (gameState != null)
                {
                    previousPlayerInputLocked = gameState.PlayerInputLocked;
                    previousCameraLocked = gameState.CameraLocked;
                    previousGameCursorLocked = gameState.CursorLocked;
                    panelStateCaptured = true;
                }
            }
            showPanel = visible;
            var manager = GameStateManager.Instance;
            // Register highest-priority UI locks while the modal is visible.
            if (manager != null && visible)
            {
                // The state is registered at int.MaxValue priority and only if absent, so
                // reopening never stacks duplicate states.
                if (!manager.IsStateActive(MultiplayerPanelStateKey))
                {
                    manager.RegisterState(new GameState(MultiplayerPanelStateKey, gameObject)
                    {
                        priority = int.MaxValue,
                        cursorLock = LockMode.Unlock,
                        cameraInputLock = LockMode.Lock,
                        playerInputLock = LockMode.Lock
                    });
                }
            }
            else if (manager != null && manager.IsStateActive(MultiplayerPanelStateKey))
            {
                manager.PopState(MultiplayerPanelStateKey);
            }
            // The cursor is forced free while visible. On hide, the saved locks and cursor are
            // restored only if they were captured, and then the capture flags are cleared.
            if (visible)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (panelCursorCaptured)
            {
                if (panelStateCaptured && manager != null)
                {
                    EnforceMultiplayerPanelInputStatePatch.Restore(
                        manager,
                        previousPlayerInputLocked,
                        previousCameraLocked,
                        previousGameCursorLocked);
                }
                Cursor.lockState = previousCursorLockState;
                Cursor.visible = previousCursorVisible;
                panelCursorCaptured = false;
                panelStateCaptured = false;
            }
        }

        /// <summary>
        /// Keeps the readiness overlay modal for the complete level transition.
        /// </summary>
        private void SetLoadingOverlayInputState(bool active)
        {
            // With no change, the call only reapplies the locks while active; capture and restore
            // happen only on a real change.
            if (active == loadingOverlayInputActive)
            {
                if (active) EnforceMultiplayerPanelInputStatePatch.Apply(GameStateManager.Instance);
                return;
            }
            var manager = GameStateManager.Instance;
            if (active)
            {
                // Cursor and lock state are saved before the overlay state is registered, so the
                // saved values are the pre-overlay ones.
                overlayPreviousCursorLockState = Cursor.lockState;
                overlayPreviousCursorVisible = Cursor.visible;
                overlayCursorCaptured = true;
                if (manager != null)
                {
                    overlayPreviousPlayerInputLocked = manager.PlayerInputLocked;
                    overlayPreviousCameraLocked = manager.CameraLocked;
                    overlayPreviousGameCursorLocked = manager.CursorLocked;
                    overlayStateCaptured = true;
                    if (!manager.IsStateActive(LevelOverlayStateKey))
                    {
                        manager.RegisterState(new GameState(LevelOverlayStateKey, gameObject)
                        {
                            priority = int.MaxValue,
                            cursorLock = LockMode.Unlock,
                            cameraInputLock = LockMode.Lock,
                            playerInputLock = LockMode.Lock
                        });
                    }
                }
                loadingOverlayInputActive = true;
                EnforceMultiplayerPanelInputStatePatch.Apply(manager);
            }
            else
            {
                // The flag is cleared first, then the overlay state is popped and the saved
                // game-state locks are restored.
                loadingOverlayInputActive = false;
                if (manager != null && manager.IsStateActive(LevelOverlayStateKey))
                {
                    manager.PopState(LevelOverlayStateKey);
                }
                if (overlayStateCaptured && manager != null)
                {
                    EnforceMultiplayerPanelInputStatePatch.Restore(
                        manager,
                        overlayPreviousPlayerInputLocked,
                        overlayPreviousCameraLocked,
                        overlayPreviousGameCursorLocked);
                }
                if (overlayCursorCaptured)
                {
                    // If the panel is still open when the overlay ends, the cursor stays free
                    // instead of going back to the overlay's saved state, which could lock it
                    // under an open panel.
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
                overlayCursorCaptured = false;
                overlayStateCaptured = false;
            }
        }

        private void EnsureMainMenuButton()
        {
            // Probes at most every 0.5 seconds, since each probe searches the scene with
            // FindObjectOfType.
            if (Time.unscaledTime < nextMainMenuAttachAttempt) return;
            nextMainMenuAttachAttempt = Time.unscaledTime + 0.5f;
            string sceneName = SceneManager.GetActiveScene().name;
            var menu = FindObjectOfType<MainMenuAgony>();
            var options = MonoSingleton<OptionsManager>.Instance;
            bool mainMenuFlag = options != null && options.mainMenu;
            // Any of three signals marks the main menu visible, but a button is attached only when
            // a MainMenuAgony object actually exists to host it.
            mainMenuVisible = menu != null || mainMenuFlag ||
                String.Equals(sceneName, "Main Menu", StringComparison.OrdinalIgnoreCase);
            if (!loggedMenuProbe)
            {
                loggedMenuProbe = true;
                Logger.LogInfo($"Menu probe: scene='{sceneName}', MainMenuAgony={menu != null}, options.mainMenu={mainMenuFlag}.");
            }
            if (!mainMenuVisible || menu == null)
            {
                return;
            }
            // The GetComponent check makes attaching idempotent, so the button is added once per
            // menu object.
            if (menu.GetComponent<MainMenuMultiplayerButton>() != null) return;
            menu.gameObject.AddComponent<MainMenuMultiplayerButton>();
            LogMainMenuInjected();
        }

        // Runs after gameplay camera scripts.
        private void LateUpdate()
        {
            // LateUpdate runs after the frame's Update calls, so the spectator positions its view
            // after gameplay has moved.
            spectator.LateUpdate(localPlayer, network);
        }

        /// <summary>
        /// Returns the rendered remote view's position when one exists, otherwise the last network
        /// snapshot position; an unknown id gives Vector3.zero and false.
        /// </summary>
        internal bool TryGetSpectatorPose(uint playerId, out Vector3 position)
        {
            if (remoteViews.TryGetValue(playerId, out var view) && view != null)
            {
                position = view.transform.position;
                return true;
            }
            if (network.Players.TryGetValue(playerId, out var snapshot))
            {
                position = snapshot.Position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }
        /// <summary>
        /// Packs owned weapons into a mask covering at most 6 slots and 8 variations per slot. Slot
        /// indexes are passed 1-based, so slots[0][2] is added as slot 1, variation 2. No gun or
        /// slot list gives 0.
        /// </summary>
        private ulong CaptureWeaponInventoryMask()
        {
            if (localGun == null || localGun.slots == null) return 0UL;
            ulong captured = 0UL;
            int slotLimit = Math.Min(6, localGun.slots.Count);
            for (int slotIndex = 0; slotIndex < slotLimit; slotIndex++)
            {
                var slot = localGun.slots[slotIndex];
                if (slot == null) continue;
                int variationLimit = Math.Min(8, slot.Count);
                for (int variationIndex = 0; variationIndex < variationLimit; variationIndex++)
                {
                    if (slot[variationIndex] != null)
                    {
                        captured = WeaponInventoryPolicy.Add(captured, (byte)(slotIndex + 1), (byte)variationIndex);
                    }
                }
            }
            return captured;
        }

        /// <summary>
        /// Client-only handler that stores a host correction only when the scene snapshot sync is
        /// ready and the correction policy accepts its size.
        /// </summary>
        private void OnLocalPositionReconciled(PlayerSnapshot authoritative, Vector3 correction)
        {
            if (network.IsHost || authoritative == null || !network.SceneSnapshotSyncReady) return;
            if (!PlayerPositionCorrectionPolicy.ShouldCorrect(correction.sqrMagnitude)) return;
            var clamped = correction;
            const float maximumCorrection = 8f;
            // Corrections that are NaN, infinite or longer than 8 units clear the pending offset
            // instead of being stored.
            if (float.IsNaN(clamped.sqrMagnitude) || float.IsInfinity(clamped.sqrMagnitude) || clamped.sqrMagnitude > maximumCorrection * maximumCorrection)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }
            pendingLocalPositionCorrection = clamped;
        }

        /// <summary>
        /// Changing readiness always drops any pending correction, so an offset from one scene
        /// state is never applied in another.
        /// </summary>
        internal void SetSceneSnapshotSyncReady(bool ready)
        {
            pendingLocalPositionCorrection = Vector3.zero;
            network.SetSceneSnapshotSyncReady(ready);
        }

        private void ApplyLocalPositionCorrection()
        {
            if (network.IsHost || localPlayer == null) return;
            // While sync is not ready, pending corrections are discarded rather than held.
            if (!network.SceneSnapshotSyncReady)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }
            // Offsets under 0.01 units are treated as done.
            if (pendingLocalPositionCorrection.sqrMagnitude < 0.0001f) return;
            var step = pendingLocalPositionCorrection;
            const float maximumPendingCorrection = 8f;
            if (float.IsNaN(step.sqrMagnitude) || float.IsInfinity(step.sqrMagnitude) || step.sqrMagnitude > maximumPendingCorrection * maximumPendingCorrection)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }
            // Moves at most the policy's per-frame step and subtracts that step from the pending
            // offset, spreading a large correction over several frames instead of snapping.
            step = Vector3.ClampMagnitude(step, PlayerPositionCorrectionPolicy.MaximumStep(Time.unscaledDeltaTime));
            pendingLocalPositionCorrection -= step;
            // Moves the rigidbody when there is one, else the transform, then reports the applied
            // step to the network service.
            if (localPlayer.rb != null)
            {
                localPlayer.rb.position += step;
            }
            else
            {
                localPlayer.transform.position += step;
            }
            network.RecordAppliedPositionCorrection(step);
        }

        private void UpdateTeamWipe()
        {
            // Only the host, while connected, with its own player dead, runs wipe detection;
            // otherwise the timer resets, and restartRequested clears once the local player is
            // alive again.
            if (!network.IsHost || !network.IsConnected || localPlayer == null || !localPlayer.dead)
            {
                teamWipeTimer = 0f;
                if (localPlayer != null && !localPlayer.dead) restartRequested = false;
                return;
            }
            // An empty player table never counts as a wipe, and restartRequested blocks a second
            // revive until the host is alive again.
            if (restartRequested || network.Players.Count == 0) return;
            // Every entry in the player table, the local one included, must have dead bit 4 set.
            bool everyoneDead = System.Linq.Enumerable.All(network.Players.Values, player => (player.MovementFlags & 4) != 0);
            if (!everyoneDead)
            {
                teamWipeTimer = 0f;
                return;
            }
            teamWipeTimer += Time.unscaledDeltaTime;
            // All players must stay dead for 2.5 seconds in a row while a scene is current; a
            // single living frame resets the timer.
            if (teamWipeTimer < 2.5f || string.IsNullOrEmpty(SceneHelper.CurrentScene)) return;
            restartRequested = true;
            Logger.LogInfo("All connected players are dead; reviving the party without rebuilding the level.");
            // The host revives through the spectator respawn path, and each dead remote player
            // gets full MaximumPlayerHealth; the level is not reloaded.
            RequestSpectatorRespawn();
            // Iterates an array copy of the values, so changes to the player table during the loop
            // cannot break enumeration.
            foreach (var player in System.Linq.Enumerable.ToArray(network.Players.Values))
            {
                if (player.PlayerId == network.LocalPlayerId) continue;
                if ((player.MovementFlags & 4) != 0) network.SetAuthoritativePlayerVitals(player.PlayerId, network.MaximumPlayerHealth, false);
            }
        }
    }
}
