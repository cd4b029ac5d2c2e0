/*
 * Frames voice data as fragments, each a 13-byte little-endian header followed by one slice of a
 * compressed buffer. The header holds player, sequence, flags, part index, part count and total
 * length. Encode and Decode both pass through Validate, which ties the part count, part index and
 * slice length to Total and the 960-byte chunk size.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class VoiceFragment
    {
        internal uint Player;
        internal uint Sequence;
        internal byte Flags;
        internal byte Part;
        internal byte Parts;
        internal ushort Total;
        internal byte[] Data;
    }
    internal static class VoiceCodec
    {
        internal const int Chunk = 960;
        internal const int MaxCompressed = 16 * 1024;

        /// <summary>
        /// Writes the value lowest byte first, matching GetUInt.
        /// </summary>
        private static void PutUInt(byte[] data, int at, uint value)
        {
            for (int i = 0; i < 4; i++) { data[at + i] = (byte)(value >> (8 * i)); }
        }
        private static uint GetUInt(byte[] data, int at)
        {
            return (uint)(data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24));
        }
        internal static byte[] Encode(VoiceFragment f)
        {
            Validate(f);
            byte[] packet = new byte[13 + f.Data.Length];
            PutUInt(packet, 0, f.Player); PutUInt(packet, 4, f.Sequence);
            packet[8] = f.Flags; packet[9] = f.Part; packet[10] = f.Parts;
            // Total is stored low byte first in two bytes.
            packet[11] = (byte)f.Total; packet[12] = (byte)(f.Total >> 8);
            Buffer.BlockCopy(f.Data, 0, packet, 13, f.Data.Length);
            return packet;
        }
        internal static VoiceFragment Decode(byte[] data)
        {
            // The minimum is the header plus one data byte; the maximum is the header plus one
            // full chunk.
            if (data == null || data.Length < 14 || data.Length > 13 + Chunk) { throw new InvalidDataException("Voice fragment size."); }
            VoiceFragment f = new VoiceFragment {
                Player = GetUInt(data, 0), Sequence = GetUInt(data, 4),
                Flags = data[8], Part = data[9], Parts = data[10],
                Total = (ushort)(data[11] | data[12] << 8),
                Data = new byte[data.Length - 13]
            };
            Buffer.BlockCopy(data, 13, f.Data, 0, f.Data.Length);
            Validate(f);
            return f;
        }
        private static void Validate(VoiceFragment f)
        {
            // Flags above 7 use bits outside the low three. Example: Total 2000 gives Parts (2000
            // + 959) / 960 = 3; parts 0 and 1 carry 960 bytes each and part 2 carries 2000 - 1920
            // = 80.
            if (f == null || f.Player == 0 || f.Sequence == 0 || f.Flags > 7 || f.Total == 0 || f.Total > MaxCompressed ||
                // Every non-final fragment is exactly `Chunk` so reassembly can write by offset.
                f.Parts != (f.Total + Chunk - 1) / Chunk ||
                f.Part >= f.Parts || f.Data == null ||
                f.Data.Length != Math.Min(Chunk, f.Total - f.Part * Chunk))
            {
                throw new InvalidDataException("Invalid voice fragment.");
            }
        }
    }
}
