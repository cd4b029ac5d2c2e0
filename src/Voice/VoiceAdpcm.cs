using System.IO;

namespace ULTRAKILL.Bloodlink.Voice;

/// <summary>
/// IMA ADPCM, one mono block per voice frame: the first sample as a little-endian 16-bit value,
/// the step index (0 to 88), one reserved byte, then two 4-bit codes per byte, low nibble first.
/// A frame of n bytes decodes to 1 + 2 * (n - 4) samples of 16-bit little-endian PCM.
/// </summary>
internal static class VoiceAdpcm
{
    private static readonly int[] indexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
    private static readonly int[] stepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428, 4871,
        5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350, 22385, 24623,
        27086, 29794, 32767
    };

    /// <summary>
    /// Appends the decoded samples to output and returns the number of bytes written.
    /// </summary>
    internal static int Decode(byte[] data, MemoryStream output)
    {
        if (data == null || data.Length < 4) throw new InvalidDataException("ADPCM block too short.");
        int predictor = (short)(data[0] | data[1] << 8);
        int index = data[2];
        if (index > 88) throw new InvalidDataException("ADPCM step index out of range.");
        long start = output.Position;
        WriteSample(output, predictor);
        for (int i = 4; i < data.Length; i++)
        {
            for (int shift = 0; shift <= 4; shift += 4)
            {
                int code = data[i] >> shift & 15;
                int step = stepTable[index];
                // The difference is step * (code & 7) / 4 + step / 8, computed with shifts as the
                // format defines, and bit 3 gives the sign.
                int diff = step >> 3;
                if ((code & 4) != 0) diff += step;
                if ((code & 2) != 0) diff += step >> 1;
                if ((code & 1) != 0) diff += step >> 2;
                predictor += (code & 8) != 0 ? -diff : diff;
                if (predictor > 32767) predictor = 32767;
                else if (predictor < -32768) predictor = -32768;
                index += indexTable[code];
                if (index < 0) index = 0;
                else if (index > 88) index = 88;
                WriteSample(output, predictor);
            }
        }
        return (int)(output.Position - start);
    }

    private static void WriteSample(MemoryStream output, int sample)
    {
        output.WriteByte((byte)sample);
        output.WriteByte((byte)(sample >> 8));
    }
}
