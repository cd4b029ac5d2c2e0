/*
 * Turns secret bonus pickups into compact binary payloads and back: a request carries a nonzero
 * sequence number ahead of the location, while a relay carries the location alone. Both encoders
 * validate first and then share WriteLocation, and both decoders share ReadLocation, so the
 * location layout is the same in the two message kinds. Decoding rejects short or oversized
 * fields, trailing bytes, malformed UTF-8 and any location that fails the validation the encoders
 * apply, and reports each of these as InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Immutable value holding the identity of one secret bonus; the constructor accepts anything,
    /// and the codec's validation is what enforces the limits.
    /// </summary>
    public sealed class SecretBonusLocation
    {
        public string SceneName { get; }
        public string ObjectPath { get; }
        public byte ComponentIndex { get; }
        public int SecretNumber { get; }
        public SecretBonusLocation(string sceneName, string objectPath,
            byte componentIndex, int secretNumber)
        {
            SceneName = sceneName;
            ObjectPath = objectPath;
            ComponentIndex = componentIndex;
            SecretNumber = secretNumber;
        }
    }

    /// <summary>
    /// Decoded request pairing the sender's sequence number with the location; the internal
    /// constructor keeps creation inside this assembly, as DecodeRequest does.
    /// </summary>
    public sealed class SecretBonusPickupRequest
    {
        public uint Sequence { get; }
        public SecretBonusLocation Location { get; }
        internal SecretBonusPickupRequest(uint sequence, SecretBonusLocation location)
        {
            Sequence = sequence;
            Location = location;
        }
    }

    public static class BonusPickupCodec
    {
        /// <summary>
        /// Byte limits on the UTF-8 scene and path; 128 fits the one-byte scene length and 3072
        /// fits the two-byte path length written on the wire.
        /// </summary>
        private const int MaxSceneBytes = 128;
        private const int MaxPathBytes = 3072;
        /// <summary>
        /// SecretNumber must lie in 0..4095 inclusive.
        /// </summary>
        private const int MaximumSecretNumber = 4095;
        /// <summary>
        /// No byte order mark, and throwOnInvalidBytes is set, so unpaired surrogates while
        /// encoding and malformed bytes while decoding throw instead of becoming replacement
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static byte[] EncodeRequest(uint sequence, SecretBonusLocation location)
        {
            // Zero is refused here and by DecodeRequest, so a decoded request always has a
            // sequence of at least 1.
            if (sequence == 0) throw new ArgumentOutOfRangeException("sequence");
            ValidateLocation(location);
            // Initial capacity only; the stream still grows if the content needs more.
            using (MemoryStream stream = new MemoryStream(4 + 1 + 2 + MaxSceneBytes + MaxPathBytes))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes little-endian, so a request is 4 sequence bytes followed by
                // the location; scene "Level 1-1" (9 bytes) with path "a/b" (3 bytes) gives 4 + 8
                // + 9 + 3 = 24 bytes.
                writer.Write(sequence);
                WriteLocation(writer, location);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(SecretBonusLocation location)
        {
            ValidateLocation(location);
            using (MemoryStream stream = new MemoryStream(2 + MaxSceneBytes + MaxPathBytes))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteLocation(writer, location);
                return stream.ToArray();
            }
        }

        public static SecretBonusPickupRequest DecodeRequest(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Only the sequence plus one byte is checked here; ReadLocation then demands its
                // own full 8-byte header from the current position.
                if (stream.Length < 4 + 1)
                    throw new InvalidDataException("Secret bonus request is too short.");
                uint sequence = reader.ReadUInt32();
                if (sequence == 0) throw new InvalidDataException("Secret bonus request sequence is invalid.");
                return new SecretBonusPickupRequest(sequence, ReadLocation(reader, stream));
            }
        }

        public static SecretBonusLocation DecodeRelay(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            // A relay payload is the location alone, so ReadLocation starts at offset 0 and its
            // exact-length check rejects any bytes beyond the location.
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
                return ReadLocation(reader, stream);
        }

        private static void WriteLocation(BinaryWriter writer, SecretBonusLocation location)
        {
            byte[] sceneBytes = StrictUtf8.GetBytes(location.SceneName);
            byte[] pathBytes = StrictUtf8.GetBytes(location.ObjectPath);
            // Limits are checked on encoded byte counts, which can exceed the character counts
            // ValidateScene and ValidatePath checked; for example 100 two-byte characters pass
            // ValidateScene but make 200 bytes and throw here naming SceneName.
            if (sceneBytes.Length > MaxSceneBytes || pathBytes.Length > MaxPathBytes)
                throw new ArgumentOutOfRangeException(sceneBytes.Length > MaxSceneBytes ? "SceneName" : "ObjectPath");
            // Fixed 8-byte header: component index (1), secret number (4), scene length (1), path
            // length (2), then the scene and path bytes with no terminators.
            writer.Write(location.ComponentIndex);
            writer.Write(location.SecretNumber);
            // The casts cannot truncate because the check above keeps the lengths within 128 and
            // 3072.
            writer.Write((byte)sceneBytes.Length);
            writer.Write((ushort)pathBytes.Length);
            writer.Write(sceneBytes);
            writer.Write(pathBytes);
        }

        private static SecretBonusLocation ReadLocation(BinaryReader reader, MemoryStream stream)
        {
            // The whole header must be present before any read, so a truncated header throws
            // InvalidDataException rather than EndOfStreamException.
            if (stream.Length - stream.Position < 1 + 4 + 1 + 2)
                throw new InvalidDataException("Secret bonus payload is too short.");
            byte componentIndex = reader.ReadByte();
            int secretNumber = reader.ReadInt32();
            byte sceneLength = reader.ReadByte();
            ushort pathLength = reader.ReadUInt16();
            // Both lengths must be nonzero and within limits, and the bytes left must equal their
            // sum exactly, so truncated payloads and trailing data are both rejected.
            if (sceneLength == 0 || sceneLength > MaxSceneBytes ||
                pathLength == 0 || pathLength > MaxPathBytes ||
                stream.Length - stream.Position != sceneLength + pathLength)
                throw new InvalidDataException("Invalid secret bonus lengths.");
            string scene;
            string path;
            try
            {
                scene = StrictUtf8.GetString(reader.ReadBytes(sceneLength));
                path = StrictUtf8.GetString(reader.ReadBytes(pathLength));
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Invalid secret bonus encoding.", exception);
            }
            SecretBonusLocation location = new SecretBonusLocation(scene, path, componentIndex, secretNumber);
            // Reruns the encoder-side checks on the decoded strings and secret number;
            // ArgumentNullException and ArgumentOutOfRangeException derive from ArgumentException,
            // so each such failure surfaces as InvalidDataException.
            try { ValidateLocation(location); }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException("Invalid secret bonus identity.", exception);
            }
            return location;
        }

        private static void ValidateLocation(SecretBonusLocation location)
        {
            // Every ComponentIndex byte value is accepted; only the strings and SecretNumber are
            // checked.
            if (location == null) throw new ArgumentNullException("location");
            ValidateScene(location.SceneName);
            ValidatePath(location.ObjectPath);
            if (location.SecretNumber < 0 || location.SecretNumber > MaximumSecretNumber)
                throw new ArgumentOutOfRangeException("location");
        }

        private static void ValidateScene(string sceneName)
        {
            // Counts UTF-16 characters, not bytes; whitespace-only names are refused as well as
            // empty ones.
            if (string.IsNullOrWhiteSpace(sceneName) || sceneName.Length > MaxSceneBytes)
                throw new ArgumentException("Scene name is empty or too long.", "sceneName");
            // Any control character, such as a newline or tab, rejects the name.
            foreach (char character in sceneName)
                if (char.IsControl(character))
                    throw new ArgumentException("Scene name contains control characters.", "sceneName");
        }

        private static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > MaxPathBytes)
                throw new ArgumentException("Object path is empty or too long.", "path");
            // Split keeps empty entries, so a leading, trailing or doubled slash hands an empty
            // segment to TryDecodeSegment, which must accept every segment for the path to pass.
            foreach (string segment in path.Split('/'))
            {
                string name;
                int sibling;
                if (!StableHierarchyPath.TryDecodeSegment(segment, out name, out sibling))
                    throw new ArgumentException("Object path must contain stable named segments.", "path");
            }
        }
    }
}
