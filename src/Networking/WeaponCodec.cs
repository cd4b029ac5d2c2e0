/*
 * Packs a weapon-fire event into a fixed 20-byte record, or 24 bytes for relays with the owner id
 * in front. Encode and Decode apply the same slot, fire-kind and rotation checks, and Decode
 * returns the rotation normalised. IsPlausibleAimRotation compares a decoded aim with another
 * rotation, and WeaponFireRateLimiter keeps a token bucket per player.
 */
using System;
using System.Collections.Generic;

namespace ULTRAKILL.Bloodlink.Networking
{
    public static class WeaponFireCodec
    {
        /// <summary>
        /// Each slot accepts only its listed fire kinds, e.g. slot 2 takes 2 to 4 and slot 4 only
        /// 5; fire kind 7 is valid for both slot 3 and slot 5, and slot 0 or any slot above 5 is
        /// rejected.
        /// </summary>
        public static bool IsValidWeaponFire(byte weaponSlot, byte fireKind)
        {
            switch (weaponSlot)
            {
                case 1: return fireKind <= 1;
                case 2: return fireKind >= 2 && fireKind <= 4;
                case 3: return fireKind == 6 || fireKind == 7;
                case 4: return fireKind == 5;
                case 5: return fireKind >= 7 && fireKind <= 9;
                default: return false;
            }
        }

        public static byte[] Encode(byte weaponSlot, byte weaponVariation, byte fireKind)
        { return Encode(weaponSlot, weaponVariation, fireKind, UnityEngine.Quaternion.identity, false); }

        public static byte[] Encode(byte weaponSlot, byte weaponVariation, byte fireKind,
            UnityEngine.Quaternion aimRotation, bool weaponAlternate = false)
        {
            if (weaponSlot > 5) { throw new ArgumentOutOfRangeException(nameof(weaponSlot)); }
            if (weaponVariation > 8) { throw new ArgumentOutOfRangeException(nameof(weaponVariation)); }
            if (fireKind > 9) { throw new ArgumentOutOfRangeException(nameof(fireKind)); }
            // Slot 0 passes the range check above but is rejected here, since IsValidWeaponFire
            // has no case for it.
            if (!IsValidWeaponFire(weaponSlot, fireKind)) { throw new ArgumentException("Fire kind does not belong to this weapon slot.", nameof(fireKind)); }
            if (!IsValidRotation(aimRotation)) { throw new ArgumentException("Aim rotation must be a finite unit quaternion.", nameof(aimRotation)); }
            using (var stream = new System.IO.MemoryStream(19))
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                // Bytes 0 to 2 hold slot, variation and fire kind, bytes 3 to 18 the x, y, z, w
                // floats little-endian, and byte 19 the alternate flag.
                writer.Write(weaponSlot); writer.Write(weaponVariation); writer.Write(fireKind);
                writer.Write(aimRotation.x); writer.Write(aimRotation.y); writer.Write(aimRotation.z);
                writer.Write(aimRotation.w);
                writer.Write(weaponAlternate);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(uint ownerPlayerId, WeaponFireEvent fire)
        {
            if (ownerPlayerId == 0) { throw new ArgumentOutOfRangeException(nameof(ownerPlayerId)); }
            if (fire == null) { throw new ArgumentNullException(nameof(fire)); }
            byte[] inner = Encode(fire.WeaponSlot, fire.WeaponVariation, fire.FireKind,
                fire.AimRotation, fire.WeaponAlternate);
            using (var stream = new System.IO.MemoryStream(4 + inner.Length))
            using (var writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                // The 20-byte inner record follows the 4-byte owner, giving the 24 bytes
                // DecodeRelay expects.
                writer.Write(inner);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(uint ownerPlayerId, byte weaponSlot, byte weaponVariation,
            byte fireKind, UnityEngine.Quaternion aimRotation, bool weaponAlternate = false)
        {
            return EncodeRelay(ownerPlayerId, new WeaponFireEvent
            {
                WeaponSlot = weaponSlot, WeaponVariation = weaponVariation,
                FireKind = fireKind, AimRotation = aimRotation,
                WeaponAlternate = weaponAlternate
            });
        }

        public static WeaponFireEvent DecodeRelay(byte[] payload)
        {
            if (payload == null || payload.Length != 24)
            { throw new System.IO.InvalidDataException("Invalid relayed weapon-fire event length."); }
            using (var stream = new System.IO.MemoryStream(payload, false))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                uint ownerPlayerId = reader.ReadUInt32();
                if (ownerPlayerId == 0) { throw new System.IO.InvalidDataException("Invalid relayed weapon-fire owner."); }
                byte[] inner = reader.ReadBytes(20);
                if (inner.Length != 20) { throw new System.IO.InvalidDataException("Truncated relayed weapon-fire event."); }
                // Decode rechecks the inner values and leaves the owner unset, so the owner read
                // above is assigned afterwards.
                var decoded = Decode(inner);
                decoded.OwnerPlayerId = ownerPlayerId;
                return decoded;
            }
        }

        public static WeaponFireEvent Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 20) { throw new System.IO.InvalidDataException("Invalid weapon-fire event length."); }
            // Values are checked on the raw bytes, so a bad slot, variation or fire kind fails
            // before the rotation is parsed.
            if (payload[0] > 5 || payload[1] > 8 || payload[2] > 9 || !IsValidWeaponFire(payload[0], payload[2])) { throw new System.IO.InvalidDataException("Invalid weapon-fire event values."); }
            using (var stream = new System.IO.MemoryStream(payload, false))
            using (var reader = new System.IO.BinaryReader(stream))
            {
                reader.ReadBytes(3);
                var rotation = new UnityEngine.Quaternion(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                if (!IsValidRotation(rotation)) { throw new System.IO.InvalidDataException("Invalid weapon-fire aim rotation."); }
                // The rotation is normalised because the check only requires a length between 0.5
                // and 1.5; WeaponAlternate comes from byte 19.
                return new WeaponFireEvent
                {
                    WeaponSlot = payload[0], WeaponVariation = payload[1], FireKind = payload[2],
                    AimRotation = NormalizeRotation(rotation), WeaponAlternate = reader.ReadBoolean()
                };
            }
        }

        /// <summary>
        /// Accepts when the angle between the rotations is within the limit, which must be 0 to 180
        /// degrees; an invalid rotation or limit gives false.
        /// </summary>
        public static bool IsPlausibleAimRotation(UnityEngine.Quaternion aimRotation,
            UnityEngine.Quaternion snapshotRotation, float maximumDifferenceDegrees = 120f)
        {
            if (!IsValidRotation(aimRotation) || !IsValidRotation(snapshotRotation) ||
                !Finite(maximumDifferenceDegrees) || maximumDifferenceDegrees < 0f ||
                maximumDifferenceDegrees > 180f)
            { return false; }
            aimRotation = NormalizeRotation(aimRotation);
            snapshotRotation = NormalizeRotation(snapshotRotation);
            // The absolute value treats q and -q, which are the same rotation, as equal, and the
            // clamp keeps Acos in its domain when rounding pushes the dot above 1.
            double dot = Math.Abs((double)aimRotation.x * snapshotRotation.x + (double)aimRotation.y * snapshotRotation.y +
                (double)aimRotation.z * snapshotRotation.z + (double)aimRotation.w * snapshotRotation.w);
            dot = Math.Min(1.0, Math.Max(0.0, dot));
            // Angle is 2·acos(dot) in degrees: dot 0.5 gives 2×60 = 120, exactly the default limit
            // and accepted; identity against (0,1,0,0) gives dot 0 and 180 degrees.
            return 2.0 * Math.Acos(dot) * (180.0 / Math.PI) <= maximumDifferenceDegrees;
        }

        private static bool IsValidRotation(UnityEngine.Quaternion value)
        {
            if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z) || !Finite(value.w)) { return false; }
            float lengthSquared = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
            // Squared length 0.25 to 2.25 means length 0.5 to 1.5, which tolerates float drift
            // while keeping NormalizeRotation away from dividing by near zero.
            return lengthSquared >= 0.25f && lengthSquared <= 2.25f;
        }

        private static UnityEngine.Quaternion NormalizeRotation(UnityEngine.Quaternion value)
        {
            float inverseLength = 1f / (float)System.Math.Sqrt(
                value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w);
            return new UnityEngine.Quaternion(
                value.x * inverseLength, value.y * inverseLength, value.z * inverseLength,
                value.w * inverseLength);
        }

        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>
    /// Each accepted fire spends one token, and tokens refill linearly at refillPerSecond up to
    /// capacity.
    /// </summary>
    public sealed class WeaponFireRateLimiter
    {
        private readonly float capacity;
        private readonly float refillPerSecond;
        private readonly Dictionary<uint, Bucket> buckets = new Dictionary<uint, Bucket>();
        private sealed class Bucket { public float Tokens; public float UpdatedAt; }

        public WeaponFireRateLimiter(float capacity = 12f, float refillPerSecond = 60f)
        {
            // A capacity below 1 could never hold a whole token, so TryAccept would always refuse.
            if (capacity < 1f || refillPerSecond <= 0f) { throw new ArgumentOutOfRangeException(); }
            this.capacity = capacity; this.refillPerSecond = refillPerSecond;
        }

        public bool TryAccept(uint playerId, float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now) || now < 0f) { return false; }
            Bucket bucket;
            if (!buckets.TryGetValue(playerId, out bucket))
            {
                // A new player starts full: with the defaults, 12 fires at one instant are
                // accepted and the 13th is refused until 1/60 s restores a token.
                bucket = new Bucket { Tokens = capacity, UpdatedAt = now };
                buckets.Add(playerId, bucket);
            }
            // An earlier timestamp adds no tokens and UpdatedAt never moves backwards, so
            // out-of-order times cannot create extra fires.
            float delta = Math.Max(0f, now - bucket.UpdatedAt);
            bucket.Tokens = Math.Min(capacity, bucket.Tokens + delta * refillPerSecond);
            bucket.UpdatedAt = Math.Max(bucket.UpdatedAt, now);
            if (bucket.Tokens < 1f) { return false; }
            bucket.Tokens -= 1f;
            return true;
        }

        public void Remove(uint playerId) { buckets.Remove(playerId); }
        public void Clear() { buckets.Clear(); }
    }
}
