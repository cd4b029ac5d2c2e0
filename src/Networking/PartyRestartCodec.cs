/*
 * Serializes one party restart message and checks it on both ends. The layout is a uint epoch, a
 * stage byte, a ushort scene length, the scene bytes, a ushort checkpoint length and the
 * checkpoint bytes. Encode and Decode share ValidateIdentity and ValidateText, so a message Decode
 * accepts obeys the same epoch, stage, length and character rules as one Encode produced. The
 * scene must be non-blank, while the checkpoint path may be empty.
 */
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Plain result of Decode, holding the four values already validated.
    /// </summary>
    internal sealed class PartyRestartData
    {
        internal uint Epoch;
        internal PartyRestartStage Stage;
        internal string Scene;
        internal string CheckpointPath;
    }

    internal static class PartyRestartCodec
    {
        internal const int MaximumSceneBytes = 128;
        internal const int MaximumCheckpointBytes = 4096;
        /// <summary>
        /// Fixed part of the layout: 4 epoch + 1 stage + 2 + 2 length fields = 9 bytes.
        /// </summary>
        private const int HeaderBytes = sizeof(uint) + 1 + sizeof(ushort) + sizeof(ushort);
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        internal static byte[] Encode(uint epoch, PartyRestartStage stage, string scene, string checkpointPath)
        {
            ValidateIdentity(epoch, stage);
            // A null checkpoint is sent as an empty string with length 0.
            checkpointPath = checkpointPath ?? string.Empty;
            byte[] sceneBytes = EncodeText(scene, MaximumSceneBytes, false);
            byte[] checkpointBytes = EncodeText(checkpointPath, MaximumCheckpointBytes, true);
            using (MemoryStream memory = new MemoryStream(HeaderBytes + sceneBytes.Length + checkpointBytes.Length))
            using (BinaryWriter writer = new BinaryWriter(memory, Utf8))
            {
                writer.Write(epoch);
                writer.Write((byte)stage);
                // A ushort prefix is large enough because both text limits are far below 65535.
                writer.Write((ushort)sceneBytes.Length);
                writer.Write(sceneBytes);
                writer.Write((ushort)checkpointBytes.Length);
                writer.Write(checkpointBytes);
                return memory.ToArray();
            }
        }

        internal static PartyRestartData Decode(byte[] payload)
        {
            // Smallest valid payload is 10 bytes: the header plus a one-byte scene. Largest is 9 +
            // 128 + 4096 = 4233.
            if (payload == null || payload.Length < HeaderBytes + 1 || payload.Length > HeaderBytes + MaximumSceneBytes + MaximumCheckpointBytes)
                throw new InvalidDataException("Invalid party restart payload length.");
            using (MemoryStream memory = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(memory, Utf8))
            {
                uint epoch = reader.ReadUInt32();
                PartyRestartStage stage = (PartyRestartStage)reader.ReadByte();
                ValidateIdentity(epoch, stage);
                int sceneLength = reader.ReadUInt16();
                // The remaining bytes must hold the scene and the checkpoint length field after
                // it. For a 10-byte payload the position is 7, 3 bytes remain, and sceneLength 1
                // needs 1 + 2 = 3.
                if (sceneLength == 0 || sceneLength > MaximumSceneBytes || memory.Length - memory.Position < sceneLength + sizeof(ushort))
                    throw new InvalidDataException("Invalid party restart scene length.");
                string scene = DecodeText(reader.ReadBytes(sceneLength), false);
                int checkpointLength = reader.ReadUInt16();
                // The checkpoint must use exactly the rest of the payload, so trailing bytes are
                // rejected.
                if (checkpointLength > MaximumCheckpointBytes || memory.Length - memory.Position != checkpointLength)
                    throw new InvalidDataException("Invalid party restart checkpoint length.");
                string checkpoint = DecodeText(reader.ReadBytes(checkpointLength), true);
                return new PartyRestartData { Epoch = epoch, Stage = stage, Scene = scene, CheckpointPath = checkpoint };
            }
        }

        private static void ValidateIdentity(uint epoch, PartyRestartStage stage)
        {
            // Every byte value from Prepare to Abort inclusive is accepted as a stage.
            if (epoch == 0 || (byte)stage < (byte)PartyRestartStage.Prepare || (byte)stage > (byte)PartyRestartStage.Abort)
                throw new InvalidDataException("Invalid party restart epoch or stage.");
        }

        /// <summary>
        /// Strict UTF-8 throws on unpaired surrogates, which is reported as InvalidDataException.
        /// </summary>
        private static byte[] EncodeText(string value, int maximumBytes, bool allowEmpty)
        {
            ValidateText(value, allowEmpty);
            byte[] bytes;
            try { bytes = Utf8.GetBytes(value); }
            catch (EncoderFallbackException exception) { throw new InvalidDataException("Invalid party restart text encoding.", exception); }
            if (bytes.Length > maximumBytes) throw new InvalidDataException("Party restart text exceeds its byte limit.");
            return bytes;
        }

        private static string DecodeText(byte[] bytes, bool allowEmpty)
        {
            string value;
            try { value = Utf8.GetString(bytes); }
            catch (DecoderFallbackException exception) { throw new InvalidDataException("Invalid party restart text encoding.", exception); }
            ValidateText(value, allowEmpty);
            return value;
        }

        /// <summary>
        /// Null is always rejected. Blank text is rejected only where empty text is not allowed.
        /// Control characters are rejected in both cases.
        /// </summary>
        private static void ValidateText(string value, bool allowEmpty)
        {
            if (value == null || (!allowEmpty && string.IsNullOrWhiteSpace(value)))
                throw new InvalidDataException("Party restart scene is required.");
            foreach (char character in value)
                if (char.IsControl(character)) throw new InvalidDataException("Party restart text contains a control character.");
        }
    }
}
