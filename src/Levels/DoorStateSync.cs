/*
 * Synchronises door state from the host to clients. The host's BroadcastMutation and
 * SendCurrentToPlayer send 19-byte DoorStateCodec events keyed by each door's stable scene key and
 * stamped with an increasing sequence. Clients apply each event through ApplyMutation, or park it
 * in pendingByDoor when the door is not found yet or when closing it would shut on a living
 * player, as judged by DoorPresence. Clients ask the host to open doors with 10-byte requests. The
 * host checks sender freshness, sequence, rate, liveness and distance before accepting them. On
 * the client, a prediction records the door's prior state so it can be restored if no host state
 * for that door arrives before expiry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels;

internal static class DoorPresence
{
    /// <summary>
    /// Vertical offsets from the player position, so a door is tested at three heights.
    /// </summary>
    private static readonly float[] Offsets = { -1f, 0f, 1f };

    internal static bool AnyLivingPlayerNear(Door door, NetworkService network)
    {
        // A player counts if alive and either local or updated within the last second, and within
        // 4.5 units of a door collider.
        if (door == null || network == null || !network.IsConnected) return false;
        foreach (PlayerSnapshot player in network.Players.Values)
            if (player != null && player.Health != 0 && (player.MovementFlags & PlayerMovementFlags.Dead) == 0
                && (player.PlayerId == network.LocalPlayerId || network.HasFreshPlayerSnapshot(player.PlayerId, 1f))
                && Near(door, player.Position, 4.5f)) return true;
        return false;
    }

    private static bool Near(Door door, Vector3 position, float radius)
    {
        // Controller colliders count whether or not they are triggers. For the door's own
        // children, including inactive ones, only triggers count.
        if (door.docons != null)
            foreach (DoorController controller in door.docons)
                if (controller != null && controller.GetComponent<Collider>() is { } collider && Touches(collider, position, radius))
                    return true;
        foreach (Collider collider in door.GetComponentsInChildren<Collider>(true))
            if (collider != null && collider.isTrigger && Touches(collider, position, radius)) return true;
        return false;
    }

    private static bool Touches(Collider collider, Vector3 position, float radius)
    {
        // Disabled or inactive colliders never count, even though GetComponentsInChildren(true)
        // returns them.
        if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;
        // Check three points along the player's height.
        foreach (float offset in Offsets)
        {
            Vector3 point = position + Vector3.up * offset;
            // Compares squared distances to avoid a square root. With radius 4.5, a point counts
            // when its closest collider point is within 20.25 squared units.
            if ((collider.ClosestPoint(point) - point).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }
}

internal sealed class DoorMutationEvent
{
    public uint Sequence;
    public uint DoorKey;
    public DoorMutation Mutation;
    public bool Enemy, Skull, Force, Open, Locked, StartOpen;
    public int Requests, OpenLocks;
}

internal static class DoorStateCodec
{
    /// <summary>
    /// Bits 1 to 32 are Enemy, Skull, Force, Open, Locked and StartOpen. Decode rejects any other
    /// bit.
    /// </summary>
    private const ushort ValidFlags = 1 | 2 | 4 | 8 | 16 | 32;

    public static byte[] Encode(DoorMutationEvent value)
    {
        Validate(value);
        ushort flags = 0;
        if (value.Enemy) flags |= 1;
        if (value.Skull) flags |= 2;
        if (value.Force) flags |= 4;
        if (value.Open) flags |= 8;
        if (value.Locked) flags |= 16;
        if (value.StartOpen) flags |= 32;
        // The layout is sequence (4), key (4), mutation (1), flags (2), requests (4) and open
        // locks (4), which comes to 19 bytes, the exact length Decode demands.
        using var stream = new MemoryStream(19);
        using var writer = new BinaryWriter(stream);
        writer.Write(value.Sequence);
        writer.Write(value.DoorKey);
        writer.Write((byte)value.Mutation);
        writer.Write(flags);
        writer.Write(value.Requests);
        writer.Write(value.OpenLocks);
        return stream.ToArray();
    }

    public static DoorMutationEvent Decode(byte[] payload)
    {
        if (payload == null || payload.Length != 19) throw new InvalidDataException("Invalid door state payload length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        var value = new DoorMutationEvent
        {
            Sequence = reader.ReadUInt32(),
            DoorKey = reader.ReadUInt32(),
            Mutation = (DoorMutation)reader.ReadByte()
        };
        ushort flags = reader.ReadUInt16();
        value.Requests = reader.ReadInt32();
        value.OpenLocks = reader.ReadInt32();
        value.Enemy = (flags & 1) != 0;
        value.Skull = (flags & 2) != 0;
        value.Force = (flags & 4) != 0;
        value.Open = (flags & 8) != 0;
        value.Locked = (flags & 16) != 0;
        value.StartOpen = (flags & 32) != 0;
        // Unknown bits are checked only after the known ones are read. The method still throws
        // before returning anything.
        if ((flags & ~ValidFlags) != 0) throw new InvalidDataException("Invalid door state flags.");
        Validate(value);
        return value;
    }

    public static byte[] EncodeOpenRequest(uint sequence, uint doorKey, bool enemy, bool skull)
    {
        if (sequence == 0 || doorKey == 0) throw new ArgumentOutOfRangeException();
        // The layout is sequence (4), key (4), mutation (1) and a flag byte (1), which comes to 10
        // bytes. Only the Enemy and Skull bits are allowed.
        using var stream = new MemoryStream(10);
        using var writer = new BinaryWriter(stream);
        writer.Write(sequence);
        writer.Write(doorKey);
        writer.Write((byte)DoorMutation.Open);
        writer.Write((byte)((enemy ? 1 : 0) | (skull ? 2 : 0)));
        return stream.ToArray();
    }

    public static DoorMutationEvent DecodeOpenRequest(byte[] payload)
    {
        if (payload == null || payload.Length != 10) throw new InvalidDataException("Invalid door open request length.");
        using var stream = new MemoryStream(payload, false);
        using var reader = new BinaryReader(stream);
        uint sequence = reader.ReadUInt32();
        uint key = reader.ReadUInt32();
        DoorMutation mutation = (DoorMutation)reader.ReadByte();
        byte flags = reader.ReadByte();
        if (sequence == 0 || key == 0 || mutation != DoorMutation.Open || (flags & ~3) != 0)
            throw new InvalidDataException("Invalid door open request values.");
        return new DoorMutationEvent
        {
            Sequence = sequence,
            DoorKey = key,
            Mutation = mutation,
            Enemy = (flags & 1) != 0,
            Skull = (flags & 2) != 0
        };
    }

    private static void Validate(DoorMutationEvent value)
    {
        // Sequence and key must be non-zero, the mutation must be a defined value, and the counts
        // must lie in 0 to 10000. CreateState clamps to the same range, so host-built states pass.
        if (value == null || value.Sequence == 0 || value.DoorKey == 0
            || !Enum.IsDefined(typeof(DoorMutation), value.Mutation)
            || value.Requests < 0 || value.Requests > 10000
            || value.OpenLocks < 0 || value.OpenLocks > 10000)
            throw new InvalidDataException("Invalid door state values.");
    }
}

public sealed class DoorStateSync
{
    /// <summary>
    /// True only while ApplyMutation runs. BroadcastMutation checks it, so door calls made while
    /// applying a host state are not sent back out.
    /// </summary>
    public static bool IsApplyingRemote { get; private set; }
    /// <summary>
    /// Static and shared with BroadcastMutation. A door in this set has its individual broadcasts
    /// suppressed.
    /// </summary>
    private static readonly HashSet<Door> compoundMutations = new();
    /// <summary>
    /// Shared cache from stable key to door, rebuilt by FindDoor at most every 0.25 s.
    /// </summary>
    private static readonly Dictionary<uint, Door> doorLookup = new();
    private static float nextDoorLookup;
    private readonly Dictionary<uint, PendingState> pendingByDoor = new();
    private readonly ReliableEventSequenceTracker requestSequences = new();
    private readonly Dictionary<uint, float> requestTimes = new();
    private readonly Dictionary<uint, PredictedDoor> predictions = new();

    private uint nextSequence;
    private uint nextRequestSequence;

    /// <summary>
    /// Only one counter is kept for all doors. A state older than the newest one received for any
    /// door is ignored.
    /// </summary>
    private uint lastReceivedSequence;
    private float resolveTimer;

    public void Reset()
    {
        doorLookup.Clear();
        nextDoorLookup = 0f;
        predictions.Clear();
        pendingByDoor.Clear();
        requestSequences.Clear();
        requestTimes.Clear();
        nextSequence = 0; nextRequestSequence = 0; lastReceivedSequence = 0;
        resolveTimer = 0f;
        compoundMutations.Clear();
        IsApplyingRemote = false;
    }

    public void ResetForScene()
    {
        // Unlike Reset, this keeps sequence counters and the per-sender request trackers, so
        // numbering continues across scene loads.
        doorLookup.Clear();
        nextDoorLookup = 0f;
        predictions.Clear();
        pendingByDoor.Clear();
        compoundMutations.Clear();
        resolveTimer = 0f;
    }

    public void Update(NetworkService network, float deltaTime)
    {
        // Only clients run this. The host's state is authoritative.
        if (network == null || network.IsHost) return;
        if (predictions.Count > 0)
        {
            // Keys are copied first because the dictionary is changed inside the loop.
            foreach (uint key in new List<uint>(predictions.Keys))
            {
                PredictedDoor prediction = predictions[key];
                if (Time.unscaledTime < prediction.ExpiresAt) continue;
                // An expired prediction is removed whether or not its original state was
                // reapplied.
                if (prediction.Door != null && !DeferClose(prediction.Door, prediction.Original))
                    ApplyMutation(prediction.Door, prediction.Original);
                predictions.Remove(key);
            }
        }
        if (pendingByDoor.Count == 0) return;

        // Pending states are retried once at least 0.25 s has built up. The whole elapsed time is
        // added to each entry's age.
        resolveTimer += Mathf.Max(0f, deltaTime);
        if (resolveTimer < 0.25f) return;
        float elapsed = resolveTimer;
        resolveTimer = 0f;

        List<uint> resolved = new();
        foreach (KeyValuePair<uint, PendingState> entry in pendingByDoor)
        {
            entry.Value.Age += elapsed;
            Door door = FindDoor(entry.Key);
            if (door != null)
            {
                // A deferred close stays pending as long as someone is near the door. Age only
                // removes entries whose door is still missing after 60 s.
                if (DeferClose(door, entry.Value.State)) continue;
                ApplyMutation(door, entry.Value.State);
                resolved.Add(entry.Key);
            }
            else if (entry.Value.Age > 60f)
            {
                resolved.Add(entry.Key);
            }
        }

        for (int i = 0; i < resolved.Count; i++)
            pendingByDoor.Remove(resolved[i]);
    }

    public void RequestOpen(NetworkService network, Door door, bool enemy, bool skull)
    {
        if (network == null || !network.IsConnected || network.IsHost || door == null) return;
        nextRequestSequence++;
        // The sequence skips 0 on wrap-around, because 0 is invalid to the codec.
        if (nextRequestSequence == 0) nextRequestSequence = 1;
        uint key = GetStableKey(door);
        if (key == 0) return;
        // The prediction expires after 1.25 s or 4 ms per ping millisecond, whichever is larger.
        // For example, 500 ms gives 2.0 s and 200 ms gives 1.25 s. An existing prediction is kept
        // so the oldest original state survives.
        if (!door.locked && !predictions.ContainsKey(key))
            predictions[key] = new PredictedDoor
            {
                Door = door, Original = CreateState(door, key, DoorMutation.Snapshot),
                ExpiresAt = Time.unscaledTime + Mathf.Max(1.25f, network.PingMilliseconds * 0.004f)
            };
        network.SendToHost(MessageType.DoorRequest, DoorStateCodec.EncodeOpenRequest(nextRequestSequence, key, enemy, skull));
    }

    public bool TryGetOpenRequest(uint senderId, byte[] payload, NetworkService network, out Door door, out bool enemy, out bool skull)
    {
        door = null; enemy = false; skull = false;
        // The sender must have a snapshot from the last 0.5 s. A malformed payload throws from
        // DecodeOpenRequest to the caller.
        if (network == null || !network.IsHost || senderId == 0 || !network.HasFreshPlayerSnapshot(senderId, 0.5f)) return false;
        DoorMutationEvent request = DoorStateCodec.DecodeOpenRequest(payload);
        if (!requestSequences.TryAccept(senderId, request.Sequence)) return false;
        float now = Time.unscaledTime;
        // Rejects requests from one sender under 80 ms apart. The time is recorded before the
        // later checks, so a rejected request still starts the window.
        if (requestTimes.TryGetValue(senderId, out float lastRequest) && now - lastRequest < 0.08f) return false;
        requestTimes[senderId] = now;
        if (!network.Players.TryGetValue(senderId, out PlayerSnapshot snapshot) || snapshot == null || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0) return false;
        door = FindDoor(request.DoorKey);
        if (door == null || door.locked) return false;
        Collider collider = door.GetComponentInChildren<Collider>();
        Vector3 doorPosition = collider != null ? collider.ClosestPoint(snapshot.Position) : door.transform.position;
        // The player must be within 8 units of the closest point on the door's first collider, or
        // of its pivot when it has no collider.
        if ((doorPosition - snapshot.Position).sqrMagnitude > 8f * 8f) return false;
        enemy = request.Enemy;
        skull = request.Skull;
        return true;
    }

    internal void BroadcastMutation(NetworkService network, Door door, DoorMutation mutation, bool enemy = false, bool skull = false, bool force = false)
    {
        // Skipped while a host state is being applied or a compound mutation is active for this
        // door.
        if (network == null || !network.IsHost || !network.IsConnected || door == null || IsApplyingRemote || compoundMutations.Contains(door)) return;
        BroadcastState(network, door, mutation, enemy, skull, force);
    }

    public void SendCurrentToPlayer(NetworkService network, uint playerId)
    {
        if (network == null || !network.IsHost || !network.IsConnected || playerId == 0) return;
        // Each door goes out as its own Snapshot event with a fresh sequence, so all of them count
        // as newer than the client's last state.
        foreach (Door door in SceneQuery.Find<Door>(true))
        {
            if (door == null || !SceneObjectIdentity.IsCurrentScene(door.gameObject.scene.name)
                || SceneObjectIdentity.IsCheckpointBackup(door.transform)) continue;
            uint key = GetStableKey(door);
            if (key == 0) continue;
            nextSequence++;
            if (nextSequence == 0) nextSequence = 1;
            DoorMutationEvent state = CreateState(door, key, DoorMutation.Snapshot);
            state.Sequence = nextSequence;
            network.SendToPlayer(playerId, MessageType.DoorState, DoorStateCodec.Encode(state));
        }
    }

    public void ReceiveState(byte[] payload)
    {
        DoorMutationEvent state = DoorStateCodec.Decode(payload);
        // The first state is always accepted. After that, the state must be newer by wrap-aware
        // comparison.
        if (lastReceivedSequence != 0 && !IsNewer(state.Sequence, lastReceivedSequence)) return;
        // A host state for a door replaces any local prediction for it.
        predictions.Remove(state.DoorKey);
        lastReceivedSequence = state.Sequence;
        Door door = FindDoor(state.DoorKey);
        if (door == null || DeferClose(door, state))
        {
            // Caps new pending doors at 512, but an existing entry can still be replaced with a
            // newer state.
            if (pendingByDoor.Count < 512 || pendingByDoor.ContainsKey(state.DoorKey))
                pendingByDoor[state.DoorKey] = new PendingState { State = state };
            return;
        }

        ApplyMutation(door, state);
    }

    private static bool DeferClose(Door door, DoorMutationEvent state)
    {
        // Only a Close, or a Snapshot that ends closed, may be held back.
        if (state.Mutation != DoorMutation.Close
            && (state.Mutation != DoorMutation.Snapshot || state.Open)) return false;
        return DoorPresence.AnyLivingPlayerNear(door, BloodlinkPlugin.Instance?.Network);
    }

    public void RemovePlayer(uint playerId)
    {
        requestSequences.Remove(playerId);
        requestTimes.Remove(playerId);
    }

    public void BeginCompoundMutation(Door door) { if (door) compoundMutations.Add(door); }
    public void EndCompoundMutation(Door door) { if (door) compoundMutations.Remove(door); }
    public bool IsCompoundMutation(Door door) => door && compoundMutations.Contains(door);

    public static uint GetStableKey(Door door) => SceneObjectIdentity.GetStableKey(door);

    private void BroadcastState(NetworkService network, Door door, DoorMutation mutation, bool enemy, bool skull, bool force)
    {
        uint key = GetStableKey(door);
        if (key == 0) return;
        nextSequence++;
        if (nextSequence == 0) nextSequence = 1;
        DoorMutationEvent state = CreateState(door, key, mutation);
        state.Sequence = nextSequence;
        state.Enemy = enemy;
        state.Skull = skull;
        state.Force = force;
        network.BroadcastReliable(MessageType.DoorState, DoorStateCodec.Encode(state));
    }

    private static DoorMutationEvent CreateState(Door door, uint key, DoorMutation mutation)
    {
        return new DoorMutationEvent
        {
            DoorKey = key,
            Mutation = mutation,
            Open = door.open,
            Locked = door.locked,
            StartOpen = door.startOpen,
            Requests = Mathf.Clamp(door.requests, 0, 10000),
            OpenLocks = Mathf.Clamp(door.openLocks, 0, 10000)
        };
    }

    private static void ApplyMutation(Door door, DoorMutationEvent state)
    {
        if (door == null) return;
        // The door's own Open or Close may change open, locked, requests and open locks. The
        // event's values are written afterward, so the door matches the host exactly.
        IsApplyingRemote = true;
        try
        {
            switch (state.Mutation)
            {
                case DoorMutation.Open:
                    if (!state.Locked && door.locked) door.Unlock();
                    door.Open(state.Enemy, state.Skull);
                    break;
                case DoorMutation.Close:
                    door.Close(state.Force);
                    break;
                case DoorMutation.Lock:
                    door.Lock();
                    break;
                case DoorMutation.Unlock:
                    door.Unlock();
                    break;
                case DoorMutation.LockOpen:
                    door.LockOpen();
                    break;
                case DoorMutation.LockClose:
                    door.LockClose();
                    break;
                case DoorMutation.Snapshot:
                    // A snapshot first reconciles lock and open state through the door's methods,
                    // using Open(false, true) and Close(true), before overwriting the fields.
                    if (state.Locked && !door.locked) door.Lock();
                    else if (!state.Locked && door.locked) door.Unlock();
                    if (state.Open && !door.open) door.Open(false, true);
                    else if (!state.Open && door.open) door.Close(true);
                    door.open = state.Open;
                    door.locked = state.Locked;
                    door.startOpen = state.StartOpen;
                    door.requests = state.Requests;
                    door.openLocks = state.OpenLocks;
                    break;
            }

            if (state.Mutation != DoorMutation.Snapshot)
            {
                door.open = state.Open;
                door.locked = state.Locked;
                door.startOpen = state.StartOpen;
                door.requests = state.Requests;
                door.openLocks = state.OpenLocks;
            }
        }
        finally
        {
            IsApplyingRemote = false;
        }
    }

    private static Door FindDoor(uint key)
    {
        // A cached door is reused only while it is alive, in the current scene, not a checkpoint
        // backup and still has the same key.
        if (doorLookup.TryGetValue(key, out Door cached) && cached != null
            && SceneObjectIdentity.IsCurrentScene(cached.gameObject.scene.name)
            && !SceneObjectIdentity.IsCheckpointBackup(cached.transform)
            && GetStableKey(cached) == key)
            return cached;
        // On a miss between rescans this returns null, and callers keep the state pending.
        if (Time.unscaledTime < nextDoorLookup) return null;
        nextDoorLookup = Time.unscaledTime + 0.25f;
        doorLookup.Clear();
        foreach (Door candidate in SceneQuery.Find<Door>(true))
        {
            if (candidate == null || !SceneObjectIdentity.IsCurrentScene(candidate.gameObject.scene.name)
                || SceneObjectIdentity.IsCheckpointBackup(candidate.transform)) continue;
            uint candidateKey = GetStableKey(candidate);
            // If two doors share a key, the one scanned last wins.
            if (candidateKey != 0) doorLookup[candidateKey] = candidate;
        }
        return doorLookup.TryGetValue(key, out cached) ? cached : null;
    }

    private static bool IsNewer(uint candidate, uint previous)
    {
        // Compares with wrap-around. For example, candidate 2 against previous 0xFFFFFFFE gives a
        // difference of 4, which is newer. Candidate 5 against 7 gives -2, which is older.
        return (int)(candidate - previous) > 0;
    }

    private sealed class PendingState
    {
        public DoorMutationEvent State;
        /// <summary>
        /// Seconds this entry has waited, added each resolve pass. It is used only to drop states
        /// whose door never appears.
        /// </summary>
        public float Age;
    }

    private sealed class PredictedDoor
    {
        public Door Door;
        /// <summary>
        /// The door's state captured before the open request. Update reapplies it on expiry unless
        /// that would close the door on someone.
        /// </summary>
        public DoorMutationEvent Original;
        public float ExpiresAt;
    }
}
