/*
 * Encodes and decodes a weapon pickup request as a fixed 11-byte payload: sequence, pickup key,
 * kind, slot, variation. Encode throws ArgumentOutOfRangeException for a zero sequence or key, a
 * slot invalid for its kind or a variation of 8 or more. Decode throws InvalidDataException on a
 * wrong length or on those same values, and also requires variation 0 for non-weapon kinds.
 */
using System;
using System.IO;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal sealed class WeaponPickupRequest
    {
        public uint Sequence;
        public uint PickupKey;
        public WeaponPickupKind Kind;
        public byte Slot;
        public byte Variation;
    }

    internal static class WeaponPickupCodec
    {
        /// <summary>
        /// 4 + 4 + 1 + 1 + 1 = 11 bytes; Decode rejects any other length.
        /// </summary>
        private const int PayloadLength = sizeof(uint) + sizeof(uint) + 1 + 1 + 1;

        public static byte[] Encode(uint sequence, uint pickupKey, WeaponPickupKind kind, byte slot, byte variation)
        {
            if (sequence == 0 || pickupKey == 0 || !IsValidSlot(kind, slot) || variation >= 8)
            {
                throw new ArgumentOutOfRangeException();
            }

            using (var stream = new MemoryStream(PayloadLength))
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes the uints little-endian, matching BinaryReader in Decode.
                writer.Write(sequence);
                writer.Write(pickupKey);
                writer.Write((byte)kind);
                writer.Write(slot);
                writer.Write(variation);
                return stream.ToArray();
            }
        }

        public static WeaponPickupRequest Decode(byte[] payload)
        {
            if (payload == null || payload.Length != PayloadLength)
            {
                throw new InvalidDataException("Invalid weapon pickup payload length.");
            }

            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                var value = new WeaponPickupRequest
                {
                    Sequence = reader.ReadUInt32(),
                    PickupKey = reader.ReadUInt32(),
                    Kind = (WeaponPickupKind)reader.ReadByte(),
                    Slot = reader.ReadByte(),
                    Variation = reader.ReadByte()
                };
                // Decode alone holds non-weapon kinds to variation 0, so an Arm request encoded
                // with variation 3 is written but then rejected here.
                if (value.Sequence == 0 || value.PickupKey == 0 ||
                    !IsValidSlot(value.Kind, value.Slot) || value.Variation >= 8 ||
                    (value.Kind != WeaponPickupKind.Weapon && value.Variation != 0))
                {
                    throw new InvalidDataException("Invalid weapon pickup values.");
                }

                return value;
            }
        }

        /// <summary>
        /// Weapon slots run 1..6, Alternate 1..5, Arm 0..2; any other kind value fails.
        /// </summary>
        private static bool IsValidSlot(WeaponPickupKind kind, byte slot)
        {
            if (kind == WeaponPickupKind.Weapon) return slot > 0 && slot <= 6;
            if (kind == WeaponPickupKind.Alternate) return slot > 0 && slot <= 5;
            return kind == WeaponPickupKind.Arm && slot <= 2;
        }
    }
}
