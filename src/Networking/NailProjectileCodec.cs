/*
 * Packs a nail projectile's launch state into fixed-size payloads: a launch request with
 * variation, visual kind and 64 bytes of motion state, and a relay that puts a 4-byte owner ID
 * before those same 66 bytes. Encoders validate before writing. Decoders demand the exact length,
 * read through ReadState in write order and apply the same bounds, reporting violations as
 * InvalidDataException. IsLaunchNearPlayer is a separate distance test on the launch position.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class NailProjectileEvent
    {
        public uint OwnerPlayerId;
        public byte WeaponVariation;
        public byte VisualKind;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public Vector3 Gravity;
        public Vector3 AngularVelocity;
    }

    public static class NailProjectileCodec
    {
        /// <summary>
        /// 1 variation + 1 visual + 12 position + 16 rotation + 3 × 12 for velocity, gravity and
        /// angular velocity = 66; the relay adds the 4-byte owner for 70.
        /// </summary>
        private const int LaunchPayloadLength = 66;
        private const int RelayPayloadLength = 70;

        public static byte[] EncodeLaunchRequest(NailProjectileEvent value)
        {
            Validate(value);
            using (MemoryStream stream = new MemoryStream(LaunchPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.WeaponVariation);
                writer.Write(value.VisualKind);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(uint ownerPlayerId, NailProjectileEvent value)
        {
            if (ownerPlayerId == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(ownerPlayerId));
            }
            Validate(value);
            using (MemoryStream stream = new MemoryStream(RelayPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                writer.Write(value.WeaponVariation);
                writer.Write(value.VisualKind);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The decoded event has owner 0, since a launch request carries no owner field.
        /// </summary>
        public static NailProjectileEvent DecodeLaunchRequest(byte[] payload)
        {
            if (payload == null || payload.Length != LaunchPayloadLength)
            {
                throw new InvalidDataException("Invalid nail projectile launch request length.");
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // C# evaluates arguments left to right, so the first byte becomes the variation
                // and the second the visual kind, matching the write order.
                return ReadState(reader, 0, reader.ReadByte(), reader.ReadByte());
            }
        }

        public static NailProjectileEvent DecodeRelay(byte[] payload)
        {
            if (payload == null || payload.Length != RelayPayloadLength)
            {
                throw new InvalidDataException("Invalid nail projectile relay length.");
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                if (owner == 0)
                {
                    throw new InvalidDataException("Invalid nail projectile owner.");
                }
                return ReadState(reader, owner, reader.ReadByte(), reader.ReadByte());
            }
        }

        /// <summary>
        /// Compares squared distances to avoid a square root; with the default 6 the squared
        /// distance may be at most 36. A NaN launch position makes the comparison false.
        /// </summary>
        public static bool IsLaunchNearPlayer(NailProjectileEvent value, Vector3 playerPosition, float maximumDistance = 6f)
        {
            if (value == null || !Finite(playerPosition) || !Finite(maximumDistance) || maximumDistance < 0)
            {
                return false;
            }
            return (value.Position - playerPosition).sqrMagnitude <= maximumDistance * maximumDistance;
        }

        private static void WriteState(BinaryWriter writer, NailProjectileEvent value)
        {
            WriteVector(writer, value.Position);
            writer.Write(value.Rotation.x);
            writer.Write(value.Rotation.y);
            writer.Write(value.Rotation.z);
            writer.Write(value.Rotation.w);
            WriteVector(writer, value.Velocity);
            WriteVector(writer, value.Gravity);
            WriteVector(writer, value.AngularVelocity);
        }

        private static NailProjectileEvent ReadState(BinaryReader reader, uint owner, byte variation, byte visualKind)
        {
            NailProjectileEvent value = new NailProjectileEvent
            {
                OwnerPlayerId = owner, WeaponVariation = variation, VisualKind = visualKind,
                Position = ReadVector(reader),
                Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Velocity = ReadVector(reader), Gravity = ReadVector(reader), AngularVelocity = ReadVector(reader)
            };
            // With the exact length already enforced, this confirms the fixed layout used every
            // byte.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                throw new InvalidDataException("Trailing nail projectile data.");
            }
            // Validate reports bounds failures as ArgumentOutOfRangeException, an
            // ArgumentException, which is rewrapped so decoding bad data only throws
            // InvalidDataException.
            try
            {
                Validate(value);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException("Invalid nail projectile values.", exception);
            }
            return value;
        }

        private static void Validate(NailProjectileEvent value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            // Bounds: variation 0..8, visual kind 0..3, position within 100000 units of the
            // origin, rotation squared norm 0.25..2.25 (length 0.5..1.5), speed 1..500, gravity
            // magnitude at most 20, angular speed at most 1000. A speed of 0.5 fails because its
            // square, 0.25, is below 1.
            if (value.WeaponVariation > 8 || value.VisualKind > 3 ||
                !Finite(value.Position) || value.Position.sqrMagnitude > 10000000000.0f ||
                !Finite(value.Rotation) || value.Rotation.x * value.Rotation.x + value.Rotation.y * value.Rotation.y +
                value.Rotation.z * value.Rotation.z + value.Rotation.w * value.Rotation.w < 0.25f ||
                value.Rotation.x * value.Rotation.x + value.Rotation.y * value.Rotation.y +
                value.Rotation.z * value.Rotation.z + value.Rotation.w * value.Rotation.w > 2.25f ||
                !Finite(value.Velocity) || value.Velocity.sqrMagnitude < 1f || value.Velocity.sqrMagnitude > 250000f ||
                !Finite(value.Gravity) || value.Gravity.sqrMagnitude > 400f ||
                !Finite(value.AngularVelocity) || value.AngularVelocity.sqrMagnitude > 1000000f)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Nail projectile state is outside supported bounds.");
            }
        }

        private static void WriteVector(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(Quaternion value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
