/*
 * Keeps enemies in step between a host and its clients by giving each local enemy a numeric
 * network id and exchanging its state under that id. On the host, Update scans the active scene on
 * a timer, assigns ids and broadcasts position, health and animation snapshots unreliably in
 * two-enemy datagrams. The host also sends damage and death states and despawns reliably, and
 * sends a presence list of live ids every two seconds. On clients, the Receive methods validate
 * each packet and keep only the newest frame per id. The client Update then matches each state to
 * a local enemy by id, stable key, unambiguous nearest candidate or a newly created replica, and
 * applies transform, animation and health to it. The static pair of fields marks which enemy is
 * currently having authoritative damage or health applied, so other code can tell a replay from
 * local damage; ResetForLevel clears every per-level collection and restarts ids at 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Combat;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Levels;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Almost all state is per-level and keyed by network id; only idsByEnemy, presentHostEnemies
    /// and the two scratch lists of enemies are keyed by the Unity object, and TrackEnemy and
    /// RemoveTrackedEnemy are the only methods that add or remove id-to-object pairs together.
    /// </summary>
    public sealed class EnemySyncRegistry
    {
        /// <summary>
        /// Set only inside try/finally blocks around an authoritative replay or health write, and
        /// restored to the value it held before. A nested replay therefore unwinds to the outer
        /// enemy instead of clearing the marker.
        /// </summary>
        private static EnemyIdentifier applyingAuthoritativeHealthTarget;
        /// <summary>
        /// Paired with the target field: true during InstaKill, the host's death flag during an
        /// impact replay, and false while SimpleDamage replays a health delta.
        /// </summary>
        private static bool authoritativeDeathAllowed;

        /// <summary>
        /// True for the whole span of any authoritative write, whichever enemy it targets.
        /// </summary>
        internal static bool IsReplayingAuthoritativeDamage => applyingAuthoritativeHealthTarget != null;

        /// <summary>
        /// Uses ReferenceEquals so the comparison is by object identity rather than through Unity's
        /// overloaded equality; a null argument never matches.
        /// </summary>
        internal static bool IsApplyingAuthoritativeHealthFor(EnemyIdentifier enemy) => enemy != null && ReferenceEquals(applyingAuthoritativeHealthTarget, enemy);
        /// <summary>
        /// Both conditions must hold: the enemy is the current replay target and the active write
        /// permits death.
        /// </summary>
        internal static bool CanApplyAuthoritativeDeathFor(EnemyIdentifier enemy) => IsApplyingAuthoritativeHealthFor(enemy) && authoritativeDeathAllowed;

        /// <summary>
        /// Each snapshot datagram carries at most this many states; ReceiveSnapshotBatch throws on
        /// a larger count, so sender and receiver must agree on the value.
        /// </summary>
        private const int EnemiesPerDatagram = 2;
        /// <summary>
        /// At 0.05 seconds the host sends at most 20 snapshot rounds per second.
        /// </summary>
        private const float HostUpdateInterval = 0.05f;
        /// <summary>
        /// Last snapshot frame whose animation was applied per id, so each frame's animation is
        /// pushed to the Animator only once.
        /// </summary>
        private readonly Dictionary<uint, uint> appliedAnimationFrameByEnemy = new Dictionary<uint, uint>();

        /// <summary>
        /// Reverse map of enemiesById. Both are written by TrackEnemy, and RemoveTrackedEnemy scans
        /// this one by value.
        /// </summary>
        private readonly Dictionary<EnemyIdentifier, uint> idsByEnemy = new Dictionary<EnemyIdentifier, uint>();
        private readonly Dictionary<uint, EnemyIdentifier> enemiesById = new Dictionary<uint, EnemyIdentifier>();
        /// <summary>
        /// Newest snapshot per id on clients. ReceiveDamageState also seeds an entry when a damage
        /// state arrives for an id with no snapshot yet.
        /// </summary>
        private readonly Dictionary<uint, EnemyWireState> latestRemoteStates = new Dictionary<uint, EnemyWireState>();
        /// <summary>
        /// Frame of the snapshot stored in latestRemoteStates. Damage-seeded entries do not set it,
        /// so the first real snapshot for such an id is always accepted.
        /// </summary>
        private readonly Dictionary<uint, uint> latestFrameByEnemy = new Dictionary<uint, uint>();
        /// <summary>
        /// Frame of the last snapshot whose health was applied. It keeps a repeated or older
        /// snapshot from re-running health application.
        /// </summary>
        private readonly Dictionary<uint, uint> appliedHealthFrameByEnemy = new Dictionary<uint, uint>();
        /// <summary>
        /// Newest damage frame received per id. ReceiveDamageState drops a damage state that is not
        /// newer than this.
        /// </summary>
        private readonly Dictionary<uint, uint> latestDamageFrameByEnemy = new Dictionary<uint, uint>();
        /// <summary>
        /// Newest damage frame already applied per id. ApplyRemoteStates compares against it before
        /// reapplying a damage state.
        /// </summary>
        private readonly Dictionary<uint, uint> appliedDamageFrameByEnemy = new Dictionary<uint, uint>();
        /// <summary>
        /// Damage states that carry an impact payload, queued per id until a local enemy exists to
        /// replay them on.
        /// </summary>
        private readonly Dictionary<uint, EnemyImpactQueue<EnemyWireState>> pendingImpacts = new Dictionary<uint, EnemyImpactQueue<EnemyWireState>>();
        /// <summary>
        /// Newest damage state per id. ApplyRemoteStates weighs it against the snapshot through
        /// EnemyStateOrderPolicy.
        /// </summary>
        private readonly Dictionary<uint, EnemyWireState> latestDamageStates = new Dictionary<uint, EnemyWireState>();
        /// <summary>
        /// Accumulated seconds of ApplyRemoteStates deltas during which an id's state found no
        /// local enemy. It gates nearest-fallback matching and replica creation, and is removed
        /// once the id resolves.
        /// </summary>
        private readonly Dictionary<uint, float> unresolvedAgeByEnemy = new Dictionary<uint, float>();
        /// <summary>
        /// Earliest unscaled time of the next replica creation attempt per id, so a failing factory
        /// is retried at most once per second.
        /// </summary>
        private readonly Dictionary<uint, float> nextReplicaAttempt = new Dictionary<uint, float>();
        /// <summary>
        /// Host network time at which a tracked enemy was first seen missing from a scan.
        /// </summary>
        private readonly Dictionary<uint, float> absentSinceByEnemy = new Dictionary<uint, float>();
        /// <summary>
        /// A tracked enemy must stay missing from host scans this long before a despawn is
        /// broadcast.
        /// </summary>
        private const float DespawnConfirmationSeconds = 0.75f;
        /// <summary>
        /// Identity key per id. It is recorded only when non-zero and is later used to verify
        /// despawns and to match enemies on clients.
        /// </summary>
        private readonly Dictionary<uint, uint> stableKeyByEnemyId = new Dictionary<uint, uint>();
        private readonly Dictionary<uint, EnemyType> enemyTypeById = new Dictionary<uint, EnemyType>();
        /// <summary>
        /// Ids whose death the host has already broadcast, so the periodic scan sends a death state
        /// once per id unless the enemy is seen alive again.
        /// </summary>
        private readonly HashSet<uint> publishedDeaths = new HashSet<uint>();
        /// <summary>
        /// Ids that have been despawned. Snapshots and damage states for them are ignored until
        /// ResetForLevel.
        /// </summary>
        private readonly HashSet<uint> despawnedNetworkIds = new HashSet<uint>();
        /// <summary>
        /// Rebuilt every snapshot round. It holds every non-null scanned enemy, including ones
        /// skipped for invalid values, so those are not treated as absent.
        /// </summary>
        private readonly HashSet<EnemyIdentifier> presentHostEnemies = new HashSet<EnemyIdentifier>();
        /// <summary>
        /// The scratch lists are reused to avoid allocating per call; each is cleared before and
        /// after use.
        /// </summary>
        private readonly List<EnemyWireState> snapshotStates = new List<EnemyWireState>(64);
        private readonly List<uint> destroyedIdsScratch = new List<uint>(16);
        private readonly List<uint> missingIdsScratch = new List<uint>(16);
        private readonly List<EnemyIdentifier> destroyedReferencesScratch = new List<EnemyIdentifier>(16);
        private readonly List<EnemyIdentifier> trackedKeysScratch = new List<EnemyIdentifier>(16);
        /// <summary>
        /// Host scan result, refreshed at most every 0.2 seconds by Update or ResolveDamageTarget.
        /// </summary>
        private EnemyIdentifier[] cachedHostEnemies = new EnemyIdentifier[0];
        /// <summary>
        /// Client-side candidate list, refreshed at most every 0.1 seconds by
        /// GetLocalEnemyCandidates.
        /// </summary>
        private EnemyIdentifier[] cachedLocalEnemyCandidates = new EnemyIdentifier[0];
        private float nextLocalEnemyScanTime;
        /// <summary>
        /// Zero is reserved for "no id": TrackEnemy ignores it, and BroadcastNativeDamage and
        /// ReadState reject it.
        /// </summary>
        private uint nextId = 1;
        /// <summary>
        /// Host sequence number shared by snapshots, damage states and presence.
        /// BroadcastNativeDamage advances it, skipping zero, and each BroadcastSnapshots round
        /// advances it once at the end.
        /// </summary>
        private uint frame;
        /// <summary>
        /// Time accumulated toward the next snapshot round.
        /// </summary>
        private float hostSnapshotTimer;
        private float nextHostEnemyScanTime;
        /// <summary>
        /// Unscaled time at or after which the next presence list may be sent.
        /// </summary>
        private float nextPresenceAt;
        /// <summary>
        /// Frame of the last accepted presence list. It is only compared once receivedPresence is
        /// true, so after a reset the next list is accepted whatever its frame.
        /// </summary>
        private uint lastPresenceFrame;
        private bool receivedPresence;
        /// <summary>
        /// How many presence lists have omitted an id since it was last listed. Reaching 2 triggers
        /// a local despawn.
        /// </summary>
        private readonly Dictionary<uint, int> missingPresence = new Dictionary<uint, int>();
        /// <summary>
        /// Diagnostic counters. The resolved and unresolved counts grow on every ApplyRemoteStates
        /// pass per state, so they count attempts rather than distinct enemies.
        /// </summary>
        private int receivedStateCount;
        private int resolvedStateCount;
        private int unresolvedStateCount;

        /// <summary>
        /// Looks up only; unlike EnsureNetworkId it never assigns.
        /// </summary>
        public bool TryGetNetworkId(EnemyIdentifier enemy, out uint id) { return idsByEnemy.TryGetValue(enemy, out id); }

        /// <summary>
        /// Assigns the next counter value on first sight. If nextId has wrapped so the value drawn
        /// is 0, a second draw takes 1 instead; for example nextId 0 gives id 1 and leaves nextId
        /// at 2.
        /// </summary>
        public uint EnsureNetworkId(EnemyIdentifier enemy)
        {
            if (!idsByEnemy.TryGetValue(enemy, out uint id))
            {
                id = nextId++;
                if (id == 0) id = nextId++;
                TrackEnemy(enemy, id);
            }
            return id;
        }

        /// <summary>
        /// Maps an incoming damage request to a host enemy. The tracked enemy for the id is
        /// accepted if it is live and of the given type, and if no key was supplied, the key
        /// matches or it lies within 12 units (144 squared). Otherwise the candidates are searched
        /// by key or unambiguous nearest, and finally the scan is refreshed once if the 0.2 second
        /// throttle allows. Null means no confident match.
        /// </summary>
        public EnemyIdentifier ResolveDamageTarget(uint id, uint key, int type, Vector3 position)
        {
            EnemyIdentifier enemy = Find(id);
            if (IsLiveDamageTarget(enemy, type))
            {
                if (key == 0u || EnemyIdentityKey.For(enemy.transform) == key || (enemy.transform.position - position).sqrMagnitude <= 144f)
                    return enemy;
            }
            // An empty cache falls back to a full scene search for this call only; the result is
            // not stored.
            var candidates = cachedHostEnemies.Length != 0 ? cachedHostEnemies : UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
            enemy = ResolveDamageCandidate(candidates, key, type, position);
            if (enemy != null) return enemy;
            // Shares the 0.2 second throttle with Update, so damage lookups do not add extra full
            // scans.
            if (Time.unscaledTime >= nextHostEnemyScanTime)
            {
                cachedHostEnemies = CaptureHostEnemyCandidates();
                nextHostEnemyScanTime = Time.unscaledTime + 0.2f;
                return ResolveDamageCandidate(cachedHostEnemies, key, type, position);
            }
            return null;
        }

        /// <summary>
        /// Live means not dead, the same enemy type, in the active scene and active in the
        /// hierarchy; inactive or dead enemies never receive forwarded damage.
        /// </summary>
        private static bool IsLiveDamageTarget(EnemyIdentifier enemy, int type)
        {
            return enemy != null && !enemy.dead && (int)enemy.enemyType == type && enemy.gameObject.scene == SceneManager.GetActiveScene() && enemy.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// An exact identity-key match returns at once. Otherwise the nearest live candidate
        /// strictly within 12 units wins, but only if EnemyMatchPolicy judges it clearly closer
        /// than the runner-up. Because nearestSquared starts at 144, a lone candidate is compared
        /// against 144 rather than infinity. Example: candidates at 4 and 9 units give 16 then 81,
        /// so nearest is 16 and second is 81, and the same pair results in either order.
        /// </summary>
        private static EnemyIdentifier ResolveDamageCandidate(EnemyIdentifier[] candidates, uint key, int type, Vector3 position)
        {
            EnemyIdentifier nearest = null;
            float nearestSquared = 144f;
            float secondSquared = float.PositiveInfinity;
            for (int index = 0; index < candidates.Length; index++)
            {
                EnemyIdentifier candidate = candidates[index];
                if (!IsLiveDamageTarget(candidate, type)) continue;
                // A key of 0 means the sender had no key, so key matching is skipped and only
                // distance is used.
                if (key != 0u && EnemyIdentityKey.For(candidate.transform) == key) return candidate;
                float squared = (candidate.transform.position - position).sqrMagnitude;
                if (squared < nearestSquared)
                {
                    secondSquared = nearestSquared;
                    nearestSquared = squared;
                    nearest = candidate;
                }
                else if (squared < secondSquared) secondSquared = squared;
            }
            return nearest != null && EnemyMatchPolicy.IsUnambiguousNearest(nearestSquared, secondSquared) ? nearest : null;
        }

        public EnemyIdentifier Find(uint id) { return enemiesById.TryGetValue(id, out EnemyIdentifier enemy) ? enemy : null; }

        /// <summary>
        /// Clears every collection, counter and timer so ids, frames and throttles restart at their
        /// initial values. The static replay fields are not touched; they are only non-default
        /// inside a try block.
        /// </summary>
        public void ResetForLevel()
        {
            idsByEnemy.Clear();
            enemiesById.Clear();
            latestRemoteStates.Clear();
            latestFrameByEnemy.Clear();
            appliedHealthFrameByEnemy.Clear();
            appliedAnimationFrameByEnemy.Clear();
            latestDamageFrameByEnemy.Clear();
            appliedDamageFrameByEnemy.Clear();
            latestDamageStates.Clear();
            pendingImpacts.Clear();
            unresolvedAgeByEnemy.Clear();
            nextReplicaAttempt.Clear();
            absentSinceByEnemy.Clear();
            stableKeyByEnemyId.Clear();
            enemyTypeById.Clear();
            despawnedNetworkIds.Clear();
            publishedDeaths.Clear();
            presentHostEnemies.Clear();
            snapshotStates.Clear();
            destroyedIdsScratch.Clear();
            missingIdsScratch.Clear();
            destroyedReferencesScratch.Clear();
            trackedKeysScratch.Clear();
            cachedHostEnemies = new EnemyIdentifier[0];
            cachedLocalEnemyCandidates = new EnemyIdentifier[0];
            nextLocalEnemyScanTime = 0f;
            nextId = 1;
            frame = 0;
            hostSnapshotTimer = 0f;
            nextHostEnemyScanTime = 0f;
            nextPresenceAt = 0f;
            receivedPresence = false;
            missingPresence.Clear();
            receivedStateCount = 0;
            resolvedStateCount = 0;
            unresolvedStateCount = 0;
        }

        /// <summary>
        /// "tracked" is the number of ids with a remote state, not the number matched to local
        /// objects.
        /// </summary>
        public string GetDiagnostics()
        {
            return "enemy sync: received=" + receivedStateCount +
                   ", tracked=" + latestRemoteStates.Count +
                   ", matched=" + resolvedStateCount +
                   ", unresolved=" + unresolvedStateCount +
                   ", localCandidates=" + cachedLocalEnemyCandidates.Length + ".";
        }

        /// <summary>
        /// Clients prune destroyed references before anything else, so stale Unity objects are
        /// never resolved. The host sends nothing while alone, and clients only apply states while
        /// connected.
        /// </summary>
        public void Update(NetworkService network, float deltaTime)
        {
            if (!network.IsHost)
                PruneDestroyed();
            if (network.IsHost)
            {
                if (!network.IsConnected || network.Players.Count <= 1)
                {
                    // Resetting the timer means the first round after a second player joins waits
                    // a full interval.
                    hostSnapshotTimer = 0f;
                    return;
                }
                hostSnapshotTimer += Mathf.Max(0f, deltaTime);
                if (hostSnapshotTimer >= HostUpdateInterval)
                {
                    // The modulo keeps only the remainder, so at most one round is sent per
                    // Update. For example 0.12 accumulated sends once and keeps 0.02.
                    hostSnapshotTimer %= HostUpdateInterval;
                    if (Time.unscaledTime >= nextHostEnemyScanTime)
                    {
                        cachedHostEnemies = CaptureHostEnemyCandidates();
                        nextHostEnemyScanTime = Time.unscaledTime + 0.2f;
                    }
                    BroadcastSnapshots(network, cachedHostEnemies);
                    // Presence runs inside the snapshot round and carries the frame already
                    // advanced past the batch just sent. Clients can therefore count any id whose
                    // newest snapshot came from this round or earlier as missing if the list omits
                    // it.
                    if (network.SceneSnapshotSyncReady && Time.unscaledTime >= nextPresenceAt)
                    {
                        nextPresenceAt = Time.unscaledTime + 2f;
                        // Lists every tracked id in the active scene, including inactive enemies,
                        // so hidden enemies are not despawned on clients.
                        var ids = new List<uint>();
                        foreach (var item in enemiesById)
                            if (item.Value != null && item.Value.gameObject.scene == SceneManager.GetActiveScene()) ids.Add(item.Key);
                        // Lists above 4096 ids are not sent at all, and clients simply receive no
                        // presence update that round.
                        if (ids.Count <= 4096)
                            network.BroadcastUnreliable(MessageType.EnemyPresence, EnemyPresenceCodec.Encode(SceneManager.GetActiveScene().name, ids.ToArray(), frame));
                    }
                }
            }
            else if (network.IsConnected) ApplyRemoteStates(deltaTime, allowNearestFallback: true);
        }

        /// <summary>
        /// Combines active enemies found by the scene search, which returns only active objects,
        /// with tracked enemies that are currently inactive in the loaded active scene. Inactive
        /// tracked enemies thus keep being snapshotted with Active false rather than timing out as
        /// absent. The HashSet removes duplicates; array order is not meaningful.
        /// </summary>
        private EnemyIdentifier[] CaptureHostEnemyCandidates()
        {
            var activeScene = SceneManager.GetActiveScene();
            var candidates = new HashSet<EnemyIdentifier>();
            foreach (EnemyIdentifier enemy in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                if (enemy != null && enemy.gameObject.scene == activeScene) candidates.Add(enemy);
            foreach (EnemyIdentifier enemy in idsByEnemy.Keys)
                if (enemy != null && enemy.gameObject.scene == activeScene && enemy.gameObject.scene.isLoaded && !enemy.gameObject.activeInHierarchy) candidates.Add(enemy);
            var array = new EnemyIdentifier[candidates.Count];
            candidates.CopyTo(array);
            return array;
        }

        /// <summary>
        /// Host-only reliable send of one enemy's post-hit state. It advances the shared frame so
        /// the state orders against snapshots. A dead state is recorded in publishedDeaths, which
        /// stops BroadcastSnapshots from sending a second death for the same id.
        /// </summary>
        public void BroadcastNativeDamage(NetworkService network, uint id, uint stableKey, int enemyType, Vector3 position, Quaternion rotation, float health, bool dead, float healthBefore, byte[] impact)
        {
            if (network == null || !network.IsHost || id == 0) return;
            if (!ValidVector(position) || !ValidRotation(rotation)) return;
            frame++;
            if (frame == 0) frame = 1;
            // The impact payload and pre-hit health travel with the state so clients can replay
            // the hit starting from the host's health.
            var payload = EnemyDamageStateCodec.Encode(new EnemyDamageState
            {
                Scene = SceneManager.GetActiveScene().name,
                NetworkId = id,
                Frame = frame,
                StableKey = stableKey,
                EnemyType = enemyType,
                Position = position,
                Rotation = rotation,
                Health = health,
                Dead = dead,
                HealthBefore = healthBefore,
                ImpactPayload = impact
            });
            network.BroadcastReliable(MessageType.EnemyDamageState, payload);
            if (dead) publishedDeaths.Add(id);
        }

        /// <summary>
        /// Sends the current state of every scanned enemy directly to one player, batched like
        /// BroadcastSnapshots, but without advancing frame or pruning. Stable keys are computed
        /// fresh here instead of read from the stored map.
        /// </summary>
        public void SendFullSnapshotToPlayer(NetworkService network, uint playerId)
        {
            if (network == null || !network.IsHost || playerId == 0)
                return;
            var enemies = CaptureHostEnemyCandidates();
            var selected = new List<EnemyWireState>(enemies.Length);
            foreach (EnemyIdentifier enemy in enemies)
            {
                if (enemy == null) continue;
                if (!idsByEnemy.TryGetValue(enemy, out uint id))
                {
                    id = nextId++;
                    TrackEnemy(enemy, id);
                }
                // Health is refreshed before it is read so the snapshot carries the current value.
                enemy.ForceGetHealth();
                // States outside the receiver's bounds are left out here, because ReadState throws
                // on any out-of-range field and that would discard the batch it shares with
                // another enemy.
                if (!ValidVector(enemy.transform.position) || enemy.transform.position.sqrMagnitude > 100000f * 100000f ||
                    !ValidRotation(enemy.transform.rotation) || !Finite(enemy.health)) continue;
                selected.Add(new EnemyWireState
                {
                    NetworkId = id,
                    StableKey = EnemyIdentityKey.For(enemy.transform),
                    Type = enemy.enemyType,
                    Position = enemy.transform.position,
                    Rotation = enemy.transform.rotation,
                    Health = enemy.health,
                    Dead = enemy.dead,
                    Active = enemy.gameObject.activeInHierarchy,
                    Velocity = CaptureVelocity(enemy),
                    HasKinematics = true,
                    AnimationStateHash = CaptureAnimation(enemy, out float animationTime),
                    AnimationNormalizedTime = animationTime,
                    HasAnimation = true,
                    AnimationParameters = CaptureAnimationParameters(enemy),
                    AnimationSpeed = CaptureAnimationSpeed(enemy),
                    Frame = frame
                });
            }
            // Each datagram holds the scene name, the frame and a count byte, then up to two
            // states. The stream capacity is only an initial size hint; the stream grows if
            // needed.
            for (int start = 0; start < selected.Count; start += EnemiesPerDatagram)
            {
                int count = Math.Min(EnemiesPerDatagram, selected.Count - start);
                using (var stream = new MemoryStream(8 + count * 66))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(SceneManager.GetActiveScene().name);
                    writer.Write(frame);
                    writer.Write((byte)count);
                    for (int index = 0; index < count; index++) WriteState(writer, selected[start + index]);
                    network.SendToPlayer(playerId, MessageType.EnemySnapshot, stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Client handler for a reliable damage state. It drops it if the state is for another
        /// scene, the id was despawned or the frame is not newer than the last damage frame, and
        /// throws on an unknown enemy type. It then queues any impact, records the state and tries
        /// a strict match (stable key or existing id, no nearest fallback). On a match it releases
        /// the body if dead, replays queued impacts, then applies health from whichever of the
        /// snapshot and the damage state has the newer frame.
        /// </summary>
        public void ReceiveDamageState(byte[] payload)
        {
            var state = EnemyDamageStateCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
            if (despawnedNetworkIds.Contains(state.NetworkId)) return;
            var type = (EnemyType)state.EnemyType;
            if (!Enum.IsDefined(typeof(EnemyType), type)) throw new InvalidDataException("Invalid enemy type in authoritative damage state.");
            if (latestDamageFrameByEnemy.TryGetValue(state.NetworkId, out uint previousDamage) && !IsNewer(state.Frame, previousDamage)) return;
            var incoming = new EnemyWireState
            {
                NetworkId = state.NetworkId,
                Frame = state.Frame,
                StableKey = state.StableKey,
                Type = type,
                Position = state.Position,
                Rotation = state.Rotation,
                Health = state.Health,
                Dead = state.Dead,
                HealthBefore = state.HealthBefore,
                ImpactPayload = state.ImpactPayload
            };
            // Impacts are queued before matching, so a hit that arrives before its enemy is
            // resolved is still replayed later by ApplyRemoteStates.
            if (incoming.ImpactPayload != null && incoming.ImpactPayload.Length > 0)
            {
                if (!pendingImpacts.TryGetValue(incoming.NetworkId, out var impactQueue))
                    pendingImpacts[incoming.NetworkId] = impactQueue = new EnemyImpactQueue<EnemyWireState>();
                impactQueue.Enqueue(incoming);
            }
            latestDamageFrameByEnemy[incoming.NetworkId] = incoming.Frame;
            latestDamageStates[incoming.NetworkId] = incoming;
            // With no snapshot yet, the damage state becomes the remote state, marked active and
            // timestamped, so ApplyRemoteStates can start resolving the id. In that case snapshot
            // stays null and the damage state itself is used as authoritative below.
            if (!latestRemoteStates.TryGetValue(incoming.NetworkId, out EnemyWireState snapshot))
            {
                incoming.ReceivedAt = Time.unscaledTime;
                incoming.Active = true;
                latestRemoteStates[incoming.NetworkId] = incoming;
            }
            var enemy = ResolveLocalEnemy(incoming, allowNearestFallback: false, GetLocalEnemyCandidates());
            if (enemy == null) return;
            EnsureReplicaAuthority(enemy);
            // The snapshot only wins when its frame is strictly newer. For example, a snapshot at
            // frame 120 beats a damage state at 118, while equal frames keep the damage state.
            EnemyWireState authoritative = snapshot != null && IsNewer(snapshot.Frame, incoming.Frame) ? snapshot : incoming;
            if (authoritative.Dead)
                enemy.GetComponent<EnemyReplicaAuthority>()?.ReleaseBodyForDeath();
            // Impacts run before the health write. Each replay restores the local health
            // afterwards, and ApplyAuthoritativeHealth then sets the value the host reported.
            ReplayPendingImpacts(enemy, incoming.NetworkId, authoritative.Dead);
            ApplyAuthoritativeHealth(enemy, authoritative);
            // Recording the applied damage frame keeps ApplyRemoteStates from applying this damage
            // state a second time.
            appliedDamageFrameByEnemy[incoming.NetworkId] = incoming.Frame;
        }

        /// <summary>
        /// One host snapshot round: it assigns ids to new enemies, publishes any death not yet
        /// sent, builds a sanitized state for each enemy, sends them in two-per-datagram batches,
        /// prunes enemies missing long enough, then advances frame so every batch of the round
        /// shares one frame.
        /// </summary>
        private void BroadcastSnapshots(NetworkService network, EnemyIdentifier[] all)
        {
            presentHostEnemies.Clear();
            snapshotStates.Clear();
            foreach (EnemyIdentifier enemy in all)
            {
                if (enemy == null) continue;
                presentHostEnemies.Add(enemy);
                if (!idsByEnemy.TryGetValue(enemy, out uint id))
                {
                    id = nextId++;
                    TrackEnemy(enemy, id);
                }
                // Key and type come from the values recorded when the id was assigned, not from
                // the enemy's current transform or field, so an id keeps the same identity on the
                // wire.
                uint stableKey = stableKeyByEnemyId.TryGetValue(id, out uint knownStableKey) ? knownStableKey : 0u;
                EnemyType knownType = enemyTypeById.TryGetValue(id, out EnemyType knownEnemyType) ? knownEnemyType : enemy.enemyType;
                enemy.ForceGetHealth();
                // An enemy seen alive again leaves publishedDeaths, so a later death is broadcast
                // anew.
                if (!enemy.dead) publishedDeaths.Remove(id);
                else if (!publishedDeaths.Contains(id))
                {
                    WaveIntegrityVerifier.RecordDeath(enemy);
                    // A death noticed only by the scan is sent as a damage state with zero health
                    // and no impact. This advances frame before the snapshot built below.
                    BroadcastNativeDamage(network, id, stableKey, (int)knownType, enemy.transform.position, enemy.transform.rotation, 0f, true, 0f, null);
                }
                Vector3 position = enemy.transform.position;
                Quaternion rotation = enemy.transform.rotation;
                Vector3 velocity = CaptureVelocity(enemy);
                float health = Mathf.Clamp(enemy.health, 0f, 100000f);
                int animationState = CaptureAnimation(enemy, out float normalizedTime);
                // An enemy failing these checks is still in presentHostEnemies, so it is skipped
                // this round but not despawned.
                if (!ValidVector(position) || position.sqrMagnitude > 100000f * 100000f || !ValidRotation(rotation) || !Finite(health) || health < 0f || health > 100000f)
                    continue;
                // Velocity and animation time are zeroed when invalid rather than dropping the
                // whole state.
                if (!ValidVector(velocity)) velocity = Vector3.zero;
                if (!Finite(normalizedTime) || normalizedTime < 0f || normalizedTime >= 1f) normalizedTime = 0f;
                snapshotStates.Add(new EnemyWireState
                {
                    NetworkId = id,
                    StableKey = stableKey,
                    Type = knownType,
                    Position = position,
                    Rotation = rotation,
                    Health = health,
                    Dead = enemy.dead,
                    Active = enemy.gameObject.activeInHierarchy,
                    Velocity = velocity,
                    HasKinematics = true,
                    AnimationStateHash = animationState,
                    AnimationNormalizedTime = normalizedTime,
                    HasAnimation = true,
                    AnimationParameters = CaptureAnimationParameters(enemy),
                    AnimationSpeed = CaptureAnimationSpeed(enemy),
                    Frame = frame
                });
            }
            for (int start = 0; start < snapshotStates.Count; start += EnemiesPerDatagram)
            {
                int count = Math.Min(EnemiesPerDatagram, snapshotStates.Count - start);
                using (var stream = new MemoryStream(8 + count * 66))
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(SceneManager.GetActiveScene().name);
                    writer.Write(frame);
                    writer.Write((byte)count);
                    for (int index = 0; index < count; index++)
                        WriteState(writer, snapshotStates[start + index]);
                    network.BroadcastUnreliable(MessageType.EnemySnapshot, stream.ToArray());
                }
            }
            // Pruning compares tracked ids against this round's scan, so it must run after
            // presentHostEnemies is filled.
            PruneMissingHostEnemies(network, presentHostEnemies);
            frame++;
        }

        /// <summary>
        /// Client decode of one snapshot datagram. The whole batch is read and validated before any
        /// state is stored, so a malformed state or trailing bytes throw without applying part of
        /// the batch. Accepted states update key and type maps and replace the stored state only
        /// when their frame is newer.
        /// </summary>
        public void ReceiveSnapshotBatch(byte[] payload)
        {
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                string scene = reader.ReadString();
                // The scene name is length-checked after reading, and a foreign scene is ignored
                // silently rather than treated as an error.
                if (scene.Length > 128 || !SceneObjectIdentity.IsCurrentScene(scene))
                    return;
                uint packetFrame = reader.ReadUInt32();
                byte count = reader.ReadByte();
                if (count > EnemiesPerDatagram)
                    throw new InvalidDataException("Enemy snapshot batch is too large.");
                var incomingStates = new List<EnemyWireState>(count);
                for (int index = 0; index < count; index++) incomingStates.Add(ReadState(reader, packetFrame));
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bytes in enemy snapshot batch.");
                foreach (EnemyWireState state in incomingStates)
                {
                    receivedStateCount++;
                    // ReceivedAt is the base for velocity extrapolation in ApplyRemoteStates.
                    state.ReceivedAt = Time.unscaledTime;
                    if (despawnedNetworkIds.Contains(state.NetworkId)) continue;
                    // A zero key never overwrites a known key, while the type is always refreshed.
                    if (state.StableKey != 0u) stableKeyByEnemyId[state.NetworkId] = state.StableKey;
                    enemyTypeById[state.NetworkId] = state.Type;
                    if (!latestFrameByEnemy.TryGetValue(state.NetworkId, out uint previousFrame) || IsNewer(state.Frame, previousFrame))
                    {
                        latestFrameByEnemy[state.NetworkId] = state.Frame;
                        latestRemoteStates[state.NetworkId] = state;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a despawn exactly once per id, whether it came from the host or from
        /// ReceivePresence. The tracked enemy is used only if its type and key match the event;
        /// otherwise, with a non-zero key, the scene is searched for a matching enemy. All per-id
        /// state is dropped. A found enemy that is dead or at zero health stays in the scene and is
        /// only unmapped; any other found enemy is destroyed.
        /// </summary>
        public void ReceiveDespawn(byte[] payload)
        {
            EnemyDespawnEvent despawn = EnemyDespawnCodec.Decode(payload);
            // HashSet.Add returns false for an id already present, which makes repeated despawns
            // no-ops.
            if (!despawnedNetworkIds.Add(despawn.NetworkId)) return;
            EnemyIdentifier enemy = Find(despawn.NetworkId);
            if (enemy != null && ((int)enemy.enemyType != despawn.EnemyType || EnemyIdentityKey.For(enemy.transform) != despawn.StableKey))
                enemy = null;
            if (enemy == null && despawn.StableKey != 0)
            {
                foreach (var candidate in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                    if (candidate != null && (int)candidate.enemyType == despawn.EnemyType && EnemyIdentityKey.For(candidate.transform) == despawn.StableKey)
                    { enemy = candidate; break; }
            }
            RemoveTrackedEnemy(despawn.NetworkId);
            // The enemy is removed from idsByEnemy directly as well, which covers an enemy found
            // by key search while mapped under a different id.
            if (enemy != null) { enemy.ForceGetHealth(); bool completeDeath = enemy.dead || enemy.health <= 0f; idsByEnemy.Remove(enemy); if (!completeDeath) UnityEngine.Object.Destroy(enemy.gameObject); }
        }

        /// <summary>
        /// Client handling of the host's presence list. Lists from another scene or not newer than
        /// the last one are ignored. An id absent from a list while its newest snapshot is not
        /// newer than the list gains a miss; an id that is listed has its misses cleared. Two
        /// misses trigger a despawn built locally with the stored key and type. Example: absent
        /// from lists at frames 100 and 140 with no listing in between means despawn on the second.
        /// </summary>
        public void ReceivePresence(byte[] payload)
        {
            EnemyPresenceState state = EnemyPresenceCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene)) return;
            if (receivedPresence && !IsNewer(state.Frame, lastPresenceFrame)) return;
            receivedPresence = true;
            lastPresenceFrame = state.Frame;
            var present = new HashSet<uint>(state.Ids);
            // Iterates a copy of the keys because ReceiveDespawn removes entries from
            // latestRemoteStates.
            foreach (uint id in new List<uint>(latestRemoteStates.Keys))
            {
                if (present.Contains(id)) { missingPresence.Remove(id); continue; }
                // A snapshot newer than the list arrived after the list was built, so the enemy is
                // not counted as missing.
                if (!IsNewer(latestRemoteStates[id].Frame, state.Frame))
                {
                    missingPresence.TryGetValue(id, out int missed);
                    missingPresence[id] = ++missed;
                    if (missed >= 2)
                    {
                        EnemyWireState remote = latestRemoteStates[id];
                        ReceiveDespawn(EnemyDespawnCodec.Encode(id, remote.StableKey, (int)remote.Type));
                        missingPresence.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Applies stored states once with snapping and without nearest fallback. Because creation
        /// is gated on the same flag, no replicas are created; the fixed 0.1 second delta still
        /// adds to each unresolved age.
        /// </summary>
        public void ApplyJoinSnapshot()
        {
            ApplyRemoteStates(0.1f, allowNearestFallback: false, snapToAuthority: true);
        }

        /// <summary>
        /// For every stored remote state, the client ages the unresolved timer, resolves a local
        /// enemy and, failing that, may create a replica. A resolved enemy takes the authority
        /// component, and the policy weighs the snapshot against any damage state. A dead lifecycle
        /// finishes the death and skips movement; an inactive state hides the enemy; otherwise the
        /// enemy is reactivated, moved, animated and given health.
        /// </summary>
        private void ApplyRemoteStates(float deltaTime, bool allowNearestFallback = true, bool snapToAuthority = false)
        {
            if (latestRemoteStates.Count == 0) return;
            EnemyIdentifier[] localCandidates = GetLocalEnemyCandidates();
            foreach (EnemyWireState state in latestRemoteStates.Values)
            {
                unresolvedAgeByEnemy.TryGetValue(state.NetworkId, out float age);
                age += Mathf.Max(0f, deltaTime);
                unresolvedAgeByEnemy[state.NetworkId] = age;
                // Nearest-distance matching is allowed only when the caller permits it and
                // EnemyMatchPolicy accepts the state's key and age.
                EnemyIdentifier enemy = ResolveLocalEnemy(
                    state,
                    allowNearestFallback && EnemyMatchPolicy.ShouldAllowNearestFallback(state.StableKey, age),
                    localCandidates);
                bool activeUnmatchedTwin = false;
                // After two seconds unresolved, an active, unmapped local enemy of the same type
                // within 30 units (900 squared) blocks replica creation, because that enemy may
                // still be matched and a replica would duplicate it.
                if (enemy == null && age >= 2f)
                {
                    foreach (EnemyIdentifier candidate in localCandidates)
                        if (candidate != null && candidate.gameObject.activeInHierarchy && candidate.enemyType == state.Type && !idsByEnemy.ContainsKey(candidate) && (candidate.transform.position - state.Position).sqrMagnitude <= 900f)
                        { activeUnmatchedTwin = true; break; }
                }
                // Replica creation requires fallback to be allowed, two seconds unresolved, no
                // twin and the per-id one second throttle. The throttle is set before the attempt
                // and cleared on success, so a failing factory is retried at most once per second.
                if (enemy == null && !activeUnmatchedTwin && allowNearestFallback && age >= 2f && (!nextReplicaAttempt.TryGetValue(state.NetworkId, out float nextAttempt) || Time.unscaledTime >= nextAttempt))
                {
                    nextReplicaAttempt[state.NetworkId] = Time.unscaledTime + 1f;
                    enemy = EnemyReplicaFactory.Create(state.Type, state.Position, state.Rotation);
                    if (enemy != null) { TrackEnemy(enemy, state.NetworkId); nextReplicaAttempt.Remove(state.NetworkId); }
                }
                // An unresolved state is retried on the next call; its age keeps growing.
                if (enemy == null) { unresolvedStateCount++; continue; }
                resolvedStateCount++;
                unresolvedAgeByEnemy.Remove(state.NetworkId);
                EnsureReplicaAuthority(enemy);
                bool hasDamage = latestDamageStates.TryGetValue(state.NetworkId, out EnemyWireState damage);
                // DamageOverridesSnapshot and IsDead decide from frame order whether the damage
                // state or the snapshot drives health and death; the damage frame passes as 0 when
                // there is none.
                bool damageOverridesSnapshot = hasDamage && EnemyStateOrderPolicy.DamageOverridesSnapshot(state.Frame, damage.Frame);
                bool lifecycleIsDead = EnemyStateOrderPolicy.IsDead(state.Frame, state.Dead, hasDamage, (uint)(hasDamage ? damage.Frame : 0), hasDamage && damage.Dead);
                if (lifecycleIsDead) enemy.GetComponent<EnemyReplicaAuthority>()?.ReleaseBodyForDeath();
                ReplayPendingImpacts(enemy, state.NetworkId, lifecycleIsDead);
                if (lifecycleIsDead)
                {
                    var replica = enemy.GetComponent<EnemyReplicaAuthority>();
                    if (replica != null) replica.ReleaseBodyForDeath();
                    var nativeEnemy = enemy.GetComponent<Enemy>();
                    // Death is completed only when the policy says the local enemy is not already
                    // fully dead or limp. The damage state is used if it outranks the snapshot.
                    if (EnemyStateOrderPolicy.NeedsDeathCompletion(true, enemy.dead, nativeEnemy != null, nativeEnemy != null && nativeEnemy.limp))
                        ApplyAuthoritativeHealth(enemy, damageOverridesSnapshot ? damage : state);
                    // Both applied frames are recorded so a later pass does not redo the death.
                    appliedHealthFrameByEnemy[state.NetworkId] = state.Frame;
                    if (hasDamage) appliedDamageFrameByEnemy[state.NetworkId] = damage.Frame;
                    // The enemy is hidden only when the snapshot reports it inactive and is not
                    // outranked by damage.
                    if (!damageOverridesSnapshot && !state.Active && enemy.gameObject.activeSelf)
                        enemy.gameObject.SetActive(false);
                    continue;
                }
                // An inactive state hides the enemy and skips transform, animation and health, so
                // those are not updated while it is hidden.
                if (!state.Active)
                {
                    if (enemy.gameObject.activeSelf) enemy.gameObject.SetActive(false);
                    continue;
                }
                // Parents are reactivated up the hierarchy until a GoreZone parent is reached.
                // That parent is itself activated before the walk stops, so ancestors above it are
                // left alone.
                if (!enemy.gameObject.activeInHierarchy)
                {
                    enemy.gameObject.SetActive(true);
                    Transform parent = enemy.transform.parent;
                    while (parent != null)
                    {
                        if (!parent.gameObject.activeSelf) parent.gameObject.SetActive(true);
                        if (parent.GetComponent<GoreZone>() != null) break;
                        parent = parent.parent;
                    }
                }
                // Dead local enemies are not moved or animated, leaving their ragdoll or death
                // pose alone.
                if (!enemy.dead)
                {
                    var body = enemy.GetComponent<Rigidbody>();
                    Vector3 current = body != null ? body.position : enemy.transform.position;
                    Vector3 target = state.Position;
                    // Extrapolates by velocity over at most 0.1 seconds of state age. For example,
                    // velocity (10,0,0) with a 0.05 second old state adds 0.5 on x.
                    if (state.HasKinematics) target += state.Velocity * Mathf.Clamp(Time.unscaledTime - state.ReceivedAt, 0f, 0.1f);
                    // Snaps when joining or when more than 12 units off. Otherwise it blends with
                    // 1 - exp(-22·dt), which is framerate independent: about 0.31 at 1/60 s and
                    // 0.67 at 0.05 s.
                    float blend = snapToAuthority || (target - current).sqrMagnitude > 144f ? 1f : 1f - Mathf.Exp(-22f * Mathf.Max(0f, deltaTime));
                    Vector3 position = Vector3.Lerp(current, target, blend);
                    enemy.transform.SetPositionAndRotation(position, Quaternion.Slerp(enemy.transform.rotation, state.Rotation, blend));
                    // The rigidbody position is set too, so the next physics step starts from the
                    // synchronized point rather than the old one.
                    if (body != null) body.position = position;
                    if (state.HasKinematics)
                    {
                        // Velocity is written only to a non-kinematic body, and only to an agent
                        // that is enabled and on the NavMesh.
                        if (body != null && !body.isKinematic) body.velocity = state.Velocity;
                        NavMeshAgent agent = enemy.GetComponentInChildren<NavMeshAgent>(true);
                        if (agent != null && agent.enabled && agent.isOnNavMesh) agent.velocity = state.Velocity;
                    }
                    // Each snapshot frame's animation is applied once; a repeated or older frame
                    // leaves the Animator alone.
                    if (state.HasAnimation && (!appliedAnimationFrameByEnemy.TryGetValue(state.NetworkId, out uint animationFrame) || IsNewer(state.Frame, animationFrame)))
                    {
                        ApplyAnimation(enemy, state.AnimationStateHash, state.AnimationNormalizedTime, state.AnimationSpeed, state.AnimationParameters);
                        appliedAnimationFrameByEnemy[state.NetworkId] = state.Frame;
                    }
                    if (damageOverridesSnapshot)
                    {
                        // Damage health is applied once per damage frame, tracked separately from
                        // snapshot health.
                        if (!appliedDamageFrameByEnemy.TryGetValue(state.NetworkId, out uint appliedDamage) || IsNewer(damage.Frame, appliedDamage))
                        {
                            ApplyAuthoritativeHealth(enemy, damage);
                            appliedDamageFrameByEnemy[state.NetworkId] = damage.Frame;
                        }
                    }
                    else if (!appliedHealthFrameByEnemy.TryGetValue(state.NetworkId, out uint appliedFrame) || IsNewer(state.Frame, appliedFrame))
                    {
                        appliedHealthFrameByEnemy[state.NetworkId] = state.Frame;
                        ApplyAuthoritativeHealth(enemy, state);
                    }
                }
            }
        }

        /// <summary>
        /// Replays queued impacts in order, then drops the queue. If the enemy reference is null,
        /// the loop does not run and the queued impacts are discarded with the queue.
        /// </summary>
        private void ReplayPendingImpacts(EnemyIdentifier enemy, uint id, bool hostDead)
        {
            if (!pendingImpacts.TryGetValue(id, out var queue)) return;
            while (enemy != null && queue.TryDequeue(out EnemyWireState effect))
                ReplayAuthoritativeImpact(enemy, effect, hostDead);
            pendingImpacts.Remove(id);
        }

        /// <summary>
        /// Re-delivers one host hit through the game's own DeliverDamage so its hit reactions play
        /// locally. Local health is first set to the host's pre-hit value and the replay markers
        /// are set, then hitter, attributes and target part are restored from the payload.
        /// Afterwards the markers are restored and, if the enemy survived, so is the local health
        /// it had before. Health is therefore settled by ApplyAuthoritativeHealth, not by the
        /// replay.
        /// </summary>
        private static void ReplayAuthoritativeImpact(EnemyIdentifier enemy, EnemyWireState state, bool hostDead)
        {
            // EnemyStateOrderPolicy decides from the impact's own death flag and the host's
            // current one whether this impact may still be replayed.
            if (!EnemyStateOrderPolicy.CanReplayImpact(state.Dead, hostDead)) return;
            if (state.ImpactPayload != null && state.ImpactPayload.Length > 0)
            {
                DamageRequestData payload = DamageRequestCodec.Decode(state.ImpactPayload);
                float localHealthBefore = enemy.health;
                if (!enemy.dead) EnemyHealthSynchronizer.Apply(enemy, state.HealthBefore);
                EnemyIdentifier previous = applyingAuthoritativeHealthTarget;
                bool previousDeath = authoritativeDeathAllowed;
                applyingAuthoritativeHealthTarget = enemy;
                // Death during the replay is permitted only if the host reports the enemy dead.
                authoritativeDeathAllowed = hostDead;
                try
                {
                    enemy.hitter = payload.Hitter;
                    enemy.hitterAttributes.Clear();
                    foreach (int value in payload.HitterAttributes)
                        if (Enum.IsDefined(typeof(HitterAttribute), value)) enemy.hitterAttributes.Add((HitterAttribute)value);
                    // The target path is resolved under the enemy; a missing path or part falls
                    // back to the enemy's own object.
                    Transform target = string.IsNullOrEmpty(payload.TargetPath) ? null : enemy.transform.Find(payload.TargetPath);
                    enemy.DeliverDamage(target != null ? target.gameObject : enemy.gameObject, payload.Force, payload.HitPoint, payload.Multiplier, payload.TryForExplode, payload.CritMultiplier, null, payload.IgnoreDamageMultiplier, payload.FromExplosion);
                }
                finally
                {
                    applyingAuthoritativeHealthTarget = previous;
                    authoritativeDeathAllowed = previousDeath;
                    if (enemy != null && !enemy.dead) EnemyHealthSynchronizer.Apply(enemy, localHealthBefore);
                }
                return;
            }
        }

        /// <summary>
        /// Dead states release the body and then, with death allowed, InstaKill the enemy and make
        /// it go limp if the policy says death is incomplete. Live states never revive a locally
        /// dead enemy. They try a direct write through EnemyHealthSynchronizer first and otherwise
        /// replay only a loss through SimpleDamage, so this path never raises health.
        /// </summary>
        private static void ApplyAuthoritativeHealth(EnemyIdentifier enemy, EnemyWireState state)
        {
            if (state.Dead)
            {
                var authority = enemy.GetComponent<EnemyReplicaAuthority>();
                if (authority != null) authority.ReleaseBodyForDeath();
            }
            if (state.Dead)
            {
                {
                    EnemyIdentifier previous = applyingAuthoritativeHealthTarget;
                    bool previousDeath = authoritativeDeathAllowed;
                    applyingAuthoritativeHealthTarget = enemy;
                    authoritativeDeathAllowed = true;
                    try
                    {
                        if (!enemy.dead) enemy.InstaKill();
                        if (enemy != null && enemy.dead)
                        {
                            var native = enemy.GetComponent<Enemy>();
                            if (EnemyStateOrderPolicy.NeedsDeathCompletion(true, true, native != null, native != null && native.limp))
                                native.GoLimp();
                        }
                    }
                    finally
                    {
                        applyingAuthoritativeHealthTarget = previous;
                        authoritativeDeathAllowed = previousDeath;
                    }
                }
                return;
            }
            if (enemy.dead) return;
            if (EnemyHealthSynchronizer.Apply(enemy, state.Health)) return;
            enemy.ForceGetHealth();
            // Only a drop of more than 0.01 is replayed. For example, local 10 and host 6 give
            // SimpleDamage(4), while local 6 and host 10 do nothing.
            float delta = enemy.health - state.Health;
            if (delta <= 0.01f) return;
            // Game-specific weak points apply bounded multipliers in DeliverDamage(). Adding the
            // multiplied delta again here reconstructed weakpoint bonuses on clients. Without
            // refinement metadata, use SimpleDamage's raw path so a replayed hit cannot be
            // amplified a second time.
            EnemyIdentifier previousTarget = applyingAuthoritativeHealthTarget;
            bool previousAllowsDeath = authoritativeDeathAllowed;
            applyingAuthoritativeHealthTarget = enemy;
            // Death is forbidden during the delta replay, so a rounding overshoot cannot kill an
            // enemy the host still reports alive.
            authoritativeDeathAllowed = false;
            try { enemy.SimpleDamage(delta); }
            finally { applyingAuthoritativeHealthTarget = previousTarget; authoritativeDeathAllowed = previousAllowsDeath; }
        }
        /// <summary>
        /// A rigidbody's velocity takes priority; without one, a NavMeshAgent's is used only if it
        /// is enabled and on the mesh. All other cases yield zero, as does any non-finite value.
        /// </summary>
        private static Vector3 CaptureVelocity(EnemyIdentifier enemy)
        {
            Rigidbody body = enemy.GetComponent<Rigidbody>();
            if (body != null) return ValidVector(body.velocity) ? body.velocity : Vector3.zero;
            NavMeshAgent agent = enemy.GetComponentInChildren<NavMeshAgent>(true);
            return agent == null || !agent.enabled || !agent.isOnNavMesh || !ValidVector(agent.velocity) ? Vector3.zero : agent.velocity;
        }

        /// <summary>
        /// Reads layer 0 only. During a transition it reports the destination state, so receivers
        /// play where the host is heading. Normalized time is wrapped into [0,1), for example 2.3
        /// becomes 0.3. A missing or unusable Animator yields hash 0, which ApplyAnimation treats
        /// as "no animation".
        /// </summary>
        private static int CaptureAnimation(EnemyIdentifier enemy, out float normalizedTime)
        {
            normalizedTime = 0f;
            Animator animator = enemy.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null || animator.layerCount == 0)
                return 0;
            AnimatorStateInfo current = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            normalizedTime = Finite(current.normalizedTime) ? Mathf.Repeat(current.normalizedTime, 1f) : 0f;
            if (!Finite(normalizedTime) || normalizedTime >= 1f || normalizedTime < 0f) normalizedTime = 0f;
            return current.fullPathHash;
        }

        /// <summary>
        /// Captures float, int and bool parameters and skips triggers, up to the codec's maximum
        /// count. Ints are stored as floats and bools as 0 or 1. Without an active Animator with a
        /// controller the result is null rather than an empty array.
        /// </summary>
        private static EnemyAnimatorParameter[] CaptureAnimationParameters(EnemyIdentifier enemy)
        {
            Animator animator = enemy.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) return null;
            var values = new List<EnemyAnimatorParameter>();
            foreach (AnimatorControllerParameter parameter in animator.parameters)
            {
                if (values.Count >= EnemyAnimatorParameterCodec.MaximumCount) break;
                float value;
                if (parameter.type == AnimatorControllerParameterType.Float) value = animator.GetFloat(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Int) value = animator.GetInteger(parameter.nameHash);
                else if (parameter.type == AnimatorControllerParameterType.Bool) value = animator.GetBool(parameter.nameHash) ? 1f : 0f;
                else continue;
                if (Finite(value) && (parameter.type != AnimatorControllerParameterType.Int || (value >= int.MinValue && value <= int.MaxValue)))
                    values.Add(new EnemyAnimatorParameter { Hash = parameter.nameHash, Type = (byte)parameter.type, Value = value });
            }
            return values.ToArray();
        }

        /// <summary>
        /// Clamps to 0 to 16, the same range ReadState accepts, and falls back to 1 when there is
        /// no Animator or the speed is not finite.
        /// </summary>
        private static float CaptureAnimationSpeed(EnemyIdentifier enemy)
        {
            Animator animator = enemy.GetComponentInChildren<Animator>(true);
            return animator != null && Finite(animator.speed) ? Mathf.Clamp(animator.speed, 0f, 16f) : 1f;
        }

        /// <summary>
        /// Speed and parameters are written on every call. The state itself is replayed only when
        /// the hash differs or the phase is 0.2 or more apart, measured around the loop. Example:
        /// current 0.95 and target 0.05 differ by 0.9 raw but 0.1 wrapped, so nothing is replayed.
        /// </summary>
        private static void ApplyAnimation(EnemyIdentifier enemy, int stateHash, float normalizedTime, float speed, EnemyAnimatorParameter[] parameters)
        {
            if (stateHash == 0) return;
            Animator animator = enemy.GetComponentInChildren<Animator>(true);
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null || animator.layerCount == 0)
                return;
            animator.speed = speed;
            if (parameters != null)
                foreach (EnemyAnimatorParameter parameter in parameters)
                {
                    if (parameter.Type == (byte)AnimatorControllerParameterType.Float) animator.SetFloat(parameter.Hash, parameter.Value);
                    else if (parameter.Type == (byte)AnimatorControllerParameterType.Int) animator.SetInteger(parameter.Hash, (int)parameter.Value);
                    else if (parameter.Type == (byte)AnimatorControllerParameterType.Bool) animator.SetBool(parameter.Hash, parameter.Value != 0f);
                }
            AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(0);
            float normalizedTimeDelta = Mathf.Abs(Mathf.Repeat(current.normalizedTime, 1f) - normalizedTime);
            normalizedTimeDelta = Mathf.Min(normalizedTimeDelta, 1f - normalizedTimeDelta);
            // The host datagram can arrive a frame before the replica has
            // constructed its animator states. Keep play-again-on-late-arrival,
            // but do not repeatedly reset a correct state every update.
            if (current.fullPathHash == stateHash && normalizedTimeDelta < 0.20f) return;
            // HasState keeps Play from being called with a hash the replica's controller does not
            // contain.
            if (!animator.HasState(0, stateHash)) return;
            animator.Play(stateHash, 0, normalizedTime);
        }

        /// <summary>
        /// Adds the authority component on first contact and calls Activate on every resolution,
        /// not only the first.
        /// </summary>
        private static void EnsureReplicaAuthority(EnemyIdentifier enemy)
        {
            EnemyReplicaAuthority authority = enemy.GetComponent<EnemyReplicaAuthority>();
            if (authority == null) authority = enemy.gameObject.AddComponent<EnemyReplicaAuthority>();
            authority.Activate();
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets. The
        /// scene checks keep only objects in the loaded active scene, which excludes assets and
        /// prefabs. An empty cache is rebuilt on every call, not only after 0.1 seconds.
        /// </summary>
        private EnemyIdentifier[] GetLocalEnemyCandidates()
        {
            if (cachedLocalEnemyCandidates.Length == 0 || Time.unscaledTime >= nextLocalEnemyScanTime)
            {
                Scene activeScene = SceneManager.GetActiveScene();
                EnemyIdentifier[] all = Resources.FindObjectsOfTypeAll<EnemyIdentifier>();
                var filtered = new List<EnemyIdentifier>(all.Length);
                for (int index = 0; index < all.Length; index++)
                {
                    EnemyIdentifier candidate = all[index];
                    if (candidate == null || !candidate.gameObject.scene.IsValid() || !candidate.gameObject.scene.isLoaded || candidate.gameObject.scene != activeScene) continue;
                    filtered.Add(candidate);
                }
                cachedLocalEnemyCandidates = filtered.ToArray();
                nextLocalEnemyScanTime = Time.unscaledTime + 0.1f;
            }
            return cachedLocalEnemyCandidates;
        }

        /// <summary>
        /// Resolution order: the existing id mapping, then an exact stable-key match, then, if
        /// allowed, the unambiguous nearest candidate. Only unmapped enemies of the state's type
        /// are considered, so one local enemy is never bound to two ids, and any new match is
        /// recorded with TrackEnemy.
        /// </summary>
        private EnemyIdentifier ResolveLocalEnemy(EnemyWireState state, bool allowNearestFallback, EnemyIdentifier[] candidates)
        {
            if (enemiesById.TryGetValue(state.NetworkId, out EnemyIdentifier existing) && existing != null) return existing;
            if (existing != null) enemiesById.Remove(state.NetworkId);

            if (state.StableKey != 0)
            {
                foreach (EnemyIdentifier candidate in candidates)
                {
                    if (candidate == null || candidate.enemyType != state.Type || idsByEnemy.ContainsKey(candidate)) continue;
                    // An inactive candidate more than 250 units (62500 squared) from the reported
                    // position is not considered for a key match.
                    if (!candidate.gameObject.activeInHierarchy && (candidate.transform.position - state.Position).sqrMagnitude > 62500f) continue;
                    if (EnemyIdentityKey.For(candidate.transform) == state.StableKey) { TrackEnemy(candidate, state.NetworkId); return candidate; }
                }
            }

            // Nearest matching skips inactive candidates when the state is active. An inactive
            // state may match an enemy in either condition.
            if (!allowNearestFallback) return null;
            float nearestSquared = float.PositiveInfinity;
            float secondSquared = float.PositiveInfinity;
            EnemyIdentifier nearest = null;
            foreach (EnemyIdentifier candidate in candidates)
            {
                if (candidate == null || state.Active && !candidate.gameObject.activeInHierarchy || candidate.enemyType != state.Type || idsByEnemy.ContainsKey(candidate)) continue;
                float squared = (candidate.transform.position - state.Position).sqrMagnitude;
                if (squared < nearestSquared) { secondSquared = nearestSquared; nearestSquared = squared; nearest = candidate; }
                else if (squared < secondSquared) secondSquared = squared;
            }
            // EnemyMatchPolicy rejects a nearest candidate that is not clearly closer than the
            // second, leaving the state unresolved rather than guessing.
            if (nearest == null || !EnemyMatchPolicy.IsUnambiguousNearest(nearestSquared, secondSquared)) return null;
            TrackEnemy(nearest, state.NetworkId); return nearest;
        }

        /// <summary>
        /// Unity's overloaded null check detects destroyed objects. Destroyed ids are removed with
        /// all their per-id state, then destroyed keys are dropped from idsByEnemy. Keys are
        /// gathered into scratch lists first because a dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private void PruneDestroyed()
        {
            destroyedIdsScratch.Clear();
            foreach (KeyValuePair<uint, EnemyIdentifier> pair in enemiesById) if (pair.Value == null) destroyedIdsScratch.Add(pair.Key);
            for (int index = 0; index < destroyedIdsScratch.Count; index++) RemoveTrackedEnemy(destroyedIdsScratch[index]);
            destroyedIdsScratch.Clear();
            destroyedReferencesScratch.Clear();
            foreach (KeyValuePair<EnemyIdentifier, uint> pair in idsByEnemy) if (pair.Key == null) destroyedReferencesScratch.Add(pair.Key);
            for (int index = 0; index < destroyedReferencesScratch.Count; index++) idsByEnemy.Remove(destroyedReferencesScratch[index]);
            destroyedReferencesScratch.Clear();
        }

        /// <summary>
        /// A tracked enemy missing from the scan first has its absence time recorded. Once it has
        /// been missing for 0.75 seconds of network time, for example first missed at 10.0 and
        /// still missing at 10.75, a reliable despawn is sent. Ids without a known non-zero key or
        /// type are dropped locally without a message, since the despawn needs both.
        /// </summary>
        private void PruneMissingHostEnemies(NetworkService network, HashSet<EnemyIdentifier> present)
        {
            float now = network.NetworkTimeSeconds;
            missingIdsScratch.Clear();
            foreach (KeyValuePair<EnemyIdentifier, uint> pair in idsByEnemy)
            {
                uint id = pair.Value;
                // Reappearing clears the absence timer, so short gaps never accumulate toward a
                // despawn.
                if (pair.Key != null && present.Contains(pair.Key)) { absentSinceByEnemy.Remove(id); continue; }
                if (!absentSinceByEnemy.TryGetValue(id, out float absentSince)) { absentSinceByEnemy[id] = now; continue; }
                if (now - absentSince >= DespawnConfirmationSeconds) missingIdsScratch.Add(id);
            }
            for (int index = 0; index < missingIdsScratch.Count; index++)
            {
                uint id = missingIdsScratch[index];
                if (!stableKeyByEnemyId.TryGetValue(id, out uint stableKey) || stableKey == 0u || !enemyTypeById.TryGetValue(id, out EnemyType type))
                { RemoveTrackedEnemy(id); continue; }
                network.BroadcastReliable(MessageType.EnemyDespawn, EnemyDespawnCodec.Encode(id, stableKey, (int)type));
                RemoveTrackedEnemy(id);
            }
            missingIdsScratch.Clear();
        }

        /// <summary>
        /// Clears every per-id dictionary and every object mapped to the id. despawnedNetworkIds,
        /// publishedDeaths and missingPresence are left as they are.
        /// </summary>
        private void RemoveTrackedEnemy(uint id)
        {
            enemiesById.Remove(id);
            stableKeyByEnemyId.Remove(id);
            enemyTypeById.Remove(id);
            latestRemoteStates.Remove(id);
            latestFrameByEnemy.Remove(id);
            appliedHealthFrameByEnemy.Remove(id);
            appliedAnimationFrameByEnemy.Remove(id);
            latestDamageFrameByEnemy.Remove(id);
            appliedDamageFrameByEnemy.Remove(id);
            latestDamageStates.Remove(id);
            pendingImpacts.Remove(id);
            unresolvedAgeByEnemy.Remove(id);
            nextReplicaAttempt.Remove(id);
            absentSinceByEnemy.Remove(id);
            trackedKeysScratch.Clear();
            // idsByEnemy is keyed by object, so finding the entries for an id needs a full scan by
            // value.
            foreach (KeyValuePair<EnemyIdentifier, uint> pair in idsByEnemy) if (pair.Value == id) trackedKeysScratch.Add(pair.Key);
            for (int index = 0; index < trackedKeysScratch.Count; index++) idsByEnemy.Remove(trackedKeysScratch[index]);
            trackedKeysScratch.Clear();
        }

        /// <summary>
        /// Null objects and id 0 are ignored. Both maps are overwritten, the identity key is stored
        /// only when non-zero, and the type is always recorded.
        /// </summary>
        private void TrackEnemy(EnemyIdentifier enemy, uint id)
        {
            if (enemy == null || id == 0) return;
            idsByEnemy[enemy] = id; enemiesById[id] = enemy; uint stableKey = EnemyIdentityKey.For(enemy.transform);
            if (stableKey != 0u) stableKeyByEnemyId[id] = stableKey;
            enemyTypeById[id] = enemy.enemyType;
        }

        /// <summary>
        /// The field order here must match ReadState exactly. Flag bit 1 means kinematics, 2
        /// animation and 4 active. Health is clamped to 0 to 100000 and oversized or non-finite
        /// velocity is zeroed, so a written state passes ReadState's bounds on those fields.
        /// </summary>
        private static void WriteState(BinaryWriter writer, EnemyWireState state)
        {
            writer.Write(state.NetworkId); writer.Write(state.StableKey); writer.Write((int)state.Type);
            writer.Write(state.Position.x); writer.Write(state.Position.y); writer.Write(state.Position.z);
            writer.Write(state.Rotation.x); writer.Write(state.Rotation.y); writer.Write(state.Rotation.z); writer.Write(state.Rotation.w);
            writer.Write(Finite(state.Health) ? Mathf.Clamp(state.Health, 0f, 100000f) : 0f); writer.Write(state.Dead);
            writer.Write((byte)((state.HasKinematics ? 1 : 0) | (state.HasAnimation ? 2 : 0) | (state.Active ? 4 : 0)));
            Vector3 safeVelocity = ValidVector(state.Velocity) && state.Velocity.sqrMagnitude <= 100000000f ? state.Velocity : Vector3.zero;
            writer.Write(safeVelocity.x); writer.Write(safeVelocity.y); writer.Write(safeVelocity.z);
            writer.Write(state.AnimationStateHash);
            float normalTime = Finite(state.AnimationNormalizedTime) && state.AnimationNormalizedTime >= 0f && state.AnimationNormalizedTime < 1f ? state.AnimationNormalizedTime : 0f;
            writer.Write(normalTime);
            EnemyAnimatorParameterCodec.Write(writer, state.AnimationParameters);
            writer.Write(state.AnimationSpeed);
        }

        /// <summary>
        /// Every field is read before anything is validated, so the reader is positioned correctly
        /// for the next state, and any invalid field throws for the whole batch. Flags using bits
        /// other than the three known ones are rejected. The squared quaternion length must lie
        /// between 0.01 and 4, as in ValidRotation. The frame comes from the batch header.
        /// </summary>
        private static EnemyWireState ReadState(BinaryReader reader, uint frame)
        {
            uint networkId = reader.ReadUInt32(); uint stableKey = reader.ReadUInt32(); var type = (EnemyType)reader.ReadInt32();
            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            float health = reader.ReadSingle(); bool dead = reader.ReadBoolean(); byte flags = reader.ReadByte();
            var velocity = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            int animation = reader.ReadInt32();
            float animationTime = reader.ReadSingle();
            EnemyAnimatorParameter[] animationParameters = EnemyAnimatorParameterCodec.Read(reader);
            float animationSpeed = reader.ReadSingle();
            float quaternionMagnitude = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            if (networkId == 0 || !Enum.IsDefined(typeof(EnemyType), type) || !Finite(position.x) || !Finite(position.y) || !Finite(position.z) ||
                // Same bound as the owner snapshot sender. A poisoned finite
                // coordinate must not invalidate the whole scene batch.
                position.sqrMagnitude > 100000f * 100000f || !Finite(rotation.x) || !Finite(rotation.y) ||
                !Finite(rotation.z) || !Finite(rotation.w) || quaternionMagnitude < 0.01f || quaternionMagnitude > 4f ||
                !Finite(health) || health < 0f || health > 100000f ||
                (flags & 248) != 0 || !Finite(velocity.x) || !Finite(velocity.y) || !Finite(velocity.z) || velocity.sqrMagnitude > 100000000f ||
                !Finite(animationTime) || animationTime < 0f || animationTime >= 1f || !Finite(animationSpeed) || animationSpeed < 0f || animationSpeed > 16f)
                throw new InvalidDataException("Invalid enemy snapshot values.");
            return new EnemyWireState { NetworkId = networkId, StableKey = stableKey, Type = type, Position = position, Rotation = rotation, Health = health, Dead = dead, Active = (flags & 4) != 0, Velocity = velocity, AnimationStateHash = animation, AnimationNormalizedTime = animationTime, AnimationSpeed = animationSpeed, AnimationParameters = animationParameters, HasKinematics = (flags & 1) != 0, HasAnimation = (flags & 2) != 0, Frame = frame };
        }

        /// <summary>
        /// Wrap-around comparison on the signed difference. For example candidate 2 after
        /// 0xFFFFFFFF differs by 3 and counts as newer, 5 after 10 differs by -5 and does not, and
        /// equal frames are never newer.
        /// </summary>
        private static bool IsNewer(uint candidate, uint previous) { return unchecked((int)(candidate - previous) > 0); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool ValidVector(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Accepts near-unit quaternions, with a squared length from 0.01 to 4, rather than
        /// requiring exact normalization.
        /// </summary>
        private static bool ValidRotation(Quaternion value)
        {
            if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z) || !Finite(value.w)) return false;
            float squared = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            return Finite(squared) && squared >= 0.01f && squared <= 4f;
        }
    }
}
