/*
 * Runs the plugin's Epic Online Services lobby flow, its Museum chess mode, and replication of
 * player blood effects. EnsureEos creates the EOS runtime and lobby service on first use, and the
 * search, host and join handlers share pending flags and generation counters so that overlapping
 * or superseded async work is ignored. UpdateEos pumps the runtime and republishes lobby metadata
 * on a timer. UpdateChessGameMode runs a per-frame state machine: it waits for loading and sync,
 * initializes the Museum scene, then positions the local player beside the chess board. Clients
 * get their position through a token-checked request and grant exchange with the host. Blood hits
 * are played on the host and broadcast to clients, who check the scene and the victim before
 * playing them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine.UI;
using System.Threading.Tasks;
using System.IO;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ULTRAKILL.Bloodlink.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [DefaultExecutionOrder(10000)]
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        private EosRuntime eosRuntime;
        private EosLobbyService eosLobbies;
        private ConfigEntry<string> eosConfigPath;
        /// <summary>
        /// These pending flags keep one EOS operation at a time: a metadata publish, a room search,
        /// or a host/join start (relayStartPending).
        /// </summary>
        private bool eosSearchPending, eosMetadataPending, relayStartPending;
        private string eosMetadataSignature;
        private float nextEosMetadata;
        /// <summary>
        /// Generation counters tag each async search or start; a finished operation whose captured
        /// value no longer matches is treated as stale and drops its result.
        /// </summary>
        private int eosSearchGeneration, eosOperationGeneration;
        private int terminalConnection;
        private ConfigEntry<int> gameModeConfig;
        private ConfigEntry<string> languageConfig;
        /// <summary>
        /// Game mode received from the host; SelectedGameMode uses it only while connected as a
        /// client.
        /// </summary>
        private byte remoteGameMode;
        private ChessManager positionedChessBoard;
        private bool chessPlayerPositioned, chessSceneInitialized;
        private float nextChessPositionAttempt;
        /// <summary>
        /// Identifies the current board arrival request; it is bumped whenever a different board is
        /// seen, so grants from an earlier request no longer match.
        /// </summary>
        private uint chessArrivalToken;
        public const string PluginGuid = "org.bloodlink.ultrakill.coop";
        private const string MultiplayerPanelStateKey = "bloodlink-multiplayer-panel";
        private const string LevelOverlayStateKey = "bloodlink-level-loading-overlay";
        public const string PluginName = "ULTRAKILL CO-OP: BLOODLINK";
        public const string PluginVersion = "0.121.2";
        private float nextManualResyncAt;
        private NewMovement localPlayer;
        private Vector3 previousNetworkPlayerPosition;
        private float previousNetworkPlayerPositionAt;
        private bool hasPreviousNetworkPlayerPosition;
        private GunControl localGun;
        private bool showPanel = false;
        private bool panelCursorCaptured, loadingOverlayInputActive, overlayCursorCaptured, overlayStateCaptured;
        private bool panelStateCaptured, previousPlayerInputLocked, previousCameraLocked, previousGameCursorLocked;
        private bool overlayPreviousPlayerInputLocked, overlayPreviousCameraLocked, overlayPreviousGameCursorLocked;
        private CursorLockMode previousCursorLockState, overlayPreviousCursorLockState;
        private bool previousCursorVisible, overlayPreviousCursorVisible;
        private Texture2D panelTexture, accentTexture, accentHoverTexture, scrimTexture;
        private GUIStyle panelStyle, scrimStyle, titleStyle, sectionStyle, labelStyle, statusStyle, loadingStatusStyle, hudTextStyle, buttonStyle, selectedTabStyle;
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
        /// <summary>
        /// A connected client follows the host's mode so both peers agree; the host, or an
        /// unconnected game, reads the local config, where 1 means Museum chess.
        /// </summary>
        internal int SelectedGameMode => network.IsConnected && !network.IsHost ? remoteGameMode : gameModeConfig.Value;
        private string primaryColorText;
        private string secondaryColorText;
        private string lightColorText;
        private float teamWipeTimer;
        public static BloodlinkPlugin Instance
        {
            get;
            private set;
        }

        internal void LogRemoteAnimatorDiagnostics(string message)
        {
            Logger.LogInfo(message);
        }

        /// <summary>
        /// The host decides friendly fire from its own config; other peers use the value stored in
        /// remoteFriendlyFire.
        /// </summary>
        public bool FriendlyFireEnabled => network.IsHost ? friendlyFireConfig.Value : remoteFriendlyFire;
        private bool restartRequested;
        private float nextSyncDiagnosticsAt;
        private uint nextDamageRequestSequence;
        private uint nextPlayerVitalsRequestSequence, nextTeamMarkerSequence, nextSecretBonusSequence;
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
        public bool IsHost => network.IsHost;
        public bool IsConnected => network.IsConnected;
        internal bool HasActivePlayerMovement => localPlayer != null && localPlayer.rb != null;
        internal bool IsMultiplayerPanelOpen => showPanel;
        internal bool IsUiInputLocked => showPanel || loadingOverlayInputActive;
        public NetworkService Network => network;
        public int CooperativeMode { get; private set; }
        private GameObject terminalReadinessRoot;
        private TMP_Text terminalReadinessStatus;
        private Button terminalReadyButton, terminalCancelLoadButton;

        private GameObject terminalBank, terminalCanvas, terminalPage, terminalModal, terminalMainMenu;
        private Button terminalTemplate;
        private TMP_FontAsset terminalFont;
        private TMP_Text terminalStatus, terminalHeader, terminalMission, terminalPreviewStatus, terminalModalError;
        private RawImage terminalPreview;
        private Image terminalPanelImage;
        private RectTransform terminalPanel;
        private RectTransform terminalRoomList;
        private float terminalNextRefresh, terminalNextRender;
        private bool terminalMenuWasActive;
        /// <summary>
        /// Connection choice 2 is the relay path.
        /// </summary>
        private bool terminalRelay => terminalConnection == 2;
        private CanvasGroup terminalPageGroup;
        private GameObject terminalPreviousSelection;
        private bool terminalModalFocused;
        private ConfigEntry<float> terminalOpacityConfig;
        private ConfigEntry<float> terminalFontScaleConfig;
        private AsyncOperationHandle<GameObject> terminalPreviewAsset;
        private bool terminalPreviewLoadStarted;
        private float terminalNextPreviewAttempt;
        private string terminalPreviewError;
        private Button terminalPreviewRetry;
        private EventSystem terminalEventSystem;
        private NativeTerminalPointerModule terminalInputModule;
        private EventSystem terminalPreviousEventSystem;
        private bool terminalInputLogged;
        private ConfigEntry<float> terminalMovementSpeedConfig;
        private NewMovement terminalMovementTarget;
        private float terminalBaseWalkSpeed;
        private RectTransform terminalRosterContent;
        private Image terminalMapImage;
        private float terminalNextProfiles;
        private int terminalProfileGeneration;
        private int RoomBrowserConnection => TerminalInputRules.RoomBrowserConnection(terminalConnection);

        /// <summary>
        /// Gives the EOS lobby id in an EOS session and the relay join code otherwise, with an
        /// empty string when either is null.
        /// </summary>
        private string CurrentOnlineRoomId => network.IsEosSession ? eosLobbies?.CurrentLobbyId ?? "" : network.RelayJoinCode ?? "";

        private void InitializeEosPreferences()
        {
            eosConfigPath = Config.Bind(
                "Epic Online Services", "ClientConfigurationPath", EosConfiguration.DefaultPath,
                "Path to the EOS Game Client configuration. Never use an administrative or trusted-server client here.");
        }
        /// <summary>
        /// Builds the runtime and lobby service only once, but awaits sign-in on every call, so
        /// each search, host or join passes through sign-in, bounded by the 35 value given to
        /// Await.
        /// </summary>
        private async Task EnsureEos()
        {
            if (eosRuntime == null)
            {
                string path = eosConfigPath.Value;
                // If the configured path does not exist, it falls back to bloodlink.eos.cfg in the
                // plugin's own directory.
                if (!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(Info.Location), "bloodlink.eos.cfg");
                eosRuntime = new EosRuntime(EosConfiguration.Load(path), Path.GetDirectoryName(Info.Location));
                eosLobbies = new EosLobbyService(eosRuntime);
            }
            await eosRuntime.Await(eosRuntime.SignInAsync(playerName), "sign in", 35d);
        }
        private void UpdateEos()
        {
            if (eosRuntime == null) return;
            // The runtime is ticked here only while the EOS transport is not ready or the network
            // is not running.
            if (!network.IsEosTransportReady || !network.IsRunning) eosRuntime.Tick();
            // Only the host of a connected EOS session publishes metadata, at most one publish in
            // flight, and at most once every 3 seconds of unscaled time.
            if (!network.IsEosSession || !network.IsHost || !network.IsConnected || eosMetadataPending || Time.unscaledTime < nextEosMetadata)
                return;
            nextEosMetadata = Time.unscaledTime + 3f;
            // The map falls back from the live scene to CreditsMuseum2 in chess mode, then to the
            // scene of the selected start mission.
            string map = SceneHelper.CurrentScene ?? (SelectedGameMode == 1 ? "CreditsMuseum2" : GetMissionName.GetSceneName(startMissionNumber));
            // Joining lobby name, map and player name into one string lets an unchanged lobby skip
            // the network update.
            string signature = lobbyName + "|" + map + "|" + playerName;
            if (eosMetadataSignature != signature) PublishEosMetadata(signature, map);
        }
        /// <summary>
        /// The signature is stored only after a successful update, so a failed publish is tried
        /// again at the next 3-second check.
        /// </summary>
        private async void PublishEosMetadata(string signature, string map)
        {
            eosMetadataPending = true;
            try { await eosLobbies.UpdateMetadataAsync(lobbyName, playerName, map, !string.IsNullOrEmpty(password)); eosMetadataSignature = signature; }
            catch (System.Exception error) { status = "P2P room update failed: " + error.Message; }
            finally { eosMetadataPending = false; }
        }
        /// <summary>
        /// Connection choice 1 browses the LAN; every other choice searches EOS lobbies.
        /// </summary>
        private void RefreshRoomBrowser()
        {
            if (RoomBrowserConnection == 1) DiscoverLan(); else SearchEosRooms();
            terminalRoomSignature = "";
        }
        private async void SearchEosRooms()
        {
            // The search is refused while another search or start is pending, or while a
            // non-discovery session is running; an active LAN discovery is stopped first.
            if (eosSearchPending || relayStartPending || network.IsRunning && !network.IsDiscovering) return;
            if (network.IsDiscovering) network.Stop();
            eosSearchPending = true; int generation = ++eosSearchGeneration;
            try
            {
                EnableBackgroundExecution();
                status = "Searching P2P rooms...";
                await EnsureEos();
                var matches = await eosLobbies.SearchAsync();
                // DisposeEos bumps the generation, so results that arrive after disposal are
                // thrown away instead of filling eosRooms.
                if (generation != eosSearchGeneration) return;
                eosRooms.Clear();
                foreach (EosRoom room in matches)
                    eosRooms.Add(new DiscoveredLobby { EosLobbyId = room.Id, Name = room.Name, HostName = room.HostName, MapName = room.Map, PlayerCount = room.Players, MaxPlayers = room.Limit, RequiresPassword = room.Password, PingMilliseconds = -1, Address = "EOS", Port = 0, LastSeenUtc = System.DateTime.UtcNow });
                status = "P2P rooms found: " + eosRooms.Count;
            }
            catch (System.Exception error) { status = "P2P search failed: " + error.Message; Logger.LogWarning(status); }
            finally { eosSearchPending = false; terminalRoomSignature = ""; }
        }
        private async void StartEosHost()
        {
            if (relayStartPending || eosSearchPending) return;
            // The generation value is captured before the first await; a later start or join bumps
            // the counter, and this run then returns quietly, even from the catch block.
            relayStartPending = true; int operation = ++eosOperationGeneration;
            try
            {
                EnableBackgroundExecution();
                await EnsureEos(); if (operation != eosOperationGeneration) return;
                network.LobbyName = lobbyName;
                network.LobbyMapName = SelectedGameMode == 1 ? "MUSEUM / CHESS" : GetMissionName.GetSceneName(startMissionNumber);
                // Difficulty is clamped to 0–4 and cooperative mode to 0–2 before the session
                // starts, so an out-of-range config value cannot reach the host.
                SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
                CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
                // Scene-load session state is reset before the host starts, not after.
                SceneLoadPatch.ResetSession();
                await network.StartEosHostAsync(eosRuntime, eosLobbies, maxPlayers, playerName, password, isPublic);
                // The difficulty override is applied only once StartEosHostAsync has succeeded.
                SessionDifficultyOverride.Apply(SessionDifficulty);
                // Clearing the signature forces UpdateEos to publish metadata on its next eligible
                // tick, even if name, map and player match an earlier session.
                eosMetadataSignature = null;
                status = "P2P room ready. Friends can find it in JOIN.";
            }
            catch (System.Exception error) { if (operation != eosOperationGeneration) return; status = "P2P host failed: " + error.Message; Logger.LogWarning(status); if (!network.IsRunning) RestoreBackgroundExecution(); }
            finally { relayStartPending = false; }
        }
        private async void JoinEosRoom(DiscoveredLobby room)
        {
            // Uses the same guards as the room search, so a join cannot overlap a search, a host
            // start or a live non-discovery session.
            if (relayStartPending || eosSearchPending || network.IsRunning && !network.IsDiscovering) return;
            relayStartPending = true; int operation = ++eosOperationGeneration;
            try
            {
                EnableBackgroundExecution();
                await EnsureEos(); if (operation != eosOperationGeneration) return;
                SceneLoadPatch.ResetSession();
                await network.StartEosClientAsync(eosRuntime, eosLobbies, room.EosLobbyId, playerName, password);
                status = "Connecting through P2P...";
            }
            catch (System.Exception error) { if (operation != eosOperationGeneration) return; status = "P2P join failed: " + error.Message; Logger.LogWarning(status); if (!network.IsRunning) RestoreBackgroundExecution(); }
            finally { relayStartPending = false; }
        }
        /// <summary>
        /// The input callbacks write into captured locals, so the typed values are read only when
        /// JOIN is pressed.
        /// </summary>
        private void ShowRoomCodeJoinModal()
        {
            RectTransform body = OpenTerminalModal("ROOM CODE", 370f); string roomId = "", enteredPassword = "";
            TerminalInput(body, "ROOM CODE", "", 24f, 76f, 472f, 44f, 128, v => roomId = v, false);
            TerminalInput(body, "PASSWORD", "", 24f, 140f, 472f, 44f, 32, v => enteredPassword = v, true);
            TerminalLabel(body, "AUTO: P2P / CODE CONNECTION", 24f, 190f, 472f, 24f, 16f, true);
            TerminalButton(body, "JOIN", 24f, 220f, 228f, 46f, () =>
            {
                // TryRoomCode decides whether the code is a relay join code or an EOS lobby id,
                // and rejects codes that fit neither.
                if (!TerminalInputRules.TryRoomCode(roomId, out bool relay, out string id)) { TerminalModalError("Enter a valid room code."); return; }
                if (eosSearchPending) { TerminalModalError("Wait for the room search to finish."); return; }
                if (!CanJoinTerminal()) return;
                // The password is committed only after all checks pass, so a cancelled or failed
                // attempt leaves the stored password unchanged.
                password = enteredPassword; CloseTerminalModal();
                // An EOS join built from a code carries only the lobby id; no name, host or player
                // count is known at this point.
                if (relay) { relayJoinCode = id; StartRelayClient(); } else JoinEosRoom(new DiscoveredLobby { EosLobbyId = id });
            });
            TerminalButton(body, "CANCEL", 268f, 220f, 228f, 46f, CloseTerminalModal);
        }
        /// <summary>
        /// Bumping the search generation first makes any in-flight search discard its result; the
        /// lobby service is disposed before the runtime it was built on.
        /// </summary>
        private void DisposeEos()
        {
            eosSearchGeneration++;
            eosLobbies?.Dispose();
            eosLobbies = null;
            eosRuntime?.Dispose();
            eosRuntime = null;
        }
        private void InitializeModPreferences()
        {
            // GameMode is limited to 0 (co-op) or 1 (Museum chess), and Language to en or pt-BR.
            gameModeConfig = Config.Bind("Multiplayer", "GameMode", 0, new ConfigDescription(
                "0: normal co-op; 1: Museum player versus player chess.", new AcceptableValueRange<int>(0, 1)));
            languageConfig = Config.Bind("Interface", "Language", "en", new ConfigDescription(
                "Interface language.", new AcceptableValueList<string>("en", "pt-BR")));
            BloodlinkLocalization.Portuguese = languageConfig.Value == "pt-BR";
        }
        /// <summary>
        /// Persists the choice, updates the localization flag, and redraws the current terminal
        /// screen so its labels change at once.
        /// </summary>
        private void SetModLanguage(string language)
        {
            languageConfig.Value = language;
            BloodlinkLocalization.Portuguese = language == "pt-BR";
            ShowTerminalScreen(terminalScreen);
        }
        private void UpdateChessGameMode()
        {
            // Leaving chess mode, the Museum scene or the connection clears all board, arrival and
            // throttle state, so a return starts from a clean state.
            if (!IsConnected || SelectedGameMode != 1 || SceneHelper.CurrentScene != "CreditsMuseum2")
            {
                positionedChessBoard = null;
                chessPlayerPositioned = false;
                chessSceneInitialized = false;
                chessArrivalRequests.Clear();
                return;
            }
            if (SceneLoadPatch.IsGameLoading || localPlayer == null) return;
            // A dead player is marked unpositioned, so after respawn the arrival request runs
            // again.
            if (localPlayer.dead) { chessPlayerPositioned = false; return; }
            if (SceneLoadPatch.CanManuallyReady) SceneLoadPatch.MarkLocalReady();
            // Positioning waits for any scene transition to finish and for snapshot sync to be
            // ready, so host and client see the same board.
            if (SceneLoadPatch.IsTransitionInProgress || !network.SceneSnapshotSyncReady) return;
            // A board whose collision bounds have a squared size under 0.1 is treated as not yet
            // set up.
            if (!MonoSingleton<ChessManager>.TryGetInstance(out ChessManager board) || board.colBounds.size.sqrMagnitude < 0.1f)
                return;
            // A different board instance resets initialization and arrival state and starts a new
            // token.
            if (positionedChessBoard != board)
            {
                positionedChessBoard = board; chessPlayerPositioned = false; chessSceneInitialized = false;
                chessArrivalRequests.Clear();
                chessArrivalToken = unchecked(chessArrivalToken + 1);
                // Reserved zero means "no active request", so a full uint wrap
                // must never replay a stale arrival response.
                if (chessArrivalToken == 0) chessArrivalToken = 1;
            }
            if (!chessSceneInitialized)
            {
                if (!InitializeChessMuseum()) return;
                chessSceneInitialized = true;
            }
            // Arrival attempts are spaced 1 second apart; the host places itself directly, while a
            // client asks the host and waits for a grant.
            if (!chessPlayerPositioned && Time.unscaledTime >= nextChessPositionAttempt)
            {
                nextChessPositionAttempt = Time.unscaledTime + 1f;
                if (IsHost)
                {
                    if (TryChessSpawn(network.LocalPlayerId, out Vector3 local))
                        CompleteChessArrival(local);
                }
                else network.SendToHost(MessageType.ChessArrival,
                    ChessArrivalCodec.Request(chessArrivalToken));
            }
            // Only the host starts the chess session, and only once it is positioned and at least
            // two players are in the session.
            if (IsHost && chessPlayerPositioned && network.Players.Count >= 2 && !MuseumChessSession.Active)
                MuseumChessSession.RequestStart();
        }

        private bool InitializeChessMuseum()
        {
            // Initialization waits while the readiness UI is still showing; a false return makes
            // the caller try again next frame.
            if (localPlayer == null || localPlayer.cc == null || SceneLoadPatch.ShowReadinessUi) return false;
            SetLoadingOverlayInputState(false);
            UpdateNativeReadiness();
            // Activators are used only from the player's own scene and only if not yet activated;
            // the loop stops as soon as both the player and its camera controller are active.
            if (!localPlayer.activated || !localPlayer.cc.activated)
            {
                foreach (PlayerActivator activator in FindObjectsOfType<PlayerActivator>(true))
                {
                    if (activator.gameObject.scene != localPlayer.gameObject.scene || activator.activated) continue;
                    activator.Activate();
                    if (localPlayer.activated && localPlayer.cc.activated) break;
                }
            }
            if (!localPlayer.activated || !localPlayer.cc.activated) return false;
            if (!MonoSingleton<OnLevelStart>.TryGetInstance(out OnLevelStart levelStart)) return false;
            // Start events fire only after activation succeeds, so the level starts with a live
            // player.
            levelStart.StartLevel(false, false);
            Logger.LogInfo("Chess Museum entry initialized through native player activation and level-start events.");
            return true;
        }

        /// <summary>
        /// The local player's spot is below the board's minimum z, every other id's is beyond its
        /// maximum z, and ids above 2 are moved 2 units along x.
        /// </summary>
        private bool TryChessSpawn(uint playerId, out Vector3 standing)
        {
            standing = Vector3.zero;
            if (positionedChessBoard == null) return false;
            Bounds bounds = positionedChessBoard.colBounds;
            float sideSign = playerId == network.LocalPlayerId ? -1f : 1f;
            // Distances are tried nearest first. Example: board center x 0, min y 0, min z -5, max
            // z 5; the host first tries (0, 2, -8), player 2 tries (0, 2, 8) and player 3 tries
            // (2, 2, 8).
            foreach (float distance in new[] { 3f, 4.5f, 6f })
            {
                Vector3 guessed = new Vector3(
                    bounds.center.x + (playerId > 2 ? 2f : 0f), bounds.min.y + 2f,
                    sideSign < 0f ? bounds.min.z - distance : bounds.max.z + distance);
                if (TryFindStandingPosition(guessed, out standing)) return true;
            }
            return false;
        }

        private void CompleteChessArrival(Vector3 standing)
        {
            if (positionedChessBoard == null) return;
            // The direction to the board is flattened onto the horizontal plane so the player
            // faces it without pitching.
            Vector3 toBoard = Vector3.ProjectOnPlane(
                positionedChessBoard.colBounds.center - standing, Vector3.up);
            // Within 0.1 units of the board center the look direction is unreliable, so identity
            // rotation is used; e.g. a flat offset of (0, 0, 3) faces +z.
            RecoverLocalPlayer(standing, toBoard.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toBoard) : Quaternion.identity, "chess table spawn");
            chessPlayerPositioned = true;
            MuseumChessSession.RequestStart();
        }

        private void ReceiveChessArrival(uint senderId, byte [] payload)
        {
            // Arrival messages are ignored unless this peer's own chess scene is initialized and
            // synced.
            if (SelectedGameMode != 1 || SceneHelper.CurrentScene != "CreditsMuseum2"
                || positionedChessBoard == null || !chessSceneInitialized
                || SceneLoadPatch.IsGameLoading || !network.SceneSnapshotSyncReady) return;
            if (IsHost)
            {
                // The host grants positions only to known remote players, not to itself.
                if (senderId == network.LocalPlayerId || !network.Players.ContainsKey(senderId))
                    return;
                uint token = ChessArrivalCodec.ReadRequest(payload);
                // Requests from one sender within half a second of the last are dropped, and the
                // time is stored before the spawn search.
                if (chessArrivalRequests.TryGetValue(senderId, out float previous)
                    && Time.unscaledTime - previous < 0.5f) return;
                chessArrivalRequests[senderId] = Time.unscaledTime;
                if (!TryChessSpawn(senderId, out Vector3 spawn)) return;
                // The host allows this player to be repositioned before sending the grant.
                network.AllowPlayerReposition(senderId);
                network.SendToPlayer(senderId, MessageType.ChessArrival,
                    ChessArrivalCodec.Grant(token, spawn));
                return;
            }
            // Clients accept grants only from sender 1 and only while not yet positioned.
            if (senderId != 1 || chessPlayerPositioned) return;
            // A grant is used only if it echoes the current token, and the final spot is found
            // again near the host's approximate position.
            if (ChessArrivalCodec.ReadGrant(payload, out Vector3 approximate) == chessArrivalToken
                && TryFindStandingPosition(approximate, out Vector3 standing))
                CompleteChessArrival(standing);
        }

        /// <summary>
        /// Only a synced host broadcasts blood hits; the scene name is encoded so that clients in
        /// another scene can drop the message.
        /// </summary>
        private void PublishPlayerBlood(uint victim, Vector3 position, Vector3 direction)
        {
            if (!network.IsHost || !network.SceneSnapshotSyncReady || string.IsNullOrEmpty(SceneHelper.CurrentScene)) return;
            byte[] payload = PlayerBloodCodec.Encode(SceneHelper.CurrentScene, victim, position, direction);
            network.BroadcastReliable(MessageType.PlayerBlood, payload);
            // The host sends first and then plays the effect itself, because it is not a recipient
            // of its own broadcast.
            PlayPlayerBlood(victim, position, direction);
        }
        private void ReceivePlayerBlood(uint sender, byte[] payload)
        {
            // Clients accept blood only from sender 1 and only after snapshot sync.
            if (network.IsHost || sender != 1 || !network.SceneSnapshotSyncReady) return;
            PlayerBloodCodec.Decode(payload, out string scene, out uint victim, out Vector3 position, out Vector3 direction);
            // A mismatched scene or an unknown victim id drops the event, so no blood spawns in
            // the wrong level.
            if (scene != SceneHelper.CurrentScene || !network.Players.ContainsKey(victim)) return;
            PlayPlayerBlood(victim, position, direction);
        }
        private void PlayPlayerBlood(uint victim, Vector3 position, Vector3 direction)
        {
            // The remote view is marked only when it exists and has not been destroyed, but the
            // particle effect spawns in either case.
            if (remoteViews.TryGetValue(victim, out RemotePlayerVisual view) && view != null)
                view.MarkAuthoritativeBlood();
            // The effect is spawned along the reverse of the hit direction.
            PlayerBloodEffects.Spawn(position, -direction);
        }
    }
}
