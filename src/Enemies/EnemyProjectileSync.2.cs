/*
 * Replicates host-side enemy projectiles to clients and lets the host decide parries and player
 * hits. On the host, each update captures the tracked projectiles into a reused list of states,
 * sweeps each one against remote players to apply damage, and every 0.05 s broadcasts the states
 * in batches with a rising frame number. Clients build an inert copy from a matching prefab the
 * first time an id appears, apply only newer frames, and destroy copies that stop arriving. A
 * client's parry request is checked by the host against its own projectile and the player's pose
 * at the requested tick, and the host's result is applied to the client copy. The second class
 * runs on client enemies: it disables their AI, navigation, animation events, root motion and
 * physics while remembering the original settings, and puts them back when it is removed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Portal;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Host Projectile instances are the gameplay truth. Clients render inert replicas
    /// of them and send parry requests to the host, which decides hits and parries.
    /// </summary>
    public sealed class EnemyProjectileSync
    {
        /// <summary>
        /// Largest number of states per encoded message. SendCurrentToPlayer and UpdateHost cut
        /// stateScratch into chunks of this size, so 19 states go out as 8, 8 and 3.
        /// </summary>
        private const int StatesPerBatch = 8;
        private const float SnapshotInterval = 0.05f; // 20 Hz complete projectile state
        /// <summary>
        /// Seconds of unscaled time a client copy lives without a newer state before UpdateClient
        /// destroys it. At the 0.05 s snapshot rate that is about nine snapshots in a row going
        /// missing.
        /// </summary>
        private const float RemoteExpiration = 0.45f;

        /// <summary>
        /// Client record for one network id. LastFrame of 0 means no state has been applied yet,
        /// and LastReceivedAt drives expiry.
        /// </summary>
        private sealed class RemoteEntry
        {
            public RemoteEnemyProjectile Visual;
            public uint LastFrame;
            public float LastReceivedAt;
        }

        /// <summary>
        /// Host cache for one projectile. The State object is reused on every capture, and Body and
        /// Collider are looked up only once, when the entry is created.
        /// </summary>
        private sealed class HostEntry
        {
            internal EnemyProjectileState State;
            internal Rigidbody Body;
            internal Collider Collider;
        }

        /// <summary>
        /// Two-way map between host projectiles and network ids. Ids come from nextId and are never
        /// 0, and both sides are removed when the projectile is untracked or found stale.
        /// </summary>
        private readonly Dictionary<Projectile, uint> idsByProjectile = new Dictionary<Projectile, uint>();
        private readonly Dictionary<uint, Projectile> projectilesById = new Dictionary<uint, Projectile>();
        /// <summary>
        /// Position from the last capture for each id, used as the start of the next swept hit
        /// segment.
        /// </summary>
        private readonly Dictionary<uint, Vector3> previousPositionsById = new Dictionary<uint, Vector3>();
        /// <summary>
        /// Players a projectile has already damaged, so one projectile hurts each player at most
        /// once.
        /// </summary>
        private readonly Dictionary<uint, HashSet<uint>> playersHitByProjectile = new Dictionary<uint, HashSet<uint>>();
        /// <summary>
        /// Refilled by every capture. A projectile with an id that is not in this set is swept out
        /// as stale.
        /// </summary>
        private readonly HashSet<Projectile> presentProjectiles = new HashSet<Projectile>();
        private readonly List<EnemyProjectileState> stateScratch = new List<EnemyProjectileState>(64);
        private readonly Dictionary<uint, RemoteEntry> remoteById = new Dictionary<uint, RemoteEntry>();
        private readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Per-sender guards on parry requests. RemovePlayer drops a leaving player's entries and
        /// Reset clears them all.
        /// </summary>
        private readonly ReliableEventSequenceTracker parryRequestSequences = new ReliableEventSequenceTracker();
        private readonly DamageRequestRateLimiter parryRequestRateLimiter = new DamageRequestRateLimiter(4f, 8f);
        private uint nextId = 1;
        private uint nextParrySequence;
        /// <summary>
        /// Snapshot counter written into every state. It skips 0 when it wraps, because clients
        /// store LastFrame 0 to mean that nothing has been applied.
        /// </summary>
        private uint frame;
        private float timer;
        /// <summary>
        /// Set after the first capture scans the scene once, so projectiles already present get
        /// tracked even if Track was never called for them.
        /// </summary>
        private bool seededProjectiles;
        private readonly Dictionary<Projectile, HostEntry> hostEntries = new Dictionary<Projectile, HostEntry>();
        /// <summary>
        /// Projectiles registered by Track or by that scan. Capture walks only this set.
        /// </summary>
        private readonly HashSet<Projectile> activeProjectiles = new HashSet<Projectile>();
        private readonly List<Projectile> staleProjectiles = new List<Projectile>();

        /// <summary>
        /// Registers or unregisters a host projectile, and ignores null. Unregistering drops its id
        /// and all per-id data at once, so if the projectile is tracked again it gets a fresh id
        /// and a fresh hit list.
        /// </summary>
        internal void Track(Projectile projectile, bool active)
        {
            if (projectile == null) return;
            if (active) activeProjectiles.Add(projectile);
            else
            {
                activeProjectiles.Remove(projectile);
                hostEntries.Remove(projectile);
                if (idsByProjectile.TryGetValue(projectile, out var id))
                {
                    idsByProjectile.Remove(projectile);
                    projectilesById.Remove(id);
                    previousPositionsById.Remove(id);
                    playersHitByProjectile.Remove(id);
                }
            }
        }

        /// <summary>
        /// Hosts capture, authorize hits and broadcast. Clients only expire old copies, because
        /// their states arrive through ReceiveBatch.
        /// </summary>
        public void Update(NetworkService network, float deltaTime)
        {
            if (network == null || !network.IsConnected) return;
            if (network.IsHost) UpdateHost(network, deltaTime);
            else UpdateClient(deltaTime);
        }

        /// <summary>
        /// Pushes the full current state to a single player. The frame is raised to at least 1 so a
        /// client never stores 0 as a real frame. Capturing first makes the states current, and the
        /// capture also runs the stale sweep.
        /// </summary>
        public void SendCurrentToPlayer(NetworkService network, uint playerId)
        {
            if (network == null || !network.IsHost || playerId == 0) return;
            if (frame == 0) frame = 1;
            CaptureHostStates();
            for (int offset = 0; offset < stateScratch.Count; offset += StatesPerBatch)
            {
                int count = Math.Min(StatesPerBatch, stateScratch.Count - offset);
                network.SendToPlayer(playerId, MessageType.EnemyProjectileSnapshot,
                    EnemyProjectileCodec.EncodeBatch(frame, stateScratch, offset, count));
            }
        }

        /// <summary>
        /// Client side. An unknown id creates an inert copy. If no prefab matches, nothing is
        /// stored, so a later batch tries again.
        /// </summary>
        public void ReceiveBatch(byte[] payload)
        {
            var states = EnemyProjectileCodec.DecodeBatch(payload);
            for (int i = 0; i < states.Count; i++)
            {
                var state = states[i];
                if (!remoteById.TryGetValue(state.Id, out var entry))
                {
                    var prefab = ResolvePrefab(state);
                    if (prefab == null) continue;
                    var instance = GameObject.Instantiate(prefab, state.Position, state.Rotation);
                    instance.name = $"Bloodlink Enemy Projectile {state.Id}";
                    // Turns off every behaviour the prefab carries so the copy does nothing by
                    // itself. RemoteEnemyProjectile is added after this loop, so it stays enabled.
                    foreach (var behaviour in instance.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
                    // Bodies become kinematic and still, so only network states move the copy.
                    foreach (var body in instance.GetComponentsInChildren<Rigidbody>(true))
                    {
                        body.isKinematic = true;
                        body.useGravity = false;
                        body.velocity = Vector3.zero;
                    }

                    var visual = instance.AddComponent<RemoteEnemyProjectile>();
                    visual.SetNetworkId(state.Id);
                    // LastFrame starts at 0 so the check below always accepts the first state.
                    entry = new RemoteEntry { Visual = visual, LastFrame = 0, LastReceivedAt = Time.unscaledTime };
                    remoteById.Add(state.Id, entry);
                }

                // Uses a wrap-aware comparison, so stale or duplicate frames from unreliable
                // delivery are dropped and do not refresh the expiry time. A last frame of
                // 4294967295 followed by frame 2 counts as newer.
                if (entry.LastFrame == 0 || IsNewer(state.Frame, entry.LastFrame))
                {
                    entry.LastFrame = state.Frame;
                    entry.LastReceivedAt = Time.unscaledTime;
                    if (entry.Visual != null) entry.Visual.SetState(state);
                }
            }
        }

        /// <summary>
        /// Client side. Returns false if the object is not a network copy, or if this peer is the
        /// host or not connected. Otherwise it returns what SendToHost returns. The local copy
        /// changes only later, when ReceiveParryResult applies the host's answer.
        /// </summary>
        public bool RequestParry(Projectile projectile, NetworkService network)
        {
            var remote = projectile != null
                ? projectile.GetComponent<RemoteEnemyProjectile>()
                : null;
            if (remote == null || remote.NetworkId == 0 ||
                network == null || network.IsHost || !network.IsConnected) return false;

            // Raises the per-client sequence, skipping 0 when it wraps. The host's sequence
            // tracker checks this value for each sender.
            nextParrySequence++;
            if (nextParrySequence == 0) nextParrySequence = 1;
            var payload = EnemyProjectileParryCodec.EncodeRequest(
                nextParrySequence,
                network.LocalSnapshotTick,
                remote.NetworkId);
            var sent = network.SendToHost(MessageType.EnemyProjectileParryRequest, payload);
            return sent;
        }

        /// <summary>
        /// Host side. On success it redirects the host projectile and fills resultPayload. On any
        /// rejection it returns false and resultPayload stays null.
        /// </summary>
        public bool TryAuthorizeParry(uint senderId, byte[] payload,
            NetworkService network, out byte[] resultPayload)
        {
            resultPayload = null;
            // The sender must have a player snapshot fresher than 0.5 s.
            if (network == null || !network.IsHost || senderId == 0 ||
                !network.HasFreshPlayerSnapshot(senderId, 0.5f)) return false;

            var request = EnemyProjectileParryCodec.DecodeRequest(payload);
            // The player must be alive now and in the historical snapshot at the request's tick,
            // and that historical pose is the one used for the geometric checks.
            if (!network.Players.TryGetValue(senderId, out var livePlayer) || livePlayer == null ||
                (livePlayer.MovementFlags & PlayerSnapshotFlags.Dead) != 0 ||
                !network.TryGetPlayerSnapshotAtTick(senderId, request.SnapshotTick,
                    15, out var player) || player == null ||
                (player.MovementFlags & PlayerSnapshotFlags.Dead) != 0) return false;
            // The id must map to a tracked, active projectile that is still hostile and can be
            // parried or deflected.
            if (!projectilesById.TryGetValue(request.ProjectileId, out var projectile) ||
                projectile == null || !projectile.gameObject.activeInHierarchy ||
                projectile.friendly || projectile.playerBullet ||
                projectile.unparryable || projectile.undeflectable) return false;

            // Validate the parry against the server-owned gameplay projectile.
            var eyeHeight = player.Position + Vector3.up * 1.2f;
            // The eye point is 1.2 units above the snapshot position. The projectile must be
            // within 4.5 units and within 55° of the view direction. A near-zero offset is
            // rejected before Vector3.Angle is called. For example, an offset of 3 forward and 3
            // sideways is about 4.24 units away and 45° off-axis, so it passes.
            var toProjectile = projectile.transform.position - eyeHeight;
            const float maximumParryDistance = 4.5f;
            if (toProjectile.sqrMagnitude > maximumParryDistance * maximumParryDistance ||
                toProjectile.sqrMagnitude < 0.0001f) return false;
            var authorizedForward = player.ViewRotation * Vector3.forward;
            if (Vector3.Angle(authorizedForward, toProjectile) > 55f) return false;

            // These per-sender checks run last, only for requests that passed every other test.
            if (!parryRequestRateLimiter.TryAccept(senderId, network.NetworkTimeSeconds) ||
                !parryRequestSequences.TryAccept(senderId, request.Sequence)) return false;

            // Turn the host copy into a player-owned projectile flying along
            // the parrying player's view direction.
            projectile.hittingPlayer = false;
            // Once friendly and parried, the projectile is still captured because the parried flag
            // overrides the friendly filter, and AuthorizeRemotePlayerProjectileHits now skips it.
            projectile.friendly = true;
            projectile.parried = true;
            // The speed is doubled here and raised to at least 100 below. A speed of 30 becomes 60
            // and then 100, and 80 becomes 160.
            projectile.speed *= 2f;
            projectile.homingType = HomingType.None;
            projectile.precheckForCollisions = true;
            projectile.explosive = false;
            projectile.SetPortalTravellerType(PortalTravellerType.Player);
            if (projectile.parryChallenge != null) projectile.parryChallenge.Done();
            // Beams that belonged to the enemy get a 2.5 parry multiplier, and every beam is
            // switched to hit enemies instead of players.
            var beams = projectile.GetComponentsInChildren<ContinuousBeam>(true);
            for (int i = 0; i < beams.Length; i++)
            {
                if (beams[i] == null) continue;
                if (beams[i].enemy) beams[i].parryMultiplier = 2.5f;
                beams[i].enemy = false;
                beams[i].canHitEnemy = true;
                beams[i].canHitPlayer = false;
            }
            // Detaching keeps the world position, so the rotation and velocity set next are in
            // world space.
            projectile.transform.SetParent(null, true);
            projectile.transform.rotation = Quaternion.LookRotation(authorizedForward);
            // With a Rigidbody, rotation is frozen, gravity is turned off and the velocity points
            // along the view. A non-positive speed becomes 250, and any other speed is raised to
            // at least 100.
            var body = projectile.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.constraints = RigidbodyConstraints.FreezeRotation;
                if (body.GetGravityMode()) body.SetGravityMode(false);
                float parriedSpeed = projectile.speed <= 0f ? 250f : Mathf.Max(100f, projectile.speed);
                body.velocity = authorizedForward * parriedSpeed;
            }
            else if (projectile.speed > 0f)
            {
                projectile.speed = Mathf.Max(100f, projectile.speed);
            }

            // The reported velocity is the body's velocity, or forward times max(speed, 100) when
            // there is no body.
            var velocity = body != null ? body.velocity
                : authorizedForward * Mathf.Max(projectile.speed, 100f);
            resultPayload = EnemyProjectileParryCodec.EncodeResult(new EnemyProjectileParryResult
            {
                ProjectileId = request.ProjectileId,
                PlayerId = senderId,
                Position = projectile.transform.position,
                Velocity = velocity
            });
            return true;
        }

        /// <summary>
        /// Client side. Results for ids that have no live copy are ignored.
        /// </summary>
        public void ReceiveParryResult(byte[] payload)
        {
            var result = EnemyProjectileParryCodec.DecodeResult(payload);
            if (!remoteById.TryGetValue(result.ProjectileId, out var entry) ||
                entry == null || entry.Visual == null) return;
            entry.Visual.ApplyParry(result);
        }

        /// <summary>
        /// Forgets a leaving player's parry sequence and rate-limit state.
        /// </summary>
        public void RemovePlayer(uint playerId)
        {
            parryRequestSequences.Remove(playerId);
            parryRequestRateLimiter.Remove(playerId);
        }

        /// <summary>
        /// Destroys all client copies and clears every map, the prefab cache and the seeding flag.
        /// Ids and frames restart, and the next host capture scans the scene again.
        /// </summary>
        public void Reset()
        {
            foreach (var entry in remoteById.Values)
            {
                if (entry.Visual != null) GameObject.Destroy(entry.Visual.gameObject);
            }
            remoteById.Clear();
            idsByProjectile.Clear();
            projectilesById.Clear();
            previousPositionsById.Clear();
            playersHitByProjectile.Clear();
            presentProjectiles.Clear();
            stateScratch.Clear();
            prefabCache.Clear();
            parryRequestSequences.Clear();
            parryRequestRateLimiter.Clear();
            nextId = 1;
            nextParrySequence = 0;
            frame = 0;
            timer = 0f;
            seededProjectiles = false;
            activeProjectiles.Clear();
            staleProjectiles.Clear();
            hostEntries.Clear();
        }

        /// <summary>
        /// Capture comes first so hit checks use this update's states. Hit checks run on every
        /// call, but broadcasting waits for the timer. deltaTime is floored at 0.001 so the
        /// back-projected sweep is never zero-length.
        /// </summary>
        private void UpdateHost(NetworkService network, float deltaTime)
        {
            CaptureHostStates();
            AuthorizeRemotePlayerProjectileHits(network, Mathf.Max(0.001f, deltaTime));
            timer += Mathf.Max(0f, deltaTime);
            if (timer < SnapshotInterval) return;
            // The modulo keeps only the remainder. A 0.17 s update sends one snapshot and leaves
            // 0.02 s, rather than sending several catch-up snapshots.
            timer %= SnapshotInterval;
            frame++;
            if (frame == 0) frame = 1;

            for (int offset = 0; offset < stateScratch.Count; offset += StatesPerBatch)
            {
                int count = Math.Min(StatesPerBatch, stateScratch.Count - offset);
                network.BroadcastUnreliable(MessageType.EnemyProjectileSnapshot,
                    EnemyProjectileCodec.EncodeBatch(frame, stateScratch, offset, count));
            }
        }

        /// <summary>
        /// Fills stateScratch and the id maps from the active set, then removes ids whose
        /// projectile was destroyed or filtered out.
        /// </summary>
        private void CaptureHostStates()
        {
            stateScratch.Clear();
            presentProjectiles.Clear();
            if (!seededProjectiles)
            {
                foreach (var projectile in UnityEngine.Object.FindObjectsOfType<Projectile>())
                    Track(projectile, true);
                seededProjectiles = true;
            }
            foreach (var projectile in activeProjectiles)
            {
                // Skips inactive and decorative projectiles, and friendly or player bullets unless
                // they were parried.
                if (projectile == null || !projectile.gameObject.activeInHierarchy ||
                    projectile.decorative ||
                    (projectile.friendly || projectile.playerBullet) && !projectile.parried) continue;
                presentProjectiles.Add(projectile);
                if (!idsByProjectile.TryGetValue(projectile, out var id))
                {
                    // Takes a fresh id, drawing again if the counter wrapped to 0.
                    id = nextId++;
                    if (id == 0) id = nextId++;
                    idsByProjectile[projectile] = id;
                }
                projectilesById[id] = projectile;
                if (!hostEntries.TryGetValue(projectile, out var entry))
                {
                    entry = new HostEntry
                    {
                        Body = projectile.GetComponent<Rigidbody>(),
                        Collider = projectile.GetComponentInChildren<Collider>(),
                        State = new EnemyProjectileState
                        {
                            PrefabName = FitIdentifier(NormalizePrefabName(projectile.gameObject.name), 32),
                            BulletType = FitIdentifier(projectile.bulletType, 16),
                            WeaponType = FitIdentifier(projectile.weaponType, 16)
                        }
                    };
                    hostEntries.Add(projectile, entry);
                }
                // The cached state is changed in place and the list holds a reference to it, so
                // entries in stateScratch are valid only until the next capture.
                var shared = entry.State;
                shared.Id = id;
                shared.Frame = frame;
                shared.SafeEnemyType = (int)projectile.safeEnemyType;
                // Damage is rounded and clamped to 0 to 10000. The radius is the collider's bounds
                // extent length, clamped to 0.03 to 1.5, or 0.12 when there is no collider.
                // Extents of (0.2, 0.2, 0.2) give about 0.35.
                shared.Damage = Mathf.Clamp(Mathf.RoundToInt(projectile.damage), 0, 10000);
                shared.CollisionRadius = entry.Collider != null
                    ? Mathf.Clamp(entry.Collider.bounds.extents.magnitude, 0.03f, 1.5f)
                    : 0.12f;
                shared.Explosive = projectile.explosive;
                shared.Parried = projectile.parried;
                shared.Position = projectile.transform.position;
                shared.Rotation = projectile.transform.rotation;
                // Without a Rigidbody, the velocity is forward times speed, or zero when the speed
                // is not positive.
                shared.Velocity = entry.Body != null ? entry.Body.velocity :
                    projectile.speed > 0f ? projectile.transform.forward * projectile.speed : Vector3.zero;
                // Reuse the cached EnemyProjectileState instead of allocating
                // a new one per projectile per update.
                stateScratch.Add(shared);

                // Removes the state just added if it has no prefab name or any non-finite value.
                // The projectile still counts as present and keeps its id.
                if (shared.PrefabName.Length == 0 || !Finite(shared.Position) ||
                    !Finite(shared.Rotation) || !Finite(shared.Velocity))
                    stateScratch.RemoveAt(stateScratch.Count - 1);
            }
            // Collects stale projectiles first because the dictionary cannot change while it is
            // being enumerated. An id is dropped when its object was destroyed or was skipped by
            // the filter above, and it also leaves activeProjectiles, so it is not captured again
            // until Track re-adds it.
            staleProjectiles.Clear();
            foreach (var (projectile, _) in idsByProjectile)
            {
                if (projectile == null || !presentProjectiles.Contains(projectile))
                    staleProjectiles.Add(projectile);
            }
            for (int i = 0; i < staleProjectiles.Count; i++)
            {
                if (idsByProjectile.TryGetValue(staleProjectiles[i], out var staleId))
                {
                    projectilesById.Remove(staleId);
                    previousPositionsById.Remove(staleId);
                    playersHitByProjectile.Remove(staleId);
                }
                idsByProjectile.Remove(staleProjectiles[i]);
                hostEntries.Remove(staleProjectiles[i]);
                activeProjectiles.Remove(staleProjectiles[i]);
            }
        }

        /// <summary>
        /// Host side. Sweeps each damaging projectile from its last position to its current one and
        /// applies damage to remote players it passes near.
        /// </summary>
        private void AuthorizeRemotePlayerProjectileHits(NetworkService network, float elapsed)
        {
            // Use the already captured authoritative projectile state.
            for (int i = 0; i < stateScratch.Count; i++)
            {
                var projectileState = stateScratch[i];
                // Skips parried, explosive and zero-damage states.
                if (projectileState.Parried || projectileState.Explosive ||
                    projectileState.Damage <= 0) continue;
                // On first sight, the start point is back-projected by one elapsed step of
                // velocity, so the first sweep covers one update's travel.
                if (!previousPositionsById.TryGetValue(projectileState.Id, out var previousPosition))
                    previousPosition = projectileState.Position - projectileState.Velocity * elapsed;
                if (!playersHitByProjectile.TryGetValue(projectileState.Id, out var hitPlayers))
                {
                    hitPlayers = new HashSet<uint>();
                    playersHitByProjectile.Add(projectileState.Id, hitPlayers);
                }

                // Skips the local player, dead players, players without a snapshot fresher than
                // 0.25 s, and players this projectile has already hit.
                foreach (var playerPair in network.Players)
                {
                    var targetPlayer = playerPair.Value;
                    if (targetPlayer == null || targetPlayer.PlayerId == network.LocalPlayerId ||
                        targetPlayer.Health == 0 ||
                        (targetPlayer.MovementFlags & PlayerSnapshotFlags.Dead) != 0 ||
                        !network.HasFreshPlayerSnapshot(targetPlayer.PlayerId, 0.25f) ||
                        hitPlayers.Contains(targetPlayer.PlayerId)) continue;
                    // Aims at a point 0.9 above the player's position, pushed ahead by half an
                    // update of the player's velocity.
                    var target = targetPlayer.Position + Vector3.up * 0.9f +
                        targetPlayer.Velocity * (elapsed * 0.5f);
                    // A radius of 0.12 gives 0.77. A radius of 1.5 gives 2.15, clamped to 2.1. A
                    // radius of 0.03 gives 0.68, raised to 0.7.
                    float combinedRadius = Mathf.Clamp(
                        projectileState.CollisionRadius + 0.65f,
                        0.7f,
                        2.1f);
                    if (DistanceToSegmentSquared(target, previousPosition,
                            projectileState.Position) > combinedRadius * combinedRadius) continue;

                    hitPlayers.Add(targetPlayer.PlayerId);
                    // Damage per hit is clamped to 1 to 200 and health floors at 0, which also
                    // marks the player dead. Health 100 with damage 250 goes to 100 - 200, which
                    // floors to 0.
                    ushort health = (ushort)Mathf.Max(0,
                        targetPlayer.Health - Mathf.Clamp(projectileState.Damage, 1, 200));
                    network.SetAuthoritativePlayerVitals(targetPlayer.PlayerId, health, health == 0);
                }
                // Stored after all players are checked, whether or not anything was hit.
                previousPositionsById[projectileState.Id] = projectileState.Position;
            }
        }

        /// <summary>
        /// Squared distance from a point to a segment. The projection is clamped to the segment
        /// ends, and a near-zero segment falls back to the start point. For start (0,0,0), end
        /// (10,0,0) and point (5,1,0), the projection is 0.5, the closest point is (5,0,0) and the
        /// result is 1.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
        {
            var segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            if (lengthSquared <= 0.000001f) return (point - start).sqrMagnitude;
            float distance = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
            var closest = start + segment * distance;
            return (point - closest).sqrMagnitude;
        }

        /// <summary>
        /// Destroys copies whose object is gone or that have not received a newer frame within
        /// RemoteExpiration. Ids are collected first so the dictionary is not changed while it is
        /// enumerated.
        /// </summary>
        private void UpdateClient(float deltaTime)
        {
            var stale = new List<uint>();
            foreach (var (id, entry) in remoteById)
            {
                if (entry.Visual == null || Time.unscaledTime - entry.LastReceivedAt > RemoteExpiration)
                    stale.Add(id);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                if (remoteById.TryGetValue(stale[i], out var entry))
                {
                    if (entry.Visual != null) GameObject.Destroy(entry.Visual.gameObject);
                    remoteById.Remove(stale[i]);
                }
            }
        }

        /// <summary>
        /// Finds a loaded projectile asset by comparing name, bullet type and weapon type under the
        /// same truncation the host applied. Objects that belong to a valid scene are live
        /// instances and are skipped. Only successful matches are cached, so a miss scans again on
        /// every call.
        /// </summary>
        private GameObject ResolvePrefab(EnemyProjectileState state)
        {
            string cacheKey = state.PrefabName + "|" + state.BulletType + "|" + state.WeaponType + "|" + state.SafeEnemyType;
            if (prefabCache.TryGetValue(cacheKey, out var cached)) return cached;
            var prototypes = Resources.FindObjectsOfTypeAll<Projectile>();
            for (int i = 0; i < prototypes.Length; i++)
            {
                var candidate = prototypes[i];
                if (candidate == null) continue;
                var scene = candidate.gameObject.scene;
                if (scene.IsValid()) continue;
                var candidateName = NormalizePrefabName(candidate.gameObject.name);
                if (string.Equals(FitIdentifier(candidateName, 32),
                        state.PrefabName, StringComparison.Ordinal) &&
                    string.Equals(FitIdentifier(candidate.bulletType, 16),
                        state.BulletType, StringComparison.Ordinal) &&
                    string.Equals(FitIdentifier(candidate.weaponType, 16),
                        state.WeaponType, StringComparison.Ordinal))
                {
                    prefabCache[cacheKey] = candidate.gameObject;
                    return candidate.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Strips the "(Clone)" suffix Unity adds to instantiated objects, and any trailing spaces,
        /// so "Shot (Clone)" becomes "Shot" and host instances line up with prefab names.
        /// </summary>
        private static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.EndsWith("(Clone)", StringComparison.Ordinal)
                ? name.Substring(0, name.Length - "(Clone)".Length).TrimEnd()
                : name;
        }

        /// <summary>
        /// Shortens a string one character at a time until its UTF-8 size fits the limit, and turns
        /// null into an empty string. A 40-character ASCII name with a limit of 32 keeps its first
        /// 32 characters. Both the host and ResolvePrefab call this, so the shortened names still
        /// compare equal.
        /// </summary>
        private static string FitIdentifier(string value, int maximumUtf8Bytes)
        {
            value = value ?? string.Empty;
            if (System.Text.Encoding.UTF8.GetByteCount(value) <= maximumUtf8Bytes) return value;
            for (int length = value.Length - 1; length > 0; length--)
            {
                string candidate = value.Substring(0, length);
                if (System.Text.Encoding.UTF8.GetByteCount(candidate) <= maximumUtf8Bytes)
                    return candidate;
            }
            return string.Empty;
        }


        /// <summary>
        /// Rejects vectors with any NaN or infinite component.
        /// </summary>
        private static bool Finite(Vector3 value) =>
            Finite(value.x) && Finite(value.y) && Finite(value.z);

        private static bool Finite(Quaternion value) =>
            Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w);

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Wrap-aware ordering: the difference is read as a signed int, so a candidate up to 2^31 -
        /// 1 frames ahead counts as newer.
        /// </summary>
        private static bool IsNewer(uint candidate, uint previous) => unchecked((int)(candidate - previous)) > 0;
    }

    /// <summary>
    /// Host-owned enemy bodies hold the authoritative pose and animation. Clients
    /// disable local AI scripts, navigation, animation events, root motion and
    /// physics so snapshots remain the sole remote truth.
    /// </summary>
    internal sealed class EnemyReplicaAuthority : MonoBehaviour
    {
        /// <summary>
        /// Set once by Activate. Update removes the component whenever this is false.
        /// </summary>
        private bool activeReplica;
        /// <summary>
        /// Original settings recorded the first time each component is seen, so repeated
        /// suppression never replaces them with the disabled value.
        /// </summary>
        private readonly Dictionary<Behaviour, bool> originalBehaviours = new Dictionary<Behaviour, bool>();
        private readonly Dictionary<UnityEngine.AI.NavMeshAgent, bool> originalAgents = new Dictionary<UnityEngine.AI.NavMeshAgent, bool>();
        private readonly Dictionary<Animator, bool> originalFireEvents = new Dictionary<Animator, bool>();
        private readonly Dictionary<Animator, bool> originalRootMotion = new Dictionary<Animator, bool>();
        /// <summary>
        /// Component arrays refreshed at most once per second of unscaled time, which picks up
        /// children added later.
        /// </summary>
        private EnemyScript[] scripts;
        private global::Enemy[] nativeControllers;
        private UnityEngine.AI.NavMeshAgent[] agents;
        private Animator[] animators;
        private Rigidbody rootBody;
        /// <summary>
        /// Captured by Activate only when a root Rigidbody exists. bodyCaptured controls whether
        /// RestoreBody does anything.
        /// </summary>
        private bool originalKinematic;
        private bool originalGravity;
        private bool bodyCaptured;
        private bool releasedForDeath;
        private float nextComponentRefresh;

        /// <summary>
        /// Idempotent. Records the body's physics flags, forces every renderer on with skinned
        /// meshes updating off-screen, then suppresses controllers for the first time.
        /// </summary>
        public void Activate()
        {
            if (activeReplica) return;
            activeReplica = true;
            rootBody = GetComponent<Rigidbody>();
            if (rootBody != null)
            {
                bodyCaptured = true;
                originalKinematic = rootBody.isKinematic;
                originalGravity = rootBody.useGravity;
            }
            // Keep every renderer visible and skinned meshes updating even
            // when they are off-screen on the client.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                renderer.enabled = true;
                if (renderer is SkinnedMeshRenderer skinned)
                    skinned.updateWhenOffscreen = true;
            }
            SuppressControllers();
        }

        /// <summary>
        /// Restores body physics once. releasedForDeath also stops SuppressControllers from
        /// freezing the body again.
        /// </summary>
        internal void ReleaseBodyForDeath()
        {
            if (releasedForDeath) return;
            releasedForDeath = true;
            RestoreBody();
        }

        /// <summary>
        /// Runs only while this peer is a connected client. Otherwise it restores everything and
        /// removes itself, and OnDestroy's second restore finds the maps already empty.
        /// </summary>
        private void Update()
        {
            var plugin = Core.BloodlinkPlugin.Instance;
            if (!activeReplica || plugin == null || !plugin.IsConnected || plugin.IsHost)
            {
                RestoreControllers();
                Destroy(this);
                return;
            }
            // Hand the body back to physics once the enemy has died.
            var enemy = GetComponent<EnemyIdentifier>();
            if (enemy != null && enemy.dead) ReleaseBodyForDeath();
            // Re-applied every frame so any controller that was re-enabled is turned off again.
            SuppressControllers();
        }

        private void SuppressControllers()
        {
            if (scripts == null || Time.unscaledTime >= nextComponentRefresh)
            {
                scripts = GetComponentsInChildren<EnemyScript>(true);
                nativeControllers = GetComponentsInChildren<global::Enemy>(true);
                agents = GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true);
                animators = GetComponentsInChildren<Animator>(true);
                nextComponentRefresh = Time.unscaledTime + 1f;
            }
            foreach (var script in scripts)
            {
                if (script == null) continue;
                RememberAndDisable(script, originalBehaviours);
            }
            foreach (var controller in nativeControllers)
            {
                if (controller != null) RememberAndDisable(controller, originalBehaviours);
            }
            foreach (var agent in agents)
            {
                if (agent == null) continue;
                // The first enabled value seen is stored before disabling, so a restore returns
                // the agent to it.
                bool originalEnabled = agent.enabled;
                if (!originalAgents.ContainsKey(agent)) originalAgents.Add(agent, originalEnabled);
                if (agent.enabled) agent.enabled = false;
            }
            foreach (var animator in animators)
            {
                if (animator == null) continue;
                if (!originalRootMotion.ContainsKey(animator))
                    originalRootMotion.Add(animator, animator.applyRootMotion);
                if (!originalFireEvents.ContainsKey(animator))
                    originalFireEvents.Add(animator, animator.fireEvents);
                // Animation events and root motion are turned off. An animator with a controller
                // stays enabled and always animates, so it keeps moving even when off-screen.
                animator.fireEvents = false;
                animator.applyRootMotion = false;
                if (animator.runtimeAnimatorController != null)
                {
                    animator.enabled = true;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
            }
            // Until death releases it, the body is held kinematic without gravity. Velocity is
            // zeroed while the body is still dynamic.
            if (rootBody != null && !releasedForDeath)
            {
                if (!rootBody.isKinematic) rootBody.velocity = Vector3.zero;
                rootBody.isKinematic = true;
                rootBody.useGravity = false;
            }
        }

        /// <summary>
        /// The first call cancels pending invokes and coroutines. Later calls only disable the
        /// component again if something re-enabled it.
        /// </summary>
        private static void RememberAndDisable(Behaviour behaviour, Dictionary<Behaviour, bool> remembered)
        {
            if (!remembered.ContainsKey(behaviour))
            {
                remembered.Add(behaviour, behaviour.enabled);
                if (behaviour is MonoBehaviour m)
                {
                    // Stop any already-scheduled firing loop or EnemyScript
                    // coroutine.
                    m.CancelInvoke();
                    m.StopAllCoroutines();
                }
            }
            if (behaviour.enabled) behaviour.enabled = false;
        }

        /// <summary>
        /// Restores the body first, then each surviving component's enabled state, root motion and
        /// fire events. The maps are cleared, so a second call changes nothing beyond the body.
        /// </summary>
        private void RestoreControllers()
        {
            RestoreBody();
            foreach (var pair in originalBehaviours)
            {
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            }
            foreach (var pair in originalAgents)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
            foreach (var pair in originalRootMotion)
                if (pair.Key != null) pair.Key.applyRootMotion = pair.Value;
            originalBehaviours.Clear();
            originalAgents.Clear();
            originalRootMotion.Clear();
            foreach (var pair in originalFireEvents)
                if (pair.Key != null) pair.Key.fireEvents = pair.Value;
            originalFireEvents.Clear();
        }

        /// <summary>
        /// Does nothing unless Activate found a body that still exists.
        /// </summary>
        private void RestoreBody()
        {
            if (!bodyCaptured || rootBody == null) return;
            rootBody.isKinematic = originalKinematic;
            rootBody.useGravity = originalGravity;
        }

        /// <summary>
        /// Restores everything when the component is destroyed by any path.
        /// </summary>
        private void OnDestroy()
        {
            RestoreControllers();
        }
    }
}
