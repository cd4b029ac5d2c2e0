/*
 * Keeps doors in step between host and clients. The host sends each door change as a numbered
 * event through DoorStateCodec, and a joining player gets a snapshot of every door. Clients apply
 * these with ApplyMutation, park events for doors not loaded yet until Update finds them, and drop
 * events older than the last sequence seen. A client's open request goes to the host, which checks
 * sequence, rate, sender flags and distance in TryGetOpenRequest. Meanwhile the client saves the
 * door's state so Update can restore it if the host does not answer in time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ULTRAKILL.Bloodlink.Identity;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Levels
{
    /// <summary>
    /// One door change as it travels between host and client; Sequence and DoorKey must be
    /// non-zero, and Requests and OpenLocks must lie within 0 to 10000, for the codec to accept it.
    /// </summary>
    internal sealed class DoorMutationEvent
    {
        public uint Sequence;
        public uint DoorKey;
        public DoorMutation Mutation;
        public bool Enemy;
        public bool Skull;
        public bool Force;
        public bool Open;
        public bool Locked;
        public bool StartOpen;
        public int Requests;
        public int OpenLocks;
    }

    internal static class DoorStateCodec
    {
        /// <summary>
        /// Bits 0 to 5, one for each boolean field; a set bit above these makes Decode throw.
        /// </summary>
        private const ushort ValidFlags = 63;
        /// <summary>
        /// Writes a fixed 19-byte payload: sequence (4), door key (4), mutation (1), flags (2),
        /// requests (4), open locks (4). Validate throws first, so Sequence must already be set.
        /// </summary>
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
            using (MemoryStream stream = new MemoryStream(19))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.Sequence);
                writer.Write(value.DoorKey);
                writer.Write((byte)value.Mutation);
                writer.Write(flags);
                writer.Write(value.Requests);
                writer.Write(value.OpenLocks);
                return stream.ToArray();
            }
        }

        public static DoorMutationEvent Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 19)
            {
                throw new InvalidDataException("Invalid door state payload length.");
            }

            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                DoorMutationEvent value = new DoorMutationEvent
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
                // The flags are copied before this check, but the object is only returned if no
                // unknown bit is set.
                if ((flags & ~ValidFlags) != 0)
                {
                    throw new InvalidDataException("Invalid door state flags.");
                }
                Validate(value);
                return value;
            }
        }

        /// <summary>
        /// The short 10-byte form a client sends: sequence, door key, the Open mutation and one
        /// byte with bit 0 for enemy and bit 1 for skull.
        /// </summary>
        public static byte[] EncodeOpenRequest(
            uint sequence,
            uint doorKey,
            bool enemy,
            bool skull)
        {
            if (sequence == 0 || doorKey == 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            using (MemoryStream stream = new MemoryStream(10))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(sequence);
                writer.Write(doorKey);
                writer.Write((byte)DoorMutation.Open);
                writer.Write((byte)((enemy ? 1 : 0) | (skull ? 2 : 0)));
                return stream.ToArray();
            }
        }

        public static DoorMutationEvent DecodeOpenRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 10)
            {
                throw new InvalidDataException("Invalid door open request length.");
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint sequence = reader.ReadUInt32();
                uint key = reader.ReadUInt32();
                DoorMutation mutation = (DoorMutation)reader.ReadByte();
                byte flags = reader.ReadByte();
                // Only the two request flag bits may be set and the mutation must be Open; any
                // other value throws.
                if (sequence == 0 ||
                    key == 0 ||
                    mutation != DoorMutation.Open ||
                    (flags & ~3) != 0)
                {
                    throw new InvalidDataException(
                        "Invalid door open request values.");
                }
                return new DoorMutationEvent
                {
                    Sequence = sequence,
                    DoorKey = key,
                    Mutation = mutation,
                    Enemy = (flags & 1) != 0,
                    Skull = (flags & 2) != 0
                };
            }
        }

        private static void Validate(DoorMutationEvent value)
        {
            if (value == null ||
                value.Sequence == 0 ||
                value.DoorKey == 0 ||
                !Enum.IsDefined(typeof(DoorMutation), value.Mutation) ||
                value.Requests < 0 || value.Requests > 10000 ||
                value.OpenLocks < 0 || value.OpenLocks > 10000)
            {
                throw new InvalidDataException("Invalid door state values.");
            }
        }
    }

    public sealed class DoorStateSync
    {
        /// <summary>
        /// Host events for doors not found locally, one per door key, waiting for Update to find
        /// the door or let it age out.
        /// </summary>
        private readonly Dictionary<uint, PendingState> pendingByDoor =
            new Dictionary<uint, PendingState>();
        /// <summary>
        /// Host side: per-sender record of request sequences already accepted, so a repeated or
        /// replayed request is refused.
        /// </summary>
        private readonly ReliableEventSequenceTracker requestSequences =
            new ReliableEventSequenceTracker();
        /// <summary>
        /// Host side: the time of each sender's last accepted request, used to throttle requests to
        /// one per 0.08 seconds.
        /// </summary>
        private readonly Dictionary<uint, float> requestTimes =
            new Dictionary<uint, float>();
        /// <summary>
        /// Client side: the state each door had when an open was requested, restored if the host
        /// sends nothing for that door before it expires.
        /// </summary>
        private readonly Dictionary<uint, PredictedDoor> predictions =
            new Dictionary<uint, PredictedDoor>();
        /// <summary>
        /// Host counter for outgoing door events; it skips 0 on wraparound because the codec
        /// rejects sequence 0.
        /// </summary>
        private uint nextSequence;
        private uint nextRequestSequence;
        /// <summary>
        /// Client side: the newest host sequence applied, shared by all doors; 0 means nothing has
        /// been received yet.
        /// </summary>
        private uint lastReceivedSequence;
        private float resolveTimer;

        /// <summary>
        /// Full reset, including the host and per-player sequence state that ResetForScene keeps.
        /// </summary>
        public void Reset()
        {
            predictions.Clear();
            pendingByDoor.Clear();
            requestSequences.Clear();
            requestTimes.Clear();
            nextSequence = 0;
            nextRequestSequence = 0;
            lastReceivedSequence = 0;
            resolveTimer = 0f;
            compoundMutations.Clear();
            IsApplyingRemote = false;
        }

        /// <summary>Clears scene-scoped work.</summary>
        public void ResetForScene()
        {
            predictions.Clear();
            pendingByDoor.Clear();
            compoundMutations.Clear();
            resolveTimer = 0f;
        }

        public void Update(
            NetworkService network,
            float deltaTime)
        {
            if (network == null || network.IsHost)
            {
                return;
            }

            if (predictions.Count > 0)
            {
                // Iterates a copy of the keys because expired entries are removed during the loop.
                foreach (uint key in new List<uint>(predictions.Keys))
                {
                    PredictedDoor prediction = predictions[key];
                    if (Time.unscaledTime >= prediction.ExpiresAt)
                    {
                        if (prediction.Door != null)
                        {
                            ApplyMutation(prediction.Door, prediction.Original);
                        }
                        predictions.Remove(key);
                    }
                }
            }

            if (pendingByDoor.Count == 0)
            {
                return;
            }
            // Pending doors are searched at most every 0.25 seconds, since each FindDoor scans
            // every Door object.
            resolveTimer += Mathf.Max(0f, deltaTime);
            if (resolveTimer < 0.25f)
            {
                return;
            }
            // The whole elapsed interval is added to each entry's age, so the 60-second limit
            // holds however often Update runs.
            float resolveInterval = resolveTimer;
            resolveTimer = 0f;
            List<uint> resolved = new List<uint>();
            foreach (KeyValuePair<uint, PendingState> pending in pendingByDoor)
            {
                pending.Value.Age += resolveInterval;
                Door door = FindDoor(pending.Key);
                if (door != null)
                {
                    ApplyMutation(door, pending.Value.State);
                    resolved.Add(pending.Key);
                    continue;
                }
                if (pending.Value.Age > 60f)
                {
                    resolved.Add(pending.Key);
                }
            }
            // Removal waits until enumeration ends, since the dictionary cannot change while it is
            // being iterated.
            for (int index = 0; index < resolved.Count; index++)
            {
                pendingByDoor.Remove(resolved[index]);
            }
        }

        public void RequestOpen(
            NetworkService network,
            Door door,
            bool enemy,
            bool skull)
        {
            if (network == null || !network.IsConnected ||
                network.IsHost || door == null)
            {
                return;
            }
            // Advanced even if the door later turns out to have no key; wraparound skips 0, which
            // the codec rejects.
            nextRequestSequence++;
            if (nextRequestSequence == 0)
            {
                nextRequestSequence = 1;
            }
            uint key = GetStableKey(door);
            if (key == 0)
            {
                return;
            }
            // A locked door gets no saved state, and an existing entry is kept so its Original
            // still holds the state from before the first request.
            if (!door.locked && !predictions.ContainsKey(key))
            {
                predictions[key] = new PredictedDoor
                {
                    Door = door,
                    Original = CreateState(
                        door,
                        key,
                        DoorMutation.Snapshot),
                    ExpiresAt = Time.unscaledTime +
                        Mathf.Max(1.25f, network.PingMilliseconds * .004f)
                };
            }
            network.SendToHost(
                MessageType.DoorRequest,
                DoorStateCodec.EncodeOpenRequest(
                    nextRequestSequence,
                    key,
                    enemy,
                    skull));
        }

        /// <summary>
        /// Host side; returns true and fills the outputs only when the request passes every check.
        /// A malformed payload makes DecodeOpenRequest throw to the caller.
        /// </summary>
        public bool TryGetOpenRequest(
            uint senderId,
            byte[] payload,
            NetworkService network,
            out Door door,
            out bool enemy,
            out bool skull)
        {
            door = null;
            enemy = false;
            skull = false;
            // Requires a sender id and a player snapshot the network service judges fresh within
            // 0.5.
            if (network == null || !network.IsHost || senderId == 0 ||
                !network.HasFreshPlayerSnapshot(senderId, 0.5f))
            {
                return false;
            }
            DoorMutationEvent request = DoorStateCodec.DecodeOpenRequest(payload);
            if (!requestSequences.TryAccept(
                    senderId,
                    request.Sequence))
            {
                return false;
            }
            float now = Time.unscaledTime;
            float previousTime;
            // Requests from one sender closer than 0.08 seconds apart are refused; the time of an
            // accepted request becomes the new base.
            if (requestTimes.TryGetValue(senderId, out previousTime) &&
                now - previousTime < 0.08f)
            {
                return false;
            }
            requestTimes[senderId] = now;

            PlayerSnapshot sender;
            if (!network.Players.TryGetValue(senderId, out sender) ||
                sender == null)
            {
                return false;
            }
            // A sender whose movement flags have bit 4 set is refused.
            if ((sender.MovementFlags & 4) != 0)
            {
                return false;
            }
            door = FindDoor(request.DoorKey);
            if (door == null || door.locked)
            {
                return false;
            }
            // Distance is measured to the nearest point on the door's first child collider, or to
            // its transform if it has none; over 8 units (squared 64) the request is refused.
            Collider collider = door.GetComponentInChildren<Collider>();
            Vector3 doorPoint = collider != null
                ? collider.ClosestPoint(sender.Position)
                : door.transform.position;
            if ((doorPoint - sender.Position).sqrMagnitude > 64f)
            {
                return false;
            }
            enemy = request.Enemy;
            skull = request.Skull;
            return true;
        }

        /// <summary>
        /// Host side; does nothing while a remote state is being applied or while the door is
        /// inside a compound mutation.
        /// </summary>
        internal void BroadcastMutation(
            NetworkService network,
            Door door,
            DoorMutation mutation,
            bool enemy = false,
            bool skull = false,
            bool force = false)
        {
            if (network == null || !network.IsHost || !network.IsConnected ||
                door == null || IsApplyingRemote || compoundMutations.Contains(door))
            {
                return;
            }
            BroadcastState(network, door, mutation, enemy, skull, force);
        }

        public void SendCurrentToPlayer(
            NetworkService network,
            uint playerId)
        {
            if (network == null || !network.IsHost || !network.IsConnected ||
                playerId == 0)
            {
                return;
            }
            // Resources.FindObjectsOfTypeAll also returns inactive objects and assets; the scene
            // check skips those not in a valid scene.
            Door[] doors = Resources.FindObjectsOfTypeAll<Door>();
            for (int index = 0; index < doors.Length; index++)
            {
                Door door = doors[index];
                if (door == null || !door.gameObject.scene.IsValid())
                {
                    continue;
                }
                uint key = GetStableKey(door);
                if (key == 0)
                {
                    continue;
                }
                DoorMutationEvent state = CreateState(
                    door,
                    key,
                    DoorMutation.Snapshot);
                // Takes sequences from the same counter as broadcasts, so the player's newer-than
                // check orders snapshots and later events correctly.
                nextSequence++;
                if (nextSequence == 0) nextSequence = 1;
                state.Sequence = nextSequence;
                network.SendToPlayer(
                    playerId,
                    MessageType.DoorState,
                    DoorStateCodec.Encode(state));
            }
        }

        public void ReceiveState(byte[] payload)
        {
            DoorMutationEvent state = DoorStateCodec.Decode(payload);
            // A stale or repeated event is dropped whole, so it neither overwrites nor clears a
            // saved pre-request state.
            if (lastReceivedSequence != 0 &&
                !IsNewer(state.Sequence, lastReceivedSequence))
            {
                return;
            }
            // Authority is the host: once a newer event arrives, abandon
            // the local guess for this door.
            predictions.Remove(state.DoorKey);
            // Advanced before the door lookup, so a newer event queued for an absent door still
            // makes older ones stale.
            lastReceivedSequence = state.Sequence;
            Door door = FindDoor(state.DoorKey);
            if (door == null)
            {
                // At most 512 doors are parked; once full, only doors already parked can have
                // their event replaced with the newer one.
                if (pendingByDoor.Count < 512 ||
                    pendingByDoor.ContainsKey(state.DoorKey))
                {
                    pendingByDoor[state.DoorKey] = new PendingState
                    {
                        State = state
                    };
                }
                return;
            }
            ApplyMutation(door, state);
        }

        /// <summary>
        /// Forgets a leaving player's request history so a later player with the same id starts
        /// fresh.
        /// </summary>
        public void RemovePlayer(uint playerId)
        {
            requestSequences.Remove(playerId);
            requestTimes.Remove(playerId);
        }

        /// <summary>
        /// Static and true only while ApplyMutation runs, so a door change made inside it can be
        /// told apart from a local one.
        /// </summary>
        public static bool IsApplyingRemote { get; private set; }
        /// <summary>
        /// Static, so it is shared across all instances; doors are added and removed only by the
        /// Begin and End calls below, and also cleared by either reset.
        /// </summary>
        private static readonly HashSet<Door> compoundMutations =
            new HashSet<Door>();

        private sealed class PredictedDoor
        {
            public Door Door;
            public DoorMutationEvent Original;
            public float ExpiresAt;
        }

        public void BeginCompoundMutation(Door door)
        {
            if (door != null)
            {
                compoundMutations.Add(door);
            }
        }

        public void EndCompoundMutation(Door door)
        {
            if (door != null)
            {
                compoundMutations.Remove(door);
            }
        }

        public bool IsCompoundMutation(Door door)
        {
            return door != null && compoundMutations.Contains(door);
        }

        public static uint GetStableKey(Door door)
        {
            return SceneObjectIdentity.GetStableKey(door);
        }

        private void BroadcastState(
            NetworkService network,
            Door door,
            DoorMutation mutation,
            bool enemy,
            bool skull,
            bool force)
        {
            // Doors without a stable key cannot be matched on a client, so they are not sent.
            uint key = GetStableKey(door);
            if (key == 0) return;
            nextSequence++;
            if (nextSequence == 0) nextSequence = 1;
            DoorMutationEvent state = CreateState(
                door,
                key,
                mutation);
            state.Sequence = nextSequence;
            state.Enemy = enemy;
            state.Skull = skull;
            state.Force = force;
            network.BroadcastReliable(
                MessageType.DoorState,
                DoorStateCodec.Encode(state));
        }

        /// <summary>
        /// Copies the door's current fields with Sequence left at 0; callers must set it before
        /// encoding. Requests and OpenLocks are clamped so Validate accepts them.
        /// </summary>
        private static DoorMutationEvent CreateState(
            Door door,
            uint key,
            DoorMutation mutation)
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
            if (door == null)
            {
                return;
            }
            IsApplyingRemote = true;
            // The finally block clears the flag even when a door method throws.
            try
            {
                switch (state.Mutation)
                {
                    case DoorMutation.Open:
                        // An Open that the host sent for an unlocked door unlocks a locally locked
                        // door first.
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
                        // A snapshot reaches the target state through the door's own methods
                        // first, then writes every field directly so the result matches the host
                        // exactly.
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

                // Stock close animations may finish after this event. Settle the
                // authority's final state so a slow-close/open race cannot win.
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

        /// <summary>
        /// Linear scan over all Door objects, returning the first one in a valid scene whose stable
        /// key matches.
        /// </summary>
        private static Door FindDoor(uint key)
        {
            Door[] doors = Resources.FindObjectsOfTypeAll<Door>();
            for (int index = 0; index < doors.Length; index++)
            {
                Door door = doors[index];
                if (door != null &&
                    door.gameObject.scene.IsValid() &&
                    GetStableKey(door) == key)
                {
                    return door;
                }
            }
            return null;
        }

        private sealed class PendingState
        {
            public DoorMutationEvent State;
            public float Age;
        }

        /// <summary>
        /// Compares with wraparound: the difference is read as signed. Candidate 2 against previous
        /// 0xFFFFFFFF gives 3, so it is newer; candidate 5 against 7 gives -2, so it is not.
        /// </summary>
        private static bool IsNewer(uint candidate, uint previous)
        {
            return unchecked((int)(candidate - previous)) > 0;
        }
    }
}
