/*
 * Makes a client's pickup of a weapon, arm or alternate weapon wait for the host's approval, and
 * keeps the host's pickup spawn offers matched on every client. On the host, pickups found in the
 * current scene are recorded as descriptors keyed by their stable identity, and each one's first
 * active position is encoded as a SetActive offer that is broadcast or sent to a single player.
 * Clients apply these offers to re-enable the matching local pickups, and queue any offer whose
 * target cannot be resolved yet. When a client triggers GotActivated, ShouldActivate blocks it and
 * sends a sequenced request; the host checks it in TryAuthorizeRequest and produces a grant, and
 * ReceiveGrant replays GotActivated under a one-shot authorization. Update drives the throttled
 * offer work, the request resends and the retries of deferred grants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal sealed class WeaponPickupSync
    {
        /// <summary>
        /// Stored in the Sequence field of an encoded offer, where it tags the pickup type (1 for
        /// WeaponPickUp, 2 for AltPickUp) rather than counting anything.
        /// </summary>
        private const uint WeaponSource = 1u;
        private const uint AlternateSource = 2u;

        /// <summary>
        /// Host-side record for one pickup key. Offered is set once, on the first capture attempt
        /// while the pickup is active, and Position is frozen at that moment. Availability is the
        /// encoded offer, or null if encoding failed. Announced records whether that offer has been
        /// broadcast.
        /// </summary>
        private sealed class Descriptor
        {
            public WeaponPickupKind Kind;
            public byte Slot;
            public Vector3 Position;
            public Component Source;
            public bool Offered;
            public bool Announced;
            public byte[] Availability;
        }

        /// <summary>
        /// Client-side request still waiting for a grant. RetryAt is when it is next resent or
        /// retried, and GrantExpiresAt stays 0 until a grant is first deferred. Attempts counts
        /// sends, including the first.
        /// </summary>
        private sealed class PendingRequest
        {
            public uint Sequence;
            public WeaponPickupKind Kind;
            public byte Slot;
            public byte Variation;
            public Component Pickup;
            public float RetryAt;
            public float GrantExpiresAt;
            public int Attempts;
        }

        /// <summary>
        /// Client offers that could not be applied yet, kept by pickup key and retried every
        /// availability pass.
        /// </summary>
        private readonly Dictionary<uint, SceneObjectState> pendingAvailability =
            new Dictionary<uint, SceneObjectState>();
        /// <summary>
        /// Scratch list, because pendingAvailability cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<uint> appliedAvailability = new List<uint>();
        /// <summary>
        /// Keys this client has consumed through a grant. Later offers for these keys are dropped,
        /// so a pickup that was taken is not re-enabled.
        /// </summary>
        private readonly HashSet<uint> locallyConsumed = new HashSet<uint>();
        /// <summary>
        /// Each offer is applied at most once per key until availability is reset.
        /// </summary>
        private readonly HashSet<uint> appliedOffers = new HashSet<uint>();
        private readonly Dictionary<uint, Descriptor> descriptors = new Dictionary<uint, Descriptor>();
        /// <summary>
        /// Cached grants keyed by sender and request sequence, so a resent request gets the same
        /// grant again without being validated or rate-limited a second time.
        /// </summary>
        private readonly Dictionary<ulong, byte[]> grantReceipts = new Dictionary<ulong, byte[]>();
        private readonly Dictionary<uint, PendingRequest> pendingRequests = new Dictionary<uint, PendingRequest>();
        /// <summary>
        /// Grants that arrived before the client could act on them. Update replays them until they
        /// succeed or their pending request expires.
        /// </summary>
        private readonly Dictionary<uint, byte[]> deferredGrants = new Dictionary<uint, byte[]>();
        /// <summary>
        /// One-shot passes: ShouldActivate removes the instance on the next GotActivated and lets
        /// that call run.
        /// </summary>
        private readonly HashSet<WeaponPickUp> authorizedLocalActivations = new HashSet<WeaponPickUp>();
        private readonly HashSet<AltPickUp> authorizedLocalAlternateActivations = new HashSet<AltPickUp>();
        private readonly ReliableEventSequenceTracker requestSequences = new ReliableEventSequenceTracker();
        private readonly DamageRequestRateLimiter requestRateLimiter =
            new DamageRequestRateLimiter(3f, 8f);
        /// <summary>
        /// Unscaled time before which UpdateAvailability does nothing; each pass sets it 0.15 s
        /// ahead.
        /// </summary>
        private float nextAvailabilityUpdate;
        private bool discoverPickups;
        /// <summary>
        /// Client request counter. It skips 0 on wraparound because the codec rejects sequence 0.
        /// </summary>
        private uint nextRequestSequence;

        /// <summary>
        /// Makes the host rescan the scene for pickups on the next UpdateAvailability or
        /// SendAvailable.
        /// </summary>
        internal void InvalidateDiscovery()
        {
            discoverPickups = true;
        }

        /// <summary>
        /// Clears the offer state on the client side but keeps the descriptors. Marking every
        /// descriptor un-announced makes the host broadcast each offer again.
        /// </summary>
        private void ResetAvailability()
        {
            pendingAvailability.Clear();
            appliedAvailability.Clear();
            locallyConsumed.Clear();
            appliedOffers.Clear();
            foreach (Descriptor descriptor in descriptors.Values)
                descriptor.Announced = false;
            nextAvailabilityUpdate = 0f;
            discoverPickups = false;
        }

        /// <summary>
        /// A component counts only if it belongs to the current scene, has a primed identity and is
        /// not a checkpoint backup copy.
        /// </summary>
        private static bool Authored(Component source)
        {
            return source != null
                && SceneObjectIdentity.IsCurrentScene(source.gameObject.scene.name)
                && SceneObjectIdentity.HasPrimedIdentity(source.transform)
                && !SceneObjectIdentity.IsCheckpointBackup(source.transform);
        }

        private void DiscoverAuthoredPickups()
        {
            foreach (WeaponPickUp pickup in SceneQuery.FindInActiveScene<WeaponPickUp>(true))
            {
                if (Authored(pickup))
                    Remember(pickup);
            }
            foreach (AltPickUp pickup in SceneQuery.FindInActiveScene<AltPickUp>(true))
            {
                if (Authored(pickup))
                    Remember(pickup);
            }
        }

        /// <summary>
        /// Keeps an existing descriptor while the source object is the same. A different source for
        /// the same key gets a fresh descriptor, which clears Offered, Announced and Availability
        /// so the offer is captured again. Kind and slot are set only when a descriptor is created.
        /// </summary>
        private void Remember(uint key, Component source, WeaponPickupKind kind, byte slot)
        {
            Descriptor descriptor;
            if (!descriptors.TryGetValue(key, out descriptor))
            {
                descriptors[key] = descriptor = new Descriptor
                {
                    Kind = kind,
                    Slot = slot,
                    Source = source
                };
            }
            else if (descriptor.Source != source)
            {
                descriptors[key] = descriptor = new Descriptor
                {
                    Kind = kind,
                    Slot = slot,
                    Source = source
                };
            }
            CaptureOffer(descriptor);
        }

        /// <summary>
        /// Runs its capture once per descriptor. The sentinel OwnerId of 1 and the type tag in
        /// Sequence are exactly what ReceiveAvailable checks for.
        /// </summary>
        private static void CaptureOffer(Descriptor descriptor)
        {
            Component source = descriptor.Source;
            // Inactive or off-scene pickups return before Offered is set, so a pickup that is
            // enabled later is still captured on a later pass.
            if (descriptor.Offered || source == null || !source.gameObject.activeInHierarchy
                || !SceneObjectIdentity.IsCurrentScene(source.gameObject.scene.name)) return;
            // Set before the identity checks, so a pickup whose identity cannot be built is never
            // retried and keeps a null Availability.
            descriptor.Offered = true;
            descriptor.Position = source.transform.position;

            string scene;
            string path;
            byte componentIndex;
            if (!Authored(source) || !SceneObjectIdentity.TryBuild(
                source, out scene, out path, out componentIndex)) return;
            byte[] payload;
            if (SceneObjectStateCodec.TryEncode(new SceneObjectState
            {
                Sequence = source is AltPickUp ? AlternateSource : WeaponSource,
                OwnerId = 1u,
                Scene = scene,
                Path = path,
                ComponentIndex = componentIndex,
                Operation = SceneObjectOperation.SetActive,
                Active = true,
                Position = descriptor.Position,
                Rotation = source.transform.rotation
            }, out payload))
                descriptor.Availability = payload;
        }

        /// <summary>
        /// On the host, this discovers pickups if needed and broadcasts each offer not yet
        /// announced. On a client, it retries queued offers and drops the ones ApplyOffer reports
        /// as settled.
        /// </summary>
        private void UpdateAvailability(NetworkService network)
        {
            if (!network.SceneSnapshotSyncReady || Time.unscaledTime < nextAvailabilityUpdate
                || SceneLoadPatch.BlocksSharedWorldSimulation) return;
            nextAvailabilityUpdate = Time.unscaledTime + 0.15f;
            if (network.IsHost)
            {
                if (discoverPickups)
                {
                    DiscoverAuthoredPickups();
                    discoverPickups = false;
                }
                foreach (Descriptor descriptor in descriptors.Values)
                {
                    CaptureOffer(descriptor);
                    if (descriptor.Availability != null && !descriptor.Announced
                        && network.Players.Count > 1)
                    {
                        network.BroadcastReliable(MessageType.WeaponPickupAvailability,
                            descriptor.Availability);
                        descriptor.Announced = true;
                    }
                }
                return;
            }
            appliedAvailability.Clear();
            foreach (KeyValuePair<uint, SceneObjectState> entry in pendingAvailability)
            {
                if (ApplyOffer(entry.Key, entry.Value))
                    appliedAvailability.Add(entry.Key);
            }
            foreach (uint key in appliedAvailability)
                pendingAvailability.Remove(key);
        }

        /// <summary>
        /// Sends every encoded offer to one player whatever its Announced state, so a player who
        /// joins late gets the full set.
        /// </summary>
        internal void SendAvailable(NetworkService network, uint player)
        {
            if (!network.IsHost) return;
            if (discoverPickups)
            {
                DiscoverAuthoredPickups();
                discoverPickups = false;
            }
            foreach (Descriptor descriptor in descriptors.Values)
            {
                CaptureOffer(descriptor);
                if (descriptor.Availability != null)
                    network.SendToPlayer(player, MessageType.WeaponPickupAvailability, descriptor.Availability);
            }
        }

        /// <summary>
        /// Accepts only SetActive offers that activate a pickup, carry the sentinel owner and a
        /// known type tag, and belong to the current scene. The key is rebuilt from the scene, the
        /// path plus "@" plus the type's full name, and the component index. ApplyOffer later
        /// compares it with the resolved component's stable key.
        /// </summary>
        internal void ReceiveAvailable(byte[] payload, NetworkService network)
        {
            SceneObjectState state = SceneObjectStateCodec.Decode(payload);
            if (state.OwnerId != 1u || state.Operation != SceneObjectOperation.SetActive
                || !state.Active || (state.Sequence != WeaponSource && state.Sequence != AlternateSource)
                || !SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
            string type = state.Sequence == AlternateSource
                ? typeof(AltPickUp).FullName : typeof(WeaponPickUp).FullName;
            uint key = SceneObjectIdentity.HashStableIdentity(
                state.Scene, state.Path + "@" + type, state.ComponentIndex);
            if ((!network.SceneSnapshotSyncReady || SceneLoadPatch.BlocksSharedWorldSimulation) || !ApplyOffer(key, state))
            {
                // Accepts at most 128 distinct queued keys. A key already in the queue is always
                // overwritten with the newest state.
                if (pendingAvailability.Count < 128 || pendingAvailability.ContainsKey(key))
                    pendingAvailability[key] = state;
            }
        }

        /// <summary>
        /// Returns false only when the component cannot be resolved yet, which keeps the offer
        /// queued. Every other outcome returns true so the offer is dropped: another scene, already
        /// consumed or applied, failed identity check, key mismatch, or a weapon pickup already
        /// activated.
        /// </summary>
        private bool ApplyOffer(uint key, SceneObjectState state)
        {
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene) || locallyConsumed.Contains(key)
                || appliedOffers.Contains(key)) return true;
            Component source = state.Sequence == AlternateSource
                ? SceneObjectIdentity.Resolve<AltPickUp>(state.Scene, state.Path, state.ComponentIndex)
                : SceneObjectIdentity.Resolve<WeaponPickUp>(state.Scene, state.Path, state.ComponentIndex);
            if (source == null) return false;
            if (!Authored(source) || GetStableKey(source) != key || ((source as WeaponPickUp)?.activated ?? false)) return true;
            // Moves the pickup to the host's captured pose before enabling it.
            source.transform.SetPositionAndRotation(state.Position, state.Rotation);
            source.gameObject.SetActive(true);
            appliedOffers.Add(key);
            return true;
        }

        /// <summary>
        /// Full reset for a new scene. Unlike Reset it also discards descriptors and rediscovers
        /// pickups right away.
        /// </summary>
        public void CaptureScene()
        {
            Reset();
            descriptors.Clear();
            DiscoverAuthoredPickups();
        }

        /// <summary>
        /// Skips key 0 and inventory slots outside 0..6. The arm flag chooses the Arm kind over
        /// Weapon.
        /// </summary>
        private void Remember(WeaponPickUp pickup)
        {
            uint key = GetStableKey(pickup);
            if (key == 0 || pickup.inventorySlot < 0 || pickup.inventorySlot > 6) return;
            Remember(key, pickup, pickup.arm ? WeaponPickupKind.Arm : WeaponPickupKind.Weapon, (byte)pickup.inventorySlot);
        }

        /// <summary>
        /// A preference that maps to no slot (0) means the alternate pickup is not tracked.
        /// </summary>
        private void Remember(AltPickUp pickup)
        {
            uint key = GetStableKey(pickup);
            byte slot = GetSlotFromPreference(pickup.pPref);
            if (key == 0 || slot == 0) return;
            Remember(key, pickup, WeaponPickupKind.Alternate, slot);
        }

        /// <summary>
        /// Clears all request, grant and throttling state and then offer state. Descriptors are
        /// kept.
        /// </summary>
        public void Reset()
        {
            pendingRequests.Clear();
            deferredGrants.Clear();
            authorizedLocalActivations.Clear();
            authorizedLocalAlternateActivations.Clear();
            requestSequences.Clear();
            requestRateLimiter.Clear();
            nextRequestSequence = 0;
            grantReceipts.Clear();
            ResetAvailability();
        }

        /// <summary>
        /// Drops only the per-player sequence and rate state. Cached grant receipts for that player
        /// stay until Reset.
        /// </summary>
        public void RemovePlayer(uint playerId)
        {
            requestSequences.Remove(playerId);
            requestRateLimiter.Remove(playerId);
        }

        /// <summary>
        /// Returning true lets the original GotActivated run. Offline play and the host always
        /// allow it, and the host records the pickup first. A client allows only a pass issued by
        /// ReceiveGrant. Otherwise it blocks and sends a request, since SendRequest always returns
        /// false.
        /// </summary>
        public bool ShouldActivate(NetworkService network, WeaponPickUp pickup)
        {
            if (pickup == null || network == null || !network.IsConnected) return true;
            if (network.IsHost)
            {
                Remember(pickup);
                return true;
            }
            if (authorizedLocalActivations.Remove(pickup)) return true;
            uint key = GetStableKey(pickup);
            // A request already in flight for this key blocks the touch without sending a
            // duplicate.
            if (key == 0 || pendingRequests.ContainsKey(key)) return false;
            if (pickup.arm)
            {
                // Arm pickups use slots 0..2, matching the codec's arm range.
                if (pickup.inventorySlot < 0 || pickup.inventorySlot > 2) return false;
                return SendRequest(network, key, WeaponPickupKind.Arm,
                    (byte)pickup.inventorySlot, 0, pickup);
            }
            if (pickup.inventorySlot < 1 || pickup.inventorySlot > 6) return false;
            // The variation is the index of the first of up to 8 slot entries named after the
            // weapon plus "(Clone)". If none match, it is the next free index. For example, a slot
            // holding two other weapons gives variation 2, and a full slot of 8 without a match
            // gives 8, which is rejected.
            int gunIndex = pickup.inventorySlot - 1;
            GunControl gunControl = MonoSingleton<GunControl>.Instance;
            if (gunControl == null || gunControl.slots == null || gunIndex >= gunControl.slots.Count) return false;
            List<GameObject> slot = gunControl.slots[gunIndex];
            if (slot == null) return false;
            int variation = -1;
            string expectedName = pickup.weapon != null ? pickup.weapon.name + "(Clone)" : string.Empty;
            for (int i = 0; i < slot.Count && i < 8; i++)
            {
                if (slot[i] != null && slot[i].name == expectedName)
                {
                    variation = i;
                    break;
                }
            }
            if (variation < 0) variation = slot.Count;
            // The variation must fit the codec's 0..7 range.
            if (variation < 0 || variation >= 8) return false;
            return SendRequest(network, key, WeaponPickupKind.Weapon,
                (byte)pickup.inventorySlot, (byte)variation, pickup);
        }

        /// <summary>
        /// Same gate for alternate pickups. The slot comes from the preference string, and the
        /// variation is always 0.
        /// </summary>
        public bool ShouldActivate(NetworkService network, AltPickUp pickup)
        {
            if (pickup == null || network == null || !network.IsConnected) return true;
            if (network.IsHost)
            {
                Remember(pickup);
                return true;
            }
            if (authorizedLocalAlternateActivations.Remove(pickup)) return true;
            byte slot = GetSlotFromPreference(pickup.pPref);
            uint key = GetStableKey(pickup);
            if (slot == 0 || key == 0 || pendingRequests.ContainsKey(key)) return false;
            return SendRequest(network, key, WeaponPickupKind.Alternate, slot, 0, pickup);
        }

        /// <summary>
        /// Records the pending request before sending. If the first send fails, the entry is
        /// removed so a later touch can try again. The method always returns false, so the local
        /// activation stays blocked until a grant arrives.
        /// </summary>
        private bool SendRequest(NetworkService network, uint key, WeaponPickupKind kind,
            byte slot, byte variation, Component pickup)
        {
            nextRequestSequence++;
            if (nextRequestSequence == 0) nextRequestSequence = 1;
            pendingRequests[key] = new PendingRequest
            {
                Sequence = nextRequestSequence,
                Kind = kind,
                Slot = slot,
                Variation = variation,
                Pickup = pickup,
                RetryAt = Time.unscaledTime + 1.25f,
                Attempts = 1
            };
            if (!network.SendToHost(MessageType.WeaponPickupRequest,
                WeaponPickupCodec.Encode(nextRequestSequence, key, kind, slot, variation)))
                pendingRequests.Remove(key);
            return false;
        }

        /// <summary>
        /// Offer work runs for both roles. The retry logic below runs only on a client that has
        /// requests waiting.
        /// </summary>
        public void Update(NetworkService network)
        {
            if (network == null || !network.IsConnected) return;
            UpdateAvailability(network);
            if (network.IsHost || pendingRequests.Count == 0) return;
            float now = Time.unscaledTime;
            // Copies the keys because ReceiveGrant may remove from or add to deferredGrants during
            // the loop.
            List<uint> deferredKeys = new List<uint>(deferredGrants.Keys);
            for (int i = 0; i < deferredKeys.Count; i++)
            {
                PendingRequest pending;
                // A deferred grant with no matching request is dropped. One past its 15 s expiry
                // drops the request too. Otherwise it is replayed at most every 0.25 s, and
                // ReceiveGrant defers it again on failure.
                if (!pendingRequests.TryGetValue(deferredKeys[i], out pending))
                    deferredGrants.Remove(deferredKeys[i]);
                else if (now >= pending.GrantExpiresAt)
                {
                    deferredGrants.Remove(deferredKeys[i]);
                    pendingRequests.Remove(deferredKeys[i]);
                }
                else if (now >= pending.RetryAt)
                {
                    pending.RetryAt = now + 0.25f;
                    ReceiveGrant(deferredGrants[deferredKeys[i]]);
                }
            }
            // Requests that already hold a deferred grant are not resent, since the host has
            // already granted them.
            List<uint> stale = new List<uint>();
            foreach (KeyValuePair<uint, PendingRequest> entry in pendingRequests)
            {
                if (!deferredGrants.ContainsKey(entry.Key) && now >= entry.Value.RetryAt)
                    stale.Add(entry.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                PendingRequest pending;
                uint key = stale[i];
                if (!pendingRequests.TryGetValue(key, out pending)) continue;
                // Gives up after 8 sends in total, or once the pickup object has been destroyed
                // (Unity's null check).
                if (pending.Attempts >= 8 || pending.Pickup == null)
                {
                    pendingRequests.Remove(key);
                    continue;
                }
                pending.Attempts++;
                pending.RetryAt = now + 1.25f;
                // Resends with the original sequence, so the host's receipt cache returns the same
                // grant if it already approved it.
                network.SendToHost(MessageType.WeaponPickupRequest,
                    WeaponPickupCodec.Encode(pending.Sequence, key, pending.Kind,
                        pending.Slot, pending.Variation));
            }
        }

        /// <summary>
        /// Host-side validation. It returns true with the grant bytes when the request is approved,
        /// or repeats a cached grant. Decode throws on a malformed payload, and this method does
        /// not catch it.
        /// </summary>
        public bool TryAuthorizeRequest(uint senderId, byte[] payload,
            NetworkService network, out byte[] grant)
        {
            grant = null;
            if (network == null || !network.IsHost || !network.SceneSnapshotSyncReady
                || !network.Players.ContainsKey(senderId)
                || !network.HasFreshPlayerSnapshot(senderId, 1.0f)) return false;
            WeaponPickupRequest request = WeaponPickupCodec.Decode(payload);
            // Sender in the high 32 bits and sequence in the low 32. For example, sender 5 with
            // sequence 3 gives 0x0000000500000003.
            ulong receiptKey = ((ulong)senderId << 32) | request.Sequence;
            // Looked up before the rate limiter, so resends of an approved request cost no rate
            // budget.
            if (grantReceipts.TryGetValue(receiptKey, out grant)) return true;
            if (!requestRateLimiter.TryAccept(senderId, Time.unscaledTime)) return false;
            PlayerSnapshot player = network.Players[senderId];
            // Players with zero health or the Dead movement flag cannot pick up.
            if (player == null || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0) return false;
            Descriptor descriptor;
            // An unknown key gets one targeted scene search of the requested type before the
            // request is refused.
            if (!descriptors.TryGetValue(request.PickupKey, out descriptor))
            {
                if (request.Kind == WeaponPickupKind.Alternate)
                {
                    AltPickUp alternate = FindAlternatePickup(request.PickupKey);
                    if (alternate != null) Remember(alternate);
                }
                else
                {
                    WeaponPickUp weapon = FindWeaponPickup(request.PickupKey);
                    if (weapon != null) Remember(weapon);
                }
                if (!descriptors.TryGetValue(request.PickupKey, out descriptor)) return false;
            }
            CaptureOffer(descriptor);
            if (!descriptor.Offered || descriptor.Kind != request.Kind || descriptor.Slot != request.Slot
                || (descriptor.Position - player.Position).sqrMagnitude > 100.0f
                || !requestSequences.TryAccept(senderId, request.Sequence)) return false;
            // Only weapon pickups register an unlock with the network service. Arms and alternates
            // just get the grant.
            if (request.Kind == WeaponPickupKind.Weapon)
                network.AuthorizeWeaponUnlock(senderId, request.Slot, request.Variation);
            grant = WeaponPickupCodec.Encode(request.Sequence, request.PickupKey,
                request.Kind, request.Slot, request.Variation);
            grantReceipts[receiptKey] = grant;
            // Mirrors the pickup's activateOnPickup side effect on the host, enabling that object
            // only if it is an authored current-scene object that is still inactive.
            WeaponPickUp resolvedWeapon = descriptor.Source as WeaponPickUp;
            if (resolvedWeapon?.activateOnPickup != null
                && SceneObjectIdentity.IsCurrentScene(resolvedWeapon.activateOnPickup.scene.name)
                && SceneObjectIdentity.HasPrimedIdentity(resolvedWeapon.activateOnPickup.transform)
                && !SceneObjectIdentity.IsCheckpointBackup(resolvedWeapon.activateOnPickup.transform)
                && !resolvedWeapon.activateOnPickup.activeSelf) resolvedWeapon.activateOnPickup.SetActive(true);
            return true;
        }

        /// <summary>
        /// Acts only on a grant that matches the pending request's key, sequence and kind, so stale
        /// or repeated grants are ignored. If the needed controller singleton or a matching local
        /// pickup is missing, the grant is deferred and retried from Update.
        /// </summary>
        public void ReceiveGrant(byte[] payload)
        {
            WeaponPickupRequest grant = WeaponPickupCodec.Decode(payload);
            PendingRequest expected;
            if (!pendingRequests.TryGetValue(grant.PickupKey, out expected)
                || expected.Sequence != grant.Sequence || expected.Kind != grant.Kind) return;
            Component activation;
            if (grant.Kind == WeaponPickupKind.Weapon || grant.Kind == WeaponPickupKind.Arm)
            {
                // Arm grants need FistControl and weapon grants need GunControl before activation
                // can proceed.
                bool ready = grant.Kind == WeaponPickupKind.Arm
                    ? MonoSingleton<FistControl>.Instance != null
                    : MonoSingleton<GunControl>.Instance != null;
                if (!ready)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                WeaponPickUp weapon = expected.Pickup as WeaponPickUp;
                if (weapon == null) weapon = FindWeaponPickup(grant.PickupKey);
                // A local pickup whose arm flag or inventory slot differs from the grant is
                // treated as not ready, not as rejected.
                if (weapon == null || weapon.arm != (grant.Kind == WeaponPickupKind.Arm)
                    || weapon.inventorySlot != grant.Slot)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                authorizedLocalActivations.Add(weapon);
                activation = weapon;
            }
            else
            {
                if (MonoSingleton<GunSetter>.Instance == null)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                AltPickUp alternate = expected.Pickup as AltPickUp;
                if (alternate == null) alternate = FindAlternatePickup(grant.PickupKey);
                // An alternate grant must name the same slot as the pickup's preference and carry
                // variation 0.
                if (alternate == null || GetSlotFromPreference(alternate.pPref) != grant.Slot
                    || grant.Variation != 0)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                authorizedLocalAlternateActivations.Add(alternate);
                activation = alternate;
            }
            // The request is finished before activation, so nothing is retried even if
            // GotActivated throws.
            pendingRequests.Remove(grant.PickupKey);
            deferredGrants.Remove(grant.PickupKey);
            try
            {
                if (activation is WeaponPickUp weaponActivation) weaponActivation.GotActivated();
                else if (activation is AltPickUp alternateActivation) alternateActivation.GotActivated();
                // Marked consumed only if GotActivated returned normally. The finally block
                // removes any pass it did not use.
                locallyConsumed.Add(grant.PickupKey);
            }
            finally
            {
                if (activation is WeaponPickUp consumedWeapon) authorizedLocalActivations.Remove(consumedWeapon);
                else if (activation is AltPickUp consumedAlternate)
                    authorizedLocalAlternateActivations.Remove(consumedAlternate);
            }
        }

        /// <summary>
        /// The 15 s expiry is set on the first deferral only, so repeated deferrals do not extend
        /// it. The payload is cloned so the stored copy does not share the caller's array.
        /// </summary>
        private void DeferGrant(uint key, PendingRequest expected, byte[] payload)
        {
            if (expected.GrantExpiresAt <= 0f)
                expected.GrantExpiresAt = Time.unscaledTime + 15f;
            expected.RetryAt = Time.unscaledTime + 0.25f;
            deferredGrants[key] = (byte[])payload.Clone();
        }

        /// <summary>
        /// Linear scan that returns the first authored pickup with the key, or null.
        /// </summary>
        private static WeaponPickUp FindWeaponPickup(uint key)
        {
            foreach (WeaponPickUp pickup in SceneQuery.FindInActiveScene<WeaponPickUp>(true))
            {
                if (Authored(pickup) && GetStableKey(pickup) == key) return pickup;
            }
            return null;
        }

        private static AltPickUp FindAlternatePickup(uint key)
        {
            foreach (AltPickUp pickup in SceneQuery.FindInActiveScene<AltPickUp>(true))
            {
                if (Authored(pickup) && GetStableKey(pickup) == key) return pickup;
            }
            return null;
        }

        /// <summary>
        /// Example: " Weapon.Shotgun" trims and lowercases to "weapon.shotgun", loses the
        /// 7-character "weapon." prefix, and matches "sho", giving 2. Results are 1..5, matching
        /// the codec's alternate range, and 0 means not recognised.
        /// </summary>
        private static byte GetSlotFromPreference(string preference)
        {
            if (string.IsNullOrEmpty(preference)) return 0;
            string normalized = preference.Trim().ToLowerInvariant();
            if (normalized.StartsWith("weapon.")) normalized = normalized.Substring(7);
            if (normalized.StartsWith("rev") || normalized.StartsWith("revolver")) return 1;
            if (normalized.StartsWith("sho") || normalized.StartsWith("shotgun")) return 2;
            if (normalized.StartsWith("nai") || normalized.StartsWith("nail")) return 3;
            if (normalized.StartsWith("rai") || normalized.StartsWith("rail")) return 4;
            if (normalized.StartsWith("rock") || normalized.StartsWith("rocket")) return 5;
            return 0;
        }

        private static uint GetStableKey(Component component)
        {
            return SceneObjectIdentity.GetStableKey(component);
        }
    }

    /// <summary>
    /// Decoded form used for both requests and grants, which share one wire layout.
    /// </summary>
    internal sealed class WeaponPickupRequest
    {
        public uint Sequence;
        public uint PickupKey;
        public WeaponPickupKind Kind;
        public byte Slot;
        public byte Variation;
    }

    /// <summary>
    /// Fixed 11-byte layout: a 4-byte sequence, a 4-byte pickup key, then one byte each for kind,
    /// slot and variation. BinaryWriter writes the integers little-endian.
    /// </summary>
    internal static class WeaponPickupCodec
    {
        private const int PayloadLength = 11;

        public static byte[] Encode(uint sequence, uint pickupKey, WeaponPickupKind kind, byte slot, byte variation)
        {
            // Throws rather than returning a failure, so callers must pass values already checked
            // against the same ranges.
            if (sequence == 0 || pickupKey == 0 || !IsValidSlot(kind, slot) || variation >= 8)
                throw new ArgumentOutOfRangeException();
            using (MemoryStream stream = new MemoryStream(PayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(sequence);
                writer.Write(pickupKey);
                writer.Write((byte)kind);
                writer.Write(slot);
                writer.Write(variation);
                return stream.ToArray();
            }
        }

        public static WeaponPickupRequest Decode(byte[] payload)
        {
            // Any length other than 11 bytes is rejected with InvalidDataException before reading.
            if (payload == null || payload.Length != PayloadLength)
                throw new InvalidDataException("Invalid weapon pickup payload length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                WeaponPickupRequest request = new WeaponPickupRequest
                {
                    Sequence = reader.ReadUInt32(),
                    PickupKey = reader.ReadUInt32(),
                    Kind = (WeaponPickupKind)reader.ReadByte(),
                    Slot = reader.ReadByte(),
                    Variation = reader.ReadByte()
                };
                // Applies the same checks as Encode, and also requires variation 0 for every kind
                // except Weapon.
                if (request.Sequence == 0 || request.PickupKey == 0 || !IsValidSlot(request.Kind, request.Slot)
                    || request.Variation >= 8 || (request.Kind != WeaponPickupKind.Weapon && request.Variation != 0))
                    throw new InvalidDataException("Invalid weapon pickup values.");
                return request;
            }
        }

        /// <summary>
        /// Weapon slots are 1..6, alternate slots 1..5 and arm slots 0..2. Any other kind value is
        /// invalid.
        /// </summary>
        private static bool IsValidSlot(WeaponPickupKind kind, byte slot)
        {
            return kind == WeaponPickupKind.Weapon ? slot > 0 && slot <= 6
                : kind == WeaponPickupKind.Alternate ? slot > 0 && slot <= 5
                : kind == WeaponPickupKind.Arm && slot <= 2;
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original GotActivated. With no plugin
    /// instance, the original always runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WeaponPickUp), "GotActivated")]
    internal static class WeaponPickupSyncPatch
    {
        private static bool Prefix(WeaponPickUp __instance)
        {
            return BloodlinkPlugin.Instance == null
                || BloodlinkPlugin.Instance.ShouldActivateWeaponPickup(__instance);
        }
    }

    /// <summary>
    /// Same gate for alternate pickups. Returning false stops the original GotActivated from
    /// running.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(AltPickUp), "GotActivated")]
    internal static class AlternatePickupSyncPatch
    {
        private static bool Prefix(AltPickUp __instance)
        {
            return BloodlinkPlugin.Instance == null
                || BloodlinkPlugin.Instance.ShouldActivateAlternatePickup(__instance);
        }
    }
}
