/*
 * Encodes a weapon fire as a fixed 20-byte payload: slot, variation, fire kind, four aim floats
 * and an alternate flag. For relaying it prefixes a 4-byte owner ID, making 24 bytes. Encode and
 * Decode enforce the same limits: slot up to WeaponInventoryPolicy.GunSlots, variation up to 8 and
 * kind up to 9. The slot and kind must also be a pairing IsValidWeaponFire accepts, and the aim a
 * finite quaternion with squared length 0.25 to 2.25. Decode returns the aim normalized, and
 * IsPlausibleAimRotation measures the angle between two rotations.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Already-allowed presentation of deliberately equippable weapons. Collectable
    /// equipment, totems, and other non-weapon slots intentionally have no wire value.
    /// </summary>
    public sealed class WeaponFireEvent
    {
        /// <summary>
        /// Filled only by DecodeRelay; Decode leaves it 0.
        /// </summary>
        public uint OwnerPlayerId;
        public byte WeaponSlot;
        public byte WeaponVariation;
        public byte FireKind;
        /// <summary>
        /// Decode stores this rescaled to unit length.
        /// </summary>
        public Quaternion AimRotation;
        public bool WeaponAlternate;
    }

    public static class WeaponFireCodec
    {
        /// <summary>Rejects authored combinations that have no visually corresponding presentation.</summary>
        public static bool IsValidWeaponFire(byte weaponSlot, byte fireKind)
        {
            // Slot 0 and any slot above 5 fall to default and are rejected; kind 7 is accepted by
            // both slot 3 and slot 5.
            switch (weaponSlot)
            {
                case 1:
                    return fireKind <= 1;
                case 2:
                    return fireKind >= 2 && fireKind <= 4;
                case 3:
                    return fireKind == 6 || fireKind == 7;
                case 4:
                    return fireKind == 5;
                case 5:
                    return fireKind >= 7 && fireKind <= 9;
                default:
                    return false;
            }
        }

        public static byte[] Encode(byte weaponSlot, byte weaponVariation, byte fireKind)
        {
            // Sends an identity aim and no alternate flag.
            return Encode(weaponSlot, weaponVariation, fireKind, Quaternion.identity, false);
        }

        public static byte[] Encode(byte weaponSlot, byte weaponVariation, byte fireKind, Quaternion aimRotation, bool weaponAlternate = false)
        {
            if (weaponSlot > WeaponInventoryPolicy.GunSlots) { throw new ArgumentOutOfRangeException("weaponSlot"); }
            if (weaponVariation > 8) { throw new ArgumentOutOfRangeException("weaponVariation"); }
            if (fireKind > 9) { throw new ArgumentOutOfRangeException("fireKind"); }
            if (!IsValidWeaponFire(weaponSlot, fireKind)) { throw new ArgumentException("Fire kind does not belong to this weapon slot.", "fireKind"); }
            if (!IsValidRotation(aimRotation)) { throw new ArgumentException("Aim rotation must be a finite unit quaternion.", "aimRotation"); }
            // The capacity is the exact 20-byte payload: three bytes, four 4-byte floats and one
            // bool byte.
            using (MemoryStream stream = new MemoryStream(3 + 4 + 4 + 4 + 4 + 1))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(weaponSlot);
                writer.Write(weaponVariation);
                writer.Write(fireKind);
                writer.Write(aimRotation.x);
                writer.Write(aimRotation.y);
                writer.Write(aimRotation.z);
                writer.Write(aimRotation.w);
                writer.Write(weaponAlternate);
                return stream.ToArray();
            }
        }

        /// <summary>Host-relayed copy: original owner, validated slot/variation/kind.</summary>
        public static byte[] EncodeRelay(uint ownerPlayerId, WeaponFireEvent fire)
        {
            // The inner bytes are rebuilt through Encode, so relayed events get the same checks as
            // direct ones; the owner written is this parameter, not fire.OwnerPlayerId.
            if (ownerPlayerId == 0) { throw new ArgumentOutOfRangeException("ownerPlayerId"); }
            if (fire == null) { throw new ArgumentNullException("fire"); }
            byte[] inner = Encode(fire.WeaponSlot, fire.WeaponVariation, fire.FireKind, fire.AimRotation, fire.WeaponAlternate);
            using (MemoryStream stream = new MemoryStream(4 + inner.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                // Writing a byte array adds no length prefix, so the relay is exactly 4 + 20
                // bytes.
                writer.Write(inner);
                return stream.ToArray();
            }
        }
        public static byte[] EncodeRelay(uint ownerPlayerId, byte weaponSlot, byte weaponVariation, byte fireKind, Quaternion aimRotation, bool weaponAlternate = false)
        {
            return EncodeRelay(ownerPlayerId, new WeaponFireEvent
            {
                WeaponSlot = weaponSlot, WeaponVariation = weaponVariation, FireKind = fireKind,
                AimRotation = aimRotation, WeaponAlternate = weaponAlternate
            });
        }

        public static WeaponFireEvent DecodeRelay(byte[] payload)
        {
            // Only the exact 24-byte relay form is accepted.
            if (payload == null || payload.Length != 4 + 3 + 4 + 4 + 4 + 4 + 1) { throw new InvalidDataException("Invalid relayed weapon-fire event length."); }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                if (owner == 0) { throw new InvalidDataException("Invalid relayed weapon-fire owner."); }
                byte[] inner = reader.ReadBytes(3 + 4 + 4 + 4 + 4 + 1);
                if (inner.Length != 20) { throw new InvalidDataException("Truncated relayed weapon-fire event."); }
                WeaponFireEvent fire = Decode(inner);
                fire.OwnerPlayerId = owner;
                return fire;
            }
        }

        public static WeaponFireEvent Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 3 + 4 + 4 + 4 + 4 + 1) { throw new InvalidDataException("Invalid weapon-fire event length."); }
            // Slot, variation and kind are checked directly from the first three bytes before any
            // float is read.
            if (payload[0] > WeaponInventoryPolicy.GunSlots || payload[1] > 8 || payload[2] > 9 || !IsValidWeaponFire(payload[0], payload[2]))
            {
                throw new InvalidDataException("Invalid weapon-fire event values.");
            }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                reader.ReadBytes(3);
                Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                if (!IsValidRotation(rotation)) { throw new InvalidDataException("Invalid weapon-fire aim rotation."); }
                // WeaponAlternate is read last, after the four floats, and any nonzero byte reads
                // as true.
                return new WeaponFireEvent { WeaponSlot = payload[0], WeaponVariation = payload[1], FireKind = payload[2], AimRotation = NormalizeRotation(rotation), WeaponAlternate = reader.ReadBoolean() };
            }
        }

        /// <summary>True if the aim is within the allowed angle of the snapshot rotation.</summary>
        public static bool IsPlausibleAimRotation(Quaternion aimRotation, Quaternion snapshotRotation, float maximumDifferenceDegrees = 120f)
        {
            // Returns false rather than throwing for any invalid input, including a limit outside
            // 0 to 180 degrees.
            if (!IsValidRotation(aimRotation) || !IsValidRotation(snapshotRotation) || !Finite(maximumDifferenceDegrees) || maximumDifferenceDegrees < 0f || maximumDifferenceDegrees > 180f) { return false; }
            Quaternion a = NormalizeRotation(aimRotation), b = NormalizeRotation(snapshotRotation);
            // The absolute dot product treats q and -q as the same rotation, and the angle is
            // 2·acos(|dot|). Example: a dot of 0.5 gives 2 × 60 = 120 degrees, which just passes
            // the default limit.
            double dot = Math.Abs((double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z + (double)a.w * b.w);
            // Clamping keeps Acos in range when rounding pushes the dot slightly above 1.
            dot = Math.Min(1.0, Math.Max(0.0, dot));
            return 2.0 * Math.Acos(dot) * (180.0 / Math.PI) <= maximumDifferenceDegrees;
        }

        private static bool IsValidRotation(Quaternion value)
        {
            if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z) || !Finite(value.w)) { return false; }
            float magnitudeSquared = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            // This allows lengths from 0.5 to 1.5; callers pass NormalizeRotation only values
            // accepted here, so its division never sees zero.
            return magnitudeSquared >= 0.25f && magnitudeSquared <= 2.25f;
        }
        private static Quaternion NormalizeRotation(Quaternion value)
        {
            float scale = 1f / (float)Math.Sqrt(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            return new Quaternion(value.x * scale, value.y * scale, value.z * scale, value.w * scale);
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
