/*
 * Serializes and parses the identity of a secret bonus pickup in two forms: a request that carries
 * a nonzero sequence number, and a bare relay of the location. Both forms share WriteLocation and
 * ReadLocation, so a request payload is the 4-byte sequence followed by exactly the relay layout.
 * Every location passes ValidateLocation before it is written and again after it is read. Reading
 * turns argument failures into InvalidDataException, so received bytes fail with one exception
 * type for bad content.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public static class BonusPickupCodec
    {
        /// <summary>
        /// These limits count UTF-8 bytes on the wire, but ValidateScene and ValidatePath compare
        /// them with character counts, so WriteLocation checks the encoded lengths again.
        /// </summary>
        private const int MaxSceneBytes = 128;
        private const int MaxPathBytes = 3072;
        /// <summary>
        /// No byte order mark is written. Invalid byte sequences throw DecoderFallbackException
        /// instead of being replaced, and ReadLocation turns that exception into
        /// InvalidDataException.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Secret numbers are accepted from 0 to 4095 inclusive.
        /// </summary>
        private const int MaximumSecretNumber = 4095;

        public static byte[] EncodeRequest(uint sequence, SecretBonusLocation location)
        {
            // Zero is not a valid sequence, and DecodeRequest rejects it too, so both sides agree.
            if (sequence == 0) throw new ArgumentOutOfRangeException(nameof(sequence));
            ValidateLocation(location);
            using (MemoryStream stream = new MemoryStream(7 + MaxSceneBytes + MaxPathBytes))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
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
            { WriteLocation(writer, location); return stream.ToArray(); }
        }

        public static SecretBonusPickupRequest DecodeRequest(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The 5-byte floor only ensures the sequence can be read; ReadLocation then checks
                // its own header and the exact body length.
                if (stream.Length < 5) throw new InvalidDataException("Secret bonus request is too short.");
                uint sequence = reader.ReadUInt32();
                if (sequence == 0) throw new InvalidDataException("Secret bonus request sequence is invalid.");
                return new SecretBonusPickupRequest(sequence, ReadLocation(reader, stream));
            }
        }

        public static SecretBonusLocation DecodeRelay(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream)) return ReadLocation(reader, stream);
        }

        /// <summary>
        /// The layout is the component index, the secret number, a one-byte scene length, a
        /// two-byte path length, then the scene bytes and the path bytes with no terminators.
        /// </summary>
        private static void WriteLocation(BinaryWriter writer, SecretBonusLocation location)
        {
            byte[] scene = StrictUtf8.GetBytes(location.SceneName);
            byte[] path = StrictUtf8.GetBytes(location.ObjectPath);
            // Names that passed the character limits can still fail here. For example, a
            // 100-character scene name made of two-byte UTF-8 characters encodes to 200 bytes and
            // is rejected. Because both lengths are capped, the byte and ushort casts below cannot
            // wrap.
            if (scene.Length > MaxSceneBytes || path.Length > MaxPathBytes)
                throw new ArgumentOutOfRangeException(scene.Length > MaxSceneBytes ? nameof(location.SceneName) : nameof(location.ObjectPath));
            writer.Write(location.ComponentIndex);
            writer.Write(location.SecretNumber);
            writer.Write((byte)scene.Length);
            writer.Write((ushort)path.Length);
            writer.Write(scene);
            writer.Write(path);
        }

        private static SecretBonusLocation ReadLocation(BinaryReader reader, MemoryStream stream)
        {
            // The fixed header is 8 bytes: the component byte, the 4-byte secret, the scene-length
            // byte and the path-length ushort.
            if (stream.Length - stream.Position < 1 + sizeof(int) + sizeof(byte) + sizeof(ushort))
                throw new InvalidDataException("Secret bonus payload is too short.");
            byte component = reader.ReadByte();
            int secret = reader.ReadInt32();
            byte sceneLength = reader.ReadByte();
            ushort pathLength = reader.ReadUInt16();
            // The remaining bytes must equal scene plus path exactly, so truncated payloads and
            // trailing data are both rejected. Zero lengths are refused because empty names never
            // pass validation.
            if (sceneLength == 0 || sceneLength > MaxSceneBytes || pathLength == 0 || pathLength > MaxPathBytes || stream.Length - stream.Position != sceneLength + pathLength)
                throw new InvalidDataException("Invalid secret bonus lengths.");
            string scene, path;
            try { scene = StrictUtf8.GetString(reader.ReadBytes(sceneLength)); path = StrictUtf8.GetString(reader.ReadBytes(pathLength)); }
            catch (System.Text.DecoderFallbackException exception) { throw new InvalidDataException("Invalid secret bonus encoding.", exception); }
            SecretBonusLocation location = new SecretBonusLocation(scene, path, component, secret);
            // The secret range check throws ArgumentOutOfRangeException, which derives from
            // ArgumentException, so it is wrapped here as well.
            try { ValidateLocation(location); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid secret bonus identity.", exception); }
            return location;
        }

        private static void ValidateLocation(SecretBonusLocation location)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            ValidateScene(location.SceneName);
            ValidatePath(location.ObjectPath);
            if (location.SecretNumber < 0 || location.SecretNumber > MaximumSecretNumber) throw new ArgumentOutOfRangeException(nameof(location));
        }
        private static void ValidateScene(string sceneName)
        {
            // The length limit counts UTF-16 chars, not encoded bytes. Whitespace-only names are
            // refused as well as null or empty ones.
            if (string.IsNullOrWhiteSpace(sceneName) || sceneName.Length > MaxSceneBytes)
                throw new ArgumentException("Scene name is empty or too long.", nameof(sceneName));
            foreach (char character in sceneName)
                if (char.IsControl(character)) throw new ArgumentException("Scene name contains control characters.", nameof(sceneName));
        }
        private static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > MaxPathBytes) throw new ArgumentException("Object path is empty or too long.", nameof(path));
            // Each '/'-separated piece must decode through StableHierarchyPath.TryDecodeSegment.
            // Unlike CheckpointEventCodec, there is no fallback that accepts plain numeric
            // segments.
            foreach (string segment in path.Split('/'))
                if (!StableHierarchyPath.TryDecodeSegment(segment, out _, out _))
                    throw new ArgumentException("Object path must contain stable named segments.", nameof(path));
        }

    }
}
