/*
 * Encodes and decodes checkpoint request and commit events, each naming a checkpoint by hierarchy
 * path with an optional world position. The wire layout is a kind byte, a ushort path length, the
 * path bytes, a presence flag, then three floats only when the flag is set. Encode and Decode
 * share ValidatePath and ValidPosition. CheckpointSessionState keeps the last committed checkpoint
 * per scene. BeginScene clears the stored path on each load, RecordCommit stores one, and
 * TryGetForScene reads it back.
 */
using System;
using System.IO;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Networking
{
    /// <summary>
    /// This is the result of Decode. HasPosition tells an absent position apart from a real zero
    /// vector, because Position falls back to Vector3.zero when no position was sent.
    /// </summary>
    public sealed class CheckpointEventData
    {
        public CheckpointEventKind Kind { get; private set; }
        public string Path { get; private set; }
        public Vector3 Position { get; private set; }
        public bool HasPosition { get; private set; }
        internal CheckpointEventData(CheckpointEventKind kind, string path, Vector3? position)
        { Kind = kind; Path = path; HasPosition = position.HasValue; Position = position.GetValueOrDefault(); }
    }

    public static class CheckpointEventCodec
    {
        private const int MaximumPathBytes = 4096;
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);
        public static byte[] Encode(CheckpointEventKind kind, string path, Vector3? position = null)
        {
            if (kind != CheckpointEventKind.Request && kind != CheckpointEventKind.Commit) throw new ArgumentOutOfRangeException(nameof(kind));
            ValidatePath(path);
            if (position.HasValue && !ValidPosition(position.Value)) throw new ArgumentException("Invalid checkpoint position.", nameof(position));
            byte[] bytes = StrictUtf8.GetBytes(path);
            // The earlier check limits characters; this one limits encoded bytes. For example, a
            // 2000-character path of three-byte characters encodes to 6000 bytes and is refused
            // here.
            if (bytes.Length > MaximumPathBytes) throw new ArgumentOutOfRangeException(nameof(path));
            using (MemoryStream stream = new MemoryStream(bytes.Length + 2))
            using (BinaryWriter writer = new BinaryWriter(stream))
            { writer.Write((byte)kind); writer.Write((ushort)bytes.Length); writer.Write(bytes); writer.Write(position.HasValue); if (position.HasValue) { writer.Write(position.Value.x); writer.Write(position.Value.y); writer.Write(position.Value.z); } return stream.ToArray(); }
        }
        public static CheckpointEventData Decode(byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            using (MemoryStream stream = new MemoryStream(payload, false)) using (BinaryReader reader = new BinaryReader(stream))
            {
                // The minimum of 5 bytes covers the kind, the length, one path byte and the
                // presence flag.
                if (stream.Length < 5) throw new InvalidDataException("Checkpoint event is too short.");
                CheckpointEventKind kind = (CheckpointEventKind)reader.ReadByte(); ushort count = reader.ReadUInt16();
                // Requiring count + 1 remaining bytes ensures the flag byte still follows the path
                // before any string decoding happens.
                if ((kind != CheckpointEventKind.Request && kind != CheckpointEventKind.Commit) || count == 0 || count > MaximumPathBytes || stream.Length - stream.Position < count + 1)
                    throw new InvalidDataException("Invalid checkpoint event kind or length.");
                string path; try { path = StrictUtf8.GetString(reader.ReadBytes(count)); } catch (System.Text.DecoderFallbackException exception) { throw new InvalidDataException("Invalid checkpoint path encoding.", exception); }
                try { ValidatePath(path); } catch (ArgumentException exception) { throw new InvalidDataException("Invalid checkpoint path.", exception); }
                // BinaryReader treats any nonzero flag byte as true.
                Vector3? position = null; if (reader.ReadBoolean()) position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                // With the flag set, exactly 12 bytes of floats must remain. With it clear, the
                // payload must end at the flag, so any extra bytes are rejected.
                if (stream.Position != stream.Length || (position.HasValue && !ValidPosition(position.Value))) throw new InvalidDataException("Invalid checkpoint position or trailing data.");
                return new CheckpointEventData(kind, path, position);
            }
        }
        private static void ValidatePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > MaximumPathBytes) throw new ArgumentException("Checkpoint path is empty or too long.", nameof(path));
            // A segment that StableHierarchyPath cannot decode is still allowed if it parses as a
            // non-negative int, so a segment such as "3" passes on that fallback.
            foreach (string segment in path.Split('/')) if (!StableHierarchyPath.TryDecodeSegment(segment, out _, out _)) { int raw; if (!int.TryParse(segment, out raw) || raw < 0) throw new ArgumentException("Invalid checkpoint identity segment.", nameof(path)); }
        }
        /// <summary>
        /// A squared magnitude under 1e10 keeps the point within 100000 units of the origin. For
        /// example, (60000, 80000, 0) gives exactly 1e10 and is rejected.
        /// </summary>
        private static bool ValidPosition(Vector3 value) { return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z) && value.sqrMagnitude < 10000000000f; }
    }

    /// <summary>
    /// Holds at most one scene name and one checkpoint path; each new commit replaces the previous
    /// one.
    /// </summary>
    public sealed class CheckpointSessionState
    {
        private string sceneName;
        private string checkpointPath;

        public void BeginScene(string loadedSceneName)
        {
            if (string.IsNullOrWhiteSpace(loadedSceneName)) throw new ArgumentException("Scene name is required.", nameof(loadedSceneName));
            sceneName = loadedSceneName;
            // Clearing on load means a checkpoint from an earlier visit is not returned after a
            // reload. For example, RecordCommit("A", "x"), then BeginScene("A"), then
            // TryGetForScene("A") returns false.
            checkpointPath = null;
        }

        public void RecordCommit(string committedSceneName, string path)
        {
            if (string.IsNullOrWhiteSpace(committedSceneName)) throw new ArgumentException("Scene name is required.", nameof(committedSceneName));
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Checkpoint path is required.", nameof(path));
            // The committed scene overwrites the loaded one, so after a commit naming another
            // scene, TryGetForScene answers only for that scene.
            sceneName = committedSceneName;
            checkpointPath = path;
        }

        public bool TryGetForScene(string requestedSceneName, out string path)
        {
            path = null;
            // Scene names are compared ordinally, so a difference in case counts as a mismatch.
            if (string.IsNullOrWhiteSpace(requestedSceneName) || checkpointPath == null || !string.Equals(sceneName, requestedSceneName, StringComparison.Ordinal))
                return false;
            path = checkpointPath;
            return true;
        }
    }
}
