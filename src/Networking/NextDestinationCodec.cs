/*
 * Turns a destination scene name into a strict UTF-8 payload with a one-byte length prefix, and
 * turns such a payload back into text. The 128-byte cap is the same in Encode and Decode, so any
 * length Encode writes always fits the prefix byte and passes Decode's size check.
 */
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class NextDestinationCodec
    {
        private const int MaxSceneBytes = 128;
        /// <summary>
        /// Strict UTF-8 without a byte-order mark; decoding malformed bytes throws, which Decode
        /// turns into InvalidDataException.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static byte[] Encode(string scene)
        {
            if (string.IsNullOrWhiteSpace(scene)) throw new System.ArgumentException("Destination scene is required.", nameof(scene));
            byte[] sceneBytes = Utf8.GetBytes(scene);
            if (sceneBytes.Length == 0 || sceneBytes.Length > MaxSceneBytes) throw new System.ArgumentOutOfRangeException(nameof(scene));
            using MemoryStream memory = new MemoryStream(1 + sceneBytes.Length);
            using BinaryWriter writer = new BinaryWriter(memory);
            writer.Write((byte)sceneBytes.Length);
            writer.Write(sceneBytes);
            return memory.ToArray();
        }

        internal static string Decode(byte[] payload)
        {
            // The prefix must equal the remaining byte count, e.g. "abc" is sent as 4 bytes with a
            // first byte of 3. So 2 to 129 bytes are the only sizes accepted.
            if (payload == null || payload.Length < 2 || payload.Length > MaxSceneBytes + 1 ||
                payload[0] != payload.Length - 1)
                throw new InvalidDataException("Invalid next-destination payload.");
            string scene;
            try { scene = Utf8.GetString(payload, 1, payload.Length - 1); }
            catch (DecoderFallbackException exception) { throw new InvalidDataException("Invalid next-destination encoding.", exception); }
            // Rejects any control character in the decoded name, such as a tab or newline.
            foreach (char value in scene) if (char.IsControl(value)) throw new InvalidDataException("Next-destination contains control characters.");
            return scene;
        }
    }
}
