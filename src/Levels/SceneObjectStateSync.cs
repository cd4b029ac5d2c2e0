/*
 * Keeps level objects that change at runtime consistent between a host and its guests by turning
 * activations, destructions and poses into SceneObjectState records. The host stamps each record
 * with a revision, keeps it in states and broadcasts it. Guests forward their local changes to the
 * host as requests. HandleRequest and HandlePoseRequest validate those requests, ApplyNative
 * performs them under IsApplyingRemote, and Commit or CommitPose stamps and broadcasts them.
 * Receive applies host states on guests in revision order and defers any state it cannot apply
 * yet. Update drives everything each frame in bounded slices: the host-owned physics pass,
 * deferred retries, staged discovery, lifecycle scanning and the pose heartbeat, while RouteForce
 * and ReceiveForce forward guest forces on simple rigid bodies to the host.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    // Converges levels that mutate themselves at runtime: non-room Breakables,
    // Glass, ItemIdentifiers, pickup components, Door instances, and ordinary
    // dynamic props.  Each change is a complete, idempotent state stamped by
    // the host; a late joiner receives the retained latest state.
    internal sealed class SceneObjectStateSync
    {
        /// <summary>
        /// One lifecycle entry holds the live object, the last SetActive state recorded for it, and
        /// its GameObject instance ID, so that ID can be released from knownInstanceIds when the
        /// object disappears.
        /// </summary>
        private sealed class TrackedObject
        {
            public GameObject Target;
            public SceneObjectState Last;
            public int InstanceId;
        }

        /// <summary>
        /// Latest committed state per Key, kept on host and guest alike; SendCurrentToPlayer
        /// replays every value to a joining guest, and entries persist until Reset.
        /// </summary>
        private readonly Dictionary<string, SceneObjectState> states = new(StringComparer.Ordinal);
        /// <summary>
        /// Guest side: the highest revision applied per key; Receive ignores anything that is not
        /// newer.
        /// </summary>
        private readonly Dictionary<string, uint> appliedRevisions = new(StringComparer.Ordinal);
        /// <summary>
        /// Guest side: the last pose sent to the host per pose key, so a resting body is not resent
        /// on every heartbeat.
        /// </summary>
        private readonly Dictionary<string, SceneObjectState> lastLocalPoses = new(StringComparer.Ordinal);
        /// <summary>
        /// Guest side: states that could not be applied yet (sync not ready, unresolved path, or a
        /// throwing apply), retried from Update until they expire.
        /// </summary>
        private readonly Dictionary<string, DeferredState> deferredStates = new(StringComparer.Ordinal);
        /// <summary>
        /// lifecycleObjects is walked backward by lifecycleCursor; lifecycleByKey indexes the same
        /// entries by their lifecycle key.
        /// </summary>
        private readonly Dictionary<string, TrackedObject> lifecycleByKey = new(StringComparer.Ordinal);
        private readonly List<TrackedObject> lifecycleObjects = new();
        /// <summary>
        /// Dynamic bodies found in discovery stage 20, visited by the pose heartbeat in Update.
        /// </summary>
        private readonly List<Rigidbody> physicsBodies = new();
        /// <summary>
        /// Holds instance IDs of both tracked GameObjects and discovered Rigidbodies, so repeated
        /// discovery passes never add the same object twice.
        /// </summary>
        private readonly HashSet<int> knownInstanceIds = new();
        /// <summary>
        /// Lifecycle keys already reported destroyed, so the lifecycle scan does not emit a second
        /// Destroy for an object that vanished.
        /// </summary>
        private readonly HashSet<string> destroyedObjects = new(StringComparer.Ordinal);
        /// <summary>
        /// Time of the last accepted request per sender; pose requests use the sender ID with the
        /// top bit set as a separate slot in the same map.
        /// </summary>
        private readonly Dictionary<uint, float> senderLastAction = new();
        private readonly Networking.ReliableEventSequenceTracker requestSequences = new();
        /// <summary>
        /// Retained broadcast bytes per sender and request sequence, so a repeated request is
        /// answered with the original result.
        /// </summary>
        private readonly Networking.RequestReceiptJournal receipts = new(32768);
        private readonly HashSet<GameObject> discoverySeen = new();
        private readonly Queue<GameObject> discoveryPending = new();
        private readonly List<Transform> baselineDifferences = new();
        /// <summary>
        /// sequence numbers outgoing states and requests, and revision orders host commits; both
        /// skip zero when they wrap.
        /// </summary>
        private uint sequence;
        private uint revision;
        private int poseCursor;
        /// <summary>
        /// Index of the next lifecycle entry to scan, counting down; -1 means no scan pass is in
        /// progress.
        /// </summary>
        private int lifecycleCursor = -1;
        private float nextLifecycleScan;
        private float nextPoseUpdate;
        private float nextDiscoveryAt;
        private float nextDeferredRetryAt;
        private float nextBaselineWarning;
        /// <summary>
        /// Staged discovery state: discoveryStage -1 means idle, otherwise it selects the component
        /// type being enumerated from discoveryComponents at discoveryCursor.
        /// </summary>
        private Component[] discoveryComponents;
        private int discoveryCursor;
        private int discoveryStage = -1;

        /// <summary>
        /// A state waiting for retry, and the unscaled time after which it is dropped (30 seconds
        /// after it was last deferred).
        /// </summary>
        private sealed class DeferredState
        {
            public SceneObjectState State;
            public float ExpiresAt;
        }

        /// <summary>
        /// Per-body ownership record for host-driven physics, keyed in ownedPhysics; the scene,
        /// path and index identity is captured once at claim time.
        /// </summary>
        private sealed class PhysicsEntry
        {
            public Rigidbody Body;
            public string Scene;
            public string Path;
            public byte Index;
            /// <summary>
            /// Set by the host's own claim or by a received HostPhysics pose; an unconfirmed guest
            /// claim is dropped after one second.
            /// </summary>
            public bool Confirmed;
            /// <summary>
            /// The body's kinematic flag at claim time, restored when a network-imposed kinematic
            /// flag is released.
            /// </summary>
            public bool OriginalKinematic;
            public bool KinematicApplied;
            public bool InvalidWarned;
            public float FirstClaim;
            /// <summary>
            /// LastSent and Last let the physics pass resend only on a change, or otherwise once
            /// per second; CheckAt is the next eligibility re-inspection.
            /// </summary>
            public float LastSent;
            public float CheckAt;
            public SceneObjectState Last;
        }

        private readonly Dictionary<Rigidbody, PhysicsEntry> ownedPhysics = new();
        private readonly List<PhysicsEntry> physicsWork = new();
        private readonly Networking.ReliableEventSequenceTracker forceSequences = new();
        private readonly Networking.DamageRequestRateLimiter forceRate = new(128f, 240f);
        private readonly Dictionary<Rigidbody, BodyEligibility> bodyEligibility = new();
        private uint forceSequence;
        private int physicsBudgetCursor;
        private float nextPhysicsTick;

        /// <summary>
        /// A cached SimpleBody verdict and the unscaled time when it stops being trusted.
        /// </summary>
        private struct BodyEligibility
        {
            internal bool Eligible;
            internal float Until;
        }

        /// <summary>
        /// Physics sharing requires a connected session whose scene snapshot is synced, with no
        /// pending scene load and nothing blocking shared simulation; every physics entry point
        /// checks this.
        /// </summary>
        private static bool PhysicsReady(Networking.NetworkService n)
        {
            return n != null && n.IsConnected && n.SceneSnapshotSyncReady
                && !SceneLoadPatch.BlocksSharedWorldSimulation
                && string.IsNullOrEmpty(SceneHelper.PendingScene);
        }

        /// <summary>
        /// Caches InspectSimpleBody for one second per body because its hierarchy searches are
        /// costly; once 4096 bodies are cached, the whole cache is dropped instead of evicting
        /// single entries.
        /// </summary>
        private bool SimpleBody(Rigidbody body)
        {
            if (body == null) return false;
            if (bodyEligibility.TryGetValue(body, out var cached) && Time.unscaledTime < cached.Until)
                return cached.Eligible;
            bool eligible = InspectSimpleBody(body);
            if (bodyEligibility.Count >= 4096)
                bodyEligibility.Clear();
            bodyEligibility[body] = new BodyEligibility { Eligible = eligible, Until = Time.unscaledTime + 1.0f };
            return eligible;
        }

        private static bool InspectSimpleBody(Rigidbody body)
        {
            // Complex hierarchies and prefab instances use the exact snapshot.
            // A body claimant must also be current, primed scene state, because
            // SceneObjectIdentity independently re-resolves it by path.
            if (body == null
                || !body.gameObject.scene.IsValid()
                || !SceneObjectIdentity.IsCurrentScene(body.gameObject.scene.name)
                || !SceneObjectIdentity.HasPrimedIdentity(body.transform)
                || !ShouldTrack(body.gameObject)
                || body.GetComponentInParent<MovingPlatform>(true) != null
                || body.GetComponentInParent<Elevator>(true) != null
                || body.GetComponentInParent<Train.Tram>(true) != null
                || body.GetComponentInChildren<TerribleTasteBook>(true) != null
                || body.GetComponentInParent<ItemIdentifier>(true) != null)
                return false;
            // A body nested under another body belongs to a compound and is excluded.
            if (body.transform.parent != null
                && body.transform.parent.GetComponentInParent<Rigidbody>(true) != null)
                return false;
            // The body must be the only Rigidbody in its own subtree, inactive children included.
            var bodies = body.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
                if (bodies[i] != body)
                    return false;
            if (body.GetComponentInChildren<Joint>(true) != null)
                return false;
            var scripts = body.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                MonoBehaviour script = scripts[i];
                // Only plain prop helpers are allowed; any other script keeps
                // the body out of host-driven physics.
                if (script is not Breakable and not Glass and not BreakOnImpact
                    and not OutdoorsChecker and not Sandbox.SandboxProp)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the existing entry or creates one; creation returns null when no scene, path and
        /// index identity can be built. A claim can be raised to confirmed but never lowered back.
        /// </summary>
        private PhysicsEntry Claim(Rigidbody body, bool confirmed)
        {
            if (!ownedPhysics.TryGetValue(body, out var entry))
            {
                if (!SceneObjectIdentity.TryBuild(body, out var scene, out var path, out var index)) return null;
                entry = new PhysicsEntry
                {
                    Body = body, Scene = scene, Path = path, Index = index,
                    OriginalKinematic = body.isKinematic, FirstClaim = Time.unscaledTime,
                };
                ownedPhysics.Add(body, entry);
            }
            entry.Confirmed |= confirmed;
            return entry;
        }

        // Prefix gateway for Rigidbody.AddForce* calls.  Local work and host
        // force producers proceed unchanged (a host-controlled body is claimed
        // on its first authoritative force).
        internal bool RouteForce(Rigidbody body, Vector3 value, Vector3 point,
            ForceMode mode, Networking.PropForceAction action, Networking.NetworkService n)
        {
            // Returns true only after the force was sent to the host as a request; every rejection
            // path returns false. Guest forces raised while scenarios, world objects or
            // authoritative damage are being replayed are not forwarded.
            if (body == null || !PhysicsReady(n) || IsApplyingRemote) return false;
            if (!n.IsHost
                && (ItemSync.IsApplyingScenario || WorldObjectSync.IsApplyingRemote
                    || Enemies.EnemySyncRegistry.IsReplayingAuthoritativeDamage)) return false;
            // Both vectors must pass ValidVector with limit 100000 before anything is encoded.
            if (!Networking.PropForceCodec.ValidVector(value, 100000f)
                || !Networking.PropForceCodec.ValidVector(point, 100000f))
                return false;
            var plugin = BloodlinkPlugin.Instance;
            bool sandboxOwned = plugin != null && plugin.ItemSync.AllowsExternalForce(body);
            // Sandbox-owned bodies skip the simple-body test; a kinematic body is forwarded only
            // when it is already in ownedPhysics.
            if (!sandboxOwned
                && (!SimpleBody(body)
                    || (body.isKinematic && !ownedPhysics.TryGetValue(body, out _))))
                return false;
            // The host keeps its own forces local and only claims a dynamic body, so the physics
            // pass starts broadcasting its pose.
            if (n.IsHost)
            {
                if (!body.isKinematic && !sandboxOwned) Claim(body, true);
                return false;
            }
            if (!SceneObjectIdentity.TryBuild(body, out string scene, out string path, out byte index)) return false;
            var request = new Networking.PropForceRequest
            {
                Sequence = ++forceSequence == 0 ? ++forceSequence : forceSequence,
                Scene = scene, Path = path, Index = index,
                Action = action, Mode = mode, Value = value, Point = point,
            };
            byte[] payload;
            try { payload = Networking.PropForceCodec.Encode(request); }
            catch (System.IO.InvalidDataException) { return false; }
            catch (System.Text.EncoderFallbackException) { return false; }
            if (!n.SendToHost(Networking.MessageType.PropForceRequest, payload)) return false;
            // The optimistic claim is unconfirmed; if no HostPhysics pose confirms it,
            // UpdatePhysics drops it after one second.
            if (!sandboxOwned) Claim(body, false);
            return true;
        }

        internal void ReceiveForce(uint sender, byte[] payload, Networking.NetworkService n)
        {
            // A rejected force answers the sender with the host's pose so both
            // endpoints stay on the same state.
            if (!n.IsHost || !PhysicsReady(n)) return;
            if (!SceneLoadPatch.CanDriveMechanisms(sender)) return;
            // Only a living sender with a player snapshot younger than 0.75 seconds, and who may
            // drive mechanisms, can push props.
            if (!n.HasFreshPlayerSnapshot(sender, 0.75f)
                || !n.Players.TryGetValue(sender, out var player) || player is null
                || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            var request = Networking.PropForceCodec.Decode(payload);
            // Requests for another scene, over the sender's rate, or failing the sender's sequence
            // tracker are dropped without a reply.
            if (!SceneObjectIdentity.IsCurrentScene(request.Scene)
                || !forceRate.TryAccept(sender, n.NetworkTimeSeconds)
                || !forceSequences.TryAccept(sender, request.Sequence)) return;
            var body = SceneObjectIdentity.Resolve<Rigidbody>(request.Scene, request.Path, request.Index);
            if (body == null || !body.gameObject.activeInHierarchy) return;
            var plugin = BloodlinkPlugin.Instance;
            bool sandboxOwned = plugin != null && plugin.ItemSync.AllowsExternalForce(body);
            if (!sandboxOwned && !SimpleBody(body)) return;
            // Acceptance needs a non-kinematic body, a resulting velocity within AcceptableForce's
            // bound, and the sender within 600 units of the body's centre of mass.
            bool accepted = !body.isKinematic && AcceptableForce(body, request)
                && (player.Position - body.worldCenterOfMass).sqrMagnitude <= 600f * 600f;
            if (request.Action == Networking.PropForceAction.AtPoint)
            {
                // Reject application points far from the body's bounds.  This
                // is a cheap plausibility envelope, not an anti-cheat model.
                Vector3 surface = body.ClosestPointOnBounds(request.Point);
                if ((surface - request.Point).sqrMagnitude > 8f * 8f) accepted = false;
            }
            if (!accepted)
            {
                // The reply's controlled flag tells whether the host owns the body, so the guest's
                // LearnPhysicsState either keeps host ownership or releases its optimistic claim.
                if (!sandboxOwned) SendPhysicsPose(body, n, sender, ownedPhysics.ContainsKey(body));
                return;
            }
            if (!sandboxOwned) Claim(body, true);
            // The Velocity action overwrites the body's velocity rather than adding to it.
            switch (request.Action)
            {
                case Networking.PropForceAction.Add: body.AddForce(request.Value, request.Mode); break;
                case Networking.PropForceAction.AtPoint:
                    body.AddForceAtPosition(request.Value, request.Point, request.Mode); break;
                case Networking.PropForceAction.Velocity: body.velocity = request.Value; break;
            }
        }

        /// <summary>
        /// Converts the request into the velocity change it would cause in one physics step and
        /// bounds the result. Example: Impulse (0,50,0) on mass 10 gives (0,5,0); Force (0,50,0) on
        /// mass 10 with fixedDeltaTime 0.02 gives (0,0.1,0); either is added to the current
        /// velocity before the 1000 check. A Velocity request is checked as given.
        /// </summary>
        private static bool AcceptableForce(Rigidbody body, Networking.PropForceRequest request)
        {
            Vector3 deltaV = request.Value;
            if (request.Action == Networking.PropForceAction.Velocity)
                return Networking.PropForceCodec.ValidVector(deltaV, 1000f);
            if (request.Mode == ForceMode.Force || request.Mode == ForceMode.Impulse)
            {
                float mass = body.mass;
                // A non-finite or non-positive mass rejects the request, which also rules out
                // dividing by zero.
                if (float.IsNaN(mass) || float.IsInfinity(mass) || mass <= 0f) return false;
                deltaV /= mass;
            }
            if (request.Mode == ForceMode.Force || request.Mode == ForceMode.Acceleration)
                deltaV *= Time.fixedDeltaTime;
            return Networking.PropForceCodec.ValidVector(body.velocity + deltaV, 1000f);
        }

        /// <summary>
        /// Restores every kinematic flag the network changed before forgetting owned bodies, so no
        /// body stays frozen after a disconnect or scene change.
        /// </summary>
        private void ResetPhysics()
        {
            foreach (var e in ownedPhysics.Values)
                if (e.Body != null && e.KinematicApplied) e.Body.isKinematic = e.OriginalKinematic;
            ownedPhysics.Clear();
            bodyEligibility.Clear();
            physicsWork.Clear();
            forceSequences.Clear(); forceRate.Clear(); forceSequence = 0;
            physicsBudgetCursor = 0;
            nextPhysicsTick = 0;
        }

        /// <summary>
        /// Builds a fresh Pose state with a new sequence and OwnerId 1, leaving the revision to the
        /// caller. Kinematic bodies report zero velocities, and BodyKinematic is set only when the
        /// host controls the body.
        /// </summary>
        private SceneObjectState PhysicsPose(Rigidbody body, bool controlled)
        {
            if (!SceneObjectIdentity.TryBuild(body, out string scene, out string path, out byte index)) return null;
            NextSequence();
            return new SceneObjectState
            {
                Sequence = sequence, OwnerId = 1,
                Operation = SceneObjectOperation.Pose, Scene = scene, Path = path,
                Position = body.position, Rotation = body.rotation,
                Velocity = body.isKinematic ? Vector3.zero : body.velocity,
                AngularVelocity = body.isKinematic ? Vector3.zero : body.angularVelocity,
                Active = body.gameObject.activeSelf,
                HostPhysics = controlled, BodyKinematic = controlled && body.isKinematic,
            };
        }

        /// <summary>
        /// Sends one pose to a single player under a new revision without storing it in states.
        /// </summary>
        private void SendPhysicsPose(Rigidbody body, Networking.NetworkService n, uint recipient, bool controlled)
        {
            var state = PhysicsPose(body, controlled);
            if (state == null) return;
            state.Revision = ++revision == 0 ? ++revision : revision;
            byte[] payload;
            try { payload = Networking.SceneObjectStateCodec.Encode(state); }
            catch (System.IO.InvalidDataException e)
            {
                // An encode failure is logged once, and only for bodies in ownedPhysics.
                if (ownedPhysics.TryGetValue(body, out var entry)) WarnInvalidPose(entry, e);
                return;
            }
            n.SendToPlayer(recipient, Networking.MessageType.SceneObjectState, payload);
        }

        /// <summary>
        /// Guest side: a HostPhysics pose claims the body as confirmed and imposes the host's
        /// kinematic flag. Any other pose releases an existing claim and restores the original
        /// flag. KinematicApplied records that such a restore is owed.
        /// </summary>
        private void LearnPhysicsState(Rigidbody body, SceneObjectState state)
        {
            if (!state.HostPhysics)
            {
                if (ownedPhysics.TryGetValue(body, out var e))
                {
                    if (e.KinematicApplied) body.isKinematic = e.OriginalKinematic;
                    ownedPhysics.Remove(body);
                }
                return;
            }
            var entry = Claim(body, true);
            if (entry == null) return;
            entry.KinematicApplied = true;
            body.isKinematic = state.BodyKinematic;
        }

        /// <summary>
        /// Runs every 50 ms and visits at most 32 owned bodies per tick in rotation. Example: with
        /// 50 entries and cursor 40, it visits entries 40 to 49 and then 0 to 21, leaving the
        /// cursor at 22. Guests only expire stale claims, while the host re-checks eligibility and
        /// broadcasts poses.
        /// </summary>
        private void UpdatePhysics(Networking.NetworkService n)
        {
            if (n is null || !n.IsConnected)
            {
                if (ownedPhysics.Count > 0 || bodyEligibility.Count > 0) ResetPhysics();
                return;
            }
            if (!PhysicsReady(n) || Time.unscaledTime < nextPhysicsTick) return;
            nextPhysicsTick = Time.unscaledTime + 0.05f;
            // A snapshot of the entries, so removing from ownedPhysics inside the loop does not
            // disturb the iteration.
            physicsWork.Clear();
            physicsWork.AddRange(ownedPhysics.Values);
            if (physicsWork.Count == 0) return;
            int total = physicsWork.Count;
            int budget = Math.Min(32, total);
            for (int step = 0; step < budget; step++)
            {
                var entry = physicsWork[(physicsBudgetCursor + step) % total];
                var body = entry.Body;
                // The entry of a destroyed body is removed.
                if (body == null) { ownedPhysics.Remove(body); continue; }
                if (!n.IsHost)
                {
                    // An unconfirmed optimistic claim expires after a second.
                    if (!entry.Confirmed && Time.unscaledTime - entry.FirstClaim > 1.0f) ownedPhysics.Remove(body);
                    continue;
                }
                bool eligible = true;
                // Eligibility is re-checked at most once per second per entry; between checks the
                // body is treated as eligible.
                if (Time.unscaledTime >= entry.CheckAt) { entry.CheckAt = Time.unscaledTime + 1.0f; eligible = SimpleBody(body); }
                if (!eligible)
                {
                    // A body that stops qualifying gets one last reliable pose with HostPhysics
                    // false, which makes guests release it, before the host stops owning it.
                    var ordinary = PhysicsPose(body, false);
                    if (ordinary is not null)
                        try
                        {
                            Commit(ordinary, n);
                        }
                        catch (System.IO.InvalidDataException e)
                        {
                            WarnInvalidPose(entry, e);
                        }
                    ownedPhysics.Remove(body);
                    continue;
                }
                if (!body.gameObject.activeInHierarchy) continue;
                var pose = PhysicsPose(body, true);
                if (pose is null) continue;
                // Resends when the pose passes the PhysicsPoseChanged thresholds or a second has
                // passed. The first pose goes out reliably through Commit so guests learn
                // ownership, and later ones go through CommitPose.
                if (entry.Last == null || PhysicsPoseChanged(entry.Last, pose)
                    || Time.unscaledTime - entry.LastSent >= 1.0f)
                {
                    try
                    {
                        if (entry.Last == null) Commit(pose, n);
                        else CommitPose(pose, n);
                        // Last and LastSent advance only after a successful commit, so a failed
                        // encode is retried on the next tick.
                        entry.Last = pose;
                        entry.LastSent = Time.unscaledTime;
                    }
                    catch (System.IO.InvalidDataException e)
                    {
                        WarnInvalidPose(entry, e);
                    }
                }
            }
            physicsBudgetCursor = (physicsBudgetCursor + budget) % total;
        }

        /// <summary>
        /// Logs at most once per entry, however many encodes fail.
        /// </summary>
        private static void WarnInvalidPose(PhysicsEntry entry, System.IO.InvalidDataException error)
        {
            if (entry.InvalidWarned) return;
            entry.InvalidWarned = true;
            UnityEngine.Debug.LogWarning("Bloodlink invalid prop pose: " + entry.Path + ": " + error.Message);
        }

        /// <summary>
        /// Thresholds: 2 cm of position, 1 degree of rotation, 0.1 units per second of linear or
        /// angular velocity, or a kinematic flag change.
        /// </summary>
        private static bool PhysicsPoseChanged(SceneObjectState a, SceneObjectState b)
        {
            return (a.Position - b.Position).sqrMagnitude > 0.02f * 0.02f
                || Quaternion.Angle(a.Rotation, b.Rotation) > 1f
                || (a.Velocity - b.Velocity).sqrMagnitude > 0.1f * 0.1f
                || (a.AngularVelocity - b.AngularVelocity).sqrMagnitude > 0.1f * 0.1f
                || a.BodyKinematic != b.BodyKinematic;
        }

        // Depth >= 1 distinguishes capture-time hooks fired by host/local code
        // from native hooks fired while this patch is applying a peer command.
        private static int applyDepth;
        /// <summary>
        /// Static, so every hook sees the depth through IsApplyingRemote; Capture,
        /// CaptureComponent, CommitLocal and RouteForce bail out while it is positive.
        /// </summary>
        internal static bool IsApplyingRemote => applyDepth > 0;

        public string Diagnostics =>
            $"scene objects: states={states.Count}, deferred={deferredStates.Count}, tracked={lifecycleObjects.Count}, bodies={physicsBodies.Count}";

        /// <summary>
        /// Clears every map, counter and timer, including physics ownership and the static apply
        /// depth, then restarts discovery.
        /// </summary>
        public void Reset()
        {
            ResetPhysics();
            states.Clear(); appliedRevisions.Clear(); lastLocalPoses.Clear(); deferredStates.Clear();
            lifecycleByKey.Clear(); lifecycleObjects.Clear(); physicsBodies.Clear(); knownInstanceIds.Clear();
            destroyedObjects.Clear(); senderLastAction.Clear();
            requestSequences.Clear();
            receipts.Clear();
            sequence = revision = 0;
            poseCursor = 0; lifecycleCursor = -1;
            nextLifecycleScan = nextPoseUpdate = nextDiscoveryAt = nextDeferredRetryAt = 0f;
            applyDepth = 0;
            PrimeScene();
        }

        internal void OnSceneChanged()
        {
            // Baselines are scene-relative.  Clear map state so two scenes'
            // objects are never interleaved.
            Reset();
        }

        /// <summary>
        /// Makes the next Update restart discovery at once.
        /// </summary>
        internal void InvalidateDiscovery() { nextDiscoveryAt = 0f; }

        // Drops the tracked set and restarts discovery for the current scene.
        internal void PrimeScene()
        {
            lifecycleByKey.Clear(); lifecycleObjects.Clear(); physicsBodies.Clear(); knownInstanceIds.Clear();
            lifecycleCursor = -1;
            DiscoverSceneObjects();
        }

        /// <summary>
        /// Matches simple type names; a component with one of these names on the target or any
        /// ancestor marks it as a mechanism in ShouldTrack.
        /// </summary>
        private static bool IsTrackedComponentName(string name) =>
            name == "Breakable" || name == "Glass" || name == "ItemIdentifier"
            || name == "WeaponPickUp" || name == "AltPickUp" || name == "Bonus"
            || name == "Skull" || name == "Door" || name == "CheckPoint"
            || name == "ActivateArena" || name == "ActivateNextWave"
            || name == "ItemPlaceZone" || name == "ItemTrigger"
            || name == "BreakOnImpact" || name == "DualWieldPickup"
            || name == "ClashModePickup" || name == "BaitItem" || name == "TeleportItem";

        /// <summary>
        /// Exclusions come first: no valid scene, the persistent scene, checkpoint backups, locally
        /// culled objects, room roots, pickups, projectiles and similar, gore zones and players.
        /// The ancestor walk then both rejects objects and detects mechanism components.
        /// </summary>
        internal static bool ShouldTrack(GameObject target)
        {
            if (target == null || !target.scene.IsValid() || target.scene.name == "DontDestroyOnLoad")
                return false;
            if (SceneObjectIdentity.IsCheckpointBackup(target.transform))
                return false;
            if (LocalViewCulling.OwnsObject(target)) return false;
            // Room objects are driven by RoomStreaming's explicit exact apply.
            if (RoomStreaming.IsRoomRoot(target)) return false;
            // Weapon and alt pickups do their own multiplayer handoffs.
            if (target.GetComponentInParent<WeaponPickUp>(true) is not null
                || target.GetComponentInParent<AltPickUp>(true) is not null) return false;
            // Projectiles, coins, and similar objects have dedicated or
            // intentionally local lifecycles.
            if (target.GetComponent<Projectile>() is not null
                || target.GetComponent<Nail>() is not null
                || target.GetComponent<Coin>() is not null
                || target.GetComponent<Grenade>() is not null
                || target.GetComponent<Explosion>() is not null
                || target.GetComponent<ChessPiece>() is not null
                || target.GetComponent<ChessManager>() is not null) return false;
            if (target.GetComponentInChildren<GoreZone>(true) is not null) return false;
            if (target.GetComponentInChildren<NewMovement>(true) is not null
                || target.GetComponentInChildren<Players.RemotePlayerVisual>(true) is not null) return false;
            // Only a non-kinematic body on the target itself counts as dynamic state.
            bool bodied = target.GetComponent<Rigidbody>() != null && !target.GetComponent<Rigidbody>().isKinematic;
            bool mechanism = false;
            for (Transform current = target.transform; current != null; current = current.parent)
            {
                // Runtime clones are tracked only once they have a primed identity.
                if (current.name.EndsWith("(Clone)", StringComparison.Ordinal)
                    && !SceneObjectIdentity.HasPrimedIdentity(current)) return false;
                foreach (var component in current.GetComponents<Component>())
                {
                    if (component == null) continue;
                    string componentName = component.GetType().Name;
                    // Any component name containing "Projectile" or "Bullet", in any letter case,
                    // excludes the whole object.
                    if (componentName == "EnemyIdentifier"
                        || componentName == "NewMovement"
                        || componentName == "Canvas"
                        || componentName == "RemotePlayerVisual"
                        || componentName == "Coin"
                        || componentName == "ChessPiece"
                        || componentName == "ChessManager"
                        || componentName.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0
                        || componentName.IndexOf("Bullet", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    if (IsTrackedComponentName(componentName)) mechanism = true;
                }
            }
            // Without a mechanism component or a dynamic body, only primed
            // objects with a collider or renderer are perceptible state.
            return mechanism || bodied || (SceneObjectIdentity.HasPrimedIdentity(target.transform)
                      && (target.GetComponentInChildren<Collider>(true) != null
                          || target.GetComponentInChildren<Renderer>(true) != null));
        }

        /// <summary>
        /// Returns null, meaning nothing to share, while a remote state is being applied, while a
        /// scene load is pending, or for untracked objects.
        /// </summary>
        internal SceneObjectState Capture(GameObject target, SceneObjectOperation operation, bool active, float delay = 0f)
        {
            if (IsApplyingRemote || !string.IsNullOrEmpty(SceneHelper.PendingScene)
                || !ShouldTrack(target))
                return null;
            return CaptureKnown(target, operation, active, delay);
        }

        /// <summary>
        /// Skips the tracking checks and is used for objects already known to be tracked and for
        /// the baseline; sequence, owner and revision are left to whoever commits the state.
        /// </summary>
        private static SceneObjectState CaptureKnown(GameObject target, SceneObjectOperation operation, bool active, float delay = 0f)
        {
            if (target == null || !target.scene.IsValid()) return null;
            if (!SceneObjectIdentity.TryBuildPath(target.transform, out string path)) return null;
            var body = target.GetComponent<Rigidbody>();
            return new SceneObjectState
            {
                Operation = operation, Scene = target.scene.name, Path = path,
                Position = target.transform.position, Rotation = target.transform.rotation,
                Velocity = body != null ? body.velocity : Vector3.zero,
                Active = active, Delay = delay,
            };
        }

        internal SceneObjectState CaptureComponent(Component target, float delay = 0f)
        {
            if (target == null || IsApplyingRemote || !string.IsNullOrEmpty(SceneHelper.PendingScene)
                || !ShouldTrack(target.gameObject)) return null;
            // A component is identified by its position among components of its type on the same
            // object; an index above 255 or a missing path yields null.
            int index = Array.IndexOf(target.GetComponents(target.GetType()), target);
            if (index < 0 || index > byte.MaxValue
                || !SceneObjectIdentity.TryBuildPath(target.transform, out string path)) return null;
            var body = target.GetComponent<Rigidbody>();
            return new SceneObjectState
            {
                Operation = SceneObjectOperation.Destroy,
                Scene = target.gameObject.scene.name,
                Path = path,
                ComponentType = target.GetType().FullName,
                ComponentIndex = (byte)index,
                Position = target.transform.position,
                Rotation = target.transform.rotation,
                Velocity = body != null ? body.velocity : Vector3.zero,
                Delay = delay,
            };
        }

        /// <summary>
        /// Stamps a local change with the next sequence and the local player as owner. The host
        /// commits it at once, while a guest sends it as a request and sees the outcome in the
        /// broadcast. Destroys and activations are recorded locally first, so the lifecycle scan
        /// does not report them again.
        /// </summary>
        internal void CommitLocal(SceneObjectState state, Networking.NetworkService network)
        {
            if (state == null || network == null || !network.IsConnected || IsApplyingRemote) return;
            if (state.Operation == SceneObjectOperation.Destroy) destroyedObjects.Add(Key(state));
            else if (state.Operation == SceneObjectOperation.SetActive) UpdateTrackedLifecycle(state);
            NextSequence();
            state.Sequence = sequence;
            state.OwnerId = network.LocalPlayerId;
            if (network.IsHost) Commit(state, network);
            else network.SendToHost(Networking.MessageType.SceneObjectRequest, Networking.SceneObjectStateCodec.Encode(state));
        }

        /// <summary>
        /// Host side: validates a guest's request, applies it natively and then commits and
        /// broadcasts it.
        /// </summary>
        internal void HandleRequest(uint sender, byte[] payload, Networking.NetworkService network)
        {
            if (network is null || !network.IsHost || !network.Players.ContainsKey(sender)) return;
            var request = Networking.SceneObjectStateCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(request.Scene)) return;
            // A revision and host physics flags are host-owned; a guest never sets them.
            if (request.Revision != 0 || request.HostPhysics || request.BodyKinematic) return;
            if (request.Operation == SceneObjectOperation.Pose)
            {
                HandlePoseRequest(sender, request, network);
                return;
            }
            // A retry replays the retained bytes instead of drawing a new revision.
            if (receipts.TryGet(sender, request.Sequence, out var retained))
            {
                network.SendToPlayer(sender, Networking.MessageType.SceneObjectState, retained);
                return;
            }
            // At most one accepted world action per sender per 15 ms.
            float now = Time.unscaledTime;
            if (senderLastAction.TryGetValue(sender, out var last) && now - last < 0.015f) return;
            if (!requestSequences.TryAccept(sender, request.Sequence)) return;
            senderLastAction[sender] = now;
            // The target resolves by path with index 0, and the sender must be alive and within
            // 600 units of it.
            var player = network.Players[sender];
            var target = SceneObjectIdentity.Resolve<Transform>(request.Scene, request.Path, 0);
            if (player == null || target == null || !ShouldTrack(target.gameObject) || (player.MovementFlags & PlayerMovementFlags.Dead) != 0
                || (player.Position - target.position).sqrMagnitude > 600f * 600f) return;
            request.OwnerId = sender;
            ApplyNative(target.gameObject, request);
            // The broadcast bytes are recorded against the sender's sequence so that retries
            // receive them unchanged.
            receipts.Record(sender, request.Sequence, Commit(request, network));
        }

        /// <summary>
        /// Pose requests have their own 10 ms rate slot and a 35 unit reach, checked both from the
        /// player to the object and from the object to the requested position.
        /// </summary>
        private void HandlePoseRequest(uint sender, SceneObjectState request, Networking.NetworkService network)
        {
            if (!PhysicsReady(network) || !network.HasFreshPlayerSnapshot(sender, 0.75f)
                || !SceneLoadPatch.CanDriveMechanisms(sender) || !requestSequences.TryAccept(sender, request.Sequence)) return;
            float now = Time.unscaledTime;

            if (senderLastAction.TryGetValue(sender | 0x80000000, out var lastPose)
                && now - lastPose < 0.010f) return;
            senderLastAction[sender | 0x80000000] = now;
            var player = network.Players[sender];
            var target = SceneObjectIdentity.Resolve<Transform>(request.Scene, request.Path, 0);
            if (player is null || target == null || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0
                || (player.Position - target.position).sqrMagnitude > 35f * 35f) return;
            var body = target.GetComponent<Rigidbody>();
            // Simple props are host-owned: claim them and answer with the host's pose.
            if (body != null && SimpleBody(body))
            {
                Claim(body, true);
                SendPhysicsPose(body, network, sender, true);
                return;
            }
            // Other dynamic props accept the sender's pose only when they are
            // known, unowned, free of moving supports, and plausibly close.
            if (body == null || ownedPhysics.ContainsKey(body) || body.GetComponentInParent<Train.Tram>(true) != null
                || (request.Position - body.position).sqrMagnitude > 35f * 35f
                || request.Velocity.sqrMagnitude > 1.0e6f || request.AngularVelocity.sqrMagnitude > 1.0e6f
                || (BloodlinkPlugin.Instance != null && BloodlinkPlugin.Instance.ItemSync.OwnsBody(body))
                || body.GetComponentInParent<MovingPlatform>() != null
                || body.GetComponentInParent<Elevator>() != null
                || body.GetComponentInChildren<TerribleTasteBook>(true) != null
                || !knownInstanceIds.Contains(body.GetInstanceID())) return;
            // An accepted guest pose is applied on the host and broadcast unreliably, and no
            // receipt is kept for it.
            request.OwnerId = sender;
            ApplyNative(target.gameObject, request);
            CommitPose(request, network);
        }

        // Commits the authoritative host revision and returns the exact frozen
        // bytes broadcast to every guest.
        private byte[] Commit(SceneObjectState state, Networking.NetworkService network)
        {
            // The revision skips zero because Receive treats zero as unset. Encoding runs before
            // any map is updated, so an InvalidDataException leaves states untouched for the
            // caller to catch.
            state.Revision = ++revision == 0 ? ++revision : revision;
            byte[] payload = Networking.SceneObjectStateCodec.Encode(state);
            states[Key(state)] = state;
            if (state.Operation == SceneObjectOperation.Destroy) destroyedObjects.Add(Key(state));
            else if (state.Operation == SceneObjectOperation.SetActive) UpdateTrackedLifecycle(state);
            network.BroadcastReliable(Networking.MessageType.SceneObjectState, payload);
            return payload;
        }

        /// <summary>
        /// Guest side: applies a host state only if it is for the current scene and newer than
        /// anything applied or deferred under the same key.
        /// </summary>
        internal void Receive(byte[] payload, Networking.NetworkService network)
        {
            if (network is null || network.IsHost) return;
            var state = Networking.SceneObjectStateCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene) || state.Revision == 0) return;
            string key = Key(state);
            // The comparison survives wraparound because the difference is read as signed.
            // Example: applied 5, incoming 3 gives 0xFFFFFFFE, which is -2 as int, so it is
            // ignored; incoming 2 after applied 0xFFFFFFFE gives 4, so it is applied.
            if (appliedRevisions.TryGetValue(key, out uint applied) && (int)(state.Revision - applied) <= 0) return;
            // A state older than the deferred one is dropped; an equal or newer one replaces it.
            if (deferredStates.TryGetValue(key, out var pending) && (int)(state.Revision - pending.State.Revision) < 0) return;
            states[key] = state;
            // Until the scene snapshot is synced, every state is deferred for up to 30 seconds.
            if (!network.SceneSnapshotSyncReady)
            {
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30.0f };
                return;
            }
            var target = SceneObjectIdentity.Resolve<Transform>(state.Scene, state.Path, 0);
            if (target == null)
            {
                // The object may appear later; retain the state and retry.
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30.0f };
                return;
            }
            try
            {
                ApplyNative(target.gameObject, state);
                // appliedRevisions advances only after a successful apply.
                appliedRevisions[key] = state.Revision;
                deferredStates.Remove(key);
            }
            catch (Exception e)
            {
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30.0f };
                UnityEngine.Debug.LogWarning("Bloodlink scene-state apply deferred for " + state.Path + ": " + e.Message);
            }
        }

        private void CommitPose(SceneObjectState state, Networking.NetworkService network)
        {
            // Pose is not a lifecycle transition; it goes out unreliably.
            state.Revision = ++revision == 0 ? ++revision : revision;
            byte[] payload = Networking.SceneObjectStateCodec.Encode(state);
            // Stored under the pose key, so a late joiner receives the latest pose.
            states[Key(state)] = state;
            network.BroadcastUnreliable(Networking.MessageType.SceneObjectState, payload);
        }

        /// <summary>
        /// The physics pass runs even when disconnected so it can reset ownership. Deferred retries
        /// run before discovery and scanning, and both discovery and lifecycle scanning wait for
        /// snapshot sync.
        /// </summary>
        internal void Update(Networking.NetworkService network)
        {
            UpdatePhysics(network);
            if (network is null || !network.IsConnected)
            {
                return;
            }
            if (network.IsHost && network.Players.Count <= 1)
            {
                // Nothing to send while alone; the baseline covers the next guest.
                nextDiscoveryAt = 0f;
                nextLifecycleScan = 0f;
                nextPoseUpdate = 0f;
                return;
            }
            float now = Time.unscaledTime;
            // Deferred retries run at most every 200 ms, over a copy of the keys because entries
            // are removed during the loop.
            if (network.SceneSnapshotSyncReady && now >= nextDeferredRetryAt
                && deferredStates.Count > 0)
            {
                nextDeferredRetryAt = now + 0.2f;
                var pending = new List<string>(deferredStates.Keys);
                for (int i = 0; i < pending.Count; i++)
                {
                    string key = pending[i];
                    if (!deferredStates.TryGetValue(key, out var deferred)) continue;
                    // Drop expired entries and entries from another scene.
                    if (now >= deferred.ExpiresAt || !SceneObjectIdentity.IsCurrentScene(deferred.State.Scene)) { deferredStates.Remove(key); continue; }
                    var target = SceneObjectIdentity.Resolve<Transform>(deferred.State.Scene, deferred.State.Path, 0);
                    if (target == null) continue;
                    try
                    {
                        ApplyNative(target.gameObject, deferred.State);
                        appliedRevisions[key] = deferred.State.Revision;
                        deferredStates.Remove(key);
                    }
                    catch (Exception e)
                    {
                        // Keep failed entries retriable until they expire.
                        UnityEngine.Debug.LogWarning("Bloodlink deferred scene-state apply failed for " + deferred.State.Path + ": " + e.Message);
                    }
                }
            }
            if (!network.SceneSnapshotSyncReady) return;
            if (now >= nextDiscoveryAt) DiscoverSceneObjects();
            PumpDiscovery();
            if (now >= nextLifecycleScan)
            {
                // A new scan pass starts from the last entry.
                if (lifecycleCursor < 0) lifecycleCursor = lifecycleObjects.Count - 1;
                ScanLifecycleStates(network);
                // An unfinished pass continues on the next frame; a finished one waits 100 ms.
                nextLifecycleScan = lifecycleCursor < 0 ? now + 0.1f : now;
            }
            // Ordinary unowned dynamic bodies reuse this heartbeat; physics owners do not.
            if (now < nextPoseUpdate || physicsBodies.Count == 0) return;
            nextPoseUpdate = now + 0.2f;
            // The heartbeat runs every 200 ms, checks up to 64 bodies and sends up to 8 poses,
            // starting where the previous pass stopped. Example: with 100 bodies, start 90 and all
            // 64 checked, the next pass starts at (90 + 64) % 100 = 54.
            int start = poseCursor % physicsBodies.Count;
            int checkedCount = 0, sent = 0;
            while (checkedCount < Math.Min(64, physicsBodies.Count)
                && sent < 8)
            {
                var body = physicsBodies[(start + checkedCount) % physicsBodies.Count];
                checkedCount++;
                if (body == null || !body.gameObject.scene.IsValid()
                    || !SceneObjectIdentity.IsCurrentScene(body.gameObject.scene.name)
                    || !body.gameObject.activeInHierarchy
                    || body.isKinematic || ownedPhysics.ContainsKey(body)
                    || body.GetComponentInParent<Train.Tram>(true) is not null) continue;
                // Bodies owned by item sync are never posed here.
                if (BloodlinkPlugin.Instance != null && BloodlinkPlugin.Instance.ItemSync.OwnsBody(body)) continue;
                if (network.IsHost && PhysicsReady(network) && SimpleBody(body))
                {
                    // Ordinary Unity physics drives the host's copy. Own it so
                    // its complete pose/velocity is sampled by the physics pass.
                    Claim(body, true);
                    continue;
                }
                // Picked-up items are not posed.
                var itemIdentity = body.GetComponent<ItemIdentifier>();
                if (itemIdentity != null && itemIdentity.pickedUp) continue;
                if (!SceneObjectIdentity.TryBuildPath(body.transform, out string path)) continue;
                // Uses the same format Key produces for a Pose state without a component, so it
                // matches entries in states.
                string dedupe = body.gameObject.scene.name + "|" + path + "|pose";
                var state = new SceneObjectState
                {
                    Operation = SceneObjectOperation.Pose, Scene = body.gameObject.scene.name, Path = path,
                    Position = body.position, Rotation = body.rotation, Velocity = body.velocity,
                    AngularVelocity = body.angularVelocity, Active = true,
                };
                if (network.IsHost)
                {
                    // The host commits only when the pose differs from the retained one by the
                    // PoseChanged thresholds.
                    if (network.Players.Count > 1 && (!states.TryGetValue(dedupe, out var currentPose)
                        || PoseChanged(currentPose, state)))
                    {
                        state.OwnerId = network.LocalPlayerId;
                        NextSequence();
                        state.Sequence = sequence;
                        CommitPose(state, network);
                        sent++;
                    }
                }
                else
                {
                    // Guests send only real changes, not a stationary pose.
                    if (!lastLocalPoses.TryGetValue(dedupe, out var current)
                        || PoseChanged(current, state))
                    {
                        state.OwnerId = network.LocalPlayerId;
                        NextSequence();
                        state.Sequence = sequence;
                        if (network.SendToHost(Networking.MessageType.SceneObjectRequest, Networking.SceneObjectStateCodec.Encode(state)))
                        {
                            // Remembered only when sending succeeded, so a failed send is retried
                            // on the next heartbeat.
                            lastLocalPoses[dedupe] = state;
                            sent++;
                        }
                    }
                }
            }
            poseCursor = (start + Math.Max(checkedCount, 1)) % physicsBodies.Count;
        }

        /// <summary>
        /// Uses coarser thresholds than PhysicsPoseChanged: 20 cm of position, 7 degrees of
        /// rotation, 1 unit per second of linear or angular velocity, or a change in either host
        /// flag.
        /// </summary>
        private static bool PoseChanged(SceneObjectState a, SceneObjectState b)
        {
            return a.HostPhysics != b.HostPhysics || a.BodyKinematic != b.BodyKinematic
                || (a.Position - b.Position).sqrMagnitude >= 0.2f * 0.2f
                || (a.AngularVelocity - b.AngularVelocity).sqrMagnitude >= 1f
                || Quaternion.Angle(a.Rotation, b.Rotation) >= 7f
                || (a.Velocity - b.Velocity).sqrMagnitude >= 1f;
        }


        /// <summary>
        /// Walks entries from the cursor downward, so RemoveAt on the current index never shifts an
        /// entry still to be visited. Each call handles at most 2048 entries and, after the first
        /// 16, stops once 1.5 ms have elapsed.
        /// </summary>
        private void ScanLifecycleStates(Networking.NetworkService network)
        {
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            // Each pass is bounded by a work count and a time slice.
            for (int work = 0; lifecycleCursor >= 0
                && work < 2048
                && !DiscoveryBudgetExpired(started, work); work++)
            {
                int index = lifecycleCursor--;
                var entry = lifecycleObjects[index];
                if (entry.Target == null)
                {
                    // A tracked object that vanished without a recorded destroy
                    // is reported as destroyed once.
                    if (!destroyedObjects.Contains(Key(entry.Last)))
                    {
                        var last = entry.Last;
                        CommitLocal(new SceneObjectState
                        {
                            Operation = SceneObjectOperation.Destroy, Scene = last.Scene, Path = last.Path,
                            Position = last.Position, Rotation = last.Rotation, Active = false,
                        }, network);
                    }
                    // After reporting, the entry and its instance ID are forgotten, so a later
                    // discovery can track a replacement object.
                    lifecycleByKey.Remove(Key(entry.Last));
                    knownInstanceIds.Remove(entry.InstanceId);
                    lifecycleObjects.RemoveAt(index);
                    continue;
                }
                bool active = entry.Target.activeSelf;
                if (RoomStreaming.IsRoomRoot(entry.Target))
                {
                    // Room activation is local presentation, not a transition.
                    entry.Last.Active = active;
                    continue;
                }
                // A difference from the last recorded activation is reported as a local SetActive;
                // ApplyNative and ObserveAuthoritativeLifecycle update Last first, so remote
                // changes are not echoed back.
                if (entry.Last.Active != active)
                {
                    var state = CaptureKnown(entry.Target, SceneObjectOperation.SetActive, active);
                    if (state is not null)
                    {
                        entry.Last = state;
                        CommitLocal(state, network);
                    }
                }
            }
        }

        /// <summary>
        /// Only resets discovery state, and PumpDiscovery does the work over later frames;
        /// knownInstanceIds is not cleared here, so a repeat pass adds only new objects.
        /// </summary>
        private void DiscoverSceneObjects()
        {
            // Discovery restarts every 30 seconds and runs in bounded slices.
            nextDiscoveryAt = Time.unscaledTime + 30f;
            discoverySeen.Clear();
            discoveryPending.Clear();
            discoveryComponents = null;
            discoveryStage = 0;
            discoveryCursor = 0;
        }

        // One component type per discovery stage; stage 20 collects dynamic bodies.
        private static Component[] DiscoverComponents(int stage) => stage switch
        {
            0 => SceneQuery.Find<Breakable>(true),
            1 => SceneQuery.Find<Glass>(true),
            2 => SceneQuery.Find<ItemIdentifier>(true),
            3 => SceneQuery.Find<WeaponPickUp>(true),
            4 => SceneQuery.Find<AltPickUp>(true),
            5 => SceneQuery.Find<Bonus>(true),
            6 => SceneQuery.Find<Skull>(true),
            7 => SceneQuery.Find<Door>(true),
            8 => SceneQuery.Find<CheckPoint>(true),
            9 => SceneQuery.Find<ActivateArena>(true),
            10 => SceneQuery.Find<ActivateNextWave>(true),
            11 => SceneQuery.Find<ItemPlaceZone>(true),
            12 => SceneQuery.Find<ItemTrigger>(true),
            13 => SceneQuery.Find<BreakOnImpact>(true),
            14 => SceneQuery.Find<DualWieldPickup>(true),
            15 => SceneQuery.Find<ClashModePickup>(true),
            16 => SceneQuery.Find<BaitItem>(true),
            17 => SceneQuery.Find<TeleportItem>(true),
            18 => System.Array.Empty<Component>(),
            19 => System.Array.Empty<Component>(),
            20 => SceneQuery.Find<Rigidbody>(true),
            _ => System.Array.Empty<Component>(),
        };

        /// <summary>
        /// Returns true once at least 16 items were processed and 1.5 ms have passed since started;
        /// Stopwatch ticks are converted to milliseconds by 1000 / Frequency.
        /// </summary>
        private static bool DiscoveryBudgetExpired(long started, int work) =>
            work >= 16
            && (System.Diagnostics.Stopwatch.GetTimestamp() - started)
               * (1000.0 / System.Diagnostics.Stopwatch.Frequency)
               >= 1.5;

        /// <summary>
        /// Each call handles at most 128 items, draining queued objects first and then the current
        /// stage's components. A stage ends when its array is exhausted and the queue is empty;
        /// after stage 20 discovery goes idle.
        /// </summary>
        private void PumpDiscovery()
        {
            if (discoveryStage < 0) return;
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // Each stage's components are fetched once and kept across calls until the stage ends.
            discoveryComponents ??= DiscoverComponents(discoveryStage);
            int processed = 0;
            while (discoveryPending.Count > 0
                && processed < 128
                && !DiscoveryBudgetExpired(started, processed))
            {
                AddTrackedObject(discoveryPending.Dequeue()); processed++;
            }
            while (discoveryCursor < discoveryComponents.Length
                && processed < 128
                && !DiscoveryBudgetExpired(started, processed))
            {
                var component = discoveryComponents[discoveryCursor++]; processed++;
                // Components from other loaded scenes are skipped.
                if (component == null || !SceneObjectIdentity.IsCurrentScene(component.gameObject.scene.name))
                    continue;
                if (discoveryStage == 20)
                {
                    // Free dynamic bodies only; bodies on moving supports,
                    // trams, and special props are excluded.
                    var body = component as Rigidbody;
                    // Stage 20 adds bodies straight to physicsBodies instead of making lifecycle
                    // entries; the final Add doubles as the duplicate check.
                    if (body == null || !SceneObjectIdentity.HasPrimedIdentity(body.transform)
                        || knownInstanceIds.Contains(body.GetInstanceID())
                        || body.GetComponentInParent<MovingPlatform>() is not null
                        || body.GetComponentInParent<Elevator>() is not null
                        || body.GetComponentInParent<Train.Tram>(true) is not null
                        || body.GetComponentInChildren<TerribleTasteBook>(true) is not null
                        || !ShouldTrack(body.gameObject)
                        || !knownInstanceIds.Add(body.GetInstanceID())) continue;
                    physicsBodies.Add(body);
                    continue;
                }
                // Each component queues itself and its primed ancestors up to a room root, so
                // parents of mechanisms are tracked too. Reaching an object already seen in this
                // pass ends the walk, because that object's ancestors were queued when it was
                // first seen.
                for (Transform current = component.transform; current != null; current = current.parent)
                {
                    if (RoomStreaming.IsRoomRoot(current.gameObject)) break;
                    // Unprimed ancestors are skipped; the walk goes on upward.
                    if (!SceneObjectIdentity.HasPrimedIdentity(current)) continue;
                    if (!discoverySeen.Add(current.gameObject)) break;
                    discoveryPending.Enqueue(current.gameObject);
                }
            }
            if (discoveryCursor == discoveryComponents.Length && discoveryPending.Count == 0)
            {
                discoveryComponents = null;
                discoveryCursor = 0;
                // discoverySeen is kept across stages, so an object is queued at most once per
                // pass.
                if (++discoveryStage > 20) { discoveryStage = -1; discoverySeen.Clear(); }
            }
        }

        /// <summary>
        /// Captures the object's current activation as its starting Last, so only later changes are
        /// reported.
        /// </summary>
        private void AddTrackedObject(GameObject target)
        {
            if (target == null || !SceneObjectIdentity.HasPrimedIdentity(target.transform)) return;
            int instanceId = target.GetInstanceID();
            if (knownInstanceIds.Contains(instanceId) || !ShouldTrack(target)) return;
            // Commit only while it's in knownInstanceIds, so a transiently
            // path-unbuildable target can't leak an instance-ID-only capacity slot.
            if (!knownInstanceIds.Add(instanceId)) return;
            var state = CaptureKnown(target, SceneObjectOperation.SetActive, target.activeSelf);
            if (state == null) { knownInstanceIds.Remove(instanceId); return; }
            var entry = new TrackedObject { Target = target, Last = state, InstanceId = instanceId };
            lifecycleObjects.Add(entry);
            lifecycleByKey[Key(state)] = entry;
        }

        private void UpdateTrackedLifecycle(SceneObjectState state)
        {
            if (lifecycleByKey.TryGetValue(Key(state), out var entry) && entry.Target != null) entry.Last = state;
        }

        /// <summary>
        /// Raises applyDepth while performing the state, so hooks fired by SetActive or Destroy see
        /// IsApplyingRemote and are not captured again; the finally block restores the depth even
        /// if the apply throws.
        /// </summary>
        private void ApplyNative(GameObject target, SceneObjectState state)
        {
            if (target == null || LocalViewCulling.OwnsObject(target) || !ShouldTrack(target)) return;
            applyDepth++;
            try
            {
                switch (state.Operation)
                {
                case SceneObjectOperation.SetActive:
                    if (target.activeSelf != state.Active) target.SetActive(state.Active);
                    UpdateTrackedLifecycle(state);
                    break;
                case SceneObjectOperation.Destroy:
                    destroyedObjects.Add(Key(state));
                    if (!string.IsNullOrEmpty(state.ComponentType))
                    {
                        // Finds the component by counting components whose full type name matches
                        // until ComponentIndex is reached, matching how CaptureComponent numbers
                        // them.
                        int seen = 0;
                        foreach (var component in target.GetComponents<Component>())
                        {
                            if (component == null || component.GetType().FullName != state.ComponentType) continue;
                            if (seen++ == state.ComponentIndex) { UnityEngine.Object.Destroy(component, state.Delay); break; }
                        }
                        break;
                    }
                    UnityEngine.Object.Destroy(target, state.Delay); break;
                case SceneObjectOperation.Pose:
                    if (target.GetComponentInParent<Train.Tram>(true) is not null) break;
                    // Bodies owned by item sync are not posed here.
                    var body = target.GetComponent<Rigidbody>();
                    if (body != null && BloodlinkPlugin.Instance != null
                        && BloodlinkPlugin.Instance.ItemSync.OwnsBody(body)) break;
                    // LearnPhysicsState runs first, so the kinematic flag is settled before
                    // velocities are written.
                    if (body != null) LearnPhysicsState(body, state);
                    if (state.HostPhysics && body != null && (body.position - state.Position).sqrMagnitude < 8f * 8f)
                    {
                        // Nudge rather than snap when the gap is small.
                        body.position = Vector3.Lerp(body.position, state.Position, 0.65f);
                        body.rotation = Quaternion.Slerp(body.rotation, state.Rotation, 0.65f);
                    }
                    else target.transform.SetPositionAndRotation(state.Position, state.Rotation);
                    // Velocities are written only to non-kinematic bodies.
                    if (body != null && !body.isKinematic) { body.velocity = state.Velocity; body.angularVelocity = state.AngularVelocity; }
                    break;
                }
            }
            finally { applyDepth--; }
        }

        // Records an authoritative activation so the next lifecycle scan does
        // not report it as a local change.
        internal void ObserveAuthoritativeLifecycle(GameObject target)
        {
            if (target == null || !SceneObjectIdentity.HasPrimedIdentity(target.transform)
                || !SceneObjectIdentity.TryBuildPath(target.transform, out string path)) return;
            // Builds the same string Key produces for a lifecycle state without a component.
            string key = target.scene.name + "|" + path + "|lifecycle";
            if (lifecycleByKey.TryGetValue(key, out var tracked)) tracked.Last.Active = target.activeSelf;
        }
        /// <summary>
        /// Host-side baseline for a joining guest. First it retains a SetActive state for each
        /// tracked object whose activation differs from the authored scene, unless an identical one
        /// is already retained. Then it sends every retained state to that player alone. Baseline
        /// states receive a revision but are not broadcast.
        /// </summary>
        internal void SendCurrentToPlayer(Networking.NetworkService network, uint player)
        {
            if (network is null || !network.IsHost) return;
            SceneObjectIdentity.CollectActivationDifferences(baselineDifferences);
            foreach (var target in baselineDifferences)
            {
                if (target == null) continue;
                bool active = target.gameObject.activeSelf;
                if (ShouldTrack(target.gameObject))
                {
                    var state = CaptureKnown(target.gameObject, SceneObjectOperation.SetActive, active);
                    // Objects whose activation differs from the authored scene
                    // are baselined for the late joiner.
                    if (state is not null)
                    {
                        string key = Key(state);
                        if (!states.TryGetValue(key, out var current) || current.Operation != SceneObjectOperation.SetActive
                            || current.Active != state.Active)
                        {
                            state.OwnerId = network.LocalPlayerId;
                            NextSequence();
                            state.Sequence = sequence;
                            state.Revision = ++revision == 0 ? ++revision : revision;
                            states[key] = state;
                        }
                    }
                }
            }
            baselineDifferences.Clear();
            foreach (var state in states.Values)
            {
                // TryEncode lets one entry that cannot be encoded be skipped, with a warning at
                // most every five seconds.
                if (Networking.SceneObjectStateCodec.TryEncode(state, out var payload))
                    network.SendToPlayer(player, Networking.MessageType.SceneObjectState, payload);
                // Skip and continue: one invalid retained entry must not cut
                // the remaining valid snapshot.
                else if (Time.unscaledTime >= nextBaselineWarning)
                {
                    nextBaselineWarning = Time.unscaledTime + 5f;
                    BloodlinkPlugin.Instance?.LogPresentationWarning(
                        "Invalid scene baseline entry skipped: " + state.Scene + "/" + state.Path
                        + "; remaining valid entries will still be sent.");
                }
            }
        }

        /// <summary>
        /// Frees every per-sender rate and sequence slot, including the separate pose slot.
        /// </summary>
        internal void OnPlayerLeft(uint player)
        {
            senderLastAction.Remove(player);
            senderLastAction.Remove(player | 0x80000000);
            requestSequences.Remove(player);
            forceSequences.Remove(player);
            forceRate.Remove(player);
        }

        private void NextSequence()
        {
            sequence++;
            if (sequence == 0) sequence = 1;
        }

        /// <summary>
        /// Keeps states for one object apart by operation and component. Example: scene "S", path
        /// "A/B", Destroy of component "T" index 1 gives "S|A/B|lifecycle|T:1", and any Pose gives
        /// "S|A/B|pose". Destroy and SetActive share the lifecycle key, so a retained destroy
        /// replaces a retained activation.
        /// </summary>
        private static string Key(SceneObjectState state)
        {
            return state.Scene + "|" + state.Path
                + (state.Operation == SceneObjectOperation.Pose ? "|pose" : "|lifecycle")
                + (!string.IsNullOrEmpty(state.ComponentType)
                    ? "|" + state.ComponentType + ":" + state.ComponentIndex
                    : string.Empty);
        }
    }
}
