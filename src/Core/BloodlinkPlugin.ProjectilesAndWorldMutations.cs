/*
 * Turns local projectile launches, animations and health changes into network messages. On the
 * host, it checks and relays the same messages from other players, and it forwards world-mutation,
 * door and recovery calls to sync helpers. The local Notify methods run on the shooter's machine:
 * a client sends a launch request to the host, while the host broadcasts a relay payload tagged
 * with its own player id. The host-side Handle methods check sender freshness, an authorization
 * policy, a per-sender rate limit and, for vitals and traversal, a sequence number, before they
 * act. On a client, damage, heal and super-charge calls for the local player become vitals
 * requests, which the host judges against the sender's snapshot at the tick the request names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Records the animation for replay before anything else, so a host playing alone still
        /// records it. Only then does it decide whether and how to send it.
        /// </summary>
        public void NotifyLocalPlayerAnimation(PlayerAnimationAction action, float speed)
        {
            if (!network.IsConnected || localPlayer == null || localPlayer.dead) return;
            RecordReplayAnimation(network.LocalPlayerId, new PlayerAnimationEvent { Action = action, Speed = speed });
            // A host whose Players collection holds one entry or none has nobody to send to.
            if (network.IsHost && network.Players.Count <= 1) return;
            byte[] payload = PlayerAnimationCodec.Encode(action, speed);
            // Punch is sent reliably whatever the codec reports for it.
            bool reliable = PlayerAnimationCodec.RequiresReliableDelivery(action) || action == PlayerAnimationAction.Punch;
            if (network.IsHost)
            {
                // The host resolves its own punch right away as a slot 0 weapon fire along the
                // camera's aim. It falls back to the body rotation when no camera is reachable.
                if (action == PlayerAnimationAction.Punch) ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent
                {
                    WeaponSlot = 0,
                    AimRotation = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation
                });
                // The relay payload carries the originating player id so receivers know which
                // remote view to animate. The client payload omits it, since the host takes the
                // sender from the transport.
                byte[] relayPayload = PlayerAnimationCodec.EncodeRelay(network.LocalPlayerId, action, speed);
                if (reliable) network.BroadcastReliable(MessageType.PlayerAnimation, relayPayload);
                else network.BroadcastUnreliable(MessageType.PlayerAnimation, relayPayload);
            }
            else if (reliable) network.SendToHost(MessageType.PlayerAnimation, payload);
            else network.SendUnreliableToHost(MessageType.PlayerAnimation, payload);
        }

        public void NotifyLocalParry(NewMovement movement)
        {
            // Only a parry by this client's own movement instance is announced, always at speed 1.
            if (movement != null && movement == localPlayer)
                NotifyLocalPlayerAnimation(PlayerAnimationAction.Parry, 1f);
        }

        /// <summary>
        /// Coins travel reliably in both directions, unlike nails and rockets.
        /// </summary>
        public void NotifyLocalCoinSpawn(Coin coin)
        {
            if (network.IsHost && network.Players.Count <= 1) return;
            if (!network.IsConnected || coin == null || coin.sourceWeapon == null || localPlayer == null || localPlayer.dead) return;
            // Prefers the cached gun and falls back to the GunControl singleton.
            GunControl gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
            // Only coins whose source weapon is the currently held weapon are sent, which filters
            // out coins from any other source.
            if (gun == null || coin.sourceWeapon != gun.currentWeapon || coin.rb == null) return;
            CoinProjectileEvent launch = new CoinProjectileEvent
            {
                WeaponVariation = network.CurrentWeaponVariation,
                Position = coin.transform.position,
                Rotation = coin.transform.rotation,
                Velocity = coin.rb.velocity,
                Gravity = coin.rb.GetGravityDirection() * Physics.gravity.magnitude,
                AngularVelocity = coin.rb.angularVelocity,
            };
            // The host relays directly; a client's request is checked by HandleCoinProjectile on
            // the host before anyone sees it.
            if (network.IsHost)
                network.BroadcastReliable(MessageType.CoinProjectile,
                    CoinProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
            else network.SendToHost(MessageType.CoinProjectile,
                CoinProjectileCodec.EncodeLaunchRequest(launch));
        }

        internal GameObject CreateRemoteSawVisual(uint owner, byte kind, byte variation, Vector3 position, Quaternion rotation)
        {
            RemotePlayerVisual remote;
            // Returns null when the owner has no live remote view.
            return remoteViews.TryGetValue(owner, out remote) && remote != null ?
                remote.CreateSawVisual(kind, variation, position, rotation) : null;
        }

        public void NotifyLocalNailSpawn(Nail nail)
        {
            // Sawblades and chainsaws go to PlayerSawSync before any connection check and never
            // reach the nail message path. Their kind is 4 when heated and 2 otherwise.
            if (nail != null && (nail.sawblade || nail.chainsaw))
            {
                PlayerSawSync.Register(nail, nail.rb, nail.sourceWeapon,
                    nail.heated ? (byte)4 : (byte)2);
                return;
            }
            if (network.IsHost && network.Players.Count <= 1) return;
            if (!network.IsConnected || nail == null || nail.sourceWeapon == null ||
                localPlayer == null || localPlayer.dead || nail.rb == null) return;
            GunControl gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
            // Nails are sent only while weapon slot index 3 is selected.
            if (gun == null || nail.sourceWeapon != gun.currentWeapon || gun.currentSlotIndex != 3) return;
            // The bounds are on squared speed, so a nail is sent only when its speed is between 1
            // and 500 units per second. For example, a velocity of (0, 0, 600) squares to 360000
            // and is dropped.
            if (nail.rb.velocity.sqrMagnitude < 1f || nail.rb.velocity.sqrMagnitude > 250000f) return;
            byte kind = (byte)(nail.chainsaw ? 3 :
                nail.sawblade ? 2 : nail.heated ? 1 : 0);
            NailProjectileEvent launch = new NailProjectileEvent
            {
                WeaponVariation = network.CurrentWeaponVariation,
                VisualKind = kind,
                Position = nail.transform.position,
                Rotation = nail.transform.rotation,
                Velocity = nail.rb.velocity,
                Gravity = nail.rb.useGravity ? Physics.gravity : Vector3.zero,
                AngularVelocity = nail.rb.angularVelocity,
            };
            // Nails go unreliably, because many can be fired in quick succession.
            if (network.IsHost)
                network.BroadcastUnreliable(MessageType.NailProjectile,
                    NailProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
            else network.SendUnreliableToHost(MessageType.NailProjectile,
                NailProjectileCodec.EncodeLaunchRequest(launch));
        }

        public void NotifyLocalRocketSpawn(Grenade rocket)
        {
            if (network.IsHost && network.Players.Count <= 1) return;
            if (!network.IsConnected || rocket == null || !rocket.rocket || rocket.sourceWeapon == null ||
                localPlayer == null || localPlayer.dead || rocket.rb == null) return;
            GunControl gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
            // Rockets, cannonballs and napalm all require slot index 5 and share the rocket
            // message.
            if (gun == null || rocket.sourceWeapon != gun.currentWeapon || gun.currentSlotIndex != 5) return;
            Vector3 velocity = rocket.rb.velocity;
            // A rocket whose rigidbody has no speed yet falls back to its forward axis times
            // rocketSpeed. With a rocketSpeed of 100, the sent speed is 100.
            if (velocity.sqrMagnitude < 1f && rocket.rocketSpeed > 1f)
                velocity = rocket.transform.forward * rocket.rocketSpeed;
            // Caps the speed at 600 units per second (360000 squared).
            if (velocity.sqrMagnitude < 1f || velocity.sqrMagnitude > 360000f) return;
            RocketProjectileEvent launch = new RocketProjectileEvent
            {
                WeaponVariation = network.CurrentWeaponVariation,
                VisualKind = 0,
                Position = rocket.transform.position,
                Rotation = rocket.transform.rotation,
                Velocity = velocity,
                Gravity = rocket.rb.useGravity ? Physics.gravity : Vector3.zero,
                AngularVelocity = rocket.rb.angularVelocity,
            };
            SendRocketProjectile(launch);
        }

        public void NotifyLocalCannonballSpawn(Cannonball cannonball)
        {
            if (network.IsHost && network.Players.Count <= 1) return;
            if (!network.IsConnected || cannonball == null || cannonball.sourceWeapon == null ||
                localPlayer == null || localPlayer.dead) return;
            GunControl gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
            Rigidbody rb = cannonball.GetComponent<Rigidbody>();
            if (gun == null || rb == null || cannonball.sourceWeapon != gun.currentWeapon ||
                gun.currentSlotIndex != 5) return;
            if (rb.velocity.sqrMagnitude < 1f || rb.velocity.sqrMagnitude > 360000f) return;
            RocketProjectileEvent launch = new RocketProjectileEvent
            {
                WeaponVariation = network.CurrentWeaponVariation,
                VisualKind = 1,
                Position = cannonball.transform.position,
                Rotation = cannonball.transform.rotation,
                Velocity = rb.velocity,
                Gravity = rb.useGravity ? Physics.gravity : Vector3.zero,
                AngularVelocity = rb.angularVelocity,
            };
            SendRocketProjectile(launch);
        }

        public void NotifyLocalNapalmSpawn(GasolineProjectile napalm)
        {
            if (network.IsHost && network.Players.Count <= 1) return;
            if (!network.IsConnected || napalm == null || localPlayer == null || localPlayer.dead) return;
            GunControl gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
            Rigidbody rb = napalm.GetComponent<Rigidbody>();
            // Napalm has no sourceWeapon check. The held weapon is instead matched by name through
            // DamageRequestPolicy.
            if (gun == null || rb == null || gun.currentSlotIndex != 5 ||
                !DamageRequestPolicy.IsSelectedWeapon("RocketLauncher",
                    gun.currentWeapon != null ? gun.currentWeapon.name : string.Empty)) return;
            if (rb.velocity.sqrMagnitude < 1f || rb.velocity.sqrMagnitude > 360000f) return;
            RocketProjectileEvent launch = new RocketProjectileEvent
            {
                WeaponVariation = network.CurrentWeaponVariation,
                VisualKind = 2,
                Position = napalm.transform.position,
                Rotation = napalm.transform.rotation,
                Velocity = rb.velocity,
                Gravity = rb.useGravity ? Physics.gravity : Vector3.zero,
                AngularVelocity = rb.angularVelocity,
            };
            SendRocketProjectile(launch);
        }

        private void SendRocketProjectile(RocketProjectileEvent launch)
        {
            // Shared by all three rocket-message kinds: the host relays with its own id, and a
            // client sends a launch request.
            if (network.IsHost)
                network.BroadcastUnreliable(MessageType.RocketProjectile,
                    RocketProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
            else network.SendUnreliableToHost(MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeLaunchRequest(launch));
        }

        private void HandleCoinProjectile(uint senderId, byte[] payload)
        {
            // Rejects sender id 0 and any sender whose latest snapshot is older than 0.5 seconds.
            if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.50f)) return;
            PlayerSnapshot ownerSnapshot;
            if (!network.Players.TryGetValue(senderId, out ownerSnapshot)) return;
            CoinProjectileEvent coin = CoinProjectileCodec.DecodeLaunchRequest(payload);
            // The rate limiter is consulted only after authorization passes, so rejected launches
            // use up no quota.
            if (!CoinProjectilePolicy.IsAuthorizedLaunch(ownerSnapshot, coin) ||
                !coinProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            // The owner is set from the transport sender, overriding whatever the decoded payload
            // held.
            coin.OwnerPlayerId = senderId;
            network.BroadcastReliable(MessageType.CoinProjectile,
                CoinProjectileCodec.EncodeRelay(senderId, coin));
            // The host also plays the visual itself after relaying.
            PlayRemoteCoinProjectile(coin);
        }

        private void HandleNailProjectile(uint senderId, byte[] payload)
        {
            // Same gate order as the coin handler, but the relay goes out unreliably.
            if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.50f)) return;
            PlayerSnapshot ownerSnapshot;
            if (!network.Players.TryGetValue(senderId, out ownerSnapshot)) return;
            NailProjectileEvent nail = NailProjectileCodec.DecodeLaunchRequest(payload);
            if (!NailProjectilePolicy.IsAuthorizedLaunch(ownerSnapshot, nail) ||
                !nailProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            nail.OwnerPlayerId = senderId;
            network.BroadcastUnreliable(MessageType.NailProjectile,
                NailProjectileCodec.EncodeRelay(senderId, nail));
            PlayRemoteNailProjectile(nail);
        }

        private void HandleRocketProjectile(uint senderId, byte[] payload)
        {
            // Same gate order as the coin handler, with the rocket-specific policy and limiter.
            if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.50f)) return;
            PlayerSnapshot ownerSnapshot;
            if (!network.Players.TryGetValue(senderId, out ownerSnapshot)) return;
            RocketProjectileEvent rocket = RocketProjectileCodec.DecodeLaunchRequest(payload);
            if (!RocketProjectilePolicy.IsAuthorizedLaunch(ownerSnapshot, rocket) ||
                !rocketProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
            rocket.OwnerPlayerId = senderId;
            network.BroadcastUnreliable(MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeRelay(senderId, rocket));
            PlayRemoteRocketProjectile(rocket);
        }

        private void PlayRemoteCoinProjectile(CoinProjectileEvent coin)
        {
            RemotePlayerVisual remote;
            // Silently does nothing when the event is null or its owner has no remote view.
            if (coin != null && remoteViews.TryGetValue(coin.OwnerPlayerId, out remote) && remote != null)
                remote.PlayCoinProjectile(coin);
        }

        private void PlayRemoteNailProjectile(NailProjectileEvent projectile)
        {
            RemotePlayerVisual remote;
            if (projectile != null && remoteViews.TryGetValue(projectile.OwnerPlayerId, out remote) && remote != null)
                remote.PlayNailProjectile(projectile);
        }

        private void PlayRemoteRocketProjectile(RocketProjectileEvent projectile)
        {
            RemotePlayerVisual remote;
            if (projectile != null && remoteViews.TryGetValue(projectile.OwnerPlayerId, out remote) && remote != null)
                remote.PlayRocketProjectile(projectile);
        }

        /// <summary>
        /// One-line forwards to the world, scene, pickup and door sync helpers, passing the network
        /// where they need it.
        /// </summary>
        internal DoorStateSync DoorStateSync { get { return doorStateSync; } }
        internal WorldMutation CaptureBreakableMutation(Breakable target, float strength) { return worldObjectSync.CaptureBreakable(target, strength); }
        internal WorldMutation CaptureGlassMutation(Glass target) { return worldObjectSync.CaptureGlass(target); }
        internal void CommitCapturedWorldMutation(WorldMutation mutation) { worldObjectSync.CommitHostMutation(mutation, network); }
        internal SceneObjectState CaptureSceneObjectState(GameObject target, SceneObjectOperation operation, bool active, float delay = 0f) { return sceneObjectStateSync.Capture(target, operation, active, delay); }
        internal SceneObjectState CaptureSceneObjectComponent(Component target, float delay = 0f) { return sceneObjectStateSync.CaptureComponent(target, delay); }
        internal bool RoutePropForce(Rigidbody body, Vector3 value, Vector3 point, ForceMode mode, PropForceAction action) { return sceneObjectStateSync.RouteForce(body, value, point, mode, action, network); }
        internal void CommitSceneObjectState(SceneObjectState state) { sceneObjectStateSync.CommitLocal(state, network); }
        internal bool ShouldActivateWeaponPickup(WeaponPickUp pickup) { return weaponPickupSync.ShouldActivate(network, pickup); }
        internal bool ShouldActivateAlternatePickup(AltPickUp pickup) { return weaponPickupSync.ShouldActivate(network, pickup); }
        internal void RequestDoorOpen(Door door, bool enemy, bool skull) { doorStateSync.RequestOpen(network, door, enemy, skull); }
        internal void BroadcastDoorMutation(Door door, DoorMutation mutation, bool enemy = false, bool skull = false, bool force = false) { doorStateSync.BroadcastMutation(network, door, mutation, enemy, skull, force); }
        private void HandleDoorOpenRequest(uint senderId, byte[] payload)
        {
            Door door; bool enemy, skull;
            // The door opens for the requesting player only when the door helper accepts the
            // request and resolves the door.
            if (doorStateSync.TryGetOpenRequest(senderId, payload, network, out door, out enemy, out skull))
                RoomStreaming.OpenForPlayer(door, senderId, enemy, skull);
        }
        public void RequestEnemyProjectileParry(Projectile projectile)
        {
            // Only connected clients request enemy-projectile parries; the host returns at once.
            if (!network.IsConnected || network.IsHost) return;
            enemyProjectileSync.RequestParry(projectile, network);
        }
        public void NotifyEnemyExplosion(Explosion explosion) { enemyExplosionSync.Broadcast(network, explosion); }
        /// <summary>
        /// On a connected host in cooperative mode, divides the damage multiplier by a divisor that
        /// grows with player count. Mode 1 uses 0.35 per extra player and any higher mode uses
        /// 0.65.
        /// </summary>
        public void ScaleEnemyDamageForCoop(ref float multiplier)
        {
            if (!network.IsHost || !network.IsConnected || CooperativeMode <= 0) return;
            // Player count is clamped to 1–4, so six players scale the same as four.
            int players = Mathf.Clamp(network.Players.Count, 1, 4);
            float reduction = CooperativeMode == 1 ? 0.35f : 0.65f;
            // Worked example: mode 1 with 3 players gives a divisor of 1 + 0.35 × 2 = 1.7, so a
            // multiplier of 1 becomes about 0.588. Mode 2 with 4 players gives 2.95.
            float divisor = 1f + reduction * (players - 1);
            multiplier /= divisor;
        }

        public bool InterceptLocalPlayerDamage(NewMovement movement, int damage, bool invincible, bool ignoreInvincibility)
        {
            // With slash god active, the local player always gets true, before any connection or
            // host check.
            if (movement == localPlayer && HasSlashGod(network.LocalPlayerId)) return true;
            // Returns false for the host, when not connected, for other movements, and while
            // applyingAuthoritativeVitals is set.
            if (movement != localPlayer || !network.IsConnected || network.IsHost || applyingAuthoritativeVitals) return false;
            // Returns false with no request for dead players, for non-positive damage, and for an
            // invincible player on layer 15 unless invincibility is ignored.
            if (movement.dead || damage <= 0 ||
                (invincible && movement.gameObject.layer == 15 && !ignoreInvincibility)) return false;
            // A single request carries at most 200 damage.
            return SendLocalVitalsRequest(PlayerVitalsAction.Damage, Math.Min(200, damage));
        }

        public bool InterceptLocalPlayerHeal(NewMovement movement, int health)
        {
            if (movement != localPlayer || !network.IsConnected || network.IsHost || applyingAuthoritativeVitals) return false;
            if (movement.dead || health <= 0) return false;
            // A single heal request carries at most 1000.
            return SendLocalVitalsRequest(PlayerVitalsAction.Heal, Math.Min(1000, health));
        }

        public bool InterceptLocalPlayerSuperCharge(NewMovement movement)
        {
            if (movement != localPlayer || !network.IsConnected || network.IsHost || applyingAuthoritativeVitals) return false;
            if (movement.dead) return false;
            // A super charge is sent as a 200-point heal request.
            return SendLocalVitalsRequest(PlayerVitalsAction.Heal, 200);
        }

        private bool SendLocalVitalsRequest(PlayerVitalsAction action, int amount)
        {
            // The sequence skips 0 when the increment wraps, so 0 is never sent.
            nextPlayerVitalsRequestSequence++;
            if (nextPlayerVitalsRequestSequence == 0) nextPlayerVitalsRequestSequence = 1;
            byte[] payload;
            try
            {
                payload = PlayerVitalsRequestCodec.Encode(nextPlayerVitalsRequestSequence, network.LocalSnapshotTick, action, amount);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An encoder range failure sends nothing and reports false.
                return false;
            }
            return network.SendToHost(MessageType.PlayerVitalsRequest, payload);
        }

        private void HandleTraversalClaim(uint senderId, byte[] payload)
        {
            PlayerSnapshot sender;
            // The sender must be known, alive by both health and movement flags, and have a
            // snapshot newer than 1.5 seconds.
            if (senderId == 0 || !network.Players.TryGetValue(senderId, out sender) || sender == null || sender.Health == 0 ||
                (sender.MovementFlags & PlayerMovementFlags.Dead) != 0 || !network.HasFreshPlayerSnapshot(senderId, 1.5f)) return;
            TraversalClaim claim;
            // Malformed payloads are dropped without applying anything.
            try { claim = TraversalClaimCodec.Decode(payload); } catch (InvalidDataException) { return; }
            // The rate limit is checked before the sequence, so a rate-limited claim does not
            // advance the accepted sequence.
            if (!traversalClaimRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                !traversalClaimSequences.TryAccept(senderId, claim.Sequence)) return;
            Vector3 before = new Vector3(claim.BeforeX, claim.BeforeY, claim.BeforeZ);
            Vector3 after = new Vector3(claim.AfterX, claim.AfterY, claim.AfterZ);
            // The start or end point must lie within 15 units (225 squared) of the sender's last
            // known position.
            if (!((sender.Position - before).sqrMagnitude <= 225f ||
                (sender.Position - after).sqrMagnitude <= 225f)) return;
            if (!NativeTraversalAuthority.ValidateTraversalClaim(claim, sender)) return;
            Quaternion rotation = new Quaternion(claim.AfterQx, claim.AfterQy, claim.AfterQz, claim.AfterQw);
            // Only after native validation does the host move the sender to the claimed end pose
            // and velocity.
            network.ApplyAuthorizedTraversal(senderId, after, rotation,
                new Vector3(claim.VelocityX, claim.VelocityY, claim.VelocityZ));
        }

        private void HandlePlayerVitalsRequest(uint senderId, byte[] payload)
        {
            // The sender's current snapshot must be newer than 0.5 seconds.
            if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f)) return;
            PlayerSnapshot currentSender;
            if (!network.Players.TryGetValue(senderId, out currentSender) || currentSender == null) return;
            PlayerVitalsRequest request = PlayerVitalsRequestCodec.Decode(payload);
            PlayerSnapshot vantage;
            // The request is judged against the sender's snapshot at the tick it names, passing 15
            // to the lookup. If no such snapshot is found, the request is dropped.
            if (!network.TryGetPlayerSnapshotAtTick(senderId, request.SnapshotTick, 15, out vantage) ||
                vantage == null) return;
            bool currentDead = (currentSender.MovementFlags & PlayerMovementFlags.Dead) != 0;
            bool vantageDead = (vantage.MovementFlags & PlayerMovementFlags.Dead) != 0;
            // A respawn needs a game mode that allows manual respawn and no party restart or
            // reload from start in progress. The sender must be dead both now and at the named
            // tick.
            if (request.Action == PlayerVitalsAction.Respawn)
            {
                if (!CoopDeathPolicy.AllowsManualRespawn(SelectedGameMode) ||
                    partyRestartInProgress || partyReloadFromStart) return;
                if (!currentDead || !vantageDead ||
                    !playerVitalsRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                    !playerVitalsRequestSequences.TryAccept(senderId, request.Sequence)) return;
                // Restores maximum health and clears the dead state.
                network.SetAuthoritativePlayerVitals(senderId, network.MaximumPlayerHealth, false);
                Logger.LogInfo("Authorized spectator respawn for player " + senderId + ".");
                return;
            }
            // A damage or heal request is dropped if the sender is dead now or at the named tick.
            // A heal is also dropped if the sender was already at maximum health then.
            if (currentDead || vantageDead ||
                (request.Action == PlayerVitalsAction.Heal &&
                    vantage.Health >= network.MaximumPlayerHealth)) return;
            // The rate limit and sequence are checked only after the state checks, so an invalid
            // request consumes neither.
            if (!playerVitalsRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                !playerVitalsRequestSequences.TryAccept(senderId, request.Sequence)) return;

            // The authorized amount can be less than requested; zero or less ends the request.
            int authorized = PlayerVitalsRequestAuthority.GetAuthorizedAmount(
                network, vantage, request);
            if (authorized <= 0) return;
            if (request.Action == PlayerVitalsAction.Heal)
                PlayerVitalsRequestAuthority.RecordAcceptedHeal(senderId, vantage.Position);
            // The change applies to current health, not to the health at the named tick. For
            // example, current 80 with 30 authorized damage gives 50, and current 80 with a 50
            // heal and maximum 100 gives 100.
            int health = request.Action == PlayerVitalsAction.Damage
                ? Math.Max(0, currentSender.Health - authorized)
                : Math.Min(network.MaximumPlayerHealth, currentSender.Health + authorized);
            // Reaching 0 marks the sender dead.
            network.SetAuthoritativePlayerVitals(senderId, (ushort)health, health == 0);
        }

        private void RequestSpectatorRespawn()
        {
            // Runs only for a dead local player while connected, in a mode that allows manual
            // respawn, and with no party restart or reload from start pending.
            if (localPlayer == null || !localPlayer.dead || !network.IsConnected ||
                !CoopDeathPolicy.AllowsManualRespawn(SelectedGameMode) ||
                partyRestartInProgress || partyReloadFromStart) return;
            if (!network.IsHost)
            {
                // A client asks the host with a Respawn request, whose amount of 1 is only a
                // placeholder for the encoder. The status text is set only if the send succeeds.
                if (SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1)) status = "Respawn requested from host.";
                return;
            }

            // The host respawns itself directly, sets health to the maximum, zeroes velocity, then
            // publishes its vitals.
            localPlayer.Respawn();
            localPlayer.hp = network.MaximumPlayerHealth;
            if (localPlayer.rb != null) localPlayer.rb.velocity = Vector3.zero;
            network.SetAuthoritativePlayerVitals(network.LocalPlayerId, network.MaximumPlayerHealth, false);
            Logger.LogInfo("Host respawned from spectator mode.");
        }

        internal bool InterceptNativeCheckpointRespawn()
        {
            // Returns false when not connected, when there is no local player, or during a party
            // native reset.
            if (!network.IsConnected || localPlayer == null || partyNativeReset) return false;
            // In normal coop, or while a party restart runs, returns true without doing anything
            // else.
            if (IsNormalCoop || partyRestartInProgress) return true;
            if (localPlayer.dead) RequestSpectatorRespawn();
            else if (!LevelExitCoordinator.IsExiting && !SceneLoadPatch.IsTransitionInProgress)
            {
                // An alive client asks for manual encounter recovery instead of moving itself.
                if (!network.IsHost)
                {
                    EncounterRecovery.RequestManual(this);
                    return true;
                }
                Vector3 encounterSpawn;
                // The host tries an encounter spawn first. Next it tries the current checkpoint,
                // raised 1.25 units. Last it uses the last safe position, if one was recorded.
                if (EncounterRecovery.TryGetSpawn(this, out encounterSpawn))
                    RecoverToEncounterPosition(encounterSpawn);
                else
                {
                    CheckPoint current = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
                    if (current != null)
                        RecoverLocalPlayer(current.transform.position + Vector3.up * 1.25f,
                            current.transform.rotation, "checkpoint recovery");
                    else if (hasLastSafePlayerPosition)
                        RecoverLocalPlayer(lastSafePlayerPosition, lastSafePlayerRotation, "manual recovery");
                }
            }
            // Once past the first guard, always returns true, even when it is exiting or
            // mid-transition and nothing was done.
            return true;
        }

        internal bool InterceptDeathRestart()
        {
            // During a party native reset, returns false before any other check.
            if (partyNativeReset) return false;
            // While connected in normal coop or during a party restart, returns true without
            // respawning.
            if (network.IsConnected && (IsNormalCoop || partyRestartInProgress)) return true;
            if (!network.IsConnected || localPlayer == null || !localPlayer.dead) return false;
            // A dead, connected local player goes through spectator respawn instead.
            RequestSpectatorRespawn();
            return true;
        }

    }
}
