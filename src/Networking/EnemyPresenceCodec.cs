/*
 * Carries a per-scene roster of enemy ids. Encode writes the scene name as a length-prefixed
 * string, then a frame number, a ushort count and one 4-byte id per entry. Decode reads the same
 * order back into an EnemyPresenceState after checking bounds. Decode also rejects duplicate ids,
 * which Encode does not check.
 */
using System.Collections.Generic;
using System.IO;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Decoded roster, with ids that Decode has found nonzero and unique.
    /// </summary>
    internal sealed class EnemyPresenceState
    {
        public string Scene;
        public uint Frame;
        public uint[] Ids;
    }

    internal static class EnemyPresenceCodec
    {
        internal static byte[] Encode(string scene, uint[] ids, uint frame = 1U)
        {
            // A limit of 4096 ids keeps the count within the ushort written below.
            if (string.IsNullOrEmpty(scene) || scene.Length > 128 || ids == null || ids.Length > 4096)
                throw new InvalidDataException("Invalid enemy roster.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(scene);
                writer.Write(frame);
                writer.Write((ushort)ids.Length);
                foreach (uint id in ids)
                {
                    if (id == 0U)
                        throw new InvalidDataException("Invalid enemy id.");
                    writer.Write(id);
                }
                return stream.ToArray();
            }
        }

        internal static EnemyPresenceState Decode(byte[] payload)
        {
            // 4096 ids take 16384 bytes, so 17000 leaves room for the scene string, frame and
            // count while capping input before parsing.
            if (payload == null || payload.Length > 17000)
                throw new InvalidDataException("Invalid enemy roster size.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string scene = reader.ReadString();
                uint frame = reader.ReadUInt32();
                ushort count = reader.ReadUInt16();
                // The bytes left must be exactly four per id; for example, a count of 3 needs 12
                // bytes remaining, so trailing or missing data throws before the array is
                // allocated.
                if (string.IsNullOrEmpty(scene) || scene.Length > 128 || count > 4096
                    || stream.Length - stream.Position != count * 4)
                    throw new InvalidDataException("Invalid enemy roster.");
                uint[] ids = new uint[count];
                // HashSet.Add returns false for an id already present, which is how repeats are
                // caught.
                var seen = new HashSet<uint>();
                for (int index = 0; index < count; index++)
                {
                    ids[index] = reader.ReadUInt32();
                    if (ids[index] == 0U || !seen.Add(ids[index]))
                        throw new InvalidDataException("Invalid enemy roster id.");
                }
                return new EnemyPresenceState { Scene = scene, Frame = frame, Ids = ids };
            }
        }
    }
}
