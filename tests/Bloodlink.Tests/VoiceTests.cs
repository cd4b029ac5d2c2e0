/*
 * Tests voice end to end, then its two parts on their own. In the push-to-talk test, a generated
 * WAV file acts as a guest's microphone, and the host watches for that guest speaking while the
 * guest holds V. VoiceAdpcm.Decode gets hand-built IMA ADPCM blocks: a 4-byte header with the
 * little-endian start sample and the step index, followed by code nibbles. VoicePcmBuffer gets raw
 * 16-bit little-endian samples, which test ordering, gain clamping, gaps, silence and overflow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ULTRAKILL.Bloodlink.Voice;
using Xunit;

namespace Bloodlink.Tests
{
    [Collection("Plugin")]
    public class VoiceTests
    {
        private readonly PluginFixture fixture;

        public VoiceTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AGuestHoldingPushToTalkIsHeardInTheRoom()
        {
            string code = fixture.HostRoom();
            // One second of a 440 Hz tone, 16-bit mono at 16000 Hz, as the guest's microphone.
            string wav = Path.Combine(Path.GetTempPath(), "bloodlink-voice-test.wav");
            var writer = new BinaryWriter(File.Create(wav));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts the 36 header bytes after this field plus 32000 data bytes,
            // which is 16000 samples of 2 bytes each.
            writer.Write(36 + 32000);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // The fmt chunk is 16 bytes and describes PCM format 1 with one channel at 16000 Hz.
            // That gives 32000 bytes per second, 2-byte blocks and 16-bit samples.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(32000);
            for (int i = 0; i < 16000; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
            writer.Dispose();

            var output = new StringBuilder();
            bool speaking = false;
            string log = PluginFixture.Logged(() =>
            {
                // The variable is set only around the guest's start so that process inherits it,
                // then cleared so later guests run without it.
                Environment.SetEnvironmentVariable("BLOODLINK_STEAM_MICROPHONE", wav);
                using (Process guest = PluginFixture.StartOtherUser("Speaker", PluginFixture.JoinCommands(code) + "wait 4\nkey V\nwait 1\nquit\n", output))
                {
                    Environment.SetEnvironmentVariable("BLOODLINK_STEAM_MICROPHONE", null);
                    // speaking is OR-ed on each poll, so a single poll that hears the guest is
                    // enough. Id 1 is skipped because it is the host's own entry.
                    if (!fixture.Until(() => { speaking |= fixture.Plugin.Network.Players.Keys.Any(id => id != 1 && fixture.Plugin.IsVoicePlayerSpeaking(id)); return guest.HasExited; }, 40)) guest.Kill();
                    guest.WaitForExit();
                }
            });
            lock (output) Assert.Contains("Voice: first outgoing frame sent", output.ToString());
            Assert.Contains("Voice: receiving player 2", log);
            Assert.True(speaking);
            fixture.CloseRoom();
        }

        private static short[] Decode(params byte[] block)
        {
            var output = new MemoryStream();
            int written = VoiceAdpcm.Decode(block, output);
            byte[] bytes = output.ToArray();
            // Decode's return value must equal the number of bytes it wrote.
            Assert.Equal(bytes.Length, written);
            var samples = new short[bytes.Length / 2];
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8);
            return samples;
        }

        [Fact]
        public void AdpcmBlockDecodesToTheImaSamplesAndRefusesBadHeaders()
        {
            // Start 1000, index 0 (step 7). Code 7: 7/8 + 7 + 7/2 + 7/4 = 0+7+3+1 = 11 -> 1011, index 8 (step 16).
            // Code 15: -(2+16+8+4) = -30 -> 981.
            Assert.Equal(new short[] { 1000, 1011, 981 }, Decode(0xE8, 0x03, 0x00, 0x00, 0xF7));
            // Start 32760, index 88 (step 32767). Code 7 overflows and clamps to 32767, index stays 88.
            // Code 8: -(32767 >> 3) = -4095 -> 28672.
            Assert.Equal(new short[] { 32760, 32767, 28672 }, Decode(0xF8, 0x7F, 88, 0x00, 0x87));
            // A header with no code bytes decodes to just the start sample, here 0xFFFE read as
            // -2.
            Assert.Equal(new short[] { -2 }, Decode(0xFE, 0xFF, 0, 0));

            // Three bytes cannot hold the header, and a null block is refused the same way. Step
            // index 89 is one past the top index, 88.
            Assert.Throws<InvalidDataException>(() => VoiceAdpcm.Decode(new byte[3], new MemoryStream()));
            Assert.Throws<InvalidDataException>(() => VoiceAdpcm.Decode(null, new MemoryStream()));
            Assert.Throws<InvalidDataException>(() => VoiceAdpcm.Decode(new byte[] { 0, 0, 89, 0, 0 }, new MemoryStream()));
        }

        [Fact]
        public void PcmBufferKeepsOrderPadsGapsAndReadsSilenceWhenEmpty()
        {
            var buffer = new VoicePcmBuffer { Gain = 2f };
            // 0.75 (clamped to 1 at gain 2), -0.25 and a stray odd byte, after one missing sample.
            buffer.Write(new byte[] { 0x00, 0x60, 0x00, 0xE0, 0x7F }, 5, 1);
            var read = new float[4];
            buffer.Read(read);
            // The gap reads as 0. Then 0x6000 is 0.75, doubled past 1 and clamped, and 0xE000 is
            // -0.25, doubled to -0.5. The fourth slot reads silence because nothing is left.
            Assert.Equal(new[] { 0f, 1f, -0.5f, 0f }, read);
        }

        [Fact]
        public void FullPcmBufferDropsTheOldestSamples()
        {
            var buffer = new VoicePcmBuffer();
            buffer.Write(new byte[] { 0x00, 0x40 }, 2);
            var quarter = new byte[96000];
            // Every high byte is 0x20, so each of the 48000 samples is 8192, which reads as 0.25.
            for (int i = 1; i < quarter.Length; i += 2) quarter[i] = 0x20;
            buffer.Write(quarter, quarter.Length);
            var read = new float[48001];
            buffer.Read(read);
            // The buffer is expected to hold 48000 samples. Writing 48000 more pushes out the
            // first 0.5 sample, so every sample reads 0.25 and the extra slot reads 0.
            Assert.Equal(0.25f, read[0]);
            Assert.Equal(0.25f, read[47999]);
            Assert.Equal(0f, read[48000]);
        }
    }
}
