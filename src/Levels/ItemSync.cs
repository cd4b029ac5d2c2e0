/*
 * Replicates the state of holdable scene items between networked players, with the host as the
 * authority. A client captures its own pickup, put-down or throw as an ItemState, records it as a
 * pending prediction and sends it to the host as a request, buffering it while sending is not
 * possible. The host checks each request for freshness, rate, ownership and distance, then either
 * sends the requester a corrective baseline or commits the change under a new revision, applies it
 * and broadcasts it reliably. The host also broadcasts unreliable poses for free items every 0.1
 * s. Clients apply incoming states at once when they can, or queue them per item key and drain the
 * queues in Update, and ask for a resync when the queues overflow or stall. A generation counter
 * that Reset increments makes work begun before a reset discard its results, and static depth
 * counters let other code tell when changes come from this synchronisation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// Holds both host-side data (authoritative states, drop receipts, request tracking) and
    /// client-side data (predictions, pending queues, applied revisions); NetworkService.IsHost
    /// decides which of them each entry point uses.
    /// </summary>
    internal sealed class ItemSync
    {
        /// <summary>
        /// Kept as a depth counter rather than a flag so nested ForceHold calls stay balanced;
        /// IsRestoringHand reads it.
        /// </summary>
        private static int restoringHandDepth;
        /// <summary>
        /// Raised while a remote state is applied or a copy is instantiated for one;
        /// IsApplyingRemote reads it, so RegisterCopy, PrepareTransition and RememberPriorZones
        /// ignore changes this class makes itself.
        /// </summary>
        private static int applyDepth;
        private static int scenarioDepth;
        /// <summary>
        /// Holds only rigs whose scene identity could be built, keyed in the same
        /// "scene|path|index" form that Key(ItemState) produces.
        /// </summary>
        private readonly Dictionary<string, ItemRig> rigsByKey = new Dictionary<string, ItemRig>(StringComparer.Ordinal);
        private readonly Dictionary<ItemIdentifier, ItemRig> rigs = new Dictionary<ItemIdentifier, ItemRig>();
        /// <summary>
        /// Zones an item sat in just before a local native action; ApplyState uses them in place of
        /// the current parents so that the zone the item left is rechecked as well.
        /// </summary>
        private readonly Dictionary<ItemIdentifier, ItemPlaceZone[]> priorLocalZones = new Dictionary<ItemIdentifier, ItemPlaceZone[]>();
        /// <summary>
        /// Client side: the newest unconfirmed request sequence per key. While an entry exists,
        /// older echoes do not overwrite the local transform, and FixedUpdate does not smooth the
        /// item.
        /// </summary>
        private readonly Dictionary<string, uint> predictedSequences = new Dictionary<string, uint>();
        /// <summary>
        /// Host time of the last pose broadcast per key, used to force a heartbeat at least once a
        /// second.
        /// </summary>
        private readonly Dictionary<string, float> lastPoseSent = new Dictionary<string, float>();
        /// <summary>
        /// Keys of copies already instantiated here, so that Resolve never creates a second copy
        /// for the same key.
        /// </summary>
        private readonly HashSet<string> createdCopies = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<ItemPlaceZone> eventZones = new HashSet<ItemPlaceZone>();
        /// <summary>
        /// Client requests that could not be sent yet; SendOrBuffer caps the queue at 64 and
        /// flushes it in order.
        /// </summary>
        private readonly Queue<ItemState> bufferedLocal = new Queue<ItemState>();
        /// <summary>
        /// On the host this holds the authoritative latest state per key; on clients it holds the
        /// newest state that was applied.
        /// </summary>
        private readonly Dictionary<string, ItemState> states = new Dictionary<string, ItemState>();
        private readonly Dictionary<string, string> copySources = new Dictionary<string, string>();
        private readonly Dictionary<string, ItemState> pendingPoses = new Dictionary<string, ItemState>();
        /// <summary>
        /// One FIFO per key, so that transitions for an item are applied in the order they arrived.
        /// </summary>
        private readonly Dictionary<string, Queue<PendingEvent>> pendingEvents = new Dictionary<string, Queue<PendingEvent>>();
        private readonly Dictionary<string, uint> applied = new Dictionary<string, uint>();
        /// <summary>
        /// TransitionRevision of the last pickup or put-down applied per key; pose states with a
        /// newer transition wait until that transition is applied.
        /// </summary>
        private readonly Dictionary<string, uint> appliedTransitions = new Dictionary<string, uint>();
        /// <summary>
        /// Host side: who put an item down and when; a Throw request is honoured only if it matches
        /// such a receipt.
        /// </summary>
        private readonly Dictionary<string, DropReceipt> drops = new Dictionary<string, DropReceipt>();
        /// <summary>
        /// Time each key first became pending; any key waiting longer than 20 s triggers recovery.
        /// </summary>
        private readonly Dictionary<string, float> pendingSince = new Dictionary<string, float>();
        /// <summary>
        /// Scratch lists are reused because processing can modify the dictionaries being iterated.
        /// </summary>
        private readonly List<string> workKeys = new List<string>();
        private readonly List<ItemState> workStates = new List<ItemState>();
        private readonly ReliableEventSequenceTracker requests = new ReliableEventSequenceTracker();
        private readonly DamageRequestRateLimiter rate = new DamageRequestRateLimiter(24f, 12f);
        /// <summary>
        /// Caches the response payload per sender and sequence, so a retransmitted request is
        /// answered identically and is not processed twice.
        /// </summary>
        private readonly RequestReceiptJournal receipts = new RequestReceiptJournal(4096);
        internal static bool IsRestoringHand { get { return restoringHandDepth > 0; } }
        /// <summary>
        /// Each counter skips 0 when it wraps, because revision 0 marks an unrevisioned request and
        /// is rejected by clients.
        /// </summary>
        private uint sequence;
        private uint revision;
        private uint copies;
        private int eventCount;
        private int eventCursor;
        private int poseCursor;
        /// <summary>
        /// Incremented by Reset; callers capture it before applying and compare it afterwards to
        /// drop results from a session that was reset in the meantime.
        /// </summary>
        private int generation;
        private int recoveryAttempts;
        private float nextPoseAt;
        private float nextPendingAt;
        private float nextRecovery;
        private bool needsRecovery;
        private bool resetting;
        /// <summary>
        /// Collects only components whose nearest ItemIdentifier is this item, so an item nested
        /// inside another item is not counted as part of its rig. The rig is cached by reference
        /// and is never rebuilt.
        /// </summary>
        private ItemRig RegisterRig(ItemIdentifier item)
        {
            ItemRig existing;
            if (rigs.TryGetValue(item, out existing))
                return existing;
            var bodies = new List<Rigidbody>();
            foreach (var body in item.GetComponentsInChildren<Rigidbody>(true))
                if (body.GetComponentInParent<ItemIdentifier>(true) == item) bodies.Add(body);
            var colliders = new List<Collider>();
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
                if (collider.GetComponentInParent<ItemIdentifier>(true) == item) colliders.Add(collider);
            var transforms = new List<Transform>();
            foreach (var transform in item.GetComponentsInChildren<Transform>(true))
                if (transform.GetComponentInParent<ItemIdentifier>(true) == item) transforms.Add(transform);
            existing = new ItemRig { Item = item, Bodies = bodies.ToArray(), Colliders = colliders.ToArray(), Transforms = transforms.ToArray() };
            rigs.Add(item, existing);
            string scene, path;
            byte index;
            // When the identity cannot be built the rig has no Key, and OwnsBody then returns
            // false for it.
            if (SceneObjectIdentity.TryBuild(item, out scene, out path, out index))
            {
                existing.Key = scene + "|" + path + "|" + index;
                rigsByKey[existing.Key] = existing;
            }
            return existing;
        }
        /// <summary>
        /// True only for a registered, keyed item that either has a known state or has a local
        /// prediction still waiting.
        /// </summary>
        internal bool OwnsBody(Rigidbody body)
        {
            if (body == null) return false;
            var item = body.GetComponentInParent<ItemIdentifier>(true);
            ItemRig rig;
            return item != null && rigs.TryGetValue(item, out rig) && rig.Key != null && (states.ContainsKey(rig.Key) || predictedSequences.ContainsKey(rig.Key));
        }
        /// <summary>
        /// Permits outside forces only on a free, non-kinematic, unheld item that has a known
        /// state.
        /// </summary>
        internal bool AllowsExternalForce(Rigidbody body)
        {
            if (!OwnsBody(body)) return false;
            var item = body.GetComponentInParent<ItemIdentifier>(true);
            ItemRig rig; ItemState state;
            return item != null && rigs.TryGetValue(item, out rig) && states.TryGetValue(rig.Key, out state) && state.OwnerId == 0 && !state.Kinematic && !item.pickedUp;
        }
        internal void RememberPriorZones(ItemIdentifier item)
        {
            // Snapshot is skipped while remote state is being applied or a reset runs, so only
            // local actions record prior zones.
            if (item != null && !IsApplyingRemote && !resetting) priorLocalZones[item] = item.GetComponentsInParent<ItemPlaceZone>(true);
        }
        /// <summary>
        /// Resolution order: the cached rig, then a scene lookup, then, for a copy not yet made
        /// here, instantiating it from its infinite source and giving it the networked path.
        /// </summary>
        private ItemIdentifier Resolve(ItemState state)
        {
            ItemRig rig;
            if (rigsByKey.TryGetValue(Key(state), out rig))
                return rig.Item != null ? rig.Item : null;
            var item = SceneObjectIdentity.Resolve<ItemIdentifier>(state.Scene, state.Path, state.ComponentIndex);
            if (item == null && !string.IsNullOrEmpty(state.SourcePath) && !createdCopies.Contains(Key(state)))
            {
                var source = SceneObjectIdentity.Resolve<ItemIdentifier>(state.Scene, state.SourcePath);
                if (source != null && source.infiniteSource)
                {
                    // applyDepth is raised so that RegisterCopy, which checks IsApplyingRemote,
                    // does not assign its own local copy path to this copy.
                    applyDepth++;
                    try { item = source.CreateCopy(); if (item != null) { SceneObjectIdentity.AssignPath(item.transform, state.Scene, state.Path); createdCopies.Add(Key(state)); } }
                    finally { applyDepth--; }
                    // The source is recorded even if CreateCopy returned null.
                    copySources[Key(state)] = state.SourcePath;
                }
            }
            if (item != null) RegisterRig(item);
            return item;
        }
        /// <summary>
        /// Held items store world (lossy) scale and no parent; free items store local scale and
        /// their parent path, which stays empty when there is no parent.
        /// </summary>
        private static void CapturePose(ItemIdentifier item, ItemState state)
        {
            state.Position = item.transform.position;
            state.Rotation = item.transform.rotation;
            state.LocalPosition = item.transform.localPosition;
            state.LocalRotation = item.transform.localRotation;
            state.Scale = state.OwnerId != 0 ? item.transform.lossyScale : item.transform.localScale;
            var body = item.GetComponent<Rigidbody>() ?? item.GetComponentInChildren<Rigidbody>(true);
            state.Kinematic = body == null || body.isKinematic;
            state.Velocity = body != null && !body.isKinematic ? body.velocity : Vector3.zero;
            if (state.OwnerId == 0)
            {
                state.ParentPath = "";
                if (item.transform.parent != null) SceneObjectIdentity.TryBuildPath(item.transform.parent, out state.ParentPath);
            }
        }
        /// <summary>
        /// Compares local pose when both states share the same non-empty parent, and world pose
        /// otherwise. The thresholds are 2 cm of movement (0.0004 squared), 1 degree of rotation,
        /// 0.01 of scale and 0.1 of velocity (0.01 squared); any change in parent or kinematic
        /// state also counts.
        /// </summary>
        private static bool PoseChanged(ItemState a, ItemState b)
        {
            return (!string.IsNullOrEmpty(a.ParentPath) && a.ParentPath == b.ParentPath
                    ? (a.LocalPosition - b.LocalPosition).sqrMagnitude > .0004f || Quaternion.Angle(a.LocalRotation, b.LocalRotation) > 1f
                    : (a.Position - b.Position).sqrMagnitude > .0004f || Quaternion.Angle(a.Rotation, b.Rotation) > 1f) ||
                   (a.Scale - b.Scale).sqrMagnitude > .0001f || (a.Velocity - b.Velocity).sqrMagnitude > .01f || a.ParentPath != b.ParentPath ||
                   a.Kinematic != b.Kinematic;
        }
        /// <summary>
        /// Returns false when the state cannot be applied yet (item missing, parent missing or
        /// cyclic, hand not ready), which keeps it pending for TryProcess.
        /// </summary>
        private bool ApplyState(ItemState state, NetworkService n)
        {
            var item = Resolve(state); if (item == null) return false;
            Transform parent = null;
            if (state.OwnerId == 0 && !string.IsNullOrEmpty(state.ParentPath))
            {
                parent = SceneObjectIdentity.Resolve<Transform>(state.Scene, state.ParentPath);
                // Parenting an item under itself or a descendant would create a hierarchy cycle,
                // so such states are refused.
                if (parent == null || parent == item.transform || parent.IsChildOf(item.transform)) return false;
            }
            var rig = RegisterRig(item);
            // Only non-initial pickup and put-down transitions fire the native events and zone
            // checks.
            bool nativeEffect = !state.Initial && state.Action != ItemAction.Pose;
            FistControl fist;
            bool hasFist = MonoSingleton<FistControl>.TryGetInstance(out fist) && fist != null;
            bool localHeld = hasFist && fist.heldObject == item;
            // Set when this client's own action is echoed while a later request is still
            // outstanding. Example: with 7 outstanding, echo 5 is predicted and leaves the local
            // transform alone, while echo 7 is applied and clears the prediction further down.
            bool predicted = !state.Initial && state.ActorId == n.LocalPlayerId && predictedSequences.TryGetValue(Key(state), out var expected) && Newer(expected, state.Sequence);
            bool localRelease = localHeld && state.OwnerId == n.LocalPlayerId;
            // The host says the local player owns the item but the hand does not hold it, so the
            // hold must be re-created through ForceHold.
            bool restoreRemoteHold = !predicted && !localRelease && state.OwnerId == n.LocalPlayerId;
            // Without a current punch the hold cannot be restored; returning false keeps the state
            // pending so it is retried.
            if (restoreRemoteHold && (!hasFist || fist.currentPunch == null)) return false;
            var zonesBeforeChange = item.GetComponentsInParent<ItemPlaceZone>(true);
            if (nativeEffect && priorLocalZones.TryGetValue(item, out var localBeforeAction)) zonesBeforeChange = localBeforeAction;
            // Both depths are undone in the finally block, including on an early return or an
            // exception.
            applyDepth++; BeginScenario();
            try
            {
                if (!predicted && !localRelease)
                {
                    // The host gave the item to someone else or freed it, so it is taken out of
                    // the local hand first.
                    if (localHeld && state.OwnerId != n.LocalPlayerId)
                    {
                        ReleasePersonalPresentation(item);
                        if (fist.currentPunch != null) { fist.currentPunch.ResetHeldState(); fist.currentPunch.heldItem = null; }
                        fist.heldObject = null;
                    }
                    // On a client, a free, unparented, single-body item whose previous pose came
                    // from the same transition is not snapped into place; FixedUpdate moves it
                    // toward RemotePose instead.
                    bool posePreview = !n.IsHost && !state.Initial && state.Action == ItemAction.Pose && state.OwnerId == 0 && !state.Kinematic &&
                        parent == null && rig.Bodies.Length == 1 && rig.Bodies[0] != null && rig.Bodies[0].gameObject == item.gameObject &&
                        rig.RemotePose != null && rig.RemotePose.TransitionRevision == state.TransitionRevision;
                    // worldPositionStays keeps the world pose during the reparent; the lines below
                    // then overwrite it.
                    item.transform.SetParent(parent, true);
                    if (parent != null)
                    {
                        item.transform.localPosition = state.LocalPosition;
                        item.transform.localRotation = state.LocalRotation;
                    }
                    else if (!posePreview)
                        item.transform.SetPositionAndRotation(state.Position, state.Rotation);
                    item.transform.localScale = state.Scale;
                    item.pickedUp = state.OwnerId != 0;
                    // A held item or a free-floating item is not in a place zone.
                    if (item.pickedUp || parent == null) item.ipz = null;
                    if (item.pickedUp) item.beenPickedUp = true;
                    // Held and free items are moved between two fixed layers on every cached
                    // transform.
                    foreach (var transform in rig.Transforms) if (transform != null) transform.gameObject.layer = item.pickedUp ? 13 : 22;
                    foreach (var collider in rig.Colliders) if (collider != null) collider.enabled = !item.pickedUp;
                    foreach (var body in rig.Bodies)
                    {
                        if (body == null) continue;
                        // Only the host simulates item physics: every client body stays kinematic,
                        // and velocity is written only to bodies left dynamic.
                        body.isKinematic = item.pickedUp || state.Kinematic || !n.IsHost;
                        if (!body.isKinematic) body.velocity = state.Velocity;
                    }
                    if (restoreRemoteHold)
                    {
                        // While ForceHold runs, IsRestoringHand lets other code see that the hold
                        // comes from synchronisation.
                        restoringHandDepth++;
                        try { fist.currentPunch.ForceHold(item); }
                        finally { restoringHandDepth--; }
                    }
                    // Marks client replicas so that RestoreReplicas hands them back to local
                    // physics on Reset.
                    rig.AppliedReplica = !n.IsHost;
                    rig.Kinematic = state.Kinematic;
                    rig.RemotePose = state;
                    rig.ReceivedAt = Time.unscaledTime;
                }
                // The prediction ends with an initial snapshot or with the echo of exactly the
                // outstanding sequence.
                if (state.Initial || (predictedSequences.TryGetValue(Key(state), out var outstanding) && outstanding == state.Sequence))
                    predictedSequences.Remove(Key(state));
                if (nativeEffect)
                {
                    // The transition is recorded before the events fire, so poses of this
                    // transition are accepted as soon as this call returns.
                    appliedTransitions[Key(state)] = state.TransitionRevision;
                    priorLocalZones.Remove(item);
                    if (state.Action == ItemAction.PickUp) { item.onPickUp?.Invoke(""); var skull = item != null ? item.GetComponent<Skull>() : null; if (skull != null) skull.OffCorrectUse(); }
                    else { item.onPutDown?.Invoke(""); var skull = item != null ? item.GetComponent<Skull>() : null; if (skull != null) skull.PutDown(); }
                    // The union of the zones before and after the change is rechecked, so the zone
                    // the item left updates too.
                    eventZones.Clear();
                    foreach (var zone in zonesBeforeChange) if (zone != null) eventZones.Add(zone);
                    if (item != null) foreach (var zone in item.GetComponentsInParent<ItemPlaceZone>(true)) if (zone != null) eventZones.Add(zone);
                    foreach (var zone in eventZones) zone.CheckItem(false);
                    AcknowledgeZones();
                    // The invoked event is passed to the plugin's AcknowledgeNativeMechanism.
                    if (item != null) BloodlinkPlugin.Instance?.AcknowledgeNativeMechanism(state.Action == ItemAction.PickUp ? item.onPickUp : item.onPutDown);
                }
                else if (state.Initial)
                {
                    // An initial snapshot does not fire events; zone acceptance is recomputed
                    // directly from the item currently under each zone.
                    eventZones.Clear();
                    foreach (var zone in zonesBeforeChange) if (zone != null) eventZones.Add(zone);
                    foreach (var zone in item.GetComponentsInParent<ItemPlaceZone>(true)) if (zone != null) eventZones.Add(zone);
                    foreach (var zone in eventZones)
                    {
                        var accepted = zone.GetComponentInChildren<ItemIdentifier>();
                        zone.acceptedItemPlaced = accepted != null && accepted.itemType == zone.acceptedItemType;
                        // A zone's collider is off while any item sits in it.
                        if (zone.col != null) zone.col.enabled = accepted == null;
                        if (accepted != null && zone.acceptedItemPlaced) accepted.ipz = zone;
                    }
                    var skull = item.GetComponent<Skull>();
                    // The skull counts as correctly used only when it is free and sits in a zone
                    // that accepts it.
                    if (skull != null) { if (item.ipz != null && item.ipz.acceptedItemPlaced && state.OwnerId == 0) skull.OnCorrectUse(); else skull.OffCorrectUse(); }
                }
                return true;
            }
            finally { eventZones.Clear(); EndScenario(null); applyDepth--; }
        }
        /// <summary>
        /// Client-only smoothing for free dynamic items whose bodies the client keeps kinematic.
        /// Items with a pending prediction, a parent, or more than one body are skipped.
        /// </summary>
        internal void FixedUpdate(NetworkService n, float dt)
        {
            if (n == null || n.IsHost || !Ready(n)) return;
            foreach (var rig in rigs.Values)
            {
                var pose = rig.RemotePose;
                if (rig.Item == null || pose == null || pose.OwnerId != 0 || pose.Kinematic || !string.IsNullOrEmpty(pose.ParentPath) ||
                    !rig.Item.gameObject.activeInHierarchy || rig.Bodies.Length != 1 || predictedSequences.ContainsKey(Key(pose))) continue;
                var body = rig.Bodies[0];
                if (body == null || !body.isKinematic || body.gameObject != rig.Item.gameObject) continue;
                // Extrapolates by velocity for at most 0.1 s after receipt, so a late pose does
                // not overshoot.
                var target = pose.Position + pose.Velocity * Mathf.Clamp(Time.unscaledTime - rig.ReceivedAt, 0f, .1f);
                // Snaps when more than 6 units away (36 squared); otherwise moves at least 20
                // units/s, or speed plus 10 when faster.
                if ((target - body.position).sqrMagnitude > 36f) body.position = target;
                else body.MovePosition(Vector3.MoveTowards(body.position, target, Mathf.Max(20f, pose.Velocity.magnitude + 10f) * dt));
                // Exponential rotation smoothing: at dt 0.02 the factor is 1 - e^-0.4 ≈ 0.33 per
                // step.
                body.MoveRotation(Quaternion.Slerp(body.rotation, pose.Rotation, 1f - Mathf.Exp(-20f * dt)));
            }
        }
        /// <summary>
        /// Closes readable, flipper and torch presentations before an item leaves the local hand.
        /// </summary>
        private static void ReleasePersonalPresentation(ItemIdentifier item)
        {
            var readable = item.GetComponent<Readable>(); if (readable != null) readable.PutDown();
            var flipper = item.GetComponent<ReadableFlipper>(); if (flipper != null) flipper.PutDown();
            var torch = item.GetComponent<Torch>(); if (torch != null && torch.torchLight != null) torch.PutDown();
        }
        /// <summary>
        /// Passes the activate and deactivate targets of every rechecked zone to the plugin's
        /// AcknowledgeNativeObject.
        /// </summary>
        private void AcknowledgeZones()
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null) return;
            foreach (var zone in eventZones)
            {
                if (zone == null) continue;
                if (zone.activateOnSuccess != null) foreach (var child in zone.activateOnSuccess) plugin.AcknowledgeNativeObject(child);
                if (zone.deactivateOnSuccess != null) foreach (var child in zone.deactivateOnSuccess) plugin.AcknowledgeNativeObject(child);
                if (zone.activateOnFailure != null) foreach (var child in zone.activateOnFailure) plugin.AcknowledgeNativeObject(child);
            }
        }
        /// <summary>
        /// Gives client replicas back to local control during Reset: picked items are detached,
        /// rescaled, set back to layer 22 with colliders on, and their bodies made dynamic; others
        /// get their last applied kinematic flag.
        /// </summary>
        private void RestoreReplicas()
        {
            MonoSingleton<FistControl>.TryGetInstance(out var fist);
            foreach (var rig in new List<ItemRig>(rigs.Values))
            {
                if (rig.Item == null || !rig.AppliedReplica) continue;
                if (fist != null && fist.heldObject == rig.Item) continue; // never take a held object from a live player
                bool wasPicked = rig.Item.pickedUp;
                if (wasPicked)
                {
                    rig.Item.pickedUp = false;
                    rig.Item.transform.SetParent(null, true);
                    rig.Item.transform.localScale = rig.Item.reverseTransformSettings ? Vector3.one : rig.Item.putDownScale;
                    foreach (var transform in rig.Transforms) if (transform != null) transform.gameObject.layer = 22;
                    foreach (var collider in rig.Colliders) if (collider != null) collider.enabled = true;
                }
                bool restoreKinematic = !wasPicked && rig.Kinematic;
                foreach (var body in rig.Bodies) if (body != null) body.isKinematic = restoreKinematic;
            }
            // Only rig-related caches are cleared here; Reset clears the rest in its finally
            // block.
            rigs.Clear(); rigsByKey.Clear(); priorLocalZones.Clear(); predictedSequences.Clear(); lastPoseSent.Clear(); createdCopies.Clear(); eventZones.Clear();
        }
        /// <summary>
        /// Carries a captured state together with the generation it was captured in.
        /// </summary>
        internal sealed class NativeTransition { internal ItemState State; internal int Generation; }
        internal static bool IsApplyingRemote { get { return applyDepth > 0; } }
        internal static bool IsApplyingScenario { get { return applyDepth > 0 || scenarioDepth > 0; } }
        internal static void BeginScenario() { scenarioDepth++; }
        /// <summary>
        /// Clamped at zero so an unmatched call cannot make the depth negative; it returns the
        /// passed exception unchanged.
        /// </summary>
        internal static Exception EndScenario(Exception error = null) { scenarioDepth = Math.Max(0, scenarioDepth - 1); return error; }
        /// <summary>
        /// The copy is always a Pose, whatever the source action was.
        /// </summary>
        private static ItemState Copy(ItemState s,bool initial)
        {
            return new ItemState{Sequence=s.Sequence,Revision=s.Revision,TransitionRevision=s.TransitionRevision,ActorId=s.ActorId,
                OwnerId=s.OwnerId,Action=ItemAction.Pose,Initial=initial,Kinematic=s.Kinematic,Scene=s.Scene,Path=s.Path,
                ParentPath=s.ParentPath,SourcePath=s.SourcePath,ComponentIndex=s.ComponentIndex,Position=s.Position,Rotation=s.Rotation,
                LocalPosition=s.LocalPosition,LocalRotation=s.LocalRotation,Scale=s.Scale,Velocity=s.Velocity};
        }
        private static byte[] Projection(ItemState s,bool initial){return ItemStateCodec.Encode(Copy(s,initial));}
        public string Diagnostics { get { return "items: tracked=" + states.Count + ", events=" + eventCount + ", poses=" + pendingPoses.Count; } }
        private static string Key(ItemState s) { return s.Scene + "|" + s.Path + "|" + s.ComponentIndex; }
        /// <summary>
        /// Serial-number comparison that tolerates wraparound: value 2 against previous 0xFFFFFFFE
        /// gives a difference of 4 and counts as newer; equal values are never newer.
        /// </summary>
        private static bool Newer(uint value, uint previous) { return unchecked((int)(value - previous)) > 0; }
        /// <summary>
        /// Requires a connection, a completed scene snapshot sync, no world-simulation block and no
        /// scene load pending.
        /// </summary>
        private static bool Ready(NetworkService n) { return n != null && n.IsConnected && n.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation && string.IsNullOrEmpty(SceneHelper.PendingScene); }
        private uint NextSequence() { return ++sequence == 0 ? sequence = 1 : sequence; }
        private uint NextRevision() { return ++revision == 0 ? revision = 1 : revision; }
        /// <summary>
        /// The resetting flag blocks re-entry and makes local notifications ignored meanwhile; the
        /// finally block clears all state even if restoring replicas throws.
        /// </summary>
        public void Reset()
        {
            if (resetting) return;
            resetting = true; generation++;
            try
            {
                RestoreReplicas();
            }
            finally
            {
                bufferedLocal.Clear(); states.Clear(); copySources.Clear(); pendingPoses.Clear(); pendingEvents.Clear(); applied.Clear(); appliedTransitions.Clear(); pendingSince.Clear(); drops.Clear();
                requests.Clear(); rate.Clear(); receipts.Clear(); workKeys.Clear(); workStates.Clear(); sequence = revision = copies = 0; eventCount = eventCursor = poseCursor = 0;
                nextPoseAt = nextPendingAt = nextRecovery = 0f; needsRecovery = false; resetting = false; recoveryAttempts = 0;
            }
        }
        /// <summary>
        /// A local copy gets the path "&lt;source
        /// path&gt;/bloodlink-copy:&lt;player&gt;:&lt;ordinal&gt;" with component index 0, for
        /// example ".../bloodlink-copy:3:2"; ValidCopyRequest on the host expects exactly this
        /// form.
        /// </summary>
        public void RegisterCopy(ItemIdentifier original, ItemIdentifier copy, NetworkService n)
        {
            if (IsApplyingRemote || resetting || original == null || copy == null || n == null || !n.IsConnected) return;
            string scene, path; byte index;
            if (!SceneObjectIdentity.TryBuild(original, out scene, out path, out index)) return;
            uint ordinal = ++copies == 0 ? copies = 1 : copies;
            string copyPath = path + "/bloodlink-copy:" + n.LocalPlayerId + ":" + ordinal;
            SceneObjectIdentity.AssignPath(copy.transform, scene, copyPath);
            copySources[scene + "|" + copyPath + "|0"] = path;
            createdCopies.Add(scene + "|" + copyPath + "|0");
        }
        private ItemState Capture(ItemIdentifier item, ItemAction action, NetworkService n)
        {
            string scene, path;
            byte index;
            if (item == null || !SceneObjectIdentity.TryBuild(item, out scene, out path, out index)) return null;
            string parentPath = "";
            // A pickup carries no parent path, because the holding parent is not shared.
            if (action != ItemAction.PickUp && item.transform.parent != null) SceneObjectIdentity.TryBuildPath(item.transform.parent, out parentPath);
            var body = item.GetComponent<Rigidbody>() ?? item.GetComponentInChildren<Rigidbody>(true);
            var state = new ItemState
            {
                Sequence = NextSequence(), ActorId = n.LocalPlayerId,
                OwnerId = action == ItemAction.PickUp ? n.LocalPlayerId : 0, Action = action,
                Scene = scene, Path = path, ComponentIndex = index,
                ParentPath = parentPath,
                Position = item.transform.position,
                Rotation = item.transform.rotation,
                LocalPosition = item.transform.localPosition,
                LocalRotation = item.transform.localRotation,
                Scale = action == ItemAction.PickUp ? item.transform.lossyScale : item.transform.localScale,
                Kinematic = body == null || body.isKinematic,
                Velocity = body != null && !body.isKinematic ? body.velocity : Vector3.zero
            };
            string source;
            if (copySources.TryGetValue(Key(state), out source)) state.SourcePath = source;
            return state;
        }
        /// <summary>
        /// Returns null when the capture cannot be built; the generation stamp lets
        /// PublishTransition drop a capture made before an intervening Reset.
        /// </summary>
        internal NativeTransition PrepareTransition(ItemIdentifier item, ItemAction action, NetworkService n)
        {
            if (resetting || IsApplyingRemote || SceneObjectStateSync.IsApplyingRemote || item == null || n == null || !n.IsConnected || n.LocalPlayerId == 0) return null;
            var state = Capture(item, action, n);
            if (state == null) return null;
            RegisterRig(item);
            return new NativeTransition { State = state, Generation = generation };
        }
        internal void PublishTransition(NativeTransition capture, NetworkService n)
        {
            if (capture == null || capture.Generation != generation || resetting || IsApplyingRemote || n == null || !n.IsConnected) return;
            var state = capture.State;
            // The host commits without applying, because the local game already made the change; a
            // client records a prediction and sends a request.
            if (n.IsHost) Commit(state, n, false);
            else { predictedSequences[Key(state)] = state.Sequence; SendOrBuffer(state, n); }
        }
        public void Notify(ItemIdentifier item, ItemAction action, NetworkService n) { PublishTransition(PrepareTransition(item, action, n), n); }
        /// <summary>
        /// A throw is sent only by clients and records no prediction.
        /// </summary>
        internal void NotifyThrow(ItemIdentifier item,NetworkService n)
        {
            if(item==null||n==null||!n.IsConnected||n.IsHost||IsApplyingRemote||resetting)return;
            var state=Capture(item,ItemAction.Throw,n);if(state==null)return;SendOrBuffer(state,n);
        }
        /// <summary>
        /// Sends directly only when nothing is buffered, so requests reach the host in order. On
        /// overflow the whole buffer is dropped and recovery is flagged.
        /// </summary>
        private void SendOrBuffer(ItemState state, NetworkService n)
        {
            if (bufferedLocal.Count == 0 && Ready(n) && n.SendToHost(MessageType.ItemRequest, ItemStateCodec.Encode(state))) return;
            if (bufferedLocal.Count >= 64) { bufferedLocal.Clear(); needsRecovery = true; return; }
            bufferedLocal.Enqueue(state);
        }
        /// <summary>
        /// Sends the requester the host's current pose as an initial baseline with a fresh
        /// revision, and records it as the receipt so retransmits get the same correction.
        /// </summary>
        private void Correct(ItemState request, ItemState previous, ItemIdentifier item, uint sender, NetworkService n)
        {
            var baseline = previous != null ? Copy(previous, true) : Capture(item, ItemAction.Pose, n);
            if (baseline == null) return;
            baseline.Action = ItemAction.Pose; baseline.Initial = true;
            CapturePose(item, baseline); baseline.Revision = NextRevision();
            // The stored copy is non-initial, so later pose broadcasts from it are regular
            // updates.
            states[Key(baseline)] = Copy(baseline, false);
            byte[] payload = ItemStateCodec.Encode(baseline);
            receipts.Record(sender, request.Sequence, payload);
            n.SendToPlayer(sender, MessageType.ItemState, payload);
        }
        /// <summary>
        /// A non-copy passes. A copy must use the sender's own prefix, a non-zero ordinal and
        /// component index 0, and the sender must be within 12 units (144 squared) of an infinite
        /// source.
        /// </summary>
        private bool ValidCopyRequest(ItemState s, uint sender, PlayerSnapshot actor)
        {
            if (string.IsNullOrEmpty(s.SourcePath)) return true;
            string prefix = s.SourcePath + "/bloodlink-copy:" + sender + ":";
            uint ordinal;
            if (s.ComponentIndex != 0 || !s.Path.StartsWith(prefix, StringComparison.Ordinal)
                || !uint.TryParse(s.Path.Substring(prefix.Length), out ordinal) || ordinal == 0) return false;
            var source = SceneObjectIdentity.Resolve<ItemIdentifier>(s.Scene, s.SourcePath);
            return source != null && source.infiniteSource && (actor.Position - source.transform.position).sqrMagnitude <= 144f;
        }
        /// <summary>
        /// Host-side validation of a client request. It ends in one of four outcomes: silent drop,
        /// cached resend, corrective baseline, or commit and broadcast.
        /// </summary>
        public void ReceiveRequest(uint sender, byte[] payload, NetworkService n)
        {
            if (!n.IsHost || !Ready(n) || !SceneLoadPatch.CanDriveMechanisms(sender) || !n.Players.TryGetValue(sender, out var actor) || actor == null ||
                !n.HasFreshPlayerSnapshot(sender, .75f)) return;
            var s = ItemStateCodec.Decode(payload);
            // Requests must be fresh, unrevisioned transitions for the current scene.
            if (!SceneObjectIdentity.IsCurrentScene(s.Scene) || s.Revision != 0 || s.TransitionRevision != 0 || s.Initial || s.Action == ItemAction.Pose) return;
            // Duplicates are answered from the receipt cache before rate limiting, so retries do
            // not use up the sender's budget.
            byte[] cached; if (receipts.TryGet(sender, s.Sequence, out cached)) { n.SendToPlayer(sender, MessageType.ItemState, cached); return; }
            if (!rate.TryAccept(sender, n.NetworkTimeSeconds) || !requests.TryAccept(sender, s.Sequence)) return;
            // A dead player can only put items down.
            if (actor.Health <= 0 || (actor.MovementFlags & PlayerMovementFlags.Dead) != 0)
                if (s.Action != ItemAction.PutDown) return;
            string key = Key(s);
            ItemState previous; states.TryGetValue(key, out previous);
            // An item held by another player is not taken; the sender gets the current pose
            // instead.
            if (previous != null && previous.OwnerId != 0 && previous.OwnerId != sender)
            {
                var current = Copy(previous, true);
                var currentItem = Resolve(previous); if (currentItem != null) CapturePose(currentItem, current);
                current.Revision = NextRevision(); byte[] corrected = ItemStateCodec.Encode(current);
                receipts.Record(sender, s.Sequence, corrected); n.SendToPlayer(sender, MessageType.ItemState, corrected); return;
            }
            // An unknown key must be a valid copy; a known key must keep the same source path.
            if (previous == null) { if (!ValidCopyRequest(s, sender, actor)) return; }
            else if (!string.Equals(previous.SourcePath ?? "", s.SourcePath ?? "", StringComparison.Ordinal)) return;
            // A copy not yet known to the host can only come into existence by being picked up.
            if (previous == null && !string.IsNullOrEmpty(s.SourcePath) && s.Action != ItemAction.PickUp) return;
            var item = Resolve(s); if (item == null) return;
            // Ownership asks are corrective: all mutations stay behind the
            // host's current native gameplay state.
            if (s.Action != ItemAction.PickUp && (previous == null || previous.OwnerId != sender)) { if (s.Action != ItemAction.Throw) { Correct(s, previous, item, sender, n); return; } }
            // A throw is honoured only just after the same sender put the item down (within 1 s)
            // and from within 12 units. It only adds force, and the previous state is recorded as
            // the receipt without a broadcast.
            if (s.Action == ItemAction.Throw)
            {
                DropReceipt drop;
                if (previous == null || previous.OwnerId != 0 || !drops.TryGetValue(key, out drop) || drop.Actor != sender || Time.unscaledTime - drop.At > 1f ||
                    (actor.Position - item.transform.position).sqrMagnitude > 144f) return;
                drops.Remove(key);
                foreach (var body in RegisterRig(item).Bodies)
                    if (body != null && !body.isKinematic) body.AddForce((actor.ViewRotation * Vector3.forward + Vector3.up * .1f) * 5000f);
                receipts.Record(sender, s.Sequence, Projection(previous, false));
                return;
            }
            if (s.Action == ItemAction.PickUp)
            {
                if ((actor.Position - item.transform.position).sqrMagnitude > 144f) { Correct(s, previous, item, sender, n); return; }
            }
            if (s.Action == ItemAction.PutDown)
            {
                if ((s.Position - actor.Position).sqrMagnitude > 144f) { Correct(s, previous, item, sender, n); return; }
                // A placement parent must lie within a place zone, within 12 units of the actor
                // and outside the item; the item's own put-down offsets then replace the pose sent
                // by the client.
                if (!string.IsNullOrEmpty(s.ParentPath))
                {
                    var parent = SceneObjectIdentity.Resolve<Transform>(s.Scene, s.ParentPath);
                    if (parent == null || parent.GetComponentInParent<ItemPlaceZone>(true) == null ||
                        (parent.position - actor.Position).sqrMagnitude > 144f || parent.IsChildOf(item.transform))
                    { Correct(s, previous, item, sender, n); return; }
                    s.LocalPosition = item.reverseTransformSettings ? Vector3.zero : item.putDownPosition;
                    s.LocalRotation = item.reverseTransformSettings ? Quaternion.identity : Quaternion.Euler(item.putDownRotation);
                    s.Position = parent.TransformPoint(s.LocalPosition); s.Rotation = parent.rotation * s.LocalRotation;
                }
                // An item placed under a parent is kinematic; one put down freely is not.
                s.Kinematic = !string.IsNullOrEmpty(s.ParentPath);
                s.Scale = item.reverseTransformSettings ? Vector3.one : item.putDownScale;
            }
            if (s.Action == ItemAction.PickUp)
            {
                // A successful pickup starts from the host's view of the
                // holder, not from the pose sent with the request.
                s.Position = actor.Position + Vector3.up * 1.1f + actor.ViewRotation * Vector3.forward * .7f;
                s.Rotation = actor.ViewRotation;
                // Uses putDownScale when reverseTransformSettings is set and Vector3.one
                // otherwise, the opposite of the put-down branch.
                s.Scale = item.reverseTransformSettings ? item.putDownScale : Vector3.one;
                s.Kinematic = true; s.Velocity = Vector3.zero;
                s.LocalPosition = Vector3.zero; s.LocalRotation = Quaternion.identity;
            }
            s.OwnerId = s.Action == ItemAction.PickUp ? sender : 0;
            s.ActorId = sender; byte[] committed = Commit(s, n, true);
            if (committed != null) receipts.Record(sender, s.Sequence, committed);
        }
        /// <summary>
        /// Revision and TransitionRevision both get the same new revision. When apply is set the
        /// host applies the state through TryProcess first; a failure there, or a reset during it,
        /// cancels the commit and the broadcast.
        /// </summary>
        private byte[] Commit(ItemState state, NetworkService n, bool apply)
        {
            state.Revision = state.TransitionRevision = NextRevision(); state.Initial = false;
            int owningGeneration = generation;
            if (apply && !TryProcess(state, n)) return null;
            if (owningGeneration != generation) return null;
            states[Key(state)] = state;
            // The put-down receipt is what later authorises a Throw; a pickup clears it.
            if (state.Action == ItemAction.PutDown) drops[Key(state)] = new DropReceipt { Actor = state.ActorId, At = Time.unscaledTime };
            if (state.Action == ItemAction.PickUp) drops.Remove(Key(state));
            byte[] payload = ItemStateCodec.Encode(state);
            n.BroadcastReliable(MessageType.ItemState, payload);
            return payload;
        }
        /// <summary>
        /// Client-side intake. Stale states are dropped by revision, applied at once when possible,
        /// or queued with a pending timestamp.
        /// </summary>
        public void Receive(byte[] payload, NetworkService n)
        {
            if (n.IsHost) return;
            var s = ItemStateCodec.Decode(payload);
            // Revision 0 means unrevisioned, and throws are never broadcast, so both are ignored.
            if (!SceneObjectIdentity.IsCurrentScene(s.Scene) || s.Revision == 0 || s.Action == ItemAction.Throw) return;
            string key = Key(s);
            if (s.Action == ItemAction.Pose)
            {
                uint lastPose;
                if (applied.TryGetValue(key, out lastPose) && !Newer(s.Revision, lastPose)) return;
                // Only the newest pending pose per key is kept.
                ItemState pendingPose; if (pendingPoses.TryGetValue(key, out pendingPose) && !Newer(s.Revision, pendingPose.Revision)) return;
                if (Ready(n) && TryProcess(s, n)) return;
                // At most 2048 distinct keys may wait for poses; beyond that recovery is flagged
                // instead.
                if (pendingPoses.Count >= 2048 && !pendingPoses.ContainsKey(key)) { needsRecovery = true; return; }
                pendingPoses[key] = s;
            }
            else
            {
                uint lastTransition;
                if (appliedTransitions.TryGetValue(key, out lastTransition) && !Newer(s.TransitionRevision, lastTransition)) return;
                Queue<PendingEvent> ordered;
                if (!pendingEvents.TryGetValue(key, out ordered))
                {
                    // A transition is applied directly only when its key has no queue, which keeps
                    // transitions in order.
                    if (Ready(n) && TryProcess(s, n)) return;
                    ordered = new Queue<PendingEvent>(); pendingEvents.Add(key, ordered);
                }
                foreach (var event_ in ordered) if (event_.State.TransitionRevision == s.TransitionRevision) return;
                // At most 256 transitions may wait across all keys.
                if (eventCount >= 256) { needsRecovery = true; return; }
                ordered.Enqueue(new PendingEvent { State = s }); eventCount++;
            }
            if (!pendingSince.ContainsKey(key)) pendingSince[key] = Time.unscaledTime;
        }
        /// <summary>
        /// Returns true when the state is consumed (applied, stale, or failed with an exception)
        /// and false when it must stay pending.
        /// </summary>
        private bool TryProcess(ItemState state, NetworkService n)
        {
            string key = Key(state);
            uint lastTransition; appliedTransitions.TryGetValue(key, out lastTransition);
            if (state.Action != ItemAction.Pose && !Newer(state.TransitionRevision, lastTransition)) return true;
            // A non-initial pose from a transition not yet applied waits. Example: with applied
            // transition 4, a pose carrying transition 5 returns false until transition 5 arrives.
            if (state.Action == ItemAction.Pose && !state.Initial && Newer(state.TransitionRevision, lastTransition)) return false;
            uint lastRevision; if (applied.TryGetValue(key, out lastRevision) && !Newer(state.Revision, lastRevision)) return true;
            int owningGeneration = generation;
            try
            {
                if (!ApplyState(state, n)) return false;
                // A reset during apply counts as consumed, and nothing is written into the cleared
                // tables.
                if (owningGeneration != generation) return true;
                applied[key] = state.Revision;
                if (state.Initial || state.Action != ItemAction.Pose) appliedTransitions[key] = state.TransitionRevision;
                ItemState current; if (!states.TryGetValue(key, out current) || Newer(state.Revision, current.Revision)) states[key] = state;
                return true;
            }
            catch (Exception ex)
            {
                if (owningGeneration != generation) return true;
                // A failing state is marked applied so it is not retried forever, and recovery is
                // flagged.
                applied[key] = state.Revision; if (state.Action != ItemAction.Pose) appliedTransitions[key] = state.TransitionRevision; needsRecovery = true;
                UnityEngine.Debug.LogWarning("Bloodlink item apply failed for " + state.Path + ": " + ex.Message); return true;
            }
        }
        /// <summary>
        /// Per-frame driver. It resets on disconnect, flushes buffered requests, drains pending
        /// queues, runs recovery, and on the host broadcasts poses and keeps remote holders' items
        /// in place.
        /// </summary>
        public void Update(NetworkService n)
        {
            if (n == null || !n.IsConnected) { if (rigs.Count != 0 || states.Count != 0 || pendingPoses.Count != 0 || pendingEvents.Count != 0 || bufferedLocal.Count != 0) Reset(); return; }
            if (!Ready(n)) return;
            // A host alone has nobody to send to; zeroing nextPoseAt makes the first broadcast
            // happen at once when a player joins.
            if (n.IsHost && n.Players.Count <= 1) { nextPoseAt = 0f; return; }
            if (!n.IsHost)
                for (int i = 0; i < 8 && bufferedLocal.Count > 0; i++)
                {
                    if (!n.SendToHost(MessageType.ItemRequest, ItemStateCodec.Encode(bufferedLocal.Peek()))) break;
                    bufferedLocal.Dequeue();
                }
            float now = Time.unscaledTime; int owningGeneration = generation;
            if (now >= nextPendingAt)
            {
                nextPendingAt = now + .1f;
                workKeys.Clear(); workKeys.AddRange(pendingEvents.Keys);
                // Each 0.1 s pass handles at most 64 keys, round-robin. Example: with 100 keys and
                // cursor 80 it visits keys 80–99 and 0–43, and the cursor becomes 44.
                int countWork = workKeys.Count; int stepWork = Math.Min(64, countWork);
                for (int i = 0; i < stepWork; i++)
                {
                    string key = workKeys[(eventCursor + i) % countWork]; var queue = pendingEvents[key];
                    // Only the head of each queue is tried, so a blocked transition holds back the
                    // later ones for that key.
                    if (queue.Count > 0 && TryProcess(queue.Peek().State, n)) { if (owningGeneration != generation) return; queue.Dequeue(); eventCount--; }
                    if (queue.Count == 0) { pendingEvents.Remove(key); if (!pendingPoses.ContainsKey(key)) pendingSince.Remove(key); }
                }
                eventCursor = countWork == 0 ? 0 : (eventCursor + stepWork) % countWork;
                workKeys.Clear(); workKeys.AddRange(pendingPoses.Keys); countWork = workKeys.Count; stepWork = Math.Min(64, countWork);
                for (int i = 0; i < stepWork; i++)
                {
                    string key = workKeys[(poseCursor + i) % countWork];
                    if (TryProcess(pendingPoses[key], n)) { if (owningGeneration != generation) return; pendingPoses.Remove(key); if (!pendingEvents.ContainsKey(key)) pendingSince.Remove(key); }
                }
                poseCursor = countWork == 0 ? 0 : (poseCursor + stepWork) % countWork;
                foreach (var since in pendingSince.Values) if (now - since > 20f) { needsRecovery = true; break; }
                // Recovery is throttled to once every 10 s and discards all pending work. A client
                // requests a resync at most 3 times, because only Reset sets the count back.
                if (needsRecovery && now >= nextRecovery)
                {
                    nextRecovery = now + 10f; needsRecovery = false;
                    pendingEvents.Clear(); pendingPoses.Clear(); pendingSince.Clear(); eventCount = 0;
                    if (!n.IsHost) { if (recoveryAttempts++ < 3) n.SendToHost(MessageType.ResyncRequest, Array.Empty<byte>()); }
                    UnityEngine.Debug.LogWarning("Bloodlink unresolved item state: bounded baseline recovery requested or exhausted.");
                }
            }
            bool publishPoses = n.IsHost && now >= nextPoseAt;
            if (publishPoses) nextPoseAt = now + .1f;
            // A snapshot is taken because Resolve and pose publishing modify states during the
            // loop.
            workStates.Clear(); workStates.AddRange(states.Values);
            foreach (var state in workStates)
            {
                var item = Resolve(state); if (item == null) continue;
                PlayerSnapshot owner;
                // Items held by other players are placed 1.1 units up and 0.7 units forward along
                // the holder's view.
                if (state.OwnerId != 0 && state.OwnerId != n.LocalPlayerId && n.Players.TryGetValue(state.OwnerId, out owner))
                    item.transform.SetPositionAndRotation(owner.Position + Vector3.up * 1.1f + owner.ViewRotation * Vector3.forward * .7f, owner.ViewRotation);
                if (publishPoses && state.OwnerId == 0)
                {
                    var pose = Copy(state, false); CapturePose(item, pose);
                    float lastSend;
                    // A pose is sent when it changed past the thresholds in PoseChanged, or as a
                    // heartbeat at least once per second.
                    if (PoseChanged(state, pose) || !lastPoseSent.TryGetValue(Key(state), out lastSend) || now - lastSend >= 1f)
                    {
                        lastPoseSent[Key(state)] = now; pose.Revision = NextRevision(); states[Key(pose)] = pose;
                        n.BroadcastUnreliable(MessageType.ItemState, ItemStateCodec.Encode(pose));
                    }
                }
            }
        }
        /// <summary>
        /// Sends a joining player every known item as an initial pose with a fresh revision; these
        /// copies are not stored.
        /// </summary>
        public void SendCurrent(NetworkService n, uint player)
        {
            if (!n.IsHost) return;
            foreach (var original in new List<ItemState>(states.Values))
            {
                var item = Resolve(original); if (item == null) continue;
                var current = Copy(original, true); CapturePose(item, current); current.Revision = NextRevision();
                n.SendToPlayer(player, MessageType.ItemState, ItemStateCodec.Encode(current));
            }
        }
        /// <summary>
        /// Host side: each item held by the departing player is released through a committed,
        /// applied put-down that is broadcast to everyone.
        /// </summary>
        public void ForgetPlayer(NetworkService n, uint player)
        {
            requests.Remove(player); rate.Remove(player);
            if (!n.IsHost) return;
            foreach (var original in new List<ItemState>(states.Values))
            {
                if (original.OwnerId != player) continue;
                var item = Resolve(original); if (item == null) continue;
                var release = Copy(original, false);
                release.Sequence = NextSequence();
                release.OwnerId = 0;
                release.ActorId = n.LocalPlayerId;
                release.Action = ItemAction.PutDown;
                release.ParentPath = "";
                release.Kinematic = false;
                release.Position = item.transform.position;
                release.Rotation = item.transform.rotation;
                release.Scale = item.putDownScale;
                Commit(release, n, true);
            }
        }
        /// <summary>
        /// Per-item cache of the components sync changes, plus the last remote pose and when it
        /// arrived, used for client smoothing.
        /// </summary>
        private sealed class ItemRig
        {
            internal ItemIdentifier Item; internal string Key; internal Rigidbody[] Bodies; internal Collider[] Colliders;
            internal Transform[] Transforms;
            internal bool AppliedReplica, Kinematic; internal ItemState RemotePose; internal float ReceivedAt;
        }
        private sealed class PendingEvent { internal ItemState State; }
        private sealed class DropReceipt { internal uint Actor; internal float At; }
    }
}
