/*
 * Coordinates co-op player vitals, respawns, friendly fire, enemy-damage relay, checkpoint sync
 * and plugin teardown. The host owns vitals: OnLocalPlayerVitalsChanged publishes the host body's
 * health through the network layer. Clients receive PlayerLifecycleUpdate values, park them in
 * pendingLocalVitals when they cannot apply yet, and otherwise replay them through the game's own
 * hurt, heal and respawn calls with applyingAuthoritativeVitals set, which lets PrepareCoopRespawn
 * and OnLocalPlayerVitalsChanged recognise that path. Incoming animation and weapon-fire messages
 * are validated, played on remote views, checked for friendly fire on the host, and relayed.
 * Client enemy hits become DamageRequest messages, buffered in pendingDamage when the send fails
 * and retried by FlushPendingDamage.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Respawn gate: true lets the native respawn continue, false blocks it. Outside a
        /// connected session, or for any body other than localPlayer, it always allows it. The
        /// checks run in a fixed order, so partyNativeReset wins over every later rule.
        /// </summary>
        internal bool PrepareCoopRespawn(NewMovement movement)
        {
            if (!network.IsConnected || movement != localPlayer) return true;
            // During a party-wide native reset the spectator state is cleared and the respawn is
            // let through, even for a client.
            if (partyNativeReset) { spectator.PrepareForRespawn(); return true; }
            // Normal co-op uses ULTRAKILL's native downed state rather than the
            // respawn button. Keep the scene and inventory alive until this
            // body recovers or becomes a spectator.
            if (IsNormalCoop && movement.dead && !applyingAuthoritativeVitals &&
                !checkpointReviveAuthorized && !pendingSceneVitalsReset) {
                return false;
            }
            // A dead client body does not respawn itself. It asks the host with a Respawn request
            // and blocks. The host's answer later arrives in ApplyAuthoritativePlayerVitals, which
            // calls Respawn with applyingAuthoritativeVitals set, so that second pass skips this
            // branch and reaches the return true below.
            if (!network.IsHost && !applyingAuthoritativeVitals && movement.dead) {
                SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1);
                return false;
            }
            // Reached by the host, or by a client applying an authoritative update, so the
            // spectator view is dropped before the body comes back.
            spectator.PrepareForRespawn();
            return true;
        }

        /// <summary>
        /// Runs after a native respawn to place and restore the local body. It does nothing while
        /// disconnected, for another body, for a body still dead, or during a party reset. Spawn
        /// position precedence, from lowest to highest, is: current position, last safe position,
        /// the current checkpoint, then an encounter spawn outside normal co-op.
        /// </summary>
        internal void FinishCoopRespawn(NewMovement movement)
        {
            if (!network.IsConnected || movement != localPlayer || movement.dead || partyNativeReset) {
                return;
            }

            var checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
            Vector3 fallback = hasLastSafePlayerPosition
                ? lastSafePlayerPosition
                : movement.transform.position;
            float fallbackYaw = hasLastSafePlayerPosition
                ? lastSafePlayerRotation.eulerAngles.y
                : movement.transform.eulerAngles.y;
            if (checkpoint != null) {
                // The spawn point is lifted 1.25 units along the checkpoint's own up axis, not
                // world up, so tilted checkpoints still place the body above their surface.
                fallback = checkpoint.transform.position + checkpoint.transform.up * 1.25f;
                fallbackYaw = checkpoint.transform.eulerAngles.y + checkpoint.additionalSpawnRotation;
                if (checkpoint.toActivate != null) checkpoint.toActivate.SetActive(true);
            }
            // Only the position is replaced here. The yaw chosen from the checkpoint or the safe
            // pose is kept.
            if (!IsNormalCoop && EncounterRecovery.TryGetSpawn(this, out var encounterSpawn)) {
                fallback = encounterSpawn;
            }

            movement.enabled = true;
            movement.activated = true;
            // The body is detached from any GoreZone parent while keeping its world pose (the true
            // argument), so later parent cleanup cannot move or destroy it.
            if (movement.transform.parent != null && movement.GetComponentInParent<GoreZone>() != null) {
                movement.transform.SetParent(null, true);
            }
            // Clears leftover physics from the death state: non-kinematic, rotation frozen, no
            // spin, no velocity, and custom gravity off until it is restored below.
            movement.rb.isKinematic = false;
            movement.rb.constraints = RigidbodyConstraints.FreezeRotation;
            movement.rb.angularVelocity = Vector3.zero;
            movement.rb.velocity = Vector3.zero;
            movement.rb.SetCustomGravityMode(false);
            // Uses the checkpoint's gravity only if its squared length exceeds 0.001 (length about
            // 0.03); otherwise it uses Physics.gravity. Custom rigidbody gravity is re-enabled
            // only when a checkpoint exists.
            Vector3 restoredGravity = checkpoint != null && checkpoint.gravity.sqrMagnitude > 0.001f
                ? checkpoint.gravity : Physics.gravity;
            if (checkpoint != null && restoredGravity.sqrMagnitude > 0.001f) {
                movement.rb.SetCustomGravity(restoredGravity);
                movement.rb.SetCustomGravityMode(true);
            }
            movement.cc.enabled = true;
            movement.cc.activated = true;
            // Aligns the camera with gravity. Normal gravity (0,-9.81,0) normalises to
            // Vector3.down and gives identity, while upward gravity gives a 180-degree flip. A
            // near-zero vector falls back to identity and Vector3.down.
            movement.cc.gravityRotation = restoredGravity.sqrMagnitude > 0.001f
                ? Quaternion.FromToRotation(Vector3.down, restoredGravity.normalized)
                : Quaternion.identity;
            movement.cc.gravityVec = restoredGravity.sqrMagnitude > 0.001f
                ? restoredGravity.normalized : Vector3.down;
            movement.cc.rotationOffset = Quaternion.identity;
            // Zeroes both the raw and the smoothed tilt values, so the camera does not ease back
            // from a stale tilt after respawning.
            movement.cc.transitionRotationZ = movement.cc.transitionRotationZSmooth = 0f;
            movement.cc.tiltRotationZ = movement.cc.tiltRotationZSmooth = 0f;
            movement.cc.ResetCamera(fallbackYaw, 0f);
            movement.cc.ApplyRotations(false);
            movement.cc.StopShake();
            movement.cc.ResetToDefaultPos();
            if (movement.cc.cam != null) movement.cc.cam.useOcclusionCulling = true;
            // The recovery rotation combines the gravity orientation with the chosen yaw, in that
            // order, so the yaw is applied in the gravity-aligned frame.
            RecoverLocalPlayer(fallback, movement.cc.gravityRotation *
                                         Quaternion.Euler(0f, fallbackYaw, 0f),
                               "co-op respawn");

            // Clear only round-local wipe state.
            teamWipeTimer = 0f;
            restartRequested = false;
            // On the host, the restored vitals are published at once through the same path as
            // native heal and hurt events.
            if (network.IsHost) OnLocalPlayerVitalsChanged(movement);
            RestoreCoopGameplayCursor();
        }

        /// <summary>
        /// The local health cap is 200 on difficulty 0, or on difficulty 1 after more than two
        /// restarts at the same checkpoint; otherwise it is 100. For example, difficulty 1 with 3
        /// restarts gives 200, and with 2 restarts gives 100. Without a local player it returns
        /// 100.
        /// </summary>
        private ushort GetLocalPlayerHealthCap()
        {
            if (localPlayer == null) return 100;
            int difficulty = localPlayer.difficulty;
            int sameCheckpointRestarts = localPlayer.sameCheckpointRestarts;
            return (ushort)(difficulty == 0 || (difficulty == 1 && sameCheckpointRestarts > 2) ? 200 : 100);
        }

        public void OnLocalPlayerVitalsChanged(NewMovement movement)
        {
            // In normal co-op, a downed local body has its death-sequence object disabled, so the
            // native sequence does not run while the body waits for a revive or a checkpoint.
            if (movement == localPlayer && network.IsConnected && IsNormalCoop &&
                movement.dead && movement.deathSequence != null) {
                movement.deathSequence.gameObject.SetActive(false);
            }
            // Only the host publishes, and only for its own body. Updates made while applying
            // authoritative vitals are skipped so they do not echo back.
            if (movement != localPlayer || !network.IsHost || applyingAuthoritativeVitals) return;
            // Host-side picks/hurts happen in ULTRAKILL's native player
            // methods; snapshot broadcasting is otherwise only best-effort UDP.
            var health = (ushort)Mathf.Clamp(movement.hp, 0, 200);
            // hp is clamped to 0..200 to fit the ushort. Zero health counts as dead even when the
            // dead flag is not set; for example, hp -30 is sent as health 0, dead.
            network.SetAuthoritativePlayerVitals(network.LocalPlayerId, health,
                movement.dead || health == 0);
        }

        /// <summary>
        /// Client-only handler for updates about this client's own player. When no body exists yet,
        /// only the latest update is kept, and each one replaces the previous.
        /// </summary>
        private void OnPlayerLifecycleChanged(PlayerLifecycleUpdate update)
        {
            if (network.IsHost || update == null || update.PlayerId != network.LocalPlayerId) return;
            if (localPlayer == null) {
                pendingLocalVitals = update;
                return;
            }
            ApplyAuthoritativePlayerVitals(update);
        }

        private void ApplyAuthoritativePlayerVitals(PlayerLifecycleUpdate update)
        {
            if (update == null || localPlayer == null) return;
            // While a restart is running or the checkpoint policy says to wait, the update is
            // stored instead of applied, replacing any earlier stored one.
            if (partyRestartInProgress || partyReloadFromStart ||
                CoopDeathPolicy.MustWaitForCheckpoint(SelectedGameMode,
                    localPlayer.dead, update.IsDead,
                    CheckpointCoordinator.HasPendingCommit)) {
                // A native downed player remains safely parked. Neither
                // a host respawn broadcast nor a transient snapshot may
                // discard the checkpoint/full-restart RPC that follows.
                pendingLocalVitals = update;
                return;
            }
            // When hp and the dead flag already match, the update is skipped so native hurt or
            // heal effects are not fired again.
            if (localPlayer.hp == update.Health && localPlayer.dead == update.IsDead) return;
            // The flag marks re-entrant calls from native GetHurt, GetHealth or Respawn as
            // authoritative. The finally block clears it even if one of those throws.
            applyingAuthoritativeVitals = true;
            try {
                // The transition is chosen from the clamped current hp. Death uses at least 1
                // damage, so a body at hp 0 still dies. Going from 80 to 55 calls GetHurt(25), and
                // going from 40 to 100 calls GetHealth(60). Afterwards hp is forced to the exact
                // value.
                int before = Mathf.Clamp(localPlayer.hp, 0, 200);
                if (update.IsDead && !localPlayer.dead) {
                    localPlayer.GetHurt(Math.Max(1, before),
                        false, 0f, false, true, 0f, true);
                } else if (!update.IsDead && localPlayer.dead) {
                    localPlayer.Respawn();
                    if (localPlayer.rb != null) localPlayer.rb.velocity = Vector3.zero;
                } else if (update.Health < before) {
                    localPlayer.GetHurt(before - update.Health, true, 0f, false, false, 0f, true);
                } else if (update.Health > before) {
                    localPlayer.GetHealth(update.Health - before, true, false, false);
                }
                // Keep the local model's stored value authoritative.
                localPlayer.hp = update.Health;
            } finally {
                applyingAuthoritativeVitals = false;
            }
        }

        /// <summary>
        /// Host path for a player animation. The sender must have a snapshot no older than 0.5 s,
        /// must not be flagged dead, and must pass its rate limit. A punch is also tested as slot-0
        /// friendly fire along the sender's view rotation. The action is then played locally and
        /// relayed with the sender's id, reliably only for actions the codec marks as needing it.
        /// </summary>
        private void HandlePlayerAnimation(uint senderId, byte[] payload)
        {
            if (!network.HasFreshPlayerSnapshot(senderId, 0.5f)) return;
            if (!network.Players.TryGetValue(senderId, out var sender) || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            if (!animationRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            var action = PlayerAnimationCodec.Decode(payload);
            if (action.Action == PlayerAnimationAction.Punch)
                ApplyFriendlyFire(senderId, new WeaponFireEvent { WeaponSlot = 0,
                                                                  AimRotation = sender.ViewRotation });
            PlayRemotePlayerAnimation(senderId, action);
            byte[] relay = PlayerAnimationCodec.EncodeRelay(senderId, action);
            if (PlayerAnimationCodec.RequiresReliableDelivery(action.Action))
                network.BroadcastReliable(MessageType.PlayerAnimation, relay);
            else network.BroadcastUnreliable(MessageType.PlayerAnimation, relay);
        }

        /// <summary>
        /// With a live view, the animation is recorded for replay and played. Without one, it is
        /// buffered per player until a view exists; buffered events are not recorded here.
        /// </summary>
        private void PlayRemotePlayerAnimation(uint playerId,
                                               PlayerAnimationEvent animation)
        {
            if (remoteViews.TryGetValue(playerId, out var view) && view != null) {
                RecordReplayAnimation(playerId, animation);
                view.PlayPlayerAnimation(animation);
            } else {
                if (!pendingRemoteAnimations.TryGetValue(playerId, out var queue)) {
                    queue = new Queue<PlayerAnimationEvent>(4);
                    pendingRemoteAnimations[playerId] = queue;
                }
                while (queue.Count >= 8) queue.Dequeue();
                queue.Enqueue(animation);
            }
        }

        /// <summary>
        /// Checks run in this order: snapshot freshness (0.5 s), sender alive, weapon unlocked in
        /// the sender's inventory mask, aim within a tolerance of 120 against the reported view
        /// rotation, then the rate limit. Because the limiter comes last, rejected packets do not
        /// use up the sender's budget.
        /// </summary>
        private void HandleWeaponFire(uint senderId, byte[] payload)
        {
            if (!network.HasFreshPlayerSnapshot(senderId, 0.5f)) return;
            if (!network.Players.TryGetValue(senderId, out var sender) || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            var fire = WeaponFireCodec.Decode(payload);
            if (!WeaponInventoryPolicy.IsUnlocked(sender.WeaponInventoryMask, fire.WeaponSlot,
                                                  fire.WeaponVariation)) return;
            if (!WeaponFireCodec.IsPlausibleAimRotation(fire.AimRotation, sender.ViewRotation, 120f))
                return;
            if (!fireRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            PlayRemoteWeaponFire(senderId, fire);
            ApplyFriendlyFire(senderId, fire);
            network.BroadcastUnreliable(MessageType.WeaponFire,
                                        WeaponFireCodec.EncodeRelay(senderId, fire));
        }

        /// <summary>
        /// Unlike animations, fire events are recorded for replay even when no remote view exists
        /// yet.
        /// </summary>
        private void PlayRemoteWeaponFire(uint playerId, WeaponFireEvent fire)
        {
            RecordReplayFire(playerId, fire);
            if (remoteViews.TryGetValue(playerId, out var view) && view != null)
                view.PlayWeaponFire(fire.WeaponSlot, fire.WeaponVariation, fire.FireKind,
                                    fire.AimRotation, fire.WeaponAlternate);
        }

        /// <summary>
        /// Host-only hitscan test against other players. The ray starts at the host's camera for
        /// the host's own shots, otherwise 0.65 units above the shooter's snapshot position. Dead,
        /// zero-health and stale targets are skipped; stale means older than 1 s, and the host's
        /// own player is exempt from that check.
        /// </summary>
        private void ApplyFriendlyFire(uint shooterId, WeaponFireEvent fire)
        {
            if (!network.IsHost || !network.SceneSnapshotSyncReady) return;
            if (!network.Players.TryGetValue(shooterId, out var shooter)) return;
            if ((shooter.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            Vector3 origin = shooterId == network.LocalPlayerId && localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
                ? localPlayer.cc.cam.transform.position : shooter.Position + Vector3.up * 0.65f;
            Vector3 aim = fire.AimRotation * Vector3.forward;
            PlayerSnapshot target = null;
            float range = FriendlyFirePolicy.Range(fire.WeaponSlot);
            foreach (var candidate in network.Players.Values) {
                if (candidate.PlayerId == shooterId || candidate.Health == 0) continue;
                if ((candidate.MovementFlags & PlayerMovementFlags.Dead) != 0) continue;
                if (candidate.PlayerId != network.LocalPlayerId &&
                    !network.HasFreshPlayerSnapshot(candidate.PlayerId, 1f)) continue;
                // Each hit shrinks range to its distance, so a later candidate must be closer to
                // replace the target, and the loop ends holding the nearest one. Slot 2 uses a 1.1
                // radius; every other slot uses 0.55.
                if (!FriendlyFirePolicy.Intersects(origin, aim, candidate.Position, range,
                                                   fire.WeaponSlot == 2 ? 1.1f : 0.55f,
                                                   out float hitDistance)) continue;
                target = candidate;
                range = hitDistance;
            }
            if (target == null) return;
            // The mask ~4 leaves out only layer 2, Unity's built-in Ignore Raycast layer. Any
            // non-player collider before the target blocks the shot, so the order of RaycastAll
            // results does not matter.
            foreach (var hit in Physics.RaycastAll(origin, aim, range, ~4,
                QueryTriggerInteraction.Ignore)) {
                if (hit.collider.GetComponentInParent<NewMovement>() != null ||
                    hit.collider.GetComponentInParent<RemotePlayerVisual>() != null) continue;
                return;
            }
            // Blood is published for every unblocked hit. Damage is applied only when friendly
            // fire is enabled.
            PublishPlayerBlood(target.PlayerId, origin + aim * range, aim);
            if (!FriendlyFireEnabled) return;
            int damage = FriendlyFirePolicy.Damage(fire.WeaponSlot, fire.FireKind);
            // The host's own body takes native damage. A remote target gets new authoritative
            // vitals clamped at 0; for example, 30 health hit for 50 becomes 0, marked dead.
            if (target.PlayerId == network.LocalPlayerId && localPlayer != null) {
                localPlayer.GetHurt(damage, false, 0f, false, false, 0f, true);
            } else {
                var targetHealth = (ushort)Mathf.Max(0, target.Health - damage);
                network.SetAuthoritativePlayerVitals(target.PlayerId, targetHealth,
                    targetHealth == 0);
            }
        }

        /// <summary>
        /// Captures a native enemy hit on the host, but only when connected as host with at least
        /// one other player. Any exception is logged and gives null, the same result as the early
        /// exit.
        /// </summary>
        internal EnemyDamageCapture CaptureHostEnemyDamage(EnemyIdentifier enemy,
            GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool explode,
            float critical, GameObject source, bool ignoreScale, bool fromExplosion)
        {
            if (!network.IsConnected || !network.IsHost || network.Players.Count <= 1) return null;
            network.Players.TryGetValue(network.LocalPlayerId, out var localSnapshot);
            try { return DamageRequestAuthority.Capture(enemy, enemySync, localSnapshot, target,
                force, hitPoint, multiplier, explode, critical, source, ignoreScale, fromExplosion); }
            catch (Exception exception) { Logger.LogWarning("Native host hit capture failed: " + exception.Message); }
            return null;
        }

        /// <summary>
        /// Only the host tracks enemy projectiles for replication.
        /// </summary>
        internal void TrackEnemyProjectile(Projectile projectile, bool active)
        {
            if (!network.IsConnected || !network.IsHost) return;
            enemyProjectileSync.Track(projectile, active);
        }

        /// <summary>
        /// Sends a death packet for host enemy deaths, with zero damage and the death flag set.
        /// Deaths during a native damage capture are skipped because that path already sends them.
        /// A failure is only logged.
        /// </summary>
        internal void NotifyHostEnemyDeath(EnemyIdentifier enemy)
        {
            if (!network.IsHost || !network.IsConnected || network.Players.Count <= 1 || enemy == null) return;
            // The native damage capture already publishes its own deaths.
            // Avoid a second ID-only death packet from the same damage path.
            if (DamageRequestAuthority.IsCapturingNativeDamage) return;
            try {
                uint id = enemySync.EnsureNetworkId(enemy);
                enemySync.BroadcastNativeDamage(network, id, EnemyIdentityKey.For(enemy.transform),
                    (int)enemy.enemyType, enemy.transform.position, enemy.transform.rotation,
                    0f, true, 0f, null);
            } catch (Exception exception) {
                Logger.LogWarning("Enemy death replication will retry on the host scan: " + exception.Message);
            }
        }

        internal void PublishHostEnemyDamage(EnemyDamageCapture capture)
        {
            // A failed short-RPC publish must not make the local hit throw.
            try { DamageRequestAuthority.Publish(capture, network, enemySync); }
            catch (Exception exception) {
                Logger.LogWarning("Native hit replication failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Unlike TryGetNetworkId, EnsureNetworkId is used here to obtain an id for the enemy.
        /// </summary>
        internal uint GetEnemyNetworkId(EnemyIdentifier enemy) => enemySync.EnsureNetworkId(enemy);
        internal EnemyIdentifier FindNetworkEnemy(uint id) => enemySync.Find(id);

        /// <summary>
        /// Client-side enemy hit relay. It returns false for a missing, dead, inactive or
        /// other-scene enemy, or when disconnected. Otherwise it encodes a DamageRequest and
        /// returns true, even if the request is later dropped.
        /// </summary>
        public bool TryRelayEnemyDamage(EnemyIdentifier enemy, GameObject target, Vector3 force,
            Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier,
            GameObject sourceWeapon, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion)
        {
            if (enemy == null || enemy.dead || !enemy.gameObject.activeInHierarchy ||
                !network.IsConnected || enemy.gameObject.scene != SceneManager.GetActiveScene()) return false;
            enemySync.TryGetNetworkId(enemy, out uint enemyId);
            // The sequence wraps without an overflow check and skips 0, so 0 is never sent as a
            // sequence value.
            nextDamageRequestSequence = unchecked(nextDamageRequestSequence + 1);
            if (nextDamageRequestSequence == 0) nextDamageRequestSequence = 1;
            if (!network.Players.TryGetValue(network.LocalPlayerId, out var local) || local == null)
                local = new PlayerSnapshot { PlayerId = network.LocalPlayerId,
                    Position = localPlayer != null ? localPlayer.transform.position : Vector3.zero,
                    ViewRotation = localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
                        ? localPlayer.cc.cam.transform.rotation : Quaternion.identity,
                    WeaponName = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.name : "Unarmed" };
            Vector3 captured = localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
                ? localPlayer.cc.cam.transform.position : local.Position;
            byte[] body = DamageRequestCodec.Encode(nextDamageRequestSequence, enemyId, enemy, target,
                local, captured, force, hitPoint, multiplier, tryForExplode, critMultiplier,
                sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
            // A failed send is queued for FlushPendingDamage, up to 512 bodies. Past that limit
            // the body is discarded.
            if (!network.SendToHost(MessageType.DamageRequest, body) && pendingDamage.Count < 512) pendingDamage.Enqueue(body);
            // Opens a 0.09 s window of client hit feedback, measured in unscaled time.
            clientHitFeedbackUntil = Time.unscaledTime + 0.09f;
            return true;
        }

        /// <summary>
        /// Retries queued damage requests. Disconnecting discards them all. Only the count present
        /// at the start is processed, and the first failure puts that body at the back and stops.
        /// For example, with A,B,C queued, if A sends and B fails, the queue becomes C,B.
        /// </summary>
        private void FlushPendingDamage()
        {
            if (!network.IsConnected) { pendingDamage.Clear(); return; }
            int count = pendingDamage.Count;
            for (int index = 0; index < count; index++) {
                var body = pendingDamage.Dequeue();
                if (!network.SendToHost(MessageType.DamageRequest, body)) { pendingDamage.Enqueue(body); return; }
            }
        }

        /// <summary>
        /// Plugin teardown: UI, replay, voice, Harmony patches, sync helpers, network events, Steam
        /// and per-session rate limiters are released, and the textures created for the panel are
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ClearNativeInfoHud();
            EndCinemaCamera();
            StopReplayRecording();
            ReleaseReplayPlayback();
            ResetSlashCheats();
            ResetVoice();
            microphoneMonitor.Dispose();
            voiceCapture.Dispose();
            voiceDecoded.Dispose();
            NativeMechanisms.Reset();
            if (showPanel) SetPanelVisible(false);
            RestoreTerminalMovementRule();
            DestroyNativeTerminal();
            var stateManager = GameStateManager.Instance;
            // Pops the panel and overlay states only if they are still active, so an
            // already-closed panel does not pop an unrelated state.
            if (stateManager != null && stateManager.IsStateActive(MultiplayerPanelStateKey)) {
                stateManager.PopState(MultiplayerPanelStateKey);
            }
            if (stateManager != null && stateManager.IsStateActive(LevelOverlayStateKey)) {
                stateManager.PopState(LevelOverlayStateKey);
            }
            // Removes every patch registered under this plugin's Harmony id.
            new HarmonyLib.Harmony(PluginGuid).UnpatchSelf();
            SessionDifficultyOverride.Clear();
            enemyProjectileSync.Reset();
            doorStateSync.Reset();
            weaponPickupSync.Reset();
            appearancePreview?.Dispose();
            appearancePreview = null;
            // Instance is cleared only when it still points at this object.
            if (Instance == this) Instance = null;
            // Handlers are detached before network.Dispose, so nothing raised during disposal
            // reaches this plugin.
            network.StatusChanged -= OnNetworkStatus;
            network.PlayerJoined -= OnPlayerJoined;
            network.PlayerLeft -= OnPlayerLeft;
            network.PlayerLifecycleChanged -= OnPlayerLifecycleChanged;
            network.MessageReceived -= OnNetworkMessage;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            network.Dispose();
            DisposeSteam();
            RestoreBackgroundExecution();
            fireRateLimiter.Clear();
            coinProjectileRateLimiter.Clear();
            nailProjectileRateLimiter.Clear();
            rocketProjectileRateLimiter.Clear();
            damageRequestSequences.Clear();
            playerVitalsRequestSequences.Clear();
            traversalClaimSequences.Clear();
            traversalClaimRateLimiter.Clear();
            PlayerVitalsRequestAuthority.Reset();
            damageRequestRateLimiter.Clear();
            resyncRequestRateLimiter.Clear();
            playerVitalsRateLimiter.Clear();
            ResetSecretBonusSession();
            ClearRemotePlayers();
            if (panelTexture != null) Destroy(panelTexture);
            if (accentTexture != null) Destroy(accentTexture);
            if (accentHoverTexture != null) Destroy(accentHoverTexture);
            if (scrimTexture != null) Destroy(scrimTexture);
        }

        /// <summary>
        /// Opens the multiplayer panel.
        /// </summary>
        public void OpenMultiplayerPanel()
        {
            SetPanelVisible(true);
        }

        /// <summary>
        /// Logs a local level change ignored while the session is a client.
        /// </summary>
        public void LogRejectedClientTransition(string sceneName)
        {
            Logger.LogWarning("Ignored local level transition while connected as a client; " +
                              "the host controls campaign progression (" + sceneName + ").");
        }

        public void LogLevelTransition(string message)
        {
            Logger.LogInfo(message);
        }

        internal void LogIsolatedPreferences(string path)
        {
            // Warns that another game process holds the shared preferences file, and names the
            // isolated profile path in use instead.
            Logger.LogWarning("Another ULTRAKILL process holds the shared Preferences/Prefs.json file. " +
                              "This instance is using an isolated preferences profile at '" + path + "'.");
        }

        /// <summary>
        /// Only stores the status text; it does not log it.
        /// </summary>
        internal void SetLevelTransitionStatus(string message)
        {
            status = message;
        }

        public void LogMainMenuInjected()
        {
            Logger.LogInfo("Native BLOODLINK button installed in the MUSEUM row using the PLAY sprite and font.");
        }

        public void LogMainMenuButtonSearch(int loadedButtons, bool foundStart, bool foundMuseum,
                                            string menuName)
        {
            Logger.LogInfo("Main menu button search: menu='" + menuName +
                           "', loaded UI buttons=" + loadedButtons + ", START=" + foundStart +
                           ", MUSEUM=" + foundMuseum + ".");
        }

        /// <summary>
        /// A null checkpoint is ignored; otherwise the request goes to CheckpointCoordinator.
        /// </summary>
        public void RequestCheckpoint(CheckPoint checkpoint)
        {
            if (checkpoint == null) return;
            CheckpointCoordinator.Request(checkpoint);
        }

        /// <summary>
        /// Commits need a stable path. Without one, nothing is recorded or sent. The commit is
        /// recorded locally, broadcast reliably with the checkpoint position, and then the
        /// normal-co-op party revive runs.
        /// </summary>
        public void BroadcastCheckpointCommit(CheckPoint checkpoint)
        {
            string path = CheckpointCoordinator.GetStablePath(checkpoint);
            if (string.IsNullOrEmpty(path)) return;
            CheckpointCoordinator.RecordCommit(path, SceneHelper.CurrentScene);
            network.BroadcastReliable(MessageType.CheckpointEvent,
                                      CheckpointEventCodec.Encode(CheckpointEventKind.Commit,
                                                                  path,
                                                                  checkpoint.transform.position));
            ReviveNormalCheckpointParty();
        }

        /// <summary>
        /// Host handler for client checkpoint requests. The sender must be known, have a snapshot
        /// no older than 2 s, and be alive. The scene sync must be ready, with no scene change
        /// pending.
        /// </summary>
        private void HandleCheckpointRequest(uint senderId, byte[] payload)
        {
            if (!network.Players.ContainsKey(senderId) ||
                !network.HasFreshPlayerSnapshot(senderId, 2f) ||
                !network.SceneSnapshotSyncReady || !string.IsNullOrEmpty(SceneHelper.PendingScene)) return;
            var request = CheckpointEventCodec.Decode(payload);
            if (request.Kind != CheckpointEventKind.Request) return;
            if (!network.Players.TryGetValue(senderId, out var sender) ||
                (sender.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            var checkpoint = CheckpointCoordinator.Resolve(request.Path,
                request.HasPosition ? request.Position : (Vector3?)null);
            // The checkpoint must be in the loaded active scene and within 15 units of the sender,
            // since 225 is 15 squared. At 14 units (196) the request is accepted; at 16 units
            // (256) it is rejected.
            if (checkpoint == null || !checkpoint.gameObject.scene.isLoaded ||
                checkpoint.gameObject.scene != SceneManager.GetActiveScene() ||
                (sender.Position - checkpoint.transform.position).sqrMagnitude > 225f) return;
            if (checkpoint.activated) {
                // A lost commit must be recoverable; confirming an existing
                // activation is idempotent.
                network.SendToPlayer(senderId, MessageType.CheckpointEvent,
                    CheckpointEventCodec.Encode(CheckpointEventKind.Commit,
                        CheckpointCoordinator.GetStablePath(checkpoint),
                        checkpoint.transform.position));
                return;
            }
            // A checkpoint not yet activated is activated natively, instead of sending a commit
            // directly from here.
            checkpoint.ActivateCheckPoint();
        }

        /// <summary>
        /// Per-player cheat checks. Traversal covers both the noclip set and the fly set.
        /// </summary>
        internal bool HasSlashGod(uint id) => cheatGod.Contains(id);
        internal bool HasSlashTraversal(uint id) => cheatNoclip.Contains(id) || cheatFly.Contains(id);

        /// <summary>
        /// Cheat replies go into chat as system messages keyed with a "slash-" prefix, with the
        /// same text used for both message arguments.
        /// </summary>
        private void CheatReply(string text)
        {
            AddSystemChat("slash-" + text, text, text, 0f);
        }
    }
}
