/*
 * Draws the plugin's IMGUI session menu and turns its button presses into session control. The
 * parts are a primary action row plus host, join and diagnostics tabs, and every part is rebuilt
 * from network and scene-load state on each GUI pass. The actions cover hosting, LAN discovery,
 * relay start, retries, manual resync and level loading. DisconnectSession resets every sync
 * subsystem, clears the rate limiters and pending player state, then stops the network, and the
 * disconnect, cancel, retry and failure paths all go through it. Difficulty and co-op settings
 * edited here are only config values until LoadSelectedStartLevel clamps and applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using BepInEx;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Chooses one of three button sets from network state: offline (host or search),
        /// discovering (stop search or host), or an active session with ready, cancel, load and
        /// leave controls.
        /// </summary>
        private void DrawPrimaryActions()
        {
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            // The discovery branch below can only be reached while the network reports itself
            // running, because this test catches every non-running state first.
            if (!network.IsRunning)
            {
                if (GUILayout.Button((string)"HOST GAME", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    // Switching to tab 0 before starting the host brings up the host settings
                    // view; the search button below uses tab 1 the same way.
                    SelectMenuTab(0);
                    StartHost();
                }
                if (GUILayout.Button((string)"SEARCH LAN", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    SelectMenuTab(1);
                    // A new search resets the lobby list scroll so results start from the top.
                    lobbyScroll = Vector2.zero;
                    DiscoverLan();
                }
            }
            else if (network.IsDiscovering)
            {
                if (GUILayout.Button((string)"STOP SEARCH", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    DisconnectSession();
                }

                if (GUILayout.Button((string)"HOST GAME", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    SelectMenuTab(0);
                    StartHost();
                }
            }
            else
            {
                // A failed client attempt replaces the whole row with retry and cancel and nothing
                // else.
                if (network.CanRetryConnection)
                {
                    if (GUILayout.Button((string)"RETRY CONNECTION", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                    {
                        RetryClientConnection();
                    }
                    if (GUILayout.Button((string)"CANCEL", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                    {
                        DisconnectSession();
                    }
                    // The horizontal group is closed here because the early return skips the
                    // shared EndHorizontal below; an unmatched Begin/End pair breaks the IMGUI
                    // layout.
                    GUILayout.EndHorizontal();
                    return;
                }
                // The host gets ready, cancel and load controls, while a client only gets the
                // ready button or the waiting label.
                if (network.IsHost)
                {
                    // Because of short-circuiting, the else branch also runs on frames where the
                    // ready button is drawn but not clicked, so the waiting label can show beside
                    // it when both flags are true.
                    if (SceneLoadPatch.CanManuallyReady
                        && GUILayout.Button((string)"I'M READY", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                    {
                        SceneLoadPatch.MarkLocalReady();
                    }
                    else if (SceneLoadPatch.IsLocallyReady)
                    {
                        GUILayout.Label("READY - WAITING FOR PLAYERS", sectionStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.ExpandWidth(true) });
                    }

                    // The cancel caption depends on whether the pending barrier is only a join
                    // sync or a full level change.
                    if (SceneLoadPatch.CanCancelHostTransition
                        && GUILayout.Button(SceneLoadPatch.IsJoinOnlyBarrier ? "CANCEL JOIN SYNC" : "CANCEL CHANGE", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                    {
                        SceneLoadPatch.CancelHostTransitionByUser();
                    }
                    // The load button is hidden during a transition; LoadSelectedStartLevel checks
                    // the same flag again and sets a status message.
                    if (!SceneLoadPatch.IsTransitionInProgress
                        && GUILayout.Button((string)"LOAD SELECTED LEVEL", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                    {
                        LoadSelectedStartLevel();
                    }
                }
                else if (SceneLoadPatch.CanManuallyReady
                    && GUILayout.Button((string)"I'M READY", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    SceneLoadPatch.MarkLocalReady();
                }
                else if (!network.IsHost && SceneLoadPatch.IsLocallyReady)
                {
                    GUILayout.Label("READY - WAITING FOR HOST", sectionStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.ExpandWidth(true) });
                }

                // The leave caption is picked in priority order: host, connected client,
                // reconnecting client, then a client still connecting; every case calls
                // DisconnectSession.
                if (GUILayout.Button(network.IsHost ? "CLOSE ROOM" : network.IsConnected ? "LEAVE ROOM" : network.IsReconnecting ? "CANCEL RECONNECT" : "CANCEL CONNECTION", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    DisconnectSession();
                }
            }
            GUILayout.EndHorizontal();

            // The resync row and the combined diagnostics of the world object, scene object and
            // item syncs appear only while connected.
            if (network.IsConnected)
            {
                GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
                if (GUILayout.Button("RESYNC WORLD + REBUILD V1", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(36f) }))
                {
                    RequestWorldResync();
                }

                GUILayout.Label(
                    worldObjectSync.Diagnostics + "  /  " + sceneObjectStateSync.Diagnostics + "  /  " + ItemSync.Diagnostics,
                    sectionStyle,
                    Array.Empty<GUILayoutOption>());
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Throttled by unscaled time, so the cooldown also runs while the game is paused. Pressed
        /// at t=10 it sets the next allowed time to 13, so a press at 12.5 is ignored without
        /// feedback. Remote player state is cleared first. The host then resends the initial enemy
        /// snapshot to every other player, while a client sends the host an empty resync request.
        /// </summary>
        private void RequestWorldResync()
        {
            if (!network.IsConnected || Time.unscaledTime < nextManualResyncAt) return;
            nextManualResyncAt = Time.unscaledTime + 3f;
            ClearRemotePlayers();
            if (network.IsHost)
            {
                foreach (PlayerSnapshot p in network.Players.Values)
                    if (p.PlayerId != network.LocalPlayerId)
                        SendInitialEnemySnapshot(p.PlayerId);
            }
            else network.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>());

            Logger.LogInfo((object)("Manual world resynchronization requested. " + worldObjectSync.Diagnostics + " " + ItemSync.Diagnostics));
        }

        /// <summary>
        /// Resets in a fixed order. Sync subsystems come first, then rate limiters and sequence
        /// tables, so a new session starts with no leftover sequence or rate state. Pending damage
        /// and vitals follow, then remote players. The network is stopped after that, and finally
        /// the loading overlay, its input state and background execution are restored.
        /// </summary>
        private void DisconnectSession()
        {
            EnemyMeleeSync.Reset();
            MuseumChessSession.Reset();
            EncounterRecovery.Reset();
            LevelExitCoordinator.Reset();
            WaveIntegrityVerifier.Reset();
            worldObjectSync.Reset();
            sceneObjectStateSync.Reset();
            ItemSync.Reset();
            SceneLoadPatch.ResetSession();
            enemyProjectileSync.Reset();
            enemyExplosionSync.Reset();
            doorStateSync.Reset();
            weaponPickupSync.Reset();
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
            PlayerVitalsRequestAuthority.Reset();
            pendingDamage.Clear();
            // Dropping queued local vitals and the scene reset flag keeps them from being applied
            // in the next session.
            pendingLocalVitals = null;
            pendingSceneVitalsReset = false;
            teamWipeTimer = 0f;
            restartRequested = false;
            ClearRemotePlayers();
            network.Stop();
            // The overlay release and the input-state reset run after the network stops, so a
            // disconnect during a level barrier returns control to the menu.
            SceneLoadPatch.ReleaseOverlayAfterDisconnect(this);
            SetLoadingOverlayInputState(false);
            RestoreBackgroundExecution();
            // Callers that want a different status, such as DisconnectAfterTransitionFailure, must
            // set it after this method returns.
            status = "Offline";
            Logger.LogInfo((object)"Bloodlink session stopped.");
        }

        /// <summary>
        /// Used from the readiness overlay: it ends the session and then hides the panel.
        /// </summary>
        private void ExitReadinessScreen()
        {
            DisconnectSession();
            SetPanelVisible(false);
            Logger.LogInfo((object)"Session disconnected and level readiness overlay closed.");
        }

        internal void DisconnectAfterTransitionFailure(string message)
        {
            DisconnectSession();
            // This assignment must follow DisconnectSession, which sets the status to "Offline"
            // and would otherwise hide the failure message.
            status = message;
        }

        private void RetryClientConnection()
        {
            // The transport type is captured before the session is torn down, so the retry uses
            // the same relay or direct path as the failed attempt.
            bool relayRetry = network.IsRelaySession;
            DisconnectSession();
            if (relayRetry) StartRelayClient();
            else StartClient();
        }

        private void DrawCreateRoomTab()
        {
            GUILayout.Label((string)"HOST SETTINGS", sectionStyle, Array.Empty<GUILayoutOption>());
            bool wasEnabled = GUI.enabled;
            // A connected client sees the host settings disabled. The previous GUI.enabled value
            // is restored afterwards so the fields below stay editable.
            GUI.enabled = !network.IsRunning || network.IsHost;
            // A connected client's toggle shows the host-controlled value, while hosts and offline
            // users see and edit the local config value.
            bool friendlyFire = GUILayout.Toggle(
                network.IsConnected && !network.IsHost ? FriendlyFireEnabled : friendlyFireConfig.Value,
                "FOGO AMIGO  /  permitir dano entre jogadores",
                Array.Empty<GUILayoutOption>());
            // Config is only written when editing is allowed and the value changed. A host then
            // broadcasts one reliable byte, 1 for on and 0 for off, so clients follow.
            if ((!network.IsRunning || network.IsHost) && friendlyFire != friendlyFireConfig.Value)
            {
                friendlyFireConfig.Value = friendlyFire;
                if (network.IsHost) network.BroadcastReliable(MessageType.SessionRules, new[] { (byte)(friendlyFire ? 1 : 0) });
            }
            GUI.enabled = wasEnabled;
            if (network.IsConnected && !network.IsHost)
                GUILayout.Label((string)("FOGO AMIGO: " + (FriendlyFireEnabled ? "ATIVADO" : "DESATIVADO") + "  /  controlado pelo host"), labelStyle, Array.Empty<GUILayoutOption>());
            // The player name and password bind to the same fields as the join tab, so an edit in
            // either tab changes both.
            DrawTextField((string)"PLAYER NAME", ref playerName, 24, false);
            DrawTextField((string)"ROOM NAME", ref lobbyName, 40, false);
            DrawTextField((string)"BIND IPv4", ref bindAddress, 15, false);
            GUILayout.Label((string)"Use 0.0.0.0 for all adapters, or enter a LAN / VPN adapter address.", labelStyle, Array.Empty<GUILayoutOption>());
            DrawTextField((string)"PASSWORD", ref password, 32, true);
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)"MAX PLAYERS", labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(150f) });
            if (GUILayout.Button((string)"-", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
            {
                // The player limit is kept between 2 and 4; pressing "-" at 2 or "+" at 4 leaves
                // it unchanged.
                maxPlayers = Math.Max(2, maxPlayers - 1);
            }
            GUILayout.Label(maxPlayers + " PLAYERS", labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(120f) });
            if (GUILayout.Button((string)"+", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
            {
                maxPlayers = Math.Min(4, maxPlayers + 1);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)"VISIBILITY", labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(150f) });
            if (GUILayout.Button(isPublic ? "PUBLIC LAN ROOM" : "PRIVATE ROOM", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(220f) }))
            {
                isPublic = !isPublic;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label((string)"ONLINE RELAY", sectionStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)"Create an internet room with a short join code. LAN and direct IP hosting stay available above.", labelStyle, Array.Empty<GUILayoutOption>());
            // While a relay start is pending, the button still draws with the pending caption, but
            // the trailing check stops the click from starting a second relay host.
            if (!network.IsRunning
                && GUILayout.Button(relayStartPending ? "CREATING RELAY ROOM..." : "HOST WITH UNITY RELAY", selectedTabStyle,
                    (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(42f) }) && !relayStartPending)
            {
                StartRelayHost();
            }
            // The join code is shown only to a running host that holds a non-empty code, and the
            // copy button places it on the system clipboard.
            if (network.IsRunning && network.IsHost && !string.IsNullOrEmpty(network.RelayJoinCode))
            {
                GUILayout.Label("RELAY JOIN CODE  " + network.RelayJoinCode, selectedTabStyle, Array.Empty<GUILayoutOption>());
                if (GUILayout.Button("COPY JOIN CODE", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(34f) }))
                {
                    GUIUtility.systemCopyBuffer = network.RelayJoinCode;
                }
            }
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)"SESSION DIFFICULTY", labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(150f) });
            // Difficulty steps within 0..4, and the label clamps the stored value before naming it
            // so an out-of-range config still displays a valid name.
            if (GUILayout.Button((string)"-", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
                sessionDifficultyConfig.Value = Mathf.Max(0, sessionDifficultyConfig.Value - 1);
            GUILayout.Label(((GameDifficulty)Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4)).GetDifficultyName(), labelStyle,
                (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(170f) });
            if (GUILayout.Button((string)"+", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
                sessionDifficultyConfig.Value = Mathf.Min(4, sessionDifficultyConfig.Value + 1);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)"CO-OP PROFILE", labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(150f) });
            // Cycles the three profiles modulo 3. "<" adds 2, which steps back: 0 becomes 2 and 2
            // becomes 1. ">" adds 1, so 2 wraps to 0. Clamping first maps a stored value such as 7
            // to 2 before stepping.
            if (GUILayout.Button((string)"<", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
                cooperativeModeConfig.Value = (Mathf.Clamp(cooperativeModeConfig.Value, 0, 2) + 2) % 3;
            // Any value other than 0 or 1 is labelled as the third profile.
            GUILayout.Label(cooperativeModeConfig.Value == 0 ? "CLASSIC CO-OP" : cooperativeModeConfig.Value == 1 ? "BALANCED CO-OP" : "CHAOS CO-OP",
                labelStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(170f) });
            if (GUILayout.Button((string)">", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Width(40f) }))
                cooperativeModeConfig.Value = (Mathf.Clamp(cooperativeModeConfig.Value, 0, 2) + 1) % 3;
            GUILayout.EndHorizontal();
            GUILayout.Label((string)"Enemy durability scales with the number of connected players.", labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Space(8f);
            GUILayout.Label((string)"INITIAL CAMPAIGN LEVEL", sectionStyle, Array.Empty<GUILayoutOption>());
            // The header shows the currently selected start mission above the picker grid.
            string missionNumber = GetMissionName.GetMissionNumberOnly(startMissionNumber);
            string missionName = GetMissionName.GetMissionNameOnly(startMissionNumber);
            GUILayout.Label(missionNumber + "  " + missionName, labelStyle, Array.Empty<GUILayoutOption>());
            startMissionScroll = GUILayout.BeginScrollView(startMissionScroll, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(118f) });
            int[] missions = availableMissions;
            // Column count uses the logical width, screen pixels divided by the UI scale. For
            // example, 1600 px at scale 2 gives 800, which is below 900, so the grid uses 2
            // columns with taller 40 px buttons.
            int columns = Screen.width / GetUiScale() < 900f ? 2 : 3;
            float buttonHeight = columns == 2 ? 40f : 30f;
            // Rows advance by the column count, and the inner bound stops the last row early. For
            // example, 7 missions in 3 columns give rows of 3, 3 and 1.
            for (int base2 = 0; base2 < missions.Length; base2 += columns)
            {
                GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
                for (int column = 0; column < columns && base2 + column < missions.Length; column++)
                {
                    int mission = missions[base2 + column];
                    if (GUILayout.Button(
                        GetMissionName.GetMissionNumberOnly(mission) + "  " + GetMissionName.GetMissionNameOnly(mission),
                        startMissionNumber == mission ? selectedTabStyle : buttonStyle,
                        (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(buttonHeight) }))
                    {
                        // Clicking only records the choice; nothing loads until the host presses
                        // LOAD SELECTED LEVEL.
                        startMissionNumber = mission;
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.Space(10f);
            if (!network.IsRunning)
                GUILayout.Label(
                    (string)"Set your options above, then choose HOST GAME.",
                    labelStyle,
                    Array.Empty<GUILayoutOption>());
            else if (network.IsHost)
                GUILayout.Label(
                    (string)"Use LOAD SELECTED LEVEL above when the party is ready.",
                    labelStyle,
                    Array.Empty<GUILayoutOption>());
            // The roster is drawn for a host even before anyone joins, and for a connected client.
            if (network.IsHost || network.IsConnected) DrawPlayerRoster();
        }

        /// <summary>
        /// Candidates are 1–35, 100–109 and 666–668, which are 48 numbers and match the initial
        /// capacity. Any number whose scene lookup returns null or empty is removed, so the picker
        /// only offers missions this build can resolve to a scene.
        /// </summary>
        private static int[] BuildAvailableMissions()
        {
            var available = new List<int>(48);
            for (int number = 1; number <= 35; number++) available.Add(number);
            for (int number = 100; number <= 109; number++) available.Add(number);
            available.Add(666);
            available.Add(667);
            available.Add(668);
            available.RemoveAll(mission => string.IsNullOrEmpty(GetMissionName.GetSceneName(mission)));
            return available.ToArray();
        }

        /// <summary>
        /// Checks run in order: no transition in progress, the selected mission resolves to a
        /// scene, and this side is a connected host. Only the first two failures set a status
        /// message.
        /// </summary>
        private void LoadSelectedStartLevel()
        {
            if (SceneLoadPatch.IsTransitionInProgress)
            {
                status = "A level transition is already in progress.";
                return;
            }
            string scene = GetMissionName.GetSceneName(startMissionNumber);
            if (string.IsNullOrEmpty(scene))
            {
                status = "Selected mission is not available in this game build.";
                return;
            }
            // A client or a host with no connected session returns here silently, without changing
            // the status.
            if (!network.IsHost || !network.IsConnected)
                return;
            try
            {
                // The config values are clamped before use, so a stored difficulty of 9 becomes 4
                // and a co-op value of -1 becomes 0. The difficulty override is applied before the
                // async load starts.
                SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
                SessionDifficultyOverride.Apply(SessionDifficulty);
                CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
                SceneHelper.LoadSceneAsync(scene, false);
                status = "Host is loading " + GetMissionName.GetMissionNumberOnly(startMissionNumber) + ".";
            }
            catch (Exception exception)
            {
                status = "Could not load selected level: " + exception.Message;
                Logger.LogError((object)status);
            }
        }

        /// <summary>
        /// The user's original runInBackground value is saved only on the first call, so repeated
        /// calls never overwrite it with the already-forced true.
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

        /// <summary>
        /// Does nothing if no value was saved. Clearing the flag lets the next
        /// EnableBackgroundExecution record a fresh original value.
        /// </summary>
        private void RestoreBackgroundExecution()
        {
            if (!hasSavedRunInBackground) return;
            Application.runInBackground = previousRunInBackground;
            hasSavedRunInBackground = false;
        }

        /// <summary>
        /// Relay join needs the network fully stopped, while IP connect and LAN search also stay
        /// available during an active discovery so a search can be replaced directly.
        /// </summary>
        private void DrawJoinRoomTab()
        {
            GUILayout.Label((string)"JOIN WITH UNITY RELAY", sectionStyle, Array.Empty<GUILayoutOption>());
            DrawTextField((string)"RELAY JOIN CODE", ref relayJoinCode, 12, false);
            if (!network.IsRunning
                && GUILayout.Button((string)"JOIN RELAY ROOM", selectedTabStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(40f) }))
            {
                StartRelayClient();
            }
            GUILayout.Label((string)"JOIN BY ADDRESS", sectionStyle, Array.Empty<GUILayoutOption>());
            DrawTextField((string)"PLAYER NAME", ref playerName, 24, false);
            DrawTextField((string)"HOST IP / VPN IP", ref address, 48, false);
            DrawTextField((string)"UDP PORT", ref portText, 5, false);
            DrawTextField((string)"ROOM PASSWORD", ref password, 32, true);
            GUILayout.BeginHorizontal(Array.Empty<GUILayoutOption>());
            if (!network.IsHost && (!network.IsRunning || network.IsDiscovering) &&
                    GUILayout.Button((string)"CONNECT BY IP", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(40f) }))
            {
                StartClient();
            }
            if (!network.IsHost && (!network.IsRunning || network.IsDiscovering) &&
                    GUILayout.Button(network.IsDiscovering ? "REFRESH LAN SEARCH" : "FIND LAN ROOMS", buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(40f) }))
            {
                lobbyScroll = Vector2.zero;
                DiscoverLan();
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.Label((string)"DETECTED ROOMS", sectionStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label(
                network.IsDiscovering ?
                    (string)"Scanning the local network..." :
                    (string)("Rooms found: " + network.DiscoveredLobbies.Count),
                labelStyle,
                Array.Empty<GUILayoutOption>());
            lobbyScroll = GUILayout.BeginScrollView(lobbyScroll, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(160f) });
            // When joining is not allowed, the list draws no buttons at all, because the
            // short-circuit skips GUILayout.Button.
            bool canJoinFromLan = !network.IsHost && (!network.IsRunning || network.IsDiscovering);
            // Iterates over an array copy of the discovered lobby list rather than the live
            // collection.
            foreach (DiscoveredLobby lobby in network.DiscoveredLobbies.ToArray())
            {
                // Password-protected rooms get a locked tag; the caption also shows occupancy and
                // the address:port used to join.
                string protection = lobby.RequiresPassword ? " [LOCKED]" : string.Empty;
                string caption = $"JOIN  {lobby.Name}{protection}   {lobby.PlayerCount}/{lobby.MaxPlayers}   {lobby.Address}:{lobby.Port}";
                if (canJoinFromLan && GUILayout.Button(caption, buttonStyle, (GUILayoutOption[])(object)new GUILayoutOption[1] { GUILayout.Height(44f) }))
                {
                    JoinLobby(lobby);
                }
            }
            GUILayout.EndScrollView();
            if (network.IsConnected) DrawPlayerRoster();
        }

        private void DrawDiagnosticsTab()
        {
            GUILayout.Label((string)"LIVE CONNECTION", sectionStyle, Array.Empty<GUILayoutOption>());
            // State and role labels check reconnecting before connected, then a failed attempt,
            // then a connection in progress, and finally offline.
            string state = network.IsReconnecting ? "RECONNECTING" : network.IsConnected ? "CONNECTED" : network.CanRetryConnection ? "CONNECTION FAILED" : network.IsRunning ? "CONNECTING" : "OFFLINE";
            string role = network.IsHost ? "HOST" : network.IsConnected ? "CLIENT" : network.CanRetryConnection ? "CLIENT (FAILED)" : network.IsRunning ? "CLIENT (CONNECTING)" : "OFFLINE";
            GUILayout.Label((string)("State: " + state), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Role: " + role), labelStyle, Array.Empty<GUILayoutOption>());
            // The capacity shows the configured limit only on the host; elsewhere it shows the
            // upper bound of 4 that the host settings allow.
            GUILayout.Label((string)("Players: " + network.Players.Count + " / " + (network.IsHost ? maxPlayers : 4)), labelStyle, Array.Empty<GUILayoutOption>());
            // A listen port of 0 is treated as no bound port, so the port typed in the join tab is
            // shown instead.
            GUILayout.Label((string)("UDP port: " + (network.ListenPort == 0 ? portText : network.ListenPort.ToString())), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Space(8f);
            GUILayout.Label((string)("ROUND TRIP TIME  " + network.PingMilliseconds + " ms"), sectionStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("RTT P95: " + network.Rtt95Milliseconds + " ms"), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Jitter EWMA: " + network.JitterMilliseconds.ToString("0.0") + " ms"), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Snapshot loss estimate: " + network.PacketLossPercent.ToString("0.0") + "%"), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Snapshot TX / RX: " + network.SnapshotSendRate.ToString("0.0") + " / " + network.SnapshotReceiveRate.ToString("0.0") + " per s"), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Packet TX / RX: " + network.PacketSendRate.ToString("0.0") + " / " + network.PacketReceiveRate.ToString("0.0") + " per s"), labelStyle, Array.Empty<GUILayoutOption>());
            GUILayout.Label((string)("Traffic TX / RX: " + network.SentBytesPerSecond.ToString("0") + " / " + network.ReceivedBytesPerSecond.ToString("0") + " B/s"), labelStyle, Array.Empty<GUILayoutOption>());
            if (!string.IsNullOrEmpty(network.LastError))
            {
                GUILayout.Label((string)("Last error: " + network.LastError), labelStyle, Array.Empty<GUILayoutOption>());
            }
            // The roster is drawn on this tab regardless of connection state.
            DrawPlayerRoster();
        }
    }
}
