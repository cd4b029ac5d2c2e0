/*
 * Per-frame and per-scene upkeep for the co-op session: it attaches a multiplayer button to the
 * main menu, runs late-frame presentation work, eases small server corrections into the client's
 * position, restarts the level on a host team wipe, resets sync state on scene loads, and pulls a
 * falling or stray local player back to solid ground. The pending position correction is shared
 * state: OnLocalPositionReconciled writes it, ApplyLocalPositionCorrection drains it, and
 * SetSceneSnapshotSyncReady, RecoverLocalPlayer and PrepareLevelExitPosition clear it. The
 * last-safe-position fields and fallRecoveryStartedAt are shared by UpdateFallRecovery,
 * RecoverLocalPlayer and NotifyNativeTraversal. TryFindStandingPosition is the common probe for a
 * free spot to stand on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin
    {
        /// <summary>
        /// Probes at most every 0.5 s of unscaled time and adds MainMenuMultiplayerButton to the
        /// MainMenuAgony object. For example, a probe at t=3.2 sets the next allowed probe to 3.7,
        /// and calls before then return at once.
        /// </summary>
        private void EnsureMainMenuButton()
        {
            if (Time.unscaledTime < nextMainMenuAttachAttempt)
            {
                return;
            }

            nextMainMenuAttachAttempt = Time.unscaledTime + 0.5f;
            string activeScene = SceneManager.GetActiveScene().name;
            OptionsManager options = MonoSingleton<OptionsManager>.Instance;
            bool optionsMainMenu = options != null && options.mainMenu;
            // A scene is only probed further if the options flag is set, its name contains "Menu"
            // in any case, or it is exactly "Bootstrap"; any other scene clears mainMenuVisible.
            if (!optionsMainMenu &&
                activeScene.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) < 0 &&
                !string.Equals(activeScene, "Bootstrap", StringComparison.OrdinalIgnoreCase))
            {
                mainMenuVisible = false;
                return;
            }

            MainMenuAgony agony = FindObjectOfType<MainMenuAgony>();
            // Visibility is decided separately from the probe filter, so a "Bootstrap" scene with
            // no MainMenuAgony and no options flag counts as not visible.
            mainMenuVisible = agony != null || optionsMainMenu ||
                              string.Equals(activeScene, "Main Menu", StringComparison.OrdinalIgnoreCase);
            // The flag is never reset here, so the probe is logged once per plugin lifetime.
            if (!loggedMenuProbe)
            {
                loggedMenuProbe = true;
                Logger.LogInfo("Menu probe: scene='" + activeScene + "', MainMenuAgony=" +
                               (agony != null) + ", options.mainMenu=" + optionsMainMenu + ".");
            }

            // Checking for the component first keeps repeated probes from stacking a second button
            // on the same object.
            if (!mainMenuVisible || agony == null || agony.GetComponent<MainMenuMultiplayerButton>() != null)
            {
                return;
            }

            agony.gameObject.AddComponent<MainMenuMultiplayerButton>();
        }
        /// <summary>
        /// While a replay is active or loading, only the replay and HUD run, and input repair,
        /// spectator, enemy presentation and the cinema camera are skipped. Otherwise spectator and
        /// enemy presentation update before the replay and HUD, each of which is timed under its
        /// own PerformanceTrace stage.
        /// </summary>
        private void LateUpdate()
        {
            if (replayActive || replayLoading)
            {
                UpdateReplay();
                UpdateNativeInfoHud();
                return;
            }

            RepairGameplayInputAfterMenu();

            spectator.LateUpdate(localPlayer, network);
            enemySync.LateUpdatePresentation(network);

            using (PerformanceTrace.Scope replayScope =
                       PerformanceTrace.Measure(PerformanceStage.Replay))
            {
                UpdateReplay();
            }

            TickCinemaCamera();
            using (PerformanceTrace.Scope hudScope =
                       PerformanceTrace.Measure(PerformanceStage.Hud))
            {
                UpdateNativeInfoHud();
            }
        }
        /// <summary>
        /// Prefers the rendered remote visual's transform and falls back to the last network
        /// snapshot position. If neither exists, it returns false with Vector3.zero.
        /// </summary>
        internal bool TryGetSpectatorPose(uint playerId, out Vector3 position)
        {
            if (remoteViews.TryGetValue(playerId, out RemotePlayerVisual view) && view != null)
            {
                position = view.transform.position;
                return true;
            }

            network.Players.TryGetValue(playerId, out PlayerSnapshot snapshot);
            position = snapshot != null ? snapshot.Position : Vector3.zero;
            return snapshot != null;
        }
        /// <summary>
        /// Builds a bitmask with one entry per filled weapon variant, passing slots to
        /// WeaponInventoryPolicy.Add as 1-based. For example, list index 0 holding a weapon at
        /// variant 2 calls Add(mask, 1, 2). Null slot lists and null variants are skipped, and both
        /// counts are capped by the policy limits, so extra slots or variants never reach the mask.
        /// </summary>
        private ulong CaptureWeaponInventoryMask()
        {
            if (localGun == null || localGun.slots == null)
            {
                return 0UL;
            }

            ulong mask = 0UL;
            int slotCount = Math.Min(WeaponInventoryPolicy.Slots, localGun.slots.Count);
            for (int zeroSlot = 0; zeroSlot < slotCount; zeroSlot++)
            {
                List<GameObject> variants = localGun.slots[zeroSlot];
                if (variants == null)
                {
                    continue;
                }

                int variantCount = Math.Min(WeaponInventoryPolicy.VariationsPerSlot, variants.Count);
                for (int variant = 0; variant < variantCount; variant++)
                {
                    if (variants[variant] != null)
                    {
                        mask = WeaponInventoryPolicy.Add(
                            mask,
                            (byte)(zeroSlot + 1),
                            (byte)variant);
                    }
                }
            }

            return mask;
        }
        /// <summary>
        /// Client-side only: stores the authoritative correction for ApplyLocalPositionCorrection
        /// to drain. A new correction replaces any pending one rather than adding to it.
        /// </summary>
        private void OnLocalPositionReconciled(PlayerSnapshot authoritative, Vector3 correction)
        {
            if (network.IsHost || authoritative == null || !network.SceneSnapshotSyncReady)
            {
                return;
            }

            // While the local player is in a native traversal, the correction is dropped so the
            // traversal is not fought.
            if (NativeTraversalAuthority.LocalTraversalActive)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }

            if (!PlayerPositionCorrectionPolicy.ShouldCorrect(correction.sqrMagnitude))
            {
                return;
            }

            Vector3 queued = correction;
            // 64 is the square of 8, so corrections longer than 8 units are discarded, as are NaN
            // or infinite ones. For example, (6, 0, 6) has a squared length of 72 and is dropped,
            // clearing anything pending.
            float maximumSquared = 64.0f;
            if (float.IsNaN(queued.sqrMagnitude) || float.IsInfinity(queued.sqrMagnitude) ||
                queued.sqrMagnitude > maximumSquared)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }

            pendingLocalPositionCorrection = queued;
        }
        /// <summary>
        /// Clearing first keeps a correction queued under the old sync state from being applied
        /// after the state flips.
        /// </summary>
        internal void SetSceneSnapshotSyncReady(bool ready)
        {
            pendingLocalPositionCorrection = Vector3.zero;
            network.SetSceneSnapshotSyncReady(ready);
        }
        /// <summary>
        /// Moves the local player by at most one bounded step per call, so a queued correction is
        /// spread over several frames. The host and a missing player are skipped, and losing
        /// snapshot sync discards what is pending.
        /// </summary>
        private void ApplyLocalPositionCorrection()
        {
            if (network.IsHost || localPlayer == null)
            {
                return;
            }

            if (!network.SceneSnapshotSyncReady)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }
            // A remaining squared length below 0.0001, which is a distance of 0.01 units, is
            // treated as fully applied.
            if (pendingLocalPositionCorrection.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Vector3 step = pendingLocalPositionCorrection;
            // This is a second bound against the network service's maximum, checked again because
            // the pending value may have been set outside OnLocalPositionReconciled.
            float maximum = NetworkService.MaximumLocalPositionCorrection;
            if (float.IsNaN(step.sqrMagnitude) || float.IsInfinity(step.sqrMagnitude) ||
                step.sqrMagnitude > maximum * maximum)
            {
                pendingLocalPositionCorrection = Vector3.zero;
                return;
            }

            // Only the frame's allowed step is applied and the rest stays pending. For example, a
            // pending length of 3 with a step limit of 1 applies 1 and leaves 2 for later frames.
            step = Vector3.ClampMagnitude(
                step,
                PlayerPositionCorrectionPolicy.MaximumStep(Time.unscaledDeltaTime));
            pendingLocalPositionCorrection -= step;
            // With a rigidbody the physics position is moved, which avoids writing the transform
            // behind the physics engine; the transform is used only when no rigidbody exists.
            if (localPlayer.rb != null)
            {
                localPlayer.rb.position += step;
            }
            else
            {
                localPlayer.transform.position += step;
            }
            // Tells the network layer how much correction was actually applied this frame.
            network.RecordAppliedPositionCorrection(step);
        }
        /// <summary>
        /// Host-only: while the local host is dead and the policy allows a wipe, a timer grows;
        /// after 1 s of continuous eligibility, one party restart is started. Any failed condition
        /// resets the timer to zero.
        /// </summary>
        private void UpdateTeamWipe()
        {
            if (!network.IsHost || !network.IsConnected || localPlayer == null || !localPlayer.dead ||
                partyRestartInProgress || partyReloadFromStart)
            {
                teamWipeTimer = 0.0f;
                return;
            }

            // Because && binds tighter than ||, a null snapshot counts as alive; otherwise a
            // player is alive only with Health above 0 and no Dead flag.
            int aliveCount = network.Players.Values.Count(player =>
                player == null || player.Health > 0 && (player.MovementFlags & PlayerMovementFlags.Dead) == 0);
            // States count as authoritative only when every remote player has a snapshot fresher
            // than 3 s; the local id is exempt.
            bool authoritativeStates = network.Players.Keys.All(id =>
                id == network.LocalPlayerId || network.HasFreshPlayerSnapshot(id, 3.0f));
            // The final argument is true during any scene transition, pending scene, level exit,
            // or before snapshot sync is ready, which lets the policy block a wipe mid-load.
            if (!CoopDeathPolicy.CanTeamWipe(SelectedGameMode, network.Players.Count, aliveCount,
                    authoritativeStates,
                    SceneLoadPatch.IsTransitionInProgress || !network.SceneSnapshotSyncReady ||
                    !string.IsNullOrEmpty(SceneHelper.PendingScene) ||
                    LevelExitCoordinator.IsExiting))
            {
                teamWipeTimer = 0.0f;
                return;
            }

            teamWipeTimer += Time.unscaledDeltaTime;
            // restartRequested latches the request so it is issued once per level; OnSceneLoaded
            // clears it on a Single load. If the restart throws, the message goes to
            // FailPartyRestart and the latch stays set.
            if (teamWipeTimer >= 1.0f && !restartRequested &&
                !string.IsNullOrEmpty(SceneHelper.CurrentScene))
            {
                restartRequested = true;
                try
                {
                    BeginNormalPartyRestart(false, false);
                }
                catch (Exception exception)
                {
                    FailPartyRestart(exception.Message);
                }
            }
        }

        /// <summary>
        /// Single loads reset the cinema camera, cheat flags and per-level sync systems. Every load
        /// primes object identity, captures weapon pickups, reapplies difficulty and clears pending
        /// vitals.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                CyberGrindSync.Reset();
            }

            if (mode == LoadSceneMode.Single)
            {
                EndCinemaCamera();
                cheatNoclip.Clear();
                cheatFly.Clear();
                localNoclipCheat = localFlyCheat = false;
                // God-mode entries that survive a scene change call MarkSlashCheated before the
                // other cheat sets are gone.
                if (cheatGod.Count > 0)
                {
                    MarkSlashCheated();
                }

                NativeTraversalAuthority.Reset();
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
            }
            // These run for additive loads too, so objects in an added scene get identities and
            // pickup tracking.
            SceneObjectIdentity.PrimeScene(scene);
            weaponPickupSync.CaptureScene();
            if (mode == LoadSceneMode.Single)
            {
                SceneLoadPatch.OnSceneLoaded(SceneHelper.CurrentScene ?? scene.name);
            }
            SessionDifficultyOverride.ApplyToLoadedPlayers();
            pendingLocalVitals = null;
            // Past these two returns, only Single loads of a scene other than DontDestroyOnLoad
            // continue.
            if (scene.name == "DontDestroyOnLoad" ||
                (scene.name == lastSceneName && mode != LoadSceneMode.Single))
            {
                return;
            }

            if (mode != LoadSceneMode.Single)
            {
                return;
            }

            MuseumChessSession.Reset();
            EncounterRecovery.Reset();
            LevelExitCoordinator.Reset();
            WaveIntegrityVerifier.Reset();
            SceneChangeAuthority.Reset();
            automaticWorldResyncStarted = false;
            automaticResyncsRemaining = 0;
            // Resets recovery state: the last safe position belongs to the old scene and must not
            // be used as a teleport target in the new one.
            ClearNextDestination();
            hasLastSafePlayerPosition = false;
            lastSafeSceneName = null;
            fallRecoveryStartedAt = -1.0f;
            if (network.IsConnected)
            {
                TriggerGlitchEffect(0.28f);
            }

            worldObjectSync.Reset();
            sceneObjectStateSync.OnSceneChanged();
            ItemSync.Reset();
            NativeMechanisms.Reset();
            LevelProgressionCoordinator.OnSceneChanged();
            // Only a connected host flags the vitals reset for the new scene.
            pendingSceneVitalsReset = network.IsHost && network.IsConnected;
            lastSceneName = scene.name;
            hasPreviousNetworkPlayerPosition = false;
            previousNetworkPlayerPositionAt = 0.0f;
            if (network.IsHost && network.IsConnected)
            {
                status = "Hosting " + scene.name + ". Waiting for players.";
            }
            // Uses SceneHelper.CurrentScene when set and falls back to Unity's scene name,
            // matching the SceneLoadPatch call above.
            CheckpointCoordinator.OnSceneLoaded(SceneHelper.CurrentScene ?? scene.name);
            teamWipeTimer = 0.0f;
            restartRequested = false;
            enemySync.ResetForLevel();
            EnemyMeleeSync.Reset();
            enemyProjectileSync.Reset();
            doorStateSync.ResetForScene();
            collectedSecretBonuses.Clear();
            pendingSecretBonusRelays.Clear();
            pendingClientSecretBonus = null;
            pendingClientSecretBonusKey = "";
            SecretMissionSync.Reset();
            playerVisualTemplate = null;
            nextPlayerVisualTemplateSearchAt = 0;
            ClearRemotePlayers();
            Logger.LogInfo("Level state cleared after loading " + scene.name +
                           " (" + mode + ").");
        }

        /// <summary>
        /// Closes the panel when the scene that hosted the terminal menu unloads; connected
        /// sessions also get a glitch flash on any unload except DontDestroyOnLoad.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            if (showPanel && scene.handle == terminalMenuSceneHandle)
            {
                SetPanelVisible(false);
            }

            if (!network.IsConnected || scene.name == "DontDestroyOnLoad")
            {
                return;
            }

            TriggerGlitchEffect(0.28f);
        }
        /// <summary>
        /// Two triggers move the player back. Standing outside the active encounter for 0.75 s
        /// sends them to the encounter spawn. Otherwise, being airborne 24 units below the last
        /// safe ground, or more than 150 units from it, with no valid floor within 250 units below,
        /// sends them to a recovery point.
        /// </summary>
        private void UpdateFallRecovery()
        {
            if (HasSlashTraversal(network.LocalPlayerId))
            {
                fallRecoveryStartedAt = -1.0f;
                return;
            }

            if (!network.IsConnected || localPlayer == null ||
                !EncounterRecoveryPolicy.CanRecover(
                    !localPlayer.dead, localPlayer.levelOver,
                    LevelExitCoordinator.IsExiting,
                    SceneLoadPatch.IsTransitionInProgress,
                    network.SceneSnapshotSyncReady) ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene))
            {
                fallRecoveryStartedAt = -1.0f;
                return;
            }

            Scene walkableScene = SceneManager.GetActiveScene();
            if (!walkableScene.IsValid() || !walkableScene.isLoaded ||
                walkableScene.name == "Main Menu" || walkableScene.name == "DontDestroyOnLoad")
            {
                return;
            }

            Vector3 position = localPlayer.transform.position;
            if (!IsFinite(position))
            {
                return;
            }

            // A scene change invalidates the stored safe position, which is tied to
            // lastSafeSceneName.
            if (!string.Equals(lastSafeSceneName, walkableScene.name, StringComparison.Ordinal))
            {
                hasLastSafePlayerPosition = false;
                lastSafeSceneName = walkableScene.name;
                fallRecoveryStartedAt = -1.0f;
            }
            // Native traversals, approaching a level exit and scripted traversals move the player
            // legitimately, so recovery is suspended and its timer is reset.
            if (NativeTraversalAuthority.LocalTraversalActive ||
                NativeTraversalAuthority.ApproachingExit(position) ||
                EncounterRecovery.IsScriptedV2Traversal())
            {
                fallRecoveryStartedAt = -1.0f;
                return;
            }

            bool outsideEncounter = EncounterRecovery.IsOutsideEncounter(position);
            if (outsideEncounter)
            {
                if (fallRecoveryStartedAt < 0.0f)
                {
                    fallRecoveryStartedAt = Time.unscaledTime;
                }

                // The 0.75 s grace period is measured from the first frame found outside the
                // encounter.
                if (Time.unscaledTime - fallRecoveryStartedAt < 0.75f)
                {
                    return;
                }

                if (EncounterRecovery.TryGetSpawn(this, out Vector3 encounterSpawn))
                {
                    RecoverLocalPlayer(encounterSpawn, localPlayer.transform.rotation,
                        "left the active encounter");
                    return;
                }
            }

            // Ground contact inside the encounter records a new safe position. Ground contact
            // outside only resets the timer, so a spot outside the encounter is never stored as
            // safe.
            if (localPlayer.gc != null && localPlayer.gc.onGround)
            {
                if (!outsideEncounter)
                {
                    lastSafePlayerPosition = position;
                    lastSafePlayerRotation = localPlayer.transform.rotation;
                    lastSafePlayerAt = Time.unscaledTime;
                    hasLastSafePlayerPosition = true;
                }
                fallRecoveryStartedAt = -1.0f;
                return;
            }

            if (!hasLastSafePlayerPosition)
            {
                return;
            }

            Vector3 displacement = position - lastSafePlayerPosition;
            // For example, with a safe y of 10, a y of -15 counts as a drop because -15 is below
            // 10 - 24 = -14.
            bool verticalDrop = position.y < lastSafePlayerPosition.y - 24.0f;
            bool farJump = displacement.sqrMagnitude > 150.0f * 150.0f;
            if (!verticalDrop && !farJump)
            {
                fallRecoveryStartedAt = -1.0f;
                return;
            }

            // The ray starts 0.2 above the player and tests every layer bit except bit 2, ignoring
            // triggers. Any acceptable floor up to 250 units below cancels recovery, since the
            // player will land.
            foreach (RaycastHit hit in Physics.RaycastAll(
                         position + Vector3.up * 0.2f, Vector3.down, 250.0f,
                         -5, QueryTriggerInteraction.Ignore))
            {
                if (IsRecoveryFloor(hit))
                {
                    fallRecoveryStartedAt = -1.0f;
                    return;
                }
            }

            if (fallRecoveryStartedAt < 0.0f)
            {
                fallRecoveryStartedAt = Time.unscaledTime;
            }

            // A pure drop needs the player to be falling faster than 3 units per second, or to
            // have no rigidbody, for at least 0.18 s. A far jump skips both checks and recovers at
            // once.
            bool keepingSeparation = localPlayer.rb == null ||
                                     localPlayer.rb.velocity.y < -3.0f;
            if (!farJump && (!keepingSeparation ||
                                    Time.unscaledTime - fallRecoveryStartedAt < 0.18f))
            {
                return;
            }

            Vector3 destination = lastSafePlayerPosition;
            Quaternion rotation = lastSafePlayerRotation;
            if (outsideEncounter && EncounterRecovery.TryGetSpawn(this, out Vector3 spawn))
            {
                destination = spawn;
            }
            // If the safe position is more than 45 s old inside the encounter, the current
            // checkpoint, 1.25 units above it, is used instead when one exists.
            if (!outsideEncounter && Time.unscaledTime - lastSafePlayerAt > 45.0f)
            {
                CheckPoint checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(
                    SceneHelper.CurrentScene);
                if (checkpoint != null)
                {
                    destination = checkpoint.transform.position + Vector3.up * 1.25f;
                    rotation = checkpoint.transform.rotation;
                }
            }

            RecoverLocalPlayer(destination, rotation,
                "fell outside the active room");
        }

        private static bool IsFinite(Vector3 position)
        {
            return !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
                   !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
                   !float.IsNaN(position.z) && !float.IsInfinity(position.z);
        }

        /// <summary>
        /// Tries three targets in order: a standing spot near the requested position, the encounter
        /// spawn, then a spot 2 units to the right of any living remote player with a snapshot
        /// fresher than 2 s. If all fail, nothing is moved.
        /// </summary>
        private void RecoverLocalPlayer(Vector3 position, Quaternion rotation, string reason)
        {
            if (localPlayer == null || !IsFinite(position))
            {
                return;
            }

            if (!TryFindStandingPosition(position, out Vector3 safePosition) &&
                !EncounterRecovery.TryGetSpawn(this, out safePosition))
            {
                bool positioned = false;
                foreach (PlayerSnapshot remote in network.Players.Values)
                {
                    if (remote.PlayerId == network.LocalPlayerId ||
                        (remote.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                        !network.HasFreshPlayerSnapshot(remote.PlayerId, 2.0f))
                    {
                        continue;
                    }

                    if (TryFindStandingPosition(remote.Position + Vector3.right * 2.0f,
                            out safePosition))
                    {
                        positioned = true;
                        break;
                    }
                }

                if (!positioned)
                {
                    return;
                }
            }

            position = safePosition;
            // The host whitelists its own reposition, and local prediction is reset so the
            // teleport is not treated as predicted motion.
            if (network.IsHost)
            {
                network.AllowPlayerReposition(network.LocalPlayerId);
            }

            network.ResetLocalPrediction();
            // Velocities are zeroed and the body is woken so the player does not keep falling, and
            // both rigidbody and transform are set so they agree.
            if (localPlayer.rb != null)
            {
                localPlayer.rb.velocity = Vector3.zero;
                localPlayer.rb.angularVelocity = Vector3.zero;
                localPlayer.rb.position = position;
                localPlayer.rb.rotation = rotation;
                localPlayer.rb.WakeUp();
            }
            localPlayer.transform.SetPositionAndRotation(position, rotation);
            // Every position record is rebased on the new spot, so the next fall check and
            // correction start from here rather than the old location.
            previousNetworkPlayerPosition = position;
            previousNetworkPlayerPositionAt = Time.unscaledTime;
            hasPreviousNetworkPlayerPosition = true;
            pendingLocalPositionCorrection = Vector3.zero;
            lastSafePlayerPosition = position;
            lastSafePlayerRotation = rotation;
            lastSafePlayerAt = Time.unscaledTime;
            hasLastSafePlayerPosition = true;
            lastSafeSceneName = SceneManager.GetActiveScene().name;
            fallRecoveryStartedAt = -1.0f;
            TriggerGlitchEffect(0.24f);
            Logger.LogWarning("Recovered local player to the last safe room position: " + reason + ".");
        }

        /// <summary>
        /// Extends the effect but never shortens it, with the duration clamped to 0.05–0.8 s. For
        /// example, with the end at 5.1, the time at 5.0 and a duration of 0.28, the end becomes
        /// max(5.1, 5.28) = 5.28. The seed advances as a linear congruential generator using uint
        /// wraparound.
        /// </summary>
        private void TriggerGlitchEffect(float duration)
        {
            glitchEffectUntil = Mathf.Max(glitchEffectUntil, Time.unscaledTime + Mathf.Clamp(duration, 0.05f, 0.8f));
            glitchEffectSeed = glitchEffectSeed * 1664525U + 1013904223U;
        }

        /// <summary>
        /// Draws with immediate-mode GUI calls. Intensity fades over the final 0.28 s: with 0.14 s
        /// left it is 0.5, and anything above 0.28 s is clamped to 1.
        /// </summary>
        private void DrawGlitchEffect()
        {
            if (Time.unscaledTime >= glitchEffectUntil || Screen.width <= 0 ||
                Screen.height <= 0)
            {
                return;
            }

            Color previous = GUI.color;
            float intensity = Mathf.Clamp01(
                (glitchEffectUntil - Time.unscaledTime) / 0.28f);
            GUI.color = new Color(0.02f, 0.04f, 0.08f, 0.16f * intensity);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height),
                Texture2D.whiteTexture);

            // Nine bands alternate cyan and red, with vertical positions driven by the sine of
            // time and the seed, each drawing a wide bar and a thin offset line.
            for (int band = 0; band < 9; band++)
            {
                float seed = Time.unscaledTime * (31.0f + band * 7.0f) +
                             (glitchEffectSeed % 997U) * 0.01f + band * 43.7f;
                float y = Mathf.Repeat(Mathf.Sin(seed) * 0.5f + 0.5f + band * 0.137f, 1.0f) *
                          Screen.height;
                float height = 1.0f + Mathf.Repeat(seed * 3.1f, 5.0f);
                GUI.color = band % 2 == 0
                    ? new Color(0.30f, 0.92f, 1.0f, 0.25f * intensity)
                    : new Color(1.0f, 0.18f, 0.28f, 0.20f * intensity);
                float offset = Mathf.Sin(seed * 1.7f) * 24.0f;
                GUI.DrawTexture(new Rect(offset, y, Screen.width * 0.42f, height),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width * 0.56f - offset, y + 2.0f,
                    Screen.width * 0.38f, 1.0f), Texture2D.whiteTexture);
            }

            // Restores the caller's GUI color so later GUI drawing is not tinted.
            GUI.color = previous;
        }

        /// <summary>
        /// Connected sessions only: records the arena for encounter recovery, then checks the local
        /// player against it.
        /// </summary>
        internal void RelocateLocalPlayerIntoArena(ActivateArena arena)
        {
            if (!network.IsConnected || arena == null)
            {
                return;
            }

            EncounterRecovery.Capture(arena, this);
            EncounterRecovery.VerifyLocalPlayer(this);
        }

        /// <summary>
        /// Refuses while the player is dead, the level is over, an exit or transition is running,
        /// sync is not ready, or no free standing spot exists. The chat message carries English and
        /// Portuguese text, and only yaw is kept so the player lands upright.
        /// </summary>
        internal void RecoverToEncounterPosition(Vector3 destination)
        {
            if (localPlayer == null || localPlayer.dead || localPlayer.levelOver ||
                LevelExitCoordinator.IsExiting || !network.SceneSnapshotSyncReady ||
                SceneLoadPatch.IsTransitionInProgress ||
                !TryFindStandingPosition(destination, out Vector3 safe))
            {
                return;
            }

            AddSystemChat("encounter-recovery", "Teleporting to a safe position inside the active room.",
                "Teleportando para um ponto seguro dentro da sala ativa.", 3.0f);
            RecoverLocalPlayer(safe,
                Quaternion.Euler(0.0f, localPlayer.transform.eulerAngles.y, 0.0f),
                "outside a locked encounter");
        }

        /// <summary>
        /// Drops the safe position so fall recovery cannot pull the player back across a traversal;
        /// the host also allows its own reposition.
        /// </summary>
        internal void NotifyNativeTraversal()
        {
            PrepareLevelExitPosition();
            hasLastSafePlayerPosition = false;
            fallRecoveryStartedAt = -1.0f;
            if (network.IsHost)
            {
                network.AllowPlayerReposition(network.LocalPlayerId);
            }
        }
        /// <summary>
        /// Clears the pending correction and position history so the exit move is not corrected or
        /// predicted against.
        /// </summary>
        internal void PrepareLevelExitPosition()
        {
            pendingLocalPositionCorrection = Vector3.zero;
            hasPreviousNetworkPlayerPosition = false;
            network.ResetLocalPrediction();
        }
        /// <summary>
        /// A floor needs a normal with y at least 0.55, about a 57° slope at most, and must not
        /// belong to a player, enemy, remote visual or door.
        /// </summary>
        private static bool IsRecoveryFloor(RaycastHit hit)
        {
            return hit.collider != null && hit.normal.y >= 0.55f &&
                   hit.collider.GetComponentInParent<NewMovement>() == null &&
                   hit.collider.GetComponentInParent<EnemyIdentifier>() == null &&
                   hit.collider.GetComponentInParent<RemotePlayerVisual>() == null &&
                   hit.collider.GetComponentInParent<Door>() == null;
        }

        /// <summary>
        /// Capsule size comes from the player collider scaled to world size, with 2.5 by 0.4 when
        /// none exists. Rays run 8 units down from 0.3 above the point, nearest hit first. A hit
        /// counts only if it is at least a quarter height below the point and a capsule at 90%
        /// radius there overlaps nothing but the player, enemies or remote visuals. For example,
        /// with height 2.5 and a point at y=10, a hit at 9.5 is skipped (above 9.375) and one at
        /// 9.0 gives a center y of 10.33.
        /// </summary>
        internal bool TryFindStandingPosition(Vector3 near, out Vector3 destination)
        {
            destination = near;
            if (localPlayer == null || !IsFinite(near))
            {
                return false;
            }

            CapsuleCollider collider = localPlayer.GetComponent<CapsuleCollider>();
            float height = collider != null
                ? Mathf.Max(1.0f, collider.height * Mathf.Abs(collider.transform.lossyScale.y))
                : 2.5f;
            float radius = collider != null
                ? Mathf.Clamp(collider.radius *
                              Mathf.Abs(collider.transform.lossyScale.x), 0.15f, 0.8f)
                : 0.4f;
            // Height is at least the diameter, which keeps the capsule span below from going
            // negative.
            height = Mathf.Max(height, radius * 2.0f);
            RaycastHit[] hits = Physics.RaycastAll(
                near + Vector3.up * 0.3f, Vector3.down, 8.0f,
                -5, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                if (!IsRecoveryFloor(hit) || hit.point.y > near.y - height * 0.25f)
                {
                    continue;
                }

                Vector3 capsuleCenter = hit.point + Vector3.up * (height * 0.5f + 0.08f);
                float span = Mathf.Max(0.0f, height * 0.5f - radius);
                bool occupied = false;
                foreach (Collider candidate in Physics.OverlapCapsule(
                             capsuleCenter - Vector3.up * span, capsuleCenter + Vector3.up * span,
                             radius * 0.9f, -5,
                             QueryTriggerInteraction.Ignore))
                {
                    if (candidate == null || candidate.GetComponentInParent<NewMovement>() == localPlayer ||
                        candidate.GetComponentInParent<EnemyIdentifier>() != null ||
                        candidate.GetComponentInParent<RemotePlayerVisual>() != null)
                    {
                        continue;
                    }

                    occupied = true;
                    break;
                }

                if (!occupied)
                {
                    Vector3 localOffset = collider != null
                        ? collider.transform.TransformVector(collider.center)
                        : Vector3.zero;
                    // Subtracting the world-space collider center turns the capsule center into a
                    // transform position.
                    destination = capsuleCenter - localOffset;
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Host-only: keeps one target proxy per remote player, creating one when it is missing or
        /// destroyed and feeding it the snapshot with a freshness window of 0.75 s. Proxies for
        /// players no longer listed are then destroyed.
        /// </summary>
        private void SyncRemoteEnemyTargets()
        {
            if (!network.IsHost)
            {
                return;
            }

            foreach (PlayerSnapshot snapshot in network.Players.Values)
            {
                if (snapshot == null || snapshot.PlayerId == network.LocalPlayerId)
                {
                    continue;
                }

                if (!remoteEnemyTargets.TryGetValue(snapshot.PlayerId, out RemotePlayerTargetProxy target) ||
                    target == null)
                {
                    GameObject proxyObject = new GameObject(
                        "Bloodlink Enemy Target " + snapshot.PlayerId);
                    target = proxyObject.AddComponent<RemotePlayerTargetProxy>();
                    remoteEnemyTargets[snapshot.PlayerId] = target;
                }

                target.SetState(snapshot, network.HasFreshPlayerSnapshot(snapshot.PlayerId, 0.75f));
            }

            // Departed ids go into a separate list first because removing from the dictionary
            // while iterating it would throw.
            removedRemotePlayerIds.Clear();
            foreach (KeyValuePair<uint, RemotePlayerTargetProxy> pair in remoteEnemyTargets)
            {
                if (!network.Players.ContainsKey(pair.Key))
                {
                    removedRemotePlayerIds.Add(pair.Key);
                }
            }

            foreach (uint playerId in removedRemotePlayerIds)
            {
                RemotePlayerTargetProxy target = remoteEnemyTargets[playerId];
                if (target != null)
                {
                    // Deactivating first hides the proxy this frame, since Destroy only takes
                    // effect at the end of the frame.
                    target.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(target.gameObject);
                }
                remoteEnemyTargets.Remove(playerId);
            }
        }
    }
}
