/*
 * Carries the scene and difficulty a joining player needs, in a compact layout: one length byte,
 * the UTF-8 scene name, then one difficulty byte. Decode validates the scene by running it back
 * through Encode, so both directions accept exactly the same names.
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
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Difficulty defaults to 2 and must be 0 to 4. For example "Level 1-1" with difficulty 3
        /// yields 11 bytes: 9, the nine name bytes, then 3.
        /// </summary>
        public static byte[] Encode(string sceneName, byte difficulty = 2)
        {
            if (string.IsNullOrWhiteSpace(sceneName) || sceneName.Length > MaximumSceneBytes)
                throw new ArgumentException("A valid active scene is required.", nameof(sceneName));
            if (difficulty > 4) throw new ArgumentOutOfRangeException(nameof(difficulty));

            // Rejects control characters anywhere in the name.
            for (int i = 0; i < sceneName.Length; i++)
                if (char.IsControl(sceneName[i]))
                    throw new ArgumentException("Scene name contains control characters.", nameof(sceneName));

            byte[] rawScene = StrictUtf8.GetBytes(sceneName);
            // The earlier check counts characters; this one counts UTF-8 bytes, so 100 two-byte
            // characters (200 bytes) fail here.
            if (rawScene.Length > MaximumSceneBytes)
                throw new ArgumentOutOfRangeException(nameof(sceneName));

            using (var stream = new MemoryStream(rawScene.Length + 2))
            using (var writer = new BinaryWriter(stream))
            {
                // Fits in one byte because the length is at most 128.
                writer.Write((byte)rawScene.Length);
                writer.Write(rawScene);
                writer.Write(difficulty);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Returns only the scene name, with the same validation and exceptions as DecodeState.
        /// </summary>
        public static string Decode(byte[] payload)
        {
            return DecodeState(payload).SceneName;
        }

        public static JoinSessionState DecodeState(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                // Three bytes is the minimum: length byte, one scene byte, difficulty.
                if (stream.Length < 3)
                    throw new InvalidDataException("Join-state payload is too short.");
                byte sceneLength = reader.ReadByte();
                // Remaining bytes must equal the scene plus exactly one difficulty byte, which
                // rejects both truncation and trailing data.
                if (sceneLength == 0 || sceneLength > MaximumSceneBytes ||
                    stream.Length - stream.Position != sceneLength + 1)
                    throw new InvalidDataException("Invalid join-state scene length.");

                string sceneName;
                try { sceneName = StrictUtf8.GetString(reader.ReadBytes(sceneLength)); }
                catch (DecoderFallbackException exception)
                { throw new InvalidDataException("Invalid UTF-8 join-state scene.", exception); }
                // Re-encodes only to apply Encode's whitespace, control-character and length
                // rules, turning their ArgumentException into InvalidDataException; the result is
                // discarded, and 2 is passed so the difficulty check passes.
                try { Encode(sceneName, 2); }
                catch (ArgumentException exception)
                { throw new InvalidDataException("Invalid join-state scene.", exception); }

                byte difficulty = reader.ReadByte();
                if (difficulty > 4)
                    throw new InvalidDataException("Invalid join-state difficulty.");
                return new JoinSessionState(sceneName, difficulty);
            }
        }
    }
}
