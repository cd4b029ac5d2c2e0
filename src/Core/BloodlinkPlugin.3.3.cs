/*
 * Draws the plugin's IMGUI layer (main-menu entry, offline and co-op HUDs, teammate and team
 * markers, level-sync overlay and the multiplayer panel) and runs the team-marker exchange. A
 * marker starts as a key press in UpdateTeamMarkers, which raycasts from the camera and sends an
 * encoded request. The host checks it in HandleTeamMarkerRequest, stores it and broadcasts a
 * relay, which other peers store through ReceiveTeamMarker. Both paths add to activeTeamMarkers
 * through AddTeamMarker; UpdateTeamMarkers prunes that list and DrawTeamMarkers renders it. The
 * GUI-drawing methods are meant to run in Unity's OnGUI pass, because GUI and GUILayout calls only
 * work there.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using UnityEngine;
using UnityEngine.SceneManagement;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Always draws the version strip with the configured menu key. The large fallback button
        /// is drawn only when the in-game menu button is not present. Width example: a 1920 px
        /// screen gives min(540, 1896) = 540; a 150 px screen gives max(180, 126) = 180.
        /// </summary>
        private void DrawMainMenuEntry()
        {
            EnsureMenuStyles();
            float width = Mathf.Max(180f, Mathf.Min(540f, (float)Screen.width - 24f));
            GUI.Box(new Rect(12f, 12f, width, 30f), GUIContent.none, panelStyle);
            GUI.Label(new Rect(22f, 17f, width - 20f, 22f), "BLOODLINK v0.114.0  //  " + menuKeyConfig.Value.ToString() + " MENU", labelStyle);

            // When the native multiplayer button exists, the fallback button would duplicate it,
            // so only the header strip stays.
            if (UI.MainMenuMultiplayerButton.UiPresent)
            {
                return;
            }

            // Logs the fallback only once, because this runs every GUI event and would flood the
            // log.
            if (!loggedMainMenuFallback)
            {
                loggedMainMenuFallback = true;
                Logger.LogInfo("Main menu IMGUI entry active.");
            }

            float buttonWidth = Mathf.Min(320f, (float)Screen.width - 32f);
            // Centers the button horizontally 128 px above the bottom edge; max(8, …) keeps it on
            // screen when the window is shorter than that.
            Rect buttonRect = new Rect((Screen.width - buttonWidth) * 0.5f, Mathf.Max(8f, Screen.height - 128f), buttonWidth, 72f);
            if (GUI.Button(buttonRect, "MULTIPLAYER  [" + menuKeyConfig.Value.ToString() + "]", buttonStyle))
            {
                ToggleMenuPanel();
            }
        }

        /// <summary>
        /// Same header strip as the main menu, narrower (at most 470 px), and marked OFFLINE.
        /// </summary>
        private void DrawOfflineHud()
        {
            EnsureMenuStyles();
            float width = Mathf.Max(180f, Mathf.Min(470f, (float)Screen.width - 24f));
            GUI.Box(new Rect(12f, 12f, width, 30f), GUIContent.none, panelStyle);
            GUI.Label(new Rect(22f, 17f, width - 20f, 22f), "BLOODLINK v0.114.0  //  OFFLINE  //  " + menuKeyConfig.Value.ToString() + " MENU", labelStyle);
        }


        /// <summary>
        /// Draws name, health and distance boxes only for teammates who are off screen or behind
        /// the camera, pinned near the screen edge. Self, players with flag bit 4 set (the bit
        /// DrawCoopHud treats as dead) and players whose snapshot is older than 0.75 s are skipped.
        /// </summary>
        private void DrawTeammateMarkers()
        {
            if (!network.IsConnected || localPlayer == null || localPlayer.cc == null || localPlayer.cc.cam == null)
            {
                return;
            }
            Camera camera = localPlayer.cc.cam;
            Vector2 center = new Vector2((float)Screen.width * 0.5f, (float)Screen.height * 0.5f);
            // The inset keeps the 176x28 box inside the screen. On 1920x1080, edgeX = 960-96 = 864
            // and edgeY = 540-28 = 512.
            float edgeX = Mathf.Max(24f, center.x - 96f);
            float edgeY = Mathf.Max(24f, center.y - 28f);
            foreach (PlayerSnapshot other in network.Players.Values)
            {
                if (other == null || other.PlayerId == network.LocalPlayerId || (other.MovementFlags & 4) != 0 ||
                    !network.HasFreshPlayerSnapshot(other.PlayerId, 0.75f))
                {
                    continue;
                }
                // Targets 1.5 units above the snapshot position so the marker points at about head
                // height.
                Vector3 screen = camera.WorldToScreenPoint(other.Position + Vector3.up * 1.5f);
                Vector2 point = new Vector2(screen.x, Screen.height - screen.y);
                // A negative z means the point is behind the camera, and its projection is
                // mirrored. Reflecting it through the center makes the arrow point the right way.
                if (screen.z < 0f)
                {
                    point = center * 2f - point;
                }
                else if (point.x >= 20f && point.x <= Screen.width - 20f && point.y >= 20f &&
                         point.y <= Screen.height - 20f)
                {
                    continue;
                }
                Vector2 direction = point - center;
                // Guards Normalize against a zero vector when the point sits exactly on the
                // center.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector2.up;
                }
                direction.Normalize();
                // Scales the direction until it meets the nearer of the two edge limits; the 0.001
                // floor avoids dividing by zero on axis-aligned directions. Example on 1920x1080
                // with direction (1,0): scaleX = 864, scaleY = 512/0.001, min = 864, edgePoint =
                // (1824, 540).
                float scaleX = edgeX / Mathf.Max(0.001f, Mathf.Abs(direction.x));
                float scaleY = edgeY / Mathf.Max(0.001f, Mathf.Abs(direction.y));
                Vector2 edgePoint = center + direction * Mathf.Min(scaleX, scaleY);
                Rect rect = new Rect(edgePoint.x - 88f, edgePoint.y - 14f, 176f, 28f);
                // Clamps the box so it stays at least 4 px inside the screen. For the example
                // above, x = 1736 is within the allowed 4..1740.
                rect.x = Mathf.Clamp(rect.x, 4f, Screen.width - rect.width - 4f);
                rect.y = Mathf.Clamp(rect.y, 4f, Screen.height - rect.height - 4f);
                float distance = Vector3.Distance(localPlayer.transform.position, other.Position);
                GUI.Box(rect, (other.PlayerName ?? "PLAYER") + "  " + other.Health + " HP  " +
                              Mathf.RoundToInt(distance) + " m");
            }
        }

        /// <summary>
        /// Expires old markers every frame, then handles a marker key press. Presses are ignored
        /// while offline, while the panel is open, when the local player is missing or dead, or
        /// when no marker key is configured.
        /// </summary>
        private void UpdateTeamMarkers()
        {
            // Iterates backwards so RemoveAt does not shift entries that are still to be checked.
            // Unscaled time keeps expiry independent of pause or time scale.
            for (int i = activeTeamMarkers.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime >= activeTeamMarkers[i].ExpiresAt)
                {
                    activeTeamMarkers.RemoveAt(i);
                }
            }
            if (!network.IsConnected || showPanel || localPlayer == null || localPlayer.dead || teamMarkerKeyConfig == null || !Input.GetKeyDown(teamMarkerKeyConfig.Value))
            {
                return;
            }
            // Falls back to Camera.main when the player has no movement controller.
            Camera camera = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
            if (camera == null)
            {
                return;
            }
            // Each press gets a new sequence so the host can reject repeats. When the counter
            // wraps to 0 it is bumped to 1, so 0 is never sent.
            nextTeamMarkerSequence++;
            if (nextTeamMarkerSequence == 0)
            {
                nextTeamMarkerSequence = 1;
            }
            Vector3 origin = camera.transform.position;
            Vector3 direction = camera.transform.forward;
            byte kind = 0;
            Vector3 position;
            // Layer mask -5 clears bit 2, so every layer except layer 2 (Unity's built-in Ignore
            // Raycast layer) is hit. Triggers are ignored. Hitting a collider under an
            // EnemyIdentifier marks the ping as kind 1, which DrawTeamMarkers labels ENEMY.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 250f, -5, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
                if (hit.collider.GetComponentInParent<EnemyIdentifier>() != null)
                {
                    kind = 1;
                }
            }
            else
            {
                // With nothing hit within 250 units, the marker is placed 60 units straight ahead
                // as a LOCATION ping.
                position = origin + direction * 60f;
            }
            byte[] payload = TeamMarkerCodec.EncodeRequest(nextTeamMarkerSequence, position, kind);
            // The host validates and relays its own request directly instead of sending a message
            // to itself.
            if (network.IsHost)
            {
                HandleTeamMarkerRequest(network.LocalPlayerId, payload);
            }
            else
            {
                network.SendToHost(MessageType.TeamMarker, payload);
            }
        }

        /// <summary>
        /// Host-only periodic broadcast of the current scene and difficulty so clients can check
        /// they are on the same level. It is skipped while solo, before snapshot sync is ready,
        /// during a scene transition, and when the scene is not fully loaded.
        /// </summary>
        private void BroadcastAuthoritativeSceneState()
        {
            if (!network.IsHost || !network.IsConnected || network.Players.Count <= 1 || !network.SceneSnapshotSyncReady || SceneLoadPatch.IsTransitionInProgress ||
                Time.unscaledTime < nextSceneStateBroadcastAt)
            {
                return;
            }
            string scene = SceneHelper.CurrentScene;
            Scene active = SceneManager.GetActiveScene();
            if (!LevelSceneReadinessPolicy.IsFullyLoaded(scene, SceneHelper.CurrentScene, SceneHelper.PendingScene, active.IsValid(), active.isLoaded))
            {
                return;
            }
            // The 3 s timer only advances after a successful broadcast, so a scene that is not
            // ready is checked again on the next call.
            nextSceneStateBroadcastAt = Time.unscaledTime + 3f;
            network.BroadcastReliable(MessageType.JoinSessionState, JoinSessionStateCodec.Encode(scene, (byte)SessionDifficulty));
        }

        /// <summary>
        /// Host-side validation of a marker request, followed by local storage and a reliable relay
        /// to everyone. A remote sender must have a snapshot no older than 0.5 s; the host itself
        /// skips that freshness check.
        /// </summary>
        private void HandleTeamMarkerRequest(uint senderId, byte[] payload)
        {
            if (!network.IsHost || senderId == 0 || (senderId != network.LocalPlayerId && !network.HasFreshPlayerSnapshot(senderId, 0.5f)))
            {
                return;
            }
            PlayerSnapshot sender;
            // Senders that are unknown, null, or have flag bit 4 set cannot place markers.
            if (!network.Players.TryGetValue(senderId, out sender) || sender == null || (sender.MovementFlags & 4) != 0)
            {
                return;
            }
            TeamMarker marker = TeamMarkerCodec.DecodeRequest(payload);
            // The sequence check only runs if the rate limiter accepts first, because ||
            // short-circuits.
            if (!teamMarkerRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                !teamMarkerSequences.TryAccept(senderId, marker.Sequence))
            {
                return;
            }
            Vector3 delta = marker.Position - sender.Position;
            // Rejects markers more than 250 units from the sender's last snapshot position. That
            // matches the raycast range used when creating them.
            if (delta.sqrMagnitude > 250f * 250f)
            {
                return;
            }
            // The relay adds the sender id so receivers know who owns the marker.
            byte[] relay = TeamMarkerCodec.EncodeRelay(senderId, marker.Sequence, marker.Position, marker.Kind);
            AddTeamMarker(new TeamMarker
            {
                OwnerPlayerId = senderId,
                Sequence = marker.Sequence,
                Position = marker.Position,
                Kind = marker.Kind
            });
            network.BroadcastReliable(MessageType.TeamMarker, relay);
        }

        /// <summary>
        /// Client-side handler for a relayed marker. Markers whose owner is not in the player table
        /// are dropped.
        /// </summary>
        private void ReceiveTeamMarker(byte[] payload)
        {
            TeamMarker marker = TeamMarkerCodec.DecodeRelay(payload);
            if (!network.Players.ContainsKey(marker.OwnerPlayerId))
            {
                return;
            }
            AddTeamMarker(marker);
        }

        /// <summary>
        /// Stores a marker for 8 s of unscaled time. An entry with the same owner and sequence is
        /// removed first, so a repeated relay refreshes the marker instead of duplicating it.
        /// </summary>
        private void AddTeamMarker(TeamMarker marker)
        {
            if (marker == null)
            {
                return;
            }
            activeTeamMarkers.RemoveAll(item => item.OwnerPlayerId == marker.OwnerPlayerId &&
                                                 item.Sequence == marker.Sequence);
            activeTeamMarkers.Add(new ActiveTeamMarker
            {
                OwnerPlayerId = marker.OwnerPlayerId,
                Sequence = marker.Sequence,
                Position = marker.Position,
                Kind = marker.Kind,
                ExpiresAt = Time.unscaledTime + 8f
            });
        }

        /// <summary>
        /// Renders every active marker with owner name, kind and distance. On-screen markers sit at
        /// their projected point; off-screen or behind-camera ones are pushed to the screen edge
        /// the same way teammate markers are.
        /// </summary>
        private void DrawTeamMarkers()
        {
            if (activeTeamMarkers.Count == 0 || localPlayer == null)
            {
                return;
            }
            Camera camera = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
            if (camera == null)
            {
                return;
            }
            Vector2 center = new Vector2((float)Screen.width * 0.5f, (float)Screen.height * 0.5f);
            foreach (ActiveTeamMarker marker in activeTeamMarkers)
            {
                PlayerSnapshot owner;
                // Owners who have left the session still get a label, falling back to "PLAYER".
                string ownerName = network.Players.TryGetValue(marker.OwnerPlayerId, out owner) &&
                                   owner != null ? owner.PlayerName : "PLAYER";
                Vector3 screen = camera.WorldToScreenPoint(marker.Position);
                Vector2 point = new Vector2(screen.x, Screen.height - screen.y);
                if (screen.z < 0f)
                {
                    point = center * 2f - point;
                }
                // A point exactly on the camera plane (z = 0) counts as not visible, as do points
                // within 16 px of an edge.
                bool visible = screen.z > 0f && point.x >= 16f &&
                               point.x <= Screen.width - 16f && point.y >= 16f &&
                               point.y <= Screen.height - 16f;
                if (!visible)
                {
                    Vector2 direction = point - center;
                    if (direction.sqrMagnitude < 0.001f)
                    {
                        direction = Vector2.up;
                    }
                    direction.Normalize();
                    // The limits are inset by about half the 184x40 box. On 1920x1080 this gives
                    // edgeX = 868 and edgeY = 516.
                    float edgeX = Mathf.Max(20f, center.x - 92f);
                    float edgeY = Mathf.Max(20f, center.y - 24f);
                    float scale = Mathf.Min(edgeX / Mathf.Max(0.001f, Mathf.Abs(direction.x)),
                                            edgeY / Mathf.Max(0.001f, Mathf.Abs(direction.y)));
                    point = center + direction * scale;
                }
                int distance = Mathf.RoundToInt(Vector3.Distance(localPlayer.transform.position,
                    marker.Position));
                string label = ownerName + (marker.Kind == 1 ? "  ENEMY" : "  LOCATION") +
                               "  " + distance + " m";
                Rect rect = new Rect(point.x - 92f, point.y - 20f, 184f, 40f);
                // Keeps the box fully on screen with a 2 px margin.
                rect.x = Mathf.Clamp(rect.x, 2f, Screen.width - rect.width - 2f);
                rect.y = Mathf.Clamp(rect.y, 2f, Screen.height - rect.height - 2f);
                GUI.Box(rect, "!\n" + label);
            }
        }

        /// <summary>
        /// Full-screen overlay shown while players synchronize a level load. All actions call into
        /// SceneLoadPatch, which owns the readiness state.
        /// </summary>
        private void DrawLevelLoadingOverlay()
        {
            EnsureMenuStyles();

            Matrix4x4 previous = GUI.matrix;
            float scale = GetUiScale();
            // Scales all GUI drawing by the UI scale, so layout sizes below are in virtual units
            // of Screen size divided by scale.
            GUI.matrix = previous * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                float width = (float)Screen.width / scale;
                float height = (float)Screen.height / scale;
                float panelWidth = Mathf.Min(620f, width - 32f);
                float panelHeight = Mathf.Min(376f, height - 16f);
                Rect panel = new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
                GUI.Box(new Rect(0f, 0f, width, height), GUIContent.none, scrimStyle);
                GUI.Box(panel, GUIContent.none, panelStyle);
                GUILayout.BeginArea(new Rect(panel.x + 24f, panel.y + 20f, panel.width - 48f, panel.height - 40f));
                GUILayout.Label("BLOODLINK  //  LEVEL SYNCHRONIZATION", sectionStyle);
                GUILayout.Space(10f);
                GUILayout.Label(SceneLoadPatch.LoadingStatus, loadingStatusStyle, GUILayout.ExpandHeight(true));
                GUILayout.FlexibleSpace();
                // The ready button and the ready status are exclusive: the status label only shows
                // when the manual ready button is not offered.
                if (SceneLoadPatch.CanManuallyReady && GUILayout.Button("I'M READY - START WHEN EVERYONE IS READY", selectedTabStyle, GUILayout.Height(44f)))
                {
                    SceneLoadPatch.MarkLocalReady();
                }
                else if (SceneLoadPatch.IsLocallyReady)
                {
                    GUILayout.Label(SceneLoadPatch.LocalReadyStatus, sectionStyle);
                }
                if (SceneLoadPatch.CanCancelHostTransition && GUILayout.Button(SceneLoadPatch.IsJoinOnlyBarrier ? "CANCEL JOIN SYNC" : "CANCEL LEVEL CHANGE", buttonStyle, GUILayout.Height(36f)))
                {
                    SceneLoadPatch.CancelHostTransitionByUser();
                }
                if (GUILayout.Button("OPEN SESSION MENU", buttonStyle, GUILayout.Height(40f)))
                {
                    // Assigns menuTab directly rather than through SelectMenuTab, so the panel's
                    // scroll position is not reset.
                    SetPanelVisible(true);
                    menuTab = 3;
                }
                if (GUILayout.Button("DISCONNECT AND CLOSE READY SCREEN", buttonStyle, GUILayout.Height(40f)))
                {
                    ExitReadinessScreen();
                }
                GUILayout.EndArea();
            }
            finally
            {
                // The matrix is restored in finally so an exception during drawing cannot leave
                // every later GUI call scaled.
                GUI.matrix = previous;
            }
        }

        /// <summary>
        /// Draws one card per remote player, sorted by id so card order stays stable between
        /// frames. Each card shows a visor icon tinted with the player's light color, their name, a
        /// health bar and a state line.
        /// </summary>
        private void DrawCoopHud()
        {
            EnsureMenuStyles();
            string header = "BLOODLINK  //  " + network.PingMilliseconds + " ms" +
                (FriendlyFireEnabled ? "  //  FOGO AMIGO" : string.Empty);
            GUI.Label(new Rect(16f, 10f, 300f, 20f), header, labelStyle);

            int index = 0;
            foreach (PlayerSnapshot other in network.Players.Values.OrderBy(p => p.PlayerId))
            {
                if (other.PlayerId == network.LocalPlayerId)
                {
                    continue;
                }
                // Flag bit 4 marks the player as dead here: the visor is greyed, the bar is empty
                // and the elimination text is shown.
                bool dead = (other.MovementFlags & 4) != 0;
                // Cards are spaced 78 px apart starting at 38: the first at y = 38, the second at
                // y = 116.
                float y = 38f + index * 78f;
                Rect card = new Rect(16f, y, Mathf.Min(290f, Screen.width - 32f), 65f);
                DrawHudRect(card, new Color(0.025f, 0.02f, 0.025f, 0.82f));

                Rect visor = new Rect(card.x + 6f, card.y + 9f, 40f, 42f);
                DrawHudRect(new Rect(visor.x + 6f, visor.y - 5f, 40f, 42f), new Color(0.65f, 0.65f, 0.68f, 1f));
                DrawHudRect(visor, Color.white);
                DrawHudRect(new Rect(visor.x + 3f, visor.y + 3f, visor.width - 6f, visor.height - 6f), new Color(0.12f, 0.13f, 0.16f));
                DrawHudRect(new Rect(visor.x + 8f, visor.y + 9f, 24f, 20f), dead ? Color.gray : new Color(0.72f, 0.76f, 0.83f));
                DrawHudRect(new Rect(visor.x + 10f, visor.y + 15f, 20f, 5f), dead ? new Color(0.2f, 0.2f, 0.2f) : PlayerAppearanceColor.Unpack(other.LightColor));
                DrawHudRect(new Rect(visor.x + 15f, visor.y + 30f, 10f, 3f), Color.white);

                float barX = card.x + 62f;
                GUI.Label(new Rect(barX, card.y + 3f, card.width - 70f, 22f),
                    other.PlayerName ?? "PLAYER", hudTextStyle);
                Rect barBack = new Rect(barX, card.y + 31f, card.width - 75f, 17f);
                DrawHudRect(new Rect(barBack.x - 2f, barBack.y - 2f, barBack.width + 4f, barBack.height + 4f), Color.white);
                DrawHudRect(barBack, new Color(0.17f, 0.015f, 0.025f));
                // Health above 100 switches the bar scale to 200. Example: 150 HP fills 150/200 =
                // 75%, while 80 HP fills 80/100 = 80%.
                float maxHp = other.Health > 100 ? 200f : 100f;
                DrawHudRect(new Rect(barBack.x, barBack.y, barBack.width * (dead ? 0f : Mathf.Clamp01(other.Health / maxHp)), barBack.height), new Color(0.9f, 0.035f, 0.08f));
                GUI.Label(new Rect(barX, card.y + 46f, card.width - 70f, 19f),
                    dead ? "ELIMINADO / ESPECTADOR" : other.Health + " HP" +
                    (network.HasFreshPlayerSnapshot(other.PlayerId, 2f) ? string.Empty : "  /  SEM SINAL"),
                    labelStyle);
                index++;
            }
        }

        /// <summary>
        /// Fills a rectangle by tinting Unity's white texture, then restores GUI.color so later
        /// controls are not tinted. Empty or negative sizes are skipped.
        /// </summary>
        private static void DrawHudRect(Rect rect, Color color)
        {
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }
            Color restore = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = restore;
        }
        /// <summary>
        /// Resets the content scroll only when the tab actually changes, so clicking the current
        /// tab keeps the position.
        /// </summary>
        private void SelectMenuTab(int tab)
        {
            if (menuTab == tab)
            {
                return;
            }
            menuTab = tab;
            panelContentScroll = Vector2.zero;
        }

        /// <summary>
        /// Main multiplayer panel: a header, a sidebar of four tabs and link status, the status
        /// line, primary actions, then a scroll view holding the optional chess controls and the
        /// selected tab. Any menuTab value other than 0, 1 or 2 shows diagnostics.
        /// </summary>
        private void DrawMultiplayerPanel()
        {
            EnsureMenuStyles();
            if (!loggedPanelDraw)
            {
                loggedPanelDraw = true;
                Logger.LogInfo("Bloodlink panel rendered.");
            }
            Matrix4x4 previousMatrix = GUI.matrix;
            float scale = GetUiScale();
            GUI.matrix = previousMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
            float virtualWidth = (float)Screen.width / scale;
            float virtualHeight = (float)Screen.height / scale;
            // Margin is 2% of the virtual width, clamped to 6..24. Panel size is clamped to
            // 320..1080 by 280..860 and centered.
            float margin = Mathf.Min(24f, Mathf.Max(6f, virtualWidth * 0.02f));
            float width = Mathf.Max(320f, Mathf.Min(1080f, virtualWidth - margin * 2f));
            float height = Mathf.Max(280f, Mathf.Min(860f, virtualHeight - margin * 2f));
            Rect rect = new Rect((virtualWidth - width) * 0.5f, (virtualHeight - height) * 0.5f, width, height);
            GUI.Box(new Rect(0f, 0f, virtualWidth, virtualHeight), GUIContent.none, scrimStyle);
            GUI.Box(rect, GUIContent.none, panelStyle);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 6f, rect.height), accentTexture);
            GUI.DrawTexture(new Rect(rect.x + 6f, rect.y + 72f, rect.width - 6f, 2f), accentTexture);
            GUI.Box(new Rect(rect.x + 6f, rect.y + 4f, rect.width - 10f, 64f), GUIContent.none, scrimStyle);
            GUI.Label(new Rect(rect.x + 26f, rect.y + 9f, rect.width - 220f, 34f), "BLOODLINK  //  CO-OP", titleStyle);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 43f, rect.width - 240f, 20f), "ULTRAKILL MULTIPLAYER SYSTEM     /     0.114.0", sectionStyle);
            Rect closeRect = new Rect(rect.x + rect.width - 154f, rect.y + 17f, 128f, 38f);
            // Returning here happens before any GUILayout group is opened, so no Begin/End pairs
            // are left unbalanced. The finally block still restores the matrix.
            if (GUI.Button(closeRect, "CLOSE  [ESC]", buttonStyle))
            {
                SetPanelVisible(false);
                Logger.LogInfo("Bloodlink panel closed.");
                return;
            }

            Rect contentRect = new Rect(rect.x + 22f, rect.y + 90f, rect.width - 44f, rect.height - 108f);
            GUILayout.BeginArea(contentRect);
            GUILayout.BeginHorizontal();
            // Sidebar width is 22% of the panel width, kept between 138 and 184. A 1080-wide panel
            // gives 237.6, which is clamped to 184.
            float sidebarWidth = Mathf.Clamp(width * 0.22f, 138f, 184f);
            GUILayout.BeginVertical(GUILayout.Width(sidebarWidth), GUILayout.ExpandHeight(true));
            GUILayout.Label("OPERATIONS", sectionStyle, GUILayout.Height(28f));
            GUILayout.Space(8f);
            if (GUILayout.Button("01   /   CREATE ROOM", menuTab == 0 ? selectedTabStyle : buttonStyle, GUILayout.Height(48f))) SelectMenuTab(0);
            if (GUILayout.Button("02   /   JOIN / FIND", menuTab == 1 ? selectedTabStyle : buttonStyle, GUILayout.Height(48f))) SelectMenuTab(1);
            if (GUILayout.Button("03   /   CUSTOMIZE V1", menuTab == 2 ? selectedTabStyle : buttonStyle, GUILayout.Height(48f))) SelectMenuTab(2);
            if (GUILayout.Button("04   /   DIAGNOSTICS", menuTab == 3 ? selectedTabStyle : buttonStyle, GUILayout.Height(48f))) SelectMenuTab(3);
            GUILayout.FlexibleSpace();
            GUILayout.Label(network.IsConnected ? "LINK  /  ONLINE" : network.IsRunning ? "LINK  /  WAITING" : "LINK  /  OFFLINE", sectionStyle);
            GUILayout.Label("MENU KEY  " + menuKeyConfig.Value.ToString() + "\nMOUSE  /  FREE TO CLICK", labelStyle);
            GUILayout.EndVertical();
            GUILayout.Space(18f);
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            GUILayout.BeginVertical(panelStyle, GUILayout.ExpandWidth(true));
            GUILayout.Label("SESSION STATUS   //   " + status, statusStyle, GUILayout.MinHeight(38f), GUILayout.ExpandWidth(true));
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            DrawPrimaryActions();
            GUILayout.Space(8f);
            // Every Begin call from here back to BeginArea is closed in reverse order below;
            // GUILayout throws if the pairs do not match.
            panelContentScroll = GUILayout.BeginScrollView(panelContentScroll, GUILayout.ExpandHeight(true), GUILayout.ExpandWidth(true));
            DrawMuseumChessControls();
            if (menuTab == 0)
            {
                DrawCreateRoomTab();
            }
            else if (menuTab == 1)
            {
                DrawJoinRoomTab();
            }
            else if (menuTab == 2)
            {
                DrawAppearanceTab();
            }
            else
            {
                DrawDiagnosticsTab();
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
            }
            finally
            {
                GUI.matrix = previousMatrix;
            }
        }

        /// <summary>
        /// Shown only when a museum chess session is available. GUI.enabled is combined with the
        /// value on entry, so these buttons never become clickable inside an already disabled
        /// region, and that value is restored afterwards.
        /// </summary>
        private void DrawMuseumChessControls()
        {
            if (!MuseumChessSession.Available)
            {
                return;
            }
            GUILayout.BeginVertical(panelStyle);
            GUILayout.Label("MUSEUM CHESS  //  " + MuseumChessSession.Status, sectionStyle);
            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            // Playing against another player needs a live connection with at least two players in
            // the table.
            GUI.enabled = wasEnabled && network.IsConnected && network.Players.Count >= 2;
            if (GUILayout.Button("VS PLAYER", buttonStyle, GUILayout.Height(40f)))
            {
                MuseumChessSession.RequestStart();
            }
            // A bot game can start when no chess game is active, or at any time on the host.
            GUI.enabled = wasEnabled && (!MuseumChessSession.Active || network.IsHost);
            if (GUILayout.Button("VS BOT", buttonStyle, GUILayout.Height(40f)))
            {
                MuseumChessSession.StartBotGame();
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
            GUILayout.Label("PROMOTION", labelStyle);
            // Promotion is stored as 1..4 while the grid uses 0..3, hence the -1 and +1. A stored
            // value of 4 selects index 3, QUEEN.
            MuseumChessSession.Promotion = (byte)(GUILayout.SelectionGrid(
                MuseumChessSession.Promotion - 1, new string[] { "ROOK", "KNIGHT", "BISHOP", "QUEEN" }, 4, buttonStyle) + 1);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }
    }
}
