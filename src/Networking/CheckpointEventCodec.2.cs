/*
 * Encodes checkpoint events of kind Request or Commit as binary payloads and decodes them back
 * into CheckpointEventData. A payload holds the kind byte, a two-byte path length, the UTF-8 path,
 * a presence flag and, when the flag is set, three floats for a position. Encode and Decode share
 * ValidatePath and ValidPosition, so anything Encode refuses is also refused on arrival, there as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// Decoded event; Position is Vector3.zero when no position was sent, so HasPosition must be
    /// checked before using it.
    /// </summary>
    public sealed class CheckpointEventData
    {
        public CheckpointEventKind Kind { get; private set; }
        public string Path { get; private set; }
        public Vector3 Position { get; private set; }
        public bool HasPosition { get; private set; }
        internal CheckpointEventData(CheckpointEventKind kind, string path, Vector3? position)
        {
            Kind = kind;
            Path = path;
            HasPosition = position.HasValue;
            Position = position.GetValueOrDefault();
        }
    }

    public static class CheckpointEventCodec
    {
        /// <summary>
        /// Limit on the path, checked as characters in ValidatePath and again as UTF-8 bytes in
        /// Encode.
        /// </summary>
        private const int MaximumPathBytes = 4096;
        private static readonly UTF8Encoding StrictUtf8 =
            new UTF8Encoding(false, true);

        public static byte[] Encode(CheckpointEventKind kind, string path, Vector3? position = null)
        {
            // Any other enum value is refused, matching Decode, which accepts only these two
            // kinds.
            if (kind != CheckpointEventKind.Request && kind != CheckpointEventKind.Commit)
                throw new ArgumentOutOfRangeException("kind");
            ValidatePath(path);
            if (position.HasValue && !ValidPosition(position.Value))
                throw new ArgumentException("Invalid checkpoint position.", "position");
            byte[] pathBytes = StrictUtf8.GetBytes(path);
            if (pathBytes.Length > MaximumPathBytes)
                throw new ArgumentOutOfRangeException("path");
            // Layout example: path "3/5" with a position gives 1 + 2 + 3 + 1 + 12 = 19 bytes;
            // without one, 7 bytes.
            using (MemoryStream stream = new MemoryStream(pathBytes.Length + 2))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)kind);
                writer.Write((ushort)pathBytes.Length);
                writer.Write(pathBytes);
                // The presence flag is one byte; BinaryReader.ReadBoolean on the decoding side
                // treats any nonzero byte as true.
                writer.Write(position.HasValue);
                if (position.HasValue)
                {
                    writer.Write(position.Value.x);
                    writer.Write(position.Value.y);
                    writer.Write(position.Value.z);
                }
                return stream.ToArray();
            }
        }

        public static CheckpointEventData Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException("payload");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Smallest framing is kind, length and presence flag with an empty path, which the
                // checks below then refuse anyway.
                if (stream.Length < 1 + 2 + 1)
                    throw new InvalidDataException("Checkpoint event is too short.");
                CheckpointEventKind kind = (CheckpointEventKind)reader.ReadByte();
                ushort byteCount = reader.ReadUInt16();
                // Remaining bytes must cover the path plus the presence flag; the position floats
                // are checked only after they are read.
                if ((kind != CheckpointEventKind.Request &&
                    kind != CheckpointEventKind.Commit) || byteCount == 0 ||
                    byteCount > MaximumPathBytes || stream.Length - stream.Position < byteCount + 1)
                    throw new InvalidDataException("Invalid checkpoint event kind or length.");
                string path;
                try
                {
                    path = StrictUtf8.GetString(reader.ReadBytes(byteCount));
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidDataException("Invalid checkpoint path encoding.", exception);
                }
                try
                {
                    ValidatePath(path);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException("Invalid checkpoint path.", exception);
                }
                Vector3? position = null;
                bool hasPosition = reader.ReadBoolean();
                if (hasPosition)
                {
                    // With the flag set and fewer than 12 bytes left, ReadSingle throws
                    // EndOfStreamException.
                    position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                }
                // Trailing bytes after the last field are refused, as are positions that fail
                // ValidPosition.
                if (stream.Position != stream.Length || (position.HasValue && !ValidPosition(position.Value)))
                    throw new InvalidDataException("Invalid checkpoint position or trailing data.");
                return new CheckpointEventData(kind, path, position);
            }
        }

        private static void ValidatePath(string path)
        {
            if (String.IsNullOrEmpty(path) || path.Length > MaximumPathBytes)
                throw new ArgumentException("Checkpoint path is empty or too long.", "path");
            // Each segment passes if TryDecodeSegment accepts it or if it parses as a non-negative
            // Int32, so "0" and "17" pass while "-1" fails.
            foreach (string segment in path.Split('/'))
            {
                string name;
                int sibling;
                if (StableHierarchyPath.TryDecodeSegment(segment, out name, out sibling))
                    continue;
                int index;
                if (!Int32.TryParse(segment, out index) || index < 0)
                    throw new ArgumentException("Invalid checkpoint identity segment.", "path");
            }
        }

        private static bool ValidPosition(Vector3 value)
        {
            // Every component must be finite and the squared length below 1e10, keeping the
            // position within 100000 units of the origin.
            return !Single.IsNaN(value.x) && !Single.IsInfinity(value.x) &&
                !Single.IsNaN(value.y) && !Single.IsInfinity(value.y) &&
                !Single.IsNaN(value.z) && !Single.IsInfinity(value.z) &&
                value.sqrMagnitude < 1e10f;
        }
    }
}
