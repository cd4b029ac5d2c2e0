/*
 * Carries the host's result of one enemy damage step and converts it to a binary payload and back.
 * The layout is a length-prefixed scene string, network id, frame, stable key, enemy type,
 * position, rotation quaternion, health, dead flag and health before the hit. After these come a
 * 16-bit length and up to 4096 bytes of raw impact data. Encode validates before writing and
 * Decode validates after reading with the same rules, and range failures surface as
 * InvalidDataException.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Host-authoritative enemy state emitted after native damage has been processed.</summary>
    public sealed class EnemyDamageState
    {
        public string Scene;
        public uint NetworkId;
        public uint Frame;
        public uint StableKey;
        public int EnemyType;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Health;
        public bool Dead;
        /// <summary>Exact health before the native hit that produced this state.</summary>
        public float HealthBefore;
        /// <summary>Optional native networked hit (target-relative hit data).</summary>
        public byte[] ImpactPayload;
    }

    /// <summary>Serializes enough exact state to replay one native damage step on every peer.</summary>
    public static class EnemyDamageStateCodec
    {
        public static byte[] Encode(EnemyDamageState state)
        {
            Validate(state);
            // The capacity is only an initial size hint; the stream grows to fit the scene and
            // impact bytes.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(16 + 33))
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
            {
                // Written with BinaryWriter's length prefix, which ReadString in Decode expects.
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
                byte[] impact = state.ImpactPayload ?? Array.Empty<byte>();
                // Validate caps the impact data at 4096 bytes, so the ushort length cannot wrap.
                writer.Write((ushort)impact.Length);
                writer.Write(impact);
                return stream.ToArray();
            }
        }

        public static EnemyDamageState Decode(byte[] payload)
        {
            // After the scene string the fixed fields take 55 bytes: 16 for the four ids, 28 for
            // position and rotation, 4 + 1 + 4 for health, dead flag and health before, and 2 for
            // the impact length. Even an empty string has a one-byte prefix, hence at least 56.
            if (payload == null || payload.Length < 56 || payload.Length > 4280)
                throw new InvalidDataException("Invalid authoritative enemy damage state length.");
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(payload))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
            {
                EnemyDamageState state = new EnemyDamageState {
                    Scene = reader.ReadString(),
                    NetworkId = reader.ReadUInt32(),
                    Frame = reader.ReadUInt32(),
                    StableKey = reader.ReadUInt32(),
                    EnemyType = reader.ReadInt32(),
                    Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    Health = reader.ReadSingle(), Dead = reader.ReadBoolean(),
                    HealthBefore = reader.ReadSingle()
                };
                ushort impactLength = reader.ReadUInt16();
                // The impact length must equal exactly the remaining bytes, which rejects
                // truncated payloads and trailing data.
                if (impactLength > 4096
                    || stream.Length - stream.Position != impactLength)
                    throw new InvalidDataException("Invalid native impact length.");
                // An empty impact block decodes as a zero-length array, not null.
                state.ImpactPayload = reader.ReadBytes(impactLength);
                Validate(state);
                return state;
            }
        }
        private static void Validate(EnemyDamageState state)
        {
            // The scene is bounded in UTF-8 bytes, network id and frame must be nonzero, the enemy
            // type cannot be negative, and the position must lie within 100000 units of the
            // origin.
            if (state == null || string.IsNullOrWhiteSpace(state.Scene)
                || System.Text.Encoding.UTF8.GetByteCount(state.Scene) > 128
                || state.NetworkId == 0 || state.Frame == 0
                || state.EnemyType < 0
                || !Finite(state.HealthBefore)
                || state.HealthBefore < 0f || state.HealthBefore > 100000f
                || (state.ImpactPayload != null && state.ImpactPayload.Length > 4096)
                || !Finite(state.Position.x) || !Finite(state.Position.y) || !Finite(state.Position.z)
                || state.Position.sqrMagnitude > 10000000000f
                || !Finite(state.Rotation.x) || !Finite(state.Rotation.y)
                || !Finite(state.Rotation.z) || !Finite(state.Rotation.w))
                throw new InvalidDataException("Invalid authoritative enemy damage state values.");
            // Squared quaternion norm: accepting 0.01 to 4 means a length between 0.1 and 2, so
            // roughly normalized rotations pass while a zero quaternion fails.
            float r=state.Rotation.x*state.Rotation.x+state.Rotation.y*state.Rotation.y+state.Rotation.z*state.Rotation.z+state.Rotation.w*state.Rotation.w;
            if (r<.01f || r>4f || !Finite(state.Health) || state.Health<0f || state.Health>100000f)
                throw new InvalidDataException("Invalid authoritative enemy damage state values.");
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
