/*
 * Runs the plugin's session lifecycle: throttled manual resyncs, a full teardown on disconnect,
 * host start-level loading, saving and restoring background execution, menu styles and appearance
 * settings, network callbacks, and the secret-bonus pickup exchange. Shared state such as
 * `network`, `status` and the pending secret-bonus fields ties these together. A new peer gets
 * rules and scene state from `OnPlayerJoined`, then world state through
 * `SendInitialEnemySnapshot`, one isolated section at a time. For secret bonuses, a client asks
 * the host, the host validates, applies and broadcasts `BonusPickup`, and every receiver applies
 * it or queues it for retry.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;
using IOPath = System.IO.Path;
namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Allowed at most once every 3 seconds of unscaled time: a call at t=10 sets the next
        /// allowed time to 13, so a call at t=12 returns without doing anything. Remote players are
        /// cleared first. The host then pushes a full join snapshot to each other peer, while a
        /// client sends an empty `ResyncRequest` to the host.
        /// </summary>
        private void RequestWorldResync()
        {
            // Unscaled time keeps the cooldown independent of `Time.timeScale`, so pauses and slow
            // motion do not stretch or shrink it.
            if (!network.IsConnected || Time.unscaledTime < nextManualResyncAt) return;
            nextManualResyncAt = Time.unscaledTime + 3f;
            ClearRemotePlayers();
            if (network.IsHost)
            {
                // The local player's id is skipped so the host does not send a snapshot to itself.
                foreach (PlayerSnapshot player in network.Players.Values)
                    if (player.PlayerId != network.LocalPlayerId) SendInitialEnemySnapshot(player.PlayerId);
            }
            else network.SendToHost(MessageType.ResyncRequest, System.Array.Empty<byte>());
            Logger.LogInfo("Manual world resynchronization requested. " + worldObjectSync.Diagnostics + " " + ItemSync.Diagnostics);
        }

        /// <summary>
        /// Tears down the local session before the transport stops: party restart, spectator,
        /// cinema camera, replay recording, cheats and voice are reset, then the sync subsystems,
        /// rate limiters and sequence trackers are reset. After that, remote players are removed,
        /// the network stops, the overlay and input state are released, background execution is
        /// restored and `status` becomes "Offline". It is the shared first step of
        /// `ExitReadinessScreen`, `DisconnectAfterTransitionFailure` and `RetryClientConnection`.
        /// </summary>
        private void DisconnectSession()
        {
            ResetPartyRestart();
            spectator.PrepareForRespawn();
            EndCinemaCamera();
            StopReplayRecording();
            ResetSlashCheats();
            ResetVoice();
            pendingHostScreenAfterJoin = false;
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
            PlayerSawSync.Reset();
            PlayerWeaponResources.Reset();
            NativeTraversalAuthority.Reset();
            // Advancing both generation counters means any value captured before this disconnect
            // no longer matches the current generation.
            ++steamOperationGeneration;
            ++steamSearchGeneration;
            steamLobbies?.Close();
            RestoreTerminalMovementRule();
            terminalRemoteSpeed = 1f;
            EnemyMeleeSync.Reset();
            MuseumChessSession.Reset();
            EncounterRecovery.Reset();
            LevelExitCoordinator.Reset();
            WaveIntegrityVerifier.Reset();
            worldObjectSync.Reset();
            sceneObjectStateSync.Reset();
            ItemSync.Reset();
            NativeMechanisms.Reset();
            SecretMissionSync.Reset();
            SceneChangeAuthority.Reset();
            ClearNextDestination();
            SceneLoadPatch.ResetSession();
            enemyProjectileSync.Reset();
            enemyExplosionSync.Reset();
            doorStateSync.Reset();
            weaponPickupSync.Reset();
            // Per-session bookkeeping (markers, limiters, sequence trackers) is emptied so a later
            // session does not start with entries left over from this one.
            activeTeamMarkers.Clear();
            teamMarkerSequences.Clear();
            teamMarkerRateLimiter.Clear();
            fireRateLimiter.Clear();
            animationRateLimiter.Clear();
            coinProjectileRateLimiter.Clear();
            nailProjectileRateLimiter.Clear();
            rocketProjectileRateLimiter.Clear();
            damageRequestSequences.Clear();
            damageRequestRateLimiter.Clear();
            resyncRequestRateLimiter.Clear();
            playerVitalsRequestSequences.Clear();
            playerVitalsRateLimiter.Clear();
            traversalClaimSequences.Clear();
            traversalClaimRateLimiter.Clear();
            PlayerVitalsRequestAuthority.Reset();
            pendingDamage.Clear();
            pendingLocalVitals = null; pendingSceneVitalsReset = false;
            teamWipeTimer = 0f;
            restartRequested = false;
            // Remote players are cleared before `network.Stop()`, while the plugin's view of the
            // session still exists.
            ClearRemotePlayers();
            network.Stop();
            // The loading overlay is released only after the network has stopped. Input capture
            // and `runInBackground` are then returned to their pre-session state.
            SceneLoadPatch.ReleaseOverlayAfterDisconnect(this);
            SetLoadingOverlayInputState(false);
            RestoreBackgroundExecution();
            status = "Offline";
            Logger.LogInfo("Bloodlink session stopped.");
        }

        /// <summary>
        /// Disconnects first, then hides the readiness panel, so the overlay never stays visible
        /// over a live session.
        /// </summary>
        private void ExitReadinessScreen()
        {
            DisconnectSession();
            SetPanelVisible(false);
            Logger.LogInfo("Session disconnected and level readiness overlay closed.");
        }

        /// <summary>
        /// `DisconnectSession` sets `status` to "Offline", so the caller's message has to be
        /// assigned afterwards or it would be overwritten.
        /// </summary>
        internal void DisconnectAfterTransitionFailure(string message)
        {
            DisconnectSession();
            status = message;
        }

        /// <summary>
        /// Performs a full teardown before searching Steam rooms again, so the new search starts
        /// from an offline state.
        /// </summary>
        private void RetryClientConnection()
        {
            DisconnectSession();
            SearchSteamRooms();
        }

        /// <summary>
        /// Builds the mission number list in a fixed order: 1 to 35, the secret mission catalog,
        /// 100 to 109, 666 to 668, sandbox, and Cyber Grind. The capacity of 48 is only an initial
        /// size, and the list grows if the catalog is larger.
        /// </summary>
        private static int[] BuildAvailableMissions()
        {
            var missions = new System.Collections.Generic.List<int>(48);
            for (int number = 1; number <= 35; number++) missions.Add(number);
            missions.AddRange(SecretMissionCatalog.Missions);
            for (int number = 100; number <= 109; number++) missions.Add(number);
            missions.Add(666); missions.Add(667); missions.Add(668);
            missions.Add(SecretMissionCatalog.Sandbox); missions.Add(SecretMissionCatalog.CyberGrind);
            // Drops every number whose scene name is null or empty, so a mission that this game
            // build lacks is never offered. Duplicates are not removed.
            missions.RemoveAll(mission => string.IsNullOrEmpty(SecretMissionCatalog.SceneName(mission)));
            return missions.ToArray();
        }

        /// <summary>
        /// Checks run in order: an active transition, a resolvable destination, then host and
        /// connected. The first two report through `status` to any caller. A non-host or
        /// disconnected caller returns without any message.
        /// </summary>
        private void LoadSelectedStartLevel()
        {
            if (SceneLoadPatch.IsTransitionInProgress)
            {
                status = "A level transition is already in progress.";
                return;
            }
            // Chess mode always loads `CreditsMuseum2` and ignores `startMissionNumber`.
            string destination = SelectedGameMode == CoopDeathPolicy.Chess
                ? "CreditsMuseum2" : SecretMissionCatalog.SceneName(startMissionNumber);
            if (string.IsNullOrEmpty(destination))
            {
                status = "Selected mission is not available in this game build.";
                return;
            }
            if (!network.IsHost || !network.IsConnected) return;
            try
            {
                // The config value is clamped before use, so 7 becomes 4 and -1 becomes 0. The
                // clamped value is stored in `SessionDifficulty` before the override is applied,
                // so both agree.
                SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
                SessionDifficultyOverride.Apply(SessionDifficulty);
                CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
                SceneHelper.LoadSceneAsync(destination, false);
                // Session rules are published after the asynchronous load has started, and the
                // status names the mission by its label.
                PublishTerminalSessionRules();
                status = "Host is loading " + SecretMissionCatalog.NumberLabel(startMissionNumber) + ".";
            }
            catch (System.Exception error)
            {
                // Any exception from the clamps, the override, the load or publishing ends up in
                // `status` and the error log. It is not rethrown.
                status = "Could not load selected level: " + error.Message;
                Logger.LogError(status);
            }
        }

        /// <summary>
        /// The original `runInBackground` value is saved only on the first call, so repeated calls
        /// do not record `true` as the original. `RestoreBackgroundExecution` writes it back once
        /// and clears the flag, which makes a restore without a prior enable a no-op.
        /// </summary>
        private void EnableBackgroundExecution()
        {
            if (!hasSavedRunInBackground)
            {
                previousRunInBackground = Application.runInBackground;
                hasSavedRunInBackground = true;
            }
            Application.runInBackground = true;
        }

        private void RestoreBackgroundExecution()
        {
            if (!hasSavedRunInBackground) return;
            Application.runInBackground = previousRunInBackground;
            hasSavedRunInBackground = false;
        }

        /// <summary>
        /// Draws one immediate-mode GUI row and returns the slider value in 0..1. The side label
        /// shows it scaled to 0..255 and rounded, so 0.2 displays as 51.
        /// </summary>
        private float DrawColorSlider(string channel, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(channel, labelStyle, GUILayout.Width(20f));
            float selected = GUILayout.HorizontalSlider(value, 0f, 1f);
            GUILayout.Label(Mathf.RoundToInt(selected * 255f).ToString(), labelStyle, GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            return selected;
        }

        /// <summary>
        /// Writes each colour into both the editable text field and its config entry, so the
        /// following `UpdateAppearanceConfig` call finds them equal and only re-parses the colours.
        /// </summary>
        private void ApplyAppearancePreset(string primary, string secondary, string light, int glow)
        {
            primaryColorText = primaryColorConfig.Value = primary;
            secondaryColorText = secondaryColorConfig.Value = secondary;
            lightColorText = lightColorConfig.Value = light;
            glowIntensityConfig.Value = glow;
            UpdateAppearanceConfig();
        }

        /// <summary>
        /// Returns early until `primaryColorConfig` is bound, and while the palette is being
        /// edited. A text field is copied into config only if it passes `IsRgb` and differs, so a
        /// half-typed value never replaces the stored colour. The local packed colours are always
        /// parsed from config, never from the text fields.
        /// </summary>
        private void UpdateAppearanceConfig()
        {
            if (primaryColorConfig == null || appearancePaletteEditing) return;
            if (TerminalInputRules.IsRgb(primaryColorText) && primaryColorText != primaryColorConfig.Value)
                primaryColorConfig.Value = primaryColorText;
            if (TerminalInputRules.IsRgb(secondaryColorText) && secondaryColorText != secondaryColorConfig.Value)
                secondaryColorConfig.Value = secondaryColorText;
            if (TerminalInputRules.IsRgb(lightColorText) && lightColorText != lightColorConfig.Value)
                lightColorConfig.Value = lightColorText;
            // The clamp keeps the later byte cast from wrapping: 300 would become 44 without it,
            // but is stored as 255.
            glowIntensityConfig.Value = Mathf.Clamp(glowIntensityConfig.Value, 0, 255);
            localPrimaryColor = ParseAppearanceColor(primaryColorConfig.Value, PlayerAppearanceColor.DefaultPrimary);
            localSecondaryColor = ParseAppearanceColor(secondaryColorConfig.Value, PlayerAppearanceColor.DefaultSecondary);
            localLightColor = ParseAppearanceColor(lightColorConfig.Value, PlayerAppearanceColor.DefaultLight);
            localGlowIntensity = (byte)glowIntensityConfig.Value;
        }

        /// <summary>
        /// Packs the parsed colour on success and otherwise returns `fallback` unchanged, so a
        /// malformed config string yields the default colour instead of an error.
        /// </summary>
        private uint ParseAppearanceColor(string html, uint fallback)
        {
            Color color;
            return ColorUtility.TryParseHtmlString(html, out color) ? PlayerAppearanceColor.Pack(color) : fallback;
        }

        /// <summary>
        /// Builds the textures and styles once, using `panelStyle` as the "already built" flag.
        /// `panelStyle` is assigned after the textures, so a failure while creating them leaves it
        /// null and the next call tries again.
        /// </summary>
        private void EnsureMenuStyles()
        {
            if (panelStyle != null) return;
            panelTexture = MakeMenuTexture(new Color(0.2f, 0.2f, 0.21f, 0.78f));
            accentTexture = MakeMenuTexture(new Color(0.34f, 0.025f, 0.04f, 1f));
            accentHoverTexture = MakeMenuTexture(Color.white);
            scrimTexture = MakeMenuTexture(new Color(0.015f, 0.01f, 0.015f, 0.72f));
            panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = panelTexture }, border = new RectOffset(2, 2, 2, 2) };
            scrimStyle = new GUIStyle(GUI.skin.box) { normal = { background = scrimTexture }, border = new RectOffset(0, 0, 0, 0) };
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
            sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, 0.25f, 0.30f) } };
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, normal = { textColor = Color.white } };
            statusStyle = new GUIStyle(labelStyle) { wordWrap = true, clipping = TextClipping.Clip };
            loadingStatusStyle = new GUIStyle(labelStyle) { fontSize = 17, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            hudTextStyle = new GUIStyle(labelStyle) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, normal = { textColor = Color.white } };
            buttonStyle = MakeButtonStyle(accentTexture, accentHoverTexture);
            // Selected tabs use the white texture in every state with black text, so they look the
            // same as a hovered button.
            selectedTabStyle = MakeButtonStyle(accentHoverTexture, accentHoverTexture);
            selectedTabStyle.normal.textColor = Color.black;
        }

        /// <summary>
        /// Scales against a 1280x720 reference using the tighter axis, clamped to 0.65..1. At
        /// 1920x1080 both ratios are 1.5, giving 1. At 800x600 the ratios are 0.625 and 0.833, and
        /// the minimum 0.625 is raised to 0.65.
        /// </summary>
        private static float GetUiScale()
        {
            float byWidth = Screen.width / 1280f;
            float byHeight = Screen.height / 720f;
            return Mathf.Clamp(Mathf.Min(byWidth, byHeight), 0.65f, 1f);
        }

        private static GUIStyle MakeButtonStyle(Texture2D normal, Texture2D hover)
        {
            return new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                // Keep button labels inside compact tabs instead of drawing over
                // adjacent controls at very large Unity GUI scales.
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter,
                normal = { background = normal, textColor = Color.white },
                hover = { background = hover, textColor = Color.black },
                active = { background = hover, textColor = Color.black }
            };
        }

        /// <summary>
        /// Creates a 1x1 texture that GUI styles stretch into a flat colour fill.
        /// </summary>
        private static Texture2D MakeMenuTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                // A destroyed texture makes GUI.DrawTexture a silent no-op. Keep this
                // immutable one-pixel skin texture alive for the plugin's life.
                hideFlags = HideFlags.HideAndDontSave
            };
            // Point filtering stops the single pixel blending at the edges when stretched. `Apply`
            // uploads the pixel written by `SetPixel`, which would otherwise not be drawn.
            texture.filterMode = FilterMode.Point;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private void StartRelayHost() { StartSteamHost(); }

        /// <summary>
        /// Starting as a client only opens the room-code modal; the connection itself begins from
        /// there.
        /// </summary>
        private void StartClient()
        {
            ShowRoomCodeJoinModal();
        }

        private void JoinLobby(DiscoveredLobby lobby) { JoinSteamRoom(lobby); }

        /// <summary>
        /// Compares the previous and current connected state to detect a drop. The lost-connection
        /// resets therefore run once per connected-to-disconnected transition, not on every status
        /// message. The offline block below runs on every message received while disconnected, so
        /// its resets have to tolerate being repeated.
        /// </summary>
        private void OnNetworkStatus(string message)
        {
            status = message;
            bool connectionLost = previouslyConnected && !network.IsConnected;
            previouslyConnected = network.IsConnected;
            if (connectionLost)
            {
                CyberGrindSync.Reset();
                enemySync.ResetForLevel();
                damageRequestSequences.Clear();
                pendingDamage.Clear();
                SceneLoadPatch.ResetSession();
                TramSync.Reset();
                PhysicalShockwaveSync.Reset();
                SharedPuzzleSync.Reset();
                BloodFillerSync.Reset();
                CoinMechanismSync.Reset();
                PrimeAttackEffectSync.Reset();
                WorldMechanismSync.Reset();
                SharedHookEvents.Reset();
                FraudAttackSync.Reset();
                PlayerSawSync.Reset();
                PlayerWeaponResources.Reset();
            }
            // Only a client clears the difficulty override; the host keeps the one it applied
            // itself.
            if (!network.IsHost && !network.IsConnected)
                SessionDifficultyOverride.Clear();
            if (!network.IsConnected)
            {
                remoteFriendlyFire = false;
                automaticWorldResyncStarted = false;
                automaticResyncsRemaining = 0;
                pendingLocalVitals = null; pendingSceneVitalsReset = false;
                pendingClientSecretBonus = null; pendingClientSecretBonusKey = "";
                SecretMissionSync.Reset();
                enemyProjectileSync.Reset();
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
            }
            Logger.LogInfo(message);
        }

        /// <summary>
        /// Announces the join in English and Portuguese. The host then sends movement and session
        /// rules to the newcomer even during a party restart or reload. Scene state is sent only
        /// outside those states: `SceneLoadPatch` gets the first chance, and if it does not handle
        /// the join and a current scene is known, a `JoinSessionState` with the scene and
        /// difficulty byte is sent instead.
        /// </summary>
        private void OnPlayerJoined(PlayerSnapshot player)
        {
            AddSystemChat("join:" + player.PlayerId, player.PlayerName + " joined the room.",
                player.PlayerName + " entrou na sala.", 3f);
            if (network.IsHost)
                network.SendToPlayer(player.PlayerId, MessageType.PlayerMovementRule,
                    PlayerMovementRuleCodec.Encode(TerminalPlayerSpeed));
            if (network.IsHost) network.SendToPlayer(player.PlayerId, MessageType.SessionRules, CurrentTerminalSessionRules());
            Logger.LogInfo($"Player joined: #{player.PlayerId} {player.PlayerName}");
            // During a party restart or reload-from-start, scene state is skipped here; the chat
            // line, rules and log above have already been handled.
            if (partyRestartInProgress || partyReloadFromStart) return;
            if (network.IsHost)
            {
                bool handled = SceneLoadPatch.SendPrepareToJoiningPlayer(player.PlayerId);
                if (!handled && !string.IsNullOrEmpty(SceneHelper.CurrentScene))
                    network.SendToPlayer(player.PlayerId, MessageType.JoinSessionState,
                        JoinSessionStateCodec.Encode(SceneHelper.CurrentScene, (byte)SessionDifficulty));
            }
        }

        // A failing snapshot section is logged and skipped so the remaining
        // sections still reach the joining player.
        private void SendJoinSection(string section, System.Action send)
        {
            try { send(); }
            catch (System.Exception error)
            {
                Logger.LogWarning("Join snapshot section " + section + " failed; allowing scene START and subsequent resync: " + error);
            }
        }

        /// <summary>
        /// Sends each world-state section to one player, in the order written, each inside
        /// `SendJoinSection`, so one failing section does not stop the rest. It is used both for
        /// new joiners and for the host's manual resync to every peer.
        /// </summary>
        internal void SendInitialEnemySnapshot(uint playerId)
        {
            SendJoinSection("rooms", () => RoomStreaming.SendCurrent(playerId));
            SendJoinSection("chess", () => MuseumChessSession.SendCurrent(this, playerId));
            SendJoinSection("encounter", () => EncounterRecovery.SendCurrent(this, playerId));
            SendJoinSection("enemies", () => enemySync.SendFullSnapshotToPlayer(network, playerId));
            SendJoinSection("fraud attack presentation", () => FraudAttackSync.SendCurrent(playerId));
            SendJoinSection("player saw motion", () => PlayerSawSync.SendCurrent(playerId));
            SendJoinSection("projectiles", () => enemyProjectileSync.SendCurrentToPlayer(network, playerId));
            SendJoinSection("doors", () => doorStateSync.SendCurrentToPlayer(network, playerId));
            SendJoinSection("breakables", () => worldObjectSync.SendCurrentToPlayer(network, playerId));
            SendJoinSection("scene objects", () => sceneObjectStateSync.SendCurrentToPlayer(network, playerId));
            SendJoinSection("items", () => ItemSync.SendCurrent(network, playerId));
            SendJoinSection("campaign rewards", () => weaponPickupSync.SendAvailable(network, playerId));
            SendJoinSection("Cyber Grind arena", () => CyberGrindSync.SendCurrent(network, playerId));
            SendJoinSection("progression", () => LevelProgressionCoordinator.SendCurrentToPlayer(network, playerId));
            SendJoinSection("mechanisms", () => NativeMechanisms.SendCurrent(network, playerId));
            SendJoinSection("trams", () => TramSync.SendCurrent(playerId));
            SendJoinSection("puzzles", () => SharedPuzzleSync.SendCurrent(playerId));
            SendJoinSection("blood fillers", () => BloodFillerSync.SendCurrent(playerId));
            SendJoinSection("coin mechanisms", () => CoinMechanismSync.SendCurrent(playerId));
            SendJoinSection("world mechanism internals", () => WorldMechanismSync.SendCurrent(playerId));
            SendJoinSection("secret missions", () => SecretMissionSync.SendCurrentToPlayer(network, playerId));
            // A joiner arriving after the host already took a secret must not spawn a
            // duplicate, so the host's collected secrets replay to the newcomer here.
            if (network.IsHost)
                foreach (SecretBonusLocation collected in collectedSecretBonuses)
                    network.SendToPlayer(playerId, MessageType.BonusPickup,
                        BonusPickupCodec.EncodeRelay(collected));
        }

        /// <summary>
        /// Applies the snapshot that the enemy sync has collected from the host.
        /// </summary>
        internal void ApplyInitialEnemySnapshot() { enemySync.ApplyJoinSnapshot(); }

        /// <summary>
        /// Marks the discovery caches of the enemy, scene-object, mechanism, weapon-pickup, room
        /// and world-mechanism syncs as stale so they rescan the scene.
        /// </summary>
        internal void InvalidateNativeRoomDiscovery()
        {
            enemySync.InvalidateSceneCandidates();
            sceneObjectStateSync.InvalidateDiscovery();
            NativeMechanisms.InvalidateDiscovery();
            weaponPickupSync.InvalidateDiscovery();
            RoomStreaming.InvalidateDiscovery();
            WorldMechanismSync.InvalidateDiscovery();
        }

        /// <summary>
        /// Host-only. If no checkpoint is current for the scene, nothing is sent. The position is
        /// null when the stable path no longer resolves to an object, so the `Commit` event then
        /// carries only the path.
        /// </summary>
        internal void SendCurrentCheckpointToPlayer(uint playerId, string sceneName)
        {
            if (!network.IsHost || !CheckpointCoordinator.TryGetCurrentCheckpoint(sceneName, out string path)) return;
            network.SendToPlayer(playerId, MessageType.CheckpointEvent,
                CheckpointEventCodec.Encode(CheckpointEventKind.Commit, path,
                    CheckpointCoordinator.FindByStablePath(path)?.transform.position));
        }

        /// <summary>
        /// Client-only request for a real secret bonus. Ghost bonuses, supercharges, negative
        /// secret numbers and objects without a stable identity are refused. The request is
        /// remembered for retry: the first resend comes 1 second later and the request expires
        /// after 12 seconds. Returns true only if the first request was handed to the network.
        /// </summary>
        internal bool RequestSecretBonusPickup(Bonus bonus)
        {
            if (network.IsHost || !network.IsConnected || bonus == null || bonus.ghost ||
                bonus.superCharge || bonus.secretNumber < 0) return false;
            if (!SceneObjectIdentity.TryBuild(bonus, out string scene, out string path, out byte index)) return false;
            var location = new SecretBonusLocation(scene, path, index, bonus.secretNumber);
            pendingClientSecretBonus = location;
            pendingClientSecretBonusKey = SecretBonusKey(location);
            pendingClientSecretBonusNextAt = Time.unscaledTime + 1f;
            pendingClientSecretBonusExpiresAt = Time.unscaledTime + 12f;
            return SendSecretBonusRequest(location);
        }

        private bool SendSecretBonusRequest(SecretBonusLocation location)
        {
            nextSecretBonusSequence++;
            // When the counter wraps to 0 it is moved to 1, so 0 is never sent as a sequence
            // number.
            if (nextSecretBonusSequence == 0) nextSecretBonusSequence = 1;
            return network.SendToHost(MessageType.BonusPickupRequest,
                BonusPickupCodec.EncodeRequest(nextSecretBonusSequence, location));
        }

        /// <summary>
        /// Drops the pending request once it expires or its scene is no longer current. Otherwise
        /// it resends at most once per second, each time with a new sequence number. A request made
        /// at t=5 resends around t=6, 7 and so on, and is dropped at t=17.
        /// </summary>
        private void RetryClientSecretBonusRequest()
        {
            if (network.IsHost || !network.IsConnected || pendingClientSecretBonus == null) return;
            if (Time.unscaledTime >= pendingClientSecretBonusExpiresAt ||
                !SceneObjectIdentity.IsCurrentScene(pendingClientSecretBonus.SceneName))
            {
                pendingClientSecretBonus = null; pendingClientSecretBonusKey = ""; return;
            }
            if (Time.unscaledTime < pendingClientSecretBonusNextAt) return;
            pendingClientSecretBonusNextAt = Time.unscaledTime + 1f;
            SendSecretBonusRequest(pendingClientSecretBonus);
        }

        /// <summary>
        /// The host's own pickup is recorded for later joiners and broadcast reliably to connected
        /// peers, provided it happened in the current scene.
        /// </summary>
        internal void NotifyHostSecretBonusPickedUp(SecretBonusLocation location)
        {
            if (!network.IsHost || !network.IsConnected || location == null) return;
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName)) return;
            RecordCollectedSecretBonus(location);
            network.BroadcastReliable(MessageType.BonusPickup, BonusPickupCodec.EncodeRelay(location));
        }

        /// <summary>
        /// The host validates in sequence: the scene is current, the sender's snapshot is at most 1
        /// second old, the sender is alive, the rate limit passes, the sequence is accepted, and
        /// the bonus resolves as a real, not-yet-activated secret. It then applies the pickup with
        /// the host's own collider, records it and broadcasts it. A rejected request gets no reply,
        /// so the client keeps retrying until its request expires.
        /// </summary>
        private void HandleSecretBonusPickupRequest(uint senderId, byte[] payload)
        {
            if (!network.IsHost || !network.IsConnected) return;
            SecretBonusPickupRequest request = BonusPickupCodec.DecodeRequest(payload);
            SecretBonusLocation location = request.Location;
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName)) return;
            if (!network.HasFreshPlayerSnapshot(senderId, 1f)) return;
            if (!network.Players.TryGetValue(senderId, out PlayerSnapshot remote) || remote == null ||
                (remote.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            if (!secretBonusRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            if (!secretBonusSequences.TryAccept(senderId, request.Sequence)) return;
            var bonus = SceneObjectIdentity.Resolve<Bonus>(location.SceneName, location.ObjectPath, location.ComponentIndex);
            if (bonus == null || bonus.ghost || bonus.superCharge || bonus.secretNumber < 0) return;
            if (SecretBonusReplicationPatch.IsActivated(bonus)) return;
            // 900 is a squared distance, so the sender must be within 30 units of the bonus.
            if ((bonus.transform.position - remote.Position).sqrMagnitude > 900f) return;
            Collider collider = GetLocalPlayerCollider();
            if (collider == null) return;
            if (!SecretBonusReplicationPatch.ApplyRemotePickup(bonus, collider)) return;
            RecordCollectedSecretBonus(location);
            network.BroadcastReliable(MessageType.BonusPickup, BonusPickupCodec.EncodeRelay(location));
        }

        /// <summary>
        /// A relay whose key matches the client's pending request acknowledges it and stops the
        /// retries. If the pickup cannot be applied yet, it is queued for 15 seconds. Receiving the
        /// same key again replaces the entry and restarts that window.
        /// </summary>
        private void ReceiveSecretBonusPickup(byte[] payload)
        {
            var location = BonusPickupCodec.DecodeRelay(payload);
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName)) return;
            string key = SecretBonusKey(location);
            if (pendingClientSecretBonus != null && pendingClientSecretBonusKey == key)
            { pendingClientSecretBonus = null; pendingClientSecretBonusKey = ""; }
            if (!TryApplySecretBonusPickup(location))
            {
                pendingSecretBonusRelays[key] = new PendingSecretBonus
                { Location = location, ExpiresAt = Time.unscaledTime + 15f };
                return;
            }
            pendingSecretBonusRelays.Remove(key);
        }

        /// <summary>
        /// True means no further attempts are needed, which includes bonuses that are ineligible or
        /// already activated. False means try again later: the local player is missing or dead, the
        /// object does not resolve, there is no collider, or the pickup did not apply.
        /// </summary>
        private bool TryApplySecretBonusPickup(SecretBonusLocation location)
        {
            if (localPlayer == null || localPlayer.dead) return false;
            var bonus = SceneObjectIdentity.Resolve<Bonus>(
                location.SceneName, location.ObjectPath, location.ComponentIndex);
            if (bonus == null) return false;
            if (bonus.ghost || bonus.superCharge || bonus.secretNumber < 0) return true;
            if (SecretBonusReplicationPatch.IsActivated(bonus))
                return true;
            Collider collider = GetLocalPlayerCollider();
            if (collider == null) return false;
            return SecretBonusReplicationPatch.ApplyRemotePickup(bonus, collider);
        }

        /// <summary>
        /// The keys are copied first because entries are removed inside the loop, and removing from
        /// a dictionary while enumerating it throws. An entry leaves the queue once it expires, its
        /// scene is no longer current, or it applies.
        /// </summary>
        private void RetrySecretBonusPickups()
        {
            if (pendingSecretBonusRelays.Count == 0) return;
            var keys = new System.Collections.Generic.List<string>(pendingSecretBonusRelays.Keys);
            float now = Time.unscaledTime;
            foreach (string key in keys)
            {
                if (!pendingSecretBonusRelays.TryGetValue(key, out PendingSecretBonus pending)) continue;
                if (pending.ExpiresAt <= now || !SceneObjectIdentity.IsCurrentScene(pending.Location.SceneName) ||
                    TryApplySecretBonusPickup(pending.Location))
                    pendingSecretBonusRelays.Remove(key);
            }
        }
    }
}
