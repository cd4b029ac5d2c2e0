/*
 * Wraps a typed, sequenced payload in a fixed 16-byte header and parses such frames back. Encode
 * writes magic, protocol version, type, world epoch, sequence and payload length in that order,
 * little-endian as BinaryWriter writes them, then the payload. Decode reads the same fields in the
 * same order and throws InvalidDataException before building a message if the magic, version, type
 * or length is wrong. The public constructor stamps CurrentProtocolVersion, while Decode passes
 * the version it read to the private constructor only after checking that it equals the current
 * one.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>Versioned binary frame.</summary>
    public sealed class NetworkMessage
    {
        public const byte CurrentProtocolVersion = 99;
        /// <summary>
        /// Sum of the header fields: 4 magic + 1 version + 1 type + 2 epoch + 4 sequence + 4 length
        /// = 16.
        /// </summary>
        public const int HeaderLength = 16;
        /// <summary>
        /// 1,048,576 bytes, checked both by the constructor and by Decode.
        /// </summary>
        public const int MaximumPayloadLength = 1024 * 1024;
        private const uint Magic = 0x4B4C4242u;

        public byte ProtocolVersion { get; }
        public MessageType Type { get; }
        public uint Sequence { get; }
        public ushort WorldEpoch { get; }
        public byte[] Payload { get; }

        public NetworkMessage(
            MessageType type,
            uint sequence,
            byte[] payload,
            ushort worldEpoch = 0)
            : this(CurrentProtocolVersion, type, sequence, payload, worldEpoch)
        {
        }

        private NetworkMessage(
            byte protocolVersion,
            MessageType type,
            uint sequence,
            byte[] payload,
            ushort worldEpoch)
        {
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            // The payload is stored as given and not copied, so later changes the caller makes to
            // the array show up in Payload and in Encode.
            if (payload.Length > MaximumPayloadLength)
                throw new ArgumentOutOfRangeException(nameof(payload));
            ProtocolVersion = protocolVersion;
            Type = type;
            Sequence = sequence;
            WorldEpoch = worldEpoch;
            Payload = payload;
        }

        public byte[] Encode()
        {
            using MemoryStream stream = new(HeaderLength + Payload.Length);
            using BinaryWriter writer = new(stream);
            writer.Write(Magic);
            writer.Write(ProtocolVersion);
            writer.Write((byte)Type);
            writer.Write(WorldEpoch);
            writer.Write(Sequence);
            writer.Write((uint)Payload.Length);
            writer.Write(Payload);
            return stream.ToArray();
        }

        public static NetworkMessage Decode(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            // Ensures the fixed header reads below cannot run past the end; a frame of exactly 16
            // bytes carries an empty payload.
            if (data.Length < HeaderLength)
                throw new InvalidDataException("Packet is shorter than the protocol header.");

            using MemoryStream input = new(data, false);
            using BinaryReader reader = new(input);
            if (reader.ReadUInt32() != Magic)
                throw new InvalidDataException("Invalid Bloodlink packet magic.");
            byte version = reader.ReadByte();
            if (version != CurrentProtocolVersion)
                throw new InvalidDataException("Unsupported Bloodlink protocol version.");
            MessageType type = (MessageType)reader.ReadByte();
            // The byte is cast before this check, so any value can reach it; values that are not
            // named MessageType members are refused.
            if (!Enum.IsDefined(typeof(MessageType), type))
                throw new InvalidDataException("Unknown Bloodlink message type.");
            ushort worldEpoch = reader.ReadUInt16();
            uint sequence = reader.ReadUInt32();
            uint length = reader.ReadUInt32();
            // The declared length must match the bytes actually left, so both truncated frames and
            // frames with trailing data fail; for example, a 20-byte frame must declare 4. The cap
            // check also keeps the int cast below in range.
            if (length > MaximumPayloadLength ||
                length != data.Length - HeaderLength)
                throw new InvalidDataException("Invalid Bloodlink payload length.");
            byte[] payload = reader.ReadBytes((int)length);
            return new NetworkMessage(version, type, sequence, payload, worldEpoch);
        }
    }
}
