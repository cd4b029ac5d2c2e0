/*
 * Encodes a scene's roster of enemy network ids with a frame number. The layout is a
 * length-prefixed scene name, a uint frame, a ushort count and four bytes per id. Both directions
 * reject an empty scene name over 128 characters, more than 4096 ids, and id 0. Decoding
 * additionally rejects duplicate ids and any byte count that does not match the declared count.
 */
using System.Collections.Generic;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    internal sealed class EnemyPresenceState
    {
        public string Scene;
        public uint Frame;
        public uint[] Ids;
    }

    internal static class EnemyPresenceCodec
    {
        /// <summary>
        /// The frame defaults to 1 when the caller does not pass one.
        /// </summary>
        internal static byte[] Encode(string scene, uint[] ids, uint frame = 1)
        {
            if (string.IsNullOrEmpty(scene) || scene.Length > 128 ||
                ids == null || ids.Length > 4096)
                throw new InvalidDataException("Invalid enemy roster.");
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(scene);
                writer.Write(frame);
                writer.Write((ushort)ids.Length);
                foreach (uint id in ids)
                {
                    // A zero id throws partway through writing, after earlier ids have already
                    // been written.
                    if (id == 0) throw new InvalidDataException("Invalid enemy id.");
                    writer.Write(id);
                }
                return stream.ToArray();
            }
        }

        internal static EnemyPresenceState Decode(byte[] payload)
        {
            // The 17000-byte cap covers 4096 ids at four bytes each plus the header.
            if (payload == null || payload.Length > 17000)
                throw new InvalidDataException("Invalid enemy roster size.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                string scene = reader.ReadString();
                uint frame = reader.ReadUInt32();
                int count = reader.ReadUInt16();
                if (string.IsNullOrEmpty(scene) || scene.Length > 128 ||
                    count > 4096 || stream.Length - stream.Position != count * 4)
                    throw new InvalidDataException("Invalid enemy roster.");
                var ids = new uint[count];
                var seen = new HashSet<uint>();
                for (int index = 0; index < count; index++)
                {
                    ids[index] = reader.ReadUInt32();
                    // HashSet.Add returns false for a repeated id, so a duplicate is rejected just
                    // as zero is.
                    if (ids[index] == 0 || !seen.Add(ids[index]))
                        throw new InvalidDataException("Invalid enemy roster id.");
                }
                return new EnemyPresenceState { Scene = scene, Frame = frame, Ids = ids };
            }
        }
    }
}
