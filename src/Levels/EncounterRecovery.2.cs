/*
 * Lets players who end up outside a locked encounter arena get back in. It records a standing
 * point inside the arena and the doors that seal it, then teleports anyone found on the wrong
 * side. The host picks this anchor in one of two ways: from an arena activation (Capture, finished
 * by TryPendingCapture), or from the once-per-second boss scan in ObserveBoss. SetAnchor then
 * turns the doors into gate boxes and broadcasts the state, and clients rebuild the same door set
 * in Receive. While a recorded door stays locked, ObserveBoss checks every half second whether a
 * player is cut off from the anchor by a gate; the host teleports those players, and clients can
 * also ask through RequestManual. All state is static and shared, and Reset returns all of it to
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class EncounterRecovery
    {
        /// <summary>
        /// Doors of the current anchor. The array starts empty, so IsLocked stays false until an
        /// anchor is set.
        /// </summary>
        static Door[] doors = new Door[0];
        /// <summary>
        /// Gate boxes built from doors by CaptureGates and rebuilt whenever doors is replaced.
        /// </summary>
        static readonly List<Gate> gates = new();
        /// <summary>
        /// Instance IDs of bosses that already produced an anchor, so each boss triggers SetAnchor
        /// at most once until Reset.
        /// </summary>
        static readonly HashSet<int> observedBosses = new();
        /// <summary>
        /// Earliest time each sender may be answered again for a manual request, spaced 1 s apart.
        /// </summary>
        static readonly Dictionary<uint, float> nextManual = new();
        /// <summary>
        /// Earliest time of the next automatic recovery per player ID, spaced 1.5 s apart; the
        /// host's checks on remote players and VerifyLocalPlayer share this table.
        /// </summary>
        static readonly Dictionary<uint, float> nextRecovery = new();
        /// <summary>
        /// Four horizontal probes 2 units from a point, which TryAnchor tries before the point
        /// itself.
        /// </summary>
        static readonly Vector3[] offsets = {
            Vector3.right * 2f, Vector3.left * 2f, Vector3.forward * 2f,
            Vector3.back * 2f};
        /// <summary>
        /// One locked door together with its solid bounds, shifted to where the door sits when
        /// closed and then padded.
        /// </summary>
        sealed class Gate
        {
            internal Door Door;
            internal Bounds ClosedBounds;
        }

        /// <summary>
        /// GoreZone object that held the anchoring enemy. It is only set on the host, and
        /// TryGetSpawn reactivates it.
        /// </summary>
        static GameObject room;
        static Vector3 anchor;
        static bool hasAnchor;
        /// <summary>
        /// Next unscaled time for the half-second gate check.
        /// </summary>
        static float nextCheck;
        /// <summary>
        /// Next unscaled time for the once-per-second boss scan.
        /// </summary>
        static float nextBossScan;
        /// <summary>
        /// Arena enemies and doors from Capture, kept until an anchor can be found for them.
        /// </summary>
        static GameObject[] pendingSpawns;
        static Door[] pendingDoors;

        /// <summary>
        /// True only after an anchor exists and one of its doors is still locked; unlocking every
        /// door ends recovery without clearing the anchor.
        /// </summary>
        internal static bool IsLocked => hasAnchor && doors.Any(
            door => door != null && door.locked);

        /// <summary>
        /// Clears anchors, gates, pending captures and both rate limits, so the next boss or arena
        /// can anchor again.
        /// </summary>
        internal static void Reset()
        {
            observedBosses.Clear();
            gates.Clear();
            doors = new Door[0];
            room = null;
            hasAnchor = false;
            nextCheck = nextBossScan = 0;
            nextRecovery.Clear();
            nextManual.Clear();
            pendingSpawns = null;
            pendingDoors = null;
        }

        /// <summary>
        /// Meant to be called repeatedly; nothing runs unless connected and snapshot-synced, with
        /// no level exit or scene transition underway.
        /// </summary>
        internal static void ObserveBoss(BloodlinkPlugin plugin)
        {
            if (!plugin.IsConnected || !plugin.Network.SceneSnapshotSyncReady
                || LevelExitCoordinator.IsExiting
                || SceneLoadPatch.IsTransitionInProgress) return;
            // Host-only scan, at most once per second; it retries any pending arena capture before
            // looking at bosses.
            if (plugin.IsHost && Time.unscaledTime >= nextBossScan)
            {
                nextBossScan = Time.unscaledTime + 1f;
                TryPendingCapture(plugin);
                foreach (EnemyIdentifier enemy in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                {
                    if (enemy == null || !enemy.isBoss || enemy.dead
                        || !enemy.gameObject.activeInHierarchy
                        || observedBosses.Contains(enemy.GetInstanceID())) continue;
                    // A boss counts only if a living player is within 120 units of it (14400 =
                    // 120²).
                    if (!plugin.Network.Players.Values.Any(player => player.Health > 0
                            && (player.Position - enemy.transform.position).sqrMagnitude
                                < 14400f)) continue;
                    // Locked doors within 60 units of the boss (3600 = 60²) form the arena; a boss
                    // with no such door nearby is skipped.
                    Door[] nearDoors = UnityEngine.Object.FindObjectsOfType<Door>().Where(
                        door => door != null && door.locked
                            && (door.transform.position
                                - enemy.transform.position).sqrMagnitude <= 3600f)
                        .ToArray();
                    if (nearDoors.Length == 0) continue;
                    // Tries first around the boss, then at the boss's x and z at a nearby player's
                    // height; the first boss that anchors ends the scan.
                    if (TryAnchor(enemy.transform.position, plugin, out Vector3 safe)
                        || TryFloorAtPartyHeight(enemy.transform.position, plugin, out safe))
                    {
                        SetAnchor(nearDoors, safe,
                            enemy.GetComponentInParent<GoreZone>(), plugin);
                        observedBosses.Add(enemy.GetInstanceID());
                        break;
                    }
                }
            }
            if (!IsLocked || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + .5f;
            VerifyLocalPlayer(plugin);
            if (!plugin.IsHost) return;

            // Skips the host itself and any remote player who is dead, has movement flag bit 4
            // set, has a snapshot older than 1 s, or has no gate between them and the anchor.
            foreach (PlayerSnapshot player in plugin.Network.Players.Values)
            {
                if (player.PlayerId == plugin.Network.LocalPlayerId
                    || player.Health == 0 || (player.MovementFlags & 4) != 0
                    || !plugin.Network.HasFreshPlayerSnapshot(player.PlayerId, 1f)
                    || !CrossesLockedDoor(player.Position, anchor)) continue;
                if (nextRecovery.TryGetValue(player.PlayerId, out float retryAt)
                    && Time.unscaledTime < retryAt) continue;
                // The retry time is set before sending, so a player who is still outside gets
                // another teleport no sooner than 1.5 s later.
                nextRecovery[player.PlayerId] = Time.unscaledTime + 1.5f;
                plugin.Network.AllowPlayerReposition(player.PlayerId);
                plugin.Network.SendToPlayer(player.PlayerId,
                    MessageType.EncounterRecovery, Encode(true));
            }
        }

        /// <summary>
        /// Host-only. Ignores wave-only arenas, per-enemy arenas and arenas with no locked door,
        /// then tries to anchor at once; on failure the pending arrays remain for ObserveBoss to
        /// retry.
        /// </summary>
        internal static void Capture(ActivateArena arena, BloodlinkPlugin plugin)
        {
            if (!plugin.IsHost || arena == null || arena.onlyWave || arena.forEnemy
                || arena.doors == null
                || !arena.doors.Any(door => door != null && door.locked)) return;
            pendingSpawns = arena.enemies;
            pendingDoors = arena.doors;
            TryPendingCapture(plugin);
        }

        /// <summary>
        /// Drops the pending capture once none of its doors is locked. Otherwise it anchors at the
        /// first spawn whose enemy yields a standing spot, trying around the enemy first and then
        /// at party height.
        /// </summary>
        static void TryPendingCapture(BloodlinkPlugin plugin)
        {
            if (pendingDoors == null || !pendingDoors.Any(
                    door => door != null && door.locked))
            {
                pendingDoors = null;
                pendingSpawns = null;
                return;
            }
            if (pendingSpawns != null)
            {
                foreach (GameObject spawn in pendingSpawns)
                {
                    if (spawn == null) continue;
                    EnemyIdentifier enemy = spawn.GetComponentInChildren<EnemyIdentifier>(true);
                    if (enemy != null && TryAnchor(
                        enemy.transform.position, plugin, out Vector3 safe))
                    {
                        SetAnchor(pendingDoors, safe,
                            enemy.GetComponentInParent<GoreZone>(), plugin);
                        return;
                    }
                    if (enemy != null && TryFloorAtPartyHeight(
                        enemy.transform.position, plugin, out safe))
                    {
                        SetAnchor(pendingDoors, safe,
                            enemy.GetComponentInParent<GoreZone>(), plugin);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first living player, not flagged by bit 4, within 90 units (8100 = 90²) whose
        /// height, combined with the enemy's x and z, gives a standing spot.
        /// </summary>
        static bool TryFloorAtPartyHeight(Vector3 authoredPosition,
                                          BloodlinkPlugin plugin, out Vector3 safe)
        {
            foreach (PlayerSnapshot player in plugin.Network.Players.Values)
            {
                if (player.Health == 0 || (player.MovementFlags & 4) != 0
                    || (player.Position - authoredPosition).sqrMagnitude > 8100f)
                    continue;
                Vector3 horizontal = new(authoredPosition.x,
                    player.Position.y, authoredPosition.z);
                if (TryAnchor(horizontal, plugin, out safe)) return true;
            }
            safe = default;
            return false;
        }

        /// <summary>
        /// Each offset is raised 1.25 before the search. For example, near (10,0,0) tries
        /// (12,1.25,0), (8,1.25,0), (10,1.25,2) and (10,1.25,-2), then (10,0,0) unchanged.
        /// </summary>
        static bool TryAnchor(Vector3 near, BloodlinkPlugin plugin, out Vector3 safe)
        {
            foreach (Vector3 offset in offsets)
                if (plugin.TryFindStandingPosition(
                    near + offset + Vector3.up * 1.25f, out safe)) return true;
            return plugin.TryFindStandingPosition(near, out safe);
        }

        /// <summary>
        /// Keeps at most 32 non-null doors, rebuilds the gates, clears the pending capture and
        /// broadcasts without a teleport, so clients only record the anchor.
        /// </summary>
        static void SetAnchor(Door[] source, Vector3 safe, GoreZone zone,
                              BloodlinkPlugin plugin)
        {
            doors = source.Where(door => door != null).Take(32).ToArray();
            anchor = safe;
            hasAnchor = true;
            room = zone != null ? zone.gameObject : null;
            CaptureGates();
            pendingSpawns = null;
            pendingDoors = null;
            plugin.Network.BroadcastReliable(MessageType.EncounterRecovery,
                Encode(false));
        }

        /// <summary>
        /// Doors are sent as stable keys, and keys equal to 0 are dropped, so those doors are not
        /// rebuilt on clients.
        /// </summary>
        static byte[] Encode(bool teleport) => EncounterRecoveryCodec.Encode(
            new EncounterRecoveryState
            {
                Scene = SceneManager.GetActiveScene().name,
                Position = anchor, Teleport = teleport,
                DoorKeys = doors.Select(DoorStateSync.GetStableKey)
                    .Where(key => key != 0).ToArray()
            });

        /// <summary>
        /// Ignored on the host, for another scene, or during a level exit. Doors are matched by key
        /// across every loaded Door, inactive ones included, limited to the current scene.
        /// </summary>
        internal static void Receive(byte[] payload, BloodlinkPlugin plugin)
        {
            EncounterRecoveryState state = EncounterRecoveryCodec.Decode(payload);
            if (plugin.IsHost || !SceneObjectIdentity.IsCurrentScene(state.Scene)
                || LevelExitCoordinator.IsExiting) return;
            HashSet<uint> keys = new(state.DoorKeys);
            doors = Resources.FindObjectsOfTypeAll<Door>().Where(
                door => door != null
                    && SceneObjectIdentity.IsCurrentScene(door.gameObject.scene.name)
                    && keys.Contains(DoorStateSync.GetStableKey(door))).ToArray();
            anchor = state.Position;
            hasAnchor = true;
            CaptureGates();
            // Only a Teleport state moves the local player; a plain broadcast just arms the local
            // gate checks.
            if (state.Teleport) plugin.RecoverToEncounterPosition(anchor);
        }

        /// <summary>
        /// Nothing is sent when no recorded door is locked.
        /// </summary>
        internal static void SendCurrent(BloodlinkPlugin plugin, uint playerId)
        {
            if (plugin.IsHost && IsLocked)
                plugin.Network.SendToPlayer(playerId, MessageType.EncounterRecovery,
                    Encode(false));
        }

        /// <summary>
        /// Runs on host and clients alike. The host moves itself directly, while a client asks the
        /// host instead of teleporting on its own.
        /// </summary>
        internal static void VerifyLocalPlayer(BloodlinkPlugin plugin)
        {
            NewMovement movement = MonoSingleton<NewMovement>.Instance;
            if (!IsLocked || movement == null || movement.dead || movement.levelOver
                || LevelExitCoordinator.IsExiting
                || !plugin.Network.SceneSnapshotSyncReady
                || !CrossesLockedDoor(movement.transform.position, anchor)) return;
            if (nextRecovery.TryGetValue(plugin.Network.LocalPlayerId, out float retryAt)
                && Time.unscaledTime < retryAt) return;
            nextRecovery[plugin.Network.LocalPlayerId] = Time.unscaledTime + 1.5f;
            if (plugin.IsHost)
            {
                plugin.Network.AllowPlayerReposition(plugin.Network.LocalPlayerId);
                plugin.RecoverToEncounterPosition(anchor);
            }
            else RequestManual(plugin);
        }

        /// <summary>
        /// True if any still-locked gate separates the position from the anchor, as judged by
        /// EncounterRecoveryPolicy.OutsideGate.
        /// </summary>
        static bool CrossesLockedDoor(Vector3 position, Vector3 destination)
        {
            foreach (Gate gate in gates)
            {
                if (gate.Door == null || !gate.Door.locked) continue;
                Bounds bounds = gate.ClosedBounds;
                if (EncounterRecoveryPolicy.OutsideGate(
                    position, destination, bounds.min, bounds.max)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one box per door from its noPass object when set, else from the door itself,
        /// merging enabled non-trigger colliders and skipping near-empty ones (squared size under
        /// .001). Without such colliders it falls back to a NavMeshObstacle on the root or the
        /// door; a door with neither gets no gate.
        /// </summary>
        static void CaptureGates()
        {
            gates.Clear();
            foreach (Door door in doors)
            {
                if (door == null) continue;
                GameObject root = door.noPass != null ? door.noPass
                    : door.gameObject;
                bool found = false;
                Bounds bounds = new();
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null || collider.isTrigger
                        || !collider.enabled) continue;
                    Bounds candidate = collider.bounds;
                    if (candidate.size.sqrMagnitude < .001f) continue;
                    if (!found) { bounds = candidate; found = true; }
                    else bounds.Encapsulate(candidate);
                }
                if (!found)
                {
                    UnityEngine.AI.NavMeshObstacle obstacle =
                        root.GetComponent<UnityEngine.AI.NavMeshObstacle>();
                    if (obstacle == null) obstacle = door.GetComponent<UnityEngine.AI.NavMeshObstacle>();
                    if (obstacle == null) continue;
                    bounds = new Bounds(
                        obstacle.transform.TransformPoint(obstacle.center),
                        Vector3.Scale(obstacle.size, obstacle.transform.lossyScale));
                }
                // When the door has recorded positions and the box comes from its own hierarchy,
                // the box is moved by the offset from the door's current position to its closed
                // position, read in the parent's space, so an open door still yields its closed
                // box.
                if (door.gotPos && root.transform.IsChildOf(door.transform))
                {
                    Vector3 closed = door.transform.parent != null
                        ? door.transform.parent.TransformPoint(door.closedPos)
                        : door.closedPos;
                    bounds.center += closed - door.transform.position;
                }
                // Grows the box by .4 in x and z and by 8 in y overall, which is .2 and 4 per
                // side.
                bounds.Expand(new Vector3(.4f, 8f, .4f));
                gates.Add(new Gate { Door = door, ClosedBounds = bounds });
            }
        }

        /// <summary>
        /// Carries only the scene name; ReceiveManualRequest rejects requests that carry Teleport
        /// or door keys.
        /// </summary>
        internal static void RequestManual(BloodlinkPlugin plugin)
            => plugin.Network.SendToHost(MessageType.EncounterRecoveryRequest,
                EncounterRecoveryCodec.Encode(new EncounterRecoveryState
                {
                    Scene = SceneManager.GetActiveScene().name
                }));

        /// <summary>
        /// The host answers only a living requester, not flagged by bit 4, with a snapshot under 2
        /// s old, in the current scene, at most once per second.
        /// </summary>
        internal static void ReceiveManualRequest(uint sender, byte[] payload,
                                                  BloodlinkPlugin plugin)
        {
            if (!plugin.IsHost || !plugin.Network.SceneSnapshotSyncReady
                || SceneLoadPatch.IsTransitionInProgress || LevelExitCoordinator.IsExiting
                || !plugin.Network.Players.TryGetValue(sender, out PlayerSnapshot requester)
                || requester.Health == 0 || (requester.MovementFlags & 4) != 0
                || !plugin.Network.HasFreshPlayerSnapshot(sender, 2f)) return;
            EncounterRecoveryState state = EncounterRecoveryCodec.Decode(payload);
            if (!SceneObjectIdentity.IsCurrentScene(state.Scene)
                || state.Teleport || state.DoorKeys.Length != 0) return;
            if (nextManual.TryGetValue(sender, out float retryAt)
                && Time.unscaledTime < retryAt) return;
            nextManual[sender] = Time.unscaledTime + 1f;
            // Prefers the arena anchor, sent as a teleport state. Otherwise it falls back to a
            // spot 1.25 above the current checkpoint, or 2 units right of the host's own position,
            // sent as RecoveryTeleport.
            if (TryGetSpawn(plugin, out Vector3 position))
            {
                plugin.Network.AllowPlayerReposition(sender);
                plugin.Network.SendToPlayer(sender,
                    MessageType.EncounterRecovery, Encode(true));
                return;
            }
            CheckPoint checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(
                SceneHelper.CurrentScene);
            Vector3 near = checkpoint != null
                ? checkpoint.transform.position + Vector3.up * 1.25f
                : plugin.Network.Players[plugin.Network.LocalPlayerId].Position
                + Vector3.right * 2f;
            // With no standing spot the requester gets no reply, and the 1 s limit already applies
            // to any retry.
            if (!plugin.TryFindStandingPosition(near, out position)) return;
            plugin.Network.AllowPlayerReposition(sender);
            plugin.Network.SendToPlayer(sender, MessageType.RecoveryTeleport,
                EncounterRecoveryCodec.Encode(new EncounterRecoveryState
                {
                    Scene = state.Scene, Position = position, Teleport = true
                }));
        }

        /// <summary>
        /// Returns false with the raw anchor when no recorded door is locked. Otherwise it
        /// reactivates the captured room if it is switched off, then searches for standing ground
        /// at the anchor.
        /// </summary>
        internal static bool TryGetSpawn(BloodlinkPlugin plugin, out Vector3 position)
        {
            position = anchor;
            if (!IsLocked) return false;
            if (room != null && !room.activeSelf) room.SetActive(true);
            return plugin.TryFindStandingPosition(anchor, out position);
        }
    }
}
