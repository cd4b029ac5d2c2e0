/*
 * Carries an authoritative enemy damage snapshot: scene, ids, type, pose, health and an opaque
 * impact payload of up to 4096 bytes. The codec writes it as a length-prefixed scene string, 55
 * bytes of fixed fields and the impact bytes. Decoding reads the same order and requires the
 * payload to end exactly after the impact bytes. Both directions run the same validation, so any
 * state that encodes also passes the decoder's value checks.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EnemyDamageState
    {
        public string Scene;
        public uint NetworkId;
        /// <summary>Host frame sequence. Zero is rejected.</summary>
        public uint Frame;
        public uint StableKey;
        public int EnemyType;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Health;
        public bool Dead;
        public float HealthBefore;
        public byte[] ImpactPayload;
    }

    public static class EnemyDamageStateCodec
    {
        public static byte[] Encode(EnemyDamageState state)
        {
            Validate(state);
            // The 49 is only the starting capacity; the stream grows as needed.
            using (var stream = new MemoryStream(49))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(state.Scene ?? string.Empty);
                writer.Write(state.NetworkId);
                writer.Write(state.Frame);
                writer.Write(state.StableKey);
                writer.Write(state.EnemyType);
                writer.Write(state.Position.x);
                writer.Write(state.Position.y);
                writer.Write(state.Position.z);
                writer.Write(state.Rotation.x);
                writer.Write(state.Rotation.y);
                writer.Write(state.Rotation.z);
                writer.Write(state.Rotation.w);
                writer.Write(state.Health);
                writer.Write(state.Dead);
                writer.Write(state.HealthBefore);
                var impact = state.ImpactPayload ?? Array.Empty<byte>();
                // Validation has already capped the impact at 4096 bytes, so this ushort cast
                // cannot wrap.
                writer.Write((ushort)impact.Length);
                writer.Write(impact);
                return stream.ToArray();
            }
        }

        public static EnemyDamageState Decode(byte[] payload)
        {
            // 56 bytes is the smallest frame possible: the fixed fields plus a one-byte string
            // prefix. Anything over 4280 bytes is refused before parsing.
            if (payload == null || payload.Length < 56 || payload.Length > 4280)
            {
                throw new InvalidDataException(
                    "Invalid authoritative enemy damage state length.");
            }

            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                var state = new EnemyDamageState
                {
                    Scene = reader.ReadString(),
                    NetworkId = reader.ReadUInt32(),
                    Frame = reader.ReadUInt32(),
                    StableKey = reader.ReadUInt32(),
                    EnemyType = reader.ReadInt32(),
                    Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle()),
                    Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle()),
                    Health = reader.ReadSingle(),
                    Dead = reader.ReadBoolean(),
                    HealthBefore = reader.ReadSingle()
                };
                ushort impactLength = reader.ReadUInt16();
                // Trailing bytes after the impact, or a declared length beyond what remains, are
                // both rejected.
                if (impactLength > 4096 ||
                    stream.Length - stream.Position != impactLength)
                {
                    throw new InvalidDataException("Invalid native impact length.");
                }
                state.ImpactPayload = reader.ReadBytes(impactLength);
                Validate(state);
                return state;
            }
        }

        private static void Validate(EnemyDamageState state)
        {
            // The scene limit counts UTF-8 bytes, not characters. Health values must lie between 0
            // and 100000, and a squared position length above 1e10 is more than 100000 units from
            // the origin.
            if (state == null || string.IsNullOrWhiteSpace(state.Scene) ||
                state.Frame == 0 ||
                System.Text.Encoding.UTF8.GetByteCount(state.Scene) > 128 ||
                state.NetworkId == 0 || state.EnemyType < 0 ||
                !Finite(state.HealthBefore) || state.HealthBefore < 0f ||
                state.HealthBefore > 100000f ||
                (state.ImpactPayload != null && state.ImpactPayload.Length > 4096) ||
                !Finite(state.Position.x) || !Finite(state.Position.y) ||
                !Finite(state.Position.z) || state.Position.sqrMagnitude > 10000000000.0f ||
                !Finite(state.Rotation.x) || !Finite(state.Rotation.y) ||
                !Finite(state.Rotation.z) || !Finite(state.Rotation.w))
            {
                throw new InvalidDataException(
                    "Invalid authoritative enemy damage state values.");
            }
            float rotationLengthSq = state.Rotation.x * state.Rotation.x +
                state.Rotation.y * state.Rotation.y +
                state.Rotation.z * state.Rotation.z +
                state.Rotation.w * state.Rotation.w;
            // A rotation need not be a unit quaternion. Its squared length must lie between 0.01
            // and 4, so its length lies between 0.1 and 2.
            if (rotationLengthSq < 0.01f || rotationLengthSq > 4.0f ||
                !Finite(state.Health) || state.Health < 0f ||
                state.Health > 100000f)
            {
                throw new InvalidDataException(
                    "Invalid authoritative enemy damage state values.");
            }
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
