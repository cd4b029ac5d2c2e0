// Stand-in for the game engine (UnityEngine audio module): sources and filters holding their settings (nothing is heard), clips, and no microphone.
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private PCMReaderCallback reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            isPlaying = clip != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay)
        {
            isPlaying = clip != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
    }

    public sealed class AudioEchoFilter : Behaviour
    {
        public float delay { get; set; } = 500f;
        public float decayRatio { get; set; } = 0.5f;
        public float dryMix { get; set; } = 1f;
        public float wetMix { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    public sealed class Microphone
    {
        public static string[] devices => Array.Empty<string>();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
