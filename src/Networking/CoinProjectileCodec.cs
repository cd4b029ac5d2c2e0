/*
 * Serializes coin projectile launches in two forms: a launch request with no owner, and a relay
 * prefixed with a nonzero owner id. Both payloads have fixed lengths. Decoding checks the exact
 * length first, then reads the fields in the order WriteState wrote them. It then rejects trailing
 * data and reruns Validate, rethrowing its range failures as InvalidDataException.
 * CoinProjectilePolicy combines a decoded launch with a player snapshot, using IsLaunchNearPlayer
 * and checks from other policies, to decide whether to accept it.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// OwnerPlayerId is 0 for decoded launch requests and nonzero for decoded relays.
    /// </summary>
    public sealed class CoinProjectileEvent
    {
        public uint OwnerPlayerId;
        public byte WeaponVariation;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public Vector3 Gravity;
        public Vector3 AngularVelocity;
    }

    public static class CoinProjectileCodec
    {
        /// <summary>
        /// 65 bytes: the variation byte plus 16 floats, for position (3), rotation (4), velocity
        /// (3), gravity (3) and angular velocity (3).
        /// </summary>
        private const int LaunchPayloadLength = sizeof(byte) + 16 * sizeof(float);
        /// <summary>
        /// 69 bytes: the 4-byte owner id in front of the launch layout.
        /// </summary>
        private const int RelayPayloadLength = sizeof(uint) + LaunchPayloadLength;

        public static byte[] EncodeLaunchRequest(CoinProjectileEvent value)
        {
            Validate(value);
            using (MemoryStream stream = new MemoryStream(LaunchPayloadLength)) using (BinaryWriter writer = new BinaryWriter(stream))
            { writer.Write(value.WeaponVariation); WriteState(writer, value); return stream.ToArray(); }
        }
        public static byte[] EncodeRelay(uint ownerPlayerId, CoinProjectileEvent value)
        {
            if (ownerPlayerId == 0) throw new ArgumentOutOfRangeException(nameof(ownerPlayerId));
            Validate(value);
            using (MemoryStream stream = new MemoryStream(RelayPayloadLength)) using (BinaryWriter writer = new BinaryWriter(stream))
            { writer.Write(ownerPlayerId); writer.Write(value.WeaponVariation); WriteState(writer, value); return stream.ToArray(); }
        }
        /// <summary>
        /// The launch payload has no owner field, so decoded requests carry owner 0.
        /// </summary>
        public static CoinProjectileEvent DecodeLaunchRequest(byte[] payload)
        {
            if (payload == null || payload.Length != LaunchPayloadLength) throw new InvalidDataException("Invalid coin launch request length.");
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream))
                return ReadState(reader, 0, reader.ReadByte());
        }
        public static CoinProjectileEvent DecodeRelay(byte[] payload)
        {
            if (payload == null || payload.Length != RelayPayloadLength) throw new InvalidDataException("Invalid coin relay length.");
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream))
            { uint owner = reader.ReadUInt32(); if (owner == 0) throw new InvalidDataException("Invalid coin owner."); return ReadState(reader, owner, reader.ReadByte()); }
        }
        public static bool IsLaunchNearPlayer(CoinProjectileEvent value, Vector3 playerPosition, float maximumDistance = 4f)
        {
            // Bad inputs return false instead of throwing, so the policy check simply fails.
            if (value == null || !Finite(playerPosition) || !Finite(maximumDistance) || maximumDistance < 0f) return false;
            // Comparing squared distances avoids a square root. With the default of 4 the limit is
            // 16, so a coin 3 units away (9) passes and one 5 units away (25) does not.
            return (value.Position - playerPosition).sqrMagnitude <= maximumDistance * maximumDistance;
        }
        private static void WriteState(BinaryWriter writer, CoinProjectileEvent value)
        {
            WriteVector(writer, value.Position); writer.Write(value.Rotation.x); writer.Write(value.Rotation.y); writer.Write(value.Rotation.z); writer.Write(value.Rotation.w);
            WriteVector(writer, value.Velocity); WriteVector(writer, value.Gravity); WriteVector(writer, value.AngularVelocity);
        }
        private static CoinProjectileEvent ReadState(BinaryReader reader, uint owner, byte variation)
        {
            CoinProjectileEvent value = new CoinProjectileEvent { OwnerPlayerId = owner, WeaponVariation = variation, Position = ReadVector(reader), Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()), Velocity = ReadVector(reader), Gravity = ReadVector(reader), AngularVelocity = ReadVector(reader) };
            // The exact-length checks in the callers already fix the size, so this test is a
            // second guard against trailing data.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing coin projectile data.");
            try { Validate(value); }
            catch (ArgumentException exception) { throw new InvalidDataException("Invalid coin projectile values.", exception); }
            return value;
        }
        private static void Validate(CoinProjectileEvent value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Variations 0 to 8 are accepted.
            if (value.WeaponVariation > 8) throw new ArgumentOutOfRangeException(nameof(value), "Invalid coin weapon variation.");
            // Bounds as squared magnitudes: position within 100000 of the origin; rotation norm
            // between 0.5 and 1.5, so near-unit quaternions pass; speed up to 2000; gravity
            // between 1 and 20, so zero gravity fails; angular speed up to 500. For example,
            // gravity (0, -9.81, 0) has a squared magnitude of about 96.2 and passes.
            if (!Finite(value.Position) || value.Position.sqrMagnitude > 10000000000f || !Finite(value.Rotation) ||
                value.Rotation.x * value.Rotation.x + value.Rotation.y * value.Rotation.y + value.Rotation.z * value.Rotation.z + value.Rotation.w * value.Rotation.w < 0.25f ||
                value.Rotation.x * value.Rotation.x + value.Rotation.y * value.Rotation.y + value.Rotation.z * value.Rotation.z + value.Rotation.w * value.Rotation.w > 2.25f ||
                !Finite(value.Velocity) || value.Velocity.sqrMagnitude > 4000000f || !Finite(value.Gravity) || value.Gravity.sqrMagnitude < 1f || value.Gravity.sqrMagnitude > 400f || !Finite(value.AngularVelocity) || value.AngularVelocity.sqrMagnitude > 250000f)
                throw new ArgumentOutOfRangeException(nameof(value), "Coin projectile state is outside supported bounds.");
        }
        private static void WriteVector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(Quaternion value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
    public static class CoinProjectilePolicy
    {
        /// <summary>
        /// Every condition must hold. The player must not be dead, and must hold slot 1 with the
        /// same variation as the launch, unlocked per WeaponInventoryPolicy. "Revolver" must be
        /// selected per DamageRequestPolicy. The launch point must be within the default 4 units.
        /// The launch rotation must pass WeaponFireCodec.IsPlausibleAimRotation against the view
        /// rotation with a limit of 120.
        /// </summary>
        public static bool IsAuthorizedLaunch(PlayerSnapshot player, CoinProjectileEvent launch)
        {
            if (player == null || launch == null || (player.MovementFlags & PlayerMovementFlags.Dead) != 0 || player.WeaponSlot != 1 || player.WeaponVariation != launch.WeaponVariation ||
                !WeaponInventoryPolicy.IsUnlocked(player.WeaponInventoryMask, 1, player.WeaponVariation) ||
                !DamageRequestPolicy.IsSelectedWeapon("Revolver", player.WeaponName) ||
                !CoinProjectileCodec.IsLaunchNearPlayer(launch, player.Position) ||
                !WeaponFireCodec.IsPlausibleAimRotation(launch.Rotation, player.ViewRotation, 120f)) return false;
            return true;
        }
    }
}
