/*
 * Packs one player's health, dead flag and snapshot tick into a fixed 11-byte payload, and reads
 * it back into an immutable update object. The player ID must be nonzero and health must be at
 * most 200 on both sides. The snapshot tick is not range-checked, so 0 is allowed.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Values are set only through the internal constructor, which Decode calls after checking
    /// them.
    /// </summary>
    public sealed class PlayerLifecycleUpdate
    {
        public uint PlayerId { get; private set; }
        public ushort Health { get; private set; }
        public bool IsDead { get; private set; }
        public uint SnapshotTick { get; private set; }

        internal PlayerLifecycleUpdate(uint playerId, ushort health, bool isDead, uint snapshotTick)
        {
            PlayerId = playerId;
            Health = health;
            IsDead = isDead;
            SnapshotTick = snapshotTick;
        }
    }

    public static class PlayerLifecycleCodec
    {
        public static byte[] Encode(uint playerId, ushort health, bool isDead, uint snapshotTick)
        {
            if (playerId == 0) throw new ArgumentOutOfRangeException(nameof(playerId));
            // Health above 200 is refused here and also by Decode.
            if (health > 200) throw new ArgumentOutOfRangeException(nameof(health));
            using (var stream = new MemoryStream(sizeof(uint) + sizeof(ushort) + sizeof(byte) + sizeof(uint)))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(playerId);
                writer.Write(health);
                // BinaryWriter writes the flag as a single byte, 1 or 0.
                writer.Write(isDead);
                writer.Write(snapshotTick);
                return stream.ToArray();
            }
        }

        public static PlayerLifecycleUpdate Decode(byte[] payload)
        {
            // 4 player ID + 2 health + 1 flag + 4 tick = 11 bytes.
            if (payload == null || payload.Length != sizeof(uint) + sizeof(ushort) + sizeof(byte) + sizeof(uint))
                throw new InvalidDataException("Invalid player lifecycle payload length.");
            using (var stream = new MemoryStream(payload, writable: false))
            using (var reader = new BinaryReader(stream))
            {
                uint playerId = reader.ReadUInt32();
                ushort health = reader.ReadUInt16();
                // BinaryReader treats any nonzero byte as true.
                bool dead = reader.ReadBoolean();
                uint tick = reader.ReadUInt32();
                if (playerId == 0 || health > 200)
                    throw new InvalidDataException("Invalid player lifecycle values.");
                return new PlayerLifecycleUpdate(playerId, health, dead, tick);
            }
        }
    }
}
