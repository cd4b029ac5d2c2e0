/*
 * Turns each incoming multiplayer message into work on this plugin. A message type is sent to a
 * feature handler only when the local role fits: host-only requests are dropped on clients, and
 * most client-side state is taken only from sender id 1. The same file sends local weapon fire and
 * world audio outward, and these flows meet in the dispatcher. A client's WeaponFire or WorldAudio
 * goes to the host, whose branch here relays it, and the relayed copy is played by the other
 * clients' branches. The network, localPlayer, the sync objects, the rate limiters and the two
 * rejection-log dictionaries are plugin fields that these paths share.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Voice;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Checks the branches in order, and the first match runs, so each message reaches at most
        /// one handler. Several types appear twice with opposite IsHost tests, such as WorldAudio,
        /// WeaponFire and TeamMarker, and only one of the pair can match. A type with no branch, or
        /// sent to the wrong role, falls through and is dropped silently. Any exception from a
        /// decoder or handler is caught at the end, so one bad payload cannot stop later messages.
        /// </summary>
        private void OnNetworkMessage(uint senderId, MessageType type, byte[] payload)
        {
            try
            {
                // The two restart types come before the restart gate below, so a restart that is
                // under way can still be driven or answered.
                if (type == MessageType.PartyRestart)
                {
                    ReceivePartyRestart(senderId, payload);
                    return;
                }
                if (type == MessageType.RestartRequest)
                {
                    ReceiveMenuRestart(senderId, payload);
                    return;
                }

                // While partyRestartInProgress is set, only the types that
                // WorldEpochPolicy.IsSessionControl accepts get through. All gameplay traffic is
                // dropped without being handled or queued.
                if (partyRestartInProgress && !WorldEpochPolicy.IsSessionControl(type))
                {
                    return;
                }

                if (type == MessageType.MechanismRequest)
                {
                    NativeMechanisms.ReceiveRequest(senderId, payload, network);
                }
                else if (type == MessageType.MechanismState)
                {
                    NativeMechanisms.Receive(senderId, payload, network);
                }
                else if (type == MessageType.PlayerMovementRule && !network.IsHost && senderId == 1)
                {
                    terminalRemoteSpeed = PlayerMovementRuleCodec.Decode(payload);
                    UpdateTerminalMovementRule();
                }
                else if (type == MessageType.PlayerProfile)
                {
                    ReceiveTerminalProfile(senderId, payload);
                }
                else if (type == MessageType.Kicked && !network.IsHost && senderId == 1)
                {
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
                else if (type == MessageType.LevelExit || type == MessageType.LevelContinue)
                {
                    LevelExitCoordinator.Receive(senderId, payload, this);
                }
                else if (type == MessageType.TramState)
                {
                    TramSync.Receive(senderId, payload);
                }
                else if (type == MessageType.TramCommand)
                {
                    TramSync.ReceiveCommand(senderId, payload);
                }
                else if (type == MessageType.WorldMechanismState)
                {
                    WorldMechanismSync.Receive(senderId, payload);
                }
                else if (type == MessageType.HookEventRequest || type == MessageType.HookEvent)
                {
                    SharedHookEvents.Receive(senderId, payload);
                }
                else if (type == MessageType.EnemyContactImpact && !network.IsHost && senderId == 1)
                {
                    ulong target = EnemyContactImpactCodec.Decode(payload);
                    if (target == network.LocalPlayerId && localPlayer != null && !localPlayer.dead)
                    {
                        // The arguments are passed as they stand, with 99 as the first value and
                        // the four flags set in this order.
                        localPlayer.ForceAntiHP(99f, false, false, true, false);
                    }
                }
                else if (type == MessageType.PlayerSawMotion)
                {
                    PlayerSawSync.Receive(senderId, payload);
                }
                else if (type == MessageType.FraudAttackState)
                {
                    FraudAttackSync.Receive(senderId, payload);
                }
                else if (type == MessageType.WaveParryRequest && network.IsHost)
                {
                    FraudAttackSync.HandleWaveParry(senderId, payload);
                }
                else if (type == MessageType.TraversalClaim && network.IsHost)
                {
                    HandleTraversalClaim(senderId, payload);
                }
                else if (type == MessageType.PrimeAttackEffect)
                {
                    PrimeAttackEffectSync.Receive(senderId, payload);
                }
                else if (type == MessageType.PhysicalShockwave)
                {
                    PhysicalShockwaveSync.Receive(senderId, payload);
                }
                else if (type == MessageType.PuzzleRequest || type == MessageType.PuzzleCommand)
                {
                    SharedPuzzleSync.Receive(senderId, payload, true);
                }
                else if (type == MessageType.PuzzleState)
                {
                    SharedPuzzleSync.Receive(senderId, payload, false);
                }
                else if (type == MessageType.BloodFillerState)
                {
                    BloodFillerSync.Receive(senderId, payload);
                }
                else if (type == MessageType.CoinMechanismRequest)
                {
                    CoinMechanismSync.Receive(senderId, payload, true);
                }
                else if (type == MessageType.CoinMechanismCommit)
                {
                    CoinMechanismSync.Receive(senderId, payload, false);
                }
                else if (type == MessageType.ManualRecoveryRequest && network.IsHost)
                {
                    EncounterRecovery.ReceiveManualRequest(senderId, payload, this);
                }
                else if (type == MessageType.EncounterRecovery && !network.IsHost && senderId == 1)
                {
                    EncounterRecovery.Receive(payload, this);
                }
                else if (type == MessageType.CheckpointRecovery && !network.IsHost && senderId == 1)
                {
                    EncounterRecovery.ReceiveCheckpoint(payload, this);
                }
                else if (type == MessageType.DamageRequest && network.IsHost)
                {
                    DamageRequestAuthority.Apply(senderId, payload, network, enemySync, damageRequestSequences, damageRequestRateLimiter);
                }
                else if (type == MessageType.EnemySnapshot && !network.IsHost && senderId == 1)
                {
                    enemySync.ReceiveSnapshotBatch(payload);
                }
                else if (type == MessageType.EnemyDamageState && !network.IsHost && senderId == 1)
                {
                    enemySync.ReceiveDamageState(payload);
                }
                else if (type == MessageType.EnemyDespawn && !network.IsHost && senderId == 1)
                {
                    enemySync.ReceiveDespawn(payload);
                }
                else if (type == MessageType.EnemyProjectileSnapshot && !network.IsHost && senderId == 1)
                {
                    enemyProjectileSync.ReceiveBatch(payload);
                }
                else if (type == MessageType.EnemyProjectileParryRequest && network.IsHost)
                {
                    if (enemyProjectileSync.TryAuthorizeParry(senderId, payload, network, out byte[] resultPayload))
                        network.BroadcastReliable(MessageType.EnemyProjectileParryResult, resultPayload);
                }
                else if (type == MessageType.EnemyProjectileParryResult && !network.IsHost && senderId == 1)
                {
                    enemyProjectileSync.ReceiveParryResult(payload);
                }
                else if (type == MessageType.EnemyExplosion && !network.IsHost && senderId == 1)
                {
                    enemyExplosionSync.Receive(network, payload);
                }
                else if (type == MessageType.DoorState && !network.IsHost && senderId == 1)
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
                else if (type == MessageType.WorldMutation && !network.IsHost && senderId == 1)
                {
                    worldObjectSync.Apply(payload, network);
                }
                else if (type == MessageType.SceneObjectRequest && network.IsHost)
                {
                    sceneObjectStateSync.HandleRequest(senderId, payload, network);
                }
                else if (type == MessageType.SceneObjectState && !network.IsHost && senderId == 1)
                {
                    sceneObjectStateSync.Receive(payload, network);
                }
                else if (type == MessageType.WorldInputRequest && network.IsHost ||
                    type == MessageType.WorldInputCommit && !network.IsHost && senderId == 1)
                {
                    WorldInputSync.Receive(senderId, payload, network);
                }
                else if (type == MessageType.RoomStreamRequest && network.IsHost)
                {
                    RoomStreaming.ReceiveRequest(senderId, payload);
                }
                else if (type == MessageType.RoomStreamState && !network.IsHost && senderId == 1)
                {
                    RoomStreaming.ReceiveState(payload);
                }
                else if (type == MessageType.ReplayCamera)
                {
                    ReceiveReplayView(senderId, payload);
                }
                else if (type == MessageType.NextDestination && !network.IsHost && senderId == 1)
                {
                    ReceiveNextDestination(payload);
                }
                else if (type == MessageType.SceneChangeRequest && network.IsHost)
                {
                    SceneChangeAuthority.ReceiveRequest(senderId, payload, network);
                }
                else if (type == MessageType.ArenaReleased && !network.IsHost && senderId == 1)
                {
                    ReceiveArenaReleased(payload);
                }
                else if (type == MessageType.CheatRequest)
                {
                    ReceiveSlash(senderId, payload, false);
                }
                else if (type == MessageType.CheatReply)
                {
                    ReceiveSlash(senderId, payload, true);
                }
                else if (type == MessageType.Voice)
                {
                    ReceiveVoice(senderId, payload);
                }
                else if (type == MessageType.PropForceRequest && network.IsHost)
                {
                    sceneObjectStateSync.ReceiveForce(senderId, payload, network);
                }
                else if (type == MessageType.EnemyVisualState && !network.IsHost && senderId == 1)
                {
                    enemySync.ReceiveVisualState(payload);
                }
                else if (type == MessageType.ItemRequest && network.IsHost)
                {
                    ItemSync.ReceiveRequest(senderId, payload, network);
                }
                else if (type == MessageType.ItemState && !network.IsHost && senderId == 1)
                {
                    ItemSync.Receive(payload, network);
                }
                else if (type == MessageType.ResyncRequest && network.IsHost && payload.Length == 0 &&
                    network.Players.ContainsKey(senderId) && resyncRequestRateLimiter.TryAccept(senderId, Time.unscaledTime))
                {
                    SendInitialEnemySnapshot(senderId);
                }
                else if (type == MessageType.WorldAudio && network.IsHost)
                {
                    worldAudioSync.TryRelay(senderId, payload, network, Time.unscaledTime);
                }
                else if (type == MessageType.WorldAudio && !network.IsHost && senderId == 1)
                {
                    worldAudioSync.PlayRemote(payload, network.LocalPlayerId);
                }
                else if (type == MessageType.WeaponPickupRequest && network.IsHost)
                {
                    if (weaponPickupSync.TryAuthorizeRequest(senderId, payload, network, out byte[] grantPayload))
                        network.SendToPlayer(senderId, MessageType.WeaponPickupGrant, grantPayload);
                }
                else if (type == MessageType.WeaponPickupGrant && !network.IsHost && senderId == 1)
                {
                    weaponPickupSync.ReceiveGrant(payload);
                }
                else if (type == MessageType.WeaponPickupAvailability && !network.IsHost && senderId == 1)
                {
                    weaponPickupSync.ReceiveAvailable(payload, network);
                }
                else if (type == MessageType.CyberGrindState && !network.IsHost && senderId == 1)
                {
                    CyberGrindSync.Receive(payload);
                }
                else if (type == MessageType.LevelTransition && !network.IsHost)
                {
                    SceneLoadPatch.ReceiveHostTransition(senderId, payload);
                }
                else if (type == MessageType.LevelTransition && network.IsHost)
                {
                    SceneLoadPatch.ReceiveClientReady(senderId, payload);
                }
                else if (type == MessageType.JoinSessionState && !network.IsHost && senderId == 1)
                {
                    JoinSessionState state = JoinSessionStateCodec.DecodeState(payload);
                    SceneLoadPatch.ReceiveJoinSessionState(state.SceneName, state.Difficulty);
                }
                else if (type == MessageType.SessionRules && !network.IsHost && senderId == 1)
                {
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
                else if (type == MessageType.EnemyPresence && !network.IsHost && senderId == 1 && network.SceneSnapshotSyncReady)
                {
                    enemySync.ReceivePresence(payload);
                }
                else if (type == MessageType.CheckpointEvent && network.IsHost)
                {
                    HandleCheckpointRequest(senderId, payload);
                }
                else if (type == MessageType.LevelProgression)
                {
                    LevelProgressionCoordinator.Receive(senderId, payload);
                }
                else if (type == MessageType.CheckpointEvent && !network.IsHost && senderId == 1)
                {
                    CheckpointEventData checkpoint = CheckpointEventCodec.Decode(payload);
                    if (checkpoint.Kind == CheckpointEventKind.Commit)
                    {
                        CheckpointCoordinator.ApplyCommit(checkpoint);
                    }
                }
                else if (type == MessageType.WeaponFire && network.IsHost)
                {
                    HandleWeaponFire(senderId, payload);
                }
                else if (type == MessageType.WeaponFire && !network.IsHost && senderId == 1)
                {
                    WeaponFireEvent fire = WeaponFireCodec.DecodeRelay(payload);
                    // A relayed shot whose owner is the local player is skipped. Only other
                    // players' fire is played as remote.
                    if (fire.OwnerPlayerId != network.LocalPlayerId)
                    {
                        PlayRemoteWeaponFire(fire.OwnerPlayerId, fire);
                    }
                }
                else if (type == MessageType.PlayerAnimation && network.IsHost)
                {
                    HandlePlayerAnimation(senderId, payload);
                }
                else if (type == MessageType.PlayerAnimation && !network.IsHost && senderId == 1)
                {
                    PlayerAnimationEvent animation = PlayerAnimationCodec.DecodeRelay(payload);
                    if (animation.OwnerPlayerId != network.LocalPlayerId)
                    {
                        PlayRemotePlayerAnimation(animation.OwnerPlayerId, animation);
                    }
                }
                else if (type == MessageType.CoinProjectile && network.IsHost)
                {
                    HandleCoinProjectile(senderId, payload);
                }
                else if (type == MessageType.CoinProjectile && !network.IsHost && senderId == 1)
                {
                    CoinProjectileEvent coin = CoinProjectileCodec.DecodeRelay(payload);
                    if (coin.OwnerPlayerId != network.LocalPlayerId)
                    {
                        PlayRemoteCoinProjectile(coin);
                    }
                }
                else if (type == MessageType.NailProjectile && network.IsHost)
                {
                    HandleNailProjectile(senderId, payload);
                }
                else if (type == MessageType.NailProjectile && !network.IsHost && senderId == 1)
                {
                    NailProjectileEvent nail = NailProjectileCodec.DecodeRelay(payload);
                    if (nail.OwnerPlayerId != network.LocalPlayerId)
                    {
                        PlayRemoteNailProjectile(nail);
                    }
                }
                else if (type == MessageType.RocketProjectile && network.IsHost)
                {
                    HandleRocketProjectile(senderId, payload);
                }
                else if (type == MessageType.RocketProjectile && !network.IsHost && senderId == 1)
                {
                    RocketProjectileEvent rocket = RocketProjectileCodec.DecodeRelay(payload);
                    if (rocket.OwnerPlayerId != network.LocalPlayerId)
                    {
                        PlayRemoteRocketProjectile(rocket);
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
                else if (type == MessageType.TeamMarker && !network.IsHost && senderId == 1)
                {
                    ReceiveTeamMarker(payload);
                }
                else if (type == MessageType.BonusPickupRequest && network.IsHost)
                {
                    HandleSecretBonusPickupRequest(senderId, payload);
                }
                else if (type == MessageType.BonusPickup && !network.IsHost && senderId == 1)
                {
                    ReceiveSecretBonusPickup(payload);
                }
                else if (type == MessageType.SecretMissionRequest && network.IsHost)
                {
                    SecretMissionSync.ReceiveRequest(senderId, payload, network);
                }
                else if (type == MessageType.SecretMissionUnlock && !network.IsHost && senderId == 1)
                {
                    SecretMissionSync.ReceiveUnlock(senderId, payload, network);
                }
            }
            catch (Exception exception)
            {
                // A single malformed packet must never unwind through the network pump. Reject
                // that packet and continue serving the session.
                suppressedRejectedMessageCounts.TryGetValue(type, out int suppressed);
                // Every rejection of this type is counted, including those whose log line is held
                // back below.
                suppressedRejectedMessageCounts[type] = suppressed + 1;
                // Logs at most once every 5 seconds per type, and the count resets after each
                // line. For example, one failure at t=0 logs and sets the next allowed log to t=5.
                // Two more at t=1 and t=2 leave the count at 2. A failure at t=6 then reads
                // suppressed=2 and logs "(2 similar packets suppressed in the last 5s)".
                if (!nextRejectedMessageLogAt.TryGetValue(type, out float nextLog) ||
                    Time.unscaledTime >= nextLog)
                {
                    nextRejectedMessageLogAt[type] = Time.unscaledTime + 5f;
                    Logger.LogWarning($"Rejected multiplayer message {type}: {exception.Message}{(suppressed > 0 ? $" ({suppressed} similar packets suppressed in the last 5s)" : string.Empty)}");
                    suppressedRejectedMessageCounts[type] = 0;
                }
            }
        }

        /// <summary>
        /// Only the local player's shots are sent. Nothing happens while disconnected, while the
        /// player is missing or dead, or when no weapon is equipped.
        /// </summary>
        public void NotifyLocalWeaponFire(byte fireKind)
        {
            if (!network.IsConnected || localPlayer == null || localPlayer.dead)
            {
                return;
            }
            // Aim comes from the camera's rotation when the controller has a camera, and from the
            // player body's rotation otherwise.
            Quaternion aim = localPlayer.cc != null && localPlayer.cc.cam != null
                ? localPlayer.cc.cam.transform.rotation
                : localPlayer.transform.rotation;
            GunControl gunControl = MonoSingleton<GunControl>.Instance;
            if (gunControl == null || gunControl.currentWeapon == null)
            {
                return;
            }
            // The slot is converted to the network numbering, and the variation is clamped to the
            // range 0 to 7 so the byte cast cannot wrap. An index of 9, for example, is sent as 7.
            // A slot and fire kind pair that WeaponFireCodec rejects stops the method before the
            // replay is recorded.
            byte slot = WeaponInventoryPolicy.ToNetworkSlot(gunControl.currentSlotIndex);
            byte variation = (byte)Mathf.Clamp(gunControl.currentVariationIndex, 0, 7);
            if (!WeaponFireCodec.IsValidWeaponFire(slot, fireKind))
            {
                return;
            }
            WeaponIdentifier identifier = gunControl.currentWeapon.GetComponent<WeaponIdentifier>();
            bool alternate = identifier != null && identifier.alternateVersion;
            // The replay is recorded before the solo-host check, so shots are still recorded when
            // nobody else is connected.
            RecordReplayFire(network.LocalPlayerId, new WeaponFireEvent
            {
                WeaponSlot = slot,
                WeaponVariation = variation,
                FireKind = fireKind,
                AimRotation = aim,
                WeaponAlternate = alternate
            });
            // A host with no other players has nobody to send to, so the method stops after
            // recording.
            if (network.IsHost && network.Players.Count <= 1)
            {
                return;
            }
            byte[] payload = WeaponFireCodec.Encode(slot, variation, fireKind, aim, alternate);
            // The host applies friendly fire itself and broadcasts a relay stamped with its own
            // player id, unreliably. A client sends the plain encoded shot to the host, which
            // relays it through the WeaponFire branch of OnNetworkMessage.
            if (network.IsHost)
            {
                ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent
                {
                    WeaponSlot = slot,
                    WeaponVariation = variation,
                    FireKind = fireKind,
                    AimRotation = aim
                });
                network.BroadcastUnreliable(MessageType.WeaponFire, WeaponFireCodec.EncodeRelay(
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
        /// Records every sound for replay first, even when disconnected. It then sends the sound
        /// only when it is sent from this peer and has not been filtered out.
        /// </summary>
        internal void NotifyLocalWorldAudio(AudioSource source, AudioClip clip, float volumeScale)
        {
            RecordReplayAudio(source, clip, volumeScale);
            // A host with no other players only records the sound.
            if (network.IsHost && network.Players.Count <= 1)
            {
                return;
            }
            // Sources marked with VoiceAudioMarker are never sent as world audio. Voice travels on
            // its own Voice message.
            if (source != null && source.GetComponent<VoiceAudioMarker>() != null)
            {
                return;
            }
            // Nothing is sent while disconnected, or while any of these static flags is set. The
            // flags belong to the audio, enemy, damage, item and world-object sync code, so sounds
            // played during those operations stay local.
            if (!network.IsConnected || WorldAudioSync.IsApplyingRemote || EnemySyncRegistry.IsReplayingAuthoritativeDamage || DamageRequestAuthority.IsCapturingNativeDamage ||
                ItemSync.IsApplyingScenario || WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation)
            {
                return;
            }
            // ShouldSendLocal decides whether this sound is sent and builds the payload. When it
            // returns false, nothing is sent.
            if (!worldAudioSync.ShouldSendLocal(source, clip, volumeScale, out byte[] payload, network.LocalPlayerId))
            {
                return;
            }
            // The host broadcasts to all players. A client sends to the host, whose WorldAudio
            // branch relays it with TryRelay. Both paths are unreliable.
            if (network.IsHost)
            {
                network.BroadcastUnreliable(MessageType.WorldAudio, payload);
            }
            else
            {
                network.SendUnreliableToHost(MessageType.WorldAudio, payload);
            }
        }
    }
}
