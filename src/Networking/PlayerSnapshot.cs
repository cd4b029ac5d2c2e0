/*
 * Holds one player's replicated state and converts it to and from a little-endian binary payload.
 * Encode writes the fields in a fixed order and Decode reads them back in exactly that order, so
 * adding, removing or moving a field means changing both together. Decode checks lengths, strict
 * UTF-8 names, the weapon inventory mask, and the finiteness and ranges of position, velocity,
 * rotations, health, colours and animator time, throwing InvalidDataException when a check fails.
 * Clone gives a field-for-field copy that can be changed without touching the original.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Player state snapshot.</summary>
    [Serializable]
    public sealed class PlayerSnapshot
    {
        // Reject malformed wire names instead of silently repairing them into
        // collision-prone replacement characters.
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        /// <summary>
        /// Must be non-zero before encoding, because Decode refuses a snapshot whose id is 0.
        /// </summary>
        public uint PlayerId;
        public string PlayerName;
        public Vector3 Position;
        /// <summary>
        /// Defaults to identity, whose squared magnitude of 1 lies inside the 0.01 to 4 band that
        /// Decode requires.
        /// </summary>
        public Quaternion Rotation = Quaternion.identity;
        public Quaternion ViewRotation = Quaternion.identity;
        public Vector3 Velocity;
        public byte MovementFlags;
        public byte WeaponSlot;
        public byte WeaponVariation;
        /// <summary>True when the visible weapon uses its alternate model.</summary>
        public bool WeaponAlternate;
        /// <summary>
        /// Like PlayerName, cut to at most 48 UTF-8 bytes on encode; null is sent as an empty name.
        /// </summary>
        public string WeaponName;
        /// <summary>
        /// Decode accepts it only when WeaponInventoryPolicy.IsValidMask passes.
        /// </summary>
        public ulong WeaponInventoryMask;
        /// <summary>
        /// Decode accepts at most 200.
        /// </summary>
        public ushort Health = 100;
        /// <summary>
        /// Starts at 1 because Decode rejects tick 0.
        /// </summary>
        public uint Tick = 1;
        /// <summary>
        /// Colours travel as 32-bit words, but Decode accepts only values up to 0xFFFFFF, so just
        /// the low 24 bits may be set.
        /// </summary>
        public uint PrimaryColor = PlayerAppearanceColor.DefaultPrimary;
        public uint SecondaryColor = PlayerAppearanceColor.DefaultSecondary;
        public uint LightColor = PlayerAppearanceColor.DefaultLight;
        public byte GlowIntensity = PlayerAppearanceColor.DefaultGlow;
        public int AnimatorStateHash;
        /// <summary>
        /// Must be finite and in [0, 1) to survive Decode; 1.0 itself is refused.
        /// </summary>
        public float AnimatorNormalizedTime;

        internal byte[] Encode()
        {
            // Null names are sent as "Player", and the result never exceeds 48 bytes, so its
            // length fits the single prefix byte written next.
            byte[] name = EncodeBoundedUtf8(PlayerName ?? "Player", 48);
            using MemoryStream stream = new(64 + name.Length);
            using BinaryWriter writer = new(stream);
            writer.Write(PlayerId);
            writer.Write((byte)name.Length);
            writer.Write(name);
            // Position, rotation, view rotation and velocity go out as raw floats, 12 + 16 + 16 +
            // 12 bytes, in the order Decode reads them.
            WriteVector(writer, Position);
            writer.Write(Rotation.x);
            writer.Write(Rotation.y);
            writer.Write(Rotation.z);
            writer.Write(Rotation.w);
            writer.Write(ViewRotation.x);
            writer.Write(ViewRotation.y);
            writer.Write(ViewRotation.z);
            writer.Write(ViewRotation.w);
            WriteVector(writer, Velocity);
            writer.Write(MovementFlags);
            writer.Write(WeaponSlot);
            writer.Write(WeaponVariation);
            writer.Write(Health);
            writer.Write(Tick);
            byte[] weaponName = EncodeBoundedUtf8(WeaponName ?? string.Empty, 48);
            writer.Write((byte)weaponName.Length);
            writer.Write(weaponName);
            writer.Write(WeaponInventoryMask);
            writer.Write(PrimaryColor);
            writer.Write(SecondaryColor);
            writer.Write(LightColor);
            writer.Write(GlowIntensity);
            writer.Write(AnimatorStateHash);
            writer.Write(AnimatorNormalizedTime);
            // Written last, matching the final read in Decode.
            writer.Write(WeaponAlternate);
            // The payload is 101 bytes plus the two name byte counts; for example, names of 6 and
            // 0 bytes give 107 bytes.
            return stream.ToArray();
        }

        internal PlayerSnapshot Clone()
        {
            // Vector3 and Quaternion are structs and are copied by value; the strings are
            // immutable, so sharing them does not tie the copy to the original.
            return new PlayerSnapshot
            {
                PlayerId = PlayerId,
                PlayerName = PlayerName,
                Position = Position,
                Rotation = Rotation,
                ViewRotation = ViewRotation,
                Velocity = Velocity,
                MovementFlags = MovementFlags,
                WeaponSlot = WeaponSlot,
                WeaponVariation = WeaponVariation,
                WeaponAlternate = WeaponAlternate,
                WeaponName = WeaponName,
                WeaponInventoryMask = WeaponInventoryMask,
                Health = Health,
                Tick = Tick,
                PrimaryColor = PrimaryColor,
                SecondaryColor = SecondaryColor,
                LightColor = LightColor,
                GlowIntensity = GlowIntensity,
                AnimatorStateHash = AnimatorStateHash,
                AnimatorNormalizedTime = AnimatorNormalizedTime
            };
        }

        internal static PlayerSnapshot Decode(byte[] payload)
        {
            using MemoryStream input = new(payload, false);
            using BinaryReader reader = new(input);
            // Sums to 95 bytes; together with the name length it is compared against the bytes
            // left after the id and the name-length byte have been read.
            const int minimumLength = 12 +
                (sizeof(float) * 4) +
                (sizeof(float) * 4) +
                12 +
                3 +
                sizeof(byte) +
                sizeof(ushort) +
                sizeof(ulong) +
                sizeof(uint) +
                21;

            uint playerId = reader.ReadUInt32();
            byte nameLength = reader.ReadByte();
            // A name length above 48 cannot come from Encode and is refused outright.
            if (nameLength > 48 ||
                input.Length - input.Position < nameLength + minimumLength)
                throw new InvalidDataException("Invalid player snapshot length.");
            string name;
            try
            {
                // The strict encoder throws on malformed bytes; wrapping that exception reports a
                // bad name as InvalidDataException, the same type the other checks here throw.
                name = StrictUtf8.GetString(reader.ReadBytes(nameLength));
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(
                    "Player snapshot contains invalid UTF-8 player name.",
                    exception);
            }
            Vector3 position = ReadVector(reader);
            Quaternion rotation = new(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
            Quaternion viewRotation = new(
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle());
            Vector3 velocity = ReadVector(reader);
            byte movementFlags = reader.ReadByte();
            byte weaponSlot = reader.ReadByte();
            byte weaponVariation = reader.ReadByte();
            ushort health = reader.ReadUInt16();
            uint tick = reader.ReadUInt32();
            byte weaponNameLength = reader.ReadByte();
            // Second length check after the variable-length name: the weapon name, the inventory
            // mask and the following 13 bytes must still be present.
            if (weaponNameLength > 48 ||
                input.Length - input.Position < weaponNameLength + sizeof(ulong) + (sizeof(uint) * 3 + 1))
                throw new InvalidDataException("Invalid player weapon inventory length.");
            string weaponName;
            try
            {
                weaponName = StrictUtf8.GetString(reader.ReadBytes(weaponNameLength));
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException(
                    "Player snapshot contains invalid UTF-8 weapon name.",
                    exception);
            }
            ulong weaponInventoryMask = reader.ReadUInt64();
            // Validated before the remaining fields are read, so a bad mask stops decoding at this
            // point.
            if (!WeaponInventoryPolicy.IsValidMask(weaponInventoryMask))
                throw new InvalidDataException(
                    "Player snapshot contains weapon inventory bits outside its slot layout.");
            uint primaryColor = reader.ReadUInt32();
            uint secondaryColor = reader.ReadUInt32();
            uint lightColor = reader.ReadUInt32();
            byte glow = reader.ReadByte();
            int animatorStateHash = reader.ReadInt32();
            float animatorNormalizedTime = reader.ReadSingle();
            bool weaponAlternate = reader.ReadBoolean();
            // Reject extensions and trailing bytes before acceptance. Silently
            // accepting unknown data would extend the wire contract without a
            // protocol-version review.
            if (input.Position != input.Length)
                throw new InvalidDataException("Trailing bytes in player snapshot.");
            // Range rules: non-zero id and tick, only the low four movement-flag bits set, every
            // vector and rotation component finite, position within 100,000 units of the origin
            // (squared 1e10), speed at most 10,000 (squared 1e8), and a rotation squared magnitude
            // between 0.01 and 4, so it need not be exactly unit length. Health must be at most
            // 200 and colours must fit in 24 bits. The message lists the offending values to help
            // diagnosis.
            if (playerId == 0 ||
                tick == 0 ||
                (movementFlags & 0xF0) != 0 ||
                !IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z) ||
                !IsFinite(velocity.x) || !IsFinite(velocity.y) || !IsFinite(velocity.z) ||
                !IsFinite(rotation.x) || !IsFinite(rotation.y) || !IsFinite(rotation.z) || !IsFinite(rotation.w) ||
                !IsFinite(viewRotation.x) || !IsFinite(viewRotation.y) ||
                !IsFinite(viewRotation.z) || !IsFinite(viewRotation.w) ||
                // Overflow to +Infinity has squared magnitude infinity and is
                // rejected here too.
                position.sqrMagnitude > 10_000_000_000.0f ||
                velocity.sqrMagnitude > 100_000_000.0f ||
                (rotation.x * rotation.x + rotation.y * rotation.y +
                 rotation.z * rotation.z + rotation.w * rotation.w) < 0.01f ||
                (rotation.x * rotation.x + rotation.y * rotation.y +
                 rotation.z * rotation.z + rotation.w * rotation.w) > 4.0f ||
                health > 200 ||
                primaryColor > 0xFFFFFF ||
                secondaryColor > 0xFFFFFF ||
                lightColor > 0xFFFFFF)
                throw new InvalidDataException(
                    "Player snapshot contains invalid state values " +
                    "(tick=" + tick +
                    ", flags=" + movementFlags +
                    ", health=" + health +
                    ", position=" + position +
                    ", velocity=" + velocity +
                    ", rotation=" + rotation +
                    ", view=" + viewRotation +
                    ", inventory=0x" + weaponInventoryMask.ToString("X") +
                    ", colors=" + primaryColor + "/" + secondaryColor + "/" + lightColor + ").");
            // The view rotation gets the same 0.01 to 4 squared-magnitude band as the body
            // rotation, but with its own error message; for example, an all-zero quaternion has
            // squared magnitude 0 and is refused.
            float viewMagnitudeSquared = viewRotation.x * viewRotation.x + viewRotation.y * viewRotation.y +
                viewRotation.z * viewRotation.z + viewRotation.w * viewRotation.w;
            if (viewMagnitudeSquared < 0.01f ||
                viewMagnitudeSquared > 4.0f)
                throw new InvalidDataException("Invalid player view rotation.");
            // The finite check comes first because comparisons with NaN are always false and would
            // let NaN through the range tests.
            if (!IsFinite(animatorNormalizedTime) ||
                animatorNormalizedTime < 0.0f ||
                animatorNormalizedTime >= 1.0f)
                throw new InvalidDataException("Invalid player animator normalized time.");
            // Built only after every check has passed, so a partly valid payload never yields a
            // snapshot.
            return new PlayerSnapshot
            {
                PlayerId = playerId,
                PlayerName = name,
                Position = position,
                Rotation = rotation,
                ViewRotation = viewRotation,
                Velocity = velocity,
                MovementFlags = movementFlags,
                WeaponSlot = weaponSlot,
                WeaponVariation = weaponVariation,
                WeaponAlternate = weaponAlternate,
                WeaponName = weaponName,
                WeaponInventoryMask = weaponInventoryMask,
                Health = health,
                Tick = tick,
                PrimaryColor = primaryColor,
                SecondaryColor = secondaryColor,
                LightColor = lightColor,
                GlowIntensity = glow,
                AnimatorStateHash = animatorStateHash,
                AnimatorNormalizedTime = animatorNormalizedTime
            };
        }

        /// <summary>
        /// Treats NaN and both infinities as non-finite.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Encodes into a fixed buffer of maximumBytes. Convert stops when the buffer is full, so
        /// longer text is cut short, and the buffer is then shrunk to the bytes actually written.
        /// For example, a 60-byte name with a 48-byte limit yields at most 48 bytes, and an empty
        /// string yields an empty array.
        /// </summary>
        private static byte[] EncodeBoundedUtf8(string value, int maximumBytes)
        {
            char[] characters = value.ToCharArray();
            byte[] buffer = new byte[maximumBytes];
            Encoding.UTF8.GetEncoder().Convert(
                characters,
                0,
                characters.Length,
                buffer,
                0,
                buffer.Length,
                true,
                out _,
                out int encodedBytes,
                out _);
            if (encodedBytes != buffer.Length)
                Array.Resize(ref buffer, encodedBytes);
            return buffer;
        }

        /// <summary>
        /// Writes x, y, z as three floats, the order ReadVector expects.
        /// </summary>
        private static void WriteVector(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        /// <summary>
        /// Reads three floats as x, y, z, mirroring WriteVector.
        /// </summary>
        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
