/*
 * Sends a player ID with a Steam ID as 12 bytes. Decode requires a nonzero player ID and accepts
 * either 0 or a SteamID64 for an individual account.
 */
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal static class PlayerProfileCodec
    {
        internal static byte[] Encode(uint playerId, ulong steamId)
        {
            using (MemoryStream memory = new MemoryStream(sizeof(uint) + sizeof(ulong)))
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write(playerId);
                writer.Write(steamId);
                return memory.ToArray();
            }
        }

        internal static void Decode(byte[] payload, out uint playerId, out ulong steamId)
        {
            if (payload == null || payload.Length != sizeof(uint) + sizeof(ulong))
                throw new InvalidDataException("Invalid player profile length.");
            playerId = System.BitConverter.ToUInt32(payload, 0);
            steamId = System.BitConverter.ToUInt64(payload, 4);
            if (playerId == 0) throw new InvalidDataException("Invalid profile owner.");
            // For a nonzero ID, the top byte (universe) must be 1 and bits 52 to 55 (account type)
            // must be 1, which marks an individual account in the public universe.
            if (steamId != 0 && ((steamId >> 56) != 0x01UL || ((steamId >> 52) & 0x0FUL) != 0x01UL))
                throw new InvalidDataException("Invalid Steam individual account.");
        }
    }
}
