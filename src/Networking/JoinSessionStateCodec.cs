/*
 * Packs the scene to join and a difficulty byte into a payload of a one-byte length, the scene's
 * UTF-8 bytes and the difficulty, and unpacks it again. DecodeState runs Encode on the decoded
 * name, so both directions accept exactly the same scene names.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class JoinSessionState
    {
        public string SceneName { get; private set; }
        public byte Difficulty { get; private set; }

        internal JoinSessionState(string sceneName, byte difficulty)
        {
            SceneName = sceneName;
            Difficulty = difficulty;
        }
    }

    public static class JoinSessionStateCodec
    {
        private const int MaximumSceneBytes = 128;
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static byte[] Encode(string sceneName, byte difficulty = 2)
        {
            // The character count is a first bound only; the byte check below matters for
            // non-ASCII names, where 128 characters can exceed 128 bytes.
            if (string.IsNullOrWhiteSpace(sceneName) || sceneName.Length > MaximumSceneBytes)
                throw new ArgumentException("A valid active scene is required.", "sceneName");
            // Difficulty must be 0..4; the default of 2 is also what DecodeState passes when it
            // reuses this method.
            if (difficulty > 4) throw new ArgumentOutOfRangeException("difficulty");
            for (int i = 0; i < sceneName.Length; i++)
                if (char.IsControl(sceneName[i])) throw new ArgumentException("Scene name contains control characters.", "sceneName");
            var bytes = StrictUtf8.GetBytes(sceneName);
            if (bytes.Length > MaximumSceneBytes) throw new ArgumentOutOfRangeException("sceneName");
            using (var memory = new MemoryStream(bytes.Length + 2))
            using (var writer = new BinaryWriter(memory))
            {
                // The length fits in one byte because it was capped at 128 above.
                writer.Write((byte)bytes.Length);
                writer.Write(bytes);
                writer.Write(difficulty);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Returns only the scene name; the difficulty is still validated by DecodeState but then
        /// dropped.
        /// </summary>
        public static string Decode(byte[] payload)
        {
            return DecodeState(payload).SceneName;
        }

        public static JoinSessionState DecodeState(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            using (var memory = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(memory))
            {
                // Three bytes is the minimum: the length byte, one scene byte and the difficulty
                // byte.
                if (memory.Length < 3) throw new InvalidDataException("Join-state payload is too short.");
                byte length = reader.ReadByte();
                // Exactly length scene bytes plus the difficulty byte must remain; a length of 5
                // needs 6 bytes after the prefix.
                if (length == 0 || length > MaximumSceneBytes || memory.Length - memory.Position != length + 1L)
                    throw new InvalidDataException("Invalid join-state scene length.");
                string sceneName;
                try { sceneName = StrictUtf8.GetString(reader.ReadBytes(length)); }
                catch (DecoderFallbackException ex) { throw new InvalidDataException("Invalid UTF-8 join-state scene.", ex); }
                // Encode is called only for its checks (whitespace, length, control characters).
                // ArgumentOutOfRangeException derives from ArgumentException, so the byte-length
                // failure is converted too.
                try { Encode(sceneName, 2); }
                catch (ArgumentException ex) { throw new InvalidDataException("Invalid join-state scene.", ex); }
                byte difficulty = reader.ReadByte();
                if (difficulty > 4) throw new InvalidDataException("Invalid join-state difficulty.");
                return new JoinSessionState(sceneName, difficulty);
            }
        }
    }
}
