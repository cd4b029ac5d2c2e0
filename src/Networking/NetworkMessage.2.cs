/*
 * Wraps every datagram in a 16-byte header: a magic number, protocol version, message type, two
 * reserved bytes, sequence and payload length, followed by the payload. Decode refuses a wrong
 * magic number, any version other than the current one, an undefined type or a length that does
 * not match. PlayerSnapshot holds one player's pose, weapon, inventory, health, colours and
 * animator state. Its encoder truncates names, and its decoder range-checks each field and refuses
 * trailing bytes. DiscoveredLobby is a plain record whose setters are open only inside the
 * assembly.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Compact application datagram.</summary>
    public sealed class NetworkMessage
    {
        /// <summary>
        /// Decode accepts only this exact value, so peers on different versions cannot read each
        /// other's packets.
        /// </summary>
        public const byte CurrentProtocolVersion = 58;
        /// <summary>
        /// Magic 4 + version 1 + type 1 + reserved 2 + sequence 4 + payload length 4 = 16 bytes.
        /// </summary>
        public const int HeaderLength = 16;
        /// <summary>
        /// One mebibyte, checked both when a message is built and when a length is read from a
        /// packet.
        /// </summary>
        public const int MaximumPayloadLength = 1024 * 1024;
        private const uint Magic = 0x4B4C4242;

        public byte ProtocolVersion { get; }
        public MessageType Type { get; }
        public uint Sequence { get; }
        public byte[] Payload { get; }

        public NetworkMessage(MessageType type, uint sequence, byte[] payload)
            : this(CurrentProtocolVersion, type, sequence, payload)
        {
        }

        /// <summary>
        /// The payload array is stored as given, with no copy, so changes the caller makes later
        /// show up in Payload and Encode.
        /// </summary>
        private NetworkMessage(byte protocolVersion, MessageType type, uint sequence, byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length > MaximumPayloadLength) throw new ArgumentOutOfRangeException(nameof(payload));
            ProtocolVersion = protocolVersion;
            Type = type;
            Sequence = sequence;
            Payload = payload;
        }

        public byte[] Encode()
        {
            using (MemoryStream stream = new MemoryStream(HeaderLength + Payload.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(ProtocolVersion);
                writer.Write((byte)Type);
                // Two reserved bytes that Decode reads and ignores, which keeps sequence and
                // length at fixed offsets.
                writer.Write((ushort)0);
                writer.Write(Sequence);
                writer.Write((uint)Payload.Length);
                writer.Write(Payload);
                return stream.ToArray();
            }
        }

        public static NetworkMessage Decode(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < HeaderLength) throw new InvalidDataException("Packet is shorter than the protocol header.");

            using (MemoryStream stream = new MemoryStream(data, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadUInt32() != Magic) throw new InvalidDataException("Invalid Bloodlink packet magic.");
                byte version = reader.ReadByte();
                if (version != CurrentProtocolVersion) throw new InvalidDataException("Unsupported Bloodlink protocol version.");
                byte rawType = reader.ReadByte();
                if (!Enum.IsDefined(typeof(MessageType), (MessageType)rawType)) throw new InvalidDataException("Unknown Bloodlink message type.");
                // Skips the reserved field without checking its value.
                reader.ReadUInt16();
                uint sequence = reader.ReadUInt32();
                uint payloadLength = reader.ReadUInt32();
                // The declared length must equal exactly the bytes after the header, so truncated
                // or padded packets are refused. Example: a 40-byte packet must declare 24.
                if (payloadLength > MaximumPayloadLength || payloadLength != data.Length - HeaderLength) throw new InvalidDataException("Invalid Bloodlink payload length.");
                byte[] payload = reader.ReadBytes((int)payloadLength);
                return new NetworkMessage(version, (MessageType)rawType, sequence, payload);
            }
        }
    }

    /// <summary>
    /// One player's state as sent on the wire. The defaults are identity rotations, 100 health,
    /// tick 1 and default colours, so a new snapshot passes Decode's checks once PlayerId is set.
    /// </summary>
    public sealed class PlayerSnapshot
    {
        public uint PlayerId;
        public string PlayerName;
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Quaternion ViewRotation = Quaternion.identity;
        public Vector3 Velocity;
        /// <summary>
        /// Decode refuses values with any of the top four bits (0xF0) set; bit value 4 blocks nail
        /// launches in NailProjectilePolicy.
        /// </summary>
        public byte MovementFlags;
        public byte WeaponSlot;
        public byte WeaponVariation;
        public bool WeaponAlternate;
        public string WeaponName;
        /// <summary>
        /// Decode passes this to WeaponInventoryPolicy.IsValidMask, and NailProjectilePolicy reads
        /// slot and variation unlock state from it.
        /// </summary>
        public ulong WeaponInventoryMask;
        public ushort Health = 100;
        public uint Tick = 1;
        public uint PrimaryColor = 0xCC2F3D;
        public uint SecondaryColor = 0x30343B;
        public uint LightColor = 0x75D9FF;
        public byte GlowIntensity = 96;
        public int AnimatorStateHash;
        public float AnimatorNormalizedTime;

        internal byte[] Encode()
        {
            // A null name is sent as "Player", and both strings are cut to at most 48 UTF-8 bytes
            // so each length fits the byte prefix and Decode's limit.
            byte[] nameBytes = EncodeBoundedUtf8(PlayerName ?? "Player", 48);
            using (MemoryStream stream = new MemoryStream(64 + nameBytes.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(PlayerId);
                writer.Write((byte)nameBytes.Length);
                writer.Write(nameBytes);
                WriteVector(writer, Position);
                writer.Write(Rotation.x); writer.Write(Rotation.y); writer.Write(Rotation.z); writer.Write(Rotation.w);
                writer.Write(ViewRotation.x); writer.Write(ViewRotation.y); writer.Write(ViewRotation.z); writer.Write(ViewRotation.w);
                WriteVector(writer, Velocity);
                writer.Write(MovementFlags);
                writer.Write(WeaponSlot);
                writer.Write(WeaponVariation);
                writer.Write(Health);
                writer.Write(Tick);
                byte[] weaponNameBytes = EncodeBoundedUtf8(WeaponName ?? string.Empty, 48);
                writer.Write((byte)weaponNameBytes.Length);
                writer.Write(weaponNameBytes);
                writer.Write(WeaponInventoryMask);
                writer.Write(PrimaryColor); writer.Write(SecondaryColor); writer.Write(LightColor); writer.Write(GlowIntensity);
                // Field order here must match Decode exactly; WeaponAlternate is the last byte,
                // which is why Decode checks for trailing data after reading it.
                writer.Write(AnimatorStateHash); writer.Write(AnimatorNormalizedTime); writer.Write(WeaponAlternate);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// No byte-order mark, and invalid byte sequences throw DecoderFallbackException, which
        /// Decode turns into InvalidDataException.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// A member-by-member copy of every field; strings are shared and the vector and quaternion
        /// structs are copied by value.
        /// </summary>
        internal PlayerSnapshot Clone()
        {
            return new PlayerSnapshot
            {
                PlayerId = PlayerId, PlayerName = PlayerName, Position = Position, Rotation = Rotation, ViewRotation = ViewRotation,
                Velocity = Velocity, MovementFlags = MovementFlags, WeaponSlot = WeaponSlot, WeaponVariation = WeaponVariation,
                WeaponAlternate = WeaponAlternate, WeaponName = WeaponName, WeaponInventoryMask = WeaponInventoryMask, Health = Health,
                Tick = Tick, PrimaryColor = PrimaryColor, SecondaryColor = SecondaryColor, LightColor = LightColor,
                GlowIntensity = GlowIntensity, AnimatorStateHash = AnimatorStateHash, AnimatorNormalizedTime = AnimatorNormalizedTime
            };
        }

        internal static PlayerSnapshot Decode(byte[] payload)
        {
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                uint playerId = reader.ReadUInt32();
                byte nameLength = reader.ReadByte();
                // Refuses a name length over 48 or a remainder smaller than the name plus the
                // summed fixed-field sizes; if data still runs out later, BinaryReader throws
                // EndOfStreamException.
                if (nameLength > 48 || stream.Length - stream.Position < nameLength + 12 + 16 + 16 + 12 + 3 + 1 + 2 + 8 + 4 + 21)
                    throw new InvalidDataException("Invalid player snapshot length.");
                string name;
                try { name = StrictUtf8.GetString(reader.ReadBytes(nameLength)); }
                catch (DecoderFallbackException exception) { throw new InvalidDataException("Player snapshot contains invalid UTF-8 player name.", exception); }
                Vector3 position = ReadVector(reader);
                Quaternion rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Quaternion viewRotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                Vector3 velocity = ReadVector(reader);
                byte flags = reader.ReadByte(), slot = reader.ReadByte(), variation = reader.ReadByte();
                ushort health = reader.ReadUInt16();
                uint tick = reader.ReadUInt32();
                byte weaponNameLength = reader.ReadByte();
                // The same bound check for the weapon name against the bytes left for it and the
                // fields after it.
                if (weaponNameLength > 48 || stream.Length - stream.Position < weaponNameLength + 8 + 13) throw new InvalidDataException("Invalid player weapon inventory length.");
                string weaponName;
                try { weaponName = StrictUtf8.GetString(reader.ReadBytes(weaponNameLength)); }
                catch (DecoderFallbackException exception) { throw new InvalidDataException("Player snapshot contains invalid UTF-8 weapon name.", exception); }
                ulong weaponInventoryMask = reader.ReadUInt64();
                if (!WeaponInventoryPolicy.IsValidMask(weaponInventoryMask))
                    throw new InvalidDataException("Player snapshot contains weapon inventory bits outside its slot layout.");
                uint primaryColor = reader.ReadUInt32(), secondaryColor = reader.ReadUInt32(), lightColor = reader.ReadUInt32();
                byte glowIntensity = reader.ReadByte();
                int animatorStateHash = reader.ReadInt32();
                float animatorNormalizedTime = reader.ReadSingle();
                bool weaponAlternate = reader.ReadBoolean();
                // A payload longer than the fields read is refused, not ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing bytes in player snapshot.");
                // PlayerId and tick must be nonzero, and only the low four flag bits may be set.
                // Position must be within 100000 of the origin and speed at most 10000. Rotation
                // squared length must be 0.01 to 4, so the length is 0.1 to 2. Health must be at
                // most 200, and each colour must fit in 24 bits.
                if (playerId == 0 || tick == 0 || (flags & 0xF0) != 0 || !IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z) ||
                    !IsFinite(velocity.x) || !IsFinite(velocity.y) || !IsFinite(velocity.z) ||
                    !IsFinite(rotation.x) || !IsFinite(rotation.y) || !IsFinite(rotation.z) || !IsFinite(rotation.w) ||
                    !IsFinite(viewRotation.x) || !IsFinite(viewRotation.y) || !IsFinite(viewRotation.z) || !IsFinite(viewRotation.w) ||
                    position.sqrMagnitude > 10000000000f || velocity.sqrMagnitude > 100000000f || rotation.x*rotation.x + rotation.y*rotation.y + rotation.z*rotation.z + rotation.w*rotation.w < .01f ||
                    rotation.x*rotation.x + rotation.y*rotation.y + rotation.z*rotation.z + rotation.w*rotation.w > 4f ||
                    health > 200 || primaryColor > 0xFFFFFF || secondaryColor > 0xFFFFFF || lightColor > 0xFFFFFF)
                    throw new InvalidDataException("Player snapshot contains invalid state values (tick=" + tick + ", flags=" + flags + ", health=" + health +
                        ", position=" + position + ", velocity=" + velocity + ", rotation=" + rotation + ", view=" + viewRotation +
                        ", inventory=0x" + weaponInventoryMask.ToString("X") + ", colors=" + primaryColor + "/" + secondaryColor + "/" + lightColor + ").");
                // Same 0.01 to 4 squared-length window as the body rotation.
                float viewLength = viewRotation.x*viewRotation.x + viewRotation.y*viewRotation.y + viewRotation.z*viewRotation.z + viewRotation.w*viewRotation.w;
                if (viewLength < .01f || viewLength > 4f) throw new InvalidDataException("Invalid player view rotation.");
                // Must be finite and in [0, 1); exactly 1 is refused.
                if (!IsFinite(animatorNormalizedTime) || animatorNormalizedTime < 0f || animatorNormalizedTime >= 1f) throw new InvalidDataException("Invalid player animator normalized time.");
                return new PlayerSnapshot
                {
                    PlayerId = playerId, PlayerName = name, Position = position, Rotation = rotation, ViewRotation = viewRotation, Velocity = velocity,
                    MovementFlags = flags, WeaponSlot = slot, WeaponVariation = variation, WeaponAlternate = weaponAlternate, WeaponName = weaponName,
                    WeaponInventoryMask = weaponInventoryMask, Health = health, Tick = tick, PrimaryColor = primaryColor,
                    SecondaryColor = secondaryColor, LightColor = lightColor, GlowIntensity = glowIntensity,
                    AnimatorStateHash = animatorStateHash, AnimatorNormalizedTime = animatorNormalizedTime
                };
            }
        }

        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Fills a buffer of maximumBytes and trims it to the bytes written. Example: a
        /// 60-character ASCII name gives 48 bytes, and an empty string gives an empty array.
        /// </summary>
        private static byte[] EncodeBoundedUtf8(string value, int maximumBytes)
        {
            char[] chars = value.ToCharArray();
            byte[] bytes = new byte[maximumBytes];
            Encoder encoder = Encoding.UTF8.GetEncoder();
            // Convert stops when the output buffer is full and writes whole characters only; the
            // completion flag and character count are discarded, so overflow silently truncates.
            encoder.Convert(chars, 0, chars.Length, bytes, 0, bytes.Length, true, out _, out int bytesUsed, out _);
            if (bytesUsed != bytes.Length) Array.Resize(ref bytes, bytesUsed);
            return bytes;
        }

        private static void WriteVector(BinaryWriter writer, Vector3 value)
        {
            writer.Write(value.x); writer.Write(value.y); writer.Write(value.z);
        }

        private static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }

    /// <summary>Presentation data for one discovered lobby.</summary>
    public sealed class DiscoveredLobby
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly fills in lobby entries; other code
        /// can only read them.
        /// </summary>
        public string Name { get; internal set; }
        public string HostName { get; internal set; }
        public int PlayerCount { get; internal set; }
        public int MaxPlayers { get; internal set; }
        public bool RequiresPassword { get; internal set; }
        public string Address { get; internal set; }
        public int Port { get; internal set; }
        public DateTime LastSeenUtc { get; internal set; }
    }
}
