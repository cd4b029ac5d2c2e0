/*
 * Resets per-level multiplayer state when scenes load, returns the local player to solid ground
 * after a fall or an ejection from an encounter, keeps one visual per remote player in sync with
 * network snapshots, lets a joining client ask the host for repeated world refreshes, and draws
 * the plugin's IMGUI layers. UpdateFallRecovery records a last safe grounded pose that
 * RecoverLocalPlayer both reads and rewrites, and TryFindStandingPosition and IsRecoveryFloor
 * decide where a player may be placed. TriggerGlitchEffect only sets an end time and a seed, and
 * DrawGlitchEffect, called from OnGUI, renders that effect. BeginAutomaticWorldResync arms a
 * counter that UpdateAutomaticWorldResync later spends, and OnSceneLoaded clears both.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Enemies;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every load, additive ones included, first primes scene object identities, captures
        /// weapon pickups, reapplies the difficulty override and drops pending local vitals. Only a
        /// single-mode load of a scene other than DontDestroyOnLoad goes on to wipe the per-level
        /// coordinators, sync state, fall-recovery pose, secret bonuses and remote visuals.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            SceneObjectIdentity.PrimeScene(scene);
            weaponPickupSync.CaptureScene();
            if (mode == LoadSceneMode.Single)
            {
                // The game's own scene name is preferred when known, with the Unity scene name as
                // the fallback.
                SceneLoadPatch.OnSceneLoaded(SceneHelper.CurrentScene ?? scene.name);
            }
            SessionDifficultyOverride.ApplyToLoadedPlayers();
            pendingLocalVitals = null;
            // Additive loads of the current scene keep the running level state.
            if (scene.name == "DontDestroyOnLoad" || (scene.name == lastSceneName && mode != LoadSceneMode.Single)) return;
            // Only single-mode loads reset the level state.
            if (mode != LoadSceneMode.Single) return;
            MuseumChessSession.Reset();
            EncounterRecovery.Reset();
            LevelExitCoordinator.Reset();
            WaveIntegrityVerifier.Reset();
            // Clearing the resync flag lets BeginAutomaticWorldResync arm again for the new level.
            automaticWorldResyncStarted = false;
            automaticResyncsRemaining = 0;
            // Forgetting the safe pose keeps recovery from teleporting the player to coordinates
            // from the previous level.
            hasLastSafePlayerPosition = false;
            lastSafeSceneName = null;
            fallRecoveryStartedAt = -1f;
            if (network.IsConnected) TriggerGlitchEffect(0.28f);
            worldObjectSync.Reset();
            sceneObjectStateSync.OnSceneChanged();
            ItemSync.Reset();
            LevelProgressionCoordinator.OnSceneChanged();
            // The vitals reset flag is raised only for a connected host.
            pendingSceneVitalsReset = network.IsHost && network.IsConnected;
            lastSceneName = scene.name;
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
            // Secret rewards are scoped to the current level.
            collectedSecretBonuses.Clear();
            pendingSecretBonusRelays.Clear();
            // The cached template and all remote visuals are dropped, and SyncRemotePlayers
            // rebuilds them from the new scene's player model.
            playerVisualTemplate = null;
            nextPlayerVisualTemplateSearchAt = 0f;
            ClearRemotePlayers();
            base.Logger.LogInfo($"Level state cleared after loading {scene.name} ({mode}).");
        }
        private void OnSceneUnloaded(Scene scene)
        {
            // The glitch is shown only during a session, and unloading DontDestroyOnLoad never
            // triggers it.
            if (!network.IsConnected || scene.name == "DontDestroyOnLoad") return;
            TriggerGlitchEffect(0.28f);
        }

        /// <summary>
        /// Decides whether the local player has left the playable area and, if so, calls
        /// RecoverLocalPlayer. Any gate that fails or any sign of safe ground resets
        /// fallRecoveryStartedAt to -1, so a later drop has to qualify again from the start.
        /// </summary>
        private void UpdateFallRecovery()
        {
            // Despite its name, this is true only when a session is connected, the policy allows
            // recovery, and no scene is pending.
            bool encounterLocked = network.IsConnected && localPlayer != null &&
                EncounterRecoveryPolicy.CanRecover(!localPlayer.dead, localPlayer.levelOver,
                    LevelExitCoordinator.IsExiting, SceneLoadPatch.IsTransitionInProgress,
                    network.SceneSnapshotSyncReady) &&
                string.IsNullOrEmpty(SceneHelper.PendingScene);
            if (!encounterLocked)
            {
                fallRecoveryStartedAt = -1f;
                return;
            }

            Scene activeScene = SceneManager.GetActiveScene();
            if (!activeScene.IsValid() || !activeScene.isLoaded || activeScene.name == "Main Menu" ||
                activeScene.name == "DontDestroyOnLoad")
                return;

            Vector3 current = localPlayer.transform.position;
            if (!IsFinite(current)) return;
            // A scene change discards the safe pose, so positions are never compared across
            // scenes.
            if (!string.Equals(lastSafeSceneName, activeScene.name, StringComparison.Ordinal))
            {
                hasLastSafePlayerPosition = false;
                lastSafeSceneName = activeScene.name;
                fallRecoveryStartedAt = -1f;
            }

            // While grounded, each call stores the pose and time that recovery will return to.
            bool grounded = localPlayer.gc != null && localPlayer.gc.onGround;
            if (grounded)
            {
                lastSafePlayerPosition = current;
                lastSafePlayerRotation = localPlayer.transform.rotation;
                lastSafePlayerAt = Time.unscaledTime;
                hasLastSafePlayerPosition = true;
                fallRecoveryStartedAt = -1f;
                return;
            }
            if (!hasLastSafePlayerPosition) return;

            Vector3 displacement = current - lastSafePlayerPosition;
            // Example: with a safe y of 10, a player at y = -15 is 25 units lower, which passes
            // the 24-unit limit.
            bool loweredOutsideRoom = current.y < lastSafePlayerPosition.y - 24f;
            bool abnormalDisplacement = displacement.sqrMagnitude > 22500f; // 150 metres
            if (!loweredOutsideRoom && !abnormalDisplacement)
            {
                fallRecoveryStartedAt = -1f;
                return;
            }

            // If world collision still exists beneath the player, we are falling
            // to a real floor inside the arena (for example a high stand). Do not
            // hide that drop behind a glitch/recovery sequence.
            foreach (RaycastHit hit in Physics.RaycastAll(current + Vector3.up * 0.2f, Vector3.down, 250f, ~(1 << 2), QueryTriggerInteraction.Ignore))
            {
                if (IsRecoveryFloor(hit))
                {
                    fallRecoveryStartedAt = -1f;
                    return;
                }
            }

            if (fallRecoveryStartedAt < 0f) fallRecoveryStartedAt = Time.unscaledTime;
            // A missing rigidbody counts as falling. A large displacement triggers recovery at
            // once, while a plain drop must also be moving down faster than 3 units per second and
            // must have lasted at least 0.18 s.
            bool downwardMotion = localPlayer.rb == null || localPlayer.rb.velocity.y < -3f;
            if (!abnormalDisplacement &&
                (!downwardMotion || Time.unscaledTime - fallRecoveryStartedAt < 0.18f))
                return;

            Vector3 recoveryPosition = lastSafePlayerPosition;
            Quaternion recoveryRotation = lastSafePlayerRotation;
            // When the last safe position is old, the current checkpoint
            // is used instead.
            if (Time.unscaledTime - lastSafePlayerAt > 45f)
            {
                CheckPoint checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
                if (checkpoint != null)
                {
                    // The checkpoint pose is raised 1.25 units so the player is not placed inside
                    // the checkpoint's floor.
                    recoveryPosition = checkpoint.transform.position + Vector3.up * 1.25f;
                    recoveryRotation = checkpoint.transform.rotation;
                }
            }

            RecoverLocalPlayer(recoveryPosition, recoveryRotation, "fell outside the active room");
        }
        /// <summary>
        /// False if any axis is NaN or infinite. Such a value would corrupt the physics state and
        /// every distance test that uses it.
        /// </summary>
        private static bool IsFinite(Vector3 position)
        {
            return !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
                !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
                !float.IsNaN(position.z) && !float.IsInfinity(position.z);
        }

        /// <summary>
        /// Moves the player to a free standing spot and rewrites every tracking field so the
        /// teleport becomes the new baseline. If no spot is found, the player is left where they
        /// are.
        /// </summary>
        private void RecoverLocalPlayer(Vector3 position, Quaternion rotation, string reason)
        {
            if (localPlayer == null || !IsFinite(position)) return;

            // Try the requested position first, then the encounter spawn,
            // then a spot beside a living teammate.
            if (!TryFindStandingPosition(position, out Vector3 destination) &&
                !EncounterRecovery.TryGetSpawn(this, out destination))
            {
                bool rescued = false;
                // Only teammates other than the local player who are alive and have a snapshot
                // younger than 2 s are tried. The first one with a free spot 2 units to their
                // right wins.
                foreach (PlayerSnapshot snapshot in network.Players.Values)
                {
                    if (snapshot.PlayerId == network.LocalPlayerId ||
                        (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                        !network.HasFreshPlayerSnapshot(snapshot.PlayerId, 2f)) continue;
                    if (TryFindStandingPosition(snapshot.Position + Vector3.right * 2f, out destination))
                    {
                        rescued = true;
                        break;
                    }
                }
                if (!rescued) return;
            }
            position = destination;

            // A host first allows its own reposition, and the prediction reset keeps a stale
            // predicted position from being applied after the move.
            if (network.IsHost) network.AllowPlayerReposition(network.LocalPlayerId);
            network.ResetLocalPrediction();

            // Velocities are zeroed so falling momentum does not carry past the teleport.
            // Rigidbody and transform are both set so they agree within the frame.
            if (localPlayer.rb != null)
            {
                localPlayer.rb.velocity = Vector3.zero;
                localPlayer.rb.angularVelocity = Vector3.zero;
                localPlayer.rb.position = position;
                localPlayer.rb.rotation = rotation;
                localPlayer.rb.WakeUp();
            }
            localPlayer.transform.SetPositionAndRotation(position, rotation);
            // The network movement baseline restarts at the destination, and any pending
            // correction is dropped.
            previousNetworkPlayerPosition = position;
            previousNetworkPlayerPositionAt = Time.unscaledTime;
            hasPreviousNetworkPlayerPosition = true;
            pendingLocalPositionCorrection = Vector3.zero;
            // The destination becomes the new safe pose, so an immediate second check compares
            // against it.
            lastSafePlayerPosition = position;
            lastSafePlayerRotation = rotation;
            lastSafePlayerAt = Time.unscaledTime;
            hasLastSafePlayerPosition = true;
            lastSafeSceneName = SceneManager.GetActiveScene().name;
            fallRecoveryStartedAt = -1f;
            TriggerGlitchEffect(0.24f);
            base.Logger.LogWarning($"Recovered local player to the last safe room position: {reason}.");
        }

        // Brief screen glitch shown on scene changes and recoveries.
        // It is transient and never extends past the longest requested duration.
        private void TriggerGlitchEffect(float duration)
        {
            // Durations are clamped to 0.05–0.8 s, and the end time only grows. Example: with an
            // effect ending 0.5 s from now, a 0.28 s request leaves the end time unchanged.
            glitchEffectUntil = Mathf.Max(glitchEffectUntil,
                Time.unscaledTime + Mathf.Clamp(duration, 0.05f, 0.8f));
            // The seed advances by one linear congruential step in 32-bit unsigned arithmetic, so
            // each trigger shifts the band pattern.
            glitchEffectSeed = glitchEffectSeed * 1664525u + 1013904223u;
        }

        /// <summary>
        /// Draws a dark tint and nine flickering bands while the effect is active, then restores
        /// GUI.color so later GUI drawing keeps its colour.
        /// </summary>
        private void DrawGlitchEffect()
        {
            if (Time.unscaledTime >= glitchEffectUntil || Screen.width <= 0 || Screen.height <= 0) return;
            Color previous = GUI.color;
            // Fades linearly over the last 0.28 s. Example: with 0.14 s left the intensity is 0.5,
            // and with more than 0.28 s left it stays at 1.
            float intensity = Mathf.Clamp01((glitchEffectUntil - Time.unscaledTime) / 0.28f);
            GUI.color = new Color(0.02f, 0.04f, 0.08f, 0.16f * intensity);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            for (int i = 0; i < 9; i++)
            {
                // Each band has its own speed, a seed-dependent offset and a fixed stagger, so the
                // bands never move in lockstep. Even bands are cyan and odd bands are red.
                float phase = Time.unscaledTime * (31f + i * 7f) + (glitchEffectSeed % 997u) * 0.01f + i * 43.7f;
                float y = Mathf.Repeat(Mathf.Sin(phase) * 0.5f + 0.5f + i * 0.137f, 1f) * Screen.height;
                float height = 1f + Mathf.Repeat(phase * 3.1f, 5f);
                GUI.color = (i % 2 == 0)
                    ? new Color(0.30f, 0.92f, 1f, 0.25f * intensity)
                    : new Color(1f, 0.18f, 0.28f, 0.20f * intensity);
                float offset = Mathf.Sin(phase * 1.7f) * 24f;
                GUI.DrawTexture(new Rect(offset, y, Screen.width * 0.42f, height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width * 0.56f - offset, y + 2f, Screen.width * 0.38f, 1f), Texture2D.whiteTexture);
            }
            GUI.color = previous;
        }
        internal void RelocateLocalPlayerIntoArena(ActivateArena arena)
        {
            // Does nothing outside a session or without an arena.
            if (!network.IsConnected || arena == null) return;
            // Record the arena as the active encounter and check the local
            // player against it.
            EncounterRecovery.Capture(arena, this);
            EncounterRecovery.VerifyLocalPlayer(this);
        }

        // A player ejected from an active encounter is placed back inside it,
        // the same way the fall recovery does.
        internal void RecoverToEncounterPosition(Vector3 destination)
        {
            // The same gates as fall recovery apply: no recovery while dead, after the level ends,
            // during an exit or transition, or before the scene snapshot is ready.
            if (localPlayer == null || localPlayer.dead || localPlayer.levelOver ||
                LevelExitCoordinator.IsExiting || !network.SceneSnapshotSyncReady ||
                SceneLoadPatch.IsTransitionInProgress) return;
            if (!TryFindStandingPosition(destination, out Vector3 position)) return;
            // Only the current yaw is kept, so the player comes back upright.
            RecoverLocalPlayer(position, Quaternion.Euler(0f, localPlayer.transform.eulerAngles.y, 0f),
                "outside a locked encounter");
        }

        /// <summary>
        /// Clears the pending correction, the movement baseline and the local prediction before a
        /// level exit so none of them drag the player after the move.
        /// </summary>
        internal void PrepareLevelExitPosition()
        {
            pendingLocalPositionCorrection = Vector3.zero;
            hasPreviousNetworkPlayerPosition = false;
            network.ResetLocalPrediction();
        }

        /// <summary>
        /// A hit counts as floor only if its normal's y is at least 0.55, which means a slope of
        /// about 57 degrees or less. Hits on the local player, enemies or remote player visuals are
        /// rejected.
        /// </summary>
        private static bool IsRecoveryFloor(RaycastHit hit)
        {
            return hit.collider != null && hit.normal.y >= 0.55f &&
                hit.collider.GetComponentInParent<NewMovement>() == null &&
                hit.collider.GetComponentInParent<EnemyIdentifier>() == null &&
                hit.collider.GetComponentInParent<RemotePlayerVisual>() == null &&
                // Doors never count as floor.
                hit.collider.GetComponentInParent<Door>() == null;
        }

        /// <summary>
        /// Searches up to about 8 units below the given point for the nearest floor where the
        /// player's capsule fits. On success it returns the transform position, and on failure it
        /// returns false with destination left as the input.
        /// </summary>
        internal bool TryFindStandingPosition(Vector3 near, out Vector3 destination)
        {
            destination = near;
            if (localPlayer == null || !IsFinite(near)) return false;
            CapsuleCollider capsule = localPlayer.GetComponent<CapsuleCollider>();
            // Scaled capsule size, or 2.5 by 0.4 without a capsule. The height is at least 1 and
            // never less than the diameter. The radius is kept between 0.15 and 0.8.
            float height = capsule != null ? Mathf.Max(1f, capsule.height * Mathf.Abs(capsule.transform.lossyScale.y)) : 2.5f;
            float radius = capsule != null ? Mathf.Clamp(capsule.radius * Mathf.Abs(capsule.transform.lossyScale.x), 0.15f, 0.8f) : 0.4f;
            height = Mathf.Max(height, radius * 2f);

            RaycastHit[] hits = Physics.RaycastAll(near + Vector3.up * 0.3f, Vector3.down, 8f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no guaranteed order, so they are sorted to try the
            // nearest floor first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // The floor must be at least a quarter of the player's height below the point.
                // Example: with a height of 2.5 and a point at y = 10, floors above 9.375 are
                // skipped.
                if (!IsRecoveryFloor(hit) || hit.point.y > near.y - height * 0.25f) continue;
                Vector3 center = hit.point + Vector3.up * (height * 0.5f + 0.08f);
                float halfSeparation = Mathf.Max(0f, height * 0.5f - radius);
                bool occupied = false;
                // The overlap test uses 90% of the radius so walls that only touch the capsule are
                // tolerated. The player's own colliders, enemies and remote visuals do not count
                // as blocking.
                foreach (Collider collider in Physics.OverlapCapsule(center - Vector3.up * halfSeparation,
                    center + Vector3.up * halfSeparation, radius * 0.9f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    if (collider == null || collider.GetComponentInParent<NewMovement>() == localPlayer ||
                        collider.GetComponentInParent<EnemyIdentifier>() != null ||
                        collider.GetComponentInParent<RemotePlayerVisual>() != null) continue;
                    occupied = true;
                    break;
                }
                if (occupied) continue;
                // The capsule's centre offset is subtracted so the transform lands where the
                // capsule centre fits, not at the centre itself.
                Vector3 centerOffset = capsule != null
                    ? capsule.transform.TransformVector(capsule.center) : Vector3.zero;
                destination = center - centerOffset;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Makes remoteViews match the current remote snapshots: it creates missing visuals from a
        /// player model template, pushes each snapshot, flushes queued animations, and on a host
        /// attaches combat target proxies. Visuals of players no longer present are destroyed. Any
        /// creation or update failure drops the template and waits at least 0.5 s before searching
        /// again.
        /// </summary>
        private void SyncRemotePlayers()
        {
            if (localPlayer == null)
            {
                ClearRemotePlayers();
                return;
            }

            // Scene searches for a template run at most once every 0.5 s.
            if (playerVisualTemplate == null && Time.unscaledTime >= nextPlayerVisualTemplateSearchAt)
            {
                playerVisualTemplate = UnityEngine.Object.FindObjectOfType<PlayerAnimations>();
                nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
            }
            PlayerAnimations visualTemplate = playerVisualTemplate;
            if (!IsUsablePlayerVisualTemplate(visualTemplate))
            {
                playerVisualTemplate = null;
                if (visualTemplate != null) nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                visualTemplate = null;
            }

            presentRemotePlayers.Clear();
            foreach (PlayerSnapshot snapshot in network.Players.Values)
            {
                if (snapshot == null || snapshot.PlayerId == network.LocalPlayerId) continue;
                presentRemotePlayers.Add(snapshot.PlayerId);
                // A destroyed Unity object compares equal to null, so its stale entry is removed
                // and the visual is recreated.
                if (remoteViews.TryGetValue(snapshot.PlayerId, out RemotePlayerVisual view) && view == null)
                {
                    remoteViews.Remove(snapshot.PlayerId);
                    view = null;
                }
                if (view == null)
                {
                    // Without a usable template, players stay in presentRemotePlayers but get no
                    // visual until one appears.
                    if (visualTemplate == null) continue;
                    try
                    {
                        view = RemotePlayerVisual.Create(visualTemplate, localPlayer.transform,
                            snapshot.PlayerId, snapshot.PlayerName);
                        // A visual without a renderable model is discarded, and the template is
                        // treated as not ready.
                        if (view == null || !view.HasRenderableModel)
                        {
                            if (view != null) Destroy(view.gameObject);
                            view = null;
                            playerVisualTemplate = null;
                            nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                            continue;
                        }
                        remoteViews.Add(snapshot.PlayerId, view);
                    }
                    catch (Exception exception)
                    {
                        // Startup scenes occasionally expose a PlayerAnimations
                        // object before its rig has finished loading.
                        // Leave the session running and retry a few frames later.
                        var leftoverVisual = GameObject.Find($"Bloodlink Remote Player {snapshot.PlayerId}");
                        if (leftoverVisual != null) Destroy(leftoverVisual);
                        playerVisualTemplate = null;
                        nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                        // Warnings are limited to one every 5 s.
                        if (Time.unscaledTime >= nextRemoteVisualWarningAt)
                        {
                            nextRemoteVisualWarningAt = Time.unscaledTime + 5f;
                            base.Logger.LogWarning(
                                "Remote V1 visual creation will retry after the model finishes loading: " + exception);
                        }
                        continue;
                    }
                }
                try
                {
                    view.Push(snapshot);
                }
                catch (Exception exception)
                {
                    // Destroy only the failed visual and retry later.
                    UnityEngine.Object.Destroy(view.gameObject);
                    remoteViews.Remove(snapshot.PlayerId);
                    playerVisualTemplate = null;
                    nextPlayerVisualTemplateSearchAt = Time.unscaledTime + 0.5f;
                    if (Time.unscaledTime >= nextRemoteVisualWarningAt)
                    {
                        nextRemoteVisualWarningAt = Time.unscaledTime + 5f;
                        base.Logger.LogWarning(
                            "Remote V1 visual update will retry after the model finishes loading: " + exception);
                    }
                    continue;
                }
                if (pendingRemoteAnimations.TryGetValue(snapshot.PlayerId, out Queue<PlayerAnimationEvent> animations))
                {
                    // Queued animations are replayed in arrival order once a visual exists to play
                    // them.
                    while (animations.Count > 0)
                    {
                        view.PlayPlayerAnimation(animations.Dequeue());
                    }
                    pendingRemoteAnimations.Remove(snapshot.PlayerId);
                }
                if (network.IsHost)
                {
                    // Keep a host-side combat target for this remote player,
                    // refreshed every update with the snapshot's freshness.
                    var targetProxy = view.GetComponent<RemotePlayerTargetProxy>();
                    if (targetProxy == null)
                        targetProxy = view.gameObject.AddComponent<RemotePlayerTargetProxy>();
                    // The proxy's freshness flag uses a stricter 0.75 s window than the 2 s used
                    // for rescue spots.
                    targetProxy.SetState(snapshot,
                        network.HasFreshPlayerSnapshot(snapshot.PlayerId, 0.75f));
                }
            }

            // IDs are collected first because removing from a dictionary while enumerating it
            // throws.
            removedRemotePlayerIds.Clear();
            foreach (KeyValuePair<uint, RemotePlayerVisual> entry in remoteViews)
            {
                if (!presentRemotePlayers.Contains(entry.Key)) removedRemotePlayerIds.Add(entry.Key);
            }
            foreach (uint playerId in removedRemotePlayerIds)
            {
                if (remoteViews[playerId] != null) Destroy(remoteViews[playerId].gameObject);
                remoteViews.Remove(playerId);
            }
        }
        /// <summary>
        /// Queued animations are cleared along with the visuals, because no visual remains to play
        /// them.
        /// </summary>
        private void ClearRemotePlayers()
        {
            foreach (RemotePlayerVisual view in remoteViews.Values)
            {
                if (view != null) Destroy(view.gameObject);
            }
            remoteViews.Clear();
            pendingRemoteAnimations.Clear();
        }
        private static bool IsUsablePlayerVisualTemplate(PlayerAnimations template)
        {
            // Inactive templates are rejected, but inactive children still count when looking for
            // meshes and animators.
            if (template == null || !template.gameObject.activeInHierarchy) return false;

            // The template is usable only once it has mesh data and an animator.
            Renderer[] renderers = template.GetComponentsInChildren<Renderer>(true);
            bool hasMesh = false;
            // The scan stops at the first renderer with a shared mesh, whether skinned or from a
            // MeshFilter.
            for (int i = 0; i < renderers.Length && !hasMesh; i++)
            {
                if (renderers[i] == null) continue;
                if (renderers[i] is SkinnedMeshRenderer skinned) hasMesh = skinned.sharedMesh != null;
                else if (renderers[i].GetComponent<MeshFilter>() is MeshFilter filter) hasMesh = filter.sharedMesh != null;
            }
            return hasMesh && template.GetComponentsInChildren<Animator>(true).Length > 0;
        }
        /// <summary>
        /// Clients only, and once per level until OnSceneLoaded clears the flag. It schedules three
        /// refresh requests, the first no sooner than 0.75 s later.
        /// </summary>
        internal void BeginAutomaticWorldResync()
        {
            if (network.IsHost || !network.IsConnected || automaticWorldResyncStarted) return;
            automaticWorldResyncStarted = true;
            automaticResyncsRemaining = 3;
            nextAutomaticResyncAt = Time.unscaledTime + 0.75f;
        }
        private void UpdateAutomaticWorldResync()
        {
            // Sending waits until the scene snapshot sync is ready.
            if (automaticResyncsRemaining <= 0 || network.IsHost || !network.IsConnected ||
                !network.SceneSnapshotSyncReady || Time.unscaledTime < nextAutomaticResyncAt) return;
            // A request counts only if it was sent. Sent requests are spaced 5.25 s apart, and a
            // failed send retries after 1 s without using up a request. Example: arming at t = 10
            // gives requests at or after 10.75, 16.0 and 21.25.
            if (network.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>()))
            {
                automaticResyncsRemaining--;
                nextAutomaticResyncAt = Time.unscaledTime + 5.25f;
                base.Logger.LogInfo($"Requested an automatic world-state refresh after joining the level ({automaticResyncsRemaining} follow-up requests remain).");
            }
            else nextAutomaticResyncAt = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// When the panel is open, only the panel and the glitch are drawn, and Escape closes the
        /// panel or leaves the readiness screen. Otherwise the session HUD, the loading overlay,
        /// the spectator controls, the menu entry or the offline HUD are drawn in that order, with
        /// the glitch always last so it lies on top.
        /// </summary>
        private void OnGUI()
        {
            if (!loggedOnGui)
            {
                loggedOnGui = true;
                base.Logger.LogInfo($"OnGUI active. Scene: '{SceneManager.GetActiveScene().name}'.");
            }
            if (showPanel)
            {
                Event panelEvent = Event.current;
                if (panelEvent != null && panelEvent.type == EventType.KeyDown && panelEvent.keyCode == KeyCode.Escape)
                {
                    panelEvent.Use();
                    if (SceneLoadPatch.ShowLoadingOverlay) ExitReadinessScreen(); else { SetPanelVisible(false); base.Logger.LogInfo("Bloodlink panel closed with Escape."); }
                    return;
                }
                DrawMultiplayerPanel();
                ConsumePanelInputEvent();
                DrawGlitchEffect();
                return;
            }

            if (network.IsRunning)
            {
                DrawCoopHud();
                DrawTeammateMarkers();
                DrawTeamMarkers();
                // The client hit marker is four 3-pixel squares around the screen centre. It is
                // hidden during loading and while dead.
                if (!network.IsHost && Time.unscaledTime < clientHitFeedbackUntil && !SceneLoadPatch.ShowLoadingOverlay &&
                    localPlayer != null && !localPlayer.dead)
                {
                    Color previous = GUI.color;
                    GUI.color = new Color(1f, 0.25f, 0.2f, 0.85f);
                    float cx = Screen.width * 0.5f;
                    float cy = Screen.height * 0.5f;
                    GUI.DrawTexture(new Rect(cx - 9f, cy - 9f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(cx + 6f, cy - 9f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(cx - 9f, cy + 6f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.DrawTexture(new Rect(cx + 6f, cy + 6f, 3f, 3f), Texture2D.whiteTexture);
                    GUI.color = previous;
                }
            }
            if (SceneLoadPatch.ShowLoadingOverlay)
            {
                Event overlayEvent = Event.current;
                if (overlayEvent != null && overlayEvent.type == EventType.KeyDown && overlayEvent.keyCode == KeyCode.Escape)
                {
                    overlayEvent.Use();
                    ExitReadinessScreen();
                    return;
                }
                DrawLevelLoadingOverlay();
                ConsumePanelInputEvent();
            }
            if (spectator.ShowHud)
            {
                // Spectator notice and respawn button near the bottom of the screen.
                float width = Mathf.Min(420f, Screen.width - 32f);
                GUI.Box(new Rect((Screen.width - width) * 0.5f, Mathf.Max(8f, Screen.height - 78f), width, 40f),
                    spectator.Status);
                if (GUI.Button(new Rect((Screen.width - 164f) * 0.5f, Mathf.Max(8f, Screen.height - 36f), 164f, 30f), "RESPAWN  [R]"))
                {
                    RequestSpectatorRespawn();
                    // The click is consumed so the game does not also receive it.
                    if (Event.current != null) Event.current.Use();
                }
            }
            if (mainMenuVisible) DrawMainMenuEntry();
            else if (localPlayer != null && !network.IsRunning) DrawOfflineHud();
            DrawGlitchEffect();
        }
        /// <summary>
        /// Marks mouse, keyboard, scroll and command events as used so input over the panel or
        /// overlay is not passed on to later GUI handling. Layout and repaint events are left alone
        /// so drawing continues.
        /// </summary>
        private static void ConsumePanelInputEvent()
        {
            Event guiEvent = Event.current;
            if (guiEvent == null) return;
            switch (guiEvent.type)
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
                    guiEvent.Use();
                    break;
            }
        }
    }
}
