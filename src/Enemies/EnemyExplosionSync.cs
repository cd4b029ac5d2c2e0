/*
 * Relays enemy explosions from the host to clients: the host applies their damage to remote
 * players itself, and each client replays only the knockback and a harmless visual. Broadcast
 * numbers each event, damages peers from their recent snapshots and sends the encoded event
 * reliably. Receive drops stale sequences, queues a visual and launches the local player. Update
 * drains that queue under a frame budget, and SpawnVisual locates a matching prefab asset and
 * clones a disarmed copy. Reset clears all of this state.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    public sealed class EnemyExplosionSync
    {
        /// <summary>
        /// Prefab assets keyed by normalized, byte-trimmed names, which is the same form the sender
        /// puts on the wire.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a prefab name to the unscaled time before which lookups for it return false
        /// immediately.
        /// </summary>
        private readonly Dictionary<string, float> missingPrefabs = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Spawned clones, tracked so Reset can destroy any that are still alive.
        /// </summary>
        private readonly List<GameObject> visuals = new List<GameObject>();
        private readonly Queue<PendingVisual> pendingVisuals = new Queue<PendingVisual>();
        /// <summary>
        /// nextSequence is the host's counter; lastReceivedSequence is the client's last accepted
        /// value, where 0 means none.
        /// </summary>
        private uint nextSequence, lastReceivedSequence;
        private float nextPrefabDiscovery;
        private float nextVisualWarning;

        public void Reset()
        {
            nextSequence = 0; lastReceivedSequence = 0;
            foreach (GameObject visual in visuals) { if (visual != null) UnityEngine.Object.Destroy(visual); }
            visuals.Clear(); pendingVisuals.Clear();
            prefabCache.Clear(); missingPrefabs.Clear();
            nextPrefabDiscovery = nextVisualWarning = 0f;
        }

        public void Broadcast(NetworkService network, Explosion explosion)
        {
            // Only a connected host with at least one other player relays, and only for
            // enemy-caused, harmful blasts of positive size.
            if (network == null || !network.IsConnected || !network.IsHost || explosion == null
                || network.Players.Count <= 1 || !explosion.enemy || explosion.harmless || explosion.maxSize <= 0f)
                return;
            // The counter wraps past 0 straight to 1, because the codec rejects sequence 0.
            nextSequence++;
            if (nextSequence == 0) nextSequence = 1;
            byte[] payload = EnemyExplosionCodec.Encode(new EnemyExplosionEvent
            {
                Sequence = nextSequence, Position = explosion.transform.position, Radius = explosion.maxSize,
                Damage = Mathf.Clamp(explosion.damage, 0, 10000), PlayerDamageOverride = explosion.playerDamageOverride,
                PushForceMultiplier = explosion.pushForceMultiplier, UltraBooster = explosion.ultrabooster,
                Boosted = explosion.boosted, IsFup = explosion.isFup,
                PrefabName = FitIdentifier(NormalizePrefabName(explosion.gameObject.name), EnemyExplosionCodec.MaximumPrefabNameBytes)
            });
            // Damage is applied on the host before the event is sent, using the unclamped
            // explosion damage.
            ApplyAuthoritativeRemotePlayerDamage(network, explosion.transform.position, explosion.maxSize,
                explosion.damage, explosion.playerDamageOverride, explosion.ultrabooster);
            network.BroadcastReliable(MessageType.EnemyExplosion, payload);
        }

        private static void ApplyAuthoritativeRemotePlayerDamage(NetworkService network, Vector3 origin,
            float radius, int baseDamage, int playerDamageOverride, bool ultraBooster)
        {
            foreach (KeyValuePair<uint, PlayerSnapshot> item in network.Players)
            {
                PlayerSnapshot peer = item.Value;
                // Skips the host's own entry, peers already at zero health or flagged dead, and
                // peers whose snapshot is older than the 0.25 freshness window.
                if (peer == null || peer.PlayerId == network.LocalPlayerId || peer.Health == 0
                    || (peer.MovementFlags & PlayerMovementFlags.Dead) != 0 || !network.HasFreshPlayerSnapshot(peer.PlayerId, 0.25f))
                    continue;
                // Targets a point 0.9 units above the snapshot position rather than the feet.
                Vector3 vector = peer.Position + Vector3.up * 0.9f - origin;
                float distance = vector.magnitude;
                if (distance > radius) continue;
                // Environment geometry between the blast and the target blocks the hit. Very short
                // distances skip the raycast, which would otherwise need a near-zero direction.
                if (distance > 0.05f && Physics.Raycast(origin, vector / distance, distance,
                    LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)) continue;
                // Ultrabooster blasts use fixed damage, 35 inside 3 units and 50 beyond, and any
                // override of 0 or more replaces the result. For example, an override of 0 yields
                // no damage, so the peer is skipped.
                int damage = ultraBooster ? (distance < 3f ? 35 : 50) : baseDamage;
                if (playerDamageOverride >= 0) damage = playerDamageOverride;
                if (damage <= 0) continue;
                // Each hit is clamped to 1..200 and health floors at 0. For example, health 100
                // hit for 30 becomes 70, and health 0 marks the peer dead.
                ushort health = (ushort)Mathf.Max(0, peer.Health - Mathf.Clamp(damage, 1, 200));
                network.SetAuthoritativePlayerVitals(peer.PlayerId, health, health == 0);
            }
        }

        public void Receive(NetworkService network, byte[] payload)
        {
            if (network == null || !network.IsConnected || network.IsHost) return;
            EnemyExplosionEvent state = EnemyExplosionCodec.Decode(payload);
            // IsNewer compares with wraparound, so duplicates, reordered packets and older events
            // are ignored.
            if (lastReceivedSequence != 0 && !IsNewer(state.Sequence, lastReceivedSequence)) return;
            // The sequence is recorded before the readiness check, so events arriving during a
            // scene load are consumed and never replayed later.
            lastReceivedSequence = state.Sequence;
            if (!network.SceneSnapshotSyncReady || SceneLoadPatch.BlocksSharedWorldSimulation) return;
            // At most 256 visuals wait at once; beyond that the visual is dropped but knockback
            // still applies.
            if (pendingVisuals.Count < 256)
                pendingVisuals.Enqueue(new PendingVisual { State = state, Received = Time.unscaledTime });
            NewMovement player;
            MonoSingleton<NewMovement>.TryGetInstance(out player);
            if (player == null || player.dead) return;
            // Distance is measured to the nearest point on the player's collider, or to one unit
            // above the transform when there is no collider.
            Vector3 closest = player.playerCollider != null ? player.playerCollider.ClosestPoint(state.Position)
                : player.transform.position + Vector3.up;
            Vector3 vector = closest - state.Position;
            float distance = vector.magnitude;
            if (distance > state.Radius) return;
            if (distance > 0.05f && Physics.Raycast(state.Position, vector / distance, distance,
                LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                return;
            // Because && binds tighter than ||, being exploded or having launch resistance blocks
            // every blast, while the safe-launch cooldown blocks only blasts with zero damage.
            if (player.exploded || player.explosionLaunchResistance > 0f || player.safeExplosionLaunchCooldown > 0f
                && state.Damage <= 0)
                return;
            // When the horizontal offset is under 0.25 units (sqrt 0.0625), for example a blast
            // directly below, the launch origin becomes the closest collider point instead of the
            // blast centre.
            Vector3 source = new Vector3(vector.x, 0f, vector.z).sqrMagnitude < 0.0625f ? closest : state.Position;
            if (state.Boosted)
            {
                // The launch speed is at least 60, or the current speed if faster, scaled by the
                // push multiplier. For example, moving at 80 with a multiplier of 1.5 gives a
                // speed of 120.
                player.LaunchFromPointAtSpeed(source,
                    Mathf.Max(60f, player.rb != null ? player.rb.velocity.magnitude : 0f) * state.PushForceMultiplier);
                return;
            }
            if (state.IsFup)
            {
                player.LaunchFromPointAtSpeed(source, 60f * state.PushForceMultiplier);
                return;
            }
            player.LaunchFromPoint(source, 200f * state.PushForceMultiplier, state.Radius);
            // Ultrabooster blasts within 12 units apply the same launch a second time.
            if (state.UltraBooster && distance < 12f)
                player.LaunchFromPoint(source, 200f * state.PushForceMultiplier, state.Radius);
        }

        private static bool IsNewer(uint candidate, uint previous)
        {
            // The unsigned difference is read as signed, so order survives wraparound. For
            // example, previous 4294967295 and candidate 1 differ by 2, which counts as newer,
            // while the reverse gives -2, which does not.
            return unchecked((int)(candidate - previous)) > 0;
        }

        public void Update(NetworkService network)
        {
            if (network == null || !network.IsConnected || network.IsHost || !network.SceneSnapshotSyncReady
                || SceneLoadPatch.BlocksSharedWorldSimulation)
            {
                // Queued visuals are discarded rather than held while the client is not in a
                // synchronized scene.
                pendingVisuals.Clear();
                return;
            }
            // The count is fixed up front, so entries re-queued below are not retried in the same
            // frame. At most 16 are examined per call, fewer if the budget runs out.
            int attempts = Mathf.Min(16, pendingVisuals.Count);
            FrameWorkBudget budget = FrameWorkBudget.Start(2.0, 1);
            int performedAttempts = 0;
            while (attempts-- > 0)
            {
                if (!budget.Allows(performedAttempts)) break;
                performedAttempts++;
                PendingVisual pending = pendingVisuals.Dequeue();
                // Visuals older than 1.5 unscaled seconds are dropped unspawned.
                if (Time.unscaledTime - pending.Received > 1.5f) continue;
                if (!SpawnVisual(pending.State)) pendingVisuals.Enqueue(pending);
            }
        }

        /// <summary>
        /// A true result means the entry is finished, whether spawned, nameless or failed with an
        /// exception. A false result means the prefab is not yet found and the entry should be
        /// retried.
        /// </summary>
        private bool SpawnVisual(EnemyExplosionEvent state)
        {
            // No prefab is a valid radius/damage-only explosion. A missing or
            // undiscovered prefab must never disable the authoritative event.

            if (string.IsNullOrEmpty(state.PrefabName)) return true;
            float missingUntil;
            if (missingPrefabs.TryGetValue(state.PrefabName, out missingUntil)
                && Time.unscaledTime < missingUntil) return false;
            GameObject source;
            if (!prefabCache.TryGetValue(state.PrefabName, out source) || source == null)
            {
                // Scans for prefabs at most once per second. Clearing missingPrefabs lets every
                // previously missing name be looked up again after the scan.
                if (Time.unscaledTime >= nextPrefabDiscovery)
                {
                    nextPrefabDiscovery = Time.unscaledTime + 1f;
                    missingPrefabs.Clear();
                    Explosion[] explosions = Resources.FindObjectsOfTypeAll<Explosion>();
                    for (int index = 0; index < explosions.Length; index++)
                    {
                        Explosion candidate = explosions[index];
                        // Keeps only objects outside any valid scene, which are loaded assets
                        // rather than live instances, and requires a MeshRenderer and a
                        // SphereCollider. The first asset found for a key stays cached.
                        if (candidate == null || candidate.gameObject.scene.IsValid() || candidate.GetComponent<MeshRenderer>() == null
                            || candidate.GetComponent<SphereCollider>() == null) continue;
                        string key = FitIdentifier(NormalizePrefabName(candidate.gameObject.name),
                            EnemyExplosionCodec.MaximumPrefabNameBytes);
                        GameObject cached;
                        if (!prefabCache.TryGetValue(key, out cached) || cached == null)
                            prefabCache[key] = candidate.gameObject;
                    }
                    prefabCache.TryGetValue(state.PrefabName, out source);
                }
            }
            if (source == null)
            {
                // A name marked missing is retried once the next scan is allowed. The table is
                // capped at 1024 names.
                if (missingPrefabs.Count < 1024) missingPrefabs[state.PrefabName] = nextPrefabDiscovery;
                return false;
            }
            // Clone into an inactive holder so no local audio/damage objects can
            // wake before every explosion component has received the shared radius.
            GameObject holder = new GameObject("Bloodlink inactive explosion preparation");
            holder.SetActive(false);
            GameObject explosionObject = null;
            try
            {
                explosionObject = UnityEngine.Object.Instantiate(
                    source, state.Position, source.transform.rotation, holder.transform);
                explosionObject.name = "Bloodlink Enemy Explosion " + state.Sequence;
                Explosion[] explosions = explosionObject.GetComponentsInChildren<Explosion>(true);
                Explosion prototype = source.GetComponent<Explosion>();
                float size = RemoteExplosionLifetimePolicy.ExpansionMultiplier(
                    state.Radius, prototype.maxSize, Explosion.globalSizeMulti);
                for (int index = 0; index < explosions.Length; index++)
                {
                    Explosion child = explosions[index];
                    // Every Explosion in the clone is made harmless and enemy-neutral with zero
                    // damage, because damage was already settled by the host. Only the root
                    // component is force-enabled.
                    child.harmless = true; child.enemy = false; child.damage = 0; child.playerDamageOverride = 0;
                    if (child.gameObject == explosionObject) child.enabled = true;
                    // Each maxSize is scaled by a factor derived from the transmitted radius, the
                    // prototype's own maxSize and the global size multiplier.
                    child.maxSize *= size;
                }
                // Activators cannot start while the holder is inactive; disable
                // them before activation. One-shot audio is disabled as well.
                ObjectActivator[] activators = explosionObject.GetComponentsInChildren<ObjectActivator>(true);
                for (int index = 0; index < activators.Length; index++)
                {
                    ObjectActivator activator = activators[index];
                    activator.onAwake = false; activator.dontActivateOnEnable = true;
                    activator.reactivateOnEnable = activator.activateOnDisable = false;
                    activator.enabled = false; activator.CancelInvoke();
                }
                AudioSource[] sounds = explosionObject.GetComponentsInChildren<AudioSource>(true);
                for (int index = 0; index < sounds.Length; index++)
                    if (!sounds[index].loop) { sounds[index].playOnAwake = false; sounds[index].enabled = false; }
                // Attach the lifetime before detaching from the holder.
                RemoteEnemyExplosionLifetime lifetime = explosionObject.AddComponent<RemoteEnemyExplosionLifetime>();
                lifetime.Prepare(explosions, state.Radius);
                // Detaching keeps the world position; after this the holder is empty, so
                // destroying it in finally leaves the visual intact.
                explosionObject.transform.SetParent(null, true);
                explosionObject.SetActive(true);
                // Prunes destroyed visuals before adding, so the list does not grow with expired
                // clones.
                visuals.RemoveAll(item => item == null);
                visuals.Add(explosionObject);
                return true;
            }
            catch (Exception error)
            {
                // On failure the clone is still parented to the holder and is removed along with
                // it. The prefab is then suppressed for 5 seconds.
                if (explosionObject != null) UnityEngine.Object.Destroy(explosionObject);
                missingPrefabs[state.PrefabName] = Time.unscaledTime + 5f;
                // Warnings are rate-limited to one every 5 unscaled seconds.
                if (Time.unscaledTime >= nextVisualWarning)
                {
                    nextVisualWarning = Time.unscaledTime + 5f;
                    BloodlinkPlugin.Instance?.LogPresentationWarning(
                        "Enemy explosion presentation failed for '" + state.PrefabName + "': " + error.Message);
                }
                // Returns true so a failing prefab is not re-queued in a loop.
                return true;
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
        }

        private static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            const string suffix = "(Clone)";
            // Strips the instance suffix and any trailing spaces, so "Big Blast(Clone)" and "Big
            // Blast" map to the same key on both host and client.
            return name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length).TrimEnd() : name;
        }

        private static string FitIdentifier(string value, int maximumUtf8Bytes)
        {
            value = value ?? string.Empty;
            if (System.Text.Encoding.UTF8.GetByteCount(value) <= maximumUtf8Bytes) return value;
            // Drops one UTF-16 character at a time until the UTF-8 size fits. For example, 50
            // ASCII characters become the first 48.
            for (int length = value.Length - 1; length > 0; length--)
            {
                string candidate = value.Substring(0, length);
                if (System.Text.Encoding.UTF8.GetByteCount(candidate) <= maximumUtf8Bytes) return candidate;
            }
            return string.Empty;
        }

        private sealed class PendingVisual { internal EnemyExplosionEvent State; internal float Received; }
    }
}
