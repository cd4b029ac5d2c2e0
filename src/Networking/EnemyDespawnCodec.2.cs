/*
 * Packs an enemy despawn into exactly 12 little-endian bytes: network id, stable key and enemy
 * type. Both ids must be nonzero in either direction, and decoding also requires the type to be a
 * defined EnemyType value.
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
            using (MemoryStream stream = new MemoryStream(12))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(networkId);
                writer.Write(stableKey);
                writer.Write(enemyType);
                return stream.ToArray();
            }
        }

        public static EnemyDespawnEvent Decode(byte[] payload)
        {
            // Any length other than 12 is rejected before reading, so the three reads cannot run
            // short.
            if (payload == null || payload.Length != 12) throw new InvalidDataException("Invalid enemy despawn payload length.");
            using (MemoryStream stream = new MemoryStream(payload))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                EnemyDespawnEvent result = new EnemyDespawnEvent {
                    NetworkId = reader.ReadUInt32(),
                    StableKey = reader.ReadUInt32(),
                    EnemyType = reader.ReadInt32()
                };
                if (result.NetworkId == 0 || result.StableKey == 0) throw new InvalidDataException("Invalid enemy despawn identity.");
                // Casting an undefined number to the enum succeeds silently, so Enum.IsDefined is
                // what rejects unknown types.
                if (!Enum.IsDefined(typeof(EnemyType), (EnemyType)result.EnemyType)) throw new InvalidDataException("Invalid enemy despawn type.");
                return result;
            }
        }
    }
}
