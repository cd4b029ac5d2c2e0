/*
 * Handles several multiplayer gameplay paths for the plugin: it validates and relays remote weapon
 * fire and applies friendly-fire hits, captures and replicates the host's own enemy damage, and
 * sends client damage requests to the host with a retry queue. It also checks checkpoint requests
 * and tears the session down when the plugin is destroyed. These methods share the network
 * service, the sync helpers, the per-sender rate limiters and sequence trackers, and the
 * remoteViews map of player visuals. TryRelayEnemyDamage puts failed sends in pendingDamage and
 * FlushPendingDamage retries them later. Nested Harmony patches block pausing and keep player
 * input locked while the multiplayer panel or the loading overlay is up.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Players;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by every handler here: it supplies player snapshots, host/connection state and
        /// the send and broadcast calls.
        /// </summary>
        readonly NetworkService network = new NetworkService();
        readonly EnemySyncRegistry enemySync = new EnemySyncRegistry();
        readonly EnemyProjectileSync enemyProjectileSync = new EnemyProjectileSync();
        readonly EnemyExplosionSync enemyExplosionSync = new EnemyExplosionSync();
        readonly DoorStateSync doorStateSync = new DoorStateSync();
        readonly WorldObjectSync worldObjectSync = new WorldObjectSync();
        readonly SceneObjectStateSync sceneObjectStateSync = new SceneObjectStateSync();
        internal ItemSync ItemSync { get; } = new ItemSync();
        readonly WorldAudioSync worldAudioSync = new WorldAudioSync();
        readonly WeaponPickupSync weaponPickupSync = new WeaponPickupSync();
        readonly SpectatorController spectator = new SpectatorController();
        /// <summary>
        /// Encoded damage requests whose first send to the host failed. TryRelayEnemyDamage adds to
        /// it only while it holds fewer than 512 entries, FlushPendingDamage retries them, and it
        /// is emptied once the connection is gone.
        /// </summary>
        readonly Queue<byte[]> pendingDamage = new Queue<byte[]>();
        readonly List<ActiveTeamMarker> activeTeamMarkers = new List<ActiveTeamMarker>();
        readonly ReliableEventSequenceTracker teamMarkerSequences = new ReliableEventSequenceTracker();
        readonly DamageRequestRateLimiter teamMarkerRateLimiter = new DamageRequestRateLimiter(2f, 1f);
        /// <summary>
        /// Remote player visuals keyed by player id. Entries can be null, so each lookup here
        /// checks the value as well as the key.
        /// </summary>
        readonly Dictionary<uint, RemotePlayerVisual> remoteViews = new Dictionary<uint, RemotePlayerVisual>();
        readonly Dictionary<MessageType, float> nextRejectedMessageLogAt = new Dictionary<MessageType, float>();
        readonly Dictionary<MessageType, int> suppressedRejectedMessageCounts = new Dictionary<MessageType, int>();
        /// <summary>
        /// Animations that arrived before the player's visual existed, buffered per player id.
        /// PlayRemotePlayerAnimation keeps at most 8 per player.
        /// </summary>
        readonly Dictionary<uint, Queue<PlayerAnimationEvent>> pendingRemoteAnimations = new Dictionary<uint, Queue<PlayerAnimationEvent>>();
        readonly HashSet<uint> presentRemotePlayers = new HashSet<uint>();
        readonly List<uint> removedRemotePlayerIds = new List<uint>();
        /// <summary>
        /// Checked per sender in HandleWeaponFire only after all validation passes, so rejected
        /// fire events never use up tokens.
        /// </summary>
        readonly WeaponFireRateLimiter fireRateLimiter = new WeaponFireRateLimiter(maximumEventsPerSecond: 64f, burst: 128f);
        readonly WeaponFireRateLimiter animationRateLimiter = new WeaponFireRateLimiter(maximumEventsPerSecond: 3f, burst: 10f);
        readonly WeaponFireRateLimiter coinProjectileRateLimiter = new WeaponFireRateLimiter(maximumEventsPerSecond: 4f, burst: 6f);
        readonly WeaponFireRateLimiter nailProjectileRateLimiter = new WeaponFireRateLimiter(maximumEventsPerSecond: 48f, burst: 80f);
        readonly WeaponFireRateLimiter rocketProjectileRateLimiter = new WeaponFireRateLimiter(maximumEventsPerSecond: 64f, burst: 80f);
        /// <summary>
        /// Cleared together with the other damage and vitals trackers in OnDestroy.
        /// </summary>
        readonly WindowedEventSequenceTracker damageRequestSequences = new WindowedEventSequenceTracker();
        readonly ReliableEventSequenceTracker playerVitalsRequestSequences = new ReliableEventSequenceTracker();
        readonly DamageRequestRateLimiter damageRequestRateLimiter = new DamageRequestRateLimiter(maximumEventsPerSecond: 512f, burst: 2048f);
        readonly DamageRequestRateLimiter resyncRequestRateLimiter = new DamageRequestRateLimiter(maximumEventsPerSecond: 1f, burst: 0.2f);
        readonly DamageRequestRateLimiter playerVitalsRateLimiter = new DamageRequestRateLimiter(maximumEventsPerSecond: 12f, burst: 24f);
        readonly ReliableEventSequenceTracker secretBonusSequences = new ReliableEventSequenceTracker();
        readonly DamageRequestRateLimiter secretBonusRateLimiter = new DamageRequestRateLimiter(maximumEventsPerSecond: 4f, burst: 8f);
        /// <summary>
        /// Cleared through ResetSecretBonusSession during teardown.
        /// </summary>
        readonly List<SecretBonusLocation> collectedSecretBonuses = new List<SecretBonusLocation>();
        readonly Dictionary<string, PendingSecretBonus> pendingSecretBonusRelays = new Dictionary<string, PendingSecretBonus>();
        string playerName = "Player";
        string lobbyName = "Bloodlink Room";
        string password = "";
        string address = "127.0.0.1";
        string bindAddress = "0.0.0.0";
        string portText = "27015";
        string status = "Offline";
        int maxPlayers = 4;
        int startMissionNumber = 1;
        bool isPublic = true;
        string relayJoinCode = string.Empty;
        uint localPrimaryColor = 0xCC2F3Du;
        uint localSecondaryColor = 0x30343Bu;
        uint localLightColor = 0x75D9FFu;
        byte localGlowIntensity = 96;
        Quaternion lastSafePlayerRotation = Quaternion.identity;
        float fallRecoveryStartedAt = -1f;
        byte previewWeaponSlot = 1;
        /// <summary>
        /// Starts at 2 and can only be changed from inside the plugin class.
        /// </summary>
        public int SessionDifficulty { get; private set; } = 2;

        /// <summary>
        /// Built once, when the type is first initialised, and shared by all instances.
        /// </summary>
        static readonly int[] availableMissions = BuildAvailableMissions();

        /// <summary>
        /// A team marker placed by a player, with the sender's sequence number, a world position, a
        /// kind byte and the time it expires.
        /// </summary>
        sealed class ActiveTeamMarker
        {
            public uint OwnerPlayerId;
            public uint Sequence;
            public Vector3 Position;
            public byte Kind;
            public float ExpiresAt;
        }

        /// <summary>
        /// A secret bonus location waiting to be relayed, with the time after which it expires.
        /// </summary>
        sealed class PendingSecretBonus
        {
            public SecretBonusLocation Location;
            public float ExpiresAt;
        }

        /// <summary>
        /// Plays the animation at once if the player's visual exists. Otherwise it buffers the
        /// animation per player, so events that arrive before the body is spawned are not lost.
        /// </summary>
        void PlayRemotePlayerAnimation(uint playerId, PlayerAnimationEvent animation)
        {
            RemotePlayerVisual visual;
            if (remoteViews.TryGetValue(playerId, out visual) && visual != null)
                visual.PlayPlayerAnimation(animation);
            else
            {
                Queue<PlayerAnimationEvent> pending;
                if (!pendingRemoteAnimations.TryGetValue(playerId, out pending))
                {
                    pending = new Queue<PlayerAnimationEvent>(4);
                    pendingRemoteAnimations[playerId] = pending;
                }
                // Drops the oldest entries before adding, so the queue never goes over 8. With 8
                // already buffered, one is dequeued and the new one makes 8 again.
                while (pending.Count >= 8)
                    pending.Dequeue();
                pending.Enqueue(animation);
            }
        }
        /// <summary>
        /// Checks run in this order: a snapshot no older than 0.5 s, a sender who is not dead, a
        /// weapon the sender has unlocked, an aim within 120°/s of the last view rotation, and then
        /// the per-sender rate limit. After that the shot is shown locally, tested for friendly
        /// fire and re-broadcast with the sender's id.
        /// </summary>
        void HandleWeaponFire(uint senderId, byte[] payload)
        {
            // Ignore fire before authoritative movement/aim arrives so weapon
            // changes, scene restores, and spawn transitions cannot show a
            // visual beam that has no corresponding remote body.
            if (!network.HasFreshPlayerSnapshot(senderId, 0.5f))
                return;
            PlayerSnapshot sender;
            // Returns if the sender is unknown, or if its latest snapshot carries the Dead
            // movement flag.
            if (!network.Players.TryGetValue(senderId, out sender) || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return;
            WeaponFireEvent fire = WeaponFireCodec.Decode(payload);
            if (!WeaponInventoryPolicy.IsUnlocked(sender.WeaponInventoryMask, fire.WeaponSlot, fire.WeaponVariation))
                return;
            if (!WeaponFireCodec.IsPlausibleAimRotation(fire.AimRotation, sender.ViewRotation, maximumDegreesPerSecond: 120f))
                return;
            if (!fireRateLimiter.TryAccept(senderId, Time.unscaledTime))
                return;
            PlayRemoteWeaponFire(senderId, fire);
            ApplyFriendlyFire(senderId, fire);
            // The relay goes out unreliably, so peers can miss single shots, which only affects
            // visuals.
            network.BroadcastUnreliable(MessageType.WeaponFire,
                WeaponFireCodec.EncodeRelay(senderId, fire));
        }

        /// <summary>
        /// Unlike animations, fire events for a player with no visual are dropped, not buffered.
        /// </summary>
        void PlayRemoteWeaponFire(uint playerId, WeaponFireEvent fire)
        {
            RemotePlayerVisual visual;
            if (remoteViews.TryGetValue(playerId, out visual) && visual != null)
                visual.PlayWeaponFire(fire.WeaponSlot, fire.WeaponVariation,
                    fire.FireKind, fire.AimRotation, fire.WeaponAlternate);
        }

        /// <summary>
        /// Runs only on the host with friendly fire on and the scene snapshot sync ready. It hits
        /// the nearest living player whose body the shot ray crosses, and it applies no damage if
        /// level geometry lies in between.
        /// </summary>
        void ApplyFriendlyFire(uint shooterId, WeaponFireEvent fire)
        {
            if (!network.IsHost || !FriendlyFireEnabled || !network.SceneSnapshotSyncReady)
                return;
            PlayerSnapshot shooter;
            if (!network.Players.TryGetValue(shooterId, out shooter) || (shooter.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return;

            // When the shooter is the host's own player, the real camera position is used. Remote
            // shooters are approximated as their snapshot position plus 0.65 units up.
            Vector3 origin = shooterId == network.LocalPlayerId && localPlayer != null
                && localPlayer.cc != null && localPlayer.cc.cam != null
                    ? localPlayer.cc.cam.transform.position
                    : shooter.Position + Vector3.up * 0.65f;
            Vector3 direction = fire.AimRotation * Vector3.forward;
            PlayerSnapshot hit = null;
            // Starts as the weapon's full range and shrinks to each accepted hit distance, so
            // later candidates must be closer to replace the current hit.
            float range = FriendlyFirePolicy.Range(fire.WeaponSlot);
            foreach (PlayerSnapshot candidate in network.Players.Values)
            {
                if (candidate.PlayerId == shooterId || candidate.Health == 0 ||
                    (candidate.MovementFlags & PlayerMovementFlags.Dead) != 0)
                    continue;
                // Remote candidates need a snapshot no older than 1 s. The host's own player is
                // exempt from that check.
                if (candidate.PlayerId != network.LocalPlayerId &&
                    !network.HasFreshPlayerSnapshot(candidate.PlayerId, 1f))
                    continue;
                float candidateDistance;
                // Weapon slot 2 is tested with a hit radius of 1.1 units and every other slot with
                // 0.55.
                if (!FriendlyFirePolicy.Intersects(origin, direction,
                    candidate.Position, range,
                    fire.WeaponSlot == 2 ? 1.1f : 0.55f,
                    out candidateDistance))
                    continue;
                // Example: a hit at 12 units sets range to 12. A later candidate at 20 units then
                // fails the range test, and one at 8 units replaces it.
                hit = candidate;
                range = candidateDistance;
            }
            if (hit == null)
                return;

            // The mask ~4 leaves out layer 2, and trigger colliders are ignored. The ray stops at
            // the chosen target's distance, so only things between the shooter and the target
            // count.
            RaycastHit[] obstructions = Physics.RaycastAll(origin, direction, range,
                ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < obstructions.Length; i++)
            {
                // Any collider that belongs neither to the local player nor to a remote player
                // visual blocks the shot and cancels the damage.
                if (obstructions[i].collider.GetComponentInParent<NewMovement>() == null &&
                    obstructions[i].collider.GetComponentInParent<RemotePlayerVisual>() == null)
                    return;
            }

            int damage = FriendlyFirePolicy.Damage(fire.WeaponSlot, fire.FireKind);
            // The host's own player takes the damage through the game's normal hurt call. Remote
            // players get new authoritative vitals instead.
            if (hit.PlayerId == network.LocalPlayerId && localPlayer != null)
            {
                localPlayer.GetHurt(damage, false, 0f, false, false, 0f, true);
            }
            else
            {
                // Health is clamped at zero, and zero also marks the player dead. Example: health
                // 30 and damage 50 give Max(0, -20) = 0, so dead is true.
                ushort health = (ushort)Mathf.Max(0, hit.Health - damage);
                network.SetAuthoritativePlayerVitals(hit.PlayerId, health, health == 0);
            }
        }

        /// <summary>Captures native host damage before EnemySyncRegistry broadcasts it.</summary>
        internal EnemyDamageCapture CaptureHostEnemyDamage(EnemyIdentifier enemy, GameObject target, Vector3 force,
            Vector3 hitPoint, float multiplier, bool explode, float critical, GameObject source,
            bool ignoreScale, bool fromExplosion)
        {
            // attacker stays null if the local player has no snapshot, and it is passed on to
            // Capture as it is.
            PlayerSnapshot attacker;
            network.Players.TryGetValue(network.LocalPlayerId, out attacker);
            try
            {
                return DamageRequestAuthority.Capture(enemy, enemySync, attacker, target, force, hitPoint,
                    multiplier, explode, critical, source, ignoreScale, fromExplosion);
            }
            catch (Exception exception)
            {
                // A failed capture is logged and returns null, so the native hit still goes ahead
                // without crashing the patch.
                Logger.LogWarning("Native host hit capture failed: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Projectiles are tracked only while connected as host. Clients and offline play ignore
        /// the call.
        /// </summary>
        internal void TrackEnemyProjectile(Projectile projectile, bool active)
        {
            if (network.IsConnected && network.IsHost)
                enemyProjectileSync.Track(projectile, active);
        }

        /// <summary>
        /// Broadcasts an enemy death outside the damage-capture path: the death flag is set and the
        /// damage amounts are zero.
        /// </summary>
        internal void NotifyHostEnemyDeath(EnemyIdentifier enemy)
        {
            if (!network.IsHost || enemy == null)
                return;
            // While DamageRequestAuthority reports that a native hit is being captured, this
            // method broadcasts nothing.
            if (DamageRequestAuthority.IsCapturingNativeDamage)
                return;
            try
            {
                uint networkId = enemySync.EnsureNetworkId(enemy);
                string key = EnemyIdentityKey.For(enemy.transform);
                enemySync.BroadcastNativeDamage(network, networkId, key,
                    (int)enemy.enemyType, enemy.transform.position,
                    enemy.transform.rotation, 0f,
                    true, 0f, null);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Enemy death replication will retry on the host scan: " + exception.Message);
            }
        }

        /// <summary>
        /// Second half of CaptureHostEnemyDamage: it takes the capture that call returned and hands
        /// it to DamageRequestAuthority for replication. Any exception is logged and not thrown.
        /// </summary>
        internal void PublishHostEnemyDamage(EnemyDamageCapture capture)
        {
            try { DamageRequestAuthority.Publish(capture, network, enemySync); }
            catch (Exception exception)
            {
                Logger.LogWarning("Native hit replication failed: " + exception.Message);
            }
        }
        /// <summary>
        /// Returns false, leaving the hit to the game, when the enemy is null, dead, inactive,
        /// outside the active scene, or when there is no connection. Otherwise it sends or queues a
        /// request for the host and returns true, even if the full queue drops the request.
        /// </summary>
        public bool TryRelayEnemyDamage(EnemyIdentifier enemy, GameObject target, Vector3 force,
            Vector3 hitPoint, float multiplier, bool tryForExplode, float critMultiplier,
            GameObject sourceWeapon, bool ignoreTotalDamageTakenMultiplier, bool fromExplosion)
        {
            if (enemy == null || enemy.dead || !enemy.gameObject.activeInHierarchy ||
                !network.IsConnected || enemy.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene())
                return false;
            uint networkId;
            // The return value is ignored; the encoder receives whatever id the lookup left in
            // networkId.
            enemySync.TryGetNetworkId(enemy, out networkId);
            // The sequence wraps without an overflow check and skips zero. uint.MaxValue + 1
            // becomes 0, which is then set to 1.
            unchecked { nextDamageRequestSequence++; }
            if (nextDamageRequestSequence == 0) nextDamageRequestSequence = 1;
            PlayerSnapshot attacker;
            if (!network.Players.TryGetValue(network.LocalPlayerId, out attacker) || attacker == null)
                attacker = new PlayerSnapshot { PlayerId = network.LocalPlayerId,
                    Position = localPlayer != null ? localPlayer.transform.position : Vector3.zero,
                    ViewRotation = localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
                        ? localPlayer.cc.cam.transform.rotation : Quaternion.identity,
                    WeaponName = localGun != null && localGun.currentWeapon != null ? localGun.currentWeapon.name : "Unarmed" };
            Vector3 shotOrigin = localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
                ? localPlayer.cc.cam.transform.position : attacker.Position;
            byte[] payload = DamageRequestCodec.Encode(nextDamageRequestSequence, networkId,
                enemy, target, attacker, shotOrigin, force, hitPoint, multiplier, tryForExplode,
                critMultiplier, sourceWeapon, ignoreTotalDamageTakenMultiplier, fromExplosion);
            // A failed send is queued only while the queue holds fewer than 512 payloads. After
            // that, the request is dropped.
            if (!network.SendToHost(MessageType.DamageRequest, payload) && pendingDamage.Count < 512)
                pendingDamage.Enqueue(payload);
            // Never synthesize a completed hit before the host responds. A live
            // EnemySyncRegistry event is the only shared hit/damage confirmation.
            clientHitFeedbackUntil = Time.unscaledTime + 0.09f;
            return true;
        }

        /// <summary>
        /// Retries queued damage requests in order and stops at the first failure. Example: queue
        /// A, B, C; A sends and B fails, which leaves C, B.
        /// </summary>
        void FlushPendingDamage()
        {
            if (!network.IsConnected) { pendingDamage.Clear(); return; }
            // Walk at most the requests queued before this flush. Retried sends
            // are appended to the tail, avoiding infinite immediate rotation.
            int attempts = pendingDamage.Count;
            for (int i = 0; i < attempts; i++)
            {
                byte[] payload = pendingDamage.Dequeue();
                if (!network.SendToHost(MessageType.DamageRequest, payload))
                {
                    pendingDamage.Enqueue(payload);
                    break;
                }
            }
        }
        /// <summary>
        /// Pops this plugin's UI states and removes all its Harmony patches, then clears its static
        /// overrides and sync helpers. It unsubscribes from network and scene events before
        /// disposing the network, and at the end destroys the textures it created.
        /// </summary>
        void OnDestroy()
        {
            GameStateManager stateManager = GameStateManager.Instance;
            if (stateManager != null && stateManager.IsStateActive(MultiplayerPanelStateKey))
                stateManager.PopState(MultiplayerPanelStateKey);
            if (stateManager != null && stateManager.IsStateActive(LevelOverlayStateKey))
                stateManager.PopState(LevelOverlayStateKey);
            new Harmony(PluginGuid).UnpatchSelf();
            SessionDifficultyOverride.Clear();
            enemyProjectileSync.Reset();
            doorStateSync.Reset();
            weaponPickupSync.Reset();
            if (appearancePreview != null) appearancePreview.Dispose();
            appearancePreview = null;
            // Clears the static Instance only if it still points to this object.
            if (Instance == this)
                Instance = null;
            network.StatusChanged -= OnNetworkStatus;
            network.PlayerJoined -= OnPlayerJoined;
            network.PlayerLeft -= OnPlayerLeft;
            network.PlayerLifecycleChanged -= OnPlayerLifecycleChanged;
            network.MessageReceived -= OnNetworkMessage;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            network.Dispose();
            RestoreBackgroundExecution();
            fireRateLimiter.Clear();
            coinProjectileRateLimiter.Clear();
            nailProjectileRateLimiter.Clear();
            rocketProjectileRateLimiter.Clear();
            damageRequestSequences.Clear();
            playerVitalsRequestSequences.Clear();
            PlayerVitalsRequestAuthority.Reset();
            damageRequestRateLimiter.Clear();
            resyncRequestRateLimiter.Clear();
            playerVitalsRateLimiter.Clear();
            ResetSecretBonusSession();
            ClearRemotePlayers();
            if (panelTexture != null) Destroy(panelTexture);
            if (accentTexture != null) Destroy(accentTexture);
            if (accentHoverTexture != null) Destroy(accentHoverTexture);
            if (fieldTexture != null) Destroy(fieldTexture);
            if (scrimTexture != null) Destroy(scrimTexture);
        }
        /// <summary>
        /// Opens the multiplayer panel through SetPanelVisible.
        /// </summary>
        public void OpenMultiplayerPanel()
        {
            SetPanelVisible(true);
        }
        /// <summary>
        /// Only logs a warning; it does not block or undo the transition itself.
        /// </summary>
        public void LogRejectedClientTransition(string sceneName)
        {
            Logger.LogWarning("Ignored local level transition while connected as a client; the host controls campaign progression (" + sceneName + ").");
        }
        public void LogLevelTransition(string message)
        {
            Logger.LogInfo(message);
        }
        internal void LogIsolatedPreferences(string path)
        {
            Logger.LogWarning("Another ULTRAKILL process holds the shared Preferences/Prefs.json file. This instance is using an isolated preferences profile at '" + path + "'.");
        }
        /// <summary>
        /// Replaces the status text, which starts as "Offline".
        /// </summary>
        internal void SetLevelTransitionStatus(string message)
        {
            status = message;
        }
        public void LogMainMenuInjected()
        {
            Logger.LogInfo("Multiplayer button attached to the main menu.");
        }
        /// <summary>
        /// Null checkpoints are ignored; all others go through CheckpointCoordinator.
        /// </summary>
        public void RequestCheckpoint(CheckPoint checkpoint)
        {
            if (checkpoint != null)
                CheckpointCoordinator.Request(checkpoint);
        }
        /// <summary>
        /// Records the commit locally and then broadcasts it reliably. It does nothing if the
        /// checkpoint has no stable path.
        /// </summary>
        public void BroadcastCheckpointCommit(CheckPoint checkpoint)
        {
            string path = CheckpointCoordinator.GetStablePath(checkpoint);
            if (!string.IsNullOrEmpty(path))
            {
                CheckpointCoordinator.RecordCommit(path, SceneHelper.CurrentScene);
                network.BroadcastReliable(MessageType.CheckpointEvent,
                    CheckpointEventCodec.Encode(CheckpointEventKind.Commit, path,
                        checkpoint.transform.position));
            }
        }
        void HandleCheckpointRequest(uint senderId, byte[] payload)
        {
            // A request is eligible only when the sender is registered with a fresh
            // snapshot and the host's scene is settled.
            if (!network.Players.ContainsKey(senderId) ||
                !network.HasFreshPlayerSnapshot(senderId, maximumAgeSeconds: 2f) ||
                !network.SceneSnapshotSyncReady ||
                !string.IsNullOrEmpty(SceneHelper.PendingScene))
                return;
            CheckpointEventData data = CheckpointEventCodec.Decode(payload);
            // Only Request payloads are handled here; other checkpoint event kinds are ignored.
            if (data.Kind != CheckpointEventKind.Request)
                return;
            PlayerSnapshot requester;
            if (!network.Players.TryGetValue(senderId, out requester) ||
                (requester.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return;
            // The sent position is passed only when the payload has one; otherwise null is passed.
            CheckPoint checkpoint = CheckpointCoordinator.Resolve(data.Path,
                data.HasPosition ? data.Position : (Vector3?)null);
            // The checkpoint must be loaded in the active scene and within 15 units of the
            // requester (225 is 15 squared).
            if (checkpoint == null || !checkpoint.gameObject.scene.isLoaded ||
                checkpoint.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene() ||
                (requester.Position - checkpoint.transform.position).sqrMagnitude > 225f)
                return;
            // If the checkpoint is already active, the commit goes back to the requester alone.
            // Otherwise the host activates the checkpoint itself.
            if (checkpoint.activated)
                network.SendToPlayer(senderId, MessageType.CheckpointEvent,
                    CheckpointEventCodec.Encode(CheckpointEventKind.Commit,
                        CheckpointCoordinator.GetStablePath(checkpoint), checkpoint.transform.position));
            else checkpoint.ActivateCheckPoint();
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method. Pause therefore does
        /// nothing while the multiplayer panel is open, and runs as usual when no plugin instance
        /// exists.
        /// </summary>
        [HarmonyPatch(typeof(OptionsManager), "Pause")]
        static class PauseMenuInputPatch
        {
            static bool Prefix()
            {
                BloodlinkPlugin plugin = Instance;
                return plugin == null || !plugin.IsMultiplayerPanelOpen;
            }
        }

        /// <summary>
        /// Same rule as the Pause patch, applied to UnPause.
        /// </summary>
        [HarmonyPatch(typeof(OptionsManager), "UnPause")]
        static class UnpauseMenuInputPatch
        {
            static bool Prefix()
            {
                BloodlinkPlugin plugin = Instance;
                return plugin == null || !plugin.IsMultiplayerPanelOpen;
            }
        }

        // While the multiplayer panel or the loading overlay holds input, this
        // postfix re-asserts after vanilla evaluation that player input and the
        // camera stay locked, the cursor stays free and visible, and the live
        // InputSource keeps player actions disabled. Restore puts back the
        // previous locks and re-enables actions that were enabled before.
        [HarmonyPatch(typeof(GameStateManager), "EvaluateState")]
        static class EnforceMultiplayerPanelInputStatePatch
        {
            /// <summary>
            /// Kept across Apply calls until Restore runs, so that only the state from before the
            /// first lock is recorded.
            /// </summary>
            static bool playerActionsCaptured;
            static bool playerActionsWereEnabled;

            static void Postfix(GameStateManager __instance)
            {
                BloodlinkPlugin plugin = Instance;
                if (plugin == null || (!plugin.showPanel && !plugin.loadingOverlayInputActive) || __instance == null)
                    return;
                // This postfix recalculates the UI state's locks after vanilla evaluation.
                Apply(__instance);
            }

            /// <summary>
            /// Can be called again and again. Only the first call after a Restore records whether
            /// player actions were enabled; later calls do not overwrite that, even though they
            /// disable the actions.
            /// </summary>
            internal static void Apply(GameStateManager manager)
            {
                if (manager != null)
                {
                    manager.PlayerInputLocked = true;
                    manager.CameraLocked = true;
                    manager.CursorLocked = false;
                }

                InputManager inputManager;
                if (MonoSingleton<InputManager>.TryGetInstance(out inputManager) && inputManager.InputSource != null)
                {
                    if (!playerActionsCaptured)
                    {
                        // Recorded before anything is disabled, so Restore can tell whether the
                        // actions were on before the lock.
                        playerActionsWereEnabled = ArePlayerActionsEnabled(inputManager.InputSource.Actions);
                        playerActionsCaptured = true;
                    }
                    if (ArePlayerActionsEnabled(inputManager.InputSource.Actions))
                        inputManager.InputSource.Disable();
                }

                // Keep the native cursor free and visible over Bloodlink's IMGUI window.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            /// <summary>
            /// If the panel or the loading overlay is still showing, it re-applies the locks and
            /// returns. Otherwise it puts back the given lock flags and re-enables player actions
            /// only if they were on before the lock and are off now.
            /// </summary>
            internal static void Restore(GameStateManager manager,
                bool playerLocked, bool cameraLocked, bool cursorLocked)
            {
                BloodlinkPlugin plugin = Instance;
                if (plugin != null && (plugin.showPanel || plugin.loadingOverlayInputActive))
                {
                    Apply(manager);
                    return;
                }

                if (manager != null)
                {
                    manager.PlayerInputLocked = playerLocked;
                    manager.CameraLocked = cameraLocked;
                    manager.CursorLocked = cursorLocked;
                }

                InputManager inputManager;
                if (playerActionsCaptured && playerActionsWereEnabled &&
                    MonoSingleton<InputManager>.TryGetInstance(out inputManager) &&
                    inputManager.InputSource != null &&
                    !ArePlayerActionsEnabled(inputManager.InputSource.Actions))
                {
                    inputManager.InputSource.Enable();
                }
                // Resetting the flag lets the next Apply record fresh state.
                playerActionsCaptured = false;
            }

            /// <summary>
            /// Counts the input source as enabled if any one of its UI, Movement, Fist, Weapon or
            /// HUD action maps is enabled.
            /// </summary>
            static bool ArePlayerActionsEnabled(InputActions actions)
            {
                return actions.UI.enabled || actions.Movement.enabled || actions.Fist.enabled ||
                    actions.Weapon.enabled || actions.HUD.enabled;
            }
        }
    }
}
