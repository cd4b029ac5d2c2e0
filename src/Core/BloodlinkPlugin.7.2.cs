/*
 * Validates and relays peer projectile, weapon-fire, animation and vitals messages on the host,
 * and on clients routes local damage, healing and respawn through requests so the host owns player
 * health. Most incoming handlers share one pattern: require a fresh snapshot for the sender, look
 * up its player snapshot, decode the payload, run a policy check and a per-sender rate limiter,
 * then act and rebroadcast. Host-authored vitals return to the client through
 * OnPlayerLifecycleChanged. They are applied with applyingAuthoritativeVitals set, so the
 * intercept hooks return false and the resulting native calls are not turned back into requests.
 * Checkpoint and death hooks send dead players to a spectator respawn, and revived players are
 * placed at an encounter spawn, a checkpoint or the last safe position. Thin wrappers forward
 * world, scene-object, door, pickup and enemy events to their sync helpers along with the network
 * object.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;

namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Drops the launch unless the sender id is nonzero, the sender has a snapshot that passes the
    /// 0.5 freshness test, and it is in network.Players. It then relays the decoded projectile
    /// unreliably with the sender id attached. Because || short-circuits, the rate limiter is only
    /// consulted for launches the policy authorizes, so rejected launches never reach it.
    /// </summary>
    private void HandleNailProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }

        if (!network.Players.TryGetValue(senderId, out var sender))
        {
            return;
        }

        var projectile = NailProjectileCodec.DecodeLaunchRequest(payload);
        if (!NailProjectilePolicy.IsAuthorizedLaunch(sender, projectile)
            || !nailProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        network.BroadcastUnreliable(
            MessageType.NailProjectile,
            NailProjectileCodec.EncodeRelay(senderId, projectile));
    }

    /// <summary>
    /// Same flow as the nail handler but with the rocket codec, policy and a separate limiter, so
    /// nail and rocket launch rates are counted independently per sender.
    /// </summary>
    private void HandleRocketProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }

        if (!network.Players.TryGetValue(senderId, out var sender))
        {
            return;
        }

        var projectile = RocketProjectileCodec.DecodeLaunchRequest(payload);
        if (!RocketProjectilePolicy.IsAuthorizedLaunch(sender, projectile)
            || !rocketProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        network.BroadcastUnreliable(
            MessageType.RocketProjectile,
            RocketProjectileCodec.EncodeRelay(senderId, projectile));
    }

    /// <summary>
    /// Plays the event on the owner's remote view. It does nothing for a null event, an owner
    /// without a view entry, or a null view. Unlike animations, projectile events are not buffered
    /// for players whose view does not exist yet.
    /// </summary>
    private void PlayRemoteCoinProjectile(CoinProjectileEvent coin)
    {
        if (coin != null
            && remoteViews.TryGetValue(coin.OwnerPlayerId, out var view)
            && view != null)
        {
            view.PlayCoinProjectile(coin);
        }
    }

    private void PlayRemoteNailProjectile(NailProjectileEvent projectile)
    {
        if (projectile != null
            && remoteViews.TryGetValue(projectile.OwnerPlayerId, out var view)
            && view != null)
        {
            view.PlayNailProjectile(projectile);
        }
    }

    private void PlayRemoteRocketProjectile(RocketProjectileEvent projectile)
    {
        if (projectile != null
            && remoteViews.TryGetValue(projectile.OwnerPlayerId, out var view)
            && view != null)
        {
            view.PlayRocketProjectile(projectile);
        }
    }

    internal DoorStateSync DoorStateSync => doorStateSync;

    /// <summary>
    /// Capture and commit are split: the capture methods return a WorldMutation, and callers later
    /// hand it to CommitCapturedWorldMutation, which passes it to worldObjectSync together with the
    /// network.
    /// </summary>
    internal WorldMutation CaptureBreakableMutation(Breakable target, float strength)
        => worldObjectSync.CaptureBreakable(target, strength);

    internal WorldMutation CaptureGlassMutation(Glass target)
        => worldObjectSync.CaptureGlass(target);

    internal void CommitCapturedWorldMutation(WorldMutation mutation)
        => worldObjectSync.CommitHostMutation(mutation, network);

    /// <summary>
    /// Scene object state follows the same capture-then-commit split; delay defaults to zero for
    /// both capture overloads.
    /// </summary>
    internal SceneObjectState CaptureSceneObjectState(
        GameObject target,
        SceneObjectOperation operation,
        bool active,
        float delay = 0)
        => sceneObjectStateSync.Capture(target, operation, active, delay);

    internal SceneObjectState CaptureSceneObjectComponent(
        Component target,
        float delay = 0)
        => sceneObjectStateSync.CaptureComponent(target, delay);

    internal void CommitSceneObjectState(SceneObjectState state)
        => sceneObjectStateSync.CommitLocal(state, network);

    /// <summary>
    /// Both pickup overloads defer to the same weaponPickupSync.ShouldActivate with the network, so
    /// pickup activation is decided in one place.
    /// </summary>
    internal bool ShouldActivateWeaponPickup(WeaponPickUp pickup)
        => weaponPickupSync.ShouldActivate(network, pickup);

    internal bool ShouldActivateAlternatePickup(AltPickUp pickup)
        => weaponPickupSync.ShouldActivate(network, pickup);

    internal void RequestDoorOpen(Door door, bool enemy, bool skull)
        => doorStateSync.RequestOpen(network, door, enemy, skull);

    internal void BroadcastDoorMutation(
        Door door,
        DoorMutation mutation,
        bool enemy = false,
        bool skull = false,
        bool force = false)
        => doorStateSync.BroadcastMutation(
            network,
            door,
            mutation,
            enemy,
            skull,
            force);

    /// <summary>
    /// Opens the door locally only when doorStateSync validates the request and resolves a door,
    /// passing on the enemy and skull flags it decoded.
    /// </summary>
    private void HandleDoorOpenRequest(uint senderId, byte[] payload)
    {
        if (doorStateSync.TryGetOpenRequest(
                senderId,
                payload,
                network,
                out var door,
                out var enemy,
                out var skull))
        {
            door.Open(enemy, skull);
        }
    }

    /// <summary>
    /// Only a connected client sends parry requests; on the host or offline this returns without
    /// touching enemyProjectileSync.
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
        => enemyExplosionSync.Broadcast(network, explosion);

    /// <summary>
    /// Divides the damage multiplier by a player-count scale, and only on a connected host with a
    /// positive CooperativeMode. Mode 1 adds 0.35 per extra player and any higher mode adds 0.65.
    /// Example: 3 players in mode 1 give 1 + 0.35 * 2 = 1.7, so a multiplier of 1 becomes about
    /// 0.59. Counts above 4 are clamped to 4, and a single player gives a scale of 1 and leaves the
    /// multiplier unchanged.
    /// </summary>
    public void ScaleEnemyDamageForCoop(ref float multiplier)
    {
        if (!network.IsHost || !network.IsConnected || CooperativeMode <= 0)
        {
            return;
        }

        var players = Mathf.Clamp(network.Players.Count, 1, 4);
        var increment = CooperativeMode == 1 ? 0.35f : 0.65f;
        var scale = 1f + increment * (players - 1);
        multiplier /= scale;
    }

    /// <summary>
    /// Returns false without sending anything for a non-local movement, an offline session, the
    /// host, or while authoritative vitals are being applied. Otherwise it returns whether a damage
    /// request reached SendToHost.
    /// </summary>
    public bool InterceptLocalPlayerDamage(
        NewMovement movement,
        int damage,
        bool invincible,
        bool ignoreInvincibility)
    {
        if (movement != localPlayer
            || !network.IsConnected
            || network.IsHost
            || applyingAuthoritativeVitals)
        {
            return false;
        }

        // Because && binds tighter than ||, the invincibility skip needs all three parts at once:
        // invincible, the player object on layer 15, and ignoreInvincibility false.
        if (movement.dead || damage <= 0
            || invincible && movement.gameObject.layer == 15 && !ignoreInvincibility)
        {
            return false;
        }

        // Large hits are capped before encoding, so a 350 damage hit is requested as 200.
        return SendLocalVitalsRequest(PlayerVitalsAction.Damage, Math.Min(200, damage));
    }

    public bool InterceptLocalPlayerHeal(NewMovement movement, int health)
    {
        if (movement != localPlayer
            || !network.IsConnected
            || network.IsHost
            || applyingAuthoritativeVitals)
        {
            return false;
        }

        if (movement.dead || health <= 0)
        {
            return false;
        }

        // Heals are capped at 1000 before encoding; the host still decides how much is actually
        // granted.
        return SendLocalVitalsRequest(PlayerVitalsAction.Heal, Math.Min(1000, health));
    }

    /// <summary>
    /// Uses the same guards as the damage and heal hooks, except that the amount is fixed rather
    /// than taken from the caller.
    /// </summary>
    public bool InterceptLocalPlayerSuperCharge(NewMovement movement)
    {
        if (movement != localPlayer
            || !network.IsConnected
            || network.IsHost
            || applyingAuthoritativeVitals)
        {
            return false;
        }

        // Submit the supercharge as the same request as every other heal
        // source; the host clamps the result.
        if (movement.dead)
        {
            return false;
        }

        return SendLocalVitalsRequest(PlayerVitalsAction.Heal, 200);
    }

    private bool SendLocalVitalsRequest(PlayerVitalsAction action, int amount)
    {
        // The sequence advances before encoding, so a request that fails to encode still uses up a
        // number. When the counter wraps to zero it is bumped to one, so zero is never sent.
        nextPlayerVitalsRequestSequence++;
        if (nextPlayerVitalsRequestSequence == 0)
        {
            nextPlayerVitalsRequestSequence = 1;
        }

        byte[] encoded;
        try
        {
            // LocalSnapshotTick is sent so the host can judge the request against the snapshot
            // this client had published at that tick.
            encoded = PlayerVitalsRequestCodec.Encode(
                nextPlayerVitalsRequestSequence,
                network.LocalSnapshotTick,
                action,
                amount);
        }
        catch (ArgumentOutOfRangeException)
        {
            // An out-of-range encode is treated as a failed send rather than thrown to the native
            // hook.
            return false;
        }

        return network.SendToHost(MessageType.PlayerVitalsRequest, encoded);
    }

    /// <summary>
    /// Applies a client's vitals request on the host. The live snapshot and the snapshot at the
    /// request's tick must both exist. Respawns need both to show the player dead, while damage and
    /// heal need both to show the player alive. Accepted amounts are applied to the live health and
    /// published with SetAuthoritativePlayerVitals.
    /// </summary>
    private void HandlePlayerVitalsRequest(uint senderId, byte[] payload)
    {
        if (senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }

        if (!network.Players.TryGetValue(senderId, out var sender) || sender == null)
        {
            return;
        }

        var request = PlayerVitalsRequestCodec.Decode(payload);
        // The 15 argument bounds how far the requested tick may be from a stored snapshot. A
        // request whose tick cannot be matched is dropped.
        if (!network.TryGetPlayerSnapshotAtTick(
                senderId,
                request.SnapshotTick,
                15,
                out var authoredState)
            || authoredState == null)
        {
            return;
        }

        // senderDead comes from the live snapshot and eventDead from the tick-matched one; the two
        // can differ if the player died or revived after sending.
        var senderDead = (sender.MovementFlags
            & PlayerMovementFlags.Dead) != 0;
        var eventDead = (authoredState.MovementFlags
            & PlayerMovementFlags.Dead) != 0;
        if (request.Action == PlayerVitalsAction.Respawn)
        {
            // A respawn is only granted while both the live and the
            // tick-matched snapshots report the sender dead.
            if (!senderDead || !eventDead
                || !playerVitalsRateLimiter.TryAccept(
                    senderId,
                    Time.unscaledTime)
                || !playerVitalsRequestSequences.TryAccept(
                    senderId,
                    request.Sequence))
            {
                return;
            }

            // A granted respawn restores maximum health and clears the dead flag in one
            // authoritative update.
            network.SetAuthoritativePlayerVitals(
                senderId,
                network.MaximumPlayerHealth,
                false);
            Logger.LogInfo($"Authorized spectator respawn for player {senderId}.");
            return;
        }

        // Damage and heal are refused while either snapshot shows the player dead. A heal is also
        // refused when the authored health is already at or above the maximum.
        if (senderDead
            || eventDead
            || request.Action == PlayerVitalsAction.Heal
                && authoredState.Health
                    >= network.MaximumPlayerHealth)
        {
            return;
        }

        // The sequence check only runs if the rate limiter accepts, so a request the limiter
        // refuses does not record its sequence.
        if (!playerVitalsRateLimiter.TryAccept(
                senderId,
                Time.unscaledTime)
            || !playerVitalsRequestSequences.TryAccept(
                senderId,
                request.Sequence))
        {
            return;
        }

        // The authority decides the granted amount from the tick-matched state; a result of zero
        // or less ends the request.
        var amount = PlayerVitalsRequestAuthority.GetAuthorizedAmount(
            network,
            authoredState,
            request);
        if (amount <= 0)
        {
            return;
        }

        if (request.Action == PlayerVitalsAction.Heal)
        {
            // Accepted heals are recorded with the position the player had at the request's tick.
            PlayerVitalsRequestAuthority.RecordAcceptedHeal(
                senderId,
                authoredState.Position);
        }

        // The amount is applied to the live health, not the authored one. Example with a maximum
        // of 100: live 80 and damage 30 gives 50; live 20 and damage 30 gives 0 and the dead flag;
        // live 60 and heal 90 gives 100.
        var health = request.Action == PlayerVitalsAction.Damage
            ? Math.Max(0, sender.Health - amount)
            : Math.Min(network.MaximumPlayerHealth, sender.Health + amount);
        network.SetAuthoritativePlayerVitals(
            senderId,
            (ushort)health,
            health == 0);
    }

    /// <summary>
    /// Only acts for a dead local player in a connected session. A client sends a Respawn request
    /// with amount 1 and updates the status text only if the send succeeded. The host revives
    /// itself directly and publishes its own vitals.
    /// </summary>
    private void RequestSpectatorRespawn()
    {
        if (localPlayer == null || !localPlayer.dead || !network.IsConnected)
        {
            return;
        }

        if (!network.IsHost)
        {
            // Clients ask the host to respawn them from the dead state.
            if (SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1))
            {
                status = "Respawn requested from host.";
            }
            return;
        }

        localPlayer.Respawn();
        // hp is set to the network maximum after Respawn, so the host's revived health matches
        // what it then publishes.
        localPlayer.hp = network.MaximumPlayerHealth;
        if (localPlayer.rb != null)
        {
            localPlayer.rb.velocity = Vector3.zero;
        }

        network.SetAuthoritativePlayerVitals(
            network.LocalPlayerId,
            network.MaximumPlayerHealth,
            false);
        Logger.LogInfo("Host respawned from spectator mode.");
    }

    /// <summary>
    /// Returning true claims the native checkpoint respawn whenever a session and local player
    /// exist. The checks run in order: a dead player asks for a spectator respawn, a level exit or
    /// scene transition simply swallows the call, and a client asks for manual encounter recovery.
    /// The host uses an encounter spawn first, then the current checkpoint raised 1.25 units, then
    /// the last safe position. If none of these is available, it still returns true and does not
    /// move the player.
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
            return true;
        }

        if (LevelExitCoordinator.IsExiting || SceneLoadPatch.IsTransitionInProgress)
        {
            return true;
        }

        if (!network.IsHost)
        {
            EncounterRecovery.RequestManual(this);
            return true;
        }

        if (EncounterRecovery.TryGetSpawn(this, out var encounterSpawn))
        {
            RecoverToEncounterPosition(encounterSpawn);
            return true;
        }

        var checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
        if (checkpoint != null)
        {
            RecoverLocalPlayer(checkpoint.transform.position + Vector3.up * 1.25f, checkpoint.transform.rotation, "checkpoint recovery");
        }
        else if (hasLastSafePlayerPosition)
        {
            RecoverLocalPlayer(lastSafePlayerPosition, lastSafePlayerRotation, "manual recovery");
        }

        return true;
    }

    /// <summary>
    /// Only claims the restart while the local player is dead; otherwise the native restart
    /// proceeds.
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
    /// Returning true lets the native respawn continue. Offline sessions and movements other than
    /// the local player always pass.
    /// </summary>
    internal bool PrepareCoopRespawn(NewMovement movement)
    {
        if (!network.IsConnected || movement != localPlayer)
        {
            return true;
        }

        // The client may request — never assert — its revival.
        if (!network.IsHost && !applyingAuthoritativeVitals && movement.dead)
        {
            SendLocalVitalsRequest(PlayerVitalsAction.Respawn, 1);
            return false;
        }

        // Reached by the host, by a client applying host-authored vitals, or by a living client,
        // so spectator state is only prepared once the revival is authorized.
        spectator.PrepareForRespawn();
        return true;
    }

    /// <summary>
    /// Places the revived local player. The position comes from an encounter spawn if there is one,
    /// else the checkpoint raised 1.25 units along its up axis, else the last safe position, else
    /// the current position. height is taken from a y Euler angle; an encounter spawn replaces only
    /// the position and keeps the checkpoint's angle.
    /// </summary>
    internal void FinishCoopRespawn(NewMovement movement)
    {
        if (!network.IsConnected || movement != localPlayer || movement.dead)
        {
            return;
        }

        var checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
        var position = hasLastSafePlayerPosition
            ? lastSafePlayerPosition
            : movement.transform.position;
        var height = hasLastSafePlayerPosition
            ? lastSafePlayerRotation.eulerAngles.y
            : movement.transform.eulerAngles.y;
        if (checkpoint != null)
        {
            position = checkpoint.transform.position
                + checkpoint.transform.up * 1.25f;
            height = checkpoint.transform.eulerAngles.y
                + checkpoint.additionalSpawnRotation;
            if (checkpoint.toActivate != null)
            {
                checkpoint.toActivate.SetActive(true);
            }
        }
        if (EncounterRecovery.TryGetSpawn(this, out var encounterSpawn))
        {
            position = encounterSpawn;
        }

        // Re-enable movement, detach from any gore zone parent, and reset the
        // rigidbody, gravity and camera before placing the player.
        movement.enabled = true;
        movement.activated = true;
        if (movement.transform.parent != null
            && movement.GetComponentInParent<GoreZone>() != null)
        {
            // Detaching with worldPositionStays true keeps the player where it is in the world
            // while removing the gore zone parent.
            movement.transform.SetParent(null, true);
        }

        movement.rb.isKinematic = false;
        movement.rb.constraints = RigidbodyConstraints.FreezeRotation;
        movement.rb.angularVelocity = Vector3.zero;
        movement.rb.velocity = Vector3.zero;
        movement.rb.SetCustomGravityMode(false);
        // Checkpoint gravity is used only when its squared length exceeds 0.001, otherwise
        // Physics.gravity. Custom gravity mode is turned on whenever a checkpoint exists and the
        // chosen gravity is non-negligible, even if that gravity is Physics.gravity.
        var gravity = checkpoint != null && checkpoint.gravity.sqrMagnitude > 0.001f
            ? checkpoint.gravity
            : Physics.gravity;
        if (checkpoint != null && gravity.sqrMagnitude > 0.001f)
        {
            movement.rb.SetCustomGravity(gravity);
            movement.rb.SetCustomGravityMode(true);
        }

        movement.cc.enabled = true;
        movement.cc.activated = true;
        // gravityRotation turns the default down direction onto the chosen gravity, so ordinary
        // downward gravity yields identity. gravityVec falls back to down when gravity is
        // negligible.
        movement.cc.gravityRotation = gravity.sqrMagnitude > 0.001f
            ? Quaternion.FromToRotation(Vector3.down, gravity.normalized)
            : Quaternion.identity;
        movement.cc.gravityVec = gravity.sqrMagnitude > 0.001f
            ? gravity.normalized
            : Vector3.down;
        movement.cc.rotationOffset = Quaternion.identity;
        movement.cc.transitionRotationZ = movement.cc.transitionRotationZSmooth = 0;
        movement.cc.tiltRotationZ = movement.cc.tiltRotationZSmooth = 0;
        movement.cc.ResetCamera(height, 0);
        movement.cc.ApplyRotations(false);
        movement.cc.StopShake();
        movement.cc.ResetToDefaultPos();
        if (movement.cc.cam != null)
        {
            movement.cc.cam.useOcclusionCulling = true;
        }

        // The final rotation applies the yaw first and then the gravity rotation, so the player
        // faces the spawn heading relative to the gravity frame.
        RecoverLocalPlayer(
            position,
            movement.cc.gravityRotation
                * Quaternion.Euler(0, height, 0),
            "co-op respawn");
        // Clearing the team wipe timer and the restart request stops a pending wipe restart from
        // firing after this revival.
        teamWipeTimer = 0f;
        restartRequested = false;

        // Only the host publishes here; a client's revived vitals come from the host.
        if (network.IsHost)
        {
            OnLocalPlayerVitalsChanged(movement);
        }
    }

    /// <summary>
    /// Example: difficulty 1 with 3 restarts at the same checkpoint gives 200, with 2 restarts it
    /// gives 100, and difficulty 0 always gives 200. With no local player it returns 100.
    /// </summary>
    private ushort GetLocalPlayerHealthCap()
    {
        if (localPlayer == null)
        {
            return 100;
        }

        int difficulty = localPlayer.difficulty;
        int checkpointRestarts = localPlayer.sameCheckpointRestarts;

        // Difficulty 0, and difficulty 1 after more than two restarts at the
        // same checkpoint, raise the cap to 200.
        return (ushort)(difficulty == 0 || (difficulty == 1 && checkpointRestarts > 2) ? 200 : 100);
    }

    /// <summary>
    /// Host-side: publishes the local player's health and death state to peers.
    /// </summary>
    public void OnLocalPlayerVitalsChanged(NewMovement movement)
    {
        if (movement != localPlayer || !network.IsHost || applyingAuthoritativeVitals)
        {
            return;
        }

        // Health is clamped to 0..200 before narrowing to ushort, and zero health is published as
        // dead even if movement.dead is not set.
        var hp = (ushort)Mathf.Clamp(movement.hp, 0, 200);
        network.SetAuthoritativePlayerVitals(network.LocalPlayerId, hp, movement.dead || hp == 0);
    }

    /// <summary>
    /// Applies host-authored vitals on a client, and only for updates addressed to the local
    /// player. If the local player does not exist yet, only the latest update is kept in
    /// pendingLocalVitals, replacing any earlier one.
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

    private void ApplyAuthoritativePlayerVitals(PlayerLifecycleUpdate update)
    {
        if (update == null || localPlayer == null)
        {
            return;
        }

        // An update matching the current health and dead state is ignored, so repeated updates
        // trigger no native calls.
        if (localPlayer.hp == update.Health && localPlayer.dead == update.IsDead)
        {
            return;
        }

        // The flag makes the intercept hooks return false, so the native GetHurt, GetHealth and
        // Respawn calls below change health locally instead of sending new requests. finally
        // clears the flag even if a native call throws.
        applyingAuthoritativeVitals = true;
        try
        {
            var previousHealth = Mathf.Clamp(localPlayer.hp, 0, 200);
            if (update.IsDead && !localPlayer.dead)
            {
                // Kills by dealing at least the previous health, with a minimum of 1 so a player
                // already at 0 still goes through the death path.
                localPlayer.GetHurt(Math.Max(1, previousHealth), false, 0, false, true, 0, true);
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
                // Example: previous 100 and update 60 deal 40 damage; a rise from 60 to 100 heals
                // 40 in the next branch.
                localPlayer.GetHurt(previousHealth - update.Health, true, 0, false, false, 0, true);
            }
            else if (update.Health > previousHealth)
            {
                localPlayer.GetHealth(update.Health - previousHealth, true, false, false);
            }

            // After the native call, hp is forced to the host's exact value, so any rounding or
            // modifiers in GetHurt or GetHealth cannot leave it out of step.
            localPlayer.hp = update.Health;
        }
        finally
        {
            applyingAuthoritativeVitals = false;
        }
    }

    /// <summary>
    /// Drops animations from stale or dead senders and from senders over the rate limit. A punch
    /// also goes through the friendly-fire check as a slot 0 fire along the sender's view rotation.
    /// The host then plays the animation and relays it, reliably or unreliably as the codec
    /// requires for the action.
    /// </summary>
    private void HandlePlayerAnimation(uint senderId, byte[] payload)
    {
        if (!network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }

        if (!network.Players.TryGetValue(senderId, out var sender) || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0)
        {
            return;
        }

        if (!animationRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        var animation = PlayerAnimationCodec.Decode(payload);
        if (animation.Action == PlayerAnimationAction.Punch)
        {
            ApplyFriendlyFire(senderId, new WeaponFireEvent
            {
                WeaponSlot = 0,
                AimRotation = sender.ViewRotation,
            });
        }

        PlayRemotePlayerAnimation(senderId, animation);
        var relayed = PlayerAnimationCodec.EncodeRelay(senderId, animation);
        if (PlayerAnimationCodec.RequiresReliableDelivery(animation.Action))
        {
            network.BroadcastReliable(MessageType.PlayerAnimation, relayed);
        }
        else
        {
            network.BroadcastUnreliable(MessageType.PlayerAnimation, relayed);
        }
    }

    /// <summary>
    /// Plays straight away when the view exists, and otherwise queues the event for the player.
    /// </summary>
    private void PlayRemotePlayerAnimation(uint playerId, PlayerAnimationEvent animation)
    {
        if (remoteViews.TryGetValue(playerId, out var view) && view != null)
        {
            view.PlayPlayerAnimation(animation);
            return;
        }

        // Animations are one-shot command events, unlike pose snapshots.
        // Buffer a few for a just-joined player until its object exists.
        if (!pendingRemoteAnimations.TryGetValue(playerId, out var queue))
        {
            queue = new Queue<PlayerAnimationEvent>(4);
            pendingRemoteAnimations[playerId] = queue;
        }

        // Trimming until the count is below 8 before enqueueing keeps at most 8 events, dropping
        // the oldest; the 4 passed to the constructor is only the starting capacity.
        while (queue.Count >= 8)
        {
            queue.Dequeue();
        }

        queue.Enqueue(animation);
    }

    /// <summary>
    /// Relays a shot only when the slot and variation are unlocked in the sender's inventory mask
    /// and the aim is within the 120 tolerance of its view rotation. The rate limiter runs last, so
    /// implausible shots never reach it. The shot is then played, checked for friendly fire and
    /// rebroadcast.
    /// </summary>
    private void HandleWeaponFire(uint senderId, byte[] payload)
    {
        if (!network.HasFreshPlayerSnapshot(senderId, 0.5f))
        {
            return;
        }

        if (!network.Players.TryGetValue(senderId, out var sender) || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0)
        {
            return;
        }

        var fire = WeaponFireCodec.Decode(payload);
        if (!WeaponInventoryPolicy.IsUnlocked(
                sender.WeaponInventoryMask,
                fire.WeaponSlot,
                fire.WeaponVariation))
        {
            return;
        }

        if (!WeaponFireCodec.IsPlausibleAimRotation(fire.AimRotation, sender.ViewRotation, 120.0f))
        {
            return;
        }

        if (!fireRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        PlayRemoteWeaponFire(senderId, fire);
        ApplyFriendlyFire(senderId, fire);
        network.BroadcastUnreliable(MessageType.WeaponFire, WeaponFireCodec.EncodeRelay(senderId, fire));
    }

    private void PlayRemoteWeaponFire(uint playerId, WeaponFireEvent fire)
    {
        if (remoteViews.TryGetValue(playerId, out var view) && view != null)
        {
            view.PlayWeaponFire(fire.WeaponSlot, fire.WeaponVariation, fire.FireKind, fire.AimRotation, fire.WeaponAlternate);
        }
    }

    /// <summary>
    /// Runs only on the host once scene snapshot sync is ready. The ray starts at the host's camera
    /// for its own shots, and otherwise at the shooter's snapshot position raised 0.65 units.
    /// closestDistance starts at the weapon range and shrinks to each accepted hit distance, so the
    /// loop ends with the nearest teammate along the ray.
    /// </summary>
    private void ApplyFriendlyFire(uint shooterId, WeaponFireEvent fire)
    {
        if (!network.IsHost || !network.SceneSnapshotSyncReady)
        {
            return;
        }

        if (!network.Players.TryGetValue(shooterId, out var shooter) || (shooter.MovementFlags & PlayerMovementFlags.Dead) != 0)
        {
            return;
        }

        var origin = shooterId == network.LocalPlayerId && localPlayer != null && localPlayer.cc != null && localPlayer.cc.cam != null
            ? localPlayer.cc.cam.transform.position
            : shooter.Position + Vector3.up * 0.65f;
        var ray = fire.AimRotation * Vector3.forward;
        var closestDistance = FriendlyFirePolicy.Range(fire.WeaponSlot);

        PlayerSnapshot victim = null;
        foreach (var candidate in network.Players.Values)
        {
            if (candidate.PlayerId == shooterId || candidate.Health == 0 || (candidate.MovementFlags & PlayerMovementFlags.Dead) != 0)
            {
                continue;
            }

            // A disconnected transport can briefly retain a snapshot; skip
            // stale remote snapshots.
            if (candidate.PlayerId != network.LocalPlayerId
                && !network.HasFreshPlayerSnapshot(candidate.PlayerId, 1f))
            {
                continue;
            }

            if (!FriendlyFirePolicy.Intersects(
                    origin,
                    ray,
                    candidate.Position,
                    closestDistance,
                    fire.WeaponSlot == 2 ? 1.1f : 0.55f,
                    out var teammateDistance))
            {
                continue;
            }

            victim = candidate;
            closestDistance = teammateDistance;
        }

        if (victim == null)
        {
            return;
        }

        // Any hit collider not under a NewMovement or RemotePlayerVisual ends the check, so level
        // geometry between shooter and victim blocks the shot. The mask ~4 clears only bit 2.
        foreach (var hit in Physics.RaycastAll(origin, ray, closestDistance, ~4, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<NewMovement>() == null && hit.collider.GetComponentInParent<RemotePlayerVisual>() == null)
            {
                return;
            }
        }

        // Blood is published for every unblocked hit, even when friendly fire is disabled and no
        // damage follows.
        PublishPlayerBlood(victim.PlayerId, origin + ray * closestDistance, ray);

        if (!FriendlyFireEnabled)
        {
            return;
        }

        var damage = FriendlyFirePolicy.Damage(fire.WeaponSlot, fire.FireKind);
        // The host's own player takes native damage, which reaches peers through
        // OnLocalPlayerVitalsChanged. A remote victim's health is set directly, so 30 health hit
        // for 50 becomes 0 and dead.
        if (victim.PlayerId == network.LocalPlayerId && localPlayer != null)
        {
            localPlayer.GetHurt(damage, false, 0, false, false, 0, true);
        }
        else
        {
            var health = (ushort)Mathf.Max(0, victim.Health - damage);
            network.SetAuthoritativePlayerVitals(victim.PlayerId, health, health == 0);
        }
    }

    /// <summary>
    /// If the host has no snapshot in network.Players, host stays null and the capture still runs
    /// with it. Any exception is logged and turns into a null capture.
    /// </summary>
    internal EnemyDamageCapture CaptureHostEnemyDamage(
        EnemyIdentifier enemy,
        GameObject target,
        Vector3 force,
        Vector3 hitPoint,
        float multiplier,
        bool explode,
        float critical,
        GameObject source,
        bool ignoreScale,
        bool fromExplosion)
    {
        // Capture against the host's own current snapshot.
        network.Players.TryGetValue(network.LocalPlayerId, out var host);
        try
        {
            return DamageRequestAuthority.Capture(
                enemy,
                enemySync,
                host,
                target,
                force,
                hitPoint,
                multiplier,
                explode,
                critical,
                source,
                ignoreScale,
                fromExplosion);
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Native host hit capture failed: {ex.Message}");
            return null;
        }
    }

    internal void TrackEnemyProjectile(Projectile projectile, bool active)
    {
        if (network.IsConnected && network.IsHost)
        {
            enemyProjectileSync.Track(projectile, active);
        }
    }

    internal void NotifyHostEnemyDeath(EnemyIdentifier enemy)
    {
        // Skipped on clients, for a null enemy, and while DamageRequestAuthority is capturing
        // native damage.
        if (!network.IsHost || enemy == null || DamageRequestAuthority.IsCapturingNativeDamage)
        {
            return;
        }

        try
        {
            // EnsureNetworkId is called before broadcasting, so an enemy without a network id gets
            // one here.
            var enemyId = enemySync.EnsureNetworkId(enemy);
            enemySync.BroadcastNativeDamage(
                network,
                enemyId,
                EnemyIdentityKey.For(enemy.transform),
                (int)enemy.enemyType,
                enemy.transform.position,
                enemy.transform.rotation,
                0f,
                true,
                0f,
                null);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so a native death hook never throws into the
            // game.
            Logger.LogWarning($"Enemy death replication will retry on the host scan: {ex.Message}");
        }
    }

    internal void PublishHostEnemyDamage(EnemyDamageCapture capture)
    {
        try
        {
            // Publishing errors are logged and swallowed, like the capture step that produced the
            // capture.
            DamageRequestAuthority.Publish(capture, network, enemySync);
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Native hit replication failed: {ex.Message}");
        }
    }
}
