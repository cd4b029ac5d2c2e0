/*
 * Encodes enemy projectile parry requests and results as fixed-size little-endian payloads. A
 * request is 12 bytes: three nonzero 32-bit values. A result is 32 bytes: two ids and two vectors.
 * Both result directions share Validate, and both decoders reject any payload whose length is not
 * exact, so trailing bytes are never accepted.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EnemyProjectileParryRequest { public uint Sequence, SnapshotTick, ProjectileId; }

    public sealed class EnemyProjectileParryResult
    {
        public uint ProjectileId, PlayerId;
        public Vector3 Position, Velocity;
    }

    public static class EnemyProjectileParryCodec
    {
        public static byte[] EncodeRequest(uint sequence, uint snapshotTick, uint projectileId)
        {
            // Zero is refused in every field. Here that raises ArgumentOutOfRangeException, while
            // DecodeRequest raises InvalidDataException for the same values.
            if (sequence == 0 || snapshotTick == 0 || projectileId == 0) throw new ArgumentOutOfRangeException();
            using (MemoryStream stream = new MemoryStream(12)) using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(sequence); writer.Write(snapshotTick); writer.Write(projectileId);
                return stream.ToArray();
            }
        }

        public static EnemyProjectileParryRequest DecodeRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 12) throw new InvalidDataException("Invalid projectile parry request length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The initializer runs in textual order, so the reads follow the write order:
                // sequence, snapshot tick, projectile id.
                EnemyProjectileParryRequest request = new EnemyProjectileParryRequest
                {
                    Sequence = reader.ReadUInt32(), SnapshotTick = reader.ReadUInt32(), ProjectileId = reader.ReadUInt32()
                };
                if (request.Sequence == 0 || request.SnapshotTick == 0 || request.ProjectileId == 0)
                    throw new InvalidDataException("Invalid projectile parry request values.");
                return request;
            }
        }

        public static byte[] EncodeResult(EnemyProjectileParryResult result)
        {
            Validate(result);
            // 32 bytes = two 4-byte ids plus two 12-byte vectors, which is the exact length
            // DecodeResult demands.
            using (MemoryStream stream = new MemoryStream(32)) using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(result.ProjectileId); writer.Write(result.PlayerId);
                WriteVector(writer, result.Position); WriteVector(writer, result.Velocity);
                return stream.ToArray();
            }
        }

        public static EnemyProjectileParryResult DecodeResult(byte[] payload)
        {
            if (payload == null || payload.Length != 32) throw new InvalidDataException("Invalid projectile parry result length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                EnemyProjectileParryResult result = new EnemyProjectileParryResult
                {
                    ProjectileId = reader.ReadUInt32(), PlayerId = reader.ReadUInt32(),
                    Position = ReadVector(reader), Velocity = ReadVector(reader)
                };
                Validate(result);
                return result;
            }
        }

        private static void Validate(EnemyProjectileParryResult result)
        {
            // The squared-length limits bound Position to a length of 100000 and Velocity to
            // 10000. The Finite checks come first because a NaN squared length would pass the
            // greater-than comparison.
            if (result == null || result.ProjectileId == 0 || result.PlayerId == 0
                || !Finite(result.Position) || result.Position.sqrMagnitude > 1e10f
                || !Finite(result.Velocity) || result.Velocity.sqrMagnitude > 1e8f)
                throw new InvalidDataException("Invalid projectile parry result values.");
        }
        private static void WriteVector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        /// <summary>
        /// Fails if any component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z); }
    }
}
