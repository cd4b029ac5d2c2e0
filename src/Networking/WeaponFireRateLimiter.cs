/*
 * Gathers small networking helpers that share no state with one another. They include a per-player
 * token bucket for weapon fire, a bit-mask inventory of slots and variations, and a per-peer
 * replay window for sequence numbers. There are also binary codecs for world audio and world
 * mechanism state, a rule for which message types skip the world epoch check, and a mutation
 * request record. The limiter and tracker keep one dictionary entry per ID until Remove or Clear.
 * Both codecs validate before writing and after reading, and reject trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class WeaponFireRateLimiter
    {
        /// <summary>
        /// Tokens is the remaining burst allowance; UpdatedAt is the latest time seen for this
        /// player.
        /// </summary>
        private sealed class Bucket { public float Tokens; public float UpdatedAt; }

        private readonly float capacity;
        private readonly float refillPerSecond;
        private readonly Dictionary<uint, Bucket> buckets = new Dictionary<uint, Bucket>();

        /// <summary>
        /// The defaults allow a burst of 12 and then sustain 60 accepted calls per second.
        /// </summary>
        public WeaponFireRateLimiter(float capacity = 12f, float refillPerSecond = 60f)
        {
            if (capacity < 1f || refillPerSecond <= 0f) { throw new ArgumentOutOfRangeException(); }
            this.capacity = capacity; this.refillPerSecond = refillPerSecond;
        }

        /// <summary>Allows bounded bursts but drops sustained spam from the same authenticated player.</summary>
        public bool TryAccept(uint playerId, float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f) { return false; }
            Bucket bucket;
            // A new player starts with a full bucket, so the first burst is never throttled.
            if (!buckets.TryGetValue(playerId, out bucket)) { bucket = new Bucket { Tokens = capacity, UpdatedAt = now }; buckets.Add(playerId, bucket); }
            // Earlier timestamps add no tokens and never move UpdatedAt backwards. Example with
            // the defaults: after 12 immediate calls Tokens is 0; a call 0.05 s later refills 0.05
            // × 60 = 3 tokens, is accepted and leaves 2.
            float elapsed = Math.Max(0f, now - bucket.UpdatedAt);
            bucket.Tokens = Math.Min(capacity, bucket.Tokens + elapsed * refillPerSecond);
            bucket.UpdatedAt = Math.Max(bucket.UpdatedAt, now);
            // A rejected call spends nothing, but the refill it computed is kept.
            if (bucket.Tokens < 1f) { return false; }
            bucket.Tokens -= 1f; return true;
        }
        public void Remove(uint playerId) { buckets.Remove(playerId); }
        public void Clear() { buckets.Clear(); }
    }

    /// <summary>
    /// Six weapon slots with eight variations per slot.
    /// </summary>
    public static class WeaponInventoryPolicy
    {
        /// <summary>
        /// Slot numbers are 1-based; WeaponFireCodec accepts slots only up to GunSlots.
        /// </summary>
        public const int Slots = 6, GunSlots = 5, VariationsPerSlot = 8;
        /// <summary>
        /// Sets the low 48 bits, one per slot and variation pair.
        /// </summary>
        public const ulong ValidMask = (1UL << (Slots * VariationsPerSlot)) - 1UL;

        /// <summary>
        /// Game indexes 1 to 6 map to themselves, and anything else becomes 0, which IsUnlocked and
        /// Add treat as invalid.
        /// </summary>
        public static byte ToNetworkSlot(int gameSlotIndex) { return gameSlotIndex >= 1 && gameSlotIndex <= Slots ? (byte)gameSlotIndex : (byte)0; }
        public static bool IsValidMask(ulong inventoryMask) { return (inventoryMask & ~ValidMask) == 0; }
        public static bool IsUnlocked(ulong inventoryMask, byte slot, byte variation)
        {
            if (slot == 0 || slot > Slots || variation >= VariationsPerSlot) { return false; }
            // Example: slot 2, variation 3 gives bit (2 - 1) × 8 + 3 = 11.
            int bit = (slot - 1) * VariationsPerSlot + variation;
            return (inventoryMask & (1UL << bit)) != 0;
        }
        public static ulong Add(ulong inventoryMask, byte slot, byte variation)
        {
            // Out-of-range input returns the mask unchanged instead of throwing.
            if (slot == 0 || slot > Slots || variation >= VariationsPerSlot) { return inventoryMask; }
            int bit = (slot - 1) * VariationsPerSlot + variation;
            return inventoryMask | (1UL << bit);
        }
    }

    /// <summary>
    /// Accepts each sequence number once per peer, within a window around the highest number seen
    /// so far.
    /// </summary>
    public sealed class WindowedEventSequenceTracker
    {
        private sealed class Window { public uint Latest; public readonly HashSet<uint> Seen = new HashSet<uint>(); }
        private readonly Dictionary<uint, Window> peers = new Dictionary<uint, Window>();

        public bool TryAccept(uint peer, uint sequence)
        {
            if (peer == 0 || sequence == 0) { return false; }
            // A peer's first sequence becomes Latest and then passes the checks below with ahead
            // 0.
            Window window; if (!peers.TryGetValue(peer, out window)) { peers[peer] = window = new Window { Latest = sequence }; }
            // The subtraction wraps in uint and is read as signed, so distance survives the 2^32
            // rollover. Example: Latest 4294967295 and sequence 2 give ahead 3.
            int ahead = unchecked((int)(sequence - window.Latest));
            // Accepts up to 8192 ahead and fewer than 1024 behind; a duplicate fails HashSet.Add
            // and is dropped.
            if (ahead > 8192 || ahead <= -1024 || !window.Seen.Add(sequence)) { return false; }
            if (ahead > 0) { window.Latest = sequence; }
            // Pruning runs only after the set grows past 1024 entries, and it drops numbers 1024
            // or more behind Latest, the distance the check above already refuses.
            if (window.Seen.Count > 1024) { window.Seen.RemoveWhere(value => unchecked((int)(window.Latest - value)) >= 1024); }
            return true;
        }
        public void Remove(uint peer) { peers.Remove(peer); }
        public void Clear() { peers.Clear(); }
    }

    public sealed class WorldAudioEvent
    {
        public uint OwnerPlayerId;
        public string ClipName;
        public UnityEngine.Vector3 Position;
        public float Volume;
        public float Pitch;
        public float SpatialBlend;
    }

    public static class WorldAudioCodec
    {
        private const int MaximumClipNameBytes = 96;
        /// <summary>
        /// The fixed part is 29 bytes: owner, a one-byte name length, three position floats, then
        /// volume, pitch and spatial blend.
        /// </summary>
        private const int PayloadLengthWithoutName = 4 + 1 + 12 + 4 + 4 + 4;

        public static byte[] Encode(WorldAudioEvent value)
        {
            Validate(value);
            // The limit applies to the UTF-8 byte count, so it matches the single length byte
            // written below and keeps that byte from overflowing.
            byte[] clipName = Encoding.UTF8.GetBytes(value.ClipName);
            if (clipName.Length == 0 || clipName.Length > MaximumClipNameBytes) { throw new InvalidDataException("World audio clip name is outside the wire limit."); }
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(PayloadLengthWithoutName + clipName.Length))
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(value.OwnerPlayerId);
                writer.Write((byte)clipName.Length); writer.Write(clipName);
                writer.Write(value.Position.x); writer.Write(value.Position.y); writer.Write(value.Position.z);
                writer.Write(value.Volume); writer.Write(value.Pitch); writer.Write(value.SpatialBlend);
                return stream.ToArray();
            }
        }

        public static WorldAudioEvent Decode(byte[] payload)
        {
            // 30 bytes is the 29-byte fixed part plus at least one name byte.
            if (payload == null || payload.Length < 30) { throw new InvalidDataException("World audio payload is truncated."); }
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(payload, false))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                byte clipLength = reader.ReadByte();
                // The declared name length must equal exactly what is left before the final 24
                // bytes of floats, so any mismatch is caught before the name is read.
                if (clipLength == 0 || clipLength > MaximumClipNameBytes || clipLength != stream.Length - stream.Position - 24)
                    throw new InvalidDataException("Invalid world audio clip name length.");
                string clipName;
                // The strict encoding throws on malformed bytes, and the exception is rethrown as
                // InvalidDataException so callers handle a single exception type.
                try { System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding(false, true); clipName = encoding.GetString(reader.ReadBytes(clipLength)); }
                catch (System.Text.DecoderFallbackException exception) { throw new InvalidDataException("Invalid UTF-8 in world audio clip name.", exception); }
                WorldAudioEvent value = new WorldAudioEvent {
                    OwnerPlayerId = owner,
                    ClipName = clipName,
                    Position = new UnityEngine.Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Volume = reader.ReadSingle(), Pitch = reader.ReadSingle(), SpatialBlend = reader.ReadSingle()
                };
                if (stream.Position != stream.Length) { throw new InvalidDataException("Trailing world audio bytes."); }
                Validate(value);
                return value;
            }
        }

        private static void Validate(WorldAudioEvent value)
        {
            // Encode runs these range checks before writing and Decode after reading, so the same
            // limits hold in both directions.
            if (value == null || value.OwnerPlayerId == 0 || string.IsNullOrWhiteSpace(value.ClipName) ||
                !IsFinite(value.Position.x) || !IsFinite(value.Position.y) || !IsFinite(value.Position.z) ||
                UnityEngine.Mathf.Abs(value.Position.x) > 100000f || UnityEngine.Mathf.Abs(value.Position.y) > 100000f || UnityEngine.Mathf.Abs(value.Position.z) > 100000f ||
                !IsFinite(value.Volume) || value.Volume < 0f || value.Volume > 2f || !IsFinite(value.Pitch) || value.Pitch < 0.1f || value.Pitch > 3f || !IsFinite(value.SpatialBlend) || value.SpatialBlend < 0f || value.SpatialBlend > 1f)
                throw new InvalidDataException("Invalid world audio event values.");
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>Session-control packets are accepted from the world the peer is leaving.</summary>
    internal static class WorldEpochPolicy
    {
        internal static bool IsSessionControl(MessageType type)
        {
            return type == MessageType.Hello || type == MessageType.Welcome || type == MessageType.Ping ||
                type == MessageType.Pong || type == MessageType.Disconnect || type == MessageType.PlayerLeft ||
                type == MessageType.Kicked || type == MessageType.SessionRules || type == MessageType.PlayerProfile ||
                type == MessageType.LevelTransition || type == MessageType.JoinSessionState || type == MessageType.PartyRestart ||
                type == MessageType.Voice;
        }
        /// <summary>
        /// Example: a Ping stamped with epoch 4 passes while the current epoch is 5, but any type
        /// not listed above needs epoch 5.
        /// </summary>
        internal static bool Accept(MessageType type, ushort packetEpoch, ushort currentEpoch)
        {
            return IsSessionControl(type) || packetEpoch == currentEpoch;
        }
    }

    public sealed class WorldMechanismState
    {
        public string Scene, Path; public WorldMechanismKind Kind; public byte Index;
        /// <summary>
        /// Timer may be nonzero only for HookPoint; Validate requires 0 for every other kind and
        /// caps it at 3600.
        /// </summary>
        public uint Revision; public bool Active; public float Timer;
    }
    public static class WorldMechanismCodec
    {
        public static byte[] Encode(WorldMechanismState value)
        {
            Validate(value);
            // The writer uses strict UTF-8, so a string with lone surrogates throws on Write
            // instead of being altered.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, new System.Text.UTF8Encoding(false, true)))
            {
                // Strings carry BinaryWriter's 7-bit length prefix, and the fields after them have
                // fixed sizes, so Decode must read in exactly this order.
                writer.Write(value.Scene); writer.Write(value.Path); writer.Write((byte)value.Kind);
                writer.Write(value.Index); writer.Write(value.Revision); writer.Write(value.Active); writer.Write(value.Timer);
                // Checked after writing, against the same 4096-byte cap Decode applies to incoming
                // payloads.
                if (stream.Length > 4096) { throw new System.IO.InvalidDataException("World mechanism identity too long."); }
                return stream.ToArray();
            }
        }
        public static WorldMechanismState Decode(byte[] bytes)
        {
            // 13 bytes is two one-byte prefixes for empty strings plus 11 fixed bytes; Validate
            // then rejects blank strings anyway.
            if (bytes == null || bytes.Length < 13 || bytes.Length > 4096) { throw new System.IO.InvalidDataException("World mechanism size."); }
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes, false))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, new System.Text.UTF8Encoding(false, true)))
            {
                WorldMechanismState value = new WorldMechanismState { Scene = reader.ReadString(), Path = reader.ReadString(),
                    Kind = (WorldMechanismKind)reader.ReadByte(), Index = reader.ReadByte(), Revision = reader.ReadUInt32(),
                    Active = reader.ReadBoolean(), Timer = reader.ReadSingle() };
                if (stream.Position != stream.Length) { throw new System.IO.InvalidDataException("Trailing world mechanism data."); }
                Validate(value); return value;
            }
        }
        private static void Validate(WorldMechanismState value)
        {
            // Enum.IsDefined rejects any kind byte with no declared member; the Scene and Path
            // caps count characters.
            if (value == null || string.IsNullOrWhiteSpace(value.Scene) || value.Scene.Length > 128 ||
                string.IsNullOrWhiteSpace(value.Path) || value.Path.Length > 3072 || value.Revision == 0 ||
                !Enum.IsDefined(typeof(WorldMechanismKind), value.Kind) || float.IsNaN(value.Timer) || float.IsInfinity(value.Timer) ||
                value.Timer < 0f || value.Timer > 3600f || (value.Kind != WorldMechanismKind.HookPoint && value.Timer != 0f))
            { throw new System.IO.InvalidDataException("Invalid world mechanism state."); }
        }
    }

    /// <summary>A request to mutate an authored game object.</summary>
    internal sealed class WorldMutation
    {
        public WorldMutationKind Kind;
        public string Scene;
        public string Path;
        public byte ComponentIndex;
        public float Strength;
        public uint RequestId;
        public uint Revision;
        public uint OwnerId;
        public UnityEngine.Vector3 Position;
        public bool Broken;
        public float Durability;
        internal UnityEngine.Component Target { get; set; }
    }
}
