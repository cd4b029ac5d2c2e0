/*
 * Serialises a transient audio event as owner id, length-prefixed UTF-8 clip name and six floats,
 * and parses it back with exact-length, strict UTF-8 and value checks. Validate runs on both
 * encode and decode, so each end keeps the same bounds on owner, position, volume, pitch and
 * spatial blend.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Host-authoritative transient prefab audio event.</summary>
    public sealed class WorldAudioEvent
    {
        public uint OwnerPlayerId;
        public string ClipName;
        public Vector3 Position;
        public float Volume;
        public float Pitch;
        public float SpatialBlend;
    }

    public static class WorldAudioCodec
    {
        private const int MaximumClipNameBytes = 96;
        /// <summary>
        /// Fixed fields are a 4-byte owner, a 1-byte name length and six 4-byte floats, giving 29
        /// bytes plus the name.
        /// </summary>
        private const int PayloadLengthWithoutName = 29;

        public static byte[] Encode(WorldAudioEvent value)
        {
            // Validate runs first, so ClipName is non-blank before GetBytes reads it.
            Validate(value);
            byte[] name = Encoding.UTF8.GetBytes(value.ClipName);
            // The limit counts UTF-8 bytes, which is what the one-byte length prefix records.
            if (name.Length == 0 || name.Length > MaximumClipNameBytes)
            { throw new InvalidDataException("World audio clip name is outside the wire limit."); }
            using (MemoryStream stream = new MemoryStream(PayloadLengthWithoutName + name.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.OwnerPlayerId); writer.Write((byte)name.Length); writer.Write(name);
                writer.Write(value.Position.x); writer.Write(value.Position.y); writer.Write(value.Position.z);
                writer.Write(value.Volume); writer.Write(value.Pitch); writer.Write(value.SpatialBlend);
                return stream.ToArray();
            }
        }

        public static WorldAudioEvent Decode(byte[] payload)
        {
            // 30 bytes is the smallest valid payload: 29 fixed bytes plus a one-byte name.
            if (payload == null || payload.Length < 30)
            { throw new InvalidDataException("World audio payload is truncated."); }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                byte nameLength = reader.ReadByte();
                // The name length must equal the bytes left minus the 24 float bytes, so a 35-byte
                // payload needs a name length of 6.
                if (nameLength == 0 || nameLength > MaximumClipNameBytes ||
                    nameLength != stream.Length - stream.Position - 24)
                { throw new InvalidDataException("Invalid world audio clip name length."); }
                string clipName;
                try
                {
                    // With throwOnInvalidBytes set, malformed UTF-8 raises
                    // DecoderFallbackException, rethrown as InvalidDataException so callers see
                    // the same type as the other checks.
                    clipName = new UTF8Encoding(false, true)
                        .GetString(reader.ReadBytes(nameLength));
                }
                catch (DecoderFallbackException error)
                { throw new InvalidDataException("Invalid UTF-8 in world audio clip name.", error); }
                WorldAudioEvent value = new WorldAudioEvent
                {
                    OwnerPlayerId = owner,
                    ClipName = clipName,
                    Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Volume = reader.ReadSingle(), Pitch = reader.ReadSingle(),
                    SpatialBlend = reader.ReadSingle()
                };
                if (stream.Position != stream.Length)
                { throw new InvalidDataException("Trailing world audio bytes."); }
                // Decoded values face the same bounds Encode used, e.g. pitch 0.1 to 3 and each
                // position axis within ±100000.
                Validate(value);
                return value;
            }
        }

        private static void Validate(WorldAudioEvent value)
        {
            if (value == null || value.OwnerPlayerId == 0 || string.IsNullOrWhiteSpace(value.ClipName) ||
                !IsFinite(value.Position.x) || !IsFinite(value.Position.y) || !IsFinite(value.Position.z) ||
                Mathf.Abs(value.Position.x) > 100000f || Mathf.Abs(value.Position.y) > 100000f ||
                Mathf.Abs(value.Position.z) > 100000f || !IsFinite(value.Volume) ||
                value.Volume < 0f || value.Volume > 2f || !IsFinite(value.Pitch) ||
                value.Pitch < 0.1f || value.Pitch > 3f || !IsFinite(value.SpatialBlend) ||
                value.SpatialBlend < 0f || value.SpatialBlend > 1f)
            { throw new InvalidDataException("Invalid world audio event values."); }
        }

        private static bool IsFinite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
