/*
 * Carries the local player's weapon projectiles, vitals changes and respawns over the co-op
 * session, and checks and relays the same events when they come from other players. On a client,
 * local events become requests sent to the host. On the host they are applied or broadcast
 * directly. The host's handlers accept a remote request only after checking that the sender has a
 * fresh snapshot, that a policy or authority check passes and that a per-sender rate limiter
 * allows it. The flag applyingAuthoritativeVitals is shared by the vitals methods. While
 * host-decided health is being applied locally, that flag stops the resulting damage and heal
 * calls from being sent back out as new requests.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Levels;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Reports a nail the local player just fired. The host broadcasts it to the session with its
    /// own id, and a client asks the host to relay it. The nail is dropped when its source weapon
    /// is not the current weapon in slot index 3, or when its speed is below 1 or above 500 (the
    /// squared bounds are 1 and 250000).
    /// </summary>
    public void NotifyLocalNailSpawn(Nail nail)
    {
        if (!network.IsConnected || nail == null || nail.sourceWeapon == null || localPlayer == null || localPlayer.dead || nail.rb == null)
        {
            return;
        }
        GunControl gunControl = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
        if (gunControl == null || nail.sourceWeapon != gunControl.currentWeapon || gunControl.currentSlotIndex != 3)
        {
            return;
        }
        if (nail.rb.velocity.sqrMagnitude < 1f ||
            nail.rb.velocity.sqrMagnitude > 250000f)
        {
            return;
        }

        // The checks run in priority order, so a nail that is both a sawblade and heated is sent
        // as kind 2. Kind 0 is sent only when none of the three flags is set.
        byte visualKind = (byte)(nail.chainsaw ? 3 :
            nail.sawblade ? 2 : nail.heated ? 1 :
            0);
        var launch = new NailProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation, VisualKind = visualKind,
            Position = nail.transform.position, Rotation = nail.transform.rotation,
            Velocity = nail.rb.velocity, Gravity = nail.rb.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = nail.rb.angularVelocity
        };
        if (network.IsHost)
        {
            network.BroadcastUnreliable(MessageType.NailProjectile,
                NailProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
        }
        else
        {
            network.SendUnreliableToHost(MessageType.NailProjectile,
                NailProjectileCodec.EncodeLaunchRequest(launch));
        }
    }

    /// <summary>
    /// Reports a local rocket, using the same slot index 5 and ownership checks as cannonballs. It
    /// sends through the shared rocket message with VisualKind 0.
    /// </summary>
    public void NotifyLocalRocketSpawn(Grenade rocket)
    {
        if (!network.IsConnected || rocket == null || !rocket.rocket || rocket.sourceWeapon == null ||
            localPlayer == null || localPlayer.dead || rocket.rb == null)
        {
            return;
        }
        GunControl gunControl = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
        if (gunControl == null || rocket.sourceWeapon != gunControl.currentWeapon || gunControl.currentSlotIndex != 5)
        {
            return;
        }

        // A rocket whose body is not yet moving gets its velocity from forward times rocketSpeed.
        // For example, a rocketSpeed of 100 gives speed 100, so the squared value is 10000 and
        // passes the 1..360000 bounds (speed 1 to 600).
        Vector3 velocity = rocket.rb.velocity;
        if (velocity.sqrMagnitude < 1f && rocket.rocketSpeed > 1f)
        {
            velocity = rocket.transform.forward * rocket.rocketSpeed;
        }
        if (velocity.sqrMagnitude < 1f || velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = 0,
            Position = rocket.transform.position,
            Rotation = rocket.transform.rotation,
            Velocity = velocity,
            Gravity = rocket.rb.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rocket.rb.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Cannonballs reuse the rocket event with VisualKind 1. Their Rigidbody is fetched with
    /// GetComponent, and a missing body drops the event.
    /// </summary>
    public void NotifyLocalCannonballSpawn(Cannonball cannonball)
    {
        if (!network.IsConnected || cannonball == null || cannonball.sourceWeapon == null ||
            localPlayer == null || localPlayer.dead)
        {
            return;
        }

        GunControl gunControl = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
        Rigidbody rigidbody = cannonball.GetComponent<Rigidbody>();
        if (gunControl == null || rigidbody == null || cannonball.sourceWeapon != gunControl.currentWeapon ||
            gunControl.currentSlotIndex != 5)
        {
            return;
        }

        if (rigidbody.velocity.sqrMagnitude < 1f ||
            rigidbody.velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = 1,
            Position = cannonball.transform.position,
            Rotation = cannonball.transform.rotation,
            Velocity = rigidbody.velocity,
            Gravity = rigidbody.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rigidbody.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Napalm also goes out as a rocket event, with VisualKind 2. It has no sourceWeapon check.
    /// Instead the current weapon's name must pass the RocketLauncher selection check while slot
    /// index 5 is selected. A null current weapon is checked by an empty name.
    /// </summary>
    public void NotifyLocalNapalmSpawn(GasolineProjectile napalm)
    {
        if (!network.IsConnected || napalm == null || localPlayer == null || localPlayer.dead)
        {
            return;
        }

        GunControl gunControl = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
        Rigidbody rigidbody = napalm.GetComponent<Rigidbody>();
        if (gunControl == null || rigidbody == null || gunControl.currentSlotIndex != 5 ||
            !DamageRequestPolicy.IsSelectedWeapon("RocketLauncher",
                gunControl.currentWeapon != null ? gunControl.currentWeapon.name : string.Empty))
        {
            return;
        }

        if (rigidbody.velocity.sqrMagnitude < 1f ||
            rigidbody.velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = 2,
            Position = napalm.transform.position,
            Rotation = napalm.transform.rotation,
            Velocity = rigidbody.velocity,
            Gravity = rigidbody.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rigidbody.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Host and client differ only in the path. The host stamps its own LocalPlayerId and
    /// broadcasts the relay form at once. A client sends only the launch request, and
    /// HandleRocketProjectile on the host adds the sender id before relaying.
    /// </summary>
    private void SendRocketProjectile(RocketProjectileEvent launch)
    {
        if (network.IsHost)
        {
            network.BroadcastUnreliable(MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
        }
        else
        {
            network.SendUnreliableToHost(MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeLaunchRequest(launch));
        }
    }

    /// <summary>
    /// Runs on the host for a coin launch request from a client. Sender id 0 is rejected. So is a
    /// sender whose latest snapshot is not fresh within 0.5 or who has no entry in Players.
    /// </summary>
    private void HandleCoinProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }
        if (!network.Players.TryGetValue(senderId, out var snapshot))
        {
            return;
        }
        var coin = CoinProjectileCodec.DecodeLaunchRequest(payload);
        // The rate limiter is consulted only after the policy accepts, because the || stops early.
        // A rejected launch therefore never uses up the sender's rate budget.
        if (!CoinProjectilePolicy.IsAuthorizedLaunch(snapshot, coin) ||
            !coinProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }
        // Coins are relayed reliably, while nails and rockets go out unreliably.
        network.BroadcastReliable(MessageType.CoinProjectile,
            CoinProjectileCodec.EncodeRelay(senderId, coin));
    }
    /// <summary>
    /// Follows the same steps as coins: fresh-snapshot and player lookup, decode, policy check,
    /// then the per-sender nail limiter. An accepted nail is broadcast unreliably with the sender's
    /// id attached.
    /// </summary>
    private void HandleNailProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }
        if (!network.Players.TryGetValue(senderId, out var snapshot))
        {
            return;
        }
        var nail = NailProjectileCodec.DecodeLaunchRequest(payload);
        if (!NailProjectilePolicy.IsAuthorizedLaunch(snapshot, nail) ||
            !nailProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }
        network.BroadcastUnreliable(MessageType.NailProjectile,
            NailProjectileCodec.EncodeRelay(senderId, nail));
    }

    /// <summary>
    /// Handles rocket, cannonball and napalm requests, since all three share this message.
    /// Authorization is done by RocketProjectilePolicy against the sender's current snapshot.
    /// </summary>
    private void HandleRocketProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }
        if (!network.Players.TryGetValue(senderId, out var snapshot))
        {
            return;
        }
        var launch = RocketProjectileCodec.DecodeLaunchRequest(payload);
        if (!RocketProjectilePolicy.IsAuthorizedLaunch(snapshot, launch) ||
            !rocketProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        network.BroadcastUnreliable(MessageType.RocketProjectile,
            RocketProjectileCodec.EncodeRelay(senderId, launch));
    }

    /// <summary>
    /// Plays a relayed coin on the owner's remote view. A null event, an owner with no view, or a
    /// null view entry is ignored without error.
    /// </summary>
    private void PlayRemoteCoinProjectile(CoinProjectileEvent coin)
    {
        if (coin != null && remoteViews.TryGetValue(coin.OwnerPlayerId, out RemotePlayerVisual visual) && visual != null)
        {
            visual.PlayCoinProjectile(coin);
        }
    }

    private void PlayRemoteNailProjectile(NailProjectileEvent projectile)
    {
        if (projectile != null && remoteViews.TryGetValue(projectile.OwnerPlayerId, out RemotePlayerVisual visual) && visual != null)
        {
            visual.PlayNailProjectile(projectile);
        }
    }

    private void PlayRemoteRocketProjectile(RocketProjectileEvent projectile)
    {
        if (projectile != null && remoteViews.TryGetValue(projectile.OwnerPlayerId, out RemotePlayerVisual visual) && visual != null)
        {
            visual.PlayRocketProjectile(projectile);
        }
    }

    internal DoorStateSync DoorStateSync => doorStateSync;

    /// <summary>
    /// Capture and commit come in pairs. A mutation is captured from the target first, then passed
    /// to CommitCapturedWorldMutation, which hands it to worldObjectSync together with the network
    /// for the host commit.
    /// </summary>
    internal WorldMutation CaptureBreakableMutation(Breakable target, float strength)
    {
        return worldObjectSync.CaptureBreakable(target, strength);
    }

    internal WorldMutation CaptureGlassMutation(Glass target)
    {
        return worldObjectSync.CaptureGlass(target);
    }

    internal void CommitCapturedWorldMutation(WorldMutation mutation)
    {
        worldObjectSync.CommitHostMutation(mutation, network);
    }

    /// <summary>
    /// The operation and active state are recorded along with the target. The optional delay
    /// defaults to zero.
    /// </summary>
    internal SceneObjectState CaptureSceneObjectState(
        GameObject target, SceneObjectOperation operation, bool active, float delay = 0f)
    {
        return sceneObjectStateSync.Capture(target, operation, active, delay);
    }

    internal SceneObjectState CaptureSceneObjectComponent(Component target, float delay = 0f)
    {
        return sceneObjectStateSync.CaptureComponent(target, delay);
    }

    internal void CommitSceneObjectState(SceneObjectState state)
    {
        sceneObjectStateSync.CommitLocal(state, network);
    }

    /// <summary>
    /// Both pickup kinds go to the same weaponPickupSync.ShouldActivate overload set. The network
    /// is passed so the decision can take the session role into account.
    /// </summary>
    internal bool ShouldActivateWeaponPickup(WeaponPickUp pickup)
    {
        return weaponPickupSync.ShouldActivate(network, pickup);
    }

    internal bool ShouldActivateAlternatePickup(AltPickUp pickup)
    {
        return weaponPickupSync.ShouldActivate(network, pickup);
    }

    internal void RequestDoorOpen(Door door, bool enemy, bool skull)
    {
        doorStateSync.RequestOpen(network, door, enemy, skull);
    }

    internal void BroadcastDoorMutation(
        Door door, DoorMutation mutation, bool enemy = false, bool skull = false, bool force = false)
    {
        doorStateSync.BroadcastMutation(network, door, mutation, enemy, skull, force);
    }

    /// <summary>
    /// The door opens only when doorStateSync accepts the request and hands back the door and its
    /// flags. A rejected or undecodable request leaves every door untouched.
    /// </summary>
    private void HandleDoorOpenRequest(uint senderId, byte[] payload)
    {
        if (doorStateSync.TryGetOpenRequest(senderId, payload, network, out Door door,
                out bool enemy, out bool skullPuzzle))
        {
            door.Open(enemy, skullPuzzle);
        }
    }

    /// <summary>
    /// Only a connected client sends parry requests. The host and offline play return at once.
    /// </summary>
    public void RequestEnemyProjectileParry(Projectile projectile)
    {
        if (!network.IsConnected || network.IsHost)
        {
            return;
        }
        enemyProjectileSync.RequestParry(projectile, network);
    }

    public void NotifyEnemyExplosion(Explosion explosion)
    {
        enemyExplosionSync.Broadcast(network, explosion);
    }

    /// <summary>
    /// Runs on the host only, with a positive CooperativeMode. The incoming multiplier is divided
    /// by 1 plus a per-player increase for each player beyond the first. Any mode other than 1 uses
    /// 0.65.
    /// </summary>
    public void ScaleEnemyDamageForCoop(ref float multiplier)
    {
        if (!network.IsHost || !network.IsConnected || CooperativeMode <= 0) return;

        // The player count is clamped to 1..4, so a fifth player adds no more scaling. For
        // example, mode 1 with 3 players gives 1 + 0.35 × 2 = 1.7, and a multiplier of 1 becomes
        // about 0.588.
        int playerCount = Mathf.Clamp(network.Players.Count, 1, 4);
        float perPlayerIncrease = CooperativeMode == 1 ? 0.35f : 0.65f;
        float totalIncrease = 1f + perPlayerIncrease * (playerCount - 1);
        multiplier /= totalIncrease;
    }

    /// <summary>
    /// On a connected client, damage to the local player is turned into a host request rather than
    /// applied. A true result means the request was sent. False means it was left unhandled here,
    /// which happens on the host, offline, or while host-decided vitals are being applied.
    /// </summary>
    public bool InterceptLocalPlayerDamage(
        NewMovement movement, int damage, bool invincible, bool ignoreInvincibility)
    {
        if (movement != localPlayer || !network.IsConnected || network.IsHost ||
            applyingAuthoritativeVitals)
        {
            return false;
        }

        // Requests are not sent for a dead player or for zero or negative damage. They are also
        // skipped for invincible hits when the object is on layer 15, unless ignoreInvincibility
        // is set.
        if (movement.dead || damage <= 0 ||
            (invincible && movement.gameObject.layer == 15 && !ignoreInvincibility))
        {
            return false;
        }

        // The requested damage is capped at 200 per request.
        return SendLocalVitalsRequest(
            PlayerVitalsAction.Damage, Math.Min(200, damage));
    }

    public bool InterceptLocalPlayerHeal(NewMovement movement, int health)
    {
        if (movement != localPlayer || !network.IsConnected || network.IsHost ||
            applyingAuthoritativeVitals)
        {
            return false;
        }

        if (movement.dead || health <= 0)
        {
            return false;
        }

        // Heal requests are capped at 1000. The host still limits the final health to
        // MaximumPlayerHealth.
        return SendLocalVitalsRequest(
            PlayerVitalsAction.Heal, Math.Min(1000, health));
    }

    public bool InterceptLocalPlayerSuperCharge(NewMovement movement)
    {
        if (movement != localPlayer || !network.IsConnected || network.IsHost ||
            applyingAuthoritativeVitals)
        {
            return false;
        }

        if (movement.dead)
        {
            return false;
        }

        // A super charge is sent as an ordinary heal of 200, because the request codec has no
        // separate action for it.
        return SendLocalVitalsRequest(
            PlayerVitalsAction.Heal, 200);
    }

    /// <summary>
    /// Stamps each request with a per-client sequence and the current local snapshot tick. The host
    /// uses the tick to judge the request against the player's state at that moment.
    /// </summary>
    private bool SendLocalVitalsRequest(PlayerVitalsAction action, int amount)
    {
        nextPlayerVitalsRequestSequence++;
        // A value of zero is moved to 1 after the increment, so a sent sequence is never zero,
        // including after the counter wraps.
        if (nextPlayerVitalsRequestSequence == 0)
        {
            nextPlayerVitalsRequestSequence = 1;
        }

        byte[] data;
        try
        {
            // An amount the codec rejects makes the method return false without sending. The
            // sequence number already taken is not reused.
            data = PlayerVitalsRequestCodec.Encode(
                nextPlayerVitalsRequestSequence, network.LocalSnapshotTick, action, amount);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        return network.SendToHost(MessageType.PlayerVitalsRequest, data);
    }

    /// <summary>
    /// Runs on the host to decide a client's damage, heal or respawn request. It needs two
    /// snapshots: the sender's latest one, and the one at the tick written into the request, found
    /// with a tolerance of 15.
    /// </summary>
    private void HandlePlayerVitalsRequest(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f) ||
            !network.Players.TryGetValue(senderId, out PlayerSnapshot snapshot) || snapshot == null)
        {
            return;
        }

        PlayerVitalsRequest request = PlayerVitalsRequestCodec.Decode(payload);
        if (!network.TryGetPlayerSnapshotAtTick(
                senderId, request.SnapshotTick,
                15,
                out PlayerSnapshot hitboxSnapshot) || hitboxSnapshot == null)
        {
            return;
        }

        // Bit 4 of MovementFlags is read as the dead flag, both in the latest snapshot and in the
        // one at the request tick.
        bool dead = (snapshot.MovementFlags & 4) != 0;
        bool hitboxDead = (hitboxSnapshot.MovementFlags &
            4) != 0;
        // A respawn is allowed only when the player is dead in both snapshots and passes both the
        // rate limiter and the sequence check. The host then sets full health and alive, and the
        // client does not apply anything locally until that update arrives.
        if (request.Action == PlayerVitalsAction.Respawn)
        {
            if (!dead || !hitboxDead ||
                !playerVitalsRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
                !playerVitalsRequestSequences.TryAccept(senderId, request.Sequence))
            {
                return;
            }

            network.SetAuthoritativePlayerVitals(
                senderId, network.MaximumPlayerHealth, false);
            Logger.LogInfo($"Authorized spectator respawn for player {senderId}.");
            return;
        }

        // Damage and heal need the player alive in both snapshots. A heal is also refused when
        // health at the request tick is already at or above the maximum.
        if (dead || hitboxDead ||
            (request.Action == PlayerVitalsAction.Heal &&
             hitboxSnapshot.Health >= network.MaximumPlayerHealth))
        {
            return;
        }

        // The rate and sequence checks run before the amount is worked out. A request later cut to
        // zero has still used up its rate slot and its sequence.
        if (!playerVitalsRateLimiter.TryAccept(senderId, Time.unscaledTime) ||
            !playerVitalsRequestSequences.TryAccept(senderId, request.Sequence))
        {
            return;
        }

        int acceptedAmount = PlayerVitalsRequestAuthority.GetAuthorizedAmount(
            network, hitboxSnapshot, request);
        if (acceptedAmount <= 0)
        {
            return;
        }
        if (request.Action == PlayerVitalsAction.Heal)
        {
            PlayerVitalsRequestAuthority.RecordAcceptedHeal(
                senderId, hitboxSnapshot.Position);
        }

        // The accepted amount is applied to the latest health, not the health at the request tick.
        // For example, latest health 60 with 25 accepted damage gives 35. Health 80 with a 40 heal
        // and a maximum of 100 gives 100.
        int mutatedHealth = request.Action == PlayerVitalsAction.Damage
            ? Math.Max(0, snapshot.Health - acceptedAmount)
            : Math.Min(
                (int)network.MaximumPlayerHealth, snapshot.Health + acceptedAmount);
        ushort newHealth = (ushort)mutatedHealth;
        // Health that reaches exactly zero also marks the player dead in the same update.
        network.SetAuthoritativePlayerVitals(senderId, newHealth, newHealth == 0);
    }
    /// <summary>
    /// A client sends a respawn request with a placeholder amount of 1 and shows a status line only
    /// if it was sent. The host respawns itself at once: it sets full health, zeroes velocity, then
    /// publishes the new vitals to everyone.
    /// </summary>
    private void RequestSpectatorRespawn()
    {
        if (localPlayer == null || !localPlayer.dead || !network.IsConnected)
        {
            return;
        }

        if (!network.IsHost)
        {
            if (SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1))
            {
                status = "Respawn requested from host.";
            }
            return;
        }

        localPlayer.Respawn();
        localPlayer.hp = network.MaximumPlayerHealth;
        if (localPlayer.rb != null)
        {
            localPlayer.rb.velocity = Vector3.zero;
        }
        network.SetAuthoritativePlayerVitals(
            network.LocalPlayerId, network.MaximumPlayerHealth, false);
        Logger.LogInfo("Host respawned from spectator mode.");
    }

    /// <summary>
    /// Replaces the game's own checkpoint restart whenever a session is connected and a local
    /// player exists. It returns true in that case even when no recovery position is found.
    /// </summary>
    internal bool InterceptNativeCheckpointRespawn()
    {
        if (!network.IsConnected || localPlayer == null)
        {
            return false;
        }
        if (localPlayer.dead)
        {
            RequestSpectatorRespawn();
        }
        else if (!LevelExitCoordinator.IsExiting &&
                 !SceneLoadPatch.IsTransitionInProgress)
        {
            // An alive client does not move itself. It asks the host for a manual encounter
            // recovery and leaves the checkpoint logic to it.
            if (!network.IsHost)
            {
                EncounterRecovery.RequestManual(this);
                return true;
            }
            // On the host, recovery positions are tried in order: the encounter spawn, then 1.25
            // units above the current checkpoint, then the last safe position. If none exists, the
            // player stays where they are.
            if (EncounterRecovery.TryGetSpawn(this, out Vector3 encounterSpawn))
            {
                RecoverToEncounterPosition(encounterSpawn);
            }
            else
            {
                CheckPoint checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
                if (checkpoint != null)
                {
                    RecoverLocalPlayer(checkpoint.transform.position + Vector3.up * 1.25f,
                        checkpoint.transform.rotation, "checkpoint recovery");
                }
                else if (hasLastSafePlayerPosition)
                {
                    RecoverLocalPlayer(lastSafePlayerPosition, lastSafePlayerRotation, "manual recovery");
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Replaces the game's death restart only while connected with a dead local player, and sends
    /// it to the spectator respawn flow instead.
    /// </summary>
    internal bool InterceptDeathRestart()
    {
        if (!network.IsConnected || localPlayer == null || !localPlayer.dead)
        {
            return false;
        }
        RequestSpectatorRespawn();
        return true;
    }

    /// <summary>
    /// Returning false blocks the game's respawn. A dead client only sends its respawn request here
    /// and waits. The real respawn happens when the host's update comes back through
    /// ApplyAuthoritativePlayerVitals, which sets applyingAuthoritativeVitals so this check lets it
    /// through.
    /// </summary>
    internal bool PrepareCoopRespawn(NewMovement movement)
    {
        if (!network.IsConnected || movement != localPlayer)
        {
            return true;
        }
        if (!network.IsHost && !applyingAuthoritativeVitals && movement.dead)
        {
            SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1);
            return false;
        }
        spectator.PrepareForRespawn();
        return true;
    }

    /// <summary>
    /// Places the local player after a co-op respawn. The position is chosen in this order:
    /// encounter spawn first, then the checkpoint, then the last safe position, then the current
    /// position. The encounter spawn changes only the position and keeps the checkpoint or saved
    /// yaw.
    /// </summary>
    internal void FinishCoopRespawn(NewMovement movement)
    {
        if (!network.IsConnected || movement != localPlayer || movement.dead)
        {
            return;
        }

        CheckPoint checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
        Vector3 position = hasLastSafePlayerPosition
            ? lastSafePlayerPosition
            : movement.transform.position;
        float yaw = hasLastSafePlayerPosition
            ? lastSafePlayerRotation.eulerAngles.y
            : movement.transform.eulerAngles.y;
        if (checkpoint != null)
        {
            position = checkpoint.transform.position + checkpoint.transform.up * 1.25f;
            // The checkpoint's yaw includes its additionalSpawnRotation. Its toActivate object is
            // switched back on.
            yaw = checkpoint.transform.eulerAngles.y + checkpoint.additionalSpawnRotation;
            if (checkpoint.toActivate != null)
            {
                checkpoint.toActivate.SetActive(true);
            }
        }
        if (EncounterRecovery.TryGetSpawn(this, out Vector3 encounterSpawn))
        {
            position = encounterSpawn;
        }

        movement.enabled = true;
        movement.activated = true;
        // A player left parented under a GoreZone is detached with SetParent(null, true), which
        // keeps the world position.
        if (movement.transform.parent != null && movement.GetComponentInParent<GoreZone>() != null)
        {
            movement.transform.SetParent(null, true);
        }
        movement.rb.isKinematic = false;
        movement.rb.constraints = RigidbodyConstraints.FreezeRotation;
        movement.rb.angularVelocity = Vector3.zero;
        movement.rb.velocity = Vector3.zero;
        movement.rb.SetCustomGravityMode(false);
        // The checkpoint's gravity is used when its squared length exceeds 0.001. Otherwise world
        // gravity is used, but custom gravity mode is switched on only when a checkpoint exists.
        Vector3 referenceGravity = checkpoint != null && checkpoint.gravity.sqrMagnitude > 0.001f
            ? checkpoint.gravity
            : Physics.gravity;
        if (checkpoint != null && referenceGravity.sqrMagnitude > 0.001f)
        {
            movement.rb.SetCustomGravity(referenceGravity);
            movement.rb.SetCustomGravityMode(true);
        }
        movement.cc.enabled = true;
        movement.cc.activated = true;
        // The camera's gravity rotation turns Vector3.down onto the reference gravity. With normal
        // downward gravity this is the identity.
        movement.cc.gravityRotation = referenceGravity.sqrMagnitude > 0.001f
            ? Quaternion.FromToRotation(Vector3.down, referenceGravity.normalized)
            : Quaternion.identity;
        movement.cc.gravityVec = referenceGravity.sqrMagnitude > 0.001f
            ? referenceGravity.normalized
            : Vector3.down;
        movement.cc.rotationOffset = Quaternion.identity;
        movement.cc.transitionRotationZ = movement.cc.transitionRotationZSmooth = 0f;
        movement.cc.tiltRotationZ = movement.cc.tiltRotationZSmooth = 0f;
        movement.cc.ResetCamera(yaw, 0f);
        movement.cc.ApplyRotations(false);
        movement.cc.StopShake();
        movement.cc.ResetToDefaultPos();
        if (movement.cc.cam != null)
        {
            movement.cc.cam.useOcclusionCulling = true;
        }

        // The final rotation applies the yaw in the gravity-aligned frame, so the player faces the
        // chosen direction on a tilted gravity plane as well.
        RecoverLocalPlayer(position,
            movement.cc.gravityRotation * Quaternion.Euler(0f, yaw, 0f), "co-op respawn");
        // The team-wipe timer and the restart request are cleared so that a respawn already
        // finished does not trigger another restart.
        teamWipeTimer = 0f;
        restartRequested = false;
        if (network.IsHost)
        {
            OnLocalPlayerVitalsChanged(movement);
        }
    }

    /// <summary>
    /// Returns 200 on difficulty 0, or on difficulty 1 after more than two restarts at the same
    /// checkpoint. It returns 100 otherwise, including when there is no local player.
    /// </summary>
    private ushort GetLocalPlayerHealthCap()
    {
        if (localPlayer == null)
        {
            return 100;
        }
        int difficulty = localPlayer.difficulty;
        int sameCheckpointRestarts = localPlayer.sameCheckpointRestarts;
        return (ushort)(difficulty == 0 || (difficulty == 1 && sameCheckpointRestarts > 2)
            ? 200
            : 100);
    }

    /// <summary>
    /// On the host, changes to its own health are published directly. Health is clamped to 0..200,
    /// and zero health counts as dead even if the movement is not yet flagged dead.
    /// </summary>
    public void OnLocalPlayerVitalsChanged(NewMovement movement)
    {
        if (movement != localPlayer || !network.IsHost || applyingAuthoritativeVitals)
        {
            return;
        }
        ushort health = (ushort)Mathf.Clamp(
            movement.hp, 0, 200);
        network.SetAuthoritativePlayerVitals(network.LocalPlayerId, health,
            movement.dead || health == 0);
    }

    /// <summary>
    /// A client applies updates only for its own id. An update that comes before the local player
    /// exists is kept in pendingLocalVitals, and a newer one replaces it.
    /// </summary>
    private void OnPlayerLifecycleChanged(PlayerLifecycleUpdate update)
    {
        if (network.IsHost || update == null || update.PlayerId != network.LocalPlayerId)
        {
            return;
        }
        if (localPlayer == null)
        {
            pendingLocalVitals = update;
            return;
        }
        ApplyAuthoritativePlayerVitals(update);
    }

    /// <summary>
    /// Moves the local player to the host's health and death state through the game's own hurt,
    /// heal and respawn calls. It returns early if both already match.
    /// </summary>
    private void ApplyAuthoritativePlayerVitals(PlayerLifecycleUpdate update)
    {
        if (update == null || localPlayer == null)
        {
            return;
        }
        if (localPlayer.hp == update.Health && localPlayer.dead == update.IsDead)
        {
            return;
        }

        // While the flag is set, the intercept methods and OnLocalPlayerVitalsChanged step aside.
        // This stops the GetHurt and GetHealth calls below from being sent back to the host as new
        // requests.
        applyingAuthoritativeVitals = true;
        try
        {
            int previousHealth = Mathf.Clamp(
                localPlayer.hp, 0, 200);
            // To kill the player, the damage dealt equals their current health, with a minimum of
            // 1. A living update for a dead player goes through Respawn instead.
            if (update.IsDead && !localPlayer.dead)
            {
                localPlayer.GetHurt(Math.Max(1, previousHealth), false, 0f, false, true, 0f, true);
            }
            else if (!update.IsDead && localPlayer.dead)
            {
                localPlayer.Respawn();
                if (localPlayer.rb != null)
                {
                    localPlayer.rb.velocity = Vector3.zero;
                }
            }
            else if (update.Health < previousHealth)
            {
                // Otherwise the gap is applied as damage or healing. For example, hp 80 with an
                // update of 50 calls GetHurt(30). Then hp is set to the exact host value in case
                // the game's own calls changed it differently.
                localPlayer.GetHurt(previousHealth - update.Health, true, 0f, false, false, 0f, true);
            }
            else if (update.Health > previousHealth)
            {
                localPlayer.GetHealth(update.Health - previousHealth, true, false, false);
            }
            localPlayer.hp = update.Health;
        }
        finally
        {
            applyingAuthoritativeVitals = false;
        }
    }

    /// <summary>
    /// Runs on the host for a client's animation event. It is dropped if the sender's snapshot is
    /// stale, missing or flagged dead, or if the sender is over the animation rate limit.
    /// </summary>
    private void HandlePlayerAnimation(uint senderId, byte[] payload)
    {
        if (!network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }
        if (!network.Players.TryGetValue(senderId, out PlayerSnapshot movementSnapshot) ||
            (movementSnapshot.MovementFlags & 4) != 0)
        {
            return;
        }
        if (!animationRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        PlayerAnimationEvent animation = PlayerAnimationCodec.Decode(payload);
        // A punch is also checked for friendly fire as a weapon slot 0 shot. Its aim is taken from
        // the sender's snapshot view rotation, not from the payload.
        if (animation.Action == PlayerAnimationAction.Punch)
        {
            ApplyFriendlyFire(senderId, new WeaponFireEvent {
                WeaponSlot = 0,
                AimRotation = movementSnapshot.ViewRotation
            });
        }
        PlayRemotePlayerAnimation(senderId, animation);
        byte[] relay = PlayerAnimationCodec.EncodeRelay(senderId, animation);
        // The decoded action decides whether the relay to the other players goes out reliably or
        // unreliably.
        if (PlayerAnimationCodec.RequiresReliableDelivery(animation.Action))
        {
            network.BroadcastReliable(MessageType.PlayerAnimation, relay);
        }
        else
        {
            network.BroadcastUnreliable(MessageType.PlayerAnimation, relay);
        }
    }
}
