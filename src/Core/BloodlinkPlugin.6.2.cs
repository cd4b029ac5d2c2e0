/*
 * Routes each incoming multiplayer message to the subsystem that owns it, and turns local weapon,
 * animation, audio and projectile events into outgoing messages. Which branch runs depends on the
 * message type, on whether this peer is host, and for most client-side branches on the sender
 * being id 1. Host branches take client requests and validate, apply or relay them, while client
 * branches apply incoming state. Outbound notifiers follow the same split: a host broadcasts a
 * relay encoding tagged with its own player id, and a client sends a request encoding to the host,
 * which checks it before re-broadcasting, as HandleCoinProjectile does for coins. Exceptions
 * thrown while handling a message are caught and logged, throttled per type.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.Switch;
using UnityEngine.InputSystem.XInput;
using UnityEngine.LowLevel;
using UnityEngine.UI;
namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Dispatches one received message. Each branch pairs a type with a role: when network.IsHost
    /// the host handles requests, otherwise the client applies state. Types with both a host and a
    /// client branch, such as WeaponFire or TeamMarker, reach the correct one through the IsHost
    /// test. Any other pairing of type, role and sender matches no branch and is dropped without
    /// notice.
    /// </summary>
    private void OnNetworkMessage(uint senderId, MessageType type, byte[] payload)
    {
        // The whole chain sits in one try, so a payload that fails to decode lands in the catch
        // below instead of escaping the network callback.
        try
        {
        if (type == MessageType.PlayerMovementRule && !network.IsHost && senderId == 1u)
        {
            // Stores the decoded remote speed rule before UpdateTerminalMovementRule runs, so the
            // update sees the new value.
            terminalRemoteSpeed = PlayerMovementRuleCodec.Decode(payload);
            UpdateTerminalMovementRule();
        }
        else if (type == MessageType.PlayerProfile)
        {
            // Profiles are accepted from any sender and in either role, with no host check.
            ReceiveTerminalProfile(senderId, payload);
        }
        else if (type == MessageType.Kicked && !network.IsHost && senderId == 1u)
        {
            // Ends the session first and then sets the status text, so the message is what remains
            // once the disconnect has finished.
            DisconnectSession();
            status = "Você foi expulso pelo host.";
        }
        else if (type == MessageType.PlayerBlood)
        {
            ReceivePlayerBlood(senderId, payload);
        }
        else if (type == MessageType.ChessArrival)
        {
            ReceiveChessArrival(senderId, payload);
        }
        else if (type == MessageType.ChessSession)
        {
            MuseumChessSession.Receive(senderId, payload, this);
        }
        else if (type == MessageType.LevelExit)
        {
            LevelExitCoordinator.Receive(senderId, payload, this);
        }
        else if (type == MessageType.ManualRecoveryRequest && network.IsHost)
        {
            // Manual recovery requests from clients are honoured only on the host, which replies
            // through EncounterRecovery; clients take that reply in the EncounterRecovery branch
            // below.
            EncounterRecovery.ReceiveManualRequest(senderId, payload, this);
        }
        else if (type == MessageType.EncounterRecovery && !network.IsHost && senderId == 1u)
        {
            EncounterRecovery.Receive(payload, this);
        }
        else if (type == MessageType.DamageRequest && network.IsHost)
        {
            // The host owns enemy damage. Client requests go through DamageRequestAuthority
            // together with the per-sender sequence state and the rate limiter, so replayed or
            // flooded requests can be filtered there.
            DamageRequestAuthority.Apply(
                senderId,
                payload,
                network,
                enemySync,
                damageRequestSequences,
                damageRequestRateLimiter);
        }
        else if (type == MessageType.EnemySnapshot && !network.IsHost && senderId == 1u)
        {
            enemySync.ReceiveSnapshotBatch(payload);
        }
        else if (type == MessageType.EnemyDamageState && !network.IsHost && senderId == 1u)
        {
            enemySync.ReceiveDamageState(payload);
        }
        else if (type == MessageType.EnemyDespawn && !network.IsHost && senderId == 1u)
        {
            enemySync.ReceiveDespawn(payload);
        }
        else if (type == MessageType.EnemyProjectileSnapshot && !network.IsHost && senderId == 1u)
        {
            enemyProjectileSync.ReceiveBatch(payload);
        }
        else if (type == MessageType.EnemyProjectileParryRequest && network.IsHost)
        {
            // A parry result is broadcast only when TryAuthorizeParry succeeds; a rejected request
            // produces no reply at all.
            if (enemyProjectileSync.TryAuthorizeParry(senderId, payload, network, out byte[] result))
            {
                network.BroadcastReliable(MessageType.EnemyProjectileParryResult, result);
            }
        }
        else if (type == MessageType.EnemyProjectileParryResult && !network.IsHost && senderId == 1u)
        {
            enemyProjectileSync.ReceiveParryResult(payload);
        }
        else if (type == MessageType.EnemyExplosion && !network.IsHost && senderId == 1u)
        {
            enemyExplosionSync.Receive(network, payload);
        }
        else if (type == MessageType.DoorState && !network.IsHost && senderId == 1u)
        {
            doorStateSync.ReceiveState(payload);
        }
        else if (type == MessageType.DoorRequest && network.IsHost)
        {
            HandleDoorOpenRequest(senderId, payload);
        }
        else if (type == MessageType.WorldMutationRequest && network.IsHost)
        {
            worldObjectSync.HandleRequest(senderId, payload, network);
        }
        else if (type == MessageType.WorldMutation && !network.IsHost && senderId == 1u)
        {
            worldObjectSync.Apply(payload, network);
        }
        else if (type == MessageType.SceneObjectRequest && network.IsHost)
        {
            sceneObjectStateSync.HandleRequest(senderId, payload, network);
        }
        else if (type == MessageType.SceneObjectState && !network.IsHost && senderId == 1u)
        {
            sceneObjectStateSync.Receive(payload, network);
        }
        else if (type == MessageType.ItemRequest && network.IsHost)
        {
            ItemSync.ReceiveRequest(senderId, payload, network);
        }
        else if (type == MessageType.ItemState && !network.IsHost && senderId == 1u)
        {
            ItemSync.Receive(payload, network);
        }
        else if (type == MessageType.ResyncRequest && network.IsHost
            && payload.Length == 0 && network.Players.ContainsKey(senderId)
            && resyncRequestRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            SendInitialEnemySnapshot(senderId);
        }
        else if (type == MessageType.WorldAudio && network.IsHost)
        {
            // On the host, world audio from a client is handed to TryRelay with the current
            // unscaled time, which decides whether it is passed on. The next branch plays audio on
            // clients.
            worldAudioSync.TryRelay(
                senderId,
                payload,
                network,
                Time.unscaledTime);
        }
        else if (type == MessageType.WorldAudio && !network.IsHost && senderId == 1u)
        {
            worldAudioSync.PlayRemote(payload, network.LocalPlayerId);
        }
        else if (type == MessageType.WeaponPickupRequest && network.IsHost)
        {
            // A pickup grant is sent only to the requesting player, not broadcast, and only when
            // TryAuthorizeRequest produces one.
            if (weaponPickupSync.TryAuthorizeRequest(
                senderId,
                payload,
                network,
                out byte[] grant))
            {
                network.SendToPlayer(senderId, MessageType.WeaponPickupGrant, grant);
            }
        }
        else if (type == MessageType.WeaponPickupGrant
            && !network.IsHost
            && senderId == 1u)
        {
            weaponPickupSync.ReceiveGrant(payload);
        }
        else if (type == MessageType.LevelTransition && !network.IsHost)
        {
            // LevelTransition means different things by role: on a client it carries the host's
            // transition, and on the host it carries a client's ready signal. This client branch
            // does not check the sender id.
            SceneLoadPatch.ReceiveHostTransition(senderId, payload);
        }
        else if (type == MessageType.LevelTransition && network.IsHost)
        {
            SceneLoadPatch.ReceiveClientReady(senderId, payload);
        }
        else if (type == MessageType.JoinSessionState
            && !network.IsHost
            && senderId == 1u)
        {
            // The decoded join state supplies the scene name and difficulty to SceneLoadPatch.
            // Other fields of the state are not used here.
            JoinSessionState state = JoinSessionStateCodec.DecodeState(payload);
            SceneLoadPatch.ReceiveJoinSessionState(state.SceneName, state.Difficulty);
        }
        else if (type == MessageType.SessionRules
            && !network.IsHost
            && senderId == 1u)
        {
            // Overwrites every local session setting with the host's rules in a single step, so a
            // client's settings always match the last rules packet received.
            SessionRulesData rules = SessionRulesCodec.Decode(payload);
            remoteFriendlyFire = rules.FriendlyFire;
            SessionDifficulty = rules.Difficulty;
            CooperativeMode = rules.CooperativeMode;
            maxPlayers = rules.PlayerLimit;
            isPublic = rules.IsPublic;
            lobbyName = rules.RoomName;
            startMissionNumber = rules.Mission;
            remoteGameMode = rules.GameMode;
        }
        else if (type == MessageType.EnemyPresence
            && !network.IsHost
            && senderId == 1u
            && network.SceneSnapshotSyncReady)
        {
            enemySync.ReceivePresence(payload);
        }
        else if (type == MessageType.CheckpointEvent && network.IsHost)
        {
            HandleCheckpointRequest(senderId, payload);
        }
        else if (type == MessageType.LevelProgression)
        {
            // Level progression is passed to the coordinator for any sender and in either role;
            // LevelProgressionCoordinator decides how to treat it.
            LevelProgressionCoordinator.Receive(senderId, payload);
        }
        else if (type == MessageType.CheckpointEvent
            && !network.IsHost && senderId == 1u)
        {
            CheckpointEventData state = CheckpointEventCodec.Decode(payload);
            // Clients apply only Commit checkpoint events; every other kind from the host is
            // decoded and then dropped.
            if (state.Kind == CheckpointEventKind.Commit)
            {
                CheckpointCoordinator.ApplyCommit(state);
            }
        }
        else if (type == MessageType.WeaponFire && network.IsHost)
        {
            HandleWeaponFire(senderId, payload);
        }
        else if (type == MessageType.WeaponFire
            && !network.IsHost && senderId == 1u)
        {
            WeaponFireEvent remoteFire = WeaponFireCodec.DecodeRelay(payload);
            // The host's relay goes to every client, the original shooter included, so the local
            // player's own shot is skipped here to avoid playing it twice. The animation, coin,
            // nail and rocket branches below use the same test.
            if (remoteFire.OwnerPlayerId != network.LocalPlayerId)
            {
                PlayRemoteWeaponFire(remoteFire.OwnerPlayerId, remoteFire);
            }
        }
        else if (type == MessageType.PlayerAnimation && network.IsHost)
        {
            HandlePlayerAnimation(senderId, payload);
        }
        else if (type == MessageType.PlayerAnimation
            && !network.IsHost && senderId == 1u)
        {
            PlayerAnimationEvent remote =
                PlayerAnimationCodec.DecodeRelay(payload);
            if (remote.OwnerPlayerId != network.LocalPlayerId)
            {
                PlayRemotePlayerAnimation(remote.OwnerPlayerId, remote);
            }
        }
        else if (type == MessageType.CoinProjectile && network.IsHost)
        {
            HandleCoinProjectile(senderId, payload);
        }
        else if (type == MessageType.CoinProjectile
            && !network.IsHost && senderId == 1u)
        {
            CoinProjectileEvent relay = CoinProjectileCodec.DecodeRelay(payload);
            if (relay.OwnerPlayerId != network.LocalPlayerId)
            {
                PlayRemoteCoinProjectile(relay);
            }
        }
        else if (type == MessageType.NailProjectile && network.IsHost)
        {
            HandleNailProjectile(senderId, payload);
        }
        else if (type == MessageType.NailProjectile
            && !network.IsHost && senderId == 1u)
        {
            NailProjectileEvent relay =
                NailProjectileCodec.DecodeRelay(payload);
            if (relay.OwnerPlayerId != network.LocalPlayerId)
            {
                PlayRemoteNailProjectile(relay);
            }
        }
        else if (type == MessageType.RocketProjectile && network.IsHost)
        {
            HandleRocketProjectile(senderId, payload);
        }
        else if (type == MessageType.RocketProjectile
            && !network.IsHost && senderId == 1u)
        {
            RocketProjectileEvent relay =
                RocketProjectileCodec.DecodeRelay(payload);
            if (relay.OwnerPlayerId != network.LocalPlayerId)
            {
                PlayRemoteRocketProjectile(relay);
            }
        }
        else if (type == MessageType.PlayerVitalsRequest && network.IsHost)
        {
            HandlePlayerVitalsRequest(senderId, payload);
        }
        else if (type == MessageType.TeamMarker && network.IsHost)
        {
            HandleTeamMarkerRequest(senderId, payload);
        }
        else if (type == MessageType.TeamMarker
            && !network.IsHost && senderId == 1u)
        {
            ReceiveTeamMarker(payload);
        }
        else if (type == MessageType.BonusPickupRequest && network.IsHost)
        {
            HandleSecretBonusPickupRequest(senderId, payload);
        }
        else if (type == MessageType.BonusPickup
            && !network.IsHost && senderId == 1u)
        {
            ReceiveSecretBonusPickup(payload);
        }
        }
        catch (Exception exception)
        {
            // Rejection logging is throttled per message type to one warning every 5 seconds.
            // Trace: first failure at t=10 finds no entry, logs and resets the count to 0, and
            // sets the next log time to 15. Failures at t=11 and t=12 raise the count to 2 without
            // logging. A failure at t=15.5 reads suppressed=2, logs "(2 similar packets suppressed
            // in the last 5s)" and resets the count.
            suppressedRejectedMessageCounts.TryGetValue(type, out int suppressed);
            suppressedRejectedMessageCounts[type] = suppressed + 1;
            if (!nextRejectedMessageLogAt.TryGetValue(type, out float nextLogAt)
                || Time.unscaledTime >= nextLogAt)
            {
                nextRejectedMessageLogAt[type] = Time.unscaledTime + 5f;
                Logger.LogWarning($"Rejected multiplayer message {type}: {exception.Message}"
                    + (suppressed > 0
                        ? $" ({suppressed} similar packets suppressed in the last 5s)"
                        : string.Empty));
                // Resetting the count after the warning makes each warning report only the packets
                // dropped since the previous one.
                suppressedRejectedMessageCounts[type] = 0;
            }
        }
    }

    /// <summary>
    /// Turns a local shot into a network event. fireKind must be valid for the current network slot
    /// according to WeaponFireCodec, or nothing is sent.
    /// </summary>
    public void NotifyLocalWeaponFire(byte fireKind)
    {
        if (!network.IsConnected || localPlayer == null || localPlayer.dead)
        {
            return;
        }

        // Aim comes from the camera when the player has one and falls back to the player's own
        // rotation otherwise, so an aim rotation is always available.
        Quaternion aim = localPlayer.cc != null && localPlayer.cc.cam != null
            ? localPlayer.cc.cam.transform.rotation
            : localPlayer.transform.rotation;

        GunControl gun = GunControl.Instance;
        if (gun == null || gun.currentWeapon == null)
        {
            return;
        }

        byte slot = WeaponInventoryPolicy.ToNetworkSlot(gun.currentSlotIndex);
        // The variation index is clamped into the 0 to 7 range before the byte cast, so for
        // example an index of 9 is sent as 7.
        byte variation = (byte)Mathf.Clamp(gun.currentVariationIndex, 0, 7);
        if (!WeaponFireCodec.IsValidWeaponFire(slot, fireKind))
        {
            return;
        }

        WeaponIdentifier identifier = gun.currentWeapon.GetComponent<WeaponIdentifier>();
        bool alternate = identifier != null && identifier.alternateVersion;
        byte[] payload = WeaponFireCodec.Encode(slot, variation, fireKind, aim, alternate);
        // The host is the authority, so it applies friendly fire for its own shot right away and
        // broadcasts the relay tagged with its own id. A client sends only the request encoding,
        // and the host's HandleWeaponFire processes it when it arrives.
        if (network.IsHost)
        {
            ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent
            {
                WeaponSlot = slot,
                WeaponVariation = variation,
                FireKind = fireKind,
                AimRotation = aim
            });
            network.BroadcastUnreliable(
                MessageType.WeaponFire,
                WeaponFireCodec.EncodeRelay(
                    network.LocalPlayerId,
                    slot,
                    variation,
                    fireKind,
                    aim,
                    alternate));
        }
        else
        {
            network.SendToHost(MessageType.WeaponFire, payload);
        }
    }

    /// <summary>
    /// Forwards a sound played locally to the other peers. Sounds are suppressed while any remote
    /// apply, damage replay, native damage capture, item scenario or native world mutation is
    /// running, so audio caused by applying or replaying networked state is not sent back out as a
    /// new local event.
    /// </summary>
    internal void NotifyLocalWorldAudio(
        AudioSource source,
        AudioClip clip,
        float volumeScale)
    {
        if (!network.IsConnected
            || WorldAudioSync.IsApplyingRemote
            || EnemySyncRegistry.IsReplayingAuthoritativeDamage
            || DamageRequestAuthority.IsCapturingNativeDamage
            || ItemSync.IsApplyingScenario
            || WorldObjectSync.IsApplyingRemote
            || WorldObjectSync.IsRunningNativeMutation)
        {
            return;
        }
        // ShouldSendLocal decides whether this particular sound is sent and builds the payload for
        // it; a false result means nothing goes out.
        if (!worldAudioSync.ShouldSendLocal(
            source,
            clip,
            volumeScale,
            out byte[] payload,
            network.LocalPlayerId))
        {
            return;
        }
        // Audio always travels unreliably: the host broadcasts it, and a client sends it to the
        // host to be relayed.
        if (network.IsHost)
        {
            network.BroadcastUnreliable(MessageType.WorldAudio, payload);
        }
        else
        {
            network.SendUnreliableToHost(MessageType.WorldAudio, payload);
        }
    }

    public void NotifyLocalPlayerAnimation(PlayerAnimationAction action, float speed)
    {
        if (!network.IsConnected || localPlayer == null || localPlayer.dead)
        {
            return;
        }

        byte[] payload = PlayerAnimationCodec.Encode(action, speed);
        // Punch is forced onto reliable delivery even when the codec would not require it, since
        // on the host a punch also counts as a friendly-fire hit.
        bool reliable =
            PlayerAnimationCodec.RequiresReliableDelivery(action)
            || action == PlayerAnimationAction.Punch;
        if (network.IsHost)
        {
            // The host applies a punch as friendly fire using weapon slot 0 and the current aim;
            // other actions only update animation.
            if (action == PlayerAnimationAction.Punch)
            {
                ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent
                {
                    WeaponSlot = 0,
                    AimRotation = localPlayer.cc != null && localPlayer.cc.cam != null
                        ? localPlayer.cc.cam.transform.rotation
                        : localPlayer.transform.rotation
                });
            }
            byte[] relay = PlayerAnimationCodec.EncodeRelay(
                network.LocalPlayerId,
                action,
                speed);
            if (reliable)
            {
                network.BroadcastReliable(MessageType.PlayerAnimation, relay);
            }
            else
            {
                network.BroadcastUnreliable(MessageType.PlayerAnimation, relay);
            }
        }
        else if (reliable)
        {
            network.SendToHost(MessageType.PlayerAnimation, payload);
        }
        else
        {
            network.SendUnreliableToHost(MessageType.PlayerAnimation, payload);
        }
    }

    public void NotifyLocalParry(NewMovement movement)
    {
        // Parries are reported only for the local player's own movement component, so parries by
        // any other NewMovement instance are ignored.
        if (movement != null && movement == localPlayer)
        {
            NotifyLocalPlayerAnimation(PlayerAnimationAction.Parry, 1f);
        }
    }

    /// <summary>
    /// Reports a coin thrown by the local player, using the weapon currently held. Coins use
    /// reliable delivery in both roles, unlike nails and rockets.
    /// </summary>
    public void NotifyLocalCoinSpawn(Coin coin)
    {
        if (!network.IsConnected || coin == null || coin.sourceWeapon == null
            || localPlayer == null || localPlayer.dead)
        {
            return;
        }

        // Prefers the cached localGun and falls back to GunControl.Instance. A coin from any
        // weapon other than the one currently held is not reported.
        GunControl gun = localGun != null ? localGun : GunControl.Instance;
        if (gun == null || coin.sourceWeapon != gun.currentWeapon || coin.rb == null)
        {
            return;
        }

        var launch = new CoinProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            Position = coin.transform.position,
            Rotation = coin.transform.rotation,
            Velocity = coin.rb.velocity,
            Gravity = coin.rb.GetGravityDirection() * Physics.gravity.magnitude,
            AngularVelocity = coin.rb.angularVelocity
        };
        if (network.IsHost)
        {
            network.BroadcastReliable(
                MessageType.CoinProjectile,
                CoinProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
        }
        else
        {
            network.SendToHost(
                MessageType.CoinProjectile,
                CoinProjectileCodec.EncodeLaunchRequest(launch));
        }
    }

    /// <summary>
    /// Reports a nail launch, but only while slot index 3 is selected and only when the nail came
    /// from the current weapon.
    /// </summary>
    public void NotifyLocalNailSpawn(Nail nail)
    {
        if (!network.IsConnected || nail == null || nail.sourceWeapon == null
            || localPlayer == null || localPlayer.dead || nail.rb == null)
        {
            return;
        }

        GunControl gun = localGun != null ? localGun : GunControl.Instance;
        if (gun == null || nail.sourceWeapon != gun.currentWeapon
            || gun.currentSlotIndex != 3)
        {
            return;
        }
        // Speed must lie between 1 and 500 units per second: squared magnitudes below 1 or above
        // 250000 are dropped.
        if (nail.rb.velocity.sqrMagnitude < 1f
            || nail.rb.velocity.sqrMagnitude > 250000f)
        {
            return;
        }

        // The visual kind is chosen in priority order: chainsaw gives 3, then sawblade 2, then
        // heated 1, otherwise 0. A nail flagged both chainsaw and heated is therefore sent as 3.
        byte kind = (byte)(nail.chainsaw ? 3
            : nail.sawblade ? 2
            : nail.heated ? 1
            : 0);
        var launch = new NailProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = kind,
            Position = nail.transform.position,
            Rotation = nail.transform.rotation,
            Velocity = nail.rb.velocity,
            Gravity = nail.rb.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = nail.rb.angularVelocity
        };
        // Nails go out unreliably, so a lost packet only loses one remote visual.
        if (network.IsHost)
        {
            network.BroadcastUnreliable(
                MessageType.NailProjectile,
                NailProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
        }
        else
        {
            network.SendUnreliableToHost(
                MessageType.NailProjectile,
                NailProjectileCodec.EncodeLaunchRequest(launch));
        }
    }

    /// <summary>
    /// Reports a rocket, and only while slot index 5 is selected. Grenades whose rocket flag is
    /// false are skipped.
    /// </summary>
    public void NotifyLocalRocketSpawn(Grenade rocket)
    {
        if (!network.IsConnected || rocket == null || !rocket.rocket || rocket.sourceWeapon == null
            || localPlayer == null || localPlayer.dead || rocket.rb == null)
        {
            return;
        }

        GunControl gun = localGun != null ? localGun : GunControl.Instance;
        if (gun == null || rocket.sourceWeapon != gun.currentWeapon
            || gun.currentSlotIndex != 5)
        {
            return;
        }

        Vector3 velocity = rocket.rb.velocity;
        // A rocket can have an almost zero rigidbody velocity right after it spawns, so its
        // forward direction times rocketSpeed is used instead. For example rocketSpeed 100 gives a
        // squared speed of 10000, which then passes the range check.
        if (velocity.sqrMagnitude < 1f && rocket.rocketSpeed > 1f)
        {
            velocity = rocket.transform.forward * rocket.rocketSpeed;
        }
        // The allowed speed range is 1 to 600 units per second, with squared bounds of 1 and
        // 360000. The same bounds apply to cannonballs and napalm.
        if (velocity.sqrMagnitude < 1f || velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = RocketProjectileKind.Rocket,
            Position = rocket.transform.position,
            Rotation = rocket.transform.rotation,
            Velocity = velocity,
            Gravity = rocket.rb.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rocket.rb.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Reports a cannonball under the same slot index 5 and source-weapon checks as rockets, tagged
    /// with the Cannonball visual kind.
    /// </summary>
    public void NotifyLocalCannonballSpawn(Cannonball cannonball)
    {
        if (!network.IsConnected || cannonball == null || cannonball.sourceWeapon == null
            || localPlayer == null || localPlayer.dead)
        {
            return;
        }

        GunControl gun = localGun != null ? localGun : GunControl.Instance;
        var rigidbody = cannonball.GetComponent<Rigidbody>();
        if (gun == null || rigidbody == null
            || cannonball.sourceWeapon != gun.currentWeapon
            || gun.currentSlotIndex != 5)
        {
            return;
        }
        if (rigidbody.velocity.sqrMagnitude < 1f
            || rigidbody.velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = RocketProjectileKind.Cannonball,
            Position = cannonball.transform.position,
            Rotation = cannonball.transform.rotation,
            Velocity = rigidbody.velocity,
            Gravity = rigidbody.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rigidbody.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Napalm has no source-weapon check here. The selected weapon is matched by name against
    /// "RocketLauncher" through DamageRequestPolicy, and slot index 5 is also required.
    /// </summary>
    public void NotifyLocalNapalmSpawn(GasolineProjectile napalm)
    {
        if (!network.IsConnected || napalm == null || localPlayer == null
            || localPlayer.dead)
        {
            return;
        }

        GunControl gun = localGun != null ? localGun : GunControl.Instance;
        var rigidbody = napalm.GetComponent<Rigidbody>();
        if (gun == null || rigidbody == null || gun.currentSlotIndex != 5
            || !DamageRequestPolicy.IsSelectedWeapon(
                "RocketLauncher",
                gun.currentWeapon != null ? gun.currentWeapon.name : string.Empty))
        {
            return;
        }
        if (rigidbody.velocity.sqrMagnitude < 1f
            || rigidbody.velocity.sqrMagnitude > 360000f)
        {
            return;
        }

        var launch = new RocketProjectileEvent
        {
            WeaponVariation = network.CurrentWeaponVariation,
            VisualKind = RocketProjectileKind.Napalm,
            Position = napalm.transform.position,
            Rotation = napalm.transform.rotation,
            Velocity = rigidbody.velocity,
            Gravity = rigidbody.useGravity ? Physics.gravity : Vector3.zero,
            AngularVelocity = rigidbody.angularVelocity
        };
        SendRocketProjectile(launch);
    }

    /// <summary>
    /// Shared sender for all three rocket-slot projectile kinds: the host broadcasts a relay with
    /// its own id, while a client sends a launch request for the host to check in
    /// HandleRocketProjectile.
    /// </summary>
    private void SendRocketProjectile(RocketProjectileEvent launch)
    {
        if (network.IsHost)
        {
            network.BroadcastUnreliable(
                MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeRelay(network.LocalPlayerId, launch));
        }
        else
        {
            network.SendUnreliableToHost(
                MessageType.RocketProjectile,
                RocketProjectileCodec.EncodeLaunchRequest(launch));
        }
    }

    /// <summary>
    /// Host-side checks before relaying a client's coin. The sender must be non-zero, have a player
    /// snapshot fresh within 0.5, and have that snapshot present. The snapshot is then used by
    /// CoinProjectilePolicy to judge whether the launch is plausible.
    /// </summary>
    private void HandleCoinProjectile(uint senderId, byte[] payload)
    {
        if (senderId == 0u
            || !network.HasFreshPlayerSnapshot(
                senderId,
                0.5f)
            || !network.Players.TryGetValue(senderId, out PlayerSnapshot snapshot))
        {
            return;
        }

        CoinProjectileEvent launch = CoinProjectileCodec.DecodeLaunchRequest(payload);
        // The policy check comes before the rate limiter, so launches that fail the policy do not
        // use up the sender's allowance.
        if (!CoinProjectilePolicy.IsAuthorizedLaunch(snapshot, launch)
            || !coinProjectileRateLimiter.TryAccept(senderId, Time.unscaledTime))
        {
            return;
        }

        // The relay carries the client's senderId as owner, which lets that client recognise its
        // own coin and skip it in the client branch of OnNetworkMessage.
        network.BroadcastReliable(
            MessageType.CoinProjectile,
            CoinProjectileCodec.EncodeRelay(senderId, launch));
    }
}
