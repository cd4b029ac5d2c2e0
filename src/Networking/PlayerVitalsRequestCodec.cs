/*
 * Serializes a health change request as 11 bytes: a uint sequence, a uint snapshot tick, an action
 * byte and a ushort amount. Sequence and tick must be nonzero. Heal allows 1 to 1000, Damage
 * allows 1 to 200, and Respawn needs exactly 1. Decode rereads the fields and applies these rules
 * again before building a PlayerVitalsRequest.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Encodes and decodes one monotonically sequenced affine request.</summary>
    public static class PlayerVitalsRequestCodec
    {
        public static byte[] Encode(uint sequence, uint snapshotTick, PlayerVitalsAction action, int amount)
        {
            if (sequence == 0 || snapshotTick == 0)
                throw new ArgumentOutOfRangeException();
            // Rejects byte values that name no PlayerVitalsAction.
            if (!Enum.IsDefined(typeof(PlayerVitalsAction), action))
                throw new ArgumentOutOfRangeException(nameof(action));
            int maximum;
            switch (action)
            {
                case PlayerVitalsAction.Heal: maximum = 1000; break;
                case PlayerVitalsAction.Damage: maximum = 200; break;
                // Any defined action other than Heal and Damage is limited to exactly 1, since the
                // minimum is also 1.
                default: maximum = 1; break;
            }
            if (amount < 1 || amount > maximum || (action == PlayerVitalsAction.Respawn && amount != 1))
                throw new ArgumentOutOfRangeException(nameof(amount));
            using (var stream = new MemoryStream(4 + 4 + 1 + 2))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(sequence);
                writer.Write(snapshotTick);
                writer.Write((byte)action);
                // The cast is lossless because amount is at most 1000 at this point.
                writer.Write((ushort)amount);
                return stream.ToArray();
            }
        }

        public static PlayerVitalsRequest Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 4 + 4 + 1 + 2)
                throw new InvalidDataException("Invalid player vitals request length.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                uint sequence = reader.ReadUInt32();
                uint tick = reader.ReadUInt32();
                var action = (PlayerVitalsAction)reader.ReadByte();
                ushort amount = reader.ReadUInt16();
                // Checks a nonzero amount for every action, plus the per-action limits for Damage,
                // Heal and Respawn.
                if (sequence == 0 || tick == 0 || !Enum.IsDefined(typeof(PlayerVitalsAction), action) || amount == 0 ||
                    (action == PlayerVitalsAction.Damage && amount > 200) ||
                    (action == PlayerVitalsAction.Heal && amount > 1000) ||
                    (action == PlayerVitalsAction.Respawn && amount != 1))
                    throw new InvalidDataException("Invalid player vitals request values.");
                return new PlayerVitalsRequest { Sequence = sequence, SnapshotTick = tick, Action = action, Amount = amount };
            }
        }
    }
}
