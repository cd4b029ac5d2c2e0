/*
 * Plays one remote player's voice through a looping streamed AudioClip that pulls samples from a
 * PCM buffer. Audio arrives directly through Push or as numbered frames through QueuePcm, which
 * are held in a small reorder table and written in order by DrainPcm on each TickEffects call.
 * Environment or Fallback set filter targets that TickEffects eases toward.
 */
using System;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Voice;

internal sealed class VoiceSpeaker : IDisposable
{
    private readonly VoicePcmBuffer pcm = new();
    private float playbackVolume = 1f, targetCutoff = 22000f, targetWet = .04f;
    private readonly System.Collections.Generic.Dictionary<uint, byte[]> pendingPcm = new();
    /// <summary>
    /// Zero means no stream is in progress, which is why the counter skips zero when it wraps.
    /// </summary>
    private uint expectedPcm;
    private float missingSince = -1f;
    private bool rawStarted;
    private float rawStartAt;
    internal readonly GameObject Object;
    internal readonly AudioSource Source;
    private readonly AudioClip clip;
    private readonly AudioLowPassFilter low;
    private readonly AudioEchoFilter echo;
    internal float LastAudio;
    internal bool Underwater;
    private float targetSpatial;

    internal VoiceSpeaker(uint player)
    {
        Object = new("Bloodlink Voice " + player); UnityEngine.Object.DontDestroyOnLoad(Object); Object.AddComponent<VoiceAudioMarker>();
        Source = Object.AddComponent<AudioSource>(); Source.volume = 1; Source.playOnAwake = false; Source.loop = true; Source.ignoreListenerPause = true;
        Source.spatialBlend = 0; Source.dopplerLevel = 0; Source.minDistance = 30; Source.maxDistance = 2000; Source.rolloffMode = AudioRolloffMode.Linear; Source.priority = 32;
        low = Object.AddComponent<AudioLowPassFilter>(); low.lowpassResonanceQ = 1;
        echo = Object.AddComponent<AudioEchoFilter>(); echo.delay = 120; echo.decayRatio = .12f; echo.wetMix = .10f; echo.dryMix = 1;
        clip = AudioClip.Create("Bloodlink Steam Voice", 48000 / 2, 1, 48000 / 2, true, new AudioClip.PCMReaderCallback(pcm.Read));
        Source.clip = clip; Source.Play();
    }
    /// <summary>
    /// A gap over half a second drops buffered audio so stale samples are not played before new
    /// speech.
    /// </summary>
    internal void Push(byte[] data, int length, int missingSamples = 0) { if (Time.unscaledTime - LastAudio > .5f) pcm.Clear(); pcm.Write(data, length, missingSamples); LastAudio = Time.unscaledTime; }
    internal void QueuePcm(uint sequence, byte[] data)
    {
        if (data == null || data.Length != 960) return;
        float now = Time.unscaledTime;
        if (now - LastAudio > .5f) { pendingPcm.Clear(); expectedPcm = 0; rawStarted = false; missingSince = -1; pcm.Clear(); }
        else if (pendingPcm.Count >= 16 && !pendingPcm.ContainsKey(sequence)) { uint evicted = uint.MaxValue; foreach (uint id in pendingPcm.Keys) if ((int)(expectedPcm - id) > 0 || (evicted == uint.MaxValue && id < evicted)) evicted = id; if (evicted != uint.MaxValue) pendingPcm.Remove(evicted); }
        if (rawStarted && (int)(sequence - expectedPcm) < 0) return;
        if (pendingPcm.ContainsKey(sequence)) return;
        // The first frame starts a 30 ms wait; until then an earlier arrival, such as 4 after 5,
        // moves the start back.
        if (expectedPcm == 0) { expectedPcm = sequence; rawStartAt = now + .030f; }
        else if (!rawStarted && (int)(sequence - expectedPcm) < 0) expectedPcm = sequence;
        pendingPcm.Add(sequence, data); LastAudio = now;
    }
    private void DrainPcm()
    {
        if (pendingPcm.Count == 0 || Time.unscaledTime < rawStartAt) return;
        rawStarted = true;
        int pending = 0;
        for (int i = 0; i < 16 && pendingPcm.Count > 0; i++)
        {
            // Frames skipped before this one are passed as 480 missing samples each, so after two
            // gaps the buffer receives 960 missing samples before the data.
            if (pendingPcm.TryGetValue(expectedPcm, out byte[] data)) { pendingPcm.Remove(expectedPcm); pcm.Write(data, data.Length, pending * 480); pending = 0; missingSince = -1; }
            else
            {
                // A gap is first timed; only after 60 ms is the frame given up.
                if (missingSince < 0) { missingSince = Time.unscaledTime; break; }
                if (Time.unscaledTime - missingSince < .060f) break;
                pending++;
                // After three missing frames, playback jumps to the held frame nearest ahead;
                // unsigned subtraction makes frames behind the expected number look very far away.
                if (pending >= 3) { uint next = 0; uint distance = uint.MaxValue; foreach (uint id in pendingPcm.Keys) { uint d = id - expectedPcm; if (d < distance) { distance = d; next = id; } } expectedPcm = next; missingSince = -1; continue; }
            }
            expectedPcm++; if (expectedPcm == 0) expectedPcm = 1;
        }
    }
    internal void Clear() { pcm.Clear(); pendingPcm.Clear(); expectedPcm = 0; rawStarted = false; missingSince = -1; }
    internal void TickEffects(float delta)
    {
        DrainPcm();
        // Frame-rate independent easing: at 60 fps the step is about 22% of the remaining
        // distance; the delta cap limits a single step to about 78%.
        float lerp = 1 - Mathf.Exp(-15 * Mathf.Min(delta, .1f));
        Source.volume = Mathf.Lerp(Source.volume, playbackVolume, lerp); Source.spatialBlend = Mathf.Lerp(Source.spatialBlend, targetSpatial, lerp);
        low.cutoffFrequency = Mathf.Lerp(low.cutoffFrequency, targetCutoff, lerp); echo.wetMix = Mathf.Lerp(echo.wetMix, targetWet, lerp);
    }
    internal void Fallback(float volume, bool listenerWet)
    {
        bool wet = Underwater || listenerWet; targetSpatial = 0;
        pcm.Gain = VoiceGain(volume);
        playbackVolume = wet ? .9f : 1;
        targetCutoff = wet ? 1100 : 22000; targetWet = wet ? 0 : .04f;
    }
    /// <summary>
    /// NaN or infinite volume becomes 1; 2.5 times the clamped volume, so 1 gives 2.5 and the top
    /// is 6.
    /// </summary>
    internal static float VoiceGain(float volume) { if (float.IsNaN(volume) || float.IsInfinity(volume)) volume = 1; return Mathf.Min(6f, 2.5f * Mathf.Clamp(volume, 0, 2.4f)); }
    internal void Environment(Vector3 position, Vector3 listener, bool listenerWet, float volume, bool proximity)
    {
        Object.transform.position = position;
        bool blocked = VoiceAcoustics.Blocked(listener, position);
        float distance = Vector3.Distance(position, listener); bool wet = Underwater || listenerWet;
        float enclosed = VoiceAcoustics.Enclosure(position);
        targetSpatial = proximity ? 1 : 0;
        float wallVolume = proximity ? (blocked ? .9f : 1f) : 1f;
        pcm.Gain = VoiceGain(volume);
        playbackVolume = wallVolume * (wet ? .9f : 1f);
        // Wetness takes priority over blocking; otherwise cutoff falls with distance times
        // enclosure, e.g. 1000 units and half enclosed move 18000 toward 7000 by 0.25, giving
        // 15250.
        targetCutoff = wet ? 1100 : blocked ? 3500 : Mathf.Lerp(18000, 7000, Mathf.Clamp01(distance / 2000) * enclosed);
        targetWet = wet ? 0 : blocked ? .025f : Mathf.Lerp(.08f, .03f, enclosed);
    }
    public void Dispose()
    {
        pcm.Clear();
        if (Source != null) { Source.Stop(); Source.clip = null; }
        if (clip != null) UnityEngine.Object.Destroy(clip);
        if (Object != null) UnityEngine.Object.Destroy(Object);
    }
}
