/*
 * Keeps room activation consistent across a networked session by taking over doors and room-only
 * object activators in the active scene. Harmony patches send Activate, Deactivate and door
 * opening into Route and DoorOpened, which record per-room player interest through Interest. A
 * client shows rooms it predicts locally and asks the host, and ReceiveRequest checks each request
 * before applying it for the sender. The host decides each room's state from interest, player
 * positions inside its collider bounds and portal endpoints, deactivates idle rooms after a grace
 * period from Update, and broadcasts revisioned states that ReceiveState applies on clients. Room
 * roots and activator verdicts stay cached until InvalidateDiscovery or Reset clears them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class RoomStreaming {
    /// <summary>
    /// Seconds a room must stay unwanted before it is deactivated; host and client both measure it
    /// against Time.unscaledTime.
    /// </summary>
    private const float UnloadGraceSeconds = 1.5f;
    /// <summary>
    /// Tracking record for one room root. Players is the host's interest set, PredictedUntil is a
    /// client's local prediction window, Applied is the last host revision applied on a client with
    /// 0 meaning none, and LastActive is the state last published or received, which Update
    /// compares with the live activeSelf.
    /// </summary>
    private sealed class Resident {
        internal GameObject Room;
        internal string Scene;
        internal string Path;
        internal bool LastActive;
        /// <summary>
        /// Set once interest has touched the room; only such rooms are released automatically by
        /// the host's Update, and it is cleared when the room's state changes outside this code.
        /// </summary>
        internal bool StreamingControlled;
        internal bool HasBounds;
        internal Bounds Bounds;
        internal Matrix4x4 BoundsMatrix;
        internal float PredictedUntil;
        internal float ReleaseAt;
        internal float RetryBoundsAt;
        internal uint Applied;
        internal readonly HashSet<uint> Players = new();
    }
    /// <summary>
    /// Reused by PhysicallyOccupied to collect colliders without allocating a list per call.
    /// </summary>
    private static readonly List<Collider> boundsDiscoveryScratch = new();
    private static readonly Dictionary<GameObject, Resident> rooms = new();
    /// <summary>
    /// Player id to an unscaledTime deadline; while a deadline holds and that player has no fresh
    /// snapshot, every room counts as occupied.
    /// </summary>
    private static readonly Dictionary<uint, float> joiningReservations = new();
    /// <summary>
    /// Cached Owns verdict per activator, negative verdicts included.
    /// </summary>
    private static readonly Dictionary<ObjectActivator, bool> streamers = new();
    private static readonly HashSet<GameObject> authoredRooms = new();
    private static readonly HashSet<GameObject> portalRooms = new();
    /// <summary>
    /// Drops duplicate or out-of-order client requests by their per-sender sequence.
    /// </summary>
    private static readonly ReliableEventSequenceTracker requests = new();
    private static readonly DamageRequestRateLimiter rate = new(16f, 12f);
    /// <summary>
    /// sequence numbers this client's requests and revision numbers host broadcasts; both skip 0 on
    /// wrap. doorActor is the player a door opening is credited to, 0 for none.
    /// </summary>
    private static uint sequence, revision, doorActor;
    private static int lastDoorCheckFrame = -1;
    /// <summary>
    /// applying is true while this code toggles rooms; Route declines while it is set, so activator
    /// calls caused by those toggles run natively instead of being routed again.
    /// </summary>
    private static bool rootsKnown, doorInMotion, applying;
    private static float tickAt;
    private static int receivedRoomRequests;
    internal static bool IsApplying => applying;
    internal static string Diagnostics => $"rooms: roots={authoredRooms.Count}, tracked={rooms.Count}, activators={streamers.Count}, requests={receivedRoomRequests}";
    /// <summary>
    /// Clears every cache, tracker and counter; Update calls it when the connection drops while
    /// anything is still tracked.
    /// </summary>
    internal static void Reset() {
        boundsDiscoveryScratch.Clear(); rooms.Clear(); joiningReservations.Clear(); streamers.Clear(); authoredRooms.Clear(); portalRooms.Clear();
        requests.Clear(); rate.Clear(); rootsKnown = applying = false; doorActor = revision = sequence = 0; tickAt = 0; receivedRoomRequests = 0; lastDoorCheckFrame = -1;
    }
    private static NetworkService Network => BloodlinkPlugin.Instance?.Network;
    /// <summary>
    /// Room traffic waits until connected with scene snapshots synced, shared simulation not
    /// blocked and no scene load pending.
    /// </summary>
    private static bool Ready => Network != null && Network.IsConnected && Network.SceneSnapshotSyncReady && !SceneLoadPatch.BlocksSharedWorldSimulation && string.IsNullOrEmpty(SceneHelper.PendingScene);
    /// <summary>
    /// A room candidate must be in the active scene, carry a primed identity so peers can resolve
    /// it by path, not be a checkpoint backup and not sit under a player or enemy.
    /// </summary>
    private static bool Authored(GameObject go) => go != null && go.scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene() && SceneObjectIdentity.HasPrimedIdentity(go.transform) && !SceneObjectIdentity.IsCheckpointBackup(go.transform) && go.GetComponentInParent<NewMovement>(true) == null && go.GetComponentInParent<EnemyIdentifier>(true) == null;
    /// <summary>
    /// Collects every authored room a door activates or deactivates plus each authored GoreZone
    /// object, then the rooms containing a portal entry or exit. It is skipped while a scene load
    /// is pending, and rootsKnown is set first so the scan runs once until InvalidateDiscovery.
    /// </summary>
    private static void Roots() {
        if (rootsKnown || !string.IsNullOrEmpty(SceneHelper.PendingScene)) return; rootsKnown = true;
        authoredRooms.Clear();
        foreach (var d in SceneQuery.Find<Door>(true)) {
            if (d == null || d.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene()) continue;
            if (d.activatedRooms != null) foreach (var r in d.activatedRooms) if (Authored(r)) authoredRooms.Add(r);
            if (d.deactivatedRooms != null) foreach (var r in d.deactivatedRooms) if (Authored(r)) authoredRooms.Add(r);
        }
        foreach (var g in SceneQuery.Find<GoreZone>(true)) if (g != null && Authored(g.gameObject)) authoredRooms.Add(g.gameObject);
        portalRooms.Clear();
        foreach (var p in SceneQuery.Find<ULTRAKILL.Portal.Portal>(true)) {
            if (p == null || p.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene()) continue;
            AddPortalRoom(p.entry); AddPortalRoom(p.exit);
        }
    }
    /// <summary>
    /// Walks up from a portal endpoint and marks the nearest enclosing room root; an endpoint
    /// outside any root adds nothing.
    /// </summary>
    private static void AddPortalRoom(Transform endpoint) {
        for (var current = endpoint; current != null; current = current.parent)
            if (authoredRooms.Contains(current.gameObject)) { portalRooms.Add(current.gameObject); return; }
    }
    private static bool PortalEndpointRoom(GameObject room) => room != null && portalRooms.Contains(room);
    internal static bool IsRoomRoot(GameObject go) {
        if (Network == null || !Network.IsConnected || go == null) return false;
        Roots(); return authoredRooms.Contains(go);
    }
    internal static void InvalidateDiscovery() { rootsKnown = false; streamers.Clear(); lastDoorCheckFrame = -1; }
    /// <summary>
    /// Accepts a target list only if every non-null entry is an authored room already known or
    /// containing a GoreZone; accepted entries join authoredRooms and set any. A null list passes
    /// without setting any, so an activator with both lists null is rejected by Owns.
    /// </summary>
    private static bool RoomList(GameObject[] targets, ref bool any) {
        if (targets == null) return true;
        foreach (var room in targets) {
            if (room == null) continue;
            if (!Authored(room) || (!authoredRooms.Contains(room) && room.GetComponentInChildren<GoreZone>(true) == null)) return false;
            authoredRooms.Add(room); any = true;
        }
        return true;
    }
    /// <summary>
    /// Claims an activator only if it has a trigger collider, no persistent onActivate or
    /// onDisActivate listeners, and target lists holding nothing but rooms, at least one. Early
    /// rejections for connection, pending scene or enemy activators are not cached; every verdict
    /// past them is.
    /// </summary>
    internal static bool Owns(ObjectActivator a) {
        if (Network == null || !Network.IsConnected || !string.IsNullOrEmpty(SceneHelper.PendingScene) || a == null || !Authored(a.gameObject) || a.forEnemies) return false;
        if (streamers.TryGetValue(a, out var known)) return known; Roots();
        bool any = false;
        bool trigger = false; foreach (var c in a.GetComponents<Collider>()) if (c.isTrigger) trigger = true;
        known = trigger && a.events != null && (a.events.onActivate == null || a.events.onActivate.GetPersistentEventCount() == 0)
            && (a.events.onDisActivate == null || a.events.onDisActivate.GetPersistentEventCount() == 0)
            && RoomList(a.events.toActivateObjects, ref any) && RoomList(a.events.toDisActivateObjects, ref any) && any;
        streamers[a] = known; return known;
    }
    /// <summary>
    /// Creates a record lazily; rooms that are not authored or have no buildable path give null,
    /// which callers skip. LastActive starts from the current state, so Update does not republish
    /// untouched rooms.
    /// </summary>
    private static Resident Get(GameObject go) {
        if (rooms.TryGetValue(go, out var r)) return r;
        string path;
        if (!Authored(go) || !SceneObjectIdentity.TryBuildPath(go.transform, out path)) return null;
        r = new Resident { Room = go, Path = path, Scene = go.scene.name, LastActive = go.activeSelf }; rooms[go] = r; return r;
    }
    /// <summary>
    /// On the host, adds or removes the actor from each room's interest set, then activates the
    /// room at once or deactivates it after the grace period, and publishes the state. On a client
    /// only enabling has effect: the room is shown immediately and held for max(2, ping × 0.004)
    /// seconds, e.g. 2 s at 300 ms ping and 4 s at 1000 ms, while the host's answer arrives.
    /// </summary>
    private static void Interest(GameObject[] list, uint actor, bool enabled) {
        if (list == null) return; Roots();
        foreach (var room in list) {
            if (room == null) continue;
            var r = Get(room); if (r == null) continue;
            if (Network.IsHost) {
                if (enabled) { r.Players.Add(actor); r.ReleaseAt = 0; } else r.Players.Remove(actor);
                r.StreamingControlled = true;
                if (RoomStreamingPolicy.KeepActive(r.Players.Count > 0, PhysicallyOccupied(r), PortalEndpointRoom(room))) {
                    r.ReleaseAt = 0;
                    if (!room.activeSelf) room.SetActive(true);
                } else {
                    if (r.ReleaseAt == 0) r.ReleaseAt = Time.unscaledTime + UnloadGraceSeconds;
                    // The first call after interest is lost only starts the timer; later calls or
                    // the host's Update complete the release.
                    if (room.activeSelf && Time.unscaledTime >= r.ReleaseAt && !DoorTransitioning()) room.SetActive(false);
                }
                Publish(r);
            } else if (enabled) {
                r.PredictedUntil = Time.unscaledTime + Mathf.Max(2f, Network.PingMilliseconds * 0.004f); r.ReleaseAt = 0;
                if (!room.activeSelf) room.SetActive(true);
            }
        }
    }
    /// <summary>
    /// Reports whether anyone may be inside the room's cached bounds, rebuilt from non-trigger box
    /// and mesh colliders whenever the room's world matrix changes. A room with no usable collider
    /// counts as occupied and is retried after 2 seconds.
    /// </summary>
    private static bool PhysicallyOccupied(Resident r) {
        if (!r.HasBounds && Time.unscaledTime < r.RetryBoundsAt) return true;
        if (!r.HasBounds || r.BoundsMatrix != r.Room.transform.localToWorldMatrix) {
            bool any = false; var bounds = new Bounds();
            r.Room.GetComponentsInChildren(true, boundsDiscoveryScratch);
            foreach (var collider in boundsDiscoveryScratch) {
                if (collider == null || collider.isTrigger || collider.GetComponentInParent<EnemyIdentifier>(true) != null || collider.GetComponentInParent<NewMovement>(true) != null) continue;
                Bounds local;
                if (collider is BoxCollider box) local = new Bounds(box.center, box.size);
                else if (collider is MeshCollider mesh && mesh.sharedMesh != null) local = mesh.sharedMesh.bounds;
                else continue;
                Matrix4x4 o = collider.transform.localToWorldMatrix;
                Vector3 e = local.extents;
                // World-space extents of a rotated, scaled box: each axis sums the absolute matrix
                // entries times the local extents. For example, extents (1,0,0) rotated 90° about
                // Z give (0,1,0).
                Vector3 extents = new Vector3(
                    Mathf.Abs(o.m00) * e.x + Mathf.Abs(o.m01) * e.y + Mathf.Abs(o.m02) * e.z,
                    Mathf.Abs(o.m10) * e.x + Mathf.Abs(o.m11) * e.y + Mathf.Abs(o.m12) * e.z,
                    Mathf.Abs(o.m20) * e.x + Mathf.Abs(o.m21) * e.y + Mathf.Abs(o.m22) * e.z);
                var global = new Bounds(o.MultiplyPoint3x4(local.center), extents * 2f);
                // Colliders over 1000 units across (squared size above 10^6) are ignored so one
                // huge collider does not dominate the room's bounds.
                if (global.size.sqrMagnitude > 1000000f) continue;
                if (!any) { bounds = global; any = true; } else bounds.Encapsulate(global);
            }
            if (!any) { r.RetryBoundsAt = Time.unscaledTime + 2f; return true; }
            // Adds 6 units to the size on each axis, a 3-unit margin per side.
            bounds.Expand(6f);
            r.Bounds = bounds; r.BoundsMatrix = r.Room.transform.localToWorldMatrix; r.HasBounds = true;
        }
        // A client checks its own living player against the bounds; the host relies on the player
        // table below.
        if (!Network.IsHost && MonoSingleton<NewMovement>.TryGetInstance(out var movement) && movement != null && !movement.dead && r.Bounds.Contains(movement.transform.position)) return true;
        // Any unexpired reservation for a known player without a fresh snapshot makes every room
        // count as occupied, so nothing unloads around a joining player.
        foreach (var reservation in joiningReservations) if (Time.unscaledTime < reservation.Value && Network.Players.ContainsKey(reservation.Key) && !Network.HasFreshPlayerSnapshot(reservation.Key)) return true;
        // Only living players count, and remote ones only with a fresh snapshot, so stale
        // positions do not pin rooms.
        foreach (var player in Network.Players.Values)
            if (player.Health > 0 && (player.MovementFlags & PlayerMovementFlags.Dead) == 0 && (player.PlayerId == Network.LocalPlayerId || Network.HasFreshPlayerSnapshot(player.PlayerId)) && r.Bounds.Contains(player.Position)) return true;
        return false;
    }
    /// <summary>
    /// Caches per frame whether any door in the active scene is between its positions; deactivation
    /// waits while one is moving.
    /// </summary>
    private static bool DoorTransitioning() {
        if (lastDoorCheckFrame == Time.frameCount) return doorInMotion;
        lastDoorCheckFrame = Time.frameCount;
        foreach (var door in SceneQuery.FindInActiveScene<Door>(false)) {
            if (door == null || !door.gameObject.scene.IsValid() || door.gameObject.scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene()) continue;
            if (door.gotPos && !door.inPos) return doorInMotion = true;
        }
        return doorInMotion = false;
    }
    /// <summary>
    /// Enables interest in the activate list and disables it in the deactivate list when active is
    /// true, the reverse otherwise, with applying set throughout.
    /// </summary>
    private static void Apply(ObjectActivator a, uint actor, bool active) {
        applying = true;
        try { Interest(a.events.toActivateObjects, actor, active); Interest(a.events.toDisActivateObjects, actor, !active); }
        finally { applying = false; }
    }
    /// <summary>
    /// Returns true when the native Activate or Deactivate body must be skipped; false hands the
    /// call back for reentrant calls, unowned activators, not-ready states or kept native
    /// authority. An activation the native code would ignore (disabled object, spent one-time
    /// activator, obac not ready) is swallowed without effect.
    /// </summary>
    internal static bool Route(ObjectActivator a, bool active, bool ignoreDisabled = false) {
        if (applying || !Owns(a) || !Ready || SharedMechanismPolicy.KeepNativeAuthority(Network.IsHost, Network.IsConnected, Network.Players.Count)) return false;
        if (active && (!a.gameObject.activeSelf && !ignoreDisabled || a.oneTime && a.activated || a.obac != null && !a.obac.readyToActivate)) return true;
        // Mirrors the flags the native method would set; deactivation also cancels any pending
        // delayed Activate invoke.
        if (active) { a.activated = true; a.activating = false; }
        else { if (!a.oneTime) a.activated = false; a.activating = false; a.CancelInvoke("Activate"); }
        Apply(a, Network.LocalPlayerId, active);
        if (!Network.IsHost && SceneObjectIdentity.TryBuild(a, out var scene, out var path, out var component)) {
            // Skips 0 on wrap-around.
            if (++sequence == 0) sequence = 1;
            // The client's world position goes along so the host can check it against the sender's
            // snapshot and the trigger.
            Network.SendToHost(MessageType.SceneObjectState, SceneObjectStateCodec.Encode(new SceneObjectState {
                Sequence = sequence, OwnerId = Network.LocalPlayerId, ComponentIndex = component, Scene = scene, Path = path,
                Operation = SceneObjectOperation.SetActive, Rotation = Quaternion.identity, Position = CaptureLocalPosition(), Active = active }));
        }
        return true;
    }
    private static Vector3 CaptureLocalPosition() => MonoSingleton<NewMovement>.TryGetInstance(out var movement) && movement != null ? movement.transform.position : Vector3.zero;
    /// <summary>
    /// Credits the DoorOpened postfix to actor for the length of Open; the finally restores the
    /// previous actor, so nested or throwing calls leave it correct.
    /// </summary>
    internal static void OpenForPlayer(Door door, uint actor, bool enemy, bool skull) {
        var old = doorActor; doorActor = actor;
        try { door.Open(enemy, skull); }
        finally { doorActor = old; }
    }
    /// <summary>
    /// Adds interest in the door's activated rooms for the credited player, or the local player
    /// when none is set, only once the door is open or starts open.
    /// </summary>
    internal static void DoorOpened(Door door) {
        if (!Ready || door == null || ((!door.open && !door.startOpen) || door.activatedRooms == null ||
            SharedMechanismPolicy.KeepNativeAuthority(Network.IsHost, Network.IsConnected, Network.Players.Count))) return;
        Interest(door.activatedRooms, doorActor != 0 ? doorActor : Network.LocalPlayerId, true);
    }
    /// <summary>
    /// Returns false when the door should behave natively and true otherwise, including while not
    /// ready. The host drops its own interest in the deactivated rooms; a client sends a Pose
    /// request with its position, which ReceiveRequest turns into dropping the deactivated rooms
    /// and adding the activated ones.
    /// </summary>
    internal static bool Optimize(Door door) {
        if (Network == null || !Network.IsConnected || door == null) return false;
        if (SharedMechanismPolicy.KeepNativeAuthority(Network.IsHost, Network.IsConnected, Network.Players.Count)) return false;
        if (!Ready) return true;
        if (Network.IsHost) Interest(door.deactivatedRooms, Network.LocalPlayerId, false);
        else if (SceneObjectIdentity.TryBuild(door, out var scene, out var path, out var component)) {
            if (++sequence == 0) sequence = 1;
            Network.SendToHost(MessageType.SceneObjectState, SceneObjectStateCodec.Encode(new SceneObjectState {
                Sequence = sequence, OwnerId = Network.LocalPlayerId, ComponentIndex = component, Scene = scene, Path = path,
                Operation = SceneObjectOperation.Pose, Rotation = Quaternion.identity, Position = CaptureLocalPosition() }));
        }
        return true;
    }
    /// <summary>
    /// Tests whether p is within about 3 world units of an enabled trigger. For boxes the margin is
    /// divided by lossy scale into local units, so scale 2 gives 1.5; other colliders use
    /// ClosestPoint, with 9 being 3 squared.
    /// </summary>
    private static bool Touching(ObjectActivator a, Vector3 p) {
        foreach (var collider in a.GetComponents<Collider>()) {
            if (collider == null || !collider.enabled || !collider.isTrigger) continue;
            if (collider is BoxCollider box) {
                Vector3 d = box.transform.InverseTransformPoint(p) - box.center, e = box.size * 0.5f, s = box.transform.lossyScale;
                if (Mathf.Abs(d.x) <= e.x + 3f / Mathf.Max(0.01f, Mathf.Abs(s.x)) && Mathf.Abs(d.y) <= e.y + 3f / Mathf.Max(0.01f, Mathf.Abs(s.y)) && Mathf.Abs(d.z) <= e.z + 3f / Mathf.Max(0.01f, Mathf.Abs(s.z))) return true;
            } else if (collider.gameObject.activeInHierarchy && (collider.ClosestPoint(p) - p).sqrMagnitude <= 9f) return true;
        }
        return false;
    }
    /// <summary>
    /// Host-side gate: the sender must be alive, allowed to drive mechanisms and have a snapshot
    /// under 0.75 s old, and the message must carry the sender's id, revision 0, a SetActive or
    /// Pose operation and the current scene, then pass the rate limiter and sequence tracker.
    /// </summary>
    internal static void ReceiveRequest(uint sender, byte[] bytes) {
        if (!Ready || !Network.IsHost || !Network.HasFreshPlayerSnapshot(sender, 0.75f) || !SceneLoadPatch.CanDriveMechanisms(sender) || !Network.Players.TryGetValue(sender, out var player) || player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
        var s = SceneObjectStateCodec.Decode(bytes);
        if (s.OwnerId != sender || s.Revision != 0 || (s.Operation != SceneObjectOperation.SetActive && s.Operation != SceneObjectOperation.Pose) ||
            !SceneObjectIdentity.IsCurrentScene(s.Scene) || !rate.TryAccept(sender, Time.unscaledTime) || !requests.TryAccept(sender, s.Sequence)) return;
        if (s.Operation == SceneObjectOperation.Pose) {
            var door = SceneObjectIdentity.Resolve<Door>(s.Scene, s.Path, s.ComponentIndex);
            // The reported position must lie within 35 units of the host's copy of the player, and
            // the door within 20 units of that copy, before interest changes.
            if (door == null || (s.Position - player.Position).sqrMagnitude > 35f * 35f) return;
            if ((door.transform.position - player.Position).sqrMagnitude < 20f * 20f) { Interest(door.deactivatedRooms, sender, false); Interest(door.activatedRooms, sender, true); }
            return;
        }
        var a = SceneObjectIdentity.Resolve<ObjectActivator>(s.Scene, s.Path, s.ComponentIndex);
        // Activator requests also need the trigger to be touched from either the host's copy of
        // the player or the reported position.
        if (!Owns(a) || (s.Position - player.Position).sqrMagnitude > 35f * 35f || (!Touching(a, player.Position) && !Touching(a, s.Position))) return;
        receivedRoomRequests++; Apply(a, sender, s.Active);
    }
    /// <summary>
    /// Each call consumes a new global revision, also used as Sequence, so every broadcast outranks
    /// earlier ones on clients.
    /// </summary>
    private static SceneObjectState State(Resident r) {
        if (++revision == 0) revision = 1;
        return new SceneObjectState { Sequence = revision, Revision = revision, OwnerId = 1, Operation = SceneObjectOperation.SetActive, Scene = r.Scene, Path = r.Path, Rotation = Quaternion.identity, Active = r.Room.activeSelf };
    }
    private static void Publish(Resident r) {
        if (r.Room == null) return; r.LastActive = r.Room.activeSelf;
        Network.BroadcastReliable(MessageType.RoomStreamState, SceneObjectStateCodec.Encode(State(r)));
    }
    /// <summary>
    /// Applies a host broadcast on a client. Revisions compare with wrap-around arithmetic: with
    /// Applied 0xFFFFFFFF, revision 1 gives a difference of 2 and is accepted, while an equal or
    /// older revision is dropped.
    /// </summary>
    internal static void ReceiveState(byte[] bytes) {
        if (Network == null || Network.IsHost) return;
        var s = SceneObjectStateCodec.Decode(bytes);
        if (s.Operation != SceneObjectOperation.SetActive || s.Revision == 0 || !SceneObjectIdentity.IsCurrentScene(s.Scene)) return;
        var target = SceneObjectIdentity.Resolve<Transform>(s.Scene, s.Path, 0); if (target == null) return;
        var r = Get(target.gameObject);
        if (r == null || (r.Applied != 0 && (int)(s.Revision - r.Applied) <= 0)) return;
        r.Applied = s.Revision; r.LastActive = s.Active;
        if (s.Active) { r.PredictedUntil = 0; r.ReleaseAt = 0; }
        else if (r.ReleaseAt == 0) r.ReleaseAt = Time.unscaledTime + UnloadGraceSeconds;
        applying = true;
        // Activation applies at once; deactivation waits for the prediction window, the grace
        // period, an empty room and still doors, and never hides a portal room. A deferred
        // deactivation is finished by Update, since LastActive is already false.
        try { if (target.gameObject.activeSelf != s.Active && (s.Active || (!PortalEndpointRoom(target.gameObject) && Time.unscaledTime >= r.PredictedUntil && Time.unscaledTime >= r.ReleaseAt && !PhysicallyOccupied(r) && !DoorTransitioning()))) target.gameObject.SetActive(s.Active); }
        finally { applying = false; }
    }
    /// <summary>
    /// Sends a joining player the state of every tracked room, first making sure each authored root
    /// has a record. A player without a fresh snapshot gets a 3-second reservation so rooms stay
    /// loaded around it.
    /// </summary>
    internal static void SendCurrent(uint player) {
        if (Network == null || !Network.IsHost) return;
        if (!Network.HasFreshPlayerSnapshot(player)) joiningReservations[player] = Time.unscaledTime + 3f;
        Roots();
        foreach (var room in authoredRooms) if (room != null) Get(room);
        foreach (var r in new List<Resident>(rooms.Values))
            if (r.Room != null) Network.SendToPlayer(player, MessageType.RoomStreamState, SceneObjectStateCodec.Encode(State(r)));
    }
    /// <summary>
    /// Removing a player from interest sets marks those rooms controlled, so the host's Update can
    /// release them.
    /// </summary>
    internal static void Forget(uint player) {
        requests.Remove(player); rate.Remove(player); joiningReservations.Remove(player);
        foreach (var r in rooms.Values) if (r.Players.Remove(player)) r.StreamingControlled = true;
    }
    /// <summary>
    /// Runs at most every 0.25 s; a host alone only re-polls every 0.5 s and does nothing else.
    /// </summary>
    internal static void Update() {
        if (Network == null || !Network.IsConnected) { if (rooms.Count > 0 || streamers.Count > 0) Reset(); return; }
        if (!Ready || Time.unscaledTime < tickAt) return;
        if (Network.IsHost && Network.Players.Count <= 1) { tickAt = Time.unscaledTime + .5f; return; }
        if (!Network.IsHost) {
            tickAt = Time.unscaledTime + .25f;
            // A client completes host-requested deactivations that ReceiveState deferred, under
            // the same conditions.
            foreach (var r in new List<Resident>(rooms.Values))
                if (r.Room != null && r.Applied != 0 && !r.LastActive && r.Room.activeSelf && !PortalEndpointRoom(r.Room) && Time.unscaledTime >= r.PredictedUntil && Time.unscaledTime >= r.ReleaseAt && !PhysicallyOccupied(r) && !DoorTransitioning()) { applying = true; try { r.Room.SetActive(false); } finally { applying = false; } }
            return;
        }
        tickAt = Time.unscaledTime + .25f;
        foreach (var r in new List<Resident>(rooms.Values)) {
            if (r.Room == null) continue;
            // A room whose state changed outside this code is handed back: streaming control is
            // dropped and the new state is published.
            if (r.LastActive != r.Room.activeSelf) { r.StreamingControlled = false; r.ReleaseAt = 0; Publish(r); continue; }
            if (r.StreamingControlled && r.Room.activeSelf) {
                if (RoomStreamingPolicy.KeepActive(r.Players.Count > 0, PhysicallyOccupied(r), PortalEndpointRoom(r.Room))) { r.ReleaseAt = 0; continue; }
                if (r.ReleaseAt == 0) r.ReleaseAt = Time.unscaledTime + UnloadGraceSeconds;
                if (Time.unscaledTime >= r.ReleaseAt && !DoorTransitioning()) { r.Room.SetActive(false); Publish(r); }
            }
        }
    }
}

/// <summary>
/// The player credited is the one OpenForPlayer set, if any.
/// </summary>
[HarmonyPatch(typeof(Door), nameof(Door.Open))]
internal static class TrackDoorRoomInterestPatch {
    // Interest tracks every door that reaches its native Open body.
    private static void Postfix(Door __instance) => RoomStreaming.DoorOpened(__instance);
}
/// <summary>
/// When Route claims the call, returning false skips the native Activate.
/// </summary>
[HarmonyPatch(typeof(ObjectActivator), nameof(ObjectActivator.Activate), new Type[] { typeof(bool) })]
internal static class RoomActivatePatch { private static bool Prefix(ObjectActivator __instance, bool ignoreDisabled) => !RoomStreaming.Route(__instance, true, ignoreDisabled); }
/// <summary>
/// When Route claims the call, returning false skips the native Deactivate.
/// </summary>
[HarmonyPatch(typeof(ObjectActivator), nameof(ObjectActivator.Deactivate))]
internal static class RoomDeactivatePatch { private static bool Prefix(ObjectActivator __instance) => !RoomStreaming.Route(__instance, false); }
