/*
 * Keeps one visual per remote player in step with network snapshots, drives a short client-side
 * world resync after joining, draws the IMGUI layers (replay controls, session panel, readiness
 * overlay, co-op HUD, teammate and team markers), and runs team-marker pings. A ping starts with a
 * key press and a camera raycast. A client sends it to the host; the host checks sender freshness,
 * life, rate, sequence and distance, then relays it, and every peer stores it for 8 seconds. The
 * sync methods share remoteViews, pendingRemoteAnimations, remoteEnemyTargets and a cached
 * playerVisualTemplate whose re-search is throttled to every 0.5 s of unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.IO;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Works in three passes: find whether any remote lacks a live view, create or update a
        /// view for each remote snapshot, then destroy views whose id no longer appears among the
        /// snapshots. Any creation or update failure drops the cached template and delays the next
        /// template search by 0.5 s, so a model that is still loading is retried instead of cloned
        /// half-built.
        /// </summary>
        private void SyncRemotePlayers()
        {
            // With no local player, no connection, or at most one entry in Players, everything
            // remote is torn down; the inner check avoids calling ClearRemotePlayers again when it
            // is already empty.
            if (localPlayer == null || !network.IsConnected || network.Players.Count <= 1)
            {
                if (remoteViews.Count != 0 || pendingRemoteAnimations.Count != 0 || remoteEnemyTargets.Count != 0)
                {
                    ClearRemotePlayers();
                }

                return;
            }

            SyncRemoteEnemyTargets();

            // This first loop only decides whether a template is needed and stops at the first
            // unbound remote, so the FindObjectOfType scan below runs only while some remote still
            // has no view.
            bool hasUnboundRemote = false;
            foreach (PlayerSnapshot remote in network.Players.Values)
            {
                if (remote == null || remote.PlayerId == network.LocalPlayerId)
                {
                    continue;
                }

                Players.RemotePlayerVisual existing;
                // Unity's overloaded null check makes a destroyed view count as unbound too.
                if (!remoteViews.TryGetValue(remote.PlayerId, out existing) || existing == null)
                {
                    hasUnboundRemote = true;
                    break;
                }
            }

            PlayerAnimations sourcePlayerVisual = null;
            if (hasUnboundRemote)
            {
                // Unscaled time keeps the 0.5 s search throttle running even while the game's time
                // scale is zero.
                if (playerVisualTemplate == null && Time.unscaledTime >= nextPlayerVisualTemplateSearchAt)
                {
                    playerVisualTemplate = FindObjectOfType<PlayerAnimations>();
                    nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                }

                if (playerVisualTemplate != null)
                {
                    // A template that fails the usability test is discarded and the search is
                    // rearmed, so a later pass can pick up a fully loaded model.
                    if (IsUsablePlayerVisualTemplate(playerVisualTemplate))
                    {
                        sourcePlayerVisual = playerVisualTemplate;
                    }
                    else
                    {
                        playerVisualTemplate = null;
                        nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                    }
                }
            }

            // Rebuilt on every pass; the removal step at the end treats any view whose id is
            // missing here as a departed player.
            presentRemotePlayers.Clear();
            foreach (PlayerSnapshot remote in network.Players.Values)
            {
                if (remote == null || remote.PlayerId == network.LocalPlayerId)
                {
                    continue;
                }

                presentRemotePlayers.Add(remote.PlayerId);
                Players.RemotePlayerVisual remoteView;
                // An entry whose Unity object was destroyed elsewhere is dropped here so the
                // creation branch below rebuilds it.
                if (remoteViews.TryGetValue(remote.PlayerId, out remoteView) && remoteView == null)
                {
                    remoteViews.Remove(remote.PlayerId);
                    remoteView = null;
                }

                if (remoteView == null)
                {
                    // Without a usable template the remote still counts as present, so its entry
                    // survives the removal step; it gets no view this pass, and its queued
                    // animations wait until one exists.
                    if (sourcePlayerVisual == null)
                    {
                        continue;
                    }

                    try
                    {
                        remoteView = Players.RemotePlayerVisual.Create(
                            sourcePlayerVisual,
                            localPlayer.transform,
                            remote.PlayerId,
                            remote.PlayerName);

                        // A view with no renderable model is destroyed and the template is dropped
                        // as well, since cloning the same template again would give the same empty
                        // result.
                        if (remoteView == null || !remoteView.HasRenderableModel)
                        {
                            if (remoteView != null)
                            {
                                Destroy(remoteView.gameObject);
                            }

                            remoteView = null;
                            playerVisualTemplate = null;
                            nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                            continue;
                        }

                        remoteViews.Add(remote.PlayerId, remoteView);
                    }
                    catch (Exception exception)
                    {
                        // Create can throw after its GameObject already exists; finding it by this
                        // name and destroying it keeps a retry from leaving a duplicate behind,
                        // which works only if the object carries exactly this name.
                        GameObject stale = GameObject.Find("Bloodlink Remote Player " + remote.PlayerId);
                        if (stale != null)
                        {
                            Destroy(stale);
                        }

                        playerVisualTemplate = null;
                        nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                        // Retries run every 0.5 s, but the warning is limited to one per 5 s so a
                        // slow model load does not flood the log.
                        if (Time.unscaledTime >= nextRemoteVisualWarningAt)
                        {
                            nextRemoteVisualWarningAt = Time.unscaledTime + 5f;
                            Logger.LogWarning("Remote V1 visual creation will retry after the model finishes loading: " + exception);
                        }

                        continue;
                    }
                }

                try
                {
                    remoteView.Push(remote);
                }
                catch (Exception exception)
                {
                    // Rebuild on a later throttled pass rather than allowing the
                    // exception to escape this per-frame update.
                    Destroy(remoteView.gameObject);
                    remoteViews.Remove(remote.PlayerId);
                    playerVisualTemplate = null;
                    nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                    if (Time.unscaledTime >= nextRemoteVisualWarningAt)
                    {
                        nextRemoteVisualWarningAt = Time.unscaledTime + 5f;
                        Logger.LogWarning("Remote V1 visual update will retry after the model finishes loading: " + exception);
                    }

                    continue;
                }

                // Animations that arrived before this player had a view are replayed in arrival
                // order, only after the view has taken the current snapshot, and then the queue
                // entry is removed.
                Queue<PlayerAnimationEvent> pendingAnimations;
                if (pendingRemoteAnimations.TryGetValue(remote.PlayerId, out pendingAnimations))
                {
                    while (pendingAnimations.Count > 0)
                    {
                        remoteView.PlayPlayerAnimation(pendingAnimations.Dequeue());
                    }

                    pendingRemoteAnimations.Remove(remote.PlayerId);
                }
            }

            // Ids are gathered first and removed in a second loop because changing remoteViews
            // while enumerating it would throw InvalidOperationException.
            removedRemotePlayerIds.Clear();
            foreach (KeyValuePair<uint, Players.RemotePlayerVisual> pair in remoteViews)
            {
                if (!presentRemotePlayers.Contains(pair.Key))
                {
                    removedRemotePlayerIds.Add(pair.Key);
                }
            }

            foreach (uint remoteId in removedRemotePlayerIds)
            {
                // The Unity null check skips views already destroyed elsewhere while still
                // removing their dictionary entries.
                if (remoteViews[remoteId] != null)
                {
                    Destroy(remoteViews[remoteId].gameObject);
                }

                remoteViews.Remove(remoteId);
            }
        }

        /// <summary>
        /// Destroys every remote view and enemy target proxy and drops queued animations. Each
        /// proxy is deactivated before Destroy because Destroy only takes effect at the end of the
        /// frame, and the inactive object stops taking part in the scene right away.
        /// </summary>
        private void ClearRemotePlayers()
        {
            foreach (Players.RemotePlayerVisual view in remoteViews.Values)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }

            remoteViews.Clear();

            foreach (Bloodlink.Enemies.RemotePlayerTargetProxy proxy in remoteEnemyTargets.Values)
            {
                if (proxy != null)
                {
                    proxy.gameObject.SetActive(false);
                    Destroy(proxy.gameObject);
                }
            }

            remoteEnemyTargets.Clear();
            pendingRemoteAnimations.Clear();
        }

        /// <summary>
        /// Returns true only when the template is active in the hierarchy, at least one renderer
        /// under it (inactive children included) has a mesh, and at least one Animator exists under
        /// it.
        /// </summary>
        private static bool IsUsablePlayerVisualTemplate(PlayerAnimations template)
        {
            if (template == null || !template.gameObject.activeInHierarchy)
            {
                return false;
            }

            Renderer[] renderers = template.GetComponentsInChildren<Renderer>(true);
            bool hasRenderableMesh = false;
            // The flag is overwritten by each renderer checked and the loop stops at the first
            // renderer that has a mesh; a renderer with neither a skinned mesh nor a MeshFilter
            // mesh leaves it false and the scan moves on.
            for (int i = 0; i < renderers.Length && !hasRenderableMesh; i++)
            {
                if (renderers[i] == null)
                {
                    continue;
                }

                SkinnedMeshRenderer skinned = renderers[i] as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // A skinned renderer holds its own mesh in sharedMesh, while other renderers
                    // take theirs from a MeshFilter on the same object.
                    hasRenderableMesh = skinned.sharedMesh != null;
                    continue;
                }

                MeshFilter filter = renderers[i].GetComponent<MeshFilter>();
                hasRenderableMesh = filter != null && filter.sharedMesh != null;
            }

            return hasRenderableMesh && template.GetComponentsInChildren<Animator>(true).Length > 0;
        }

        /// <summary>
        /// Client-only and latched by automaticWorldResyncStarted, so repeated calls do nothing
        /// while that flag is set; it arms three refresh requests, the first due 0.75 s from now.
        /// </summary>
        internal void BeginAutomaticWorldResync()
        {
            if (network.IsHost || !network.IsConnected || automaticWorldResyncStarted)
            {
                return;
            }

            automaticWorldResyncStarted = true;
            automaticResyncsRemaining = 3;
            nextAutomaticResyncAt = Time.unscaledTime + 0.75f;
        }

        /// <summary>
        /// Sends at most one empty ResyncRequest per call once it is due. A failed send retries
        /// after 1 s without using up a request; a sent one waits 5.25 s. Armed at t=10 with every
        /// send succeeding, requests go out near 10.75, 16.0 and 21.25, and nothing is sent until
        /// SceneSnapshotSyncReady is true.
        /// </summary>
        private void UpdateAutomaticWorldResync()
        {
            if (automaticResyncsRemaining <= 0 ||
                network.IsHost ||
                !network.IsConnected ||
                !network.SceneSnapshotSyncReady ||
                Time.unscaledTime < nextAutomaticResyncAt)
            {
                return;
            }

            if (!network.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>()))
            {
                nextAutomaticResyncAt = Time.unscaledTime + 1f;
                return;
            }

            automaticResyncsRemaining--;
            nextAutomaticResyncAt = Time.unscaledTime + 5.25f;
            Logger.LogInfo("Requested an automatic world-state refresh after joining the level (" + automaticResyncsRemaining + " follow-up requests remain).");
        }

        /// <summary>
        /// Unity calls OnGUI several times per frame, once for each layout, repaint and input
        /// event, so each branch checks Event.current. Replay UI replaces everything else, chat
        /// binding capture stops the pass, and an open panel replaces the HUD layers that follow.
        /// </summary>
        private void OnGUI()
        {
            if (replayActive || replayLoading)
            {
                DrawReplayControls();
                return;
            }

            DrawCinemaStatus();

            if (CaptureChatBinding())
            {
                return;
            }

            DrawChat();

            if (!loggedOnGui)
            {
                loggedOnGui = true;
                Logger.LogInfo("OnGUI active. Scene: '" + SceneManager.GetActiveScene().name + "'.");
            }

            if (showPanel)
            {
                Event current = Event.current;
                // Escape closes the innermost layer first: terminal modal, then readiness screen,
                // then the panel itself. Use() marks the event consumed so later GUI code in this
                // pass does not act on it again.
                if (current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
                {
                    current.Use();

                    if (NativeTerminalReady && terminalModal != null)
                    {
                        CloseTerminalModal();
                        return;
                    }

                    if (Bloodlink.Levels.SceneLoadPatch.ShowReadinessUi)
                    {
                        ExitReadinessScreen();
                        return;
                    }

                    SetPanelVisible(false);
                    Logger.LogInfo("Bloodlink panel closed with Escape.");
                    return;
                }

                // Until the native terminal controls exist, a placeholder label is shown and input
                // events are swallowed while the panel is up.
                if (!NativeTerminalReady)
                {
                    GUI.Label(new Rect(Screen.width * 0.5f - 240f, Screen.height * 0.5f - 25f, 480f, 50f), Localize("CARREGANDO CONTROLES NATIVOS DO ULTRAKILL...  [ESC] FECHAR"));
                    ConsumePanelInputEvent();
                }

                DrawGlitchEffect();
                return;
            }

            if (network.IsRunning)
            {
                DrawCoopHud();
                DrawTeammateMarkers();
                DrawTeamMarkers();
                // Client-only hit feedback: four red 3x3 px squares spanning 6 to 9 px out from
                // the screen centre on each axis, shown until clientHitFeedbackUntil and hidden
                // while the readiness screen is up or the player is dead.
                if (!network.IsHost &&
                    Time.unscaledTime < clientHitFeedbackUntil &&
                    !Bloodlink.Levels.SceneLoadPatch.ShowReadinessUi &&
                    localPlayer != null && !localPlayer.dead)
                {
                    Color oldColor = GUI.color;
                    GUI.color = new Color(1f, 0.25f, 0.2f, 0.85f);
                    float centerX = Screen.width * 0.5f;
                    float centerY = Screen.height * 0.5f;
                    GUI.DrawTexture(new Rect(centerX - 9f, centerY - 9f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(centerX + 6f, centerY - 9f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(centerX - 9f, centerY + 6f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(centerX + 6f, centerY + 6f, 3f, 3f), Texture2D.whiteTexture);
                    // Restoring GUI.color keeps the red tint off everything drawn after this.
                    GUI.color = oldColor;
                }
            }

            // Reached only while the panel is hidden, so Escape here leaves the readiness screen
            // directly.
            if (Bloodlink.Levels.SceneLoadPatch.ShowReadinessUi)
            {
                Event current = Event.current;
                if (current != null && current.type == EventType.KeyDown && current.keyCode == KeyCode.Escape)
                {
                    current.Use();
                    ExitReadinessScreen();
                    return;
                }

                if (!NativeTerminalReady)
                {
                    DrawLevelLoadingOverlay();
                    ConsumePanelInputEvent();
                }
            }

            DrawCoopSpectatorHud();

            if (mainMenuVisible)
            {
                DrawMainMenuEntry();
            }
            else if (localPlayer != null && !network.IsRunning)
            {
                DrawOfflineHud();
            }

            // The next-level HUD appears only in plain gameplay, with no menu, panel, loading
            // input capture or readiness screen active.
            if (!mainMenuVisible && localPlayer != null && !showPanel && !loadingOverlayInputActive && !Bloodlink.Levels.SceneLoadPatch.ShowReadinessUi)
            {
                DrawNextLevelHud(false);
            }

            DrawGlitchEffect();
        }

        /// <summary>
        /// Marks mouse, keyboard, scroll, command and context-click events as used. Layout and
        /// Repaint events pass through so the overlay still lays out and draws.
        /// </summary>
        private static void ConsumePanelInputEvent()
        {
            Event current = Event.current;
            if (current == null)
            {
                return;
            }

            switch (current.type)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseMove:
                case EventType.MouseDrag:
                case EventType.KeyDown:
                case EventType.KeyUp:
                case EventType.ScrollWheel:
                case EventType.ValidateCommand:
                case EventType.ExecuteCommand:
                case EventType.ContextClick:
                    current.Use();
                    break;
            }
        }

        private void DrawMainMenuEntry()
        {
            EnsureMenuStyles();
            // Width is the screen width minus a 24 px margin, capped at 540 and never below 180: a
            // 1920 px screen gives 540, a 150 px screen gives 180.
            float width = Mathf.Max(180f, Mathf.Min(540f, Screen.width - 24f));
            GUI.Box(new Rect(12f, 12f, width, 30f), GUIContent.none, panelStyle);
            GUI.Label(new Rect(22f, 17f, width - 20f, 22f), Localize("BLOODLINK v0.153.25  //  " + menuKeyConfig.Value + " MENU"), labelStyle);
        }

        private void DrawOfflineHud()
        {
            EnsureMenuStyles();
            DrawBloodlinkStatusPanel();
        }

        /// <summary>
        /// Draws a name, health and distance label only for living teammates with a snapshot
        /// fresher than 0.75 s who are off screen or behind the camera; teammates inside the 20 px
        /// screen border get no label.
        /// </summary>
        private void DrawTeammateMarkers()
        {
            if (!network.IsConnected || localPlayer == null || localPlayer.cc == null || localPlayer.cc.cam == null)
            {
                return;
            }

            Camera cam = localPlayer.cc.cam;
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The inset leaves room for the 176x28 label: half the width minus 96 and half the
            // height minus 28, never below 24.
            float allowedWidth = Mathf.Max(24f, center.x - 96f);
            float allowedHeight = Mathf.Max(24f, center.y - 28f);

            foreach (PlayerSnapshot remote in network.Players.Values)
            {
                // Spectating remote players and stale snapshots get no marker.
                if (remote == null || remote.PlayerId == network.LocalPlayerId || (remote.MovementFlags & PlayerMovementFlags.Dead) != 0 || !network.HasFreshPlayerSnapshot(remote.PlayerId, 0.75f))
                {
                    continue;
                }

                Vector3 marker = remote.Position + Vector3.up * 1.5f;
                Vector3 projected = cam.WorldToScreenPoint(marker);
                // WorldToScreenPoint puts the origin at the bottom left while IMGUI uses the top
                // left, so y is flipped.
                Vector2 screenPoint = new Vector2(projected.x, Screen.height - projected.y);

                // Keep targets behind the camera pointed away continuously. Without
                // this projection, off-screen teammates vanish exactly when a path
                // takes the player through an unexpected room.
                bool behind = projected.z < 0f;
                if (behind)
                {
                    // A point behind the camera projects mirrored through the centre, so it is
                    // reflected back: at 1920x1080 with centre (960,540), a projected (1200,300)
                    // becomes (720,780) and the label points the correct way.
                    screenPoint = center * 2f - screenPoint;
                }
                else if (screenPoint.x >= 20f && screenPoint.x <= Screen.width - 20f &&
                    screenPoint.y >= 20f && screenPoint.y <= Screen.height - 20f)
                {
                    continue;
                }

                Vector2 direction = screenPoint - center;
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = Vector2.up;
                }

                direction.Normalize();
                // The unit direction is stretched to reach the nearer edge of the inset box. With
                // centre (960,540), allowed sizes 864 and 512 and direction (0.8,0.6), the scales
                // are 1080 and about 853, so the edge point is about (1643,1052).
                float horizontalScale = allowedWidth / Mathf.Max(0.001f, Mathf.Abs(direction.x));
                float verticalScale = allowedHeight / Mathf.Max(0.001f, Mathf.Abs(direction.y));
                Vector2 edgePoint = center + direction * Mathf.Min(horizontalScale, verticalScale);
                Rect labelRect = new Rect(edgePoint.x - 88f, edgePoint.y - 14f, 176f, 28f);
                labelRect.x = Mathf.Clamp(labelRect.x, 4f, Screen.width - labelRect.width - 4f);
                labelRect.y = Mathf.Clamp(labelRect.y, 4f, Screen.height - labelRect.height - 4f);

                float distance = Vector3.Distance(localPlayer.transform.position, remote.Position);
                GUI.Box(labelRect, (remote.PlayerName ?? "PLAYER") + "  " + remote.Health + " HP  " + Mathf.RoundToInt(distance) + " m");
            }
        }

        /// <summary>
        /// Drops expired markers first, iterating backwards so RemoveAt does not skip entries, then
        /// handles a marker key press. The ping lands on the raycast hit within 250 units, or 60
        /// units straight ahead when nothing is hit.
        /// </summary>
        private void UpdateTeamMarkers()
        {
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

            Camera camera = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
            if (camera == null)
            {
                return;
            }

            nextTeamMarkerSequence++;
            // Sequence 0 is skipped when the counter wraps around.
            if (nextTeamMarkerSequence == 0)
            {
                nextTeamMarkerSequence = 1;
            }

            Vector3 origin = camera.transform.position;
            Vector3 forward = camera.transform.forward;
            byte kind = 0;
            Vector3 position;
            RaycastHit hit;
            if (Physics.Raycast(origin, forward, out hit, 250f, -5, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
                if (hit.collider.GetComponentInParent<EnemyIdentifier>() != null)
                {
                    // Kind 1 marks a hit on something whose parents include an EnemyIdentifier;
                    // DrawTeamMarkers labels it ENEMY.
                    kind = 1;
                }
            }
            else
            {
                position = origin + forward * 60f;
            }

            byte[] payload = TeamMarkerCodec.EncodeRequest(nextTeamMarkerSequence, position, kind);
            if (network.IsHost)
            {
                // The host's own pings go through the same validation and relay path as client
                // requests.
                HandleTeamMarkerRequest(network.LocalPlayerId, payload);
            }
            else
            {
                network.SendToHost(MessageType.TeamMarker, payload);
            }
        }

        /// <summary>
        /// Host-only and at most every 3 s. The timer is set only after the readiness policy
        /// reports the scene fully loaded, so the first broadcast goes out as soon as loading
        /// finishes. It sends the scene name and session difficulty reliably to all peers.
        /// </summary>
        private void BroadcastAuthoritativeSceneState()
        {
            if (!network.IsHost ||
                !network.IsConnected ||
                network.Players.Count <= 1 ||
                !network.SceneSnapshotSyncReady ||
                Bloodlink.Levels.SceneLoadPatch.IsTransitionInProgress ||
                Time.unscaledTime < nextSceneStateBroadcastAt)
            {
                return;
            }

            string sceneName = SceneHelper.CurrentScene;
            Scene unitySceneState = SceneManager.GetActiveScene();
            if (!Bloodlink.Levels.LevelSceneReadinessPolicy.IsFullyLoaded(
                sceneName,
                SceneHelper.CurrentScene,
                SceneHelper.PendingScene,
                unitySceneState.IsValid(),
                unitySceneState.isLoaded))
            {
                return;
            }

            nextSceneStateBroadcastAt = Time.unscaledTime + 3f;
            network.BroadcastReliable(
                MessageType.JoinSessionState,
                JoinSessionStateCodec.Encode(sceneName, (byte)SessionDifficulty));
        }

        private void HandleTeamMarkerRequest(uint senderId, byte[] payload)
        {
            // && binds tighter than ||, so the freshness check applies only to senders other than
            // the host itself; id 0 is always refused.
            if (!network.IsHost ||
                senderId == 0 ||
                senderId != network.LocalPlayerId &&
                !network.HasFreshPlayerSnapshot(senderId, 0.5f))
            {
                return;
            }

            PlayerSnapshot sender;
            if (!network.Players.TryGetValue(senderId, out sender) || sender == null || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0)
            {
                return;
            }

            TeamMarker request = TeamMarkerCodec.DecodeRequest(payload);
            // The rate limiter is asked first, and the || short-circuits, so a rate-limited
            // request never reaches the sequence tracker.
            if (!teamMarkerRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                !teamMarkerSequences.TryAccept(senderId, request.Sequence))
            {
                return;
            }

            // Position plausibility is validated against the mirrored player snapshot.
            const float maxDistance = 250f;
            // Squared lengths avoid a square root; the 250 unit limit matches the sender-side
            // raycast range.
            if ((request.Position - sender.Position).sqrMagnitude > maxDistance * maxDistance)
            {
                return;
            }

            byte[] relay = TeamMarkerCodec.EncodeRelay(
                senderId, request.Sequence, request.Position, request.Kind);
            // AddTeamMarker replaces any entry with the same owner and sequence, so the host's
            // marker is not doubled if the relay reaches it again.
            AddTeamMarker(new TeamMarker
            {
                OwnerPlayerId = senderId,
                Sequence = request.Sequence,
                Position = request.Position,
                Kind = request.Kind
            });
            network.BroadcastReliable(MessageType.TeamMarker, relay);
        }

        private void ReceiveTeamMarker(byte[] payload)
        {
            // Relayed markers are kept only when their owner is a currently known player.
            TeamMarker marker = TeamMarkerCodec.DecodeRelay(payload);
            if (!network.Players.ContainsKey(marker.OwnerPlayerId))
            {
                return;
            }

            AddTeamMarker(marker);
        }

        /// <summary>
        /// Markers are keyed by owner and sequence: a repeat replaces the old entry and restarts
        /// its 8 s unscaled lifetime.
        /// </summary>
        private void AddTeamMarker(TeamMarker marker)
        {
            if (marker == null)
            {
                return;
            }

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

        /// <summary>
        /// On-screen markers are drawn at their projected point. A marker behind the camera or
        /// within 16 px of an edge is pinned to an inset box (half-size minus 92 and 24, never
        /// below 20), using the same edge scaling as teammate labels.
        /// </summary>
        private void DrawTeamMarkers()
        {
            if (activeTeamMarkers.Count == 0 || localPlayer == null)
            {
                return;
            }

            Camera cam = localPlayer.cc != null ? localPlayer.cc.cam : Camera.main;
            if (cam == null)
            {
                return;
            }

            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            foreach (ActiveTeamMarker marker in activeTeamMarkers)
            {
                PlayerSnapshot owner;
                string ownerName = network.Players.TryGetValue(marker.OwnerPlayerId, out owner) && owner != null ? owner.PlayerName : "PLAYER";
                Vector3 projected = cam.WorldToScreenPoint(marker.Position);
                Vector2 screenPoint = new Vector2(projected.x, Screen.height - projected.y);
                bool offScreen = projected.z <= 0f || screenPoint.x < 16f || screenPoint.x > Screen.width - 16f || screenPoint.y < 16f || screenPoint.y > Screen.height - 16f;
                if (offScreen)
                {
                    Vector2 direction = screenPoint - center;
                    // center*2 - screenPoint - center reduces to center - screenPoint, the
                    // reversed direction, because the projection of a point behind the camera is
                    // mirrored.
                    if (projected.z < 0f) direction = center * 2f - screenPoint - center;
                    if (direction.sqrMagnitude < 0.001f) direction = Vector2.up;
                    direction.Normalize();
                    float scale = Mathf.Min(Mathf.Max(20f, center.x - 92f) / Mathf.Max(0.001f, Mathf.Abs(direction.x)), Mathf.Max(20f, center.y - 24f) / Mathf.Max(0.001f, Mathf.Abs(direction.y)));
                    screenPoint = center + direction * scale;
                }

                int distance = Mathf.RoundToInt(Vector3.Distance(localPlayer.transform.position, marker.Position));
                // Kind 1 reads as ENEMY; every other kind reads as LOCATION.
                string text = ownerName + (marker.Kind == 1 ? "  ENEMY" : "  LOCATION") + "  " + distance + " m";
                Rect rect = new Rect(screenPoint.x - 92f, screenPoint.y - 20f, 184f, 40f);
                rect.x = Mathf.Clamp(rect.x, 2f, Screen.width - rect.width - 2f);
                rect.y = Mathf.Clamp(rect.y, 2f, Screen.height - rect.height - 2f);
                GUI.Box(rect, Localize("!\n" + text));
            }
        }

        /// <summary>
        /// Scales the whole overlay by GetUiScale and lays it out in unscaled units. At scale 2 on
        /// 1920x1080, w=960 and h=540, so the 620x376 box sits at (170,82). The finally block
        /// restores GUI.matrix even if layout throws.
        /// </summary>
        private void DrawLevelLoadingOverlay()
        {
            EnsureMenuStyles();
            Matrix4x4 oldMatrix = GUI.matrix;
            float scale = GetUiScale();
            GUI.matrix = oldMatrix * Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                float w = Screen.width / scale;
                float h = Screen.height / scale;
                float width = Mathf.Min(620f, w - 32f);
                float height = Mathf.Min(376f, h - 16f);
                Rect box = new Rect((w - width) * 0.5f, (h - height) * 0.5f, width, height);

                GUI.Box(new Rect(0f, 0f, w, h), GUIContent.none, scrimStyle);
                GUI.Box(box, GUIContent.none, panelStyle);
                GUILayout.BeginArea(new Rect(box.x + 24f, box.y + 20f, box.width - 48f, box.height - 40f));
                GUILayout.Label(Localize("BLOODLINK  //  LEVEL SYNCHRONIZATION"), sectionStyle);
                GUILayout.Space(10f);
                GUILayout.Label(Localize(Bloodlink.Levels.SceneLoadPatch.LoadingStatus), loadingStatusStyle, GUILayout.ExpandHeight(true));
                GUILayout.FlexibleSpace();

                // The ready button appears only while manual readiness is allowed; once the player
                // is ready, the status text replaces it.
                if (Bloodlink.Levels.SceneLoadPatch.CanManuallyReady && GUILayout.Button(Localize("I'M READY - START WHEN EVERYONE IS READY"), selectedTabStyle, GUILayout.Height(44f)))
                {
                    Bloodlink.Levels.SceneLoadPatch.MarkLocalReady();
                }
                else if (Bloodlink.Levels.SceneLoadPatch.IsLocallyReady)
                {
                    GUILayout.Label(Localize(Bloodlink.Levels.SceneLoadPatch.LocalReadyStatus), sectionStyle);
                }

                if (Bloodlink.Levels.SceneLoadPatch.CanCancelHostTransition && GUILayout.Button(Localize(Bloodlink.Levels.SceneLoadPatch.IsJoinOnlyBarrier ? "CANCEL JOIN SYNC" : "CANCEL LEVEL CHANGE"), buttonStyle, GUILayout.Height(36f)))
                {
                    Bloodlink.Levels.SceneLoadPatch.CancelHostTransitionByUser();
                }

                if (GUILayout.Button(Localize("OPEN SESSION MENU"), buttonStyle, GUILayout.Height(40f)))
                {
                    SetPanelVisible(true);
                    if (NativeTerminalReady)
                    {
                        ShowTerminalScreen(0);
                    }
                }

                if (GUILayout.Button(Localize("DISCONNECT AND CLOSE READY SCREEN"), buttonStyle, GUILayout.Height(40f)))
                {
                    ExitReadinessScreen();
                }

                GUILayout.EndArea();
            }
            finally
            {
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// Every on-screen string passes through BloodlinkLocalization.Text.
        /// </summary>
        private static string Localize(string value)
        {
            return BloodlinkLocalization.Text(value);
        }

        private void DrawCoopHud()
        {
            DrawBloodlinkStatusPanel();
        }

        /// <summary>
        /// Skips empty or negative rects and tints the shared white texture, restoring GUI.color
        /// afterwards.
        /// </summary>
        private static void DrawHudRect(Rect rect, Color color)
        {
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            Color oldColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}
