/*
 * Makes weapon, arm and alternate pickups host-authoritative in multiplayer. On a client,
 * ShouldActivate blocks a pickup's activation and sends a sequenced request to the host.
 * TryAuthorizeRequest on the host checks that request against descriptors taken from the scene and
 * returns a grant. ReceiveGrant marks the matching local pickup as authorized and calls
 * GotActivated again, so the next ShouldActivate for it passes. Update resends unanswered requests
 * and retries grants whose pickup could not yet be matched. Keys come from SceneObjectIdentity,
 * and a key of 0 is always treated as unusable.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal sealed class WeaponPickupSync
    {
        /// <summary>
        /// Host-side record of one scene pickup, used to check a request's kind and slot and the
        /// sender's distance to Position.
        /// </summary>
        sealed class Descriptor
        {
            public WeaponPickupKind Kind;
            public byte Slot;
            public Vector3 Position;
        }

        /// <summary>
        /// Client-side state for one request awaiting a grant, keyed in pendingRequests by the
        /// pickup's stable key. RetryAt schedules the next resend or deferred-grant retry;
        /// GrantExpiresAt stays 0 until a grant is first deferred.
        /// </summary>
        sealed class PendingRequest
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

        readonly Dictionary<uint, Descriptor> descriptors = new Dictionary<uint, Descriptor>();
        /// <summary>
        /// Host-side grants already issued, keyed by sender id in the high 32 bits and request
        /// sequence in the low 32, so a resent request gets the identical grant back. Sender 3 with
        /// sequence 5 gives 0x0000000300000005.
        /// </summary>
        readonly Dictionary<ulong, byte[]> grantReceipts = new Dictionary<ulong, byte[]>();
        readonly Dictionary<uint, PendingRequest> pendingRequests = new Dictionary<uint, PendingRequest>();
        /// <summary>
        /// Client-side grant payloads that arrived before the matching local pickup could be found;
        /// Update retries them.
        /// </summary>
        readonly Dictionary<uint, byte[]> deferredGrants = new Dictionary<uint, byte[]>();
        /// <summary>
        /// Pickups whose grant has arrived; ShouldActivate removes the entry and lets exactly that
        /// one activation through.
        /// </summary>
        readonly HashSet<WeaponPickUp> authorizedLocalActivations = new HashSet<WeaponPickUp>();
        readonly HashSet<AltPickUp> authorizedLocalAlternateActivations = new HashSet<AltPickUp>();
        readonly ReliableEventSequenceTracker requestSequences = new ReliableEventSequenceTracker();
        readonly DamageRequestRateLimiter requestRateLimiter = new DamageRequestRateLimiter(3f, 8f);
        /// <summary>
        /// Client-side request counter; it is incremented before each use and never left at 0 by
        /// SendRequest.
        /// </summary>
        uint nextRequestSequence;

        /// <summary>
        /// Rebuilds the host's descriptor table from loaded pickups. The scene check drops prefab
        /// and asset objects, which FindObjectsOfTypeAll also returns.
        /// </summary>
        public void CaptureScene()
        {
            descriptors.Clear();
            WeaponPickUp[] weaponPickups = Resources.FindObjectsOfTypeAll<WeaponPickUp>();
            foreach (WeaponPickUp pickup in weaponPickups)
            {
                if (pickup != null && pickup.gameObject.scene.IsValid())
                {
                    Remember(pickup);
                }
            }

            AltPickUp[] alternatePickups = Resources.FindObjectsOfTypeAll<AltPickUp>();
            foreach (AltPickUp pickup in alternatePickups)
            {
                if (pickup != null && pickup.gameObject.scene.IsValid())
                {
                    Remember(pickup);
                }
            }
        }

        void Remember(WeaponPickUp pickup)
        {
            uint key = GetStableKey(pickup);
            // Slots outside 0..6 are not recorded, so requests for them fail the descriptor lookup
            // on the host.
            if (key == 0U || pickup.inventorySlot < 0 || pickup.inventorySlot > 6)
            {
                return;
            }
            // A later call overwrites the entry, which is how the host refreshes Position when it
            // activates a pickup itself.
            descriptors[key] = new Descriptor
            {
                Kind = pickup.arm ? WeaponPickupKind.Arm : WeaponPickupKind.Weapon,
                Slot = (byte)pickup.inventorySlot,
                Position = pickup.transform.position
            };
        }

        void Remember(AltPickUp pickup)
        {
            uint key = GetStableKey(pickup);
            // Alternate pickups carry no slot of their own; it is derived from the preference
            // string, where 0 means unrecognized.
            byte slot = GetSlotFromPreference(pickup.pPref);
            if (key == 0U || slot == 0)
            {
                return;
            }
            descriptors[key] = new Descriptor
            {
                Kind = WeaponPickupKind.Alternate,
                Slot = slot,
                Position = pickup.transform.position
            };
        }

        /// <summary>
        /// Clears all client and host state, including the sequence counter, so request numbering
        /// restarts at 1.
        /// </summary>
        public void Reset() { pendingRequests.Clear(); deferredGrants.Clear(); authorizedLocalActivations.Clear(); authorizedLocalAlternateActivations.Clear(); requestSequences.Clear(); requestRateLimiter.Clear(); nextRequestSequence = 0U; grantReceipts.Clear(); }
        /// <summary>
        /// Drops only the per-player sequence and rate-limit tracking; that player's grant receipts
        /// stay until Reset.
        /// </summary>
        public void RemovePlayer(uint playerId) { requestSequences.Remove(playerId); requestRateLimiter.Remove(playerId); }

        /// <summary>
        /// Returns whether the original GotActivated may run. With no connection, or on the host,
        /// it always may. On a client it may run only once a grant has authorized this pickup.
        /// Otherwise a request is sent, with at most one in flight per key, and the method returns
        /// false.
        /// </summary>
        public bool ShouldActivate(NetworkService network, WeaponPickUp pickup)
        {
            if (pickup == null || network == null || !network.IsConnected) return true;
            if (network.IsHost) { Remember(pickup); return true; }
            if (authorizedLocalActivations.Remove(pickup)) return true;
            uint key = GetStableKey(pickup);
            if (key == 0U) return false;
            if (pendingRequests.ContainsKey(key)) return false;
            if (pickup.arm)
            {
                // Arm requests are limited to slots 0 to 2 and always carry variation 0.
                if (pickup.inventorySlot < 0 || pickup.inventorySlot > 2) return false;
                return SendRequest(network, key, WeaponPickupKind.Arm, (byte)pickup.inventorySlot, 0, pickup);
            }

            // Weapon inventory slots are 1-based; slotIndex picks the matching GunControl list.
            if (pickup.inventorySlot < 1 || pickup.inventorySlot > 6) return false;
            int slotIndex = pickup.inventorySlot - 1;
            GunControl gunControl = MonoSingleton<GunControl>.Instance;
            if (gunControl == null || gunControl.slots == null || slotIndex < 0 || slotIndex >= gunControl.slots.Count) return false;
            List<GameObject> slot = gunControl.slots[slotIndex];
            if (slot == null) return false;
            // Variation is the index of the inventory entry named as the pickup's weapon plus
            // "(Clone)". When no entry matches, it is the next free index; only the first 8
            // entries are searched. Example: a slot holding two other weapons gives variation 2,
            // while a slot of 8 non-matching entries gives 8 and the request is refused.
            int variation = -1;
            string expectedInventoryName = pickup.weapon != null ? pickup.weapon.name + "(Clone)" : string.Empty;
            for (int i = 0; i < slot.Count && i < 8; i++)
            {
                if (slot[i] != null && slot[i].name == expectedInventoryName)
                {
                    variation = i;
                    break;
                }
            }
            if (variation < 0)
            {
                variation = slot.Count;
            }
            if (variation < 0 || variation >= 8) return false;
            return SendRequest(network, key, WeaponPickupKind.Weapon, (byte)pickup.inventorySlot, (byte)variation, pickup);
        }

        public bool ShouldActivate(NetworkService network, AltPickUp pickup)
        {
            if (pickup == null || network == null || !network.IsConnected) return true;
            if (network.IsHost) { Remember(pickup); return true; }
            if (authorizedLocalAlternateActivations.Remove(pickup)) return true;
            byte slot = GetSlotFromPreference(pickup.pPref);
            uint key = GetStableKey(pickup);
            // No request is sent for an unrecognized preference, a keyless pickup, or a pickup
            // already awaiting a grant.
            if (slot == 0 || key == 0U || pendingRequests.ContainsKey(key)) return false;
            return SendRequest(network, key, WeaponPickupKind.Alternate, slot, 0, pickup);
        }

        /// <summary>
        /// Stores the pending request before sending so an incoming grant can match it. If the send
        /// fails the entry is removed, so a later activation can send afresh. The method always
        /// returns false because activation has to wait for the grant.
        /// </summary>
        bool SendRequest(NetworkService network, uint key, WeaponPickupKind kind, byte slot, byte variation, Component pickup)
        {
            nextRequestSequence++;
            // Skips 0 when the counter wraps around.
            if (nextRequestSequence == 0U) nextRequestSequence = 1U;
            // The first resend is due 1.25 seconds later in unscaled time.
            var request = new PendingRequest
            {
                Sequence = nextRequestSequence,
                Kind = kind,
                Slot = slot,
                Variation = variation,
                Pickup = pickup,
                RetryAt = Time.unscaledTime + 1.25f,
                Attempts = 1
            };
            pendingRequests[key] = request;
            if (!network.SendToHost(MessageType.WeaponPickupRequest, WeaponPickupCodec.Encode(nextRequestSequence, key, kind, slot, variation)))
            {
                pendingRequests.Remove(key);
            }
            return false;
        }

        public void Update(NetworkService network)
        {
            // Does nothing on the host or when no request is pending.
            if (network == null || !network.IsConnected || network.IsHost || pendingRequests.Count == 0) return;
            float now = Time.unscaledTime;
            // Pass one handles deferred grants. The keys are copied because ReceiveGrant can
            // remove entries from both dictionaries during the loop. A deferred grant is dropped
            // together with its request once GrantExpiresAt passes, 15 seconds after the first
            // deferral; until then it is reapplied every 0.25 seconds.
            var keysToRetry = new List<uint>(deferredGrants.Keys);
            for (int i = 0; i < keysToRetry.Count; i++)
            {
                PendingRequest pending;
                if (!pendingRequests.TryGetValue(keysToRetry[i], out pending))
                {
                    deferredGrants.Remove(keysToRetry[i]);
                    continue;
                }
                if (now >= pending.GrantExpiresAt)
                {
                    deferredGrants.Remove(keysToRetry[i]);
                    pendingRequests.Remove(keysToRetry[i]);
                    continue;
                }
                if (now < pending.RetryAt) continue;
                pending.RetryAt = now + 0.25f;
                ReceiveGrant(deferredGrants[keysToRetry[i]]);
            }

            // Pass two resends requests that have no deferred grant and whose RetryAt has passed.
            // Each resend reuses the original sequence, so the host can answer from its receipts.
            // A request is abandoned after 8 sends, about 10 seconds at 1.25 seconds apart, or
            // once its pickup object is destroyed.
            var keys = new List<uint>();
            foreach (var pair in pendingRequests)
            {
                if (deferredGrants.ContainsKey(pair.Key) || now < pair.Value.RetryAt) continue;
                keys.Add(pair.Key);
            }
            for (int i = 0; i < keys.Count; i++)
            {
                uint key = keys[i];
                PendingRequest pending;
                if (!pendingRequests.TryGetValue(key, out pending)) continue;
                if (pending.Attempts >= 8 || pending.Pickup == null)
                {
                    pendingRequests.Remove(key);
                    continue;
                }
                pending.Attempts++;
                pending.RetryAt = now + 1.25f;
                network.SendToHost(MessageType.WeaponPickupRequest,
                    WeaponPickupCodec.Encode(pending.Sequence, key, pending.Kind, pending.Slot, pending.Variation));
            }
        }

        /// <summary>
        /// Host-side validation. A request already granted gets its stored grant back before the
        /// sequence and rate checks run, so resends of a lost grant are not counted again. A new
        /// request must pass the per-sender sequence tracker and rate limiter and come from a
        /// living player. It must also match a known descriptor in kind and slot and lie within 25
        /// units of the sender, compared as 625 against the squared distance.
        /// </summary>
        public bool TryAuthorizeRequest(uint senderId, byte[] payload, NetworkService network, out byte[] grant)
        {
            grant = null;
            if (network == null || !network.IsHost || !network.Players.ContainsKey(senderId)) return false;
            WeaponPickupRequest request = WeaponPickupCodec.Decode(payload);
            ulong receiptKey = ((ulong)senderId << 32) | request.Sequence;
            byte[] existingGrant;
            if (grantReceipts.TryGetValue(receiptKey, out existingGrant))
            {
                grant = existingGrant;
                return true;
            }
            if (!requestSequences.TryAccept(senderId, request.Sequence)) return false;
            if (!requestRateLimiter.TryAccept(senderId, Time.unscaledTime)) return false;
            PlayerSnapshot sender = network.Players[senderId];
            if (sender == null || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0) return false;
            Descriptor descriptor;
            // An unknown key triggers a scene search, which covers pickups that appeared after
            // CaptureScene.
            if (!descriptors.TryGetValue(request.PickupKey, out descriptor))
            {
                if (request.Kind == WeaponPickupKind.Alternate)
                {
                    AltPickUp pickup = FindAlternatePickup(request.PickupKey);
                    if (pickup != null) Remember(pickup);
                }
                else
                {
                    WeaponPickUp pickup = FindWeaponPickup(request.PickupKey);
                    if (pickup != null) Remember(pickup);
                }
                if (!descriptors.TryGetValue(request.PickupKey, out descriptor)) return false;
            }
            if (descriptor.Kind != request.Kind || descriptor.Slot != request.Slot) return false;
            if ((descriptor.Position - sender.Position).sqrMagnitude > 25f * 25f) return false;
            // Only weapon grants go to AuthorizeWeaponUnlock; arm and alternate grants only
            // produce the payload.
            if (request.Kind == WeaponPickupKind.Weapon)
            {
                network.AuthorizeWeaponUnlock(senderId, request.Slot, request.Variation);
            }
            // The grant reuses the request encoding and echoes its sequence, so the client can
            // match it.
            grant = WeaponPickupCodec.Encode(request.Sequence, request.PickupKey, request.Kind, request.Slot, request.Variation);
            grantReceipts[receiptKey] = grant;
            return true;
        }

        /// <summary>
        /// Client-side. A grant is ignored unless it matches the pending request's sequence and
        /// kind for that key. If the local pickup is missing, or its kind, slot or variation
        /// disagrees, the payload is deferred for Update. Otherwise the pickup is authorized, the
        /// request is cleared and GotActivated is invoked. If GotActivated throws, the
        /// authorization is withdrawn and the exception is swallowed.
        /// </summary>
        public void ReceiveGrant(byte[] payload)
        {
            WeaponPickupRequest grant = WeaponPickupCodec.Decode(payload);
            PendingRequest expected;
            if (!pendingRequests.TryGetValue(grant.PickupKey, out expected) ||
                expected.Sequence != grant.Sequence ||
                expected.Kind != grant.Kind)
            {
                return;
            }
            Component localPickup;
            if (grant.Kind == WeaponPickupKind.Weapon || grant.Kind == WeaponPickupKind.Arm)
            {
                WeaponPickUp pickup = FindWeaponPickup(grant.PickupKey);
                if (pickup == null || pickup.arm != (grant.Kind == WeaponPickupKind.Arm) ||
                    pickup.inventorySlot != grant.Slot)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                authorizedLocalActivations.Add(pickup);
                localPickup = pickup;
            }
            else
            {
                AltPickUp pickup = FindAlternatePickup(grant.PickupKey);
                if (pickup == null || GetSlotFromPreference(pickup.pPref) != grant.Slot || grant.Variation != 0)
                {
                    DeferGrant(grant.PickupKey, expected, payload);
                    return;
                }
                authorizedLocalAlternateActivations.Add(pickup);
                localPickup = pickup;
            }
            pendingRequests.Remove(grant.PickupKey);
            deferredGrants.Remove(grant.PickupKey);
            try
            {
                WeaponPickUp weaponPickup = localPickup as WeaponPickUp;
                if (weaponPickup != null) weaponPickup.GotActivated();
                else { AltPickUp alternatePickup = localPickup as AltPickUp; if (alternatePickup != null) alternatePickup.GotActivated(); }
            }
            catch
            {
                WeaponPickUp weaponPickup = localPickup as WeaponPickUp;
                if (weaponPickup != null) authorizedLocalActivations.Remove(weaponPickup);
                else { AltPickUp alternatePickup = localPickup as AltPickUp; if (alternatePickup != null) authorizedLocalAlternateActivations.Remove(alternatePickup); }
            }
        }

        /// <summary>
        /// Sets the 15-second expiry only on the first deferral, so retries cannot extend it. The
        /// payload is cloned so the stored copy does not depend on the caller's buffer.
        /// </summary>
        void DeferGrant(uint key, PendingRequest expected, byte[] payload)
        {
            if (expected.GrantExpiresAt <= 0f) expected.GrantExpiresAt = Time.unscaledTime + 15f;
            expected.RetryAt = Time.unscaledTime + 0.25f;
            deferredGrants[key] = (byte[])payload.Clone();
        }

        /// <summary>
        /// Linear scan of all loaded scene pickups, matching by stable key; returns null when none
        /// matches.
        /// </summary>
        static WeaponPickUp FindWeaponPickup(uint key)
        {
            WeaponPickUp[] pickups = Resources.FindObjectsOfTypeAll<WeaponPickUp>();
            foreach (WeaponPickUp pickup in pickups)
            {
                if (pickup != null && pickup.gameObject.scene.IsValid() && GetStableKey(pickup) == key) return pickup;
            }
            return null;
        }

        static AltPickUp FindAlternatePickup(uint key)
        {
            AltPickUp[] pickups = Resources.FindObjectsOfTypeAll<AltPickUp>();
            foreach (AltPickUp pickup in pickups)
            {
                if (pickup != null && pickup.gameObject.scene.IsValid() && GetStableKey(pickup) == key) return pickup;
            }
            return null;
        }

        /// <summary>
        /// Trims and lowercases the string, strips an optional "weapon." prefix, then maps the
        /// leading letters to slots 1 to 5; anything else gives 0. Example: " Weapon.Shotgun "
        /// becomes "shotgun" and returns 2.
        /// </summary>
        static byte GetSlotFromPreference(string preference)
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

        static uint GetStableKey(Component component) => SceneObjectIdentity.GetStableKey(component);
    }

    [HarmonyLib.HarmonyPatch(typeof(WeaponPickUp), nameof(WeaponPickUp.GotActivated))]
    internal static class WeaponPickupSyncPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original GotActivated; with no plugin instance
        /// the original always runs.
        /// </summary>
        static bool Prefix(WeaponPickUp __instance)
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            return plugin == null || plugin.ShouldActivateWeaponPickup(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AltPickUp), nameof(AltPickUp.GotActivated))]
    internal static class AlternatePickupSyncPatch
    {
        /// <summary>
        /// Applies the same gate to alternate pickups.
        /// </summary>
        static bool Prefix(AltPickUp __instance)
        {
            Core.BloodlinkPlugin plugin = Core.BloodlinkPlugin.Instance;
            return plugin == null || plugin.ShouldActivateAlternatePickup(__instance);
        }
    }
}
