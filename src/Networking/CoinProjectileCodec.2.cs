/*
 * Serializes a coin projectile's launch physics into fixed-size payloads in two forms: a 65-byte
 * launch request without an owner, and a 69-byte relay that prefixes a 32-bit owner id. Both
 * encoders and both decoders run the same range checks through Validate. The decoders rethrow
 * range failures as InvalidDataException, so malformed input surfaces as one exception type.
 * CoinProjectilePolicy combines a decoded launch with the sender's player snapshot. It requires
 * the revolver slot, a matching unlocked variation, a launch point within 4 units of the player
 * and a plausible aim.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>The bounded physics state of a coin projectile.</summary>
    public sealed class CoinProjectileEvent
    {
        /// <summary>
        /// Zero after DecodeLaunchRequest; only the relay form carries an owner.
        /// </summary>
        public uint OwnerPlayerId;
        public byte WeaponVariation;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public Vector3 Gravity;
        public Vector3 AngularVelocity;
    }

    /// <summary>Serializes and validates a coin's replayable launch state.</summary>
    public static class CoinProjectileCodec
    {
        /// <summary>
        /// 1 variation byte + 16 floats × 4 bytes (position 3, rotation 4, velocity 3, gravity 3,
        /// angular velocity 3) = 65; the relay adds a 4-byte owner for 69.
        /// </summary>
        private const int LaunchPayloadLength = 65;
        private const int RelayPayloadLength = 69;

        public static byte[] EncodeLaunchRequest(CoinProjectileEvent value)
        {
            Validate(value);
            using (MemoryStream stream = new MemoryStream(LaunchPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.WeaponVariation);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(uint ownerPlayerId, CoinProjectileEvent value)
        {
            // Zero is refused here and again by DecodeRelay, so a relayed coin always names an
            // owner.
            if (ownerPlayerId == 0)
                throw new ArgumentOutOfRangeException("ownerPlayerId");
            Validate(value);
            using (MemoryStream stream = new MemoryStream(RelayPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                writer.Write(value.WeaponVariation);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        public static CoinProjectileEvent DecodeLaunchRequest(byte[] payload)
        {
            if (payload == null || payload.Length != LaunchPayloadLength)
                throw new InvalidDataException("Invalid coin launch request length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
                return ReadState(reader, 0, reader.ReadByte());
        }

        public static CoinProjectileEvent DecodeRelay(byte[] payload)
        {
            if (payload == null || payload.Length != RelayPayloadLength)
                throw new InvalidDataException("Invalid coin relay length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                if (owner == 0)
                    throw new InvalidDataException("Invalid coin owner.");
                return ReadState(reader, owner, reader.ReadByte());
            }
        }

        /// <summary>
        /// Compares squared distances to avoid a square root: with the default 4 units, a launch 3
        /// units away (9 ≤ 16) passes and one 5 units away (25) fails. Bad input returns false
        /// rather than throwing.
        /// </summary>
        public static bool IsLaunchNearPlayer(CoinProjectileEvent value, Vector3 playerPosition,
            float maximumDistance = 4f)
        {
            if (value == null || !Finite(playerPosition) || !Finite(maximumDistance)
                || maximumDistance < 0f)
                return false;
            return (value.Position - playerPosition).sqrMagnitude <= maximumDistance * maximumDistance;
        }

        private static void WriteState(BinaryWriter writer, CoinProjectileEvent value)
        {
            WriteVector(writer, value.Position);
            writer.Write(value.Rotation.x); writer.Write(value.Rotation.y);
            writer.Write(value.Rotation.z); writer.Write(value.Rotation.w);
            WriteVector(writer, value.Velocity);
            WriteVector(writer, value.Gravity);
            WriteVector(writer, value.AngularVelocity);
        }

        private static CoinProjectileEvent ReadState(BinaryReader reader,
            uint owner, byte variation)
        {
            CoinProjectileEvent value = new CoinProjectileEvent {
                OwnerPlayerId = owner,
                WeaponVariation = variation,
                Position = ReadVector(reader),
                Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle()),
                Velocity = ReadVector(reader), Gravity = ReadVector(reader),
                AngularVelocity = ReadVector(reader)
            };
            // Payload lengths are already exact, so this check catches the field layout drifting
            // away from the length constants.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
                throw new InvalidDataException("Trailing coin projectile data.");
            // ArgumentOutOfRangeException derives from ArgumentException, so range failures are
            // rethrown as data errors with the original kept as the inner exception.
            try { Validate(value); }
            catch (ArgumentException exception)
            { throw new InvalidDataException("Invalid coin projectile values.", exception); }
            return value;
        }

        private static void Validate(CoinProjectileEvent value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // Variations 0 through 8 are accepted.
            if (value.WeaponVariation > 8)
                throw new ArgumentOutOfRangeException("value", "Invalid coin weapon variation.");
            // Limits expressed as magnitudes: position within 100000 units of the origin,
            // quaternion length 0.5 to 1.5 (squared norm .25 to 2.25), speed at most 2000, gravity
            // magnitude 1 to 20 so it is never zero, and angular speed at most 500.
            if (!Finite(value.Position) || value.Position.sqrMagnitude > 10000000000f
                || !Finite(value.Rotation) || value.Rotation.x * value.Rotation.x
                    + value.Rotation.y * value.Rotation.y + value.Rotation.z * value.Rotation.z
                    + value.Rotation.w * value.Rotation.w < .25f
                || value.Rotation.x * value.Rotation.x + value.Rotation.y * value.Rotation.y
                    + value.Rotation.z * value.Rotation.z + value.Rotation.w * value.Rotation.w > 2.25f
                || !Finite(value.Velocity) || value.Velocity.sqrMagnitude > 4000000f
                || !Finite(value.Gravity) || value.Gravity.sqrMagnitude < 1f
                || value.Gravity.sqrMagnitude > 400f || !Finite(value.AngularVelocity)
                || value.AngularVelocity.sqrMagnitude > 250000f)
                throw new ArgumentOutOfRangeException("value",
                    "Coin projectile state is outside supported bounds.");
        }

        private static void WriteVector(BinaryWriter writer, Vector3 value)
        { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }

        private static Vector3 ReadVector(BinaryReader reader)
        { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }

        private static bool Finite(Vector3 value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(Quaternion value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
        /// <summary>
        /// Shared finiteness test; a NaN or infinite component in any vector or quaternion fails
        /// validation.
        /// </summary>
        private static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    /// <summary>Host-authoritative validation for coin launch consistency.</summary>
    public static class CoinProjectilePolicy
    {
        /// <summary>
        /// Returns false rather than throwing, so the host can simply drop a launch it does not
        /// accept. Every condition must hold. Movement flag value 4 must be clear and the weapon
        /// slot must be 1. The snapshot's variation must equal the launch's and be unlocked for
        /// slot 1. The selected weapon must be named exactly Revolver after normalization. The
        /// launch point must be near the player, and its rotation within the 120 tolerance of the
        /// player's view.
        /// </summary>
        public static bool IsAuthorizedLaunch(PlayerSnapshot player,
            CoinProjectileEvent launch)
        {
            if (player == null || launch == null
                || (player.MovementFlags & 4) != 0
                || player.WeaponSlot != 1
                || player.WeaponVariation != launch.WeaponVariation
                || !WeaponInventoryPolicy.IsUnlocked(
                    player.WeaponInventoryMask, 1, player.WeaponVariation)
                || !DamageRequestPolicy.IsSelectedWeapon("Revolver", player.WeaponName)
                || !CoinProjectileCodec.IsLaunchNearPlayer(launch, player.Position)
                || !WeaponFireCodec.IsPlausibleAimRotation(
                    launch.Rotation, player.ViewRotation, 120f))
                return false;
            return true;
        }
    }
}
