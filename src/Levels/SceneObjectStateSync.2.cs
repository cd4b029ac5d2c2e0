/*
 * Keeps interactive scene objects consistent between a host and its clients: their active state,
 * the destruction of whole objects or single components, and rigidbody poses. Local changes enter
 * through Capture or CaptureComponent and then CommitLocal. The host checks each client request
 * for sequence, rate and distance, applies it, stamps it with a nonzero revision and broadcasts
 * it. Clients apply broadcasts in revision order and defer any they cannot apply yet. Update,
 * called repeatedly, retries deferred states, rediscovers objects, scans tracked objects for
 * activation changes or removal, and streams a few rigidbody poses. A static depth counter marks
 * remote application so the local capture hooks stay silent meanwhile.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// Synchronizes interactive scene objects (activation, destruction and rigidbody poses) between host and clients.
    /// The host validates client requests, commits them with a revision and broadcasts the result.
    /// </summary>
    internal sealed class SceneObjectStateSync
    {
        /// <summary>
        /// Latest state per Key. On the host it is the authoritative record that
        /// SendCurrentToPlayer replays and that pose changes are compared against; clients also
        /// store every accepted broadcast here, deferred or not.
        /// </summary>
        private readonly Dictionary<string, SceneObjectState> states = new Dictionary<string, SceneObjectState>(StringComparer.Ordinal);
        /// <summary>
        /// Client side: the last revision actually applied per key, used to drop stale or repeated
        /// broadcasts.
        /// </summary>
        private readonly Dictionary<string, uint> appliedRevisions = new Dictionary<string, uint>(StringComparer.Ordinal);
        /// <summary>
        /// Client side: the last pose sent to the host per pose key, so unchanged bodies are not
        /// re-sent.
        /// </summary>
        private readonly Dictionary<string, SceneObjectState> lastLocalPoses = new Dictionary<string, SceneObjectState>(StringComparer.Ordinal);
        /// <summary>
        /// Client side: states that could not be applied yet, retried by Update until their
        /// ExpiresAt time.
        /// </summary>
        private readonly Dictionary<string, DeferredState> deferredStates = new Dictionary<string, DeferredState>(StringComparer.Ordinal);
        /// <summary>
        /// lifecycleByKey and lifecycleObjects hold the same TrackedObject entries, one indexed by
        /// lifecycle key for updates and one ordered for the batched scan.
        /// </summary>
        private readonly Dictionary<string, TrackedObject> lifecycleByKey = new Dictionary<string, TrackedObject>(StringComparer.Ordinal);
        private readonly List<TrackedObject> lifecycleObjects = new List<TrackedObject>();
        private readonly List<Rigidbody> physicsBodies = new List<Rigidbody>();
        /// <summary>
        /// Instance IDs of tracked game objects and of registered rigidbodies; both kinds share
        /// this set, and it stops discovery from adding anything twice.
        /// </summary>
        private readonly HashSet<int> knownInstanceIds = new HashSet<int>();
        /// <summary>
        /// Lifecycle keys already destroyed locally or remotely, so ScanLifecycleStates does not
        /// report a second destroy for an object that vanished.
        /// </summary>
        private readonly HashSet<string> destroyedObjects = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Last accepted request time per sender; pose requests use the sender ID with the high bit
        /// set, so the two rate limits are independent.
        /// </summary>
        private readonly Dictionary<uint, float> senderLastAction = new Dictionary<uint, float>();
        private readonly ReliableEventSequenceTracker requestSequences = new ReliableEventSequenceTracker();
        private readonly RequestReceiptJournal receipts = new RequestReceiptJournal(32768);
        /// <summary>
        /// Both counters skip 0 when they wrap. A revision of 0 marks an uncommitted request, and a
        /// nonzero one marks a committed broadcast.
        /// </summary>
        private uint sequence, revision;
        /// <summary>
        /// A lifecycleCursor of -1 means no scan is in progress; Update sets it to the last index
        /// when a new pass starts.
        /// </summary>
        private int poseCursor, lifecycleCursor = -1;
        private float nextLifecycleScan, nextPoseUpdate, nextDiscoveryAt, nextDeferredRetryAt;
        /// <summary>
        /// Static, so it is shared by every instance. It is a counter rather than a flag so that
        /// nested applies only clear it when the outermost one finishes.
        /// </summary>
        private static int applyDepth;
        internal static bool IsApplyingRemote => applyDepth > 0;
        /// <summary>
        /// Last holds the state most recently reported or applied for Target, and it is what the
        /// scan compares activeSelf against.
        /// </summary>
        private sealed class TrackedObject { public GameObject Target; public SceneObjectState Last; public int InstanceId; }
        private sealed class DeferredState { public SceneObjectState State; public float ExpiresAt; }

        public string Diagnostics => "scene objects: states=" + states.Count + ", deferred=" + deferredStates.Count
            + ", tracked=" + lifecycleObjects.Count + ", bodies=" + physicsBodies.Count;

        /// <summary>
        /// Clears every table, counter and timer, including the static apply depth, and then
        /// rediscovers the loaded scene at once.
        /// </summary>
        public void Reset()
        {
            states.Clear(); appliedRevisions.Clear(); lastLocalPoses.Clear(); deferredStates.Clear(); lifecycleByKey.Clear();
            lifecycleObjects.Clear(); physicsBodies.Clear(); knownInstanceIds.Clear(); destroyedObjects.Clear(); senderLastAction.Clear();
            requestSequences.Clear(); receipts.Clear();
            sequence = revision = 0;
            poseCursor = 0;
            lifecycleCursor = -1;
            nextLifecycleScan = nextPoseUpdate = nextDiscoveryAt = nextDeferredRetryAt = 0f;
            applyDepth = 0;
            PrimeScene();
        }

        internal void OnSceneChanged()
        {
            Reset();
        }

        /// <summary>
        /// Rebuilds only the discovery tables. Committed states, applied revisions and the
        /// destroyed set are kept.
        /// </summary>
        internal void PrimeScene()
        {
            lifecycleByKey.Clear(); lifecycleObjects.Clear(); physicsBodies.Clear(); knownInstanceIds.Clear();
            lifecycleCursor = -1;
            DiscoverSceneObjects();
        }

        // Native component types whose presence marks an object worth tracking.
        private static bool IsTrackedComponentName(string name) =>
            name == "Breakable" || name == "Glass" || name == "ItemIdentifier" || name == "WeaponPickUp" || name == "AltPickUp" ||
            name == "Bonus" || name == "Skull" || name == "Door" || name == "CheckPoint" || name == "ActivateArena" ||
            name == "ActivateNextWave" || name == "ItemPlaceZone" || name == "ItemTrigger" || name == "BreakOnImpact" ||
            name == "DualWieldPickup" || name == "ClashModePickup" || name == "BaitItem" || name == "TeleportItem";

        /// <summary>
        /// Filters out invalid or persistent-scene objects, transient combat objects, gore
        /// containers and anything holding a local or remote player. Among the rest, a candidate
        /// must carry a listed native component on itself or an ancestor, have a non-kinematic
        /// rigidbody on itself, or be primed with a collider or renderer below it.
        /// </summary>
        internal static bool ShouldTrack(GameObject target)
        {
            if (target == null || !target.scene.IsValid() || target.scene.name == "DontDestroyOnLoad") return false;
            if (target.GetComponent<Projectile>() != null || target.GetComponent<Nail>() != null || target.GetComponent<Coin>() != null ||
                target.GetComponent<Grenade>() != null || target.GetComponent<Explosion>() != null || target.GetComponent<ChessPiece>() != null || target.GetComponent<ChessManager>() != null) return false;
            if (target.GetComponentInChildren<GoreZone>(true) != null) return false;
            if (target.GetComponentInChildren<NewMovement>(true) != null || target.GetComponentInChildren<RemotePlayerVisual>(true) != null) return false;
            // Only the target's own rigidbody counts here. A kinematic body does not qualify on
            // its own.
            bool hasPhysicalBody = target.GetComponent<Rigidbody>() != null && !target.GetComponent<Rigidbody>().isKinematic;
            bool hasTrackedNativeComponent = false;
            // Check the whole ancestor chain: unprimed clones and excluded component types disqualify the object.
            for (Transform current = target.transform; current != null; current = current.parent)
            {
                // A clone name with no primed identity has no stable path, so no peer could
                // resolve it.
                if (current.name.EndsWith("(Clone)", StringComparison.Ordinal) && !SceneObjectIdentity.HasPrimedIdentity(current)) return false;
                Component[] components = current.GetComponents<Component>();
                foreach (Component component in components)
                {
                    // Unity can return null entries for components whose script is missing.
                    if (component == null) continue;
                    string componentType = component.GetType().Name;
                    // These type-name checks also cover ancestors, so a child of an enemy or a
                    // player canvas is rejected even when the child itself carries none of these
                    // types.
                    if (componentType == "EnemyIdentifier" || componentType == "NewMovement" || componentType == "Canvas" || componentType == "RemotePlayerVisual" ||
                        componentType == "Coin" || componentType == "ChessPiece" || componentType == "ChessManager" ||
                        componentType.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        componentType.IndexOf("Bullet", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                    if (IsTrackedComponentName(componentType)) hasTrackedNativeComponent = true;
                }
            }
            // Otherwise a primed object qualifies when it or a descendant has a collider or renderer.
            return hasTrackedNativeComponent || hasPhysicalBody ||
                (SceneObjectIdentity.HasPrimedIdentity(target.transform) && (target.GetComponentInChildren<Collider>(true) != null || target.GetComponentInChildren<Renderer>(true) != null));
        }

        /// <summary>
        /// Returns null while a remote state is being applied or a scene load is pending, so hooks
        /// that fire during those times produce no request.
        /// </summary>
        internal SceneObjectState Capture(GameObject target, SceneObjectOperation operation, bool active, float delay = 0f)
        {
            if (IsApplyingRemote || !string.IsNullOrEmpty(SceneHelper.PendingScene) || !ShouldTrack(target)) return null;
            return CaptureKnown(target, operation, active, delay);
        }

        /// <summary>
        /// Skips ShouldTrack and the remote-apply guard; callers use it for objects they already
        /// know qualify.
        /// </summary>
        private static SceneObjectState CaptureKnown(GameObject target, SceneObjectOperation operation, bool active, float delay = 0f)
        {
            if (target == null || !target.scene.IsValid()) return null;
            // Returns null when no stable path can be built, which means the object cannot be
            // addressed across peers.
            if (!SceneObjectIdentity.TryBuildPath(target.transform, out string path)) return null;
            Rigidbody body = target.GetComponent<Rigidbody>();
            return new SceneObjectState
            {
                Operation = operation, Scene = target.scene.name, Path = path,
                Position = target.transform.position, Rotation = target.transform.rotation,
                Velocity = body != null ? body.velocity : Vector3.zero, Active = active, Delay = delay,
            };
        }

        /// <summary>
        /// Builds a destroy state aimed at one component rather than at the whole object.
        /// </summary>
        internal SceneObjectState CaptureComponent(Component target, float delay = 0f)
        {
            if (target == null || IsApplyingRemote || !string.IsNullOrEmpty(SceneHelper.PendingScene) || !ShouldTrack(target.gameObject)) return null;
            // A game object can carry several instances of a component type; remember the exact type-local index.
            Component[] components = target.GetComponents(target.GetType());
            int componentIndex = Array.IndexOf(components, target);
            // The index travels as a byte, so a component beyond the 256th of its type is not
            // synced.
            if (componentIndex < 0 || componentIndex > byte.MaxValue ||
                !SceneObjectIdentity.TryBuildPath(target.transform, out string path)) return null;
            Rigidbody body = target.GetComponent<Rigidbody>();
            return new SceneObjectState
            {
                Operation = SceneObjectOperation.Destroy, Scene = target.gameObject.scene.name, Path = path,
                ComponentType = target.GetType().FullName, ComponentIndex = (byte)componentIndex,
                Position = target.transform.position, Rotation = target.transform.rotation,
                Velocity = body != null ? body.velocity : Vector3.zero, Delay = delay
            };
        }

        // The host commits and broadcasts a local change; a client sends it to the host as a request.
        internal void CommitLocal(SceneObjectState state, NetworkService network)
        {
            if (state == null || network == null || !network.IsConnected || IsApplyingRemote) return;
            // Recording the destroy and the new active state before sending means the next
            // lifecycle scan sees nothing new and does not report the same change again.
            if (state.Operation == SceneObjectOperation.Destroy) destroyedObjects.Add(Key(state));
            else if (state.Operation == SceneObjectOperation.SetActive) UpdateTrackedLifecycle(state);
            // The sequence is assigned here on both roles. The host's commit also stamps a
            // revision, while a client request keeps Revision 0.
            NextSequence(); state.Sequence = sequence; state.OwnerId = network.LocalPlayerId;
            if (network.IsHost) Commit(state, network);
            else network.SendToHost(MessageType.SceneObjectRequest, SceneObjectStateCodec.Encode(state));
        }

        /// <summary>
        /// Host only, and only for connected players. Requests must target the current scene and
        /// must still be uncommitted (Revision 0).
        /// </summary>
        internal void HandleRequest(uint sender, byte[] payload, NetworkService network)
        {
            if (network == null || !network.IsHost || !network.Players.ContainsKey(sender)) return;
            SceneObjectState request = SceneObjectStateCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(request.Scene) || request.Revision != 0) return;
            // Poses skip the receipt journal and the per-sender rate limit used for lifecycle
            // requests.
            if (request.Operation == SceneObjectOperation.Pose) { HandlePoseRequest(sender, request, network); return; }
            // The receipt check runs before TryAccept so that a repeated sequence is answered from
            // the journal instead of being silently rejected.
            if (receipts.TryGet(sender, request.Sequence, out var cachedReceipt))
            {
                // A duplicate request means the original response may have been lost; resend it.
                network.SendToPlayer(sender, MessageType.SceneObjectState, cachedReceipt); return;
            }
            if (!requestSequences.TryAccept(sender, request.Sequence)) return;
            float now = Time.unscaledTime;
            // Requests arriving less than 0.015 s after the sender's last accepted one are
            // dropped.
            if (senderLastAction.TryGetValue(sender, out var lastAction) && now - lastAction < 0.015f) return;
            senderLastAction[sender] = now;
            PlayerSnapshot player = network.Players[sender];
            Transform target = SceneObjectIdentity.Resolve<Transform>(request.Scene, request.Path);
            // The squared distance avoids a square root. A player farther than 600 units from the
            // object, or dead, cannot change it.
            if (player == null || target == null || !ShouldTrack(target.gameObject) ||
                (player.MovementFlags & PlayerFlags.Dead) != 0 || (player.Position - target.position).sqrMagnitude > 600f * 600f) return;
            // The host applies the change before committing it. The remote-apply guard inside
            // ApplyNative keeps the resulting native events from being captured as new local
            // changes.
            request.OwnerId = sender; ApplyNative(target.gameObject, request);
            // The encoded broadcast is stored as the receipt for this sender and sequence, so a
            // retry gets exactly the same bytes.
            receipts.Record(sender, request.Sequence, Commit(request, network));
        }

        private void HandlePoseRequest(uint sender, SceneObjectState request, NetworkService network)
        {
            if (!requestSequences.TryAccept(sender, request.Sequence)) return;
            // Pose requests are rate limited per sender under a separate key.
            float now = Time.unscaledTime;
            // Setting bit 31 gives the pose limiter a key separate from the sender's lifecycle
            // key.
            uint poseKey = sender | 0x80000000u;
            if (senderLastAction.TryGetValue(poseKey, out var lastAction) && now - lastAction < 0.010f) return;
            senderLastAction[poseKey] = now;
            PlayerSnapshot player = network.Players[sender];
            Transform target = SceneObjectIdentity.Resolve<Transform>(request.Scene, request.Path);
            if (player == null || target == null || (player.MovementFlags & PlayerFlags.Dead) != 0 ||
                (player.Position - target.position).sqrMagnitude > 35f * 35f) return;
            Rigidbody body = target.GetComponent<Rigidbody>();
            // Only rigidbodies the host itself discovered and registered can be moved by a client.
            if (body == null || !knownInstanceIds.Contains(body.GetInstanceID())) return;
            request.OwnerId = sender;
            ApplyNative(target.gameObject, request);
            CommitPose(request, network);
        }

        private byte[] Commit(SceneObjectState state, NetworkService network)
        {
            // From uint.MaxValue the counter wraps to 1, never to 0, because clients discard
            // revision 0.
            revision = revision == uint.MaxValue ? 1u : revision + 1u; state.Revision = revision;
            // The same key is overwritten for each later change, so states always holds only the
            // newest state per object and operation.
            states[Key(state)] = state;
            if (state.Operation == SceneObjectOperation.Destroy) destroyedObjects.Add(Key(state));
            else if (state.Operation == SceneObjectOperation.SetActive) UpdateTrackedLifecycle(state);
            byte[] encoded = SceneObjectStateCodec.Encode(state);
            network.BroadcastReliable(MessageType.SceneObjectState, encoded);
            return encoded;
        }

        /// <summary>
        /// Client only. Committed broadcasts are accepted in revision order per key, using
        /// wrap-safe comparison.
        /// </summary>
        internal void Receive(byte[] payload, NetworkService network)
        {
            if (network == null || network.IsHost) return;
            SceneObjectState state = SceneObjectStateCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene) || state.Revision == 0) return;
            string key = Key(state);
            // Casting the difference to int compares revisions across the wrap. For example, if
            // applied is uint.MaxValue and the new revision is 1, then 1 - 4294967295 wraps to 2,
            // which is positive, so the state is accepted. An equal revision gives 0 and is
            // dropped.
            if (appliedRevisions.TryGetValue(key, out uint applied) && (int)(state.Revision - applied) <= 0) return;
            // A state older than the one already deferred for this key is dropped. An equal
            // revision replaces it.
            if (deferredStates.TryGetValue(key, out DeferredState existing) && (int)(state.Revision - existing.State.Revision) < 0) return;
            // Recorded before the readiness check, so states also holds states that are still
            // deferred.
            states[key] = state;
            if (!network.SceneSnapshotSyncReady)
            {
                // Keep states that arrive before the scene snapshot is ready and apply them later.
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30f };
                return;
            }
            Transform target = SceneObjectIdentity.Resolve<Transform>(state.Scene, state.Path);
            if (target == null)
            {
                // The object may not exist yet; retry until the deferred state expires.
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30f }; return;
            }
            try
            {
                ApplyNative(target.gameObject, state);
                appliedRevisions[key] = state.Revision;
                deferredStates.Remove(key);
            }
            catch (Exception exception)
            {
                // A failed apply is deferred again with a fresh 30 s expiry, and appliedRevisions
                // stays unchanged, so a later broadcast with the same revision is still accepted.
                deferredStates[key] = new DeferredState { State = state, ExpiresAt = Time.unscaledTime + 30f };
                Debug.LogWarning("Bloodlink scene-state apply deferred for " + state.Path + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Shares the revision counter with lifecycle commits but has no receipt. A lost pose is
        /// simply replaced by a later one.
        /// </summary>
        private void CommitPose(SceneObjectState state, NetworkService network)
        {
            revision = revision == uint.MaxValue ? 1u : revision + 1u; state.Revision = revision;
            // Poses are sent unreliably.
            states[Key(state)] = state;
            network.BroadcastUnreliable(MessageType.SceneObjectState, SceneObjectStateCodec.Encode(state));
        }

        internal void Update(NetworkService network)
        {
            if (network == null || !network.IsConnected) return;
            float now = Time.unscaledTime;
            // Deferred states are retried at most every 0.2 s, and only once the scene snapshot is
            // ready.
            if (network.SceneSnapshotSyncReady && now >= nextDeferredRetryAt && deferredStates.Count > 0)
            {
                nextDeferredRetryAt = now + 0.2f;
                // Retry deferred states; expired ones and those for other scenes are dropped.
                foreach (string key in new List<string>(deferredStates.Keys))
                {
                    if (!deferredStates.TryGetValue(key, out DeferredState deferred)) continue;
                    if (now >= deferred.ExpiresAt || !SceneObjectIdentity.IsCurrentScene(deferred.State.Scene))
                    {
                        deferredStates.Remove(key); continue;
                    }
                    Transform target = SceneObjectIdentity.Resolve<Transform>(deferred.State.Scene, deferred.State.Path);
                    if (target == null) continue;
                    try
                    {
                        ApplyNative(target.gameObject, deferred.State);
                        appliedRevisions[key] = deferred.State.Revision;
                        deferredStates.Remove(key);
                    }
                    catch (Exception exception)
                    {
                        // A state that keeps failing stays deferred and is retried until it
                        // expires.
                        Debug.LogWarning("Bloodlink deferred scene-state apply failed for " + deferred.State.Path + ": " + exception.Message);
                    }
                }
            }
            // Discovery, lifecycle scans and pose streaming all wait for the scene snapshot.
            if (!network.SceneSnapshotSyncReady) return;
            if (now >= nextDiscoveryAt) DiscoverSceneObjects();
            if (now >= nextLifecycleScan)
            {
                // Scan the lifecycle list in bounded batches, walking back from the end.
                if (lifecycleCursor < 0) lifecycleCursor = lifecycleObjects.Count - 1;
                ScanLifecycleStates(network);
                // While a pass is unfinished, the next scan is allowed on the very next call.
                // After a full pass it waits 0.1 s.
                nextLifecycleScan = lifecycleCursor >= 0 ? now : now + 0.1f;
            }
            // Poses go out every 0.2 s, round-robin over physicsBodies, at most 8 per tick, though
            // every body may be inspected in one tick.
            if (now < nextPoseUpdate || physicsBodies.Count == 0) return;
            nextPoseUpdate = now + 0.2f;
            int start = poseCursor % physicsBodies.Count, inspected = 0, sent = 0;
            while (inspected < physicsBodies.Count && sent < 8)
            {
                Rigidbody body = physicsBodies[(start + inspected) % physicsBodies.Count]; inspected++;
                // Bodies destroyed since discovery stay in the list and are skipped here.
                if (body == null) continue;
                if (!body.gameObject.scene.IsValid() || !SceneObjectIdentity.IsCurrentScene(body.gameObject.scene.name) ||
                    !body.gameObject.activeInHierarchy || body.isKinematic) continue;
                ItemIdentifier item = body.GetComponent<ItemIdentifier>();
                // Items held by a player are not sent as poses.
                if (item != null && item.pickedUp) continue;
                if (!SceneObjectIdentity.TryBuildPath(body.transform, out string path)) continue;
                // This equals Key for a pose with no component type, so it matches the keys of
                // states and of lastLocalPoses.
                string stateKey = body.gameObject.scene.name + "|" + path + "|pose";
                var pose = new SceneObjectState
                {
                    Operation = SceneObjectOperation.Pose, Scene = body.gameObject.scene.name, Path = path,
                    Position = body.position, Rotation = body.rotation, Velocity = body.velocity, Active = true
                };
                if (network.IsHost)
                {
                    // The host compares against its last committed pose for the body, which may
                    // also come from a client request. It broadcasts only when more than one
                    // player is listed.
                    if (network.Players.Count > 1 && (!states.TryGetValue(stateKey, out SceneObjectState authoritative) || PoseChanged(authoritative, pose)))
                    {
                        // Broadcast only when other players are present and the pose changed noticeably.
                        pose.OwnerId = network.LocalPlayerId; NextSequence(); pose.Sequence = sequence;
                        CommitPose(pose, network); sent++;
                    }
                }
                else if (!lastLocalPoses.TryGetValue(stateKey, out SceneObjectState previous) || PoseChanged(previous, pose))
                {
                    pose.OwnerId = network.LocalPlayerId; NextSequence(); pose.Sequence = sequence;
                    // The pose is remembered only if SendToHost reports success, so a failed send
                    // is attempted again on a later tick.
                    if (network.SendToHost(MessageType.SceneObjectRequest, SceneObjectStateCodec.Encode(pose)))
                    {
                        lastLocalPoses[stateKey] = pose; sent++;
                    }
                }
            }
            // The next tick resumes after the last body inspected. For example, with 20 bodies,
            // start 5 and 10 inspected, the next start is 15. If all 20 are inspected, it returns
            // to 5. The Math.Max call guarantees the cursor moves by at least 1.
            poseCursor = (start + Math.Max(inspected, 1)) % physicsBodies.Count;
        }

        // Only report poses that moved, turned or changed velocity noticeably.
        private static bool PoseChanged(SceneObjectState a, SceneObjectState b)
        {
            return (a.Position - b.Position).sqrMagnitude >= 0.04f || Quaternion.Angle(a.Rotation, b.Rotation) >= 7f ||
                (a.Velocity - b.Velocity).sqrMagnitude >= 1f;
        }

        /// <summary>
        /// Walks lifecycleObjects from the end toward 0, at most 2048 entries per call. For
        /// example, 5000 entries take three calls: 2048, 2048 and 904. Walking backward lets
        /// RemoveAt drop the current entry without shifting any entry not yet visited.
        /// </summary>
        private void ScanLifecycleStates(NetworkService network)
        {
            for (int iteration = 0; lifecycleCursor >= 0 && iteration < 2048; iteration++)
            {
                int index = lifecycleCursor--;
                TrackedObject tracked = lifecycleObjects[index];
                if (tracked.Target == null)
                {
                    // The object is gone without a recorded destroy; report it.
                    if (!destroyedObjects.Contains(Key(tracked.Last)))
                    {
                        SceneObjectState destroyState = tracked.Last;
                        CommitLocal(new SceneObjectState
                        {
                            Operation = SceneObjectOperation.Destroy, Scene = destroyState.Scene, Path = destroyState.Path,
                            Position = destroyState.Position, Rotation = destroyState.Rotation, Active = false
                        }, network);
                    }
                    lifecycleByKey.Remove(Key(tracked.Last));
                    knownInstanceIds.Remove(tracked.InstanceId);
                    lifecycleObjects.RemoveAt(index); continue;
                }
                // activeSelf is compared, not activeInHierarchy, so a child hidden only because
                // its parent is inactive is not reported.
                bool active = tracked.Target.activeSelf;
                if (tracked.Last.Active != active)
                {
                    // Report a change of the object's own active state.
                    SceneObjectState state = CaptureKnown(tracked.Target, SceneObjectOperation.SetActive, active);
                    // Last is updated even though CommitLocal may return without sending, for
                    // example when disconnected, so the same change is not retried by later scans.
                    if (state != null) { tracked.Last = state; CommitLocal(state, network); }
                }
            }
        }

        private void DiscoverSceneObjects()
        {
            // Also reached from PrimeScene. Later rediscovery is scheduled 30 s ahead, and objects
            // already known are skipped.
            nextDiscoveryAt = Time.unscaledTime + 30f;
            // Collect the primed ancestors of tracked components, colliders and renderers in the current scene.
            HashSet<GameObject> targets = new HashSet<GameObject>();
            // FindObjectsOfTypeAll also returns inactive objects and non-scene objects;
            // AddTrackableComponents keeps only those in the current scene.
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Breakable>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Glass>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ItemIdentifier>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<WeaponPickUp>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<AltPickUp>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Bonus>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Skull>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Door>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<CheckPoint>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ActivateArena>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ActivateNextWave>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ItemPlaceZone>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ItemTrigger>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<BreakOnImpact>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<DualWieldPickup>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<ClashModePickup>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<BaitItem>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<TeleportItem>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Collider>(), targets);
            AddTrackableComponents(Resources.FindObjectsOfTypeAll<Renderer>(), targets);
            // AddTrackedObject checks each collected object against ShouldTrack and the
            // instance-ID set.
            foreach (GameObject target in targets) AddTrackedObject(target);
            foreach (Rigidbody body in Resources.FindObjectsOfTypeAll<Rigidbody>())
            {
                // A rigidbody is registered only when it is primed, in the current scene, not
                // already known and accepted by ShouldTrack. Its instance ID is added to the set
                // last, so a rejected body can be checked again on the next discovery.
                if (body == null || !body.gameObject.scene.IsValid() || !SceneObjectIdentity.IsCurrentScene(body.gameObject.scene.name) ||
                    !SceneObjectIdentity.HasPrimedIdentity(body.transform) || knownInstanceIds.Contains(body.GetInstanceID()) ||
                    !ShouldTrack(body.gameObject) || !knownInstanceIds.Add(body.GetInstanceID())) continue;
                physicsBodies.Add(body);
            }
        }

        /// <summary>
        /// Every primed transform on the path from the component up to the root is collected, the
        /// component's own object included.
        /// </summary>
        private static void AddTrackableComponents<T>(T[] components, HashSet<GameObject> targets) where T : Component
        {
            if (components == null) return;
            foreach (T component in components)
            {
                if (component == null || !component.gameObject.scene.IsValid() || !SceneObjectIdentity.IsCurrentScene(component.gameObject.scene.name)) continue;
                for (Transform current = component.transform; current != null; current = current.parent)
                    if (SceneObjectIdentity.HasPrimedIdentity(current)) targets.Add(current.gameObject);
            }
        }

        /// <summary>
        /// Registers a primed, qualifying object with its current activeSelf state as the baseline
        /// for later scans.
        /// </summary>
        private void AddTrackedObject(GameObject target)
        {
            if (target == null || !SceneObjectIdentity.HasPrimedIdentity(target.transform)) return;
            int instanceId = target.GetInstanceID();
            if (knownInstanceIds.Contains(instanceId) || !ShouldTrack(target) || !knownInstanceIds.Add(instanceId)) return;
            SceneObjectState initial = CaptureKnown(target, SceneObjectOperation.SetActive, target.activeSelf);
            // The ID is released so a later discovery can try this object again.
            if (initial == null) { knownInstanceIds.Remove(instanceId); return; }
            var tracked = new TrackedObject { Target = target, Last = initial, InstanceId = instanceId };
            lifecycleObjects.Add(tracked);
            lifecycleByKey[Key(initial)] = tracked;
        }

        private void UpdateTrackedLifecycle(SceneObjectState state)
        {
            // Only objects still alive in the tracked set have their Last state updated; other
            // keys are ignored.
            if (lifecycleByKey.TryGetValue(Key(state), out TrackedObject tracked) && tracked.Target != null) tracked.Last = state;
        }

        /// <summary>
        /// Applies a remote or validated state to the local object. The depth counter is raised for
        /// the whole switch and restored in finally, even if a native call throws.
        /// </summary>
        private void ApplyNative(GameObject target, SceneObjectState state)
        {
            if (target == null || !ShouldTrack(target)) return;
            applyDepth++;
            try
            {
                switch (state.Operation)
                {
                    case SceneObjectOperation.SetActive:
                        // Calling SetActive only when the state differs avoids firing activation
                        // callbacks for no change.
                        if (target.activeSelf != state.Active) target.SetActive(state.Active);
                        UpdateTrackedLifecycle(state);
                        break;
                    case SceneObjectOperation.Destroy:
                        // Recorded before destroying, so the lifecycle scan later treats the
                        // missing object as already reported.
                        destroyedObjects.Add(Key(state));
                        if (!string.IsNullOrEmpty(state.ComponentType))
                        {
                            int matched = 0;
                            Component[] components = target.GetComponents<Component>();
                            foreach (Component component in components)
                            {
                                if (component == null || component.GetType().FullName != state.ComponentType) continue;
                                // Components are counted in order among those with an exactly
                                // matching FullName. The post-increment compares before counting,
                                // so ComponentIndex 0 picks the first match.
                                if (matched++ == state.ComponentIndex)
                                {
                                    // Destroy is given the state's delay, so the component or
                                    // object may outlive this call.
                                    UnityEngine.Object.Destroy(component, state.Delay); break;
                                }
                            }
                        }
                        else UnityEngine.Object.Destroy(target, state.Delay);
                        break;
                    case SceneObjectOperation.Pose:
                        // Position, rotation and velocity are all taken from the state.
                        target.transform.SetPositionAndRotation(state.Position, state.Rotation);
                        Rigidbody body = target.GetComponent<Rigidbody>();
                        if (body != null) body.velocity = state.Velocity;
                        break;
                }
            }
            finally { applyDepth--; }
        }

        /// <summary>
        /// Host only. Sends one message per stored key, which is each object's newest state,
        /// including poses.
        /// </summary>
        internal void SendCurrentToPlayer(NetworkService network, uint player)
        {
            if (network == null || !network.IsHost) return;
            foreach (SceneObjectState state in states.Values)
                network.SendToPlayer(player, MessageType.SceneObjectState, SceneObjectStateCodec.Encode(state));
        }

        /// <summary>
        /// Drops both of the player's rate-limit entries, the plain ID and the high-bit pose key,
        /// and the player's sequence tracking.
        /// </summary>
        internal void OnPlayerLeft(uint player)
        {
            senderLastAction.Remove(player);
            senderLastAction.Remove(player | 0x80000000u);
            requestSequences.Remove(player);
        }
        private void NextSequence() { sequence = sequence == uint.MaxValue ? 1u : sequence + 1u; }
        /// <summary>
        /// Produces "scene|path|lifecycle" or "scene|path|pose", with "|type:index" appended for a
        /// component destroy. Activation and destruction of one object therefore share one key,
        /// while poses use their own.
        /// </summary>
        private static string Key(SceneObjectState state) => state.Scene + "|" + state.Path + (state.Operation == SceneObjectOperation.Pose ? "|pose" : "|lifecycle") +
            (!string.IsNullOrEmpty(state.ComponentType) ? "|" + state.ComponentType + ":" + state.ComponentIndex.ToString() : string.Empty);
    }
}
