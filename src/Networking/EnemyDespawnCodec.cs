/*
 * Serializes an enemy despawn notice to a fixed 12-byte payload and back: two 32-bit identifiers
 * followed by a 32-bit enemy type, written and read in the same order by BinaryWriter and
 * BinaryReader. Decode repeats Encode's nonzero-identity checks and also checks the type value
 * against EnemyType.
 */
using System;
using System.IO;
using ULTRAKILL.Bloodlink;

namespace ULTRAKILL.Bloodlink.Networking
{
    public static class EnemyDespawnCodec
    {
        public static byte[] Encode(uint networkId, uint stableKey, int enemyType)
        {
            if (networkId == 0U) throw new ArgumentOutOfRangeException("networkId");
            if (stableKey == 0U) throw new ArgumentOutOfRangeException("stableKey");
            using (MemoryStream stream = new MemoryStream(12))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(networkId);
                writer.Write(stableKey);
                // Any int is accepted here; only Decode checks it against EnemyType.
                writer.Write(enemyType);
                return stream.ToArray();
            }
        }

        public static EnemyDespawnEvent Decode(byte[] payload)
        {
            // Three 4-byte fields make exactly 12 bytes, so a truncated or padded payload fails
            // before anything is read.
            if (payload == null || payload.Length != 12)
                throw new InvalidDataException("Invalid enemy despawn payload length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                var message = new EnemyDespawnEvent
                {
                    NetworkId = reader.ReadUInt32(),
                    StableKey = reader.ReadUInt32(),
                    EnemyType = reader.ReadInt32()
                };
                if (message.NetworkId == 0U || message.StableKey == 0U)
                    throw new InvalidDataException("Invalid enemy despawn identity.");
                // The cast is needed because Enum.IsDefined is given the enum type; a number with
                // no named EnemyType member throws.
                if (!Enum.IsDefined(typeof(EnemyType), (EnemyType)message.EnemyType))
                    throw new InvalidDataException("Invalid enemy despawn type.");
                return message;
            }
        }
    }
}
