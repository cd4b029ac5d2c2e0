using System.IO;
using ULTRAKILL.Bloodlink.Voice;
using Xunit;

namespace Bloodlink.Tests
{
    public class VoiceTests
    {
        private static short[] Decode(params byte[] block)
        {
            var output = new MemoryStream();
            int written = VoiceAdpcm.Decode(block, output);
            byte[] bytes = output.ToArray();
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
            Assert.Equal(new short[] { -2 }, Decode(0xFE, 0xFF, 0, 0));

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
            Assert.Equal(new[] { 0f, 1f, -0.5f, 0f }, read);
        }

        [Fact]
        public void FullPcmBufferDropsTheOldestSamples()
        {
            var buffer = new VoicePcmBuffer();
            buffer.Write(new byte[] { 0x00, 0x40 }, 2);
            var quarter = new byte[96000];
            for (int i = 1; i < quarter.Length; i += 2) quarter[i] = 0x20;
            buffer.Write(quarter, quarter.Length);
            var read = new float[48001];
            buffer.Read(read);
            Assert.Equal(0.25f, read[0]);
            Assert.Equal(0.25f, read[47999]);
            Assert.Equal(0f, read[48000]);
        }
    }
}
