/*
 * Records a short replay with ReplayFrameWriter, then checks that ReplayFileReader,
 * ReplayRecordingProbe and the .ready marker agree with what was written. Each test gets its own
 * temp folder, which the constructor creates and Dispose deletes. The other tests either read back
 * the file that Record writes, damage copies of it, or write smaller recordings of their own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ULTRAKILL.Bloodlink.Replays;
using Xunit;

namespace Bloodlink.Tests
{
    public class ReplayRecorderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bloodlink-replay-" + Guid.NewGuid().ToString("N"));
        private readonly string frames;
        /// <summary>
        /// Frame 0 lists one player, frame 1 has an empty player list and frame 2 has no players
        /// key, so only frame 0 can satisfy the probe.
        /// </summary>
        private static readonly string[] Json = { "{\"players\":[{\"n\":1}]}", "{\"players\":[]}", "{\"t\":2}" };

        public ReplayRecorderTests()
        {
            Directory.CreateDirectory(folder);
            frames = Path.Combine(folder, "frames.blr");
        }

        public void Dispose() => Directory.Delete(folder, true);

        private void Record()
        {
            var writer = new ReplayFrameWriter(frames, true);
            writer.SetMetadata("{\"format\":9}", o => (string)o);
            for (int i = 0; i < Json.Length; i++)
                Assert.True(writer.TryWrite(i * 0.1f, Json[i], o => (string)o, i != 1));
            writer.Dispose();
            // A disposed writer refuses more frames by returning false. A writer that has failed
            // throws IOException instead, as the last test shows.
            Assert.False(writer.TryWrite(1f, "{}", o => (string)o));
            // Finishing can complete after Dispose returns, so IsFinished is polled for up to ten
            // seconds.
            var clock = Stopwatch.StartNew();
            while (!writer.IsFinished && clock.ElapsedMilliseconds < 10000) Thread.Sleep(5);
            Assert.True(writer.IsFinished);
            Assert.Null(writer.Error);
        }

        private void Damaged(Action<byte[]> damage, int trim = 0, int extra = 0)
        {
            byte[] good = File.ReadAllBytes(frames);
            // trim cuts bytes off the end and extra appends zero bytes. For example, trim 1 leaves
            // the last payload one byte short, and extra 3 leaves three bytes after the last
            // frame, too few for a 9-byte header.
            var bytes = new byte[good.Length - trim + extra];
            Buffer.BlockCopy(good, 0, bytes, 0, good.Length - trim);
            damage?.Invoke(bytes);
            string path = Path.Combine(folder, "damaged.blr");
            File.WriteAllBytes(path, bytes);
            Assert.Throws<InvalidDataException>(() => new ReplayFileReader(path, ReplayFormat.Current).Dispose());
        }

        [Fact]
        public void RecordingReadsBackTheSameFramesAndIsMarkedReady()
        {
            Record();
            Assert.Equal("complete", File.ReadAllText(frames + ".ready"));
            Assert.Equal("{\"format\":9}", File.ReadAllText(Path.Combine(folder, "info.json")));
            using (var reader = new ReplayFileReader(frames, ReplayFormat.Current))
            {
                Assert.Equal(new[] { 0f, 0.1f, 0.2f }, reader.Times);
                Assert.Equal(new[] { true, false, true }, reader.Keyframes);
                for (int i = 0; i < Json.Length; i++) Assert.Equal(Json[i], reader.ReadJson(i, ReplayFormat.Current));
                // 0.15 lies between frame 1 at 0.1 and frame 2 at 0.2, so the interval starts at
                // index 1.
                Assert.Equal(1, reader.FindInterval(0.15f));
            }
            Assert.True(ReplayRecordingProbe.HasPlayers(frames, ReplayFormat.Current));
        }

        [Fact]
        public void DamagedFrameFileIsRefused()
        {
            Record();
            Damaged(null, trim: 1);
            Damaged(null, extra: 3);
            // Sets the first frame's time to 5, which is later than the 0.1 of the frame after it.
            Damaged(b => BitConverter.GetBytes(5f).CopyTo(b, 0));
            // Clears byte 4, the first frame's keyframe flag.
            Damaged(b => b[4] = 0);
            Damaged(b => BitConverter.GetBytes(-1).CopyTo(b, 5));
        }

        [Fact]
        public void ProbeRejectsFramesWithoutPlayers()
        {
            var writer = new ReplayFrameWriter(frames, true);
            writer.TryWrite(0f, Json[1], o => (string)o);
            writer.Dispose();
            while (!writer.IsFinished) Thread.Sleep(5);
            Assert.False(ReplayRecordingProbe.HasPlayers(frames, ReplayFormat.Current));
            // Seven zero bytes are shorter than one frame header, and the probe must answer false
            // rather than throw.
            File.WriteAllBytes(frames, new byte[7]);
            Assert.False(ReplayRecordingProbe.HasPlayers(frames, ReplayFormat.Current));
        }

        [Fact]
        public void ProbeReturnsFalseForACorruptPayload()
        {
            Record();
            byte[] bytes = File.ReadAllBytes(frames);
            // Header: time (4), keyframe flag (1), length (4); the gzip payload starts at 9.
            bytes[9] = 0;
            File.WriteAllBytes(frames, bytes);
            Assert.False(ReplayRecordingProbe.HasPlayers(frames, ReplayFormat.Current));
        }

        [Fact]
        public void FailedRecordingGetsNoReadyMarker()
        {
            var writer = new ReplayFrameWriter(frames, true);
            // This TryWrite call does not throw even though the serializer does. The failure shows
            // up in Error once the writer finishes.
            writer.TryWrite(0f, null, o => throw new InvalidOperationException("boom"));
            while (!writer.IsFinished) Thread.Sleep(5);
            Assert.IsType<InvalidOperationException>(writer.Error);
            Assert.False(File.Exists(frames + ".ready"));
            Assert.Throws<IOException>(() => writer.TryWrite(1f, "{}", o => (string)o));
        }
    }
}
