/*
 * Replicates secret bonus pickups, routes incoming network messages to handlers by type and sender
 * role, and sends local weapon fire, world audio, animation, parry and coin events. A client
 * pickup request goes to the host, which validates it, collects the bonus through its own player
 * collider, records it and broadcasts a relay. Clients apply that relay; if it cannot be applied
 * yet, it waits in pendingSecretBonusRelays for up to 15 seconds and RetrySecretBonusPickups tries
 * it again. Exceptions from any handler are counted per message type and logged at most once every
 * 5 seconds per type.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using Object = UnityEngine.Object;
#nullable enable
namespace ULTRAKILL.Bloodlink.Core
{
	public sealed partial class BloodlinkPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Host-side check of a client's pickup request. Any failed check returns without a reply.
		/// Only a request that passes every check collects the bonus, is recorded and is relayed to
		/// all players.
		/// </summary>
		private void HandleSecretBonusPickupRequest(uint senderId, byte[] payload)
		{
			if (!network.IsHost || !network.IsConnected) return;
			SecretBonusPickupRequest request = BonusPickupCodec.DecodeRequest(payload);
			SecretBonusLocation location = request.Location;
			if (!SceneObjectIdentity.IsCurrentScene(location.SceneName)) return;
			// The sender must have a player snapshot that passes HasFreshPlayerSnapshot with 1f as
			// the freshness argument, so a stale position cannot be used in the distance test
			// below.
			if (!network.HasFreshPlayerSnapshot(senderId, 1f)) return;
			// Rejects the request when the sender has no snapshot entry, the entry is null, or bit
			// 4 of its MovementFlags is set.
			if (!network.Players.TryGetValue(senderId, out PlayerSnapshot? pickupSender) || pickupSender is null || (pickupSender.MovementFlags & 4) != 0) return;
			if (!secretBonusRateLimiter.TryAccept(senderId, Time.unscaledTime)) return;
			// The sequence check follows the rate limiter, so a request dropped by the rate limit
			// never reaches the sequence tracker.
			if (!secretBonusSequences.TryAccept(senderId, request.Sequence)) return;
			Bonus? bonus = SceneObjectIdentity.Resolve<Bonus>(location.SceneName, location.ObjectPath, location.ComponentIndex);
			// The resolved object must be a normal bonus (not ghost, not superCharge) whose
			// secretNumber matches the one in the request, so a path that resolves to a different
			// bonus is refused.
			if (bonus == null || bonus.ghost || bonus.superCharge || bonus.secretNumber != location.SecretNumber) return;
			// A bonus that is already activated is neither collected again nor relayed again, so
			// duplicate requests from several clients produce one broadcast.
			if (SecretBonusReplicationPatch.IsActivated(bonus)) return;
			// Squared distance against 900 is a 30-unit radius: a sender 25 units away gives 625
			// and passes, while one 31 units away gives 961 and is rejected.
			if ((bonus.transform.position - pickupSender.Position).sqrMagnitude > 900f) return;
			// The host collects the bonus with its own player's collider, not the sender's. With
			// no collider, or if ApplyRemotePickup fails, nothing is recorded or broadcast.
			Collider? pickupCollider = GetLocalPlayerCollider();
			if (pickupCollider == null) return;
			if (!SecretBonusReplicationPatch.ApplyRemotePickup(bonus, pickupCollider)) return;
			RecordCollectedSecretBonus(location);
			network.BroadcastReliable(MessageType.BonusPickup, BonusPickupCodec.EncodeRelay(location));
		}

		/// <summary>
		/// Client side of the relay. When the pickup applies, any queued entry for the same key is
		/// dropped. Otherwise the entry is stored or overwritten with a fresh 15-second expiry, so
		/// repeated relays for one bonus keep a single pending entry.
		/// </summary>
		private void ReceiveSecretBonusPickup(byte[] payload)
		{
			SecretBonusLocation location = BonusPickupCodec.DecodeRelay(payload);
			if (!SceneObjectIdentity.IsCurrentScene(location.SceneName)) return;
			string key = SecretBonusKey(location);
			bool applied = TryApplySecretBonusPickup(location);
			if (applied) pendingSecretBonusRelays.Remove(key);
			else pendingSecretBonusRelays[key] = new PendingSecretBonus { Location = location, ExpiresAt = Time.unscaledTime + 15f };
		}

		/// <summary>
		/// True means the relay needs no more work: either it was applied, or the bonus is not
		/// eligible or already activated. False means try again later: no live local player, the
		/// object does not resolve yet, there is no collider, or the pickup did not apply.
		/// </summary>
		private bool TryApplySecretBonusPickup(SecretBonusLocation location)
		{
			if (localPlayer == null || localPlayer.dead) return false;
			Bonus? bonus = SceneObjectIdentity.Resolve<Bonus>(location.SceneName, location.ObjectPath, location.ComponentIndex);
			if (bonus == null) return false;
			if (bonus.ghost || bonus.superCharge || bonus.secretNumber != location.SecretNumber) return true;
			if (SecretBonusReplicationPatch.IsActivated(bonus)) return true;
			Collider? pickupCollider = GetLocalPlayerCollider();
			if (pickupCollider == null) return false;
			return SecretBonusReplicationPatch.ApplyRemotePickup(bonus, pickupCollider);
		}

		/// <summary>
		/// Copies the keys into a list first because entries are removed from the dictionary inside
		/// the loop.
		/// </summary>
		private void RetrySecretBonusPickups()
		{
			if (pendingSecretBonusRelays.Count == 0) return;
			List<string> keys = new(pendingSecretBonusRelays.Keys);
			float now = Time.unscaledTime;
			foreach (string key in keys)
			{
				if (!pendingSecretBonusRelays.TryGetValue(key, out PendingSecretBonus pending)) continue;
				// Short-circuit order matters. Expired entries and entries from another scene are
				// dropped without an apply attempt, and an entry is removed only when the apply
				// attempt returns true.
				if (pending.ExpiresAt <= now || !SceneObjectIdentity.IsCurrentScene(pending.Location.SceneName) || TryApplySecretBonusPickup(pending.Location))
				{
					pendingSecretBonusRelays.Remove(key);
				}
			}
		}

		/// <summary>
		/// The key joins scene name, object path, component index and secret number with colons.
		/// For example, scene "A", path "B/C", index 0 and secret 3 give "A:B/C:0:3".
		/// </summary>
		private static string SecretBonusKey(SecretBonusLocation location) => $"{location.SceneName}:{location.ObjectPath}:{location.ComponentIndex}:{location.SecretNumber}";

		/// <summary>
		/// Static, so it reads the plugin through Instance. It uses the tracked local player if
		/// there is one, otherwise it searches the scene for a NewMovement. It prefers
		/// playerCollider and falls back to any Collider on the player object.
		/// </summary>
		private static Collider? GetLocalPlayerCollider()
		{
			BloodlinkPlugin plugin = Instance;
			NewMovement? player = plugin != null && plugin.localPlayer != null ? plugin.localPlayer : Object.FindObjectOfType<NewMovement>();
			if (player == null) return null;
			return player.playerCollider != null ? player.playerCollider : player.GetComponent<Collider>();
		}

		/// <summary>
		/// Linear scan that compares all four location fields (strings compared ordinally), so each
		/// bonus is recorded once no matter how many valid requests arrive.
		/// </summary>
		private void RecordCollectedSecretBonus(SecretBonusLocation location)
		{
			foreach (SecretBonusLocation existing in collectedSecretBonuses)
			{
				if (existing.ComponentIndex == location.ComponentIndex && string.Equals(existing.SceneName, location.SceneName, StringComparison.Ordinal)
				    && string.Equals(existing.ObjectPath, location.ObjectPath, StringComparison.Ordinal) && existing.SecretNumber == location.SecretNumber) return;
			}
			collectedSecretBonuses.Add(location);
		}

		/// <summary>
		/// Resets several session subsystems as well as the secret bonus state, and restarts the
		/// local pickup sequence counter at 0.
		/// </summary>
		private void ResetSecretBonusSession()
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
			nextSecretBonusSequence = 0;
		}

		/// <summary>
		/// Drops every piece of per-player state held here and in the listed subsystems, so no rate
		/// limit, sequence, marker or animation state for that id remains after the player leaves.
		/// </summary>
		private void OnPlayerLeft(uint id)
		{
			EnemyMeleeSync.ForgetPlayer(id);
			resyncRequestRateLimiter.Remove(id);
			sceneObjectStateSync.OnPlayerLeft(id);
			ItemSync.ForgetPlayer(network, id);
			pendingRemoteAnimations.Remove(id);
			SceneLoadPatch.OnPlayerLeft(id);
			LevelProgressionCoordinator.ForgetPlayer(id);
			// Removes every team marker this player owned, not just one.
			activeTeamMarkers.RemoveAll(marker => marker.OwnerPlayerId == id);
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

		/// <summary>
		/// The first matching branch wins. Host-authority requests need network.IsHost, and most
		/// state pushed to clients also needs senderId == 1. A type with no matching branch, or one
		/// that fails its guards, is ignored. Where a type appears twice, as with WorldAudio,
		/// WeaponFire and LevelTransition, the role decides which handler runs.
		/// </summary>
		private void OnNetworkMessage(uint senderId, MessageType type, byte[] payload)
		{
			try
			{
				if (type == MessageType.ChessSession)
				{
					MuseumChessSession.Receive(senderId, payload, this);
				}
				else if (type == MessageType.LevelExit)
				{
					LevelExitCoordinator.Receive(senderId, payload, this);
				}
				else if (type == MessageType.ManualRecoveryRequest && network.IsHost)
				{
					EncounterRecovery.ReceiveManualRequest(senderId, payload, this);
				}
				else if (type == MessageType.EncounterRecovery && !network.IsHost && senderId == 1)
				{
					EncounterRecovery.Receive(payload, this);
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
					// A parry result goes to everyone reliably, and only when the host authorizes
					// the request.
					if (enemyProjectileSync.TryAuthorizeParry(senderId, payload, network, out byte[] result))
						network.BroadcastReliable(MessageType.EnemyProjectileParryResult, result);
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
				else if (type == MessageType.ItemRequest && network.IsHost)
				{
					ItemSync.ReceiveRequest(senderId, payload, network);
				}
				else if (type == MessageType.ItemState && !network.IsHost && senderId == 1)
				{
					ItemSync.Receive(payload, network);
				}
				else if (type == MessageType.ResyncRequest && network.IsHost && payload.Length == 0 && network.Players.ContainsKey(senderId) && resyncRequestRateLimiter.TryAccept(senderId, Time.unscaledTime))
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
					// The grant goes only to the requesting player, not to everyone.
					if (weaponPickupSync.TryAuthorizeRequest(senderId, payload, network, out byte[] grant))
						network.SendToPlayer(senderId, MessageType.WeaponPickupGrant, grant);
				}
				else if (type == MessageType.WeaponPickupGrant && !network.IsHost && senderId == 1)
				{
					weaponPickupSync.ReceiveGrant(payload);
				}
				else if (type == MessageType.LevelTransition && !network.IsHost)
				{
					// Host is authoritative for campaign position.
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
				else if (type == MessageType.SessionRules && !network.IsHost && senderId == 1 && payload.Length == 1 && payload[0] <= 1)
				{
					remoteFriendlyFire = payload[0] == 1;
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
					// Only commit events from the host are applied; other checkpoint kinds are
					// ignored on clients.
					if (checkpoint.Kind == CheckpointEventKind.Commit)
						CheckpointCoordinator.ApplyCommit(checkpoint);
				}
				else if (type == MessageType.WeaponFire && network.IsHost)
				{
					HandleWeaponFire(senderId, payload);
				}
				else if (type == MessageType.WeaponFire && !network.IsHost && senderId == 1)
				{
					WeaponFireEvent fire = WeaponFireCodec.DecodeRelay(payload);
					// The host's relay also reaches the player who fired, so events owned by the
					// local player are skipped to avoid playing them twice. The same owner check
					// is used for animations and projectiles below.
					if (fire.OwnerPlayerId != network.LocalPlayerId) PlayRemoteWeaponFire(fire.OwnerPlayerId, fire);
				}
				else if (type == MessageType.PlayerAnimation && network.IsHost)
				{
					HandlePlayerAnimation(senderId, payload);
				}
				else if (type == MessageType.PlayerAnimation && !network.IsHost && senderId == 1)
				{
					PlayerAnimationEvent animation = PlayerAnimationCodec.DecodeRelay(payload);
					if (animation.OwnerPlayerId != network.LocalPlayerId) PlayRemotePlayerAnimation(animation.OwnerPlayerId, animation);
				}
				else if (type == MessageType.CoinProjectile && network.IsHost)
				{
					HandleCoinProjectile(senderId, payload);
				}
				else if (type == MessageType.CoinProjectile && !network.IsHost && senderId == 1)
				{
					CoinProjectileEvent projectile = CoinProjectileCodec.DecodeRelay(payload);
					if (projectile.OwnerPlayerId != network.LocalPlayerId) PlayRemoteCoinProjectile(projectile);
				}
				else if (type == MessageType.NailProjectile && network.IsHost)
				{
					HandleNailProjectile(senderId, payload);
				}
				else if (type == MessageType.NailProjectile && !network.IsHost && senderId == 1)
				{
					NailProjectileEvent projectile = NailProjectileCodec.DecodeRelay(payload);
					if (projectile.OwnerPlayerId != network.LocalPlayerId) PlayRemoteNailProjectile(projectile);
				}
				else if (type == MessageType.RocketProjectile && network.IsHost)
				{
					HandleRocketProjectile(senderId, payload);
				}
				else if (type == MessageType.RocketProjectile && !network.IsHost && senderId == 1)
				{
					RocketProjectileEvent projectile = RocketProjectileCodec.DecodeRelay(payload);
					if (projectile.OwnerPlayerId != network.LocalPlayerId) PlayRemoteRocketProjectile(projectile);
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
			}
			catch (Exception ex)
			{
				// The counter is read before it is incremented, so the logged number counts only
				// earlier suppressed failures. Trace: the first failure logs and resets the count
				// to 0, three more within 5 seconds raise it to 3, and the next failure after the
				// window logs "(3 similar packets suppressed ...)" and resets it.
				suppressedRejectedMessageCounts.TryGetValue(type, out int suppressed);
				suppressedRejectedMessageCounts[type] = suppressed + 1;

				// Do not emit thousands of identical lines during a storm.
				// The first occurrence for each message type is logged and a count is added later.
				if (!nextRejectedMessageLogAt.TryGetValue(type, out float nextLogAt) || Time.unscaledTime >= nextLogAt)
				{
					nextRejectedMessageLogAt[type] = Time.unscaledTime + 5f;
					Logger.LogWarning($"Rejected multiplayer message {type}: {ex.Message}{(suppressed > 0 ? $" ({suppressed} similar packets suppressed in the last 5s)" : string.Empty)}");
					suppressedRejectedMessageCounts[type] = 0;
				}
			}
		}

		/// <summary>
		/// Sends nothing unless the session is connected, the local player is alive and a weapon is
		/// equipped. The aim comes from the camera rotation when one exists, otherwise from the
		/// player transform.
		/// </summary>
		public void NotifyLocalWeaponFire(byte fireKind)
		{
			if (!network.IsConnected || localPlayer == null || localPlayer.dead) return;

			Quaternion aim = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation;
			GunControl gun = MonoSingleton<GunControl>.Instance;
			if (gun == null || gun.currentWeapon == null) return;
			byte weaponSlot = WeaponInventoryPolicy.ToNetworkSlot(gun.currentSlotIndex);
			// Clamped to 0..7 before the byte cast, so a variation index of 9 is sent as 7 and -1
			// as 0.
			byte weaponVariation = (byte)Mathf.Clamp(gun.currentVariationIndex, 0, 7);
			if (!WeaponFireCodec.IsValidWeaponFire(weaponSlot, fireKind)) return;
			WeaponIdentifier identifier = gun.currentWeapon.GetComponent<WeaponIdentifier>();
			bool alternateFire = identifier != null && identifier.alternateVersion;
			byte[] payload = WeaponFireCodec.Encode(weaponSlot, weaponVariation, fireKind, aim, alternateFire);

			// The host applies friendly fire locally and then broadcasts the shot unreliably,
			// tagged with its own player id. Clients send the shot to the host without an owner
			// id.
			if (network.IsHost)
			{
				ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent
				{
					WeaponSlot = weaponSlot,
					WeaponVariation = weaponVariation,
					FireKind = fireKind,
					AimRotation = aim
				});
				network.BroadcastUnreliable(MessageType.WeaponFire, WeaponFireCodec.EncodeRelay(network.LocalPlayerId, weaponSlot, weaponVariation, fireKind, aim, alternateFire));
			}
			else if (FriendlyFireEnabled)
			{
				// Damage must reach the authority, so this is sent reliably even though normal fire remains unreliable.
				network.SendToHost(MessageType.WeaponFire, payload);
			}
			else
			{
				network.SendUnreliableToHost(MessageType.WeaponFire, payload);
			}
		}

		internal void NotifyLocalWorldAudio(AudioSource source, AudioClip clip, float volumeScale)
		{
			// Skips sending while any remote-apply, replay or native-capture flag is set, so audio
			// played during those operations is not sent out as a local sound.
			if (!network.IsConnected || WorldAudioSync.IsApplyingRemote || EnemySyncRegistry.IsReplayingAuthoritativeDamage || DamageRequestAuthority.IsCapturingNativeDamage || ItemSync.IsApplyingScenario || WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation) return;
			// ShouldSendLocal decides whether this sound is sent at all and builds the payload; a
			// false result sends nothing.
			if (!worldAudioSync.ShouldSendLocal(source, clip, volumeScale, out byte[] payload, network.LocalPlayerId)) return;
			if (network.IsHost) network.BroadcastUnreliable(MessageType.WorldAudio, payload);
			else network.SendUnreliableToHost(MessageType.WorldAudio, payload);
		}

		public void NotifyLocalPlayerAnimation(PlayerAnimationAction action, float speed)
		{
			if (!network.IsConnected || localPlayer == null || localPlayer.dead) return;
			byte[] request = PlayerAnimationCodec.Encode(action, speed);
			// A send is reliable when the codec requires it for this action, or when friendly fire
			// is on and the action is a punch, so punch damage reaches the host.
			bool reliable = PlayerAnimationCodec.RequiresReliableDelivery(action) || (FriendlyFireEnabled && action == PlayerAnimationAction.Punch);
			if (network.IsHost)
			{
				// On the host, a punch goes into friendly fire as a slot-0 weapon event using the
				// same camera-or-transform aim as weapon fire.
				if (action == PlayerAnimationAction.Punch)
					ApplyFriendlyFire(network.LocalPlayerId, new WeaponFireEvent { WeaponSlot = 0, AimRotation = localPlayer.cc != null && localPlayer.cc.cam != null ? localPlayer.cc.cam.transform.rotation : localPlayer.transform.rotation });
				byte[] local = PlayerAnimationCodec.EncodeRelay(network.LocalPlayerId, action, speed);
				if (reliable)
				{
					network.BroadcastReliable(MessageType.PlayerAnimation, local);
				}
				else
				{
					network.BroadcastUnreliable(MessageType.PlayerAnimation, local);
				}
			}
			else if (reliable) network.SendToHost(MessageType.PlayerAnimation, request);
			else network.SendUnreliableToHost(MessageType.PlayerAnimation, request);
		}

		public void NotifyLocalParry(NewMovement movement)
		{
			// Only parries by the tracked local player are sent; other NewMovement instances are
			// ignored.
			if (movement != null && movement == localPlayer) NotifyLocalPlayerAnimation(PlayerAnimationAction.Parry, 1f);
		}

		public void NotifyLocalCoinSpawn(Coin coin)
		{
			if (!network.IsConnected || coin == null || coin.sourceWeapon == null || localPlayer == null || localPlayer.dead) return;
			GunControl? gun = localGun != null ? localGun : MonoSingleton<GunControl>.Instance;
			// Only coins whose sourceWeapon is the currently held weapon and that have a rigidbody
			// are sent.
			if (gun == null || coin.sourceWeapon != gun.currentWeapon || coin.rb == null) return;

			CoinProjectileEvent coinEvent = new()
			{
				WeaponVariation = network.CurrentWeaponVariation,
				Position = coin.transform.position,
				Rotation = coin.transform.rotation,
				Velocity = coin.rb.velocity,
				Gravity = coin.rb.GetGravityDirection() * Physics.gravity.magnitude,
				AngularVelocity = coin.rb.angularVelocity
			};

			// The host broadcasts the coin reliably under its own id. A client sends a launch
			// request, which the host handles in HandleCoinProjectile.
			if (network.IsHost)
			{
				network.BroadcastReliable(MessageType.CoinProjectile, CoinProjectileCodec.EncodeRelay(network.LocalPlayerId, coinEvent));
			}
			else
			{
				network.SendToHost(MessageType.CoinProjectile, CoinProjectileCodec.EncodeLaunchRequest(coinEvent));
			}
		}
	}
}
