/*
 * Serializes a scene's enemy roster as a BinaryWriter length-prefixed scene string, a frame
 * number, a ushort count and that many nonzero uint ids, and parses it back under the same limits.
 */
using System.IO;
using System.Collections.Generic;
namespace ULTRAKILL.Bloodlink.Networking;
internal static class EnemyPresenceCodec
{
    internal static byte[] Encode(string scene, uint[] ids, uint frame = 1)
    {
        // The caps of 128 scene characters and 4096 ids keep a roster under Decode's 17000-byte
        // limit, since 4096 ids alone take 16384 bytes.
        if (string.IsNullOrEmpty(scene) || scene.Length > 128 || ids == null || ids.Length > 4096) throw new InvalidDataException("Invalid enemy roster.");
        using var stream = new MemoryStream(); using var writer = new BinaryWriter(stream); writer.Write(scene); writer.Write(frame); writer.Write((ushort)ids.Length); foreach (uint id in ids) { if (id == 0) throw new InvalidDataException("Invalid enemy id."); writer.Write(id); } return stream.ToArray();
    }
    internal static EnemyPresenceState Decode(byte[] payload)
    {
        if (payload == null || payload.Length > 17000) throw new InvalidDataException("Invalid enemy roster size.");
        // Exactly count*4 bytes must remain after the header, so both truncated and padded rosters
        // are rejected.
        using var stream = new MemoryStream(payload, false); using var reader = new BinaryReader(stream); string scene = reader.ReadString(); uint frame = reader.ReadUInt32(); ushort count = reader.ReadUInt16(); if (string.IsNullOrEmpty(scene) || scene.Length > 128 || count > 4096 || stream.Length - stream.Position != count * 4) throw new InvalidDataException("Invalid enemy roster.");
        // The set rejects a repeated id as well as a zero id.
        uint[] ids = new uint[count]; var seen = new HashSet<uint>(); for (int i = 0; i < count; i++) { ids[i] = reader.ReadUInt32(); if (ids[i] == 0 || !seen.Add(ids[i])) throw new InvalidDataException("Invalid enemy roster id."); }
        return new EnemyPresenceState { Scene = scene, Frame = frame, Ids = ids };
    }
}
