/*
 * Packs a Cyber Grind wave number, a pattern value and a remaining count into 12 bytes and reads
 * them back, applying the same range check on both sides.
 */
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class CyberGrindStateCodec
    {
        internal static byte[] Encode(int wave, uint pattern, int remaining)
        {
            Validate(wave, pattern, remaining);
            using (MemoryStream stream = new MemoryStream(3 * sizeof(int)))
            using (BinaryWriter writer = new BinaryWriter(stream)) { writer.Write(wave); writer.Write(pattern); writer.Write(remaining); return stream.ToArray(); }
        }
        internal static void Decode(byte[] payload, out int wave, out uint pattern, out int remaining)
        {
            if (payload == null || payload.Length != sizeof(int) * 3) throw new InvalidDataException("Invalid Cyber Grind packet length.");
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream)) { wave = reader.ReadInt32(); pattern = reader.ReadUInt32(); remaining = reader.ReadInt32(); }
            Validate(wave, pattern, remaining);
        }
        /// <summary>
        /// Accepted ranges are wave 1 to 1,000,000, any nonzero pattern, and remaining 0 to
        /// 100,000. Failures throw InvalidDataException even when encoding local values.
        /// </summary>
        private static void Validate(int wave, uint pattern, int remaining)
        {
            if (wave < 1 || wave > 1000000 || pattern == 0 || remaining < 0 || remaining > 100000) throw new InvalidDataException("Invalid Cyber Grind wave values.");
        }
    }
}
