/*
 * Serializes a breakable or glass world mutation into a compact binary payload and parses it back
 * with strict checks. Encode and Decode both run Validate, so a value that fails the range rules
 * can neither be sent nor accepted. The layout is a kind byte, a one-byte scene length and UTF-8
 * scene, a two-byte path length and UTF-8 path, then a fixed 34-byte tail. The tail holds
 * component index, strength, request id, revision, owner id, position, broken flag and durability.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class WorldMutationCodec
    {
        /// <summary>
        /// Each limit fits its length prefix: 96 fits in one byte and 3072 in a ushort.
        /// </summary>
        const int MaxSceneBytes = 96;
        const int MaxPathBytes = 3 * 1024;

        public static byte[] Encode(WorldMutation value)
        {
            Validate(value);
            byte[] scene = Encoding.UTF8.GetBytes(value.Scene), path = Encoding.UTF8.GetBytes(value.Path);
            if (scene.Length > MaxSceneBytes || path.Length > MaxPathBytes)
                throw new InvalidDataException("Scene object identity exceeds the wire limit.");
            using (var stream = new MemoryStream(12 + scene.Length + path.Length))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)value.Kind); writer.Write((byte)scene.Length); writer.Write(scene);
                writer.Write((ushort)path.Length); writer.Write(path);
                // Decode reads ComponentIndex back as a single byte, so it must be written as one
                // for the 34-byte tail to line up.
                writer.Write(value.ComponentIndex); writer.Write(value.Strength); writer.Write(value.RequestId);
                writer.Write(value.Revision); writer.Write(value.OwnerId);
                writer.Write(value.Position.x); writer.Write(value.Position.y); writer.Write(value.Position.z);
                writer.Write(value.Broken); writer.Write(value.Durability);
                return stream.ToArray();
            }
        }

        public static WorldMutation Decode(byte[] payload)
        {
            // 40 is the smallest valid payload: 4 bytes of kind and length prefixes, at least 1
            // byte each of scene and path, and the 34-byte tail.
            if (payload == null || payload.Length < 40) throw new InvalidDataException("World mutation payload is truncated.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                var result = new WorldMutation { Kind = (WorldMutationKind)reader.ReadByte() };
                byte sceneLength = reader.ReadByte();
                if (sceneLength == 0 || sceneLength > MaxSceneBytes || sceneLength > stream.Length - stream.Position)
                    throw new InvalidDataException("Invalid world mutation scene length.");
                result.Scene = StrictUtf8(reader.ReadBytes(sceneLength));
                ushort pathLength = reader.ReadUInt16();
                // Besides the limit, the path must leave at least 34 bytes for the tail, so a
                // short payload fails here instead of partway through the reads.
                if (pathLength == 0 || pathLength > MaxPathBytes || pathLength > stream.Length - stream.Position - 34L)
                    throw new InvalidDataException("Invalid world mutation path length.");
                result.Path = StrictUtf8(reader.ReadBytes(pathLength));
                result.ComponentIndex = reader.ReadByte();
                result.Strength = reader.ReadSingle(); result.RequestId = reader.ReadUInt32();
                result.Revision = reader.ReadUInt32(); result.OwnerId = reader.ReadUInt32();
                result.Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                result.Broken = reader.ReadBoolean();
                result.Durability = reader.ReadSingle();
                // Extra bytes after the tail are rejected rather than ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing world mutation bytes.");
                Validate(result); return result;
            }
        }

        static string StrictUtf8(byte[] value)
        {
            // With throwOnInvalidBytes set, malformed sequences throw instead of becoming
            // replacement characters.
            try { return new UTF8Encoding(false, true).GetString(value); }
            catch (DecoderFallbackException e) { throw new InvalidDataException("Invalid world mutation UTF-8.", e); }
        }

        static void Validate(WorldMutation value)
        {
            // Only the Breakable and Glass kinds pass, and strength must be finite and within 0 to
            // 100000.
            if (value == null || (value.Kind != WorldMutationKind.Breakable && value.Kind != WorldMutationKind.Glass)
                || string.IsNullOrWhiteSpace(value.Scene) || string.IsNullOrWhiteSpace(value.Path)
                || float.IsNaN(value.Strength) || float.IsInfinity(value.Strength) || value.Strength < 0f || value.Strength > 100_000f)
                throw new InvalidDataException("Invalid world mutation values.");
            // Durability may be at most 1,000,000 in magnitude. A squared position length of at
            // most 1e10 means at most 100,000 units from the origin, and a NaN or overflowing
            // component fails the NaN and infinity checks.
            if (float.IsNaN(value.Durability) || float.IsInfinity(value.Durability) || Mathf.Abs(value.Durability) > 1_000_000f
                || float.IsNaN(value.Position.sqrMagnitude) || float.IsInfinity(value.Position.sqrMagnitude)
                || value.Position.sqrMagnitude > 10_000_000_000f)
                throw new InvalidDataException("Invalid world mutation outcome.");
        }
    }
}
