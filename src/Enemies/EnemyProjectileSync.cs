/*
 * Mirrors hostile enemy projectiles from the host to clients and handles client parries. On the
 * host, each Update captures the tracked live projectiles into state objects and checks each
 * projectile's swept path against remote players to apply damage. Every 1/20 s it broadcasts those
 * states in batches of eight under an incrementing frame number. On clients, ReceiveBatch updates
 * existing visuals or queues new ids, and UpdateClient spawns queued visuals under a time budget
 * and destroys any not refreshed within 0.45 s. A parry flows from RequestParry on a client, to
 * TryAuthorizeParry on the host, which validates it and redirects the projectile, and back to
 * ReceiveParryResult.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    public sealed class EnemyProjectileSync
    {
        /// <summary>
        /// Each snapshot message carries at most this many states, so 20 states go out as batches
        /// of 8, 8 and 4.
        /// </summary>
        private const int StatesPerBatch = 8;
        private const float SnapshotInterval = 1f / 20f;
        /// <summary>
        /// Seconds after the last received state before a remote visual is destroyed; also the age
        /// limit passed to the spawn queue.
        /// </summary>
        private const float RemoteExpiration = 0.45f;
        /// <summary>
        /// Kept in step with projectilesById as a two-way map between host projectiles and the ids
        /// handed out in CaptureHostStates.
        /// </summary>
        private readonly Dictionary<Projectile, uint> idsByProjectile = new Dictionary<Projectile, uint>();
        private readonly Dictionary<uint, Projectile> projectilesById = new Dictionary<uint, Projectile>();
        /// <summary>
        /// Projectile position at the previous hit check, used as the start of the swept segment.
        /// </summary>
        private readonly Dictionary<uint, Vector3> previousPositionsById = new Dictionary<uint, Vector3>();
        /// <summary>
        /// Players already damaged by each projectile id, so one projectile damages a given player
        /// at most once.
        /// </summary>
        private readonly Dictionary<uint, HashSet<uint>> playersHitByProjectile =
            new Dictionary<uint, HashSet<uint>>();
        /// <summary>
        /// Rebuilt on every capture with the projectiles that passed the filters; ids of anything
        /// else are swept as stale.
        /// </summary>
        private readonly HashSet<Projectile> presentProjectiles = new HashSet<Projectile>();
        private readonly List<uint> expiredRemoteIds = new List<uint>();
        private readonly List<EnemyProjectileState> stateScratch = new List<EnemyProjectileState>(64);
        /// <summary>
        /// Client side: one entry per projectile id received from the host.
        /// </summary>
        private readonly Dictionary<uint, RemoteEntry> remoteById = new Dictionary<uint, RemoteEntry>();
        /// <summary>
        /// Keyed by prefab name, bullet type, weapon type and enemy type joined with '|', as built
        /// in ResolvePrefab.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>(
            StringComparer.Ordinal);
        private readonly ReliableEventSequenceTracker parryRequestSequences =
            new ReliableEventSequenceTracker();
        private readonly DamageRequestRateLimiter parryRequestRateLimiter =
            new DamageRequestRateLimiter(4f, 8f);
        /// <summary>
        /// Failed lookup keys mapped to the time until which ResolvePrefab returns null without
        /// searching again.
        /// </summary>
        private readonly Dictionary<string, float> prefabMisses = new Dictionary<string, float>(StringComparer.Ordinal);
        private Projectile[] prefabCandidates = Array.Empty<Projectile>();
        /// <summary>
        /// Next host id to assign; 0 is skipped on wrap because RequestParry treats id 0 as no id.
        /// </summary>
        private uint nextId = 1;
        private float nextPrefabDiscovery;
        private uint nextParrySequence;

        private sealed class RemoteEntry
        {
            public RemoteEnemyProjectile Visual;
            /// <summary>
            /// Frame of the last applied state; 0 means none yet, so the next state is accepted
            /// whatever its frame.
            /// </summary>
            public uint LastFrame;
            /// <summary>
            /// Unscaled time of the last applied state; UpdateClient expires the entry from this.
            /// </summary>
            public float LastReceivedAt;
        }

        /// <summary>
        /// Host-side cache per projectile: the rigidbody and collider looked up once, plus a state
        /// whose identifier fields are computed once at creation.
        /// </summary>
        private sealed class HostEntry
        {
            internal EnemyProjectileState State;
            internal Rigidbody Body;
            internal Collider Collider;
        }

        private readonly Dictionary<Projectile, HostEntry> hostEntries =
            new Dictionary<Projectile, HostEntry>();
        private readonly HashSet<Projectile> activeProjectiles = new HashSet<Projectile>();
        private readonly List<Projectile> staleProjectiles = new List<Projectile>();
        private uint frame;
        private float timer;
        private bool seededProjectiles;
        /// <summary>
        /// Client states waiting for a visual to be created, bounded at 2048 entries.
        /// </summary>
        private readonly LatestSpawnQueue<EnemyProjectileState> pendingSpawns =
            new LatestSpawnQueue<EnemyProjectileState>(2048);

        /// <summary>
        /// Activation adds a projectile to the capture set. Deactivation also drops its id and the
        /// id-keyed hit data, so a reused projectile object gets a fresh id on its next capture.
        /// </summary>
        internal void Track(Projectile projectile, bool active)
        {
            if (projectile == null) return;
            if (active) activeProjectiles.Add(projectile);
            else
            {
                activeProjectiles.Remove(projectile);
                hostEntries.Remove(projectile);
                if (idsByProjectile.TryGetValue(projectile, out uint id))
                {
                    idsByProjectile.Remove(projectile);
                    projectilesById.Remove(id);
                    previousPositionsById.Remove(id);
                    playersHitByProjectile.Remove(id);
                }
            }
        }

        public void Update(NetworkService network, float deltaTime)
        {
            if (network == null || !network.IsConnected) return;
            // A host with no other players skips capture and hit checks entirely.
            if (network.IsHost && network.Players.Count <= 1) return;
            if (network.IsHost) UpdateHost(network, deltaTime);
            else UpdateClient(deltaTime);
        }


        /// <summary>
        /// Captures immediately and sends every current state to one player under the current frame
        /// without advancing it. A frame of 0 is bumped to 1 because clients store 0 as "nothing
        /// applied yet".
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
        /// States for ids that already have a live visual are applied at once; the rest are queued,
        /// so instantiation only happens in UpdateClient under its budget.
        /// </summary>
        public void ReceiveBatch(byte[] payload)
        {
            foreach (EnemyProjectileState state in EnemyProjectileCodec.DecodeBatch(payload))
            {
                if (remoteById.TryGetValue(state.Id, out RemoteEntry current) &&
                    current.Visual != null)
                    ApplyProjectileState(state);
                else pendingSpawns.Enqueue(state.Id, state.Frame, state,
                    Time.unscaledTime);
            }
        }

        private void ApplyProjectileState(EnemyProjectileState state)
        {
            bool known = remoteById.TryGetValue(state.Id, out RemoteEntry entry);
            // Drops states that are not newer than the last applied one, using the wrap-aware
            // comparison in IsNewer.
            if (known && entry.LastFrame != 0 && !IsNewer(state.Frame, entry.LastFrame)) return;
            if (!known || entry.Visual == null)
            {
                GameObject prefab = ResolvePrefab(state);
                // With no prefab the state is dropped; a later state for the same id tries the
                // lookup again.
                if (prefab == null) return;
                GameObject shell = null;
                // Instantiating under an inactive parent keeps the copy inactive, so its
                // components do not start before they are disabled below.
                GameObject holder = new GameObject("Bloodlink inactive projectile preparation");
                holder.SetActive(false);
                try
                {
                    shell = UnityEngine.Object.Instantiate(prefab, state.Position, state.Rotation,
                        holder.transform);
                    shell.name = "Bloodlink Enemy Projectile " + state.Id;
                    // Animators keep running without events or root motion, and portal-aware
                    // renderers, particles and lights stay on. Non-looping audio sources are
                    // switched off, and Spin stays on only for children, not the root. Every other
                    // behaviour is disabled, so game logic does not run on the client copy.
                    foreach (Behaviour behaviour in shell.GetComponentsInChildren<Behaviour>(true))
                    {
                        if (behaviour is Animator animator)
                        {
                            animator.fireEvents = false;
                            animator.applyRootMotion = false;
                        }
                        else if (!(behaviour is ULTRAKILL.Portal.PortalAwareRenderer) &&
                            !(behaviour is PortalAwareLight) &&
                            !(behaviour is ULTRAKILL.Portal.PortalAwareParticleSystem) &&
                            !(behaviour is ULTRAKILL.Portal.PortalAwareRendererIgnore) &&
                            !(behaviour is Light))
                        {
                            if (behaviour is AudioSource source)
                            {
                                if (!source.loop)
                                {
                                    source.playOnAwake = false;
                                    source.enabled = false;
                                }
                            }
                            else if (!(behaviour is Spin) ||
                                behaviour.transform == shell.transform)
                                behaviour.enabled = false;
                        }
                    }
                    // Bodies are made kinematic and still, so the copy follows the received states
                    // instead of simulating.
                    foreach (Rigidbody body in shell.GetComponentsInChildren<Rigidbody>(true))
                    {
                        body.isKinematic = true;
                        body.useGravity = false;
                        body.velocity = Vector3.zero;
                    }
                    RemoteEnemyProjectile visual =
                        shell.AddComponent<RemoteEnemyProjectile>();
                    visual.SetNetworkId(state.Id);
                    // LastFrame starts at 0, so the frame check further down accepts this first
                    // state.
                    entry = new RemoteEntry
                    {
                        Visual = visual,
                        LastFrame = 0,
                        LastReceivedAt = Time.unscaledTime
                    };
                    remoteById[state.Id] = entry;
                    // Detaching while keeping world pose means destroying the holder in finally
                    // does not also destroy the new visual.
                    shell.transform.SetParent(null, true);
                    shell.SetActive(true);
                }
                catch
                {
                    // On failure, the partial copy and its entry are removed and the exception is
                    // rethrown; the holder is destroyed in every case.
                    if (shell != null) UnityEngine.Object.Destroy(shell);
                    remoteById.Remove(state.Id);
                    throw;
                }
                finally { UnityEngine.Object.Destroy(holder); }
            }
            if (entry.LastFrame != 0 && !IsNewer(state.Frame, entry.LastFrame)) return;
            // Stamping the frame and time restarts this entry's expiry countdown in UpdateClient.
            entry.LastFrame = state.Frame;
            entry.LastReceivedAt = Time.unscaledTime;
            if (entry.Visual != null) entry.Visual.SetState(state);
        }


        /// <summary>
        /// Client only: sends a parry request for a projectile copy that has a nonzero network id.
        /// The local snapshot tick is included so the host can judge the player's pose at that
        /// tick. No local change happens here; the copy is redirected when the host's result
        /// arrives. Returns false if the send fails.
        /// </summary>
        public bool RequestParry(Projectile projectile, NetworkService network)
        {
            RemoteEnemyProjectile remote = projectile == null ? null :
                projectile.GetComponent<RemoteEnemyProjectile>();
            if (remote == null || remote.NetworkId == 0 || network == null ||
                network.IsHost || !network.IsConnected) return false;
            nextParrySequence++;
            // The sequence skips 0 on wrap.
            if (nextParrySequence == 0) nextParrySequence = 1;
            byte[] payload = EnemyProjectileParryCodec.EncodeRequest(nextParrySequence,
                network.LocalSnapshotTick, remote.NetworkId);
            if (!network.SendToHost(MessageType.EnemyProjectileParryRequest, payload))
                return false;
            return true;
        }

        /// <summary>
        /// Host only: validates a client parry, redirects the real projectile and returns a result
        /// payload for the caller to send. Returns false with a null payload when any check fails.
        /// </summary>
        public bool TryAuthorizeParry(uint senderId, byte[] payload,
            NetworkService network, out byte[] resultPayload)
        {
            resultPayload = null;
            // The sender's latest snapshot must be newer than 0.5 s.
            if (network == null || !network.IsHost || senderId == 0 ||
                !network.HasFreshPlayerSnapshot(senderId, 0.5f)) return false;
            EnemyProjectileParryRequest request =
                EnemyProjectileParryCodec.DecodeRequest(payload);
            // The sender must be alive now and also in the pose recorded for the request's tick;
            // that older pose is used for the range and aim checks.
            if (!network.Players.TryGetValue(senderId,
                    out PlayerSnapshot currentSender) || currentSender == null ||
                (currentSender.MovementFlags & PlayerMovementFlags.Dead) != 0)
                return false;
            if (!network.TryGetPlayerSnapshotAtTick(senderId,
                    request.SnapshotTick,
                    15, out PlayerSnapshot sender) ||
                sender == null || (sender.MovementFlags & PlayerMovementFlags.Dead) != 0) return false;
            // The id must map to a live, hostile projectile that can be parried and deflected.
            if (!projectilesById.TryGetValue(request.ProjectileId, out Projectile projectile) ||
                projectile == null || !projectile.gameObject.activeInHierarchy ||
                projectile.friendly || projectile.playerBullet || projectile.unparryable ||
                projectile.undeflectable) return false;
            // Range is measured from 1.2 units above the player's position; 20.25 is 4.5 squared,
            // so the projectile must be within 4.5 units. Anything under 0.01 units is rejected
            // because its direction is undefined.
            Vector3 origin = sender.Position + Vector3.up * 1.2f;
            Vector3 toProjectile = projectile.transform.position - origin;
            if (toProjectile.sqrMagnitude > 20.25f || toProjectile.sqrMagnitude < 0.0001f)
                return false;
            Vector3 aim = sender.ViewRotation * Vector3.forward;
            // The projectile must lie within 55 degrees of the player's view direction.
            if (Vector3.Angle(aim, toProjectile) > 55f) return false;
            // Only requests that pass every geometric check reach the rate limiter and then the
            // sequence tracker.
            if (!parryRequestRateLimiter.TryAccept(senderId, network.NetworkTimeSeconds) ||
                !parryRequestSequences.TryAccept(senderId, request.Sequence)) return false;

            // Turns the projectile player-owned: speed doubled, homing and explosion off.
            projectile.hittingPlayer = false;
            projectile.friendly = true;
            projectile.parried = true;
            projectile.speed *= 2f;
            projectile.homingType = HomingType.None;
            projectile.precheckForCollisions = true;
            projectile.explosive = false;
            projectile.SetPortalTravellerType(
                ULTRAKILL.Portal.PortalTravellerType.ForceAccurate);
            if (projectile.parryChallenge != null) projectile.parryChallenge.Done();
            ContinuousBeam[] beams = projectile.GetComponentsInChildren<ContinuousBeam>(true);
            for (int i = 0; i < beams.Length; i++)
            {
                if (beams[i] == null) continue;
                // Enemy beams get a 2.5 parry multiplier; every beam then hits enemies and not
                // players.
                if (beams[i].enemy) beams[i].parryMultiplier = 2.5f;
                beams[i].enemy = false;
                beams[i].canHitEnemy = true;
                beams[i].canHitPlayer = false;
            }
            projectile.transform.SetParent(null, true);
            // Faces the projectile along the sender's aim.
            projectile.transform.rotation = Quaternion.LookRotation(aim);
            Rigidbody projectileBody = projectile.GetComponent<Rigidbody>();
            if (projectileBody != null)
            {
                projectileBody.constraints = RigidbodyConstraints.FreezeRotation;
                if (projectileBody.GetGravityMode()) projectileBody.SetGravityMode(false);
                // Uses the already doubled speed. A speed of 0 gives 250, 30 doubled to 60 gives
                // 100, and 90 doubled to 180 gives 180.
                float parrySpeed = projectile.speed <= 0f ? 250f :
                    Mathf.Max(100f, projectile.speed);
                projectileBody.velocity = aim * parrySpeed;
            }
            else if (projectile.speed > 0f)
                projectile.speed = Mathf.Max(100f, projectile.speed);
            // The reported velocity mirrors what was applied: the body's velocity, or the aim
            // times the clamped speed.
            Vector3 resultVelocity = projectileBody == null
                ? aim * Mathf.Max(projectile.speed, 100f)
                : projectileBody.velocity;
            resultPayload = EnemyProjectileParryCodec.EncodeResult(
                new EnemyProjectileParryResult
                {
                    ProjectileId = request.ProjectileId,
                    PlayerId = senderId,
                    Position = projectile.transform.position,
                    Velocity = resultVelocity
                });
            return true;
        }

        /// <summary>
        /// Results for ids with no live copy are ignored.
        /// </summary>
        public void ReceiveParryResult(byte[] payload)
        {
            EnemyProjectileParryResult result =
                EnemyProjectileParryCodec.DecodeResult(payload);
            if (!remoteById.TryGetValue(result.ProjectileId, out RemoteEntry entry) ||
                entry == null || entry.Visual == null) return;
            entry.Visual.ApplyParry(result);
        }

        /// <summary>
        /// Clears per-player parry rate and sequence state, so a returning id starts fresh.
        /// </summary>
        public void RemovePlayer(uint playerId)
        {
            parryRequestSequences.Remove(playerId);
            parryRequestRateLimiter.Remove(playerId);
        }

        /// <summary>
        /// Destroys every client visual and returns all host and client state to its initial
        /// values. seededProjectiles is reset so the next capture rescans the scene.
        /// </summary>
        public void Reset()
        {
            foreach (RemoteEntry remote in remoteById.Values)
                if (remote.Visual != null)
                    UnityEngine.Object.Destroy(remote.Visual.gameObject);
            remoteById.Clear();
            idsByProjectile.Clear();
            projectilesById.Clear();
            previousPositionsById.Clear();
            playersHitByProjectile.Clear();
            presentProjectiles.Clear();
            stateScratch.Clear();
            pendingSpawns.Clear();
            prefabCache.Clear();
            prefabMisses.Clear();
            prefabCandidates = Array.Empty<Projectile>();
            nextPrefabDiscovery = 0f;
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
        /// Capture and hit checks run on every call, but broadcasts go out only at 20 per second.
        /// </summary>
        private void UpdateHost(NetworkService network, float deltaTime)
        {
            CaptureHostStates();
            if (network.SceneSnapshotSyncReady &&
                !Levels.SceneLoadPatch.BlocksSharedWorldSimulation &&
                Time.timeScale > 0f)
                AuthorizeRemotePlayerProjectileHits(network, Mathf.Max(0f, Time.deltaTime));
            timer += Mathf.Max(0f, deltaTime);
            if (timer < SnapshotInterval) return;
            // The remainder is kept without catching up: after a stall with timer 0.12, one
            // broadcast goes out and 0.02 carries over.
            timer %= SnapshotInterval;
            frame++;
            if (frame == 0) frame = 1;
            for (int offset = 0; offset < stateScratch.Count; offset += StatesPerBatch)
            {
                int count = Math.Min(StatesPerBatch, stateScratch.Count - offset);
                // Sent unreliably; a lost batch is covered by the next snapshot.
                network.BroadcastUnreliable(MessageType.EnemyProjectileSnapshot,
                    EnemyProjectileCodec.EncodeBatch(frame, stateScratch, offset, count));
            }
        }

        /// <summary>
        /// Rebuilds stateScratch from the tracked projectiles, assigns ids to new ones and then
        /// drops ids of projectiles that left the set.
        /// </summary>
        private void CaptureHostStates()
        {
            stateScratch.Clear();
            presentProjectiles.Clear();
            if (!seededProjectiles)
            {
                // The first capture after construction or Reset also picks up projectiles already
                // in the scene.
                foreach (Projectile projectile in SceneQuery.Find<Projectile>(false))
                    Track(projectile, true);
                seededProjectiles = true;
            }
            foreach (Projectile projectile in activeProjectiles)
            {
                // Skips inactive or decorative projectiles, and friendly or player bullets unless
                // they were parried.
                if (projectile == null || !projectile.gameObject.activeInHierarchy ||
                    projectile.decorative ||
                    ((projectile.friendly || projectile.playerBullet) && !projectile.parried)) continue;
                presentProjectiles.Add(projectile);
                if (!idsByProjectile.TryGetValue(projectile, out uint id))
                {
                    id = nextId++;
                    // Id 0 is skipped on wrap.
                    if (id == 0) id = nextId++;
                    idsByProjectile[projectile] = id;
                }
                projectilesById[id] = projectile;
                if (!hostEntries.TryGetValue(projectile, out HostEntry entry))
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
                EnemyProjectileState state = entry.State;
                state.Id = id; state.Frame = frame;
                state.SafeEnemyType = (int)projectile.safeEnemyType;
                // Damage is rounded and clamped to 0..10000.
                state.Damage = Mathf.Clamp(Mathf.RoundToInt(projectile.damage), 0, 10000);
                // The radius is the collider's bounds extents length: extents of 0.2 on every axis
                // give about 0.35, clamped into 0.03..1.5.
                state.CollisionRadius = entry.Collider == null ? 0.12f :
                    Mathf.Clamp(entry.Collider.bounds.extents.magnitude, 0.03f, 1.5f);
                state.Explosive = projectile.explosive; state.Parried = projectile.parried;
                state.Position = projectile.transform.position; state.Rotation = projectile.transform.rotation;
                // Velocity comes from the rigidbody, else forward times speed, else zero.
                state.Velocity = entry.Body != null ? entry.Body.velocity :
                    projectile.speed > 0f ? projectile.transform.forward * projectile.speed : Vector3.zero;
                stateScratch.Add(state);
                // States with no prefab name or with non-finite values are taken back out, so they
                // keep their id but are not sent or hit-checked.
                if (state.PrefabName.Length == 0 || !Finite(state.Position) || !Finite(state.Rotation) || !Finite(state.Velocity))
                    stateScratch.RemoveAt(stateScratch.Count - 1);
            }
            staleProjectiles.Clear();
            // Dead or filtered-out projectiles lose their id, hit data, cached entry and tracking.
            foreach (Projectile key in idsByProjectile.Keys)
                if (key == null || !presentProjectiles.Contains(key))
                    staleProjectiles.Add(key);
            for (int i = 0; i < staleProjectiles.Count; i++)
            {
                if (idsByProjectile.TryGetValue(staleProjectiles[i], out uint removedId))
                {
                    projectilesById.Remove(removedId);
                    previousPositionsById.Remove(removedId);
                    playersHitByProjectile.Remove(removedId);
                }
                idsByProjectile.Remove(staleProjectiles[i]);
                hostEntries.Remove(staleProjectiles[i]);
                activeProjectiles.Remove(staleProjectiles[i]);
            }
        }

        /// <summary>
        /// For each damaging, unparried, non-explosive projectile, tests the segment from its
        /// previous position to its current one against each remote player's body center, and
        /// damages each player at most once.
        /// </summary>
        private void AuthorizeRemotePlayerProjectileHits(NetworkService network, float elapsed)
        {
            for (int projectileIndex = 0; projectileIndex < stateScratch.Count; projectileIndex++)
            {
                EnemyProjectileState projectile = stateScratch[projectileIndex];
                if (projectile.Parried || projectile.Explosive || projectile.Damage <= 0) continue;
                if (!previousPositionsById.TryGetValue(projectile.Id, out Vector3 previous))
                    previous = projectile.Position - projectile.Velocity * elapsed;
                if (!playersHitByProjectile.TryGetValue(projectile.Id, out HashSet<uint> hitPlayers))
                {
                    hitPlayers = new HashSet<uint>();
                    playersHitByProjectile.Add(projectile.Id, hitPlayers);
                }
                foreach (KeyValuePair<uint, PlayerSnapshot> remote in network.Players)
                {
                    PlayerSnapshot player = remote.Value;
                    // The host's own player, dead players and players without a snapshot newer
                    // than 0.25 s are skipped.
                    if (player == null || player.PlayerId == network.LocalPlayerId ||
                        player.Health == 0 ||
                        (player.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                        !network.HasFreshPlayerSnapshot(player.PlayerId, 0.25f) ||
                        hitPlayers.Contains(player.PlayerId)) continue;
                    // The body center is 0.9 units up, pushed forward by half a frame of the
                    // player's velocity.
                    Vector3 bodyCenter = player.Position + Vector3.up * 0.9f +
                        player.Velocity * (elapsed * 0.5f);
                    // A collision radius of 0.12 gives a hit radius of 0.77, kept within 0.7..2.1.
                    float radius = Mathf.Clamp(projectile.CollisionRadius + 0.65f, 0.7f, 2.1f);
                    if (DistanceToSegmentSquared(bodyCenter, previous, projectile.Position) >
                        radius * radius) continue;
                    hitPlayers.Add(player.PlayerId);
                    // Each hit deals 1..200 damage: a player at 50 health hit for 80 ends at 0 and
                    // is marked dead.
                    ushort health = (ushort)Mathf.Max(0,
                        player.Health - Mathf.Clamp(projectile.Damage, 1, 200));
                    network.SetAuthoritativePlayerVitals(player.PlayerId, health, health == 0);
                }
                // Stored for every checked projectile, hit or not, as the next segment's start.
                previousPositionsById[projectile.Id] = projectile.Position;
            }
        }

        /// <summary>
        /// Squared distance from a point to the nearest point on a segment; a segment of near-zero
        /// length uses its start.
        /// </summary>
        private static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float squared = segment.sqrMagnitude;
            if (squared <= 0.000001f) return (point - start).sqrMagnitude;
            // For a segment from (0,0,0) to (2,0,0) and the point (3,1,0), t clamps from 1.5 to 1,
            // so the closest point is (2,0,0) and the result is 2.
            float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / squared);
            Vector3 closest = start + segment * t;
            return (point - closest).sqrMagnitude;
        }

        /// <summary>
        /// Creates queued visuals, then destroys entries that are missing or stale. Nothing runs
        /// until scene sync is ready and the world simulation is not blocked.
        /// </summary>
        private void UpdateClient(float deltaTime)
        {
            BloodlinkPlugin plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.Network.SceneSnapshotSyncReady ||
                Levels.SceneLoadPatch.BlocksSharedWorldSimulation) return;
            long started = global::System.Diagnostics.Stopwatch.GetTimestamp();
            // Up to 16 queue takes per call; after the fourth, it stops once 2 ms have passed. A
            // take that yields nothing still uses up one of the 16.
            for (int spawned = 0; spawned < 16 && pendingSpawns.Count > 0; spawned++)
            {
                if (spawned >= 4 && (global::System.Diagnostics.Stopwatch.GetTimestamp() - started) *
                    (1000d / global::System.Diagnostics.Stopwatch.Frequency) >= 2d) break;
                if (pendingSpawns.TryTake(Time.unscaledTime, RemoteExpiration,
                        out EnemyProjectileState state))
                    ApplyProjectileState(state);
            }
            List<uint> expired = expiredRemoteIds;
            expired.Clear();
            // Expired ids are collected first, because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (KeyValuePair<uint, RemoteEntry> item in remoteById)
                if (item.Value.Visual == null ||
                    Time.unscaledTime - item.Value.LastReceivedAt > RemoteExpiration)
                    expired.Add(item.Key);
            for (int i = 0; i < expired.Count; i++)
            {
                if (!remoteById.TryGetValue(expired[i], out RemoteEntry remote)) continue;
                if (remote.Visual != null) UnityEngine.Object.Destroy(remote.Visual.gameObject);
                remoteById.Remove(expired[i]);
            }
        }

        /// <summary>
        /// Finds a loaded prefab matching the state's fitted name and types. The enemy type is part
        /// of the cache key but is not compared. All loaded projectiles are rescanned at most once
        /// per second, and each rescan clears recorded misses.
        /// </summary>
        private GameObject ResolvePrefab(EnemyProjectileState state)
        {
            string key = state.PrefabName + "|" + state.BulletType + "|" +
                state.WeaponType + "|" + state.SafeEnemyType;
            if (prefabCache.TryGetValue(key, out GameObject prefab) && prefab != null) return prefab;
            if (prefabMisses.TryGetValue(key, out float expires) && Time.unscaledTime < expires)
                return null;
            if (Time.unscaledTime >= nextPrefabDiscovery)
            {
                nextPrefabDiscovery = Time.unscaledTime + 1f;
                prefabCandidates = Resources.FindObjectsOfTypeAll<Projectile>();
                prefabMisses.Clear();
            }
            foreach (Projectile candidate in prefabCandidates)
            {
                // Objects in a valid scene are skipped, so only prefab assets match.
                if (candidate == null || candidate.gameObject.scene.IsValid()) continue;
                if (!string.Equals(FitIdentifier(NormalizePrefabName(
                            candidate.gameObject.name), 32),
                        state.PrefabName, StringComparison.Ordinal) ||
                    !string.Equals(FitIdentifier(candidate.bulletType,
                            16), state.BulletType,
                        StringComparison.Ordinal) ||
                    !string.Equals(FitIdentifier(candidate.weaponType, 16), state.WeaponType,
                        StringComparison.Ordinal)) continue;
                prefabCache[key] = candidate.gameObject;
                return candidate.gameObject;
            }
            // Falls back to the named lookup in FraudAttackSync when no loaded prefab matches.
            GameObject prewarmed = FraudAttackSync.PrewarmedProjectile(state.PrefabName);
            if (prewarmed != null) { prefabCache[key] = prewarmed; return prewarmed; }
            // A miss holds until the next allowed rescan, with at most 2048 recorded keys.
            if (prefabMisses.Count < 2048) prefabMisses[key] = nextPrefabDiscovery;
            return null;
        }

        /// <summary>
        /// "Bullet(Clone)" and "Bullet (Clone)" both become "Bullet"; other names are unchanged,
        /// and null becomes empty.
        /// </summary>
        internal static string NormalizePrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            const string Suffix = "(Clone)";
            return name.EndsWith(Suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - Suffix.Length).TrimEnd() : name;
        }

        /// <summary>
        /// Shortens a string one character at a time until its UTF-8 size fits: 40 ASCII characters
        /// with a limit of 32 keep the first 32. Null becomes empty.
        /// </summary>
        private static string FitIdentifier(string value, int maximumUtf8Bytes)
        {
            value = value ?? string.Empty;
            if (Encoding.UTF8.GetByteCount(value) <= maximumUtf8Bytes) return value;
            for (int length = value.Length - 1; length > 0; length--)
            {
                string candidate = value.Substring(0, length);
                if (Encoding.UTF8.GetByteCount(candidate) <= maximumUtf8Bytes) return candidate;
            }
            return string.Empty;
        }

        private static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        private static bool Finite(Quaternion value) => Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Compares frames across uint wrap: candidate 2 after 4294967295 gives a difference of 3,
        /// so it is newer, while 5 after 7 gives -2 and is not.
        /// </summary>
        private static bool IsNewer(uint candidate, uint previous) => unchecked((int)(candidate - previous)) > 0;
    }
}
