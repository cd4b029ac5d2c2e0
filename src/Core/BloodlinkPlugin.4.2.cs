/*
 * Draws the co-op overlay for a Bloodlink session and handles session lifecycle actions:
 * off-screen teammate markers, team ping markers, the level synchronization overlay and the
 * teammate HUD, plus disconnect, reconnect, level start and local appearance settings. A team
 * marker starts as a key press in UpdateTeamMarkers. It becomes a request that the host checks in
 * HandleTeamMarkerRequest, and the host then broadcasts it as a relay that clients add through
 * ReceiveTeamMarker. Every path stores markers through AddTeamMarker, and each marker expires
 * eight seconds later. The drawing methods use Unity IMGUI, so they belong in OnGUI, and they rely
 * on EnsureMenuStyles to build the shared styles before use. DisconnectSession resets every sync
 * subsystem and limiter before stopping the network, and the exit and retry paths go through it.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{


    // UI -----------------------------------------------------------------------
    private void DrawTeammateMarkers()
    {
        // Without a live session and a player camera there is nothing to project, so no markers
        // are drawn.
        if (!network.IsConnected || localPlayer == null || localPlayer.cc == null || localPlayer.cc.cam == null) return;
        Camera camera = localPlayer.cc.cam;
        Vector2 center = new(Screen.width * .5f, Screen.height * .5f);
        // Half-extents of the inner rectangle that edge markers are pushed onto; the margins leave
        // room for the 176x28 box. At 1920x1080 the centre is (960,540), which gives maxX 864 and
        // maxY 512; the floor of 24 keeps them positive on tiny screens.
        float maxX = Mathf.Max(24f, center.x - 96f), maxY = Mathf.Max(24f, center.y - 28f);
        foreach (PlayerSnapshot remote in network.Players.Values)
        {
            // Skips the local player, players with movement flag bit 4 set (the HUD shows these as
            // eliminated) and players whose snapshot is older than 0.75 seconds.
            if (remote == null || remote.PlayerId == network.LocalPlayerId || (remote.MovementFlags & 4) != 0 || !network.HasFreshPlayerSnapshot(remote.PlayerId, 0.75f)) continue;
            // Aims at a point 1.5 units above the player's position rather than at the feet.
            Vector3 projected = camera.WorldToScreenPoint(remote.Position + Vector3.up * 1.5f);
            // WorldToScreenPoint measures y from the bottom, while GUI rects measure from the top,
            // so y is flipped.
            Vector2 screen = new(projected.x, Screen.height - projected.y);
            // For a point behind the camera (negative z), mirroring through the centre makes the
            // marker point to the correct side. A player visible inside a 20px margin needs no
            // edge marker and is skipped.
            if (projected.z < 0f) screen = center * 2f - screen;
            else if (screen.x >= 20f && screen.x <= Screen.width - 20f && screen.y >= 20f && screen.y <= Screen.height - 20f) continue;
            Vector2 direction = screen - center;
            // A zero-length direction cannot be normalized, so it defaults to straight up.
            if (direction.sqrMagnitude < .001f) direction = Vector2.up;
            direction.Normalize();
            // Takes the distance along the direction to whichever edge of the inner rectangle is
            // hit first. For direction (0.6,0.8) at 1920x1080, 864/0.6=1440 and 512/0.8=640, so
            // the scale is 640 and the marker lands at (1344,1052).
            float scale = Mathf.Min(maxX / Mathf.Max(.001f, Mathf.Abs(direction.x)), maxY / Mathf.Max(.001f, Mathf.Abs(direction.y)));
            Vector2 clamped = center + direction * scale;
            // The box is centred on the edge point and then clamped so it stays at least 4px
            // inside the screen.
            Rect rect = new(clamped.x - 88f, clamped.y - 14f, 176f, 28f);
            rect.x = Mathf.Clamp(rect.x, 4f, Screen.width - rect.width - 4f);
            rect.y = Mathf.Clamp(rect.y, 4f, Screen.height - rect.height - 4f);
            float distance = Vector3.Distance(localPlayer.transform.position, remote.Position);
            GUI.Box(rect, $"{(remote.PlayerName ?? "PLAYER")}  {remote.Health} HP  {Mathf.RoundToInt(distance)} m");
        }
    }

    private void UpdateTeamMarkers()
    {
        // Expiry runs on every call, even offline; iterating backwards keeps RemoveAt from
        // skipping the element that shifts down.
        for (int index = activeTeamMarkers.Count - 1; index >= 0; index--)
            if (Time.unscaledTime >= activeTeamMarkers[index].ExpiresAt) activeTeamMarkers.RemoveAt(index);
        // A ping fires only on the frame the configured key goes down, and not while the session
        // panel is open or the player is dead.
        if (!network.IsConnected || showPanel || localPlayer == null || localPlayer.dead || teamMarkerKeyConfig == null || !Input.GetKeyDown(teamMarkerKeyConfig.Value)) return;
        // Falls back to Camera.main when the player has no camera controller.
        Camera camera = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
        if (camera == null) return;
        // The sequence wraps on overflow; when it wraps to 0 it is bumped to 1, so a sent sequence
        // is never 0.
        unchecked { nextTeamMarkerSequence++; }
        if (nextTeamMarkerSequence == 0) nextTeamMarkerSequence = 1;
        Vector3 origin = camera.transform.position, direction = camera.transform.forward;
        byte kind = 0;
        // Casts up to 250 units. Mask ~4 clears bit 2, which excludes layer 2 (Unity's Ignore
        // Raycast layer), and trigger colliders are ignored.
        if (Physics.Raycast(origin, direction, out RaycastHit hit, 250f, ~4, QueryTriggerInteraction.Ignore))
        {
            Vector3 target = hit.point;
            // A hit on any collider under an EnemyIdentifier is tagged kind 1 (enemy); everything
            // else stays kind 0 (location).
            if (hit.collider.GetComponentInParent<EnemyIdentifier>() != null) kind = 1;
            byte[] request = TeamMarkerCodec.EncodeRequest(nextTeamMarkerSequence, target, kind);
            // The host validates its own request directly instead of sending a message to itself.
            if (network.IsHost) HandleTeamMarkerRequest(network.LocalPlayerId, request);
            else network.SendToHost(MessageType.TeamMarker, request);
        }
        else
        {
            // On a miss the marker is placed 60 units straight ahead as a plain location.
            byte[] request = TeamMarkerCodec.EncodeRequest(nextTeamMarkerSequence, origin + direction * 60f, kind);
            if (network.IsHost) HandleTeamMarkerRequest(network.LocalPlayerId, request);
            else network.SendToHost(MessageType.TeamMarker, request);
        }
    }

    private void BroadcastAuthoritativeSceneState()
    {
        // Host-only, and only once at least one other player is present, snapshot sync is ready
        // and no level transition is running. The nextSceneStateBroadcastAt check throttles it.
        if (!network.IsHost || !network.IsConnected || network.Players.Count <= 1 || !network.SceneSnapshotSyncReady || SceneLoadPatch.IsTransitionInProgress || Time.unscaledTime < nextSceneStateBroadcastAt) return;
        string sceneName = SceneHelper.CurrentScene;
        Scene loadedScene = SceneManager.GetActiveScene();
        // Nothing is broadcast until the readiness policy reports the current scene as fully
        // loaded, so clients are not told about a half-loaded level.
        if (!LevelSceneReadinessPolicy.IsFullyLoaded(
                sceneName,
                SceneHelper.CurrentScene,
                SceneHelper.PendingScene,
                loadedScene.IsValid(),
                loadedScene.isLoaded)) return;
        // The timer is set only after the readiness checks pass, so while loading it keeps
        // retrying each call. Once loaded, it broadcasts at most every 3 seconds.
        nextSceneStateBroadcastAt = Time.unscaledTime + 3.0f;
        // The session difficulty is sent as a single byte next to the scene name.
        network.BroadcastReliable(MessageType.JoinSessionState, JoinSessionStateCodec.Encode(sceneName, (byte)SessionDifficulty));
    }

    private void HandleTeamMarkerRequest(uint senderId, byte[] payload)
    {
        // Rejects sender id 0. A remote sender also needs a snapshot fresher than 0.5 seconds; the
        // host's own requests skip that freshness check.
        if (!network.IsHost || senderId == 0 || (senderId != network.LocalPlayerId && !network.HasFreshPlayerSnapshot(senderId, 0.5f))) return;
        // Senders with movement flag bit 4 set, the state the HUD shows as eliminated, cannot
        // place markers.
        if (!network.Players.TryGetValue(senderId, out PlayerSnapshot sender) || sender == null || (sender.MovementFlags & 4) != 0) return;
        TeamMarker request = TeamMarkerCodec.DecodeRequest(payload);
        // Because of short-circuiting, the sequence tracker is consulted only for requests the
        // rate limiter already accepted.
        if (!teamMarkerRateLimiter.TryAccept(senderId, Time.unscaledTime) || !teamMarkerSequences.TryAccept(senderId, request.Sequence)) return;
        // Drops markers more than 250 units from the sender's last known position; squared values
        // are compared (62500) to avoid a square root.
        if ((request.Position - sender.Position).sqrMagnitude > 250f * 250f) return;
        // The relay carries the validated sender id from the host, not an id taken from the
        // payload.
        byte[] relay = TeamMarkerCodec.EncodeRelay(senderId, request.Sequence, request.Position, request.Kind);
        // The host stores the marker locally before broadcasting the relay to the session.
        AddTeamMarker(new TeamMarker { OwnerPlayerId = senderId, Sequence = request.Sequence, Position = request.Position, Kind = request.Kind });
        network.BroadcastReliable(MessageType.TeamMarker, relay);
    }

    private void ReceiveTeamMarker(byte[] payload)
    {
        TeamMarker marker = TeamMarkerCodec.DecodeRelay(payload);
        // Relays whose owner is not a known player are discarded.
        if (!network.Players.ContainsKey(marker.OwnerPlayerId)) return;
        AddTeamMarker(marker);
    }

    private void AddTeamMarker(TeamMarker marker)
    {
        if (marker == null) return;
        // An existing entry with the same owner and sequence is replaced, so a repeated relay
        // refreshes its expiry instead of drawing twice.
        activeTeamMarkers.RemoveAll(item => item.OwnerPlayerId == marker.OwnerPlayerId && item.Sequence == marker.Sequence);
        activeTeamMarkers.Add(new ActiveTeamMarker
        {
            OwnerPlayerId = marker.OwnerPlayerId,
            Sequence = marker.Sequence,
            Position = marker.Position,
            Kind = marker.Kind,
            ExpiresAt = Time.unscaledTime + 8f
        });
    }

    private void DrawTeamMarkers()
    {
        if (activeTeamMarkers.Count == 0 || localPlayer == null) return;
        Camera camera = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
        if (camera == null) return;
        Vector2 center = new(Screen.width * .5f, Screen.height * .5f);
        foreach (ActiveTeamMarker item in activeTeamMarkers)
        {
            // Falls back to "PLAYER" when the marker's owner is no longer in the player table.
            string name = network.Players.TryGetValue(item.OwnerPlayerId, out PlayerSnapshot owner) && owner != null ? owner.PlayerName : "PLAYER";
            Vector3 projected = camera.WorldToScreenPoint(item.Position);
            Vector2 screen = new(projected.x, Screen.height - projected.y);
            // Points behind the camera are mirrored through the centre, the same as in
            // DrawTeammateMarkers.
            if (projected.z < 0f) screen = center * 2f - screen;
            // Visible means in front of the camera and at least 16px inside every screen edge.
            bool onScreen = projected.z > 0f && screen.x >= 16f && screen.x <= Screen.width - 16f && screen.y >= 16f && screen.y <= Screen.height - 16f;
            if (!onScreen)
            {
                Vector2 direction = screen - center;
                if (direction.sqrMagnitude < .001f) direction = Vector2.up;
                direction.Normalize();
                // The margins of 92 and 24 suit the 184x40 marker box, and the floor of 20 keeps
                // the rectangle positive on small screens.
                float maximumX = Mathf.Max(20f, center.x - 92f), maximumY = Mathf.Max(20f, center.y - 24f);
                float scale = Mathf.Min(maximumX / Mathf.Max(.001f, Mathf.Abs(direction.x)), maximumY / Mathf.Max(.001f, Mathf.Abs(direction.y)));
                screen = center + direction * scale;
            }
            int distance = Mathf.RoundToInt(Vector3.Distance(localPlayer.transform.position, item.Position));
            // Kind 1 is labelled ENEMY; any other kind is labelled LOCATION.
            string label = $"{name}{(item.Kind == 1 ? "  ENEMY" : "  LOCATION")}  {distance} m";
            Rect rect = new(screen.x - 92f, screen.y - 20f, 184f, 40f);
            rect.x = Mathf.Clamp(rect.x, 2f, Screen.width - rect.width - 2f);
            rect.y = Mathf.Clamp(rect.y, 2f, Screen.height - rect.height - 2f);
            // The "!" line sits above the label as an icon row inside the same box.
            GUI.Box(rect, Localize("!\n" + label));
        }
    }

    private void DrawLevelLoadingOverlay()
    {
        EnsureMenuStyles();
        // The current matrix is saved so that the finally block can restore it even if layout
        // throws.
        Matrix4x4 oldMatrix = GUI.matrix;
        float scale = GetUiScale();
        GUI.matrix = oldMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
            // Layout is done in unscaled units. At 1024x576 the scale is 0.8, so the virtual
            // canvas is 1280x720 and the panel is the full 620x376.
            float scaledW = Screen.width / scale;
            float scaledH = Screen.height / scale;
            float w = Mathf.Min(620f, scaledW - 32f), h = Mathf.Min(376f, scaledH - 16f);
            Rect rect = new((scaledW - w) * .5f, (scaledH - h) * .5f, w, h);
            // A full-screen scrim behind the panel covers the game view while the level loads.
            GUI.Box(new Rect(0, 0, scaledW, scaledH), GUIContent.none, scrimStyle);
            GUI.Box(rect, GUIContent.none, panelStyle);
            GUILayout.BeginArea(new Rect(rect.x + 24f, rect.y + 20f, rect.width - 48f, rect.height - 40f));
            GUILayout.Label(Localize("BLOODLINK  //  LEVEL SYNCHRONIZATION"), sectionStyle);
            GUILayout.Space(10f);
            GUILayout.Label(Localize(SceneLoadPatch.LoadingStatus), loadingStatusStyle, GUILayout.ExpandHeight(true));
            GUILayout.FlexibleSpace();
            // When the button is clicked this frame, the ready label is skipped until the next
            // frame.
            if (SceneLoadPatch.CanManuallyReady && GUILayout.Button(Localize("I'M READY - START WHEN EVERYONE IS READY"), selectedTabStyle, GUILayout.Height(44f)))
                SceneLoadPatch.MarkLocalReady();
            else if (SceneLoadPatch.IsLocallyReady)
                GUILayout.Label(Localize(SceneLoadPatch.LocalReadyStatus), sectionStyle);
            // The same cancel action is labelled differently when the barrier exists only for a
            // joining player.
            if (SceneLoadPatch.CanCancelHostTransition && GUILayout.Button(Localize(SceneLoadPatch.IsJoinOnlyBarrier ? "CANCEL JOIN SYNC" : "CANCEL LEVEL CHANGE"), buttonStyle, GUILayout.Height(36f)))
                SceneLoadPatch.CancelHostTransitionByUser();
            if (GUILayout.Button(Localize("OPEN SESSION MENU"), buttonStyle, GUILayout.Height(40f)))
            {
                SetPanelVisible(true);
                // Jumps to terminal screen 0 only when the native terminal is available.
                if (NativeTerminalReady) ShowTerminalScreen(0);
            }
            if (GUILayout.Button(Localize("DISCONNECT AND CLOSE READY SCREEN"), buttonStyle, GUILayout.Height(40f)))
                ExitReadinessScreen();
            GUILayout.EndArea();
        }
        finally
        {
            GUI.matrix = oldMatrix;
        }
    }

    /// <summary>
    /// Routes every displayed string through the Bloodlink localization table.
    /// </summary>
    private static string Localize(string value) => ULTRAKILL.Bloodlink.UI.BloodlinkLocalization.Text(value);
    private void DrawCoopHud()
    {
        EnsureMenuStyles();
        // The header shows the current ping and adds a friendly-fire tag only when that rule is
        // on.
        GUI.Label(new Rect(16, 10, 300, 20), Localize($"BLOODLINK  //  {network.PingMilliseconds} ms{(FriendlyFireEnabled ? "  //  FOGO AMIGO" : string.Empty)}"), labelStyle);
        int row = 0;
        // Sorting by player id keeps card order stable between frames.
        foreach (PlayerSnapshot player in network.Players.Values.OrderBy(p => p.PlayerId))
        {
            if (player.PlayerId == network.LocalPlayerId) continue;
            bool downed = (player.MovementFlags & 4) != 0;
            // Cards are 65px tall and spaced 78px apart, which leaves a 13px gap.
            float y = 38f + row * 78f;
            Rect card = new(16f, y, Mathf.Min(290f, Screen.width - 32f), 65f);
            DrawHudRect(card, new Color(.025f, .02f, .025f, .82f));
            Rect portrait = new(card.x + 6f, card.y + 9f, 40f, 42f);
            // The portrait is built from layered rectangles: a grey offset shadow, a white frame,
            // a dark fill, a head and a visor strip.
            DrawHudRect(new Rect(portrait.x + 6f, portrait.y - 5f, 40f, 42f), new Color(.65f, .65f, .68f, 1f));
            DrawHudRect(portrait, Color.white);
            DrawHudRect(new Rect(portrait.x + 3f, portrait.y + 3f, portrait.width - 6f, portrait.height - 6f), new Color(.12f, .13f, .16f));
            DrawHudRect(new Rect(portrait.x + 8f, portrait.y + 9f, 24f, 20f), downed ? Color.gray : new Color(.72f, .76f, .83f));
            // The visor uses the player's packed light colour unless the player is eliminated.
            DrawHudRect(new Rect(portrait.x + 10f, portrait.y + 15f, 20f, 5f), downed ? new Color(.2f, .2f, .2f) : PlayerAppearanceColor.Unpack(player.LightColor));
            DrawHudRect(new Rect(portrait.x + 15f, portrait.y + 30f, 10f, 3f), Color.white);
            float textX = card.x + 62f;
            GUI.Label(new Rect(textX, card.y + 3f, card.width - 70f, 22f), player.PlayerName ?? "PLAYER", hudTextStyle);
            Rect bar = new(textX, card.y + 31f, card.width - 75f, 17f);
            DrawHudRect(new Rect(bar.x - 2f, bar.y - 2f, bar.width + 4f, bar.height + 4f), Color.white);
            DrawHudRect(bar, new Color(.17f, .015f, .025f));
            // The bar scales against 200 once health exceeds 100, otherwise against 100. For
            // example, 150 HP fills 75% and 80 HP fills 80%.
            float hudMaximum = player.Health > 100 ? 200f : 100f;
            DrawHudRect(new Rect(bar.x, bar.y, bar.width * (downed ? 0 : Mathf.Clamp01(player.Health / hudMaximum)), bar.height), new Color(.9f, .035f, .08f));
            // Snapshots older than 2 seconds add a no-signal suffix to the health text.
            GUI.Label(new Rect(textX, card.y + 46f, card.width - 70f, 19f), Localize(downed
                ? "ELIMINADO / ESPECTADOR"
                : $"{player.Health} HP{(network.HasFreshPlayerSnapshot(player.PlayerId, 2f) ? string.Empty : "  /  SEM SINAL")}"), labelStyle);
            row++;
        }
    }

    private static void DrawHudRect(Rect rect, Color color)
    {
        // Empty or negative rects are skipped, which also covers a zero-width health bar.
        if (rect.width <= 0f || rect.height <= 0f) return;
        // The white texture is tinted through GUI.color, and the previous colour is restored so
        // later GUI draws are not tinted.
        Color previous = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = previous;
    }

    private void RequestWorldResync()
    {
        // Manual resyncs are limited to one every 3 seconds.
        if (!network.IsConnected || Time.unscaledTime < nextManualResyncAt) return;
        nextManualResyncAt = Time.unscaledTime + 3f;
        // Remote players are cleared first so that stale avatars are rebuilt from the fresh state.
        ClearRemotePlayers();
        if (network.IsHost)
        {
            // The host pushes a fresh enemy snapshot to every other player; a client sends the
            // host an empty resync request instead.
            foreach (PlayerSnapshot player in network.Players.Values)
                if (player.PlayerId != network.LocalPlayerId) SendInitialEnemySnapshot(player.PlayerId);
        }
        else network.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>());
        Logger.LogInfo($"Manual world resynchronization requested. {worldObjectSync.Diagnostics} {ItemSync.Diagnostics}");
    }

    private void DisconnectSession()
    {
        // Both EOS generation counters are advanced before the lobby handle is closed.
        eosOperationGeneration++;
        eosSearchGeneration++;
        eosLobbies?.Close();
        RestoreTerminalMovementRule();
        terminalRemoteSpeed = 1f;
        // Every sync subsystem, limiter and pending queue is reset, so no state carries over into
        // the next session.
        EnemyMeleeSync.Reset(); MuseumChessSession.Reset(); EncounterRecovery.Reset(); LevelExitCoordinator.Reset(); WaveIntegrityVerifier.Reset();
        worldObjectSync.Reset();
        sceneObjectStateSync.Reset();
        ItemSync.Reset();
        SceneLoadPatch.ResetSession();
        enemyProjectileSync.Reset();
        enemyExplosionSync.Reset();
        doorStateSync.Reset();
        weaponPickupSync.Reset();
        activeTeamMarkers.Clear(); teamMarkerSequences.Clear(); teamMarkerRateLimiter.Clear();
        fireRateLimiter.Clear(); animationRateLimiter.Clear(); coinProjectileRateLimiter.Clear(); nailProjectileRateLimiter.Clear(); rocketProjectileRateLimiter.Clear();
        damageRequestSequences.Clear(); damageRequestRateLimiter.Clear(); resyncRequestRateLimiter.Clear(); playerVitalsRequestSequences.Clear(); playerVitalsRateLimiter.Clear(); PlayerVitalsRequestAuthority.Reset();
        pendingDamage.Clear(); pendingLocalVitals = null; pendingSceneVitalsReset = false; teamWipeTimer = 0f;
        restartRequested = false;
        // Remote players are cleared before the network is stopped.
        ClearRemotePlayers(); network.Stop();
        SceneLoadPatch.ReleaseOverlayAfterDisconnect(this);
        SetLoadingOverlayInputState(false);
        // Restores the runInBackground value saved by EnableBackgroundExecution, if one was saved.
        RestoreBackgroundExecution();
        // Status is set to "Offline" last, so callers that want another message must set it
        // afterwards.
        status = "Offline";
        Logger.LogInfo("Bloodlink session stopped.");
    }

    private void ExitReadinessScreen()
    {
        // Disconnects before hiding the panel, so the overlay is released by the session reset.
        DisconnectSession();
        SetPanelVisible(false);
        Logger.LogInfo("Session disconnected and level readiness overlay closed.");
    }

    internal void DisconnectAfterTransitionFailure(string message)
    {
        DisconnectSession();
        // Set after DisconnectSession, which would otherwise overwrite the message with "Offline".
        status = message;
    }

    private void RetryClientConnection()
    {
        // The session type is read before DisconnectSession tears the session down. A terminal
        // connection of 0 also counts as EOS.
        bool eos = network.IsEosSession || terminalConnection == 0;
        // Relay is chosen only for sessions that are not EOS.
        bool relay = network.IsRelaySession && !network.IsEosSession;
        DisconnectSession();
        if (eos)
        {
            terminalConnection = 0;
            SearchEosRooms();
        }
        else if (relay)
        {
            // A relay session reconnects through the relay client; any other non-EOS session falls
            // through to a direct client.
            StartRelayClient();
        }
        else
        {
            StartClient();
        }
    }

    private static int[] BuildAvailableMissions()
    {
        // The capacity 48 equals 35 missions plus 10 entries from 100-109 plus 3 entries from
        // 666-668.
        List<int> missions = new(48);
        for (int mission = 1; mission <= 35; mission++) missions.Add(mission);
        for (int battle = 100; battle <= 109; battle++) missions.Add(battle);
        missions.Add(666);
        missions.Add(667);
        missions.Add(668);
        // Numbers that map to no scene in this game build are dropped, so only playable entries
        // remain.
        missions.RemoveAll(mission => string.IsNullOrEmpty(GetMissionName.GetSceneName(mission)));
        return missions.ToArray();
    }

    private void LoadSelectedStartLevel()
    {
        // Refuses to start while any level transition is running.
        if (SceneLoadPatch.IsTransitionInProgress) { status = "A level transition is already in progress."; return; }
        // Game mode 1 always loads the CreditsMuseum2 scene instead of the selected mission.
        string sceneName = SelectedGameMode == 1 ? "CreditsMuseum2" : GetMissionName.GetSceneName(startMissionNumber);
        if (string.IsNullOrEmpty(sceneName))
        {
            status = "Selected mission is not available in this game build.";
            return;
        }
        // The availability message above is shown to anyone, but only a connected host actually
        // loads a level.
        if (!network.IsHost || !network.IsConnected) return;
        try
        {
            // Difficulty is clamped to 0-4 and cooperative mode to 0-2 before they are applied and
            // published.
            SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
            SessionDifficultyOverride.Apply(SessionDifficulty);
            CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
            // Rules are published after the load starts. On an exception, the status and log carry
            // its message.
            SceneHelper.LoadSceneAsync(sceneName, false);
            PublishTerminalSessionRules();
            status = $"Host is loading {GetMissionName.GetMissionNumberOnly(startMissionNumber)}.";
        }
        catch (Exception exception)
        {
            status = $"Could not load selected level: {exception.Message}";
            Logger.LogError(status);
        }
    }

    private void EnableBackgroundExecution()
    {
        // The original value is saved only once, so repeated calls do not overwrite it with true.
        if (!hasSavedRunInBackground)
        {
            previousRunInBackground = Application.runInBackground;
            hasSavedRunInBackground = true;
        }
        Application.runInBackground = true;
    }

    private void RestoreBackgroundExecution()
    {
        // Without a saved value there is nothing to restore; clearing the flag lets the next
        // enable save again.
        if (!hasSavedRunInBackground) return;
        Application.runInBackground = previousRunInBackground;
        hasSavedRunInBackground = false;
    }

    private float DrawColorSlider(string channel, float value)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(channel, labelStyle, GUILayout.Width(20));
        // The slider works in 0-1, while the label shows 0-255; 0.5 gives 127.5, which RoundToInt
        // shows as 128. The caller must store the returned value.
        float v = GUILayout.HorizontalSlider(value, 0f, 1f);
        GUILayout.Label(Mathf.RoundToInt(v * 255).ToString(), labelStyle, GUILayout.Width(36));
        GUILayout.EndHorizontal();
        return v;
    }

    private void ApplyAppearancePreset(string primary, string secondary, string light, int glow)
    {
        // Each chained assignment updates both the edit text and the stored config at once.
        primaryColorText = primaryColorConfig.Value = primary;
        secondaryColorText = secondaryColorConfig.Value = secondary;
        lightColorText = lightColorConfig.Value = light;
        glowIntensityConfig.Value = glow;
        UpdateAppearanceConfig();
    }

    private void UpdateAppearanceConfig()
    {
        // A null config means the settings are not bound yet, so nothing is applied.
        if (primaryColorConfig == null) return;
        // Text is copied into config only when it passes the RGB check and differs, so partial
        // edits never reach config.
        if (TerminalInputRules.IsRgb(primaryColorText) && primaryColorText != primaryColorConfig.Value) primaryColorConfig.Value = primaryColorText;
        if (TerminalInputRules.IsRgb(secondaryColorText) && secondaryColorText != secondaryColorConfig.Value) secondaryColorConfig.Value = secondaryColorText;
        if (TerminalInputRules.IsRgb(lightColorText) && lightColorText != lightColorConfig.Value) lightColorConfig.Value = lightColorText;
        // Glow is clamped to 0-255 so the byte cast below cannot wrap.
        glowIntensityConfig.Value = Mathf.Clamp(glowIntensityConfig.Value, 0, 255);
        // Each colour is parsed from config with its own fallback, so invalid config still yields
        // a usable colour.
        localPrimaryColor = ParseAppearanceColor(primaryColorConfig.Value, 0xCC2F3D);
        localSecondaryColor = ParseAppearanceColor(secondaryColorConfig.Value, 0x30343B);
        localLightColor = ParseAppearanceColor(lightColorConfig.Value, 0x75D9FF);
        localGlowIntensity = (byte)glowIntensityConfig.Value;
    }

    private uint ParseAppearanceColor(string html, uint fallback)
    {
        // Parses Unity HTML colour strings; a failed parse returns the fallback unchanged.
        return ColorUtility.TryParseHtmlString(html, out Color color) ? PlayerAppearanceColor.Pack(color) : fallback;
    }

    private void EnsureMenuStyles()
    {
        // panelStyle marks that the styles were built, since every style is built together once.
        // GUI.skin is only available during OnGUI.
        if (panelStyle != null) return;
        panelTexture = MakeMenuTexture(new Color(.015f, .015f, .018f, .84f));
        accentTexture = MakeMenuTexture(new Color(.34f, .025f, .04f, 1f));
        accentHoverTexture = MakeMenuTexture(Color.white);
        scrimTexture = MakeMenuTexture(new Color(.015f, .010f, .015f, .72f));
        panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = panelTexture }, border = new RectOffset(2, 2, 2, 2) };
        scrimStyle = new GUIStyle(GUI.skin.box) { normal = { background = scrimTexture }, border = new RectOffset(0, 0, 0, 0) };
        titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = Color.white } };
        sectionStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, normal = { textColor = new Color(1f, .25f, .3f) } };
        labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, normal = { textColor = Color.white } };
        statusStyle = new GUIStyle(labelStyle) { wordWrap = true, clipping = TextClipping.Clip };
        loadingStatusStyle = new GUIStyle(labelStyle) { fontSize = 17, wordWrap = true, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
        hudTextStyle = new GUIStyle(labelStyle) { fontSize = 12, wordWrap = false, clipping = TextClipping.Clip, normal = { textColor = Color.white } };
        buttonStyle = MakeButtonStyle(accentTexture, accentHoverTexture);
        selectedTabStyle = MakeButtonStyle(accentHoverTexture, accentHoverTexture);
        // The selected tab uses the white hover texture in every state, so its normal text is
        // black for contrast.
        selectedTabStyle.normal.textColor = Color.black;
    }

    private static float GetUiScale()
    {
        float widthScale = Screen.width / 1280f;
        float heightScale = Screen.height / 720f;
        // Scale is relative to 1280x720 and capped at 1. At 1920x1080 it is 1; at 800x600 the
        // minimum of 0.625 is raised to 0.65.
        return Mathf.Clamp(Mathf.Min(widthScale, heightScale), .65f, 1f);
    }

    private static GUIStyle MakeButtonStyle(Texture2D normal, Texture2D hover)
    {
        // The hover and active states share the hover texture with black text, so pressing looks
        // the same as hovering.
        return new GUIStyle(GUI.skin.button)
        {
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            wordWrap = true,
            alignment = TextAnchor.MiddleCenter,
            normal = { background = normal, textColor = Color.white },
            hover = { background = hover, textColor = Color.black },
            active = { background = hover, textColor = Color.black }
        };
    }
}
