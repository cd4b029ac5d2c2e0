/*
 * Records replay captures to disk and reads them back. The game loop hands snapshots and
 * serializer delegates to ReplayFrameWriter, which queues them in a bounded queue. Its background
 * thread turns each snapshot into JSON, gzips it and appends a frame record of time, optional
 * keyframe flag, length and bytes. The same thread also writes the latest metadata document and
 * queued mesh files, then writes a ".ready" marker once closing finishes without error.
 * ReplayFileReader indexes those frame headers when it opens and decompresses single frames on
 * demand, and ReplayRecordingProbe inspects only the first frame. The remaining helpers gate
 * formats, define the JSON contract, encode HUD values and decide when capture may run.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Replays
{
    /// <summary>
    /// Pure predicates with no Unity state, so they can be evaluated anywhere.
    /// </summary>
    internal static class ReplayCapturePolicy
    {
        /// <summary>
        /// The prefix check ignores case and includes the trailing space. "Level 1-1" passes, while
        /// "Intermission1", null and "" fail.
        /// </summary>
        internal static bool IsPlayableScene(string scene) =>
            !string.IsNullOrEmpty(scene) && scene.StartsWith("Level ", StringComparison.OrdinalIgnoreCase);

        /// <summary>A replay timeline never includes the load itself.</summary>
        internal static bool CanCapture(bool enabled, bool connected, bool snapshotsReady, bool hasPlayer,
            bool blocked, bool pendingScene, string scene) =>
            enabled && connected && snapshotsReady && hasPlayer && !blocked && !pendingScene && IsPlayableScene(scene);
    }

    /// <summary>
    /// The constructor scans the whole file once, skipping payloads and keeping each frame's header
    /// offset, time and keyframe flag. The file stays open until Dispose. ReadJson moves the one
    /// shared stream position, so one instance serves one caller at a time.
    /// </summary>
    internal sealed class ReplayFileReader : IDisposable
    {
        /// <summary>
        /// Times, Keyframes and offsets are parallel lists, and index i refers to the same frame in
        /// all three.
        /// </summary>
        internal List<float> Times { get; } = new List<float>();
        internal List<bool> Keyframes { get; } = new List<bool>();
        /// <summary>
        /// This caps one compressed frame and is also enforced by ReplayRecordingProbe.
        /// </summary>
        internal const int MaxFrameBytes = 64 * 1024 * 1024;
        private readonly BinaryReader reader;
        private readonly List<long> offsets = new List<long>();

        /// <summary>
        /// format chooses the header layout. Below 6 there is no keyframe byte, and it must equal
        /// the format later passed to ReadJson.
        /// </summary>
        internal ReplayFileReader(string path, int format)
        {
            reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read));
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    // This stores the header start, not the payload start, because ReadJson
                    // re-reads the header to learn the length.
                    long offset = reader.BaseStream.Position;
                    var time = reader.ReadSingle();
                    // Short-circuit evaluation skips ReadBoolean for old formats, so every old
                    // frame counts as a keyframe.
                    var key = format < 6 || reader.ReadBoolean();
                    var length = reader.ReadInt32();
                    // Strictly increasing times keep BinarySearch in FindInterval valid. For
                    // example, 0.5 followed by 0.5 is rejected.
                    if (float.IsNaN(time) || float.IsInfinity(time) || time < 0 ||
                        (Times.Count > 0 && time <= Times[Times.Count - 1]))
                        throw new InvalidDataException("Replay timestamps must be finite and strictly increasing.");
                    // The length must be at least 1 and fit in the bytes left after the header, so
                    // the Seek below never passes the end of the file.
                    if (length < 1 || length > MaxFrameBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
                        throw new InvalidDataException("Replay frame is truncated or exceeds its size limit.");
                    // This bounds the index at two million entries regardless of file size.
                    if (offsets.Count >= 2000000) throw new InvalidDataException("Replay has too many samples.");
                    offsets.Add(offset);
                    Times.Add(time);
                    Keyframes.Add(key);
                    reader.BaseStream.Seek(length, SeekOrigin.Current);
                }
                // Two samples are the minimum because FindInterval always returns an interval from
                // i to i+1.
                if (Times.Count < 2) throw new InvalidDataException("Replay needs at least two complete samples.");
                // Later frames may be non-full, but playback needs a complete frame to start from.
                if (!Keyframes[0]) throw new InvalidDataException("Replay starts without a complete keyframe.");
            }
            catch (EndOfStreamException ex)
            {
                // The constructor failed, so the caller never receives an instance to dispose. The
                // stream is closed here before rethrowing.
                reader.Dispose();
                throw new InvalidDataException("Replay frame header is truncated.", ex);
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns i with Times[i] &lt;= time &lt; Times[i+1], clamped to 0..Count-2. With Times
        /// {0,1,2}: 1.5 gives BinarySearch -3, then ~(-3)-1 = 1. The value 1 matches exactly and
        /// gives 1. The value 5 gives ~3-1 = 2, clamped to 1. The value -1 gives -1, clamped to 0.
        /// </summary>
        internal int FindInterval(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) throw new ArgumentOutOfRangeException(nameof(time));
            var index = Times.BinarySearch(time);
            if (index < 0) index = ~index - 1;
            return Math.Max(0, Math.Min(index, Times.Count - 2));
        }

        /// <summary>
        /// Seeks to the stored header, skips time and flag, reads the payload, gunzips it in 16 KiB
        /// blocks and decodes UTF-8.
        /// </summary>
        internal string ReadJson(int index, int format)
        {
            if (index < 0 || index >= offsets.Count) throw new ArgumentOutOfRangeException(nameof(index));
            reader.BaseStream.Position = offsets[index];
            reader.ReadSingle();
            if (format >= 6) reader.ReadBoolean();
            var length = reader.ReadInt32();
            var data = reader.ReadBytes(length);
            // A short read surfaces as InvalidDataException instead of handing truncated gzip data
            // to the decoder.
            if (data.Length != length) throw new InvalidDataException("Replay changed while reading a sample.");
            using (var stream = new GZipStream(new MemoryStream(data, false), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[16384];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, which bounds decompressed output at 64 MiB
                    // even when a small payload expands greatly.
                    if (ms.Length + n > 64 * 1024 * 1024) throw new InvalidDataException("Decompressed replay sample is too large.");
                    ms.Write(buffer, 0, n);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public void Dispose() => reader.Dispose();
    }

    /// <summary>The replay file contract. Recording, stats, metadata and playback
    /// share one gate so a format change cannot leave stale files accepted.</summary>
    internal static class ReplayFormat
    {
        /// <summary>
        /// Files from format 2 up to this value are accepted by Validate.
        /// </summary>
        internal const int Current = 9;

        /// <summary>
        /// Both checks throw InvalidDataException. The protocol number must fit a byte, 0 through
        /// 255.
        /// </summary>
        internal static void Validate(int format, int recordedNetworkProtocol)
        {
            if (format < 2 || format > Current)
                throw new InvalidDataException(
                    "Unsupported replay file format " + format + ". This build reads formats 2 through " + Current + ".");
            if (recordedNetworkProtocol < 0 || recordedNetworkProtocol > 255)
                throw new InvalidDataException("Invalid network-protocol metadata in replay file.");
        }
    }

    /// <summary>Frames are serialized, gzipped and written on a worker thread.
    /// A bounded queue prevents runaway memory.</summary>
    internal sealed class ReplayFrameWriter : IDisposable
    {
        /// <summary>
        /// One queued frame. Serialize runs later on the writer thread, so the snapshot must not
        /// change after it is handed to TryWrite.
        /// </summary>
        private sealed class Chunk
        {
            internal float Time;
            internal object Snapshot;
            internal Func<object, string> Serialize;
            internal bool Full;
        }
        /// <summary>
        /// One pending mesh file. Bytes is the caller's estimate, held in the pending totals until
        /// the write attempt ends.
        /// </summary>
        private sealed class Asset
        {
            internal string Name;
            internal object Snapshot;
            internal Func<object, string> Serialize;
            internal long Bytes;
        }

        /// <summary>
        /// Capacity 4 means TryAdd fails at once while four frames wait, rather than blocking the
        /// game loop.
        /// </summary>
        private readonly BlockingCollection<Chunk> queue = new BlockingCollection<Chunk>(4);
        private readonly ConcurrentQueue<Asset> assets = new ConcurrentQueue<Asset>();
        private readonly Thread thread;
        private readonly BinaryWriter writer;
        /// <summary>
        /// The worker sets this field and the game thread reads it. Once it is set, TryWrite,
        /// SetMetadata and TryWriteMesh all throw.
        /// </summary>
        private volatile Exception failure;
        private bool closed;
        internal bool IsFinished => finished;
        internal Exception Error => failure;
        /// <summary>
        /// Set last by the worker, after the marker is written or the error is recorded, so Error
        /// is final once IsFinished is true.
        /// </summary>
        private volatile bool finished;
        /// <summary>
        /// When true, each frame carries its Full flag byte, the layout ReplayFileReader expects
        /// for format 6 and above.
        /// </summary>
        private readonly bool includeKeyframes;
        /// <summary>
        /// This marker file is written only after frames, meshes and metadata all finished without
        /// error.
        /// </summary>
        private readonly string completionPath;
        private readonly string metadataPath;
        private readonly object metadataGate = new object();
        private object metadataSnapshot;
        private Func<object, string> metadataSerialize;
        /// <summary>
        /// SetMetadata bumps metadataVersion. Only the worker touches writtenMetadataVersion, and
        /// equal values mean nothing new to write.
        /// </summary>
        private int metadataVersion;
        private int writtenMetadataVersion;
        private readonly string meshDirectory;
        /// <summary>
        /// TryWriteMesh reserves these totals and WriteMeshes releases them, keeping queued assets
        /// within 64 MiB and 128 items.
        /// </summary>
        private long pendingAssetBytes;
        private int pendingAssetCount;

        /// <summary>
        /// info.json and the meshes folder go beside path, so path needs a directory part.
        /// FileMode.Create truncates any existing file. The background thread starts immediately.
        /// </summary>
        internal ReplayFrameWriter(string path, bool includeKeyframes = false)
        {
            this.includeKeyframes = includeKeyframes;
            completionPath = path + ".ready";
            metadataPath = Path.Combine(Path.GetDirectoryName(path), "info.json");
            meshDirectory = Path.Combine(Path.GetDirectoryName(path), "meshes");
            writer = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
            thread = new Thread(WriteLoop) { IsBackground = true, Name = "Bloodlink replay disk writer" };
            thread.Start();
        }

        /// <summary>Non-blocking from the game loop. Returns false when the bounded
        /// queue is full, dropping the replay sample.</summary>
        internal bool TryWrite(float time, object snapshot, Func<object, string> serialize, bool full = true)
        {
            // After a worker failure this throws. After Dispose, or when four frames are already
            // queued, it returns false.
            if (failure != null) throw new IOException("Replay disk writer failed.", failure);
            if (closed) return false;
            return queue.TryAdd(new Chunk { Time = time, Snapshot = snapshot, Serialize = serialize, Full = full });
        }

        /// <summary>Replaces the single metadata document that is written atomically
        /// beside the capture files; only the latest version is written.</summary>
        internal void SetMetadata(object snapshot, Func<object, string> serialize)
        {
            if (failure != null) throw new IOException("Replay disk writer failed.", failure);
            if (closed) throw new ObjectDisposedException(nameof(ReplayFrameWriter));
            // Only the latest snapshot matters: if several calls land between worker passes, only
            // the last one is written.
            lock (metadataGate)
            {
                metadataSnapshot = snapshot;
                metadataSerialize = serialize;
                ++metadataVersion;
            }
        }

        /// <summary>
        /// The name must be a bare file name ending in ".json", with no separators, colon or "..".
        /// "a.json" passes and "sub/a.json" throws ArgumentException.
        /// </summary>
        internal bool TryWriteMesh(string name, object snapshot, Func<object, string> serialize, long estimatedBytes)
        {
            if (name == null || Path.GetFileName(name) != name || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
                !name.EndsWith(".json", StringComparison.Ordinal) || name.Contains(".."))
                throw new ArgumentException("Mesh assets require a local JSON filename.", nameof(name));
            if (failure != null) throw new IOException("Replay disk writer failed.", failure);
            // Negative estimates or estimates over 64 MiB are refused without reserving anything.
            if (closed || estimatedBytes < 0 || estimatedBytes > 64L * 1024 * 1024) return false;
            // The reservation is added first and rolled back if over the limit, so concurrent
            // callers cannot both pass. For example, with 60 MiB pending, an 8 MiB request totals
            // 68 MiB and is undone.
            var total = Interlocked.Add(ref pendingAssetBytes, estimatedBytes);
            var count = Interlocked.Increment(ref pendingAssetCount);
            if (total > 64L * 1024 * 1024 || count > 128)
            {
                Interlocked.Add(ref pendingAssetBytes, -estimatedBytes);
                Interlocked.Decrement(ref pendingAssetCount);
                return false;
            }
            assets.Enqueue(new Asset { Name = name, Snapshot = snapshot, Serialize = serialize, Bytes = estimatedBytes });
            return true;
        }

        /// <summary>
        /// Writes at most budget assets. The finally block releases each reservation even when
        /// serialization or the write throws; that exception then reaches WriteLoop and becomes
        /// failure.
        /// </summary>
        private void WriteMeshes(int budget)
        {
            for (var i = 0; i < budget && assets.TryDequeue(out var asset); ++i)
            {
                try
                {
                    Directory.CreateDirectory(meshDirectory);
                    File.WriteAllText(Path.Combine(meshDirectory, asset.Name), asset.Serialize(asset.Snapshot),
                        new UTF8Encoding(false));
                }
                finally
                {
                    Interlocked.Add(ref pendingAssetBytes, -asset.Bytes);
                    Interlocked.Decrement(ref pendingAssetCount);
                }
            }
        }

        /// <summary>
        /// Copies the fields under the lock and serializes outside it. It writes a temp file and
        /// then replaces or moves it, so info.json is swapped in whole.
        /// </summary>
        private void WriteMetadata()
        {
            object snapshot;
            Func<object, string> serialize;
            int version;
            lock (metadataGate)
            {
                version = metadataVersion;
                // Both counters start at 0, so nothing is written until SetMetadata has been
                // called.
                if (version == writtenMetadataVersion) return;
                snapshot = metadataSnapshot;
                serialize = metadataSerialize;
            }
            var temp = metadataPath + ".tmp";
            File.WriteAllText(temp, serialize(snapshot), new UTF8Encoding(false));
            if (File.Exists(metadataPath)) File.Replace(temp, metadataPath, null);
            else File.Move(temp, metadataPath);
            // The recorded version is the one read under the lock. A SetMetadata call during this
            // write therefore triggers another write on the next pass.
            writtenMetadataVersion = version;
        }

        /// <summary>
        /// Runs until Dispose calls CompleteAdding and the queue drains. After each frame it writes
        /// any new metadata and up to 8 meshes, so assets trail the frames.
        /// </summary>
        private void WriteLoop()
        {
            int written = 0;
            try
            {
                // GetConsumingEnumerable also observes CompleteAdding while a frame is in flight.
                foreach (var chunk in queue.GetConsumingEnumerable())
                {
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps ms usable. Disposing the gzip stream before ToArray
                        // flushes its trailer, so the payload is complete.
                        using (var gzip = new GZipStream(ms, CompressionLevel.Fastest, true))
                        {
                            var bytes = Encoding.UTF8.GetBytes(chunk.Serialize(chunk.Snapshot));
                            gzip.Write(bytes, 0, bytes.Length);
                        }
                        var data = ms.ToArray();
                        // The record layout is float time, optional bool, int32 length, then
                        // bytes, in the order the ReplayFileReader constructor parses.
                        writer.Write(chunk.Time);
                        if (includeKeyframes) writer.Write(chunk.Full);
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                    // Flushes every 20 frames. For example, frames 20, 40 and so on push buffered
                    // data to the file.
                    if (++written % 20 == 0) writer.Flush();
                    WriteMetadata();
                    WriteMeshes(8);
                }
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                try
                {
                    // Closes the frame file before the final meshes, metadata and marker are
                    // written.
                    writer.Dispose();
                    if (failure == null)
                    {
                        // Remaining assets are written with no budget, then metadata, then the
                        // marker. A throw at any step skips the marker and sets failure.
                        WriteMeshes(int.MaxValue);
                        WriteMetadata();
                        File.WriteAllText(completionPath, "complete");
                    }
                }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    // Drops any assets still queued after a failure. They are never written.
                    while (assets.TryDequeue(out _)) { }
                    finished = true;
                }
            }
        }

        /// <summary>
        /// Does not wait for the thread. Queued frames are still written, so callers poll
        /// IsFinished. Repeated calls return early.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            queue.CompleteAdding();
        }
    }

    [Serializable]
    internal sealed class ReplayHudStats
    {
        /// <summary>
        /// Public fields, which FieldsResolver serializes.
        /// </summary>
        public float hardDamage, stamina, rail, styleMeter;
        /// <summary>
        /// -1 is the lowest rank ReplayHudCodec.Read accepts.
        /// </summary>
        public int styleRank = -1;
        public string weaponIcon, weaponGlow;
    }

    /// <summary>
    /// Layout: a presence flag, four floats, an int32 rank, then two names, each prefixed by a
    /// one-byte length.
    /// </summary>
    internal static class ReplayHudCodec
    {
        internal static void Write(BinaryWriter writer, ReplayHudStats hud)
        {
            writer.Write(hud != null);
            if (hud == null) return;
            writer.Write(hud.hardDamage); writer.Write(hud.stamina); writer.Write(hud.rail);
            writer.Write(hud.styleMeter); writer.Write(hud.styleRank);
            Name(writer, hud.weaponIcon); Name(writer, hud.weaponGlow);
        }
        /// <summary>
        /// A name over 96 UTF-8 bytes is written as empty, so its length fits a byte and Read's
        /// limit. A 100-byte name is written as length 0.
        /// </summary>
        private static void Name(BinaryWriter writer, string name)
        {
            var bytes = Encoding.UTF8.GetBytes(name ?? "");
            if (bytes.Length > 96) bytes = Array.Empty<byte>();
            writer.Write((byte)bytes.Length); writer.Write(bytes);
        }
        /// <summary>
        /// The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
        /// characters.
        /// </summary>
        private static string Name(BinaryReader reader)
        {
            var length = reader.ReadByte();
            if (length > 96) throw new InvalidDataException("HUD sprite name too long.");
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        /// <summary>
        /// Must read fields in exactly the order Write emits them. A false presence flag yields
        /// null.
        /// </summary>
        internal static ReplayHudStats Read(BinaryReader reader)
        {
            if (!reader.ReadBoolean()) return null;
            var h = new ReplayHudStats { hardDamage = reader.ReadSingle(), stamina = reader.ReadSingle(),
                rail = reader.ReadSingle(), styleMeter = reader.ReadSingle(), styleRank = reader.ReadInt32(),
                weaponIcon = Name(reader), weaponGlow = Name(reader) };
            // Each float must be finite and within 0 to 10000.
            foreach (var v in new[] { h.hardDamage, h.stamina, h.rail, h.styleMeter })
                if (float.IsNaN(v) || float.IsInfinity(v) || v < 0 || v > 10000) throw new InvalidDataException("Invalid HUD state.");
            if (h.styleRank < -1 || h.styleRank > 32) throw new InvalidDataException("Invalid style rank.");
            return h;
        }
    }

    /// <summary>Replay JSON serializes only public instance fields, keeping it clear of
    /// the reference loops behind Unity component properties, while keeping
    /// UnityEngine.BoneWeight readable and writeable through its public
    /// read/write properties.</summary>
    internal static class ReplayJson
    {
        /// <summary>
        /// Unity's BoneWeight is matched by full name and uses its read/write properties. Every
        /// other type uses its public instance fields.
        /// </summary>
        private sealed class FieldsResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization mode)
            {
                if (type.FullName == "UnityEngine.BoneWeight")
                    return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.CanWrite).Select(p => CreateProperty(p, MemberSerialization.OptOut)).ToList();

                // Fields marked NonSerialized stay skipped.
                return type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => !f.IsStatic && !f.IsDefined(typeof(NonSerializedAttribute), false))
                    .Select(f => CreateProperty(f, MemberSerialization.Fields))
                    .ToList();
            }
        }

        /// <summary>
        /// Without type names, deserialization never picks types from the JSON. Replace builds new
        /// collections instead of appending to initialized ones. A reference loop throws instead of
        /// recursing.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 64,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            FloatParseHandling = FloatParseHandling.Double,
            ReferenceLoopHandling = ReferenceLoopHandling.Error
        };

        internal static string ToJson(object value, bool pretty = false) =>
            JsonConvert.SerializeObject(value, pretty ? Formatting.Indented : Formatting.None, Settings);

        internal static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }

    /// <summary>Bounded scan of the first gzipped sample, used to reject replays
    /// that hold no players.</summary>
    internal static class ReplayRecordingProbe
    {
        /// <summary>
        /// Reads only the first frame header and streams its JSON until the first "players"
        /// property at any depth. The result is true only if that property is an array whose first
        /// element is an object.
        /// </summary>
        internal static bool HasPlayers(string path, int format)
        {
            try
            {
                // ReadWrite sharing lets this open a file another stream is still writing.
                using (var reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.ReadSingle();
                    if (format >= 6) reader.ReadBoolean();
                    int length = reader.ReadInt32();
                    // Uses the same bounds as ReplayFileReader. A bad length yields false, not an
                    // exception.
                    if (length < 1 || length > ReplayFileReader.MaxFrameBytes || length > reader.BaseStream.Length - reader.BaseStream.Position)
                        return false;
                    using (var stream = new GZipStream(new MemoryStream(reader.ReadBytes(length)), CompressionMode.Decompress))
                    using (var text = new StreamReader(stream))
                    using (var json = new JsonTextReader(text) { MaxDepth = 64 })
                        while (json.Read())
                            if (json.TokenType == JsonToken.PropertyName && (string)json.Value == "players")
                                return json.Read() && json.TokenType == JsonToken.StartArray && json.Read() &&
                                       json.TokenType == JsonToken.StartObject;
                }
            }
            catch (IOException) { }
            catch (JsonException) { }
            catch (InvalidDataException) { }
            catch (ArgumentException) { }
            // Reached when no "players" property exists or any caught error occurred.
            return false;
        }
    }
}
