/*
 * Sets up and tears down a multiplayer session and keeps shared world state in line between the
 * host and clients. The start methods (direct host, relay host, relay client, direct client, LAN
 * search, lobby join) clear per-session trackers and sync helpers before opening the network, and
 * they restore background execution on failure only if the network is not running. When a player
 * joins, the host sends the session rules and then, on request, a snapshot of the current world
 * state. Secret bonus pickups go from a client request to host checks, then a reliable broadcast,
 * with retries on receivers. Leaving players have their per-id state removed from every tracker.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a 1x1 solid-colour texture. HideAndDontSave keeps it out of the hierarchy and
        /// from being unloaded with scenes, and Point filtering stops sampling from blending with
        /// anything.
        /// </summary>
        static Texture2D MakeMenuTexture(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
            };
            texture.SetPixel(0, 0, color);
            // Apply uploads the pixel set by SetPixel; without it the texture would not show the
            // colour.
            texture.Apply();
            return texture;
        }

        void StartHost()
        {
            try
            {
                EnableBackgroundExecution();
                // A bad port throws here so the catch below reports it through the same status
                // path as a network failure.
                if (!int.TryParse(portText, out var port))
                {
                    throw new ArgumentException("Port must be a number.");
                }
                network.LobbyName = lobbyName;
                // Clamps the configured values into the ranges the session uses; for example a
                // configured difficulty of 7 becomes 4 and a mode of -1 becomes 0.
                SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
                CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
                // All of the resets run before the network starts, so nothing left from an earlier
                // session reaches the first packets of this one.
                SceneLoadPatch.ResetSession();
                enemyProjectileSync.Reset();
                activeTeamMarkers.Clear();
                teamMarkerSequences.Clear();
                teamMarkerRateLimiter.Clear();
                nextTeamMarkerSequence = 0;
                damageRequestSequences.Clear();
                playerVitalsRequestSequences.Clear();
                PlayerVitalsRequestAuthority.Reset();
                damageRequestRateLimiter.Clear();
                resyncRequestRateLimiter.Clear();
                nextDamageRequestSequence = 0;
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
                ResetSecretBonusSession();
                // If StartHost throws, the difficulty override below is never applied and the
                // catch handles the cleanup.
                network.StartHost(port, maxPlayers, playerName, password, isPublic, bindAddress);
                SessionDifficultyOverride.Apply(SessionDifficulty);
            }
            catch (Exception exception)
            {
                // Background execution is turned off again only when the network did not come up,
                // so a failure after a partial start keeps the game running in the background.
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "Host failed: " + exception.Message;
                Logger.LogError(status);
            }
        }

        /// <summary>
        /// The method is async void, so every exception has to be caught inside it; the catch block
        /// logs the full exception text because a relay failure can come from several layers.
        /// </summary>
        async void StartRelayHost()
        {
            // Marks a relay start as in progress; the finally block clears it on success and on
            // failure alike.
            relayStartPending = true;
            try
            {
                EnableBackgroundExecution();
                network.LobbyName = lobbyName;
                SessionDifficulty = Mathf.Clamp(sessionDifficultyConfig.Value, 0, 4);
                CooperativeMode = Mathf.Clamp(cooperativeModeConfig.Value, 0, 2);
                SceneLoadPatch.ResetSession();
                enemyProjectileSync.Reset();
                activeTeamMarkers.Clear();
                teamMarkerSequences.Clear();
                teamMarkerRateLimiter.Clear();
                nextTeamMarkerSequence = 0;
                damageRequestSequences.Clear();
                playerVitalsRequestSequences.Clear();
                PlayerVitalsRequestAuthority.Reset();
                damageRequestRateLimiter.Clear();
                resyncRequestRateLimiter.Clear();
                nextDamageRequestSequence = 0;
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
                ResetSecretBonusSession();
                // Control returns to the caller here; the difficulty override and the join code
                // status are set only after the relay host has finished starting.
                await network.StartRelayHostAsync(
                    relayProjectIdConfig.Value, maxPlayers, playerName);
                SessionDifficultyOverride.Apply(SessionDifficulty);
                status = "Code connection ready. Share code: "
                    + network.RelayJoinCode;
            }
            catch (Exception exception)
            {
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "Relay host failed: " + exception.Message;
                Logger.LogError(status + Environment.NewLine + exception);
            }
            finally
            {
                relayStartPending = false;
            }
        }

        /// <summary>
        /// Relay client start: it does the same client-side resets as StartClient, then awaits the
        /// relay connection made with the join code. Here, unlike the host paths, the session
        /// difficulty and cooperative mode are not set.
        /// </summary>
        async void StartRelayClient()
        {
            try
            {
                EnableBackgroundExecution();
                SceneLoadPatch.ResetSession();
                damageRequestSequences.Clear();
                playerVitalsRequestSequences.Clear();
                PlayerVitalsRequestAuthority.Reset();
                damageRequestRateLimiter.Clear();
                resyncRequestRateLimiter.Clear();
                nextDamageRequestSequence = 0;
                enemyProjectileSync.Reset();
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
                ResetSecretBonusSession();
                await network.StartRelayClientAsync(
                    relayProjectIdConfig.Value, relayJoinCode, playerName);
                // The status says the client is still connecting; later status updates arrive
                // through OnNetworkStatus.
                status = "Connecting through room code...";
            }
            catch (Exception exception)
            {
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "Relay join failed: " + exception.Message;
                Logger.LogError(status + Environment.NewLine + exception);
            }
        }

        void StartClient()
        {
            try
            {
                EnableBackgroundExecution();
                if (!int.TryParse(portText, out var port))
                {
                    throw new ArgumentException("Port must be a number.");
                }
                SceneLoadPatch.ResetSession();
                damageRequestSequences.Clear();
                playerVitalsRequestSequences.Clear();
                PlayerVitalsRequestAuthority.Reset();
                damageRequestRateLimiter.Clear();
                resyncRequestRateLimiter.Clear();
                nextDamageRequestSequence = 0;
                enemyProjectileSync.Reset();
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
                ResetSecretBonusSession();
                // The direct client uses the typed address and parsed port, and the password is
                // sent along with the player name.
                network.StartClient(address, port, playerName, password);
            }
            catch (Exception exception)
            {
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "Connect failed: " + exception.Message;
                Logger.LogError(status);
            }
        }

        void DiscoverLan()
        {
            try
            {
                EnableBackgroundExecution();
                if (!int.TryParse(portText, out var port))
                {
                    throw new ArgumentException("Port must be a number.");
                }
                // Only the port is needed for the LAN search; results come back through the
                // network layer and are not handled in this method.
                network.DiscoverLan(port);
            }
            catch (Exception exception)
            {
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "LAN search failed: " + exception.Message;
                Logger.LogError(status);
            }
        }

        void JoinLobby(DiscoveredLobby lobby)
        {
            // A lobby that carries an EOS lobby id is sent to JoinEosRoom and never reaches
            // JoinDiscovered.
            if (!string.IsNullOrEmpty(lobby.EosLobbyId))
            {
                JoinEosRoom(lobby);
                return;
            }
            try
            {
                EnableBackgroundExecution();
                network.JoinDiscovered(lobby, playerName, password);
            }
            catch (Exception exception)
            {
                if (!network.IsRunning) RestoreBackgroundExecution();
                status = "Join failed: " + exception.Message;
                Logger.LogError(status);
            }
        }

        /// <summary>
        /// Handles every network status message. Losing the connection resets the per-connection
        /// flags and the sync helpers, so stale projectile, explosion, door or pickup state is not
        /// applied after a reconnect.
        /// </summary>
        void OnNetworkStatus(string message)
        {
            status = message;
            // The difficulty override is cleared only when this instance is neither host nor
            // connected, so a host that is still running keeps its override.
            if (!network.IsHost && !network.IsConnected)
            {
                SessionDifficultyOverride.Clear();
            }
            if (!network.IsConnected)
            {
                remoteFriendlyFire = false;
                automaticWorldResyncStarted = false;
                automaticResyncsRemaining = 0;
                pendingLocalVitals = null;
                pendingSceneVitalsReset = false;
                enemyProjectileSync.Reset();
                enemyExplosionSync.Reset();
                doorStateSync.Reset();
                weaponPickupSync.Reset();
            }
            Logger.LogInfo(message);
        }

        /// <summary>
        /// When a player joins, the host sends the movement rule first and then the session rules,
        /// so both are in place before any scene state arrives.
        /// </summary>
        void OnPlayerJoined(PlayerSnapshot player)
        {
            if (network.IsHost)
            {
                network.SendToPlayer(
                    player.PlayerId,
                    MessageType.PlayerMovementRule,
                    PlayerMovementRuleCodec.Encode(TerminalPlayerSpeed));
            }
            if (network.IsHost)
            {
                network.SendToPlayer(player.PlayerId, MessageType.SessionRules,
                    CurrentTerminalSessionRules());
            }
            Logger.LogInfo($"Player joined: #{player.PlayerId} {player.PlayerName}");

            // If SceneLoadPatch does not send a prepare message to the joiner, the host falls back
            // to a JoinSessionState with the current scene and difficulty. Nothing is sent when
            // the scene name is empty.
            if (network.IsHost && !SceneLoadPatch.SendPrepareToJoiningPlayer(player.PlayerId))
            {
                var sceneName = SceneHelper.CurrentScene;
                if (!string.IsNullOrEmpty(sceneName))
                {
                    network.SendToPlayer(player.PlayerId, MessageType.JoinSessionState,
                        JoinSessionStateCodec.Encode(
                            sceneName, (byte)SessionDifficulty));
                }
            }
        }

        /// <summary>
        /// Sends a joining player the current state of each synced subsystem, one call per
        /// subsystem, all addressed to that player's id.
        /// </summary>
        internal void SendInitialEnemySnapshot(uint playerId)
        {
            MuseumChessSession.SendCurrent(this, playerId);
            EncounterRecovery.SendCurrent(this, playerId);
            enemySync.SendFullSnapshotToPlayer(network, playerId);
            enemyProjectileSync.SendCurrentToPlayer(network, playerId);
            doorStateSync.SendCurrentToPlayer(network, playerId);
            worldObjectSync.SendCurrentToPlayer(network, playerId);
            sceneObjectStateSync.SendCurrentToPlayer(network, playerId);
            ItemSync.SendCurrent(network, playerId);
            LevelProgressionCoordinator.SendCurrentToPlayer(network, playerId);

            if (network.IsHost)
            {
                // Replays every secret bonus collected so far as a normal BonusPickup relay, so
                // the joiner applies it through ReceiveSecretBonusPickup like a live pickup.
                foreach (var location in collectedSecretBonuses)
                {
                    network.SendToPlayer(
                        playerId,
                        MessageType.BonusPickup,
                        BonusPickupCodec.EncodeRelay(location));
                }
            }
        }

        internal void ApplyInitialEnemySnapshot()
        {
            enemySync.ApplyJoinSnapshot();
        }

        internal void SendCurrentCheckpointToPlayer(
            uint playerId,
            string sceneName)
        {
            // Returns without sending unless this instance is host and the scene has a current
            // checkpoint.
            if (!network.IsHost || !CheckpointCoordinator.TryGetCurrentCheckpoint(
                sceneName,
                out var stablePath)) return;
            network.SendToPlayer(
                playerId,
                MessageType.CheckpointEvent,
                CheckpointEventCodec.Encode(
                    CheckpointEventKind.CurrentCheckpoint,
                    stablePath,
                    CheckpointCoordinator.FindByStablePath(stablePath)
                        ?.transform.position));
        }

        /// <summary>
        /// Client side of a secret bonus pickup. It returns false without sending for the host,
        /// when disconnected, and for ghost, supercharge or negative-numbered bonuses; otherwise it
        /// returns the result of SendToHost.
        /// </summary>
        internal bool RequestSecretBonusPickup(Bonus bonus)
        {
            if (network.IsHost || !network.IsConnected || bonus == null
                || bonus.ghost || bonus.superCharge || bonus.secretNumber < 0)
            {
                return false;
            }
            // The bonus is identified to the host by scene, object path and component index, so
            // both sides must be able to resolve the same object.
            if (!SceneObjectIdentity.TryBuild(
                    bonus,
                    out var sceneName,
                    out var objectPath,
                    out var componentIndex))
            {
                return false;
            }
            // The counter may wrap; when it wraps to 0 it is set to 1, so a request never carries
            // sequence 0.
            unchecked { nextSecretBonusSequence++; }
            if (nextSecretBonusSequence == 0) nextSecretBonusSequence = 1;
            var location = new SecretBonusLocation(
                sceneName, objectPath, componentIndex, bonus.secretNumber);
            return network.SendToHost(
                MessageType.BonusPickupRequest,
                BonusPickupCodec.EncodeRequest(
                    nextSecretBonusSequence, location));
        }

        /// <summary>
        /// The host's own pickup: it records and broadcasts only for a bonus in the current scene,
        /// through the same relay message that clients receive after a validated request.
        /// </summary>
        internal void NotifyHostSecretBonusPickedUp(
            SecretBonusLocation location)
        {
            if (!network.IsHost || !network.IsConnected || location == null)
            {
                return;
            }
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName))
            {
                return;
            }
            RecordCollectedSecretBonus(location);
            network.BroadcastReliable(
                MessageType.BonusPickup,
                BonusPickupCodec.EncodeRelay(location));
        }

        /// <summary>
        /// Host check of a client's pickup claim. Any failed check drops the request silently, with
        /// no reply to the sender.
        /// </summary>
        void HandleSecretBonusPickupRequest(
            uint senderId,
            byte[] payload)
        {
            if (!network.IsHost || !network.IsConnected)
            {
                return;
            }
            var request = BonusPickupCodec.DecodeRequest(payload);
            var location = request.Location;
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName))
            {
                return;
            }
            // Requires a fresh position snapshot from the sender (window 1f) before the claimant's
            // position is trusted for the distance check below.
            if (!network.HasFreshPlayerSnapshot(senderId, 1f))
            {
                return;
            }
            if (!network.Players.TryGetValue(
                    senderId, out var claimant)
                || claimant == null
                || (claimant.MovementFlags & 4) != 0)
            {
                return;
            }
            // The rate limiter runs before the sequence check, so a rate-limited request does not
            // use up its sequence number.
            if (!secretBonusRateLimiter.TryAccept(
                    senderId, Time.unscaledTime))
            {
                return;
            }
            if (!secretBonusSequences.TryAccept(
                    senderId, request.Sequence))
            {
                return;
            }

            var bonus = SceneObjectIdentity.Resolve<Bonus>(
                location.SceneName,
                location.ObjectPath,
                location.ComponentIndex);
            if (bonus == null || bonus.ghost || bonus.superCharge
                || bonus.secretNumber != location.SecretNumber)
            {
                return;
            }
            if (SecretBonusReplicationPatch.IsActivated(bonus))
            {
                return;
            }
            // Squared distance is compared with 900, so the claimant must be within 30 units of
            // the bonus; for example a claimant 31 units away gives 961 and is rejected.
            if ((bonus.transform.position - claimant.Position).sqrMagnitude
                > 900f)
            {
                return;
            }
            // The pickup is applied on the host with the host's own player collider as the
            // trigger, since the remote player has no local collider here.
            var localTrigger = GetLocalPlayerCollider();
            if (localTrigger == null)
            {
                return;
            }
            if (!SecretBonusReplicationPatch.ApplyRemotePickup(
                    bonus, localTrigger))
            {
                return;
            }
            // The broadcast goes out only after the host has applied the pickup itself, so clients
            // are never told about a bonus the host did not collect.
            RecordCollectedSecretBonus(location);
            network.BroadcastReliable(
                MessageType.BonusPickup,
                BonusPickupCodec.EncodeRelay(location));
        }

        /// <summary>
        /// When a relayed pickup cannot be applied yet, for example because the player is dead or
        /// the object has not loaded, it is kept for 15 seconds of unscaled time. The same key
        /// overwrites an older pending entry.
        /// </summary>
        void ReceiveSecretBonusPickup(byte[] payload)
        {
            var location = BonusPickupCodec.DecodeRelay(payload);
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName))
            {
                return;
            }
            var key = SecretBonusKey(location);
            if (!TryApplySecretBonusPickup(location))
            {
                pendingSecretBonusRelays[key] = new PendingSecretBonus
                {
                    Location = location,
                    ExpiresAt = Time.unscaledTime + 15f
                };
                return;
            }
            pendingSecretBonusRelays.Remove(key);
        }

        /// <summary>
        /// Returns true when there is nothing left to do, which includes a mismatched or already
        /// activated bonus, and false only when a later retry might succeed.
        /// </summary>
        bool TryApplySecretBonusPickup(SecretBonusLocation location)
        {
            if (localPlayer == null || localPlayer.dead)
            {
                return false;
            }
            var bonus = SceneObjectIdentity.Resolve<Bonus>(
                location.SceneName,
                location.ObjectPath,
                location.ComponentIndex);
            if (bonus == null)
            {
                return false;
            }
            // A bonus that no longer matches the relayed secret number, or is ghost or
            // supercharge, counts as handled, so it is not retried.
            if (bonus.ghost || bonus.superCharge
                || bonus.secretNumber != location.SecretNumber)
            {
                return true;
            }
            if (SecretBonusReplicationPatch.IsActivated(bonus))
            {
                return true;
            }
            var localTrigger = GetLocalPlayerCollider();
            if (localTrigger == null)
            {
                return false;
            }
            return SecretBonusReplicationPatch.ApplyRemotePickup(
                bonus, localTrigger);
        }

        /// <summary>
        /// Called repeatedly to drain pending relays. An entry is removed when it expires, when its
        /// scene is no longer current, or when applying it succeeds.
        /// </summary>
        void RetrySecretBonusPickups()
        {
            if (pendingSecretBonusRelays.Count == 0)
            {
                return;
            }
            // The keys are copied first because entries are removed from the dictionary inside the
            // loop.
            var keys = new List<string>(pendingSecretBonusRelays.Keys);
            var now = Time.unscaledTime;
            foreach (var key in keys)
            {
                if (!pendingSecretBonusRelays.TryGetValue(
                        key, out var pending))
                {
                    continue;
                }
                if (pending.ExpiresAt <= now
                    || !SceneObjectIdentity.IsCurrentScene(
                        pending.Location.SceneName)
                    || TryApplySecretBonusPickup(pending.Location))
                {
                    pendingSecretBonusRelays.Remove(key);
                }
            }
        }

        /// <summary>
        /// Builds the pending-relay key from all four location fields; scene "A", path "B/C", index
        /// 0 and secret 2 give "A:B/C:0:2".
        /// </summary>
        static string SecretBonusKey(SecretBonusLocation location)
        {
            return location.SceneName + ":"
                + location.ObjectPath + ":"
                + location.ComponentIndex + ":"
                + location.SecretNumber;
        }

        /// <summary>
        /// Static so that patch code can call it. It falls back to searching the scene for
        /// NewMovement when the plugin or its local player is not set, and it prefers
        /// playerCollider over the component lookup.
        /// </summary>
        static Collider GetLocalPlayerCollider()
        {
            var plugin = Instance;
            var player = plugin != null && plugin.localPlayer != null
                ? plugin.localPlayer
                : UnityEngine.Object.FindObjectOfType<NewMovement>();
            if (player == null)
            {
                return null;
            }
            return player.playerCollider != null
                ? player.playerCollider
                : player.GetComponent<Collider>();
        }

        /// <summary>
        /// Adds the location only if no stored entry matches all four fields with ordinal string
        /// comparison. This keeps a pickup that is both reported by the host and relayed from being
        /// replayed twice to joiners.
        /// </summary>
        void RecordCollectedSecretBonus(SecretBonusLocation location)
        {
            foreach (var existing in collectedSecretBonuses)
            {
                if (existing.ComponentIndex == location.ComponentIndex
                    && string.Equals(
                        existing.SceneName,
                        location.SceneName,
                        StringComparison.Ordinal)
                    && string.Equals(
                        existing.ObjectPath,
                        location.ObjectPath,
                        StringComparison.Ordinal)
                    && existing.SecretNumber == location.SecretNumber)
                {
                    return;
                }
            }
            collectedSecretBonuses.Add(location);
        }

        /// <summary>
        /// Besides the secret bonus state, this also resets several level and world sync
        /// subsystems, so every session start path clears them too.
        /// </summary>
        void ResetSecretBonusSession()
        {
            MuseumChessSession.Reset();
            EncounterRecovery.Reset();
            LevelExitCoordinator.Reset();
            WaveIntegrityVerifier.Reset();
            ItemSync.Reset();
            worldObjectSync.Reset();
            sceneObjectStateSync.Reset();
            worldAudioSync.Reset();
            secretBonusSequences.Clear();
            secretBonusRateLimiter.Clear();
            collectedSecretBonuses.Clear();
            pendingSecretBonusRelays.Clear();
            // With the counter reset to 0, the first request of the new session is sent with
            // sequence 1.
            nextSecretBonusSequence = 0;
        }

        /// <summary>
        /// Removes the departing id from every per-player limiter, sequence tracker and sync
        /// helper, so none of that state carries over to a later player with the same id.
        /// </summary>
        void OnPlayerLeft(uint id)
        {
            terminalSteamIds.Remove(id);
            EnemyMeleeSync.ForgetPlayer(id);
            resyncRequestRateLimiter.Remove(id);
            sceneObjectStateSync.OnPlayerLeft(id);
            ItemSync.ForgetPlayer(network, id);
            pendingRemoteAnimations.Remove(id);
            SceneLoadPatch.OnPlayerLeft(id);
            LevelProgressionCoordinator.ForgetPlayer(id);
            // Team markers owned by the departing player are removed outright rather than left to
            // expire.
            activeTeamMarkers.RemoveAll(marker =>
                marker.OwnerPlayerId == id);
            teamMarkerRateLimiter.Remove(id);
            teamMarkerSequences.Remove(id);
            fireRateLimiter.Remove(id);
            animationRateLimiter.Remove(id);
            coinProjectileRateLimiter.Remove(id);
            nailProjectileRateLimiter.Remove(id);
            rocketProjectileRateLimiter.Remove(id);
            worldAudioSync.RemovePlayer(id);
            damageRequestSequences.Remove(id);
            playerVitalsRequestSequences.Remove(id);
            PlayerVitalsRequestAuthority.ForgetPlayer(id);
            damageRequestRateLimiter.Remove(id);
            playerVitalsRateLimiter.Remove(id);
            secretBonusSequences.Remove(id);
            secretBonusRateLimiter.Remove(id);
            doorStateSync.RemovePlayer(id);
            enemyProjectileSync.RemovePlayer(id);
            weaponPickupSync.RemovePlayer(id);
            Logger.LogInfo($"Player left: #{id}");
        }
    }
}
