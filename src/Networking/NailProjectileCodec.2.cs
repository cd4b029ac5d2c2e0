/*
 * Packs nail projectile launches into fixed-size little-endian payloads and unpacks them, and
 * decides whether a reported launch fits the sender's snapshot. A client's launch request carries
 * weapon variation, visual kind and motion state. The relay form puts a nonzero owner id in front
 * of the same fields. Both decoders demand an exact length and run the same bounds check as the
 * encoders, so a decoded event always passes Validate. NailProjectilePolicy joins this codec with
 * the weapon, inventory and aim checks in other classes.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Authoritative nail launches and exact remote projectile state.</summary>
    public static class NailProjectileCodec
    {
        /// <summary>
        /// 2 bytes (variation, visual kind) plus 64 bytes of state from WriteState: position 12,
        /// rotation 16, then velocity, gravity and angular velocity at 12 each.
        /// </summary>
        private const int LaunchPayloadLength = 66;
        /// <summary>
        /// The launch layout with a 4-byte owner id in front: 4 + 66 = 70.
        /// </summary>
        private const int RelayPayloadLength = 70;

        public static byte[] EncodeLaunchRequest(NailProjectileEvent value)
        {
            // Validation runs before writing, so an out-of-range event throws
            // ArgumentOutOfRangeException and no bytes are produced.
            Validate(value);
            using (MemoryStream stream = new MemoryStream(LaunchPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(value.WeaponVariation);
                writer.Write(value.VisualKind);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeRelay(uint ownerPlayerId, NailProjectileEvent value)
        {
            // Zero is refused here and by DecodeRelay, and DecodeLaunchRequest puts 0 in as the
            // owner, so 0 means a request with no owner yet.
            if (ownerPlayerId == 0) throw new ArgumentOutOfRangeException("ownerPlayerId");
            Validate(value);
            using (MemoryStream stream = new MemoryStream(RelayPayloadLength))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(ownerPlayerId);
                writer.Write(value.WeaponVariation);
                writer.Write(value.VisualKind);
                WriteState(writer, value);
                return stream.ToArray();
            }
        }

        public static NailProjectileEvent DecodeLaunchRequest(byte[] payload)
        {
            // Any other length is refused before reading, so the reads below cannot run out of
            // data.
            if (payload == null || payload.Length != LaunchPayloadLength) throw new InvalidDataException("Invalid nail projectile launch request length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
                return ReadState(reader, 0, reader.ReadByte(), reader.ReadByte());
        }

        public static NailProjectileEvent DecodeRelay(byte[] payload)
        {
            if (payload == null || payload.Length != RelayPayloadLength) throw new InvalidDataException("Invalid nail projectile relay length.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint owner = reader.ReadUInt32();
                // Rejected so a relay cannot decode into the ownerless form used for launch
                // requests.
                if (owner == 0) throw new InvalidDataException("Invalid nail projectile owner.");
                return ReadState(reader, owner, reader.ReadByte(), reader.ReadByte());
            }
        }

        public static bool IsLaunchNearPlayer(NailProjectileEvent value, Vector3 playerPosition, float maximumDistance = 6f)
        {
            // Null events, non-finite inputs and negative distances all give false rather than an
            // exception.
            if (value == null || !Finite(playerPosition) || !Finite(maximumDistance) || maximumDistance < 0f) return false;
            float dx = value.Position.x-playerPosition.x, dy = value.Position.y-playerPosition.y, dz = value.Position.z-playerPosition.z;
            // Squared distances avoid a square root. Example: an offset of (3, 4, 0) gives 25,
            // which is within the default 6 (36).
            return dx*dx + dy*dy + dz*dz <= maximumDistance*maximumDistance;
        }

        private static void WriteState(BinaryWriter writer, NailProjectileEvent value)
        {
            WriteVector(writer, value.Position);
            // Quaternion components are written raw in x, y, z, w order; ReadState reads them back
            // in that order.
            writer.Write(value.Rotation.x); writer.Write(value.Rotation.y); writer.Write(value.Rotation.z); writer.Write(value.Rotation.w);
            WriteVector(writer, value.Velocity); WriteVector(writer, value.Gravity); WriteVector(writer, value.AngularVelocity);
        }

        private static NailProjectileEvent ReadState(BinaryReader reader, uint owner, byte variation, byte visualKind)
        {
            NailProjectileEvent value = new NailProjectileEvent
            {
                OwnerPlayerId = owner, WeaponVariation = variation, VisualKind = visualKind, Position = ReadVector(reader),
                Rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                Velocity = ReadVector(reader), Gravity = ReadVector(reader), AngularVelocity = ReadVector(reader)
            };
            // Unreachable when the decoders' exact-length checks pass, but it keeps ReadState
            // strict if called on a longer stream.
            if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing nail projectile data.");
            // The ArgumentException from Validate is rethrown as InvalidDataException, so bad
            // values reach decoder callers as data errors and not as argument errors.
            try { Validate(value); } catch (ArgumentException ex) { throw new InvalidDataException("Invalid nail projectile values.", ex); }
            return value;
        }

        private static void Validate(NailProjectileEvent value)
        {
            if (value == null) throw new ArgumentNullException("value");
            double rotationLength = Math.Sqrt(value.Rotation.x*value.Rotation.x + value.Rotation.y*value.Rotation.y + value.Rotation.z*value.Rotation.z + value.Rotation.w*value.Rotation.w);
            // Limits: variation at most 8, visual kind at most 3, position within 100000 of the
            // origin, rotation length 0.5 to 1.5, speed 1 to 500, gravity magnitude at most 20,
            // angular velocity magnitude at most 1000. A zero velocity is refused.
            if (value.WeaponVariation > 8 || value.VisualKind > 3 || !Finite(value.Position) || value.Position.sqrMagnitude > 10000000000f ||
                !Finite(value.Rotation) || rotationLength < .5 || rotationLength > 1.5 || !Finite(value.Velocity) || value.Velocity.sqrMagnitude < 1f || value.Velocity.sqrMagnitude > 250000f ||
                !Finite(value.Gravity) || value.Gravity.sqrMagnitude > 400f || !Finite(value.AngularVelocity) || value.AngularVelocity.sqrMagnitude > 1000000f)
                throw new ArgumentOutOfRangeException("value", "Nail projectile state is outside supported bounds.");
        }

        private static void WriteVector(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static Vector3 ReadVector(BinaryReader reader) { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool Finite(Quaternion value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    public static class NailProjectilePolicy
    {
        /// <summary>Validates that an authoritative relay would print a legitimate remote-owned projectile.</summary>
        public static bool IsAuthorizedLaunch(PlayerSnapshot player, NailProjectileEvent launch)
        {
            // Refuses the launch if MovementFlags bit value 4 is set, if the active slot is not 3,
            // or if the variation differs from the snapshot. It also refuses when that variation
            // is not unlocked, when the selected weapon is not "Nailgun", or when the launch point
            // is more than 6 units from the player.
            if (player == null || launch == null || (player.MovementFlags & 4) != 0 || player.WeaponSlot != 3 ||
                player.WeaponVariation != launch.WeaponVariation || !WeaponInventoryPolicy.IsUnlocked(player.WeaponInventoryMask, 3, player.WeaponVariation) ||
                !DamageRequestPolicy.IsSelectedWeapon("Nailgun", player.WeaponName) || !NailProjectileCodec.IsLaunchNearPlayer(launch, player.Position)) return false;
            // Passed as the allowed error between the projectile rotation and the player's view
            // rotation.
            const float maximumAngularError = 155f;
            return WeaponFireCodec.IsPlausibleAimRotation(launch.Rotation, player.ViewRotation, maximumAngularError);
        }
    }
}
