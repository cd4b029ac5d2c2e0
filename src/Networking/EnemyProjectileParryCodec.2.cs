/*
 * Encodes the two messages of an enemy projectile parry exchange. A 12-byte request holds a
 * sequence number, a snapshot tick and a projectile id. A 32-byte result holds the projectile id,
 * a player id, a position and a velocity. Each message is read back in the field order it was
 * written, after an exact length check. Results pass through the one Validate routine on both
 * encode and decode, so the same limits apply on either side.
 */
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// All three fields are nonzero once DecodeRequest has returned this object.
    /// </summary>
    public sealed class EnemyProjectileParryRequest
    {
        public uint Sequence;
        public uint SnapshotTick;
        public uint ProjectileId;
    }

    /// <summary>
    /// Both ids are nonzero and both vectors finite and within Validate's bounds whenever
    /// EncodeResult or DecodeResult has accepted it.
    /// </summary>
    public sealed class EnemyProjectileParryResult
    {
        public uint ProjectileId;
        public uint PlayerId;
        public Vector3 Position;
        public Vector3 Velocity;
    }

    public static class EnemyProjectileParryCodec
    {
        public static byte[] EncodeRequest(uint sequence, uint snapshotTick, uint projectileId)
        {
            // Zero is refused in every field, and DecodeRequest enforces the same rule on the way
            // in.
            if (sequence == 0U || snapshotTick == 0U || projectileId == 0U)
                throw new System.ArgumentOutOfRangeException();
            using (MemoryStream stream = new MemoryStream(12))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(sequence);
                writer.Write(snapshotTick);
                writer.Write(projectileId);
                return stream.ToArray();
            }
        }

        public static EnemyProjectileParryRequest DecodeRequest(byte[] payload)
        {
            if (payload == null || payload.Length != 12)
                throw new InvalidDataException("Invalid projectile parry request length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                var request = new EnemyProjectileParryRequest
                {
                    Sequence = reader.ReadUInt32(),
                    SnapshotTick = reader.ReadUInt32(),
                    ProjectileId = reader.ReadUInt32()
                };
                if (request.Sequence == 0U || request.SnapshotTick == 0U || request.ProjectileId == 0U)
                    throw new InvalidDataException("Invalid projectile parry request values.");
                return request;
            }
        }

        public static byte[] EncodeResult(EnemyProjectileParryResult result)
        {
            Validate(result);
            // Two uint ids take 8 bytes and two vectors of three floats take 24, making 32.
            using (MemoryStream stream = new MemoryStream(32))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(result.ProjectileId);
                writer.Write(result.PlayerId);
                WriteVector(writer, result.Position);
                WriteVector(writer, result.Velocity);
                return stream.ToArray();
            }
        }

        public static EnemyProjectileParryResult DecodeResult(byte[] payload)
        {
            // This must match the 32 bytes EncodeResult produces.
            if (payload == null || payload.Length != 32)
                throw new InvalidDataException("Invalid projectile parry result length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                var result = new EnemyProjectileParryResult
                {
                    ProjectileId = reader.ReadUInt32(),
                    PlayerId = reader.ReadUInt32(),
                    Position = ReadVector(reader),
                    Velocity = ReadVector(reader)
                };
                // Decoded values are checked too, so a received NaN or oversized vector throws
                // here instead of reaching the caller.
                Validate(result);
                return result;
            }
        }

        private static void Validate(EnemyProjectileParryResult result)
        {
            // Bounds compare squared magnitudes, which avoids a square root. 1e10 allows a
            // position up to 1e5 units from the origin, so (100000, 0, 0) passes and anything
            // farther throws. 1e8 allows a velocity magnitude up to 1e4.
            if (result == null || result.ProjectileId == 0U || result.PlayerId == 0U
                || !Finite(result.Position) || result.Position.sqrMagnitude > 1e10F
                || !Finite(result.Velocity) || result.Velocity.sqrMagnitude > 1e8F)
                throw new InvalidDataException("Invalid projectile parry result values.");
        }

        /// <summary>
        /// Each component is written as a 4-byte float in x, y, z order, and ReadVector reads them
        /// in that same order.
        /// </summary>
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

        /// <summary>
        /// This check is required because a NaN component makes every comparison false, so the
        /// sqrMagnitude limit alone would let it through.
        /// </summary>
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
    }
}
