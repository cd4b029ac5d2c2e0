using System;

namespace ULTRAKILL.Bloodlink.Voice;

/// <summary>
/// A ring of mono samples between the network (Write, 16-bit little-endian PCM) and the audio
/// thread (Read, the clip's PCMReaderCallback). It holds two seconds at 24000 Hz; when full, the
/// oldest samples are dropped. An empty ring reads as silence.
/// </summary>
internal sealed class VoicePcmBuffer
{
    private readonly float[] samples = new float[48000];
    private readonly object gate = new object();
    private int head, count;
    internal float Gain { get; set; } = 1f;

    /// <summary>
    /// missingSamples of silence go in before the data, in place of lost frames.
    /// </summary>
    internal void Write(byte[] data, int length, int missingSamples = 0)
    {
        if (data == null) return;
        length = Math.Min(length, data.Length) & ~1;
        lock (gate)
        {
            for (int i = 0; i < missingSamples; i++) Put(0f);
            for (int i = 0; i < length; i += 2) Put((short)(data[i] | data[i + 1] << 8) / 32768f);
        }
    }

    internal void Read(float[] data)
    {
        float gain = Gain;
        lock (gate)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (count == 0) { data[i] = 0f; continue; }
                float value = samples[head] * gain;
                data[i] = value > 1f ? 1f : value < -1f ? -1f : value;
                head = (head + 1) % samples.Length;
                count--;
            }
        }
    }

    internal void Clear()
    {
        lock (gate) { head = 0; count = 0; }
    }

    private void Put(float value)
    {
        if (count == samples.Length) { head = (head + 1) % samples.Length; count--; }
        samples[(head + count) % samples.Length] = value;
        count++;
    }
}
