/*
 * Serializes one enemy explosion to a fixed little-endian byte layout and back, with the same
 * range checks on both sides, so neither a bad local value nor a malformed packet yields an event.
 * Encode validates and then writes a 36-byte header followed by a UTF-8 prefab name of at most 48
 * bytes. Decode reads that header, requires the remaining bytes to match the stated name length
 * exactly, decodes the name strictly and validates again. Any violation throws
 * InvalidDataException.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Enemies
{
    /// <summary>
    /// Plain data carrier shared by the encoder and decoder; Encode and Decode write and read these
    /// fields in declaration order.
    /// </summary>
    internal sealed class EnemyExplosionEvent
    {
        public uint Sequence;
        public Vector3 Position;
        public float Radius;
        public int Damage;
        /// <summary>
        /// A value of -1 means no override; Validate accepts -1 through 10000.
        /// </summary>
        public int PlayerDamageOverride;
        public float PushForceMultiplier;
        public bool UltraBooster, Boosted, IsFup;
        public string PrefabName;
    }

    /// <summary>
    /// Compact authoritative description of one enemy-caused blast. A prefab name
    /// is purely a visual cache key on the receiver; the safety radius travels
    /// with the event.
    /// </summary>
    internal static class EnemyExplosionCodec
    {
        /// <summary>
        /// Keeps the name length within the single length byte written before it; the sender also
        /// trims names to this size.
        /// </summary>
        internal const int MaximumPrefabNameBytes = 48;

        public static byte[] Encode(EnemyExplosionEvent value)
        {
            Validate(value);
            byte[] prefabName = Encoding.UTF8.GetBytes(value.PrefabName ?? string.Empty);
            if (prefabName.Length > MaximumPrefabNameBytes)
                throw new InvalidDataException("Enemy explosion prefab name is too long.");
            // The capacity is the exact final size: 4 sequence + 12 position + 4 radius + 4 damage
            // + 4 override + 4 push + 3 flags + 1 name length = 36 bytes, plus the name.
            using (MemoryStream stream = new MemoryStream(36 + prefabName.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.Sequence);
                writer.Write(value.Position.x); writer.Write(value.Position.y); writer.Write(value.Position.z);
                writer.Write(value.Radius); writer.Write(value.Damage); writer.Write(value.PlayerDamageOverride);
                writer.Write(value.PushForceMultiplier); writer.Write(value.UltraBooster); writer.Write(value.Boosted); writer.Write(value.IsFup);
                writer.Write((byte)prefabName.Length); writer.Write(prefabName);
                return stream.ToArray();
            }
        }

        public static EnemyExplosionEvent Decode(byte[] payload)
        {
            // 36 bytes is the header with an empty name, so anything shorter cannot hold a whole
            // event.
            if (payload == null || payload.Length < 36)
                throw new InvalidDataException("Invalid enemy explosion payload length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                EnemyExplosionEvent value = new EnemyExplosionEvent
                {
                    Sequence = reader.ReadUInt32(), Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Radius = reader.ReadSingle(), Damage = reader.ReadInt32(), PlayerDamageOverride = reader.ReadInt32(),
                    PushForceMultiplier = reader.ReadSingle(), UltraBooster = reader.ReadBoolean(), Boosted = reader.ReadBoolean(), IsFup = reader.ReadBoolean()
                };
                byte nameLength = reader.ReadByte();
                // Requiring the rest of the payload to be exactly the name rejects both truncated
                // and padded payloads.
                if (nameLength > MaximumPrefabNameBytes || stream.Length - stream.Position != nameLength)
                    throw new InvalidDataException("Invalid enemy explosion prefab name length.");
                byte[] nameBytes = reader.ReadBytes(nameLength);
                // A throwing UTF-8 decoder turns invalid byte sequences into an error instead of
                // silently inserting replacement characters.
                try { value.PrefabName = new UTF8Encoding(false, true).GetString(nameBytes); }
                catch (DecoderFallbackException exception) { throw new InvalidDataException("Invalid enemy explosion prefab name encoding.", exception); }
                Validate(value);
                return value;
            }
        }

        private static void Validate(EnemyExplosionEvent value)
        {
            // Sequence 0 is refused because the receiver uses 0 to mean nothing has arrived yet. A
            // squared-magnitude limit of 1e10 keeps blasts within 100000 units of the origin.
            if (value == null || value.Sequence == 0 || !Finite(value.Position.x) || !Finite(value.Position.y)
                || !Finite(value.Position.z) || value.Position.sqrMagnitude > 10000000000f || !Finite(value.Radius)
                || value.Radius <= 0f || value.Radius > 200f || value.Damage < 0 || value.Damage > 10000
                || value.PlayerDamageOverride < -1 || value.PlayerDamageOverride > 10000 || !Finite(value.PushForceMultiplier)
                || value.PushForceMultiplier < 0f || value.PushForceMultiplier > 100f)
                throw new InvalidDataException("Invalid enemy explosion values.");
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
