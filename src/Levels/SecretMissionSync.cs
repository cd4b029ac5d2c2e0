/*
 * Keeps secret mission pits in step across a session, with the host completing them. On the host,
 * Enter notes the pit in pendingHost and lets the game's trigger run, and AfterEnter broadcasts
 * the unlock if the pit ended done. A client sends a sequenced request instead and keeps it in
 * clientRequest so Update can resend it. The host checks requests in ReceiveRequest, fires the pit
 * itself and broadcasts; clients apply broadcasts in ReceiveUnlock, parking any that cannot apply
 * yet in pendingUnlocks for Update to retry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SecretMissionSync
    {
        /// <summary>
        /// The client's single in-flight request. A newer Enter replaces it, and it is dropped on a
        /// matching unlock, after ExpiresAt, or on disconnect.
        /// </summary>
        private sealed class ClientRequest
        {
            internal SecretMissionLocation Location;
            internal uint Sequence;
            internal float NextSend;
            internal float ExpiresAt;
        }

        /// <summary>
        /// An unlock from the host that could not be applied yet, retried by Update until
        /// ExpiresAt.
        /// </summary>
        private sealed class PendingUnlock
        {
            internal SecretMissionLocation Location;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Host pits whose native trigger is running right now, filled by Enter and consumed by
        /// AfterEnter within the same trigger call.
        /// </summary>
        private static readonly Dictionary<SecretMissionPit, SecretMissionLocation> pendingHost = new Dictionary<SecretMissionPit, SecretMissionLocation>();
        /// <summary>
        /// Every unlock the host has recorded, keyed by Key so repeats overwrite; replayed by
        /// SendCurrentToPlayer and cleared only by Reset.
        /// </summary>
        private static readonly Dictionary<string, SecretMissionLocation> acknowledged = new Dictionary<string, SecretMissionLocation>(StringComparer.Ordinal);
        private static readonly Dictionary<string, PendingUnlock> pendingUnlocks = new Dictionary<string, PendingUnlock>(StringComparer.Ordinal);
        private static readonly ReliableEventSequenceTracker requestSequences = new ReliableEventSequenceTracker();
        private static readonly DamageRequestRateLimiter requestRate = new DamageRequestRateLimiter(8f, 4f);
        private static ClientRequest clientRequest;
        private static uint nextSequence;
        /// <summary>
        /// True while this class calls OnTriggerEnter itself, so the patched Enter lets the call
        /// through instead of sending a request.
        /// </summary>
        private static bool applying;
        /// <summary>
        /// Shared throttle for both warning logs, allowing at most one every 5 seconds.
        /// </summary>
        private static float nextRetryLogAt;

        private static BloodlinkPlugin Plugin => BloodlinkPlugin.Instance;

        internal static void Reset()
        {
            pendingHost.Clear();
            acknowledged.Clear();
            pendingUnlocks.Clear();
            requestSequences.Clear();
            requestRate.Clear();
            clientRequest = null;
            nextSequence = 0;
            applying = false;
            nextRetryLogAt = 0f;
        }

        internal static void Forget(uint player)
        {
            requestSequences.Remove(player);
            requestRate.Remove(player);
        }

        internal static void Update(BloodlinkPlugin plugin)
        {
            // While disconnected, client retries are abandoned so they cannot fire into a later
            // session; host records are kept.
            if (plugin == null || !plugin.IsConnected)
            {
                if (clientRequest != null || pendingUnlocks.Count > 0)
                {
                    clientRequest = null;
                    pendingUnlocks.Clear();
                }
                return;
            }

            float now = Time.unscaledTime;
            if (clientRequest != null)
            {
                // Resends only from a client, between NextSend and expiry, in the request's scene
                // and with UI input unlocked. With Enter's +5 s and +20 s, this resends about once
                // a second from 5 s to 20 s after entering the pit.
                if (!plugin.IsHost && now >= clientRequest.NextSend && now <= clientRequest.ExpiresAt &&
                    SceneObjectIdentity.IsCurrentScene(clientRequest.Location.SceneName) &&
                    !plugin.IsUiInputLocked)
                {
                    clientRequest.NextSend = now + 1f;
                    // Each resend takes a fresh sequence number; a wrap to 0 becomes 1.
                    uint sequence = clientRequest.Sequence + 1;
                    clientRequest.Sequence = sequence == 0 ? 1u : sequence;
                    plugin.Network.SendToHost(MessageType.SecretMissionRequest,
                        SecretMissionCodec.EncodeRequest(clientRequest.Sequence, clientRequest.Location));
                }
                if (now > clientRequest.ExpiresAt)
                    clientRequest = null;
            }

            if (pendingUnlocks.Count == 0)
                return;
            // Keys are copied first because entries are removed while looping.
            List<string> keys = new List<string>(pendingUnlocks.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                // Drops an unlock once its 30 seconds pass or the player leaves its scene;
                // otherwise retries it and removes it once TryApplyLocal reports it settled.
                if (!pendingUnlocks.TryGetValue(keys[i], out PendingUnlock pending) || now >= pending.ExpiresAt ||
                    !SceneObjectIdentity.IsCurrentScene(pending.Location.SceneName))
                {
                    pendingUnlocks.Remove(keys[i]);
                    continue;
                }
                if (TryApplyLocal(pending.Location))
                    pendingUnlocks.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Packs the two pit booleans into the HalfUnlock and PrimeMission bits, e.g. a half-unlock
        /// pit that is not prime gives just HalfUnlock.
        /// </summary>
        private static byte Flags(SecretMissionPit pit)
        {
            return (byte)((pit.halfUnlock ? SecretMissionLocation.HalfUnlock : 0) | (pit.primeMission ? SecretMissionLocation.PrimeMission : 0));
        }

        /// <summary>
        /// Harmony prefix body: returning true lets the game's trigger run. That happens offline,
        /// while applying, for any collider other than the local player, for a pit already done, or
        /// when the pit has no scene identity.
        /// </summary>
        internal static bool Enter(SecretMissionPit pit, Collider other)
        {
            BloodlinkPlugin plugin = Plugin;
            if (applying || plugin == null || !plugin.IsConnected)
                return true;
            NewMovement movement = MonoSingleton<NewMovement>.Instance;
            if (pit == null || other == null || movement == null || other.gameObject != movement.gameObject)
                return true;
            if (pit.done)
                return true;
            if (!SceneObjectIdentity.TryBuild(pit, out string scene, out string path, out byte index))
                return true;
            var location = new SecretMissionLocation(scene, path, index, pit.missionNumber, Flags(pit));
            if (plugin.IsHost)
            {
                pendingHost[pit] = location;
                return true;
            }

            nextSequence = nextSequence == uint.MaxValue ? 1u : nextSequence + 1;
            clientRequest = new ClientRequest
            {
                Location = location,
                Sequence = nextSequence,
                NextSend = Time.unscaledTime + 5f,
                ExpiresAt = Time.unscaledTime + 20f
            };
            // If the request was sent, the native trigger is skipped and the client waits for the
            // host's unlock; if sending failed, the trigger runs locally.
            return !plugin.Network.SendToHost(MessageType.SecretMissionRequest,
                SecretMissionCodec.EncodeRequest(nextSequence, location));
        }

        /// <summary>
        /// Harmony postfix body: the host records and broadcasts only if Enter noted this pit and
        /// the trigger left it done. The entry is removed first so it cannot linger when those
        /// checks fail.
        /// </summary>
        internal static void AfterEnter(SecretMissionPit pit)
        {
            if (pit == null || !pendingHost.TryGetValue(pit, out SecretMissionLocation location))
                return;
            pendingHost.Remove(pit);
            BloodlinkPlugin plugin = Plugin;
            if (plugin == null || !plugin.IsHost || !plugin.IsConnected || !pit.done)
                return;
            Record(location);
            plugin.Network.BroadcastReliable(MessageType.SecretMissionUnlock, SecretMissionCodec.EncodeUnlock(location));
        }

        /// <summary>
        /// Host handler. It drops requests for another scene, from a sender that may not drive
        /// mechanisms, lacks a fresh snapshot, or is dead. It also drops requests that fail the
        /// sequence or rate checks, or whose pit is unresolved or mismatched. A sender more than 30
        /// units from the pit (squared distance over 900) is dropped too.
        /// </summary>
        internal static void ReceiveRequest(uint sender, byte[] payload, NetworkService network)
        {
            if (network == null || !network.IsHost || !network.IsConnected)
                return;
            SecretMissionRequest request = SecretMissionCodec.DecodeRequest(payload);
            SecretMissionLocation location = request.Location;
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName))
                return;
            if (!SceneLoadPatch.CanDriveMechanisms(sender) || !network.HasFreshPlayerSnapshot(sender, 1f) ||
                !network.Players.TryGetValue(sender, out PlayerSnapshot snapshot) || snapshot == null ||
                snapshot.Health == 0 || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return;
            if (!requestSequences.TryAccept(sender, request.Sequence) || !requestRate.TryAccept(sender, Time.unscaledTime))
                return;
            SecretMissionPit target = SceneObjectIdentity.Resolve<SecretMissionPit>(
                location.SceneName, location.ObjectPath, location.ComponentIndex);
            if (target == null || target.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene() || !Matches(target, location))
                return;
            if ((target.transform.position - snapshot.Position).sqrMagnitude > 30f * 30f)
                return;
            // An already completed pit is broadcast again, so a requester that missed the first
            // unlock still gets it.
            if (target.done)
            {
                Record(location);
                network.BroadcastReliable(MessageType.SecretMissionUnlock, SecretMissionCodec.EncodeUnlock(location));
                return;
            }

            Collider collider = LocalCollider();
            if (collider == null)
                return;
            // Removed so AfterEnter, reached through the patched trigger below, finds no entry;
            // the broadcast is sent after the call instead.
            pendingHost.Remove(target);
            applying = true;
            try { target.OnTriggerEnter(collider); }
            catch (Exception ex)
            {
                if (Time.unscaledTime >= nextRetryLogAt)
                {
                    nextRetryLogAt = Time.unscaledTime + 5f;
                    Debug.LogWarning("Bloodlink secret mission apply failed: " + ex.Message);
                }
                return;
            }
            finally { applying = false; }
            if (target.done)
            {
                Record(location);
                network.BroadcastReliable(MessageType.SecretMissionUnlock, SecretMissionCodec.EncodeUnlock(location));
            }
        }

        /// <summary>
        /// Client handler, accepting only unlocks from sender 1 for the current scene. A matching
        /// unlock ends the client's own request. If the pit cannot be completed now, the unlock is
        /// stored for 30 seconds, replacing any older entry with the same key.
        /// </summary>
        internal static void ReceiveUnlock(uint sender, byte[] payload, NetworkService network)
        {
            if (Plugin == null || network == null || network.IsHost || sender != 1)
                return;
            SecretMissionLocation location = SecretMissionCodec.DecodeUnlock(payload);
            if (!SceneObjectIdentity.IsCurrentScene(location.SceneName))
                return;
            if (clientRequest != null && Key(clientRequest.Location) == Key(location))
                clientRequest = null;
            if (TryApplyLocal(location))
                pendingUnlocks.Remove(Key(location));
            else
                pendingUnlocks[Key(location)] = new PendingUnlock { Location = location, ExpiresAt = Time.unscaledTime + 30f };
        }

        /// <summary>
        /// Sends each recorded unlock straight to one player, so a late joiner catches up.
        /// </summary>
        internal static void SendCurrentToPlayer(NetworkService network, uint player)
        {
            if (network == null || !network.IsHost)
                return;
            foreach (SecretMissionLocation location in acknowledged.Values)
                network.SendToPlayer(player, MessageType.SecretMissionUnlock, SecretMissionCodec.EncodeUnlock(location));
        }

        /// <summary>
        /// Returns true when nothing is left to do: the pit completed, was already done, or does
        /// not match the sent mission number and flags. Returns false to ask for a retry: no living
        /// player, no pit, no collider, an exception, or a trigger that left the pit not done.
        /// </summary>
        private static bool TryApplyLocal(SecretMissionLocation location)
        {
            NewMovement movement = MonoSingleton<NewMovement>.Instance;
            if (movement == null || movement.dead)
                return false;
            SecretMissionPit pit = SceneObjectIdentity.Resolve<SecretMissionPit>(
                location.SceneName, location.ObjectPath, location.ComponentIndex);
            if (pit == null)
                return false;
            if (!Matches(pit, location))
                return true;
            if (pit.done)
                return true;
            Collider collider = movement.playerCollider != null ? movement.playerCollider : movement.GetComponent<Collider>();
            if (collider == null)
                return false;
            applying = true;
            try { pit.OnTriggerEnter(collider); }
            catch (Exception ex)
            {
                if (Time.unscaledTime >= nextRetryLogAt)
                {
                    nextRetryLogAt = Time.unscaledTime + 5f;
                    Debug.LogWarning("Bloodlink secret mission unlock deferred: " + ex.Message);
                }
                return false;
            }
            finally { applying = false; }
            return pit.done;
        }

        /// <summary>
        /// A pit counts only if its mission number and flag byte equal those sent, so a different
        /// pit at the same path is never triggered.
        /// </summary>
        private static bool Matches(SecretMissionPit pit, SecretMissionLocation location)
        {
            return pit != null && pit.missionNumber == location.MissionNumber && Flags(pit) == location.Flags;
        }

        private static Collider LocalCollider()
        {
            NewMovement movement = MonoSingleton<NewMovement>.Instance;
            if (movement == null)
                return null;
            return movement.playerCollider != null ? movement.playerCollider : movement.GetComponent<Collider>();
        }

        private static void Record(SecretMissionLocation location)
        {
            acknowledged[Key(location)] = location;
        }

        /// <summary>
        /// Joins the five fields with '|', e.g. scene "A", path "B/C", index 0, mission 2 and flags
        /// 1 give "A|B/C|0|2|1".
        /// </summary>
        private static string Key(SecretMissionLocation location)
        {
            return location.SceneName + "|" + location.ObjectPath + "|" + location.ComponentIndex + "|" + location.MissionNumber + "|" + location.Flags;
        }
    }
}
