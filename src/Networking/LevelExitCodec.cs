/*
 * Encodes a level exit event (an action byte, scene and object path strings, and a position) into
 * a payload of at most 4096 bytes and decodes it. The same fields are validated in both
 * directions.
 */
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class LevelExitEvent
    {
        public LevelExitAction Action;
        public string Scene;
        public string Path;
        public Vector3 Position;
    }

    internal static class LevelExitCodec
    {
        internal static byte[] Encode(LevelExitEvent value)
        {
            Validate(value);
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                // Strings use BinaryWriter's 7-bit length prefix, matching ReadString in Decode.
                writer.Write((byte)value.Action); writer.Write(value.Scene); writer.Write(value.Path);
                writer.Write(value.Position.x); writer.Write(value.Position.y); writer.Write(value.Position.z);
                var bytes=memory.ToArray(); if(bytes.Length>4096) throw new InvalidDataException("Exit identity exceeds packet limit."); return bytes;
            }
        }

        internal static LevelExitEvent Decode(byte[] payload)
        {
            // Only the upper bound is checked here; a payload too short for its fields makes the
            // reader throw EndOfStreamException.
            if (payload == null || payload.Length > 4096) throw new InvalidDataException("Invalid exit packet length.");
            using (var memory = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(memory))
            {
                var value = new LevelExitEvent { Action = (LevelExitAction)reader.ReadByte(), Scene = reader.ReadString(), Path = reader.ReadString(), Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                // Bytes left after the position mean the layout does not match, so the packet is
                // rejected.
                if (memory.Position != memory.Length) throw new InvalidDataException("Trailing exit packet data.");
                Validate(value); return value;
            }
        }

        private static void Validate(LevelExitEvent value)
        {
            // Actions 1 to 3 are accepted, and string lengths are counted in characters. A NaN or
            // infinite component makes sqrMagnitude NaN or infinite, and the last check keeps the
            // position within 100000 units of the origin.
            if (value == null || (byte)value.Action < 1 || (byte)value.Action > 3 || string.IsNullOrWhiteSpace(value.Scene) || value.Scene.Length > 128 ||
                string.IsNullOrWhiteSpace(value.Path) || value.Path.Length > 3072 || float.IsNaN(value.Position.sqrMagnitude) || float.IsInfinity(value.Position.sqrMagnitude) || value.Position.sqrMagnitude > 100000f * 100000f)
                throw new InvalidDataException("Invalid exit state.");
        }
    }
}
