/*
 * Serialises a world-object mutation identified by scene name and object path, with its kind,
 * component index, strength, request id, revision, owner, position, broken flag and durability,
 * and parses it back. Decode bounds both length prefixes against the bytes left, decodes the names
 * as strict UTF-8, requires the payload to end right after the last field, then runs the same
 * Validate as Encode. The Target component is neither written nor read.
 */
using System.IO;
using System.Text;
using UnityEngine;
namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Named world object whose server-decided mutation must match on every client.</summary>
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
        public Vector3 Position;
        public bool Broken;
        public float Durability;

        /// <summary>Local host instance; never serialized or trusted from a joiner.</summary>
        internal Component Target { get; set; }
    }
    internal static class WorldMutationCodec
    {
        /// <summary>
        /// The scene length is written as one byte and the path length as a ushort, so these caps
        /// fit both prefixes.
        /// </summary>
        private const int MaxSceneBytes = 96, MaxPathBytes = 3072;

        public static byte[] Encode(WorldMutation value)
        {
            Validate(value);
            // Validate runs first, so both strings are non-blank before encoding.
            byte[] scene = Encoding.UTF8.GetBytes(value.Scene), path = Encoding.UTF8.GetBytes(value.Path);
            if (scene.Length > MaxSceneBytes || path.Length > MaxPathBytes)
            { throw new InvalidDataException("Scene object identity exceeds the wire limit."); }
            using (MemoryStream stream = new MemoryStream(12 + scene.Length + path.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)value.Kind); writer.Write((byte)scene.Length); writer.Write(scene);
                writer.Write((ushort)path.Length); writer.Write(path); writer.Write(value.ComponentIndex);
                writer.Write(value.Strength); writer.Write(value.RequestId); writer.Write(value.Revision);
                writer.Write(value.OwnerId); writer.Write(value.Position.x); writer.Write(value.Position.y);
                writer.Write(value.Position.z); writer.Write(value.Broken); writer.Write(value.Durability);
                return stream.ToArray();
            }
        }

        public static WorldMutation Decode(byte[] payload)
        {
            // 40 bytes is the minimum: 1 kind, 1 scene length, 1 scene byte, 2 path length, 1 path
            // byte and the 34-byte fixed tail.
            if (payload == null || payload.Length < 40)
            { throw new InvalidDataException("World mutation payload is truncated."); }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // An undefined kind byte casts without error here and is refused later by
                // Validate, which accepts only Breakable and Glass.
                WorldMutationKind kind = (WorldMutationKind)reader.ReadByte();
                byte sceneLength = reader.ReadByte();
                if (sceneLength == 0 || sceneLength > MaxSceneBytes ||
                    sceneLength > stream.Length - stream.Position)
                { throw new InvalidDataException("Invalid world mutation scene length."); }
                string scene = StrictUtf8(reader.ReadBytes(sceneLength));
                ushort pathLength = reader.ReadUInt16();
                // 34 is the fixed tail after the path: component index 1, strength 4, three uint
                // ids 12, position 12, broken flag 1, durability 4.
                if (pathLength == 0 || pathLength > MaxPathBytes ||
                    pathLength > stream.Length - stream.Position - 34)
                { throw new InvalidDataException("Invalid world mutation path length."); }
                string path = StrictUtf8(reader.ReadBytes(pathLength));
                byte componentIndex = reader.ReadByte();
                float strength = reader.ReadSingle();
                WorldMutation value = new WorldMutation
                {
                    Kind = kind, Scene = scene, Path = path, ComponentIndex = componentIndex,
                    Strength = strength, RequestId = reader.ReadUInt32(), Revision = reader.ReadUInt32(),
                    OwnerId = reader.ReadUInt32(), Position = new Vector3(
                        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Broken = reader.ReadBoolean(), Durability = reader.ReadSingle()
                };
                // The path check only bounds the length from above, so this rejects any bytes left
                // after durability.
                if (stream.Position != stream.Length)
                { throw new InvalidDataException("Trailing world mutation bytes."); }
                Validate(value); return value;
            }
        }

        private static string StrictUtf8(byte[] value)
        {
            try { return new UTF8Encoding(false, true).GetString(value); }
            catch (DecoderFallbackException error)
            { throw new InvalidDataException("Invalid world mutation UTF-8.", error); }
        }

        private static void Validate(WorldMutation value)
        {
            if (value == null || (value.Kind != WorldMutationKind.Breakable && value.Kind != WorldMutationKind.Glass) ||
                string.IsNullOrWhiteSpace(value.Scene) || string.IsNullOrWhiteSpace(value.Path) ||
                float.IsNaN(value.Strength) || float.IsInfinity(value.Strength) ||
                value.Strength < 0f || value.Strength > 100000f)
            { throw new InvalidDataException("Invalid world mutation values."); }
            // Position is checked through sqrMagnitude: a NaN or infinite axis, or overflow of the
            // squared sum, makes it non-finite, and 1e10 caps the distance from the origin at
            // 100000.
            if (float.IsNaN(value.Durability) || float.IsInfinity(value.Durability) ||
                Mathf.Abs(value.Durability) > 1e6f || float.IsNaN(value.Position.sqrMagnitude) ||
                float.IsInfinity(value.Position.sqrMagnitude) || value.Position.sqrMagnitude > 1e10f)
            { throw new InvalidDataException("Invalid world mutation outcome."); }
        }
    }
}
