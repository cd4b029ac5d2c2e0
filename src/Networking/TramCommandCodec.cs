/*
 * Serializes a tram command as two length-prefixed strict UTF-8 strings (scene and path), followed
 * by the index, the sequence, a signed-byte direction and the amount, capped at 4096 bytes. Encode
 * and Decode share Validate, and Decode also rejects trailing bytes.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class TramCommandData
    {
        internal string Scene;
        internal string Path;
        internal byte Index;
        internal uint Sequence;
        /// <summary>
        /// Direction is held as an int but written as one signed byte. Validate limits it to -1, 0
        /// or 1 first, so the cast loses nothing.
        /// </summary>
        internal int Direction;
        internal int Amount;
    }

    internal static class TramCommandCodec
    {
        internal static byte[] Encode(TramCommandData value)
        {
            Validate(value);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true)))
            {
                writer.Write(value.Scene); writer.Write(value.Path); writer.Write(value.Index);
                writer.Write(value.Sequence); writer.Write((sbyte)value.Direction); writer.Write(value.Amount);
                // The cap is checked after writing because strings count as UTF-8 bytes: a
                // 3072-character path of two-byte characters is 6144 bytes on its own and throws.
                if (stream.Length > 4096) throw new InvalidDataException("Tram command too large.");
                return stream.ToArray();
            }
        }

        internal static TramCommandData Decode(byte[] payload)
        {
            // 12 bytes is the smallest possible frame: two one-byte empty-string prefixes plus 1 +
            // 4 + 1 + 4. Truncated input that passes this check surfaces from BinaryReader as
            // EndOfStreamException.
            if (payload == null || payload.Length < 12 || payload.Length > 4096) throw new InvalidDataException("Tram command size.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
            {
                var result = new TramCommandData { Scene = reader.ReadString(), Path = reader.ReadString(),
                    Index = reader.ReadByte(), Sequence = reader.ReadUInt32(), Direction = reader.ReadSByte(), Amount = reader.ReadInt32() };
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing tram command.");
                Validate(result);
                return result;
            }
        }

        private static void Validate(TramCommandData value)
        {
            // Direction 0 is valid only with amount 1, while -1 and 1 allow amounts from 1 to 16.
            // Scene and path must contain a non-whitespace character.
            if (value == null || value.Sequence == 0 || string.IsNullOrWhiteSpace(value.Scene) ||
                value.Scene.Length > 128 || string.IsNullOrWhiteSpace(value.Path) || value.Path.Length > 3072 ||
                value.Direction < -1 || value.Direction > 1 || value.Amount < 1 || value.Amount > 16 ||
                (value.Direction == 0 && value.Amount != 1)) throw new InvalidDataException("Invalid tram command.");
            foreach (char c in value.Scene) if (char.IsControl(c)) throw new InvalidDataException("Invalid tram scene.");
            foreach (char c in value.Path) if (char.IsControl(c)) throw new InvalidDataException("Invalid tram path.");
        }
    }
}
