/*
 * Serializes a player blood effect. The layout is a one-byte scene length, the UTF-8 scene name, a
 * uint victim ID, and three floats each for position and direction. The same bounds are checked
 * before writing and after reading, so both ends accept the same values.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class PlayerBloodCodec
    {
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static byte[] Encode(string scene, uint victim, Vector3 position, Vector3 direction)
        {
            // A null scene becomes empty and is then rejected by the length check.
            byte[] sceneBytes = Utf8.GetBytes(scene ?? "");
            // Scene is 1 to 128 bytes and the victim is nonzero. Position components are finite
            // and within 100000, and direction components within 2. The direction's squared length
            // must be at least 0.01, so its length is at least 0.1.
            if (sceneBytes.Length == 0 || sceneBytes.Length > 128 || victim == 0 || !Valid(position, 100000f) || !Valid(direction, 2f) || direction.sqrMagnitude < .01f)
                throw new InvalidDataException("Invalid player blood effect.");
            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write((byte)sceneBytes.Length);
                writer.Write(sceneBytes);
                writer.Write(victim);
                writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
                writer.Write(direction.x); writer.Write(direction.y); writer.Write(direction.z);
                return memory.ToArray();
            }
        }

        internal static void Decode(byte[] bytes, out string scene, out uint victim, out Vector3 position, out Vector3 direction)
        {
            // The fixed part is 1 + 4 + 12 + 12 = 29 bytes, so a one-byte scene gives 30 bytes and
            // a 128-byte scene gives 157. The total must equal 29 plus the prefix.
            if (bytes == null || bytes.Length < 30 || bytes.Length > 157 || bytes[0] == 0 || bytes[0] > 128 || bytes.Length != 29 + bytes[0])
                throw new InvalidDataException("Invalid player blood effect size.");
            using (MemoryStream memory = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                byte sceneLength = reader.ReadByte();
                try { scene = Utf8.GetString(reader.ReadBytes(sceneLength)); }
                catch (DecoderFallbackException ex) { throw new InvalidDataException("Invalid blood effect scene.", ex); }
                victim = reader.ReadUInt32();
                position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                direction = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // The numbers read are checked against the same limits Encode applied.
                if (victim == 0 || !Valid(position, 100000f) || !Valid(direction, 2f) || direction.sqrMagnitude < .01f)
                    throw new InvalidDataException("Invalid player blood effect values.");
            }
        }

        private static bool Valid(Vector3 value, float limit)
        {
            // Every component must pass the same finite and magnitude test.
            return Finite(value.x, limit) && Finite(value.y, limit) && Finite(value.z, limit);
        }

        private static bool Finite(float value, float limit)
        {
            // Accepts values with magnitude equal to the limit.
            return !float.IsNaN(value) && !float.IsInfinity(value) && System.Math.Abs(value) <= limit;
        }
    }
}
