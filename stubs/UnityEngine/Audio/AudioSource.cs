// Stand-in for the game engine (UnityEngine audio module): sources and filters holding their settings, clips, and no microphone.
// A playing source pulls its streamed clip's reader as the engine's audio thread does (nothing is heard).
using System;
using System.Collections.Generic;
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

        internal PCMReaderCallback reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always Loaded in this stub, whereas Unity reports the clip's actual load state.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>
        /// The stream argument is ignored here; in Unity it decides whether the reader fills the
        /// clip once at creation or is called as playback needs data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback };
        }
    }

    public class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> streaming = new List<AudioSource>();
        private double due;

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
            Stream();
        }

        /// <summary>
        /// The delay is ignored here, so playback starts at once, unlike Unity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay)
        {
            isPlaying = clip != null;
            Stream();
        }

        private void Stream()
        {
            if (clip?.reader != null && !streaming.Contains(this)) streaming.Add(this);
        }

        // Called by the frame loop: each playing streamed clip's reader gives the frame's samples at the clip's rate,
        // scaled by the source's volume.
        internal static void Pull(float seconds)
        {
            streaming.RemoveAll(source => source.destroyed);
            foreach (AudioSource source in streaming.ToArray())
            {
                if (!source.isPlaying || !source.isActiveAndEnabled || source.clip?.reader == null) continue;
                source.due += seconds * source.clip.frequency;
                float[] data = new float[(int)source.due * source.clip.channels];
                source.due -= (int)source.due;
                source.clip.reader(data);
                for (int i = 0; i < data.Length; i++) data[i] *= source.volume;
            }
        }

        /// <summary>
        /// Both overloads do nothing in this stub, whereas Unity plays the clip through the source.
        /// </summary>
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
        /// <summary>
        /// Always empty here, whereas Unity lists the connected recording devices.
        /// </summary>
        public static string[] devices => Array.Empty<string>();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
