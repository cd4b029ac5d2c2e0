/*
 * The host watches for boss fights and enemy arenas that lock the party in, and picks a standing
 * position near the fight as an anchor. It broadcasts that anchor with the stable keys of the
 * nearby locked doors, and clients rebuild the same door set on receipt. While any of those doors
 * stays locked, ObserveBoss runs a check at most every 0.25 s. The check rebuilds each door's
 * closed bounds into gates and finds players whose path or line to the anchor crosses a locked
 * gate. The host teleports itself directly and sends destinations to remote players, while a
 * client asks the host through a manual request. Second-encounter V2 chases and anchors within 125
 * units of a recorded chase exit turn locking off, and all of this static state is shared until
 * Reset clears it.
 */
using System.Collections.Generic;
using System.Linq;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class EncounterRecovery
{
    /// <summary>
    /// Pairs a door with its closed-position world bounds, already widened, so that
    /// CrossesLockedDoor can test paths against them.
    /// </summary>
    private sealed class Gate
    {
        internal Door Door;
        internal Bounds ClosedBounds;
    }

    /// <summary>
    /// On the host these are at most 32 doors from SetAnchor; on a client they are the scene doors
    /// whose keys arrived. The field is kept as an empty array rather than null, so IsLocked and
    /// CaptureGates can iterate it without a check.
    /// </summary>
    private static Door[] doors = new Door[0];
    private static readonly List<Gate> gates = new();
    /// <summary>
    /// Instance IDs are added only once a boss has produced an anchor, so a boss that fails to
    /// anchor is tried again on the next scan.
    /// </summary>
    private static readonly HashSet<int> observedBosses = new();
    /// <summary>
    /// Per-sender expiry times that limit the host to answering one manual request per second from
    /// each player.
    /// </summary>
    private static readonly Dictionary<uint, float> nextManual = new();
    /// <summary>
    /// Per-player expiry times that space automatic recoveries 1.5 s apart; the host's
    /// remote-player loop and VerifyLocalPlayer (under the local ID) share this map.
    /// </summary>
    private static readonly Dictionary<uint, float> nextRecovery = new();
    /// <summary>
    /// The boss's GoreZone object, which TryGetSpawn turns back on if it was deactivated.
    /// </summary>
    private static GameObject room;
    private static V2 encounterV2;
    /// <summary>
    /// Together with pendingSpawns and pendingDoors, this holds an arena that Capture could not
    /// anchor yet; TryPendingCapture retries it until pendingCaptureUntil.
    /// </summary>
    private static ActivateArena pendingArena;
    /// <summary>
    /// Both scan caches are refreshed at most every 2 s, so a newly spawned V2 or boss can go
    /// unseen for up to that long.
    /// </summary>
    private static V2[] v2Cache;
    private static EnemyIdentifier[] bossCache;
    private static float nextV2Scan;
    private static float nextBossPresenceScan;
    /// <summary>
    /// Anchors within 125 units of this point count as a retired V2 arena and never lock.
    /// </summary>
    private static Vector3? v2ChaseExit;
    private static Vector3 anchor;
    private static bool hasAnchor;
    private static float nextCheck;
    private static float nextBossScan;
    private static float pendingCaptureUntil;
    /// <summary>
    /// The client's teleport target, retried every 0.1 s until pendingTeleportUntil;
    /// hasPendingTeleport gates it.
    /// </summary>
    private static Vector3 pendingTeleport;
    private static bool hasPendingTeleport;
    private static float pendingTeleportUntil;
    private static float nextTeleportAttempt;
    private static GameObject[] pendingSpawns;
    private static Door[] pendingDoors;
    /// <summary>
    /// Four points 2 units out on each horizontal axis, tried before the exact point.
    /// </summary>
    private static readonly Vector3[] offsets = { Vector3.right * 2f, Vector3.left * 2f, Vector3.forward * 2f, Vector3.back * 2f };

    /// <summary>
    /// Besides recording the exit, this drops a queued teleport aimed inside the retired arena, so
    /// the player is not pulled back into a finished chase.
    /// </summary>
    internal static void MarkV2ChaseExit(Vector3 position)
    {
        v2ChaseExit = position;
        if (hasPendingTeleport && IsRetiredV2Arena(pendingTeleport))
            hasPendingTeleport = false;
    }

    private static bool IsRetiredV2Arena(Vector3 destination)
    {
        // Squared distances avoid a square root: 125 × 125 = 15625, so a point 100 units away
        // (10000) counts as retired.
        return v2ChaseExit.HasValue && (destination - v2ChaseExit.Value).sqrMagnitude < 125f * 125f;
    }

    /// <summary>
    /// The boss must be alive, active and within 120 units of the anchor. The scene list is cached
    /// for 2 s, but each cached object's dead flag is read live.
    /// </summary>
    private static bool HasLiveBossNearAnchor()
    {
        if (!hasAnchor || IsRetiredV2Arena(anchor))
            return false;
        if (bossCache == null || Time.unscaledTime >= nextBossPresenceScan)
        {
            nextBossPresenceScan = Time.unscaledTime + 2f;
            bossCache = SceneQuery.Find<EnemyIdentifier>();
        }
        foreach (EnemyIdentifier enemy in bossCache)
        {
            if (enemy != null && enemy.isBoss && !enemy.dead && enemy.gameObject.activeInHierarchy &&
                (enemy.transform.position - anchor).sqrMagnitude < 120f * 120f)
                return true;
        }
        return false;
    }

    private static bool ScriptedChase(V2 v)
    {
        // A null V2 is never a chase. A second-encounter V2 counts once it leaves its first phase
        // or is escaping, sliding only or dead.
        return v != null && v.secondEncounter && (!v.firstPhase || v.escaping || v.slideOnly || v.dead);
    }

    /// <summary>
    /// Wider than ScriptedChase: it also counts a V2 still in its intro and checks every cached
    /// second-encounter V2 in the scene, not only the anchored one.
    /// </summary>
    internal static bool IsScriptedV2Traversal()
    {
        if (ScriptedChase(encounterV2))
            return true;
        if (v2Cache == null || Time.unscaledTime >= nextV2Scan)
        {
            nextV2Scan = Time.unscaledTime + 2f;
            v2Cache = SceneQuery.Find<V2>();
        }
        foreach (V2 candidate in v2Cache)
        {
            if (candidate != null && candidate.secondEncounter &&
                (!candidate.firstPhase || candidate.escaping || candidate.slideOnly || candidate.inIntro || candidate.dead))
                return true;
        }
        return false;
    }

    internal static bool TryGetAnchor(out Vector3 position)
    {
        position = anchor;
        return hasAnchor;
    }

    /// <summary>
    /// When doors are locked, "outside" means a locked gate separates the position from the anchor.
    /// With no lock but a live boss near the anchor, it means more than 90 units away (squared
    /// 8100). Otherwise it is always false.
    /// </summary>
    internal static bool IsOutsideEncounter(Vector3 position)
    {
        if (!hasAnchor)
            return false;
        if (IsLocked)
            return CrossesLockedDoor(position, anchor);
        if (HasLiveBossNearAnchor())
            return (position - anchor).sqrMagnitude > 90f * 90f;
        return false;
    }

    /// <summary>
    /// Re-evaluated on every read, so unlocking the last door or the V2 starting its chase ends the
    /// lock without any message.
    /// </summary>
    internal static bool IsLocked => hasAnchor && !IsRetiredV2Arena(anchor) &&
        !ScriptedChase(encounterV2) && doors.Any(door => door != null && door.locked);

    /// <summary>
    /// Returns all encounter state to the idle case; the old anchor vector stays in place but is
    /// ignored because hasAnchor is false.
    /// </summary>
    internal static void Reset()
    {
        v2ChaseExit = null;
        observedBosses.Clear();
        gates.Clear();
        doors = new Door[0];
        room = null;
        encounterV2 = null;
        pendingArena = null;
        v2Cache = null;
        bossCache = null;
        // Zeroed deadlines make the next call rescan and check immediately.
        nextV2Scan = nextBossPresenceScan = 0;
        hasAnchor = false;
        nextCheck = nextBossScan = pendingCaptureUntil = 0;
        nextRecovery.Clear();
        nextManual.Clear();
        pendingSpawns = null;
        pendingDoors = null;
        pendingArena = null;
        hasPendingTeleport = false;
        pendingTeleportUntil = nextTeleportAttempt = 0;
    }

    internal static void ObserveBoss(BloodlinkPlugin plugin)
    {
        // Nothing runs while unsynced, exiting or loading, or when the host is the only player,
        // since there is nobody to strand.
        if (!plugin.IsConnected || !plugin.Network.SceneSnapshotSyncReady || LevelExitCoordinator.IsExiting ||
            SceneLoadPatch.IsTransitionInProgress || (plugin.IsHost && plugin.Network.Players.Count <= 1))
            return;
        // Runs on both sides, but TryPendingTeleport drops any request on the host.
        TryPendingTeleport(plugin);
        if (plugin.IsHost && Time.unscaledTime >= nextBossScan)
        {
            nextBossScan = Time.unscaledTime + 1.5f;
            TryPendingCapture(plugin);
            // A boss qualifies when it is alive, active, not yet anchored and within 120 units of
            // a living player; the break keeps it to one new anchor per scan.
            foreach (EnemyIdentifier enemy in SceneQuery.Find<EnemyIdentifier>())
            {
                if (enemy == null || !enemy.isBoss || enemy.dead || !enemy.gameObject.activeInHierarchy ||
                    observedBosses.Contains(enemy.GetInstanceID()) || !plugin.Network.Players.Values.Any(player =>
                        player.Health > 0 && (player.Position - enemy.transform.position).sqrMagnitude < 120f * 120f))
                    continue;
                V2 v2 = enemy.GetComponent<V2>();
                if (ScriptedChase(v2))
                    continue;
                // Doors locked within 60 units of the boss become the encounter doors. If there
                // are none, IsLocked stays false and the anchor matters only through
                // HasLiveBossNearAnchor.
                Door[] local = SceneQuery.Find<Door>()
                    .Where(door => door != null && door.locked && (door.transform.position - enemy.transform.position).sqrMagnitude <= 60f * 60f)
                    .ToArray();
                if (TryAnchor(enemy.transform.position, plugin, out Vector3 safe))
                {
                    encounterV2 = v2;
                    SetAnchor(local, safe, enemy.GetComponentInParent<GoreZone>(), plugin);
                    observedBosses.Add(enemy.GetInstanceID());
                    break;
                }
                // When neither the boss position nor its offsets give standing room, the same x/z
                // is tried at each nearby living player's height.
                if (TryFloorAtPartyHeight(enemy.transform.position, plugin, out safe))
                {
                    encounterV2 = v2;
                    SetAnchor(local, safe, enemy.GetComponentInParent<GoreZone>(), plugin);
                    observedBosses.Add(enemy.GetInstanceID());
                    break;
                }
            }
        }

        if (!IsLocked || Time.unscaledTime < nextCheck)
            return;
        // The gate check runs at most four times per second.
        nextCheck = Time.unscaledTime + 0.25f;
        // Gates are rebuilt before each test so they follow the doors' current colliders.
        CaptureGates();
        VerifyLocalPlayer(plugin);
        if (!plugin.IsHost)
            return;

        foreach (PlayerSnapshot player in plugin.Network.Players.Values)
        {
            // The host's own player is left to VerifyLocalPlayer. Players are also skipped if they
            // have no health, are flagged dead, have no snapshot from the last second, are heading
            // to an exit, or are not separated from the anchor by a locked door.
            if (plugin.HasSlashTraversal(player.PlayerId) || player.PlayerId == plugin.Network.LocalPlayerId ||
                player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                !plugin.Network.HasFreshPlayerSnapshot(player.PlayerId, 1f) ||
                NativeTraversalAuthority.ApproachingExit(player.Position) ||
                !CrossesLockedDoor(player.Position, anchor))
                continue;
            if (nextRecovery.TryGetValue(player.PlayerId, out float expires) && Time.unscaledTime < expires)
                continue;
            // The expiry is set before the spawn search, so a failed search also waits 1.5 s
            // before retrying that player.
            nextRecovery[player.PlayerId] = Time.unscaledTime + 1.5f;
            if (TryGetSpawn(plugin, out Vector3 destination))
            {
                // The host marks the player as allowed to reposition before sending the teleport
                // destination.
                plugin.Network.AllowPlayerReposition(player.PlayerId);
                plugin.Network.SendToPlayer(player.PlayerId, MessageType.EncounterRecovery, EncodeDestination(destination));
            }
        }
    }

    internal static void Capture(ActivateArena arena, BloodlinkPlugin plugin)
    {
        // Only the host captures arenas, and arenas flagged forEnemy are ignored.
        if (!plugin.IsHost || arena == null || arena.forEnemy)
            return;
        // The host tries the capture at once; until the 5 s window closes, ObserveBoss's boss scan
        // retries it every 1.5 s.
        pendingCaptureUntil = Time.unscaledTime + 5f;
        pendingArena = arena;
        pendingSpawns = arena.enemies;
        // A null door list becomes empty so the pending state is still non-null for
        // TryPendingCapture's first check.
        pendingDoors = arena.doors ?? new Door[0];
        TryPendingCapture(plugin);
    }

    /// <summary>
    /// Tries each spawn's enemy at its own spot and then at party height, then falls back to the
    /// arena's position. The first success calls SetAnchor, which also clears the pending fields.
    /// </summary>
    private static void TryPendingCapture(BloodlinkPlugin plugin)
    {
        if (pendingDoors == null && pendingArena == null)
            return;
        bool captured = false;
        if (pendingSpawns != null)
        {
            foreach (GameObject spawn in pendingSpawns)
            {
                if (spawn == null)
                    continue;
                // Inactive children are included, so enemies in spawns that are not yet enabled
                // are still found.
                EnemyIdentifier enemy = spawn.GetComponentInChildren<EnemyIdentifier>(true);
                if (enemy != null && TryAnchor(enemy.transform.position, plugin, out Vector3 safe))
                {
                    encounterV2 = enemy.GetComponent<V2>();
                    // A spawn whose V2 is in a scripted chase is passed over and the next spawn is
                    // tried.
                    if (ScriptedChase(encounterV2))
                        continue;
                    SetAnchor(pendingDoors ?? new Door[0], safe, enemy.GetComponentInParent<GoreZone>(), plugin);
                    captured = true;
                    break;
                }
                if (enemy != null && TryFloorAtPartyHeight(enemy.transform.position, plugin, out safe))
                {
                    encounterV2 = enemy.GetComponent<V2>();
                    if (!ScriptedChase(encounterV2))
                    {
                        SetAnchor(pendingDoors ?? new Door[0], safe, enemy.GetComponentInParent<GoreZone>(), plugin);
                        captured = true;
                        break;
                    }
                }
            }
        }
        if (!captured && pendingArena != null &&
            (TryAnchor(pendingArena.transform.position, plugin, out Vector3 arenaSafe) ||
             TryFloorAtPartyHeight(pendingArena.transform.position, plugin, out arenaSafe)))
        {
            // The arena fallback takes the first second-encounter V2 within 120 units of the arena
            // spot, so a V2 already in its chase there blocks the anchor.
            encounterV2 = SceneQuery.Find<V2>().FirstOrDefault(v =>
                v != null && v.secondEncounter &&
                (v.transform.position - arenaSafe).sqrMagnitude < 120f * 120f);
            if (!ScriptedChase(encounterV2))
            {
                SetAnchor(pendingDoors ?? new Door[0], arenaSafe, pendingArena.GetComponentInParent<GoreZone>(), plugin);
                captured = true;
            }
        }
        // Pending data outlives failures until the 5 s window ends; only then is it dropped.
        if (!captured && Time.unscaledTime >= pendingCaptureUntil)
            pendingDoors = null;
        if (!captured && Time.unscaledTime >= pendingCaptureUntil)
        {
            pendingSpawns = null;
            pendingArena = null;
        }
    }

    /// <summary>
    /// Example: a boss placed at (10, 40, 5) with a living player 30 units away at y = 2 is tried
    /// at (10, 2, 5). Players beyond 90 units, dead or at zero health are ignored.
    /// </summary>
    private static bool TryFloorAtPartyHeight(Vector3 authoredPosition, BloodlinkPlugin plugin,
                                              out Vector3 safe)
    {
        foreach (PlayerSnapshot player in plugin.Network.Players.Values)
        {
            if (player.Health == 0 || (player.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
                (player.Position - authoredPosition).sqrMagnitude > 90f * 90f)
                continue;
            Vector3 candidate = new(authoredPosition.x, player.Position.y, authoredPosition.z);
            if (TryAnchor(candidate, plugin, out safe))
                return true;
        }
        safe = default;
        return false;
    }

    /// <summary>
    /// For a point near (0, 0, 0), the first try is (2, 1.25, 0), raised so the search starts above
    /// the floor. The exact point is tried only after all four offsets fail.
    /// </summary>
    private static bool TryAnchor(Vector3 near, BloodlinkPlugin plugin, out Vector3 safe)
    {
        foreach (Vector3 offset in offsets)
        {
            if (plugin.TryFindStandingPosition(near + offset + Vector3.up * 1.25f, out safe))
                return true;
        }
        return plugin.TryFindStandingPosition(near, out safe);
    }

    private static void SetAnchor(Door[] source, Vector3 safe, GoreZone zone, BloodlinkPlugin plugin)
    {
        // Null doors are dropped and the list is capped at 32, which bounds both the gate work and
        // the broadcast size.
        doors = source.Where(door => door != null).Take(32).ToArray();
        anchor = safe;
        hasAnchor = true;
        room = zone != null ? zone.gameObject : null;
        plugin.AddSystemChat("encounter-active", "Encounter active. Stranded players will be brought inside.",
            "Combate iniciado. Players presos do lado de fora serao trazidos para dentro.", 10);
        CaptureGates();
        pendingSpawns = null;
        pendingDoors = null;
        pendingArena = null;
        // Sent reliably with teleport false, so clients store the anchor and doors without being
        // moved.
        plugin.Network.BroadcastReliable(MessageType.EncounterRecovery, Encode(teleport: false));
    }

    private static byte[] Encode(bool teleport)
    {
        // Door keys equal to zero are left out of the message.
        return EncounterRecoveryCodec.Encode(new EncounterRecoveryState
        {
            Scene = SceneManager.GetActiveScene().name,
            Position = anchor,
            Teleport = teleport,
            DoorKeys = doors.Select(DoorStateSync.GetStableKey).Where(key => key != 0).ToArray()
        });
    }

    /// <summary>
    /// Same layout as Encode, but it carries a per-player destination with the teleport flag set;
    /// it is sent to one player, not broadcast.
    /// </summary>
    private static byte[] EncodeDestination(Vector3 destination)
    {
        return EncounterRecoveryCodec.Encode(new EncounterRecoveryState
        {
            Scene = SceneManager.GetActiveScene().name,
            Position = destination,
            Teleport = true,
            DoorKeys = doors.Select(DoorStateSync.GetStableKey).Where(key => key != 0).ToArray()
        });
    }

    internal static void Receive(byte[] payload, BloodlinkPlugin plugin)
    {
        EncounterRecoveryState state = EncounterRecoveryCodec.Decode(payload);
        // Hosts and stale or exiting scenes ignore the message.
        if (plugin.IsHost || !SceneObjectIdentity.IsCurrentScene(state.Scene) || LevelExitCoordinator.IsExiting)
            return;
        if (IsRetiredV2Arena(state.Position))
            return; // A late retransmit can lag one packet behind a chase despawn.
        HashSet<uint> keys = new(state.DoorKeys);
        // Doors are matched by stable key among all scene doors, inactive ones included, so the
        // client's gates cover the same doors as the host's.
        doors = SceneQuery.Find<Door>(true).Where(door =>
        {
            return door != null && SceneObjectIdentity.IsCurrentScene(door.gameObject.scene.name) &&
                keys.Contains(DoorStateSync.GetStableKey(door));
        }).ToArray();
        anchor = state.Position;
        // A position at the origin means "no anchor": for example, (0.05, 0, 0) has a squared
        // length of 0.0025, which is below 0.01.
        hasAnchor = state.Position.sqrMagnitude > 0.01f;
        // The V2 is not sent, so the client finds its own nearest second-encounter V2 to judge
        // chases.
        encounterV2 = FindEncounterV2(anchor);
        CaptureGates();
        // Teleport messages queue the move and skip the chat notice.
        if (state.Teleport)
        {
            pendingTeleport = anchor;
            hasPendingTeleport = true;
            pendingTeleportUntil = Time.unscaledTime + 2f;
            nextTeleportAttempt = 0;
            TryPendingTeleport(plugin);
            return;
        }
        if (IsLocked)
            plugin.AddSystemChat("encounter-active", "Encounter active. Stranded players will be brought inside.",
                "Combate iniciado. Players presos do lado de fora serao trazidos para dentro.", 10);
    }

    /// <summary>
    /// The answer to a manual request when no encounter spawn exists: only the teleport is taken,
    /// the encounter anchor and doors are left as they are.
    /// </summary>
    internal static void ReceiveCheckpoint(byte[] payload, BloodlinkPlugin plugin)
    {
        EncounterRecoveryState state = EncounterRecoveryCodec.Decode(payload);
        // Payloads without the teleport flag are ignored, since this path only moves the player.
        if (plugin.IsHost || !state.Teleport || !SceneObjectIdentity.IsCurrentScene(state.Scene) || LevelExitCoordinator.IsExiting)
            return;
        pendingTeleport = state.Position;
        hasPendingTeleport = true;
        pendingTeleportUntil = Time.unscaledTime + 2f;
        nextTeleportAttempt = 0;
        TryPendingTeleport(plugin);
    }

    /// <summary>
    /// A slash traversal or any lost precondition cancels the request. Otherwise it is tried every
    /// 0.1 s for 2 s, about 20 tries. While the player is dead, the level is over, or no standing
    /// spot is found, the request stays queued until it expires.
    /// </summary>
    private static void TryPendingTeleport(BloodlinkPlugin plugin)
    {
        if (plugin.HasSlashTraversal(plugin.Network.LocalPlayerId))
        {
            hasPendingTeleport = false;
            return;
        }
        if (!hasPendingTeleport)
            return;
        if (Time.unscaledTime > pendingTeleportUntil || !plugin.IsConnected || plugin.IsHost ||
            !plugin.Network.SceneSnapshotSyncReady || SceneLoadPatch.IsTransitionInProgress ||
            LevelExitCoordinator.IsExiting)
        {
            hasPendingTeleport = false;
            return;
        }
        if (Time.unscaledTime < nextTeleportAttempt)
            return;
        nextTeleportAttempt = Time.unscaledTime + 0.1f;
        NewMovement movement = MonoSingleton<NewMovement>.Instance;
        if (movement == null || movement.dead || movement.levelOver ||
            !plugin.TryFindStandingPosition(pendingTeleport, out Vector3 safe))
            return;
        hasPendingTeleport = false;
        plugin.RecoverToEncounterPosition(safe);
    }

    private static V2 FindEncounterV2(Vector3 at)
    {
        V2 selected = null;
        // Starts at 120 units squared, so only a V2 strictly closer than 120 can be selected, and
        // the nearest one wins.
        float best = 120f * 120f;
        foreach (V2 v2 in SceneQuery.Find<V2>())
        {
            if (!v2.secondEncounter)
                continue;
            float distance = (v2.transform.position - at).sqrMagnitude;
            if (distance < best)
            {
                selected = v2;
                best = distance;
            }
        }
        return selected;
    }

    internal static void SendCurrent(BloodlinkPlugin plugin, uint playerId)
    {
        // Sends the current anchor to a single player without a teleport; nothing is sent without
        // an anchor.
        if (plugin.IsHost && hasAnchor)
            plugin.Network.SendToPlayer(playerId, MessageType.EncounterRecovery, Encode(teleport: false));
    }

    internal static void VerifyLocalPlayer(BloodlinkPlugin plugin)
    {
        NewMovement movement = MonoSingleton<NewMovement>.Instance;
        // Acts only for a living local player who is cut off from the anchor by a locked gate and
        // is not in a traversal or heading to an exit.
        if (plugin.HasSlashTraversal(plugin.Network.LocalPlayerId) || !IsLocked || movement == null ||
            NativeTraversalAuthority.LocalTraversalActive ||
            NativeTraversalAuthority.ApproachingExit(movement.transform.position) || movement.dead ||
            movement.levelOver || LevelExitCoordinator.IsExiting ||
            !plugin.Network.SceneSnapshotSyncReady || !CrossesLockedDoor(movement.transform.position, anchor))
            return;
        if (nextRecovery.TryGetValue(plugin.Network.LocalPlayerId, out float expires) && Time.unscaledTime < expires)
            return;
        nextRecovery[plugin.Network.LocalPlayerId] = Time.unscaledTime + 1.5f;
        // The host moves itself to the anchor; a client asks the host, which answers through
        // ReceiveManualRequest.
        if (plugin.IsHost)
        {
            plugin.Network.AllowPlayerReposition(plugin.Network.LocalPlayerId);
            plugin.RecoverToEncounterPosition(anchor);
        }
        else
            RequestManual(plugin);
    }

    /// <summary>
    /// Both points are snapped to the navmesh within 3 units before pathing. A locked gate counts
    /// when any path segment crosses its bounds, or when OutsideGate reports it for the straight
    /// pair. Unlocked or destroyed doors are skipped, so opening a door ends its effect at once.
    /// </summary>
    private static bool CrossesLockedDoor(Vector3 position, Vector3 destination)
    {
        NavMeshPath path = new();
        bool pathKnown = NavMesh.SamplePosition(position, out NavMeshHit origin, 3f, NavMesh.AllAreas) &&
            NavMesh.SamplePosition(destination, out NavMeshHit destinationHit, 3f, NavMesh.AllAreas) &&
            NavMesh.CalculatePath(origin.position, destinationHit.position, NavMesh.AllAreas, path);
        foreach (Gate gate in gates)
        {
            if (gate.Door == null || !gate.Door.locked)
                continue;
            if (pathKnown)
            {
                // A path with fewer than two corners has no segments, leaving only the OutsideGate
                // test.
                for (int i = 1; i < path.corners.Length; i++)
                {
                    if (EncounterRecoveryPolicy.CrossesGate(path.corners[i - 1], path.corners[i], gate.ClosedBounds.min, gate.ClosedBounds.max))
                        return true;
                }
            }
            Bounds bounds = gate.ClosedBounds;
            if (EncounterRecoveryPolicy.OutsideGate(position, destination, bounds.min, bounds.max))
                return true;
        }
        return false;
    }

    private static void CaptureGates()
    {
        gates.Clear();
        foreach (Door door in doors)
        {
            if (door == null)
                continue;
            // Bounds are taken from the door's noPass object when it has one, otherwise from the
            // door itself.
            GameObject leaf = door.noPass != null ? door.noPass : door.gameObject;
            bool leafValid = false;
            Bounds closed = default;
            foreach (Collider collider in leaf.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger || !collider.enabled)
                    continue;
                Bounds bounds = collider.bounds;
                // Near-zero colliders are skipped so that Encapsulate does not stretch the union
                // toward a stray point.
                if (bounds.size.sqrMagnitude < 0.001f)
                    continue;
                if (!leafValid)
                {
                    closed = bounds;
                    leafValid = true;
                }
                else
                    closed.Encapsulate(bounds);
            }
            // Fallbacks, in order: the NavMeshObstacle on the leaf or the door, then visible
            // non-particle renderers. A door that yields none of these gets no gate.
            if (!leafValid)
            {
                NavMeshObstacle obstacle = leaf.GetComponent<NavMeshObstacle>();
                if (obstacle == null)
                    obstacle = door.GetComponent<NavMeshObstacle>();
                if (obstacle != null)
                {
                    // The box is scaled by lossyScale, and each axis is made absolute so a
                    // mirrored transform still gives a positive size.
                    Vector3 size = Vector3.Scale(obstacle.size, obstacle.transform.lossyScale);
                    closed = new Bounds(obstacle.transform.TransformPoint(obstacle.center), new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
                    leafValid = true;
                }
                else
                {
                    foreach (Renderer renderer in door.GetComponentsInChildren<Renderer>(true))
                    {
                        if (renderer == null || renderer is ParticleSystemRenderer || renderer.bounds.size.sqrMagnitude < 0.001f)
                            continue;
                        if (!leafValid)
                        {
                            closed = renderer.bounds;
                            leafValid = true;
                        }
                        else
                            closed.Encapsulate(renderer.bounds);
                    }
                }
                if (!leafValid)
                    continue;
            }
            // An open door is measured at its closed spot. Example: a door raised to y = 10 with a
            // closed world position at y = 0 has its bounds center moved down 10.
            if (door.gotPos && leaf.transform.IsChildOf(door.transform))
            {
                Vector3 closedWorld = door.transform.parent != null
                    ? door.transform.parent.TransformPoint(door.closedPos)
                    : door.closedPos;
                closed.center += closedWorld - door.transform.position;
            }
            // Bounds.Expand adds to the full size, so each side grows 0.2 horizontally and 4
            // vertically, which catches paths that pass just beside or over the door.
            closed.Expand(new Vector3(0.4f, 8f, 0.4f));
            gates.Add(new Gate { Door = door, ClosedBounds = closed });
        }
    }

    internal static void RequestManual(BloodlinkPlugin plugin)
    {
        // Only the scene name is sent; the host rejects requests carrying a teleport flag or door
        // keys.
        plugin.Network.SendToHost(MessageType.ManualRecoveryRequest, EncounterRecoveryCodec.Encode(new EncounterRecoveryState { Scene = SceneManager.GetActiveScene().name }));
    }

    internal static void ReceiveManualRequest(uint sender, byte[] payload, BloodlinkPlugin plugin)
    {
        // The host answers only for a living sender with a snapshot from the last 2 s, and only
        // while synced and not loading or exiting.
        if (!plugin.IsHost || !plugin.Network.SceneSnapshotSyncReady ||
            SceneLoadPatch.IsTransitionInProgress || LevelExitCoordinator.IsExiting ||
            !plugin.Network.Players.TryGetValue(sender, out PlayerSnapshot playerSnapshot) || playerSnapshot.Health == 0 ||
            (playerSnapshot.MovementFlags & PlayerMovementFlags.Dead) != 0 ||
            !plugin.Network.HasFreshPlayerSnapshot(sender, 2f))
            return;
        EncounterRecoveryState state = EncounterRecoveryCodec.Decode(payload);
        if (!SceneObjectIdentity.IsCurrentScene(state.Scene) || state.Teleport || state.DoorKeys.Length != 0)
            return;
        if (nextManual.TryGetValue(sender, out float expires) && Time.unscaledTime < expires)
            return;
        nextManual[sender] = Time.unscaledTime + 1f;
        // An encounter spawn wins when one exists. Otherwise the player goes to 1.25 above the
        // current checkpoint, or 2 units right of the host's own position.
        if (TryGetSpawn(plugin, out Vector3 destination))
        {
            plugin.Network.AllowPlayerReposition(sender);
            plugin.Network.SendToPlayer(sender, MessageType.EncounterRecovery, EncodeDestination(destination));
            return;
        }
        var checkpoint = CheckpointCoordinator.GetCurrentCheckpoint(SceneHelper.CurrentScene);
        Vector3 near = checkpoint != null
            ? checkpoint.transform.position + Vector3.up * 1.25f
            : plugin.Network.Players[plugin.Network.LocalPlayerId].Position + Vector3.right * 2f;
        if (!plugin.TryFindStandingPosition(near, out destination))
            return;
        plugin.Network.AllowPlayerReposition(sender);
        // This fallback is sent as CheckpointRecovery, so the client moves without replacing its
        // anchor or doors.
        plugin.Network.SendToPlayer(sender, MessageType.CheckpointRecovery,
            EncounterRecoveryCodec.Encode(new EncounterRecoveryState
            {
                Scene = state.Scene,
                Position = destination,
                Teleport = true
            }));
    }

    internal static bool TryGetSpawn(BloodlinkPlugin plugin, out Vector3 position)
    {
        position = anchor;
        // A spawn needs an anchor and either a lock or a live boss near it; on failure, position
        // holds the stored anchor.
        if (!hasAnchor || (!IsLocked && !HasLiveBossNearAnchor()))
            return false;
        // The boss's GoreZone object is turned back on if it was deactivated, before a standing
        // position is searched at the anchor.
        if (room != null && !room.activeSelf)
            room.SetActive(true);
        return plugin.TryFindStandingPosition(anchor, out position);
    }
}
