/*
 * Packs a nonzero player id into five bytes: the id in little-endian order, then a version byte of
 * 1. Decode accepts only that exact length and version, and rejects id 0.
 */
using System;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Versioned native contact-impact payload.
    /// </summary>
    internal static class EnemyContactImpactCodec
    {
        internal static byte[] Encode(uint player)
        {
            if (player == 0)
            {
                throw new ArgumentOutOfRangeException("player");
            }
            return new byte[] { (byte)player, (byte)(player >> 8),
                (byte)(player >> 16), (byte)(player >> 24), 1 };
        }

        internal static uint Decode(byte[] payload)
        {
            if (payload == null || payload.Length != 5 || payload[4] != 1)
            {
                throw new InvalidDataException("Invalid native contact impact.");
            }
            // The bytes are assembled as an int and then cast back to uint, which keeps ids above
            // int.MaxValue intact.
            int player = payload[0] | (payload[1] << 8) | (payload[2] << 16) |
                (payload[3] << 24);
            if (player == 0) throw new InvalidDataException("Invalid contact victim.");
            return (uint)player;
        }
    }
}
