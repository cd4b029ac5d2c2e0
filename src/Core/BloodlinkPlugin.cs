/*
 * Handles arena-completion notices and the local free-fly "cinema" camera, with the F8
 * replay-recording toggle and the plugin's shared state fields. NotifyArenaReleased packs the
 * active scene name and a door count into a small reliable message, broadcasts it, and runs the
 * same payload through ReceiveArenaReleased so the sender's chat matches what peers see.
 * UpdateCinemaShortcuts first drains finished replay writes, then reads keys to start or stop the
 * cinema camera and to toggle recording. BeginCinemaCamera saves the player camera, controller,
 * movement, rigidbody, cursor and canvas state into the cinema fields. TickCinemaCamera moves the
 * detached camera while it is active, and EndCinemaCamera puts every saved value back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.ResourceManagement.AsyncOperations;
using Newtonsoft.Json.Linq;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Replays;
using ULTRAKILL.Bloodlink.UI;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace ULTRAKILL.Bloodlink.Core
{
    [DefaultExecutionOrder(10000)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A non-null cinemaCamera is the only marker that the free-fly camera is active.
        /// TickCinemaCamera returns at once while it is null, and UpdateCinemaShortcuts sends
        /// Escape and F6 to EndCinemaCamera while it is set.
        /// </summary>
        private Camera cinemaCamera;
        /// <summary>
        /// Parent of the camera before BeginCinemaCamera detached it. EndCinemaCamera re-parents
        /// the camera here with cinemaLocalPosition and cinemaLocalRotation to return it to its
        /// original mount.
        /// </summary>
        private Transform cinemaParent;
        /// <summary>
        /// cinemaLocalPosition is the saved pose for restoring. cinemaPosition, cinemaVelocity and
        /// cinemaAngles are the live free-fly state that TickCinemaCamera advances and writes to
        /// the camera.
        /// </summary>
        private Vector3 cinemaLocalPosition, cinemaPosition, cinemaVelocity, cinemaAngles;
        /// <summary>
        /// cinemaRotation is the smoothed rotation that eases toward
        /// Quaternion.Euler(cinemaAngles). cinemaLocalRotation is only read back by
        /// EndCinemaCamera.
        /// </summary>
        private Quaternion cinemaLocalRotation, cinemaRotation;
        /// <summary>
        /// Field of view saved at start. Scroll input changes the camera's live value, and
        /// EndCinemaCamera puts this one back.
        /// </summary>
        private float cinemaFov;
        /// <summary>
        /// Enabled flags of the controller and movement, plus the rigidbody's isKinematic and
        /// useGravity, as they were at start. BeginCinemaCamera changes only isKinematic, but
        /// EndCinemaCamera writes both back.
        /// </summary>
        private bool cinemaControllerEnabled, cinemaMovementEnabled, cinemaKinematic, cinemaGravity;
        private Rigidbody cinemaBody;
        private CameraController cinemaController;
        private NewMovement cinemaMovement;
        /// <summary>
        /// Cursor lock mode at start. EndCinemaCamera restores it, together with
        /// cinemaCursorVisible, only when a cinema session was actually active.
        /// </summary>
        private CursorLockMode cinemaCursor;
        /// <summary>
        /// cinemaHideControls is reset to false by BeginCinemaCamera and flipped by F10 in
        /// TickCinemaCamera.
        /// </summary>
        private bool cinemaCursorVisible, cinemaHideControls;
        private ConfigEntry<int> gameModeConfig;
        private ConfigEntry<string> languageConfig;
        private ConfigEntry<float> hudMotionConfig;
        private byte remoteGameMode;
        private ChessManager positionedChessBoard;
        private bool chessPlayerPositioned;
        private bool chessSceneInitialized;
        private float nextChessPositionAttempt;
        private uint chessArrivalToken;
        private PartyRestartData partyRestart;
        private Coroutine partyRestartCoroutine;
        private bool partyRestartInProgress;
        private bool partyNativeReset;
        private bool checkpointReviveAuthorized;
        private bool partyResetPrepared;
        private bool partyReloadFromStart;
        private bool pendingCoopInputActivation;
        private int partyReloadOldHandle;
        private float partyRestartAt;
        private float partyRestartReadyRetry;
        private uint completedPartyRestart;
        private float nextMenuRestart;
        /// <summary>
        /// PluginGuid, PluginName and PluginVersion feed the BepInPlugin attribute on this class,
        /// so changing the GUID makes BepInEx treat the plugin as a different one.
        /// </summary>
        public const string PluginGuid = "org.bloodlink.ultrakill.coop";
        private const string MultiplayerPanelStateKey = "bloodlink-multiplayer-panel";
        private const string LevelOverlayStateKey = "bloodlink-level-loading-overlay";
        public const string PluginName = "ULTRAKILL CO-OP: BLOODLINK";
        public const string PluginVersion = "0.153.25";
        private float nextManualResyncAt;
        private SecretBonusLocation pendingClientSecretBonus;
        private float pendingClientSecretBonusNextAt;
        private float pendingClientSecretBonusExpiresAt;
        private NewMovement localPlayer;
        private Vector3 previousNetworkPlayerPosition;
        private float previousNetworkPlayerPositionAt;
        private bool hasPreviousNetworkPlayerPosition;
        private GunControl localGun;
        /// <summary>
        /// While showPanel, chatTyping or loadingOverlayInputActive is set, UpdateCinemaShortcuts
        /// ignores F6 and F8, and TickCinemaCamera stops reading movement and look input.
        /// </summary>
        private bool showPanel;
        private bool panelCursorCaptured;
        private CursorLockMode previousCursorLockState;
        private bool previousCursorVisible;
        private bool panelStateCaptured;
        private bool previousPlayerInputLocked;
        private bool previousCameraLocked;
        private bool previousGameCursorLocked;
        private bool loadingOverlayInputActive;
        private bool overlayCursorCaptured;
        private CursorLockMode overlayPreviousCursorLockState;
        private bool overlayPreviousCursorVisible;
        private bool overlayStateCaptured;
        private bool overlayPreviousPlayerInputLocked;
        private bool overlayPreviousCameraLocked;
        private bool overlayPreviousGameCursorLocked;
        private Texture2D panelTexture;
        private Texture2D accentTexture;
        private Texture2D accentHoverTexture;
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
        private ConfigEntry<bool> performanceTracingConfig;
        private ConfigEntry<int> glowIntensityConfig;
        private ConfigEntry<string> primaryColorConfig, secondaryColorConfig, lightColorConfig;
        private ConfigEntry<int> sessionDifficultyConfig, cooperativeModeConfig;
        private ConfigEntry<bool> friendlyFireConfig;
        private bool remoteFriendlyFire;
        private ConfigEntry<KeyCode> teamMarkerKeyConfig, menuKeyConfig;
        private bool steamStartPending;
        private string primaryColorText, secondaryColorText, lightColorText;
        private float teamWipeTimer;
        private bool restartRequested;
        private float nextSyncDiagnosticsAt;
        private uint nextDamageRequestSequence, nextPlayerVitalsRequestSequence,
            nextTeamMarkerSequence, nextSecretBonusSequence;
        private bool applyingAuthoritativeVitals;
        private PlayerLifecycleUpdate pendingLocalVitals;
        private bool pendingSceneVitalsReset;
        private Vector3 lastSafePlayerPosition;
        private string lastSafeSceneName;
        private bool hasLastSafePlayerPosition;
        private float lastSafePlayerAt;
        private float glitchEffectUntil;
        private uint glitchEffectSeed;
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
        private bool loggedUpdate;
        private bool loggedOnGui;
        private bool loggedMenuProbe;
        private bool mainMenuVisible;
        private bool hasSavedRunInBackground;
        private bool previousRunInBackground;
        private bool previouslyConnected;
        private bool allowClientCheats;
        private bool localGodCheat, localNoclipCheat, localFlyCheat;
        private SteamRuntime steamRuntime;
        private SteamLobbyService steamLobbies;
        private bool steamSearchPending, steamMetadataPending;
        private bool pendingHostScreenAfterJoin;
        private string steamMetadataSignature;
        private float nextSteamMetadata;
        private int steamSearchGeneration;
        private int steamOperationGeneration;

        private const int terminalConnection = 0;
        /// <summary>
        /// Flipped by F8 in UpdateCinemaShortcuts. Turning it off calls StopReplayRecording, and
        /// turning it on clears the recording fault state.
        /// </summary>
        private ConfigEntry<bool> replayRecordingEnabled;
        private float replayNextCameraPublish;
        private ConfigEntry<bool> replayDetailedCapture;
        private ReplayFrameWriter replayWriter;
        private ReplayInfo replayInfo;
        private string replayDirectory, replayScene, replayLoadScene;
        private float replayStarted, replayNextSample, replayNextScan, replayLastMetadata;
        private ReplayFileReader replayReader;
        private int replayQueuedFrames;
        private float replayLastAcceptedTime;
        private ReplayFrame replayA, replayB;
        private Camera replayCamera;
        /// <summary>
        /// While replayActive or replayLoading is set, UpdateCinemaShortcuts returns before reading
        /// any key, so the cinema camera and the F8 toggle cannot run during replay playback.
        /// </summary>
        private bool replayActive, replayLoading, replayPaused, replayMouse,
            replayHideControls, replayExitRequested;
        private float replayClock, replayLoadStarted;
        private float replayPreviousScale, replayNextCameraDiagnostics;
        private Vector3 replayFreeAngles;
        private Vector3 replayCameraVelocity;
        /// <summary>
        /// replayRecordingFault and replayFaultScene are cleared when F8 re-enables recording.
        /// </summary>
        private bool replayRecordingFault;
        private string replayFaultScene;
        private ReplayPlaybackFrames replayFrames;
        private bool replayBuffering;
        private IncrementalTreeWalk<Transform> replayDiscovery;
        private int replayDiscoveryScene;
        private bool replayInitialDiscoveryDone;
        private Material replayTraceMaterial;
        private bool replaySeeking;
        private float replayNextMotionSample;
        private Canvas replayFriendHudCanvas;
        private HealthBar replayFriendHealthTemplate;
        private TMP_FontAsset replayFriendFont;
        private float replayNextFriendHud;
        private int replayIgnoreMouseUntil;
        private bool replayTimelineDragging;
        private int replayTimelineControl;
        private int replayPointerHotControl;
        private Vector2 replayPointerInPanel;
        private Rect replayControlsArea;
        private ReplayLoadStage replayLoadStage;
        private int replayObservedFrame;
        private int replaySceneBeforeLoad;
        private Camera replayHudCamera;
        private Vector3 replayNativeHudRestPosition;
        private PlayerAnimations replayPlayerTemplate;
        private Camera replayNativeCamera;
        private int replayMainCameraPreCull;
        private int replayMainCameraPostRender;
        private Canvas replayPovIdentityCanvas;
        private RawImage replayPovIdentityAvatar;
        private TMP_Text replayPovIdentityName, replayPovIdentityWeapon,
            replayPovIdentityNotice, replayPovIdentityHealth;
        private Image replayPovIdentityHealthFill;
        private GameObject replayPovViewmodel;
        private PlayerAnimations replayPovViewmodelTemplate;
        private string replayPovViewmodelName;
        private bool replayPovViewmodelUnavailable;
        private byte replayPovViewmodelVariation;
        private bool replayPovViewmodelAlternate;
        private Vector3 replayPovViewmodelRestPosition;
        private Quaternion replayPovViewmodelRestRotation;
        private float replayPovViewmodelRecoilUntil;
        private float replayPovSwayPhase;
        private ulong replayPovAvatarSteamId;
        private int replayAvatarGeneration;
        private bool replayPrefabIndexReady;
        private string replaySessionId;
        private int replaySegmentIndex;
        private float replayPendingStart;
        private bool replayResumePaused;
        private string replayAssetDirectory;
        private string replayPlaybackDirectory;
        private bool appearancePaletteEditing;
        private SteamLobbyService chatSource;
        private bool chatTyping, chatPlayerLock, chatCameraLock, chatCursorLock,
            chatCursorVisible;
        private CursorLockMode chatCursorMode;
        private float chatNextSend;
        private ConfigEntry<KeyCode> chatKeyConfig;
        private bool chatRebinding;
        private RectTransform chatHud;
        private RectTransform chatAnimatedPanel;
        private CanvasGroup chatAnimationGroup;
        private float chatReveal;
        private const float ChatDisplaySeconds = 2.8f;
        private TMP_Text chatHistory;
        private RectTransform chatInput;
        private TMP_Text chatDraftLabel, chatPlaceholder;
        private RectTransform chatViewport, chatScrollTrack, chatScrollHandle;
        private bool chatDraggingScroll;
        private const float ChatTextWidth = 590f;
        private float nextChatHudSearch;
        private bool nativeResumeRequested;
        private OptionsManager nativeResumeSource;
        private const float NativeCanvasFallbackDistance = 4f;
        private Canvas nativeInfoCanvas;
        private RectTransform nativeCanvasRect;
        private Camera nativeHudCamera;
        private float nativeBobPhase;
        private Vector3 nativeBobOffset;
        private Image nativeStatusPanel, nativeNextPanel, nativeNextImage;
        private TMP_Text nativeStatusTitle, nativeStatusDetail, nativeNextTitle, nativeNextName, nativeNextState;
        private RectTransform nativeNextCardRect, nativeNextGunRect, nativeNextSpeedRect, nativeNextHealthRect;
        private HealthBar nativeHealthTemplate;
        private Image nativePanelTemplate;
        private TMP_FontAsset nativeInfoFont;
        private float nativeInfoNext, nativeInfoRetry;
        private GameObject terminalReadinessRoot;
        private TMP_Text terminalReadinessStatus;
        private GameObject terminalRestartRoot;
        private TMP_Text terminalRestartStatus;
        private float nextRestartLabel;
        private Button terminalReadyButton, terminalCancelLoadButton;
        private RectTransform nativeFriendSource;
        /// <summary>
        /// terminalCanvas is the one canvas BeginCinemaCamera leaves visible when it hides the
        /// player scene's canvases.
        /// </summary>
        private GameObject terminalBank, terminalCanvas, terminalPage, terminalModal, terminalMainMenu;
        private Button terminalTemplate;
        private TMP_FontAsset terminalFont;
        private TMP_Text terminalStatus, terminalHeader, terminalMission, terminalPreviewStatus, terminalModalError;
        private RawImage terminalPreview;
        private Image terminalPanelImage;
        private RectTransform terminalPanel, terminalRoomList;
        private float terminalNextRefresh, terminalNextRender;
        private bool terminalMenuWasActive;
        private CanvasGroup terminalPageGroup;
        private GameObject terminalPreviousSelection;
        private bool terminalModalFocused;
        private ConfigEntry<float> terminalOpacityConfig, terminalFontScaleConfig;
        private AsyncOperationHandle<GameObject> terminalPreviewAsset;
        private bool terminalPreviewLoadStarted;
        private float terminalNextPreviewAttempt;
        private string terminalPreviewError;
        private Button terminalPreviewRetry;
        private EventSystem terminalEventSystem;
        private NativeTerminalPointerModule terminalInputModule;
        private EventSystem terminalPreviousEventSystem;
        private bool terminalInputLogged, terminalInputCaptured;
        private ConfigEntry<float> terminalMovementSpeedConfig;
        private NewMovement terminalMovementTarget;
        private float terminalBaseWalkSpeed;
        private GUIStyle spectatorTitleStyle, spectatorNameStyle, spectatorHintStyle, spectatorButtonStyle;
        private Font spectatorStyleFont;
        private float spectatorStyleScale;
        private RectTransform terminalRosterContent;
        private GUIStyle replayStatusTitle, replayStatusLine, replayStatusSmall;
        private Image terminalMapImage;
        private Sprite nextLevelPreview;
        private string nextLevelScene, nextLevelNumber, nextLevelName, nextLevelState;
        private float nextLevelRefreshAt, nextLevelPreviewRetry;
        private string networkNextDestination, networkNextDestinationScene;
        private float networkNextDestinationAt;
        private string nextDestinationPublished;
        private float nextDestinationLastPublishAt;
        internal const float NextDestinationFreshness = 6f;
        private float destinationRankSearch;
        private float predictionScanAt;
        private float terminalNextProfiles;
        private int terminalProfileGeneration;
        private const int VoiceSampleRate = 24000;
        private ConfigEntry<bool> voiceEnabled, voiceProximity, voiceOpenMicrophone;
        private ConfigEntry<float> voiceVolume;
        private ConfigEntry<KeyCode> voiceKey;
        private ConfigEntry<string> voiceMicrophone, voiceOutputDevice, voiceOutputName;
        private bool voiceRecording, voiceOwnsRate, voiceFault, voiceRebinding, voiceSpeaking,
            voiceMonitorActive, voiceOutputChanged;
        private VoiceBackend voiceBackend;
        private uint voiceSequence, previousVoiceRate;
        private float nextVoiceEnvironment, voiceFaultRetryAt, voiceSpeakStartedAt,
            voiceLastSentAt, voiceLastReceiveLogAt, voiceMonitorUntil;
        private int voiceSentFrames, voiceReceivedFrames;
        private string lastValidatedVoiceMicrophone;
        /// <summary>
        /// Door count travels as two bytes after the scene name: [name length][UTF-8 name][count
        /// low][count high]. For example, a 9-byte scene name and 300 doors give a 12-byte payload
        /// ending 44, 1, since 300 = 1·256 + 44.
        /// </summary>
        internal void NotifyArenaReleased(int doors)
        {
            var sceneBytes = Encoding.UTF8.GetBytes(SceneManager.GetActiveScene().name);
            // One length byte could hold up to 255, but the receiver rejects names over 64 bytes.
            // An empty or longer name sends nothing at all.
            if (sceneBytes.Length == 0 || sceneBytes.Length > 64) return;
            var payload = new byte[sceneBytes.Length + 3];
            payload[0] = (byte)sceneBytes.Length;
            Buffer.BlockCopy(sceneBytes, 0, payload, 1, sceneBytes.Length);
            // Clamping to 0..1024 keeps the value inside 16 bits and inside the range
            // ReceiveArenaReleased accepts. A negative count becomes 0, and 5000 becomes 1024.
            int value = Math.Min(1024, Math.Max(0, doors));
            payload[payload.Length - 2] = (byte)value;
            payload[payload.Length - 1] = (byte)(value >> 8);
            network.BroadcastReliable(MessageType.ArenaReleased, payload);
            // The local player reads the same payload through the receive path. The scene was just
            // taken from the active scene, so the scene check there passes and the chat line also
            // shows on the sender.
            ReceiveArenaReleased(payload);
        }

        /// <summary>
        /// Shared by the local call in NotifyArenaReleased and, through the name match, by incoming
        /// ArenaReleased messages. Malformed input throws InvalidDataException rather than
        /// returning quietly.
        /// </summary>
        private void ReceiveArenaReleased(byte[] payload)
        {
            // The first byte must be 1..64 and equal the name length exactly, so a payload with
            // extra or missing bytes is rejected. The shortest valid message is 4 bytes, a
            // one-byte name plus two count bytes.
            if (payload == null || payload.Length < 4 || payload[0] == 0 ||
                payload[0] > 64 || payload.Length != payload[0] + 3)
                throw new InvalidDataException("Invalid arena notice.");
            // The UTF8Encoding built with throwOnInvalidBytes set throws on invalid byte sequences
            // instead of substituting replacement characters.
            string scene = new UTF8Encoding(false, true).GetString(payload, 1, payload[0]);
            // Rebuilds the count little-endian, low byte first, matching the layout written by
            // NotifyArenaReleased.
            int doors = payload[payload.Length - 2] | payload[payload.Length - 1] << 8;
            if (doors > 1024) throw new InvalidDataException("Invalid gate count.");
            // A notice for another scene, such as one from a peer still in the previous level, is
            // dropped without error. The compare is ordinal, so case differences count as
            // different scenes.
            if (!string.Equals(scene, SceneManager.GetActiveScene().name,
                               StringComparison.Ordinal)) return;
            // The first argument is the chat key, followed by the English and Portuguese texts.
            AddSystemChat("arena-repaired",
                "COMBAT COMPLETE. RELEASING ROOM DOORS: " + doors,
                "COMBATE CONCLUIDO. LIBERANDO AS PORTAS DA SALA: " + doors);
        }
        /// <summary>
        /// Also collects finished replay writes on each call, before any key handling, so a save
        /// error is reported even while a replay is active.
        /// </summary>
        private void UpdateCinemaShortcuts()
        {
            // Walks backward so that RemoveAt(i) does not shift entries that have not been visited
            // yet. Unfinished writes stay in the list for a later call.
            for (int i = finishingReplayWrites.Count - 1; i >= 0; i--)
            {
                if (!finishingReplayWrites[i].IsFinished) continue;
                Exception error = finishingReplayWrites[i].Error;
                if (error != null)
                {
                    Logger.LogError("Replay save: " + error);
                    AddSystemChat("replay-save-failed",
                        "REPLAY SAVE FAILED: " + error.Message,
                        "FALHA AO SALVAR REPLAY: " + error.Message);
                }
                // Each finished entry is removed whether it failed or not, so its error is logged
                // and announced once.
                finishingReplayWrites.RemoveAt(i);
            }
            if (replayActive || replayLoading) return;
            if (cinemaCamera != null && (Input.GetKeyDown(KeyCode.Escape) ||
                                         Input.GetKeyDown(KeyCode.F6)))
            {
                // Stamps the current frame in bloodlinkEscapeConsumedFrame as the frame where
                // Escape was used up. The return below stops the same F6 press from reaching
                // BeginCinemaCamera at the end and reopening the camera, and no F8 is read in that
                // frame.
                bloodlinkEscapeConsumedFrame = Time.frameCount;
                EndCinemaCamera();
                return;
            }
            if (chatTyping || showPanel || loadingOverlayInputActive) return;
            if (Input.GetKeyDown(KeyCode.F8))
            {
                EnsureReplayConfiguration();
                replayRecordingEnabled.Value = !replayRecordingEnabled.Value;
                if (!replayRecordingEnabled.Value) StopReplayRecording();
                else
                {
                    // Clears the stored fault and error text so that an earlier recording failure
                    // does not keep the newly enabled recording stopped.
                    replayRecordingFault = false; replayFaultScene = null; replayError = "";
                }
                AddSystemChat("cinema-record",
                    replayRecordingEnabled.Value
                        ? "REPLAY RECORDING ENABLED. F8 TO STOP."
                        : "REPLAY RECORDING STOPPED.",
                    replayRecordingEnabled.Value
                        ? "GRAVACAO DE REPLAY ATIVADA. F8 PARA PARAR."
                        : "GRAVACAO DE REPLAY ENCERRADA.");
            }
            // The earlier branch returns whenever the camera is already active, so this line only
            // starts a new session.
            if (Input.GetKeyDown(KeyCode.F6)) BeginCinemaCamera();
        }

        /// <summary>
        /// Refuses to start while spectating, paused or frozen, dead, at level end, during a
        /// pending or running scene load, at zero time scale, or when the player's camera
        /// controller or camera is missing.
        /// </summary>
        private void BeginCinemaCamera()
        {
            OptionsManager options;
            if (spectator.IsActive || (MonoSingleton<OptionsManager>.TryGetInstance(out options) &&
                options != null && (options.paused || options.frozen))) return;
            if (localPlayer == null || localPlayer.dead || localPlayer.levelOver ||
                localPlayer.cc == null || localPlayer.cc.cam == null ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene) ||
                SceneLoadPatch.IsGameLoading || Time.timeScale <= 0f) return;
            try
            {
                // Every value is saved before anything is changed, so EndCinemaCamera can undo a
                // session that failed partway through.
                cinemaCamera = localPlayer.cc.cam;
                cinemaController = localPlayer.cc;
                cinemaMovement = localPlayer;
                cinemaControllerEnabled = cinemaController.enabled;
                cinemaMovementEnabled = cinemaMovement.enabled;
                cinemaBody = localPlayer.rb;
                if (cinemaBody != null)
                {
                    cinemaKinematic = cinemaBody.isKinematic;
                    cinemaGravity = cinemaBody.useGravity;
                }
                Transform transform = cinemaCamera.transform;
                cinemaParent = transform.parent;
                cinemaLocalPosition = transform.localPosition;
                cinemaLocalRotation = transform.localRotation;
                cinemaPosition = transform.position;
                cinemaRotation = transform.rotation;
                cinemaAngles = transform.eulerAngles;
                cinemaFov = cinemaCamera.fieldOfView;
                cinemaCursor = Cursor.lockState;
                cinemaCursorVisible = Cursor.visible;
                cinemaHideControls = false;
                cinemaVelocity = Vector3.zero;
                // The controller and movement are disabled so that neither one drives the camera
                // or the player while the camera flies free.
                cinemaController.enabled = false;
                cinemaMovement.enabled = false;
                if (cinemaBody != null)
                {
                    // Velocity is zeroed only when the body was simulated. Making it kinematic
                    // then holds the player where it stood.
                    if (!cinemaBody.isKinematic) cinemaBody.velocity = Vector3.zero;
                    cinemaBody.isKinematic = true;
                }
                // worldPositionStays is true, so the detached camera starts at exactly the
                // player's current view.
                transform.SetParent(null, true);
                foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>())
                {
                    // Only canvases in the player's scene are hidden, and terminalCanvas is
                    // skipped. Each canvas's previous enabled state is kept in cinemaCanvases so
                    // it can be restored exactly later.
                    if (canvas.gameObject.scene != localPlayer.gameObject.scene ||
                        canvas.gameObject == terminalCanvas) continue;
                    cinemaCanvases[canvas] = canvas.enabled;
                    canvas.enabled = false;
                }
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Cinema camera: " + ex.Message);
                // Undoes whatever was captured or changed before the exception, instead of leaving
                // the player disabled.
                EndCinemaCamera();
            }
        }

        /// <summary>
        /// Ends the session by itself when the movement component is gone or dead, or when a scene
        /// change is pending, so restoring never waits on a camera whose scene is unloading.
        /// </summary>
        private void TickCinemaCamera()
        {
            if (cinemaCamera == null) return;
            if (cinemaMovement == null || cinemaMovement.dead ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                EndCinemaCamera();
                return;
            }
            if (Input.GetKeyDown(KeyCode.F10)) cinemaHideControls = !cinemaHideControls;
            // Uses unscaled time so the camera keeps moving when the game's time scale changes.
            // Capping at 0.1 s stops one long frame from throwing the camera far.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (!IsPanelOrChatOpen())
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Mouse look turns 1.5 degrees per raw axis unit. Z and X roll the camera at 45
                // degrees per second.
                cinemaAngles.x -= Input.GetAxisRaw("Mouse Y") * 1.5f;
                cinemaAngles.y += Input.GetAxisRaw("Mouse X") * 1.5f;
                cinemaAngles.z += ((Input.GetKey(KeyCode.Z) ? 1 : 0) -
                                   (Input.GetKey(KeyCode.X) ? 1 : 0)) * 45f * dt;
                // Smoothing factor 1 - exp(-12·dt) gives the same easing at any frame rate. At 60
                // fps, dt ≈ 0.0167, so each frame covers about 18% of the remaining angle.
                cinemaRotation = Quaternion.Slerp(cinemaRotation,
                    Quaternion.Euler(cinemaAngles), 1f - Mathf.Exp(-12f * dt));
                // Movement input is in camera space: D/A is right, E/Q is up, W/S is forward. Each
                // axis is -1, 0 or 1.
                Vector3 input = new Vector3(
                    (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                    (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0),
                    (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
                // Speeds are 24 units/s with Left Shift, 2 with Left Control, and 8 otherwise.
                // Shift wins when both keys are held.
                float speed = Input.GetKey(KeyCode.LeftShift) ? 24f :
                              Input.GetKey(KeyCode.LeftControl) ? 2f : 8f;
                // ClampMagnitude stops diagonal input from being faster. For example, (1, 0, 1)
                // has length about 1.41 and is cut to 1, so W+D at base speed still moves 8
                // units/s.
                Vector3 target = cinemaRotation * Vector3.ClampMagnitude(input, 1f) * speed;
                // Velocity eases toward the target with factor 1 - exp(-8·dt), about 12.5% per
                // frame at 60 fps, so starts and stops ramp instead of snapping.
                cinemaVelocity = Vector3.Lerp(cinemaVelocity, target,
                                              1f - Mathf.Exp(-8f * dt));
                cinemaPosition += cinemaVelocity * dt;
                // Each scroll unit narrows or widens the view by 2 degrees, held between 15 and
                // 120.
                cinemaCamera.fieldOfView = Mathf.Clamp(
                    cinemaCamera.fieldOfView - Input.mouseScrollDelta.y * 2f, 15f, 120f);
            }
            // Runs even while a panel or chat is open, so the camera holds its last pose instead
            // of falling back to the controller's.
            cinemaCamera.transform.SetPositionAndRotation(cinemaPosition, cinemaRotation);
        }

        private bool IsPanelOrChatOpen()
        {
            return showPanel || chatTyping || loadingOverlayInputActive;
        }

        /// <summary>
        /// Safe to call when no session is active. It also runs from BeginCinemaCamera's catch
        /// block, where only some of the fields may have been set.
        /// </summary>
        private void EndCinemaCamera()
        {
            // Computed before the fields are cleared below, because the cursor and input restore
            // must happen only when a session really existed.
            bool active = cinemaCamera != null || cinemaMovement != null;
            if (cinemaCamera != null)
            {
                // Re-parents with worldPositionStays false and then writes the saved local pose
                // back, which returns the camera to its mount on the player.
                cinemaCamera.transform.SetParent(cinemaParent, false);
                cinemaCamera.transform.localPosition = cinemaLocalPosition;
                cinemaCamera.transform.localRotation = cinemaLocalRotation;
                cinemaCamera.fieldOfView = cinemaFov;
            }
            if (cinemaBody != null)
            {
                cinemaBody.isKinematic = cinemaKinematic;
                cinemaBody.useGravity = cinemaGravity;
            }
            if (cinemaController != null) cinemaController.enabled = cinemaControllerEnabled;
            if (cinemaMovement != null) cinemaMovement.enabled = cinemaMovementEnabled;
            // A destroyed canvas compares equal to null in Unity and is skipped. The map is then
            // cleared so the next session starts empty.
            foreach (var pair in cinemaCanvases)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            cinemaCanvases.Clear();
            cinemaCamera = null;
            cinemaMovement = null;
            cinemaController = null;
            cinemaBody = null;
            // Without this guard, a call with no active session would overwrite the cursor with
            // the default values of cinemaCursor and cinemaCursorVisible.
            if (active)
            {
                Cursor.lockState = cinemaCursor;
                Cursor.visible = cinemaCursorVisible;
                RestoreNativeRenderTargets();
                RequestGameplayInputRestore();
            }
        }
    }
}
