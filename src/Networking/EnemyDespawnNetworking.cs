/*
 * Carries an enemy despawn notice as exactly 12 bytes: network id, stable key and enemy type. Both
 * ids must be nonzero in both directions. Decoding also requires the type to be a defined
 * EnemyType value.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    public sealed class EnemyDespawnEvent
    {
        public uint NetworkId;
        public uint StableKey;
        public int EnemyType;
    }

    public static class EnemyDespawnCodec
    {
        public static byte[] Encode(uint networkId, uint stableKey, int enemyType)
        {
            if (networkId == 0) throw new ArgumentOutOfRangeException("networkId");
            if (stableKey == 0) throw new ArgumentOutOfRangeException("stableKey");
            // The 12 is only the starting capacity; three 4-byte fields fill it exactly.
            using (var stream = new MemoryStream(12))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(networkId);
                writer.Write(stableKey);
                writer.Write(enemyType);
                return stream.ToArray();
            }
        }

        public static EnemyDespawnEvent Decode(byte[] payload)
        {
            // Any length other than 12 is refused before reading, so the reads below cannot run
            // past the end.
            if (payload == null || payload.Length != 12)
                throw new InvalidDataException("Invalid enemy despawn payload length.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                var despawn = new EnemyDespawnEvent {
                    NetworkId = reader.ReadUInt32(), StableKey = reader.ReadUInt32(),
                    EnemyType = reader.ReadInt32()
                };
                if (despawn.NetworkId == 0 || despawn.StableKey == 0)
                    throw new InvalidDataException("Invalid enemy despawn identity.");
                // Decode rejects a type number that is not a defined EnemyType member.
                if (!Enum.IsDefined(typeof(EnemyType), (EnemyType)despawn.EnemyType))
                    throw new InvalidDataException("Invalid enemy despawn type.");
                return despawn;
            }
        }
    }
}
