/*
 * Shares short, positional one-shot sounds between players. Harmony postfixes on AudioSource.Play
 * and PlayOneShot report local plays to the plugin, and ShouldSendLocal filters them and encodes a
 * WorldAudioEvent. On the host, TryRelay checks the event's owner, rate, duplicates and distance
 * before broadcasting it unreliably. PlayRemote on each receiver rebuilds the sound on a temporary
 * AudioSource. IsApplyingRemote is set around that playback, and while it is set ShouldSendLocal
 * sends nothing.
 */
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

namespace ULTRAKILL.Bloodlink.Combat
{
    internal sealed class WorldAudioSync
    {
        const float MaximumClipDuration = 8f;
        const float MaximumSourceDistanceFromPlayer = 180f;
        /// <summary>
        /// Last frame each source-and-clip pair was sent, keyed by a hash of both instance ids.
        /// </summary>
        readonly Dictionary<int, int> emittedFrameBySourceAndClip = new Dictionary<int, int>();
        readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps a fingerprint to the time it was last seen; the local send path, host relay and
        /// remote playback all share it to suppress duplicates.
        /// </summary>
        readonly Dictionary<uint, float> recentSoundFingerprints = new Dictionary<uint, float>();
        readonly WeaponFireRateLimiter eventRateLimiter = new WeaponFireRateLimiter(24f, 48f);

        internal static bool IsApplyingRemote { get; private set; }

        public void Reset()
        {
            emittedFrameBySourceAndClip.Clear();
            recentSoundFingerprints.Clear();
            eventRateLimiter.Clear();
        }

        /// <summary>
        /// Refuses remotely triggered playback and sounds with no owner. It also refuses nearly 2D
        /// sources (spatialBlend under 0.05), loops and clips longer than 8 seconds. Effective
        /// volume must lie between 0.01 and 2 and pitch between 0.1 and 3. Sources under the local
        /// player's objects or a remote player visual are skipped.
        /// </summary>
        public bool ShouldSendLocal(AudioSource source, AudioClip clip, float volumeScale, out byte[] payload, uint ownerPlayerId)
        {
            payload = null;
            if (IsApplyingRemote || source == null || clip == null || ownerPlayerId == 0U ||
                source.spatialBlend < 0.05f || source.loop || clip.length <= 0f || clip.length > MaximumClipDuration ||
                !IsFinite(volumeScale) || volumeScale <= 0f || source.volume * volumeScale < 0.01f || source.volume * volumeScale > 2f ||
                source.pitch < 0.1f || source.pitch > 3f ||
                source.GetComponentInParent<PlayerAnimations>() != null ||
                source.GetComponentInParent<NewMovement>() != null ||
                source.GetComponentInParent<RemotePlayerVisual>() != null)
            {
                return false;
            }
            int frame = Time.frameCount;
            int sourceClipKey = source.GetInstanceID() * 397 ^ clip.GetInstanceID();
            int lastFrame;
            // The same source and clip is sent at most once per frame. Because && binds tighter
            // than ||, the rate limiter is consulted only when that frame check passes.
            if (emittedFrameBySourceAndClip.TryGetValue(sourceClipKey, out lastFrame) && lastFrame == frame || !eventRateLimiter.TryAccept(ownerPlayerId, Time.unscaledTime)) return false;
            emittedFrameBySourceAndClip[sourceClipKey] = frame;
            // The table is dropped whole rather than trimmed once it passes 1024 entries.
            if (emittedFrameBySourceAndClip.Count > 1024) emittedFrameBySourceAndClip.Clear();
            try
            {
                var sound = new WorldAudioEvent
                {
                    OwnerPlayerId = ownerPlayerId,
                    ClipName = clip.name,
                    Position = source.transform.position,
                    Volume = source.volume * volumeScale,
                    Pitch = source.pitch,
                    SpatialBlend = source.spatialBlend
                };
                payload = WorldAudioCodec.Encode(sound);
                // Recording the fingerprint here lets this machine, when hosting, drop an
                // identical relayed event that arrives within 0.18 seconds.
                RememberFingerprint(sound, Time.unscaledTime);
                return true;
            }
            catch { payload = null; return false; }
        }

        /// <summary>
        /// Host-side. Rejects an event whose owner is not its sender, a fingerprint seen within
        /// 0.18 seconds, and a source more than 180 units from the sender's known position. The
        /// fingerprint is recorded before the distance check, so even a rejected event blocks
        /// repeats.
        /// </summary>
        public bool TryRelay(uint senderId, byte[] payload, NetworkService network, float now)
        {
            if (network == null || !network.IsHost || senderId == 0U || !eventRateLimiter.TryAccept(senderId, now)) return false;
            WorldAudioEvent sound = WorldAudioCodec.Decode(payload);
            if (sound.OwnerPlayerId != senderId) return false;
            uint fingerprint = GetFingerprint(sound);
            float previous;
            if (recentSoundFingerprints.TryGetValue(fingerprint, out previous) && now - previous < 0.18f) return false;
            RememberFingerprint(sound, now);
            PlayerSnapshot sender;
            if (!network.Players.TryGetValue(senderId, out sender) || sender == null || (sound.Position - sender.Position).sqrMagnitude > 180f * 180f)
            {
                return false;
            }
            network.BroadcastUnreliable(MessageType.WorldAudio, payload);
            return true;
        }

        public void RemovePlayer(uint playerId)
        {
            eventRateLimiter.Remove(playerId);
        }

        public void PlayRemote(byte[] payload, uint localPlayerId)
        {
            WorldAudioEvent sound = WorldAudioCodec.Decode(payload);
            // Skips the local player's own sounds and any repeat within 0.30 seconds.
            if (sound.OwnerPlayerId == localPlayerId) return;
            float now = Time.unscaledTime;
            uint fingerprint = GetFingerprint(sound);
            float previous;
            if (recentSoundFingerprints.TryGetValue(fingerprint, out previous) && now - previous < 0.30f) return;
            RememberFingerprint(sound, now);
            AudioClip clip = ResolveClip(sound.ClipName);
            if (clip == null) return;
            var host = new GameObject("Bloodlink Remote Audio - " + sound.ClipName);
            host.transform.position = sound.Position;
            AudioSource source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = sound.Volume;
            source.pitch = sound.Pitch;
            source.spatialBlend = sound.SpatialBlend;
            // Uses a fixed logarithmic rolloff from 1 to 65 units, whatever the sender's source
            // used.
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 1f;
            source.maxDistance = 65f;
            IsApplyingRemote = true;
            try
            {
                source.Play();
            }
            finally
            {
                IsApplyingRemote = false;
            }
            // Lifetime is the clip length scaled by pitch plus 0.15 seconds, so a 2-second clip at
            // pitch 0.5 lives 4.15 seconds. Both the pitch divisor and the result are floored at
            // 0.1.
            Object.Destroy(host, Mathf.Max(0.1f, clip.length / Mathf.Max(0.1f, Mathf.Abs(sound.Pitch)) + 0.15f));
        }

        /// <summary>
        /// Finds a clip by exact name among all loaded clips and caches hits.
        /// </summary>
        AudioClip ResolveClip(string name)
        {
            AudioClip cached;
            if (clipCache.TryGetValue(name, out cached) && cached != null) return cached;
            AudioClip[] allClips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < allClips.Length; i++)
            {
                if (allClips[i] != null && string.Equals(allClips[i].name, name, System.StringComparison.Ordinal))
                {
                    clipCache[name] = allClips[i];
                    return allClips[i];
                }
            }
            // Misses are recorded as null and rescanned on the next lookup, since the clip may load later.
            clipCache[name] = null;
            if (clipCache.Count > 512) clipCache.Clear();
            return null;
        }

        void RememberFingerprint(WorldAudioEvent sound, float now)
        {
            recentSoundFingerprints[GetFingerprint(sound)] = now;
            if (recentSoundFingerprints.Count > 512) recentSoundFingerprints.Clear();
        }

        /// <summary>
        /// 32-bit FNV-1a over the clip name and the position rounded to half units. An x of 3.1 or
        /// 3.2 both hash as 6, so the two count as the same place.
        /// </summary>
        static uint GetFingerprint(WorldAudioEvent sound)
        {
            unchecked
            {
                uint hash = 2166136261U;
                string clip = sound.ClipName ?? string.Empty;
                for (int i = 0; i < clip.Length; i++) { hash ^= clip[i]; hash *= 16777619U; }
                hash ^= (uint)Mathf.RoundToInt(sound.Position.x * 2f); hash *= 16777619U;
                hash ^= (uint)Mathf.RoundToInt(sound.Position.y * 2f); hash *= 16777619U;
                hash ^= (uint)Mathf.RoundToInt(sound.Position.z * 2f); hash *= 16777619U;
                return hash;
            }
        }

        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    // Remote peers receive a small event and spawn an ephemeral 3D source at the emitter.
    [HarmonyLib.HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip) })]
    internal static class AudioSourcePlayOneShotDefaultVolumeSyncPatch
    {
        static void Postfix(AudioSource __instance, AudioClip clip)
        {
            Core.BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, clip, 1f);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new[] { typeof(AudioClip), typeof(float) })]
    internal static class AudioSourcePlayOneShotSyncPatch
    {
        static void Postfix(AudioSource __instance, AudioClip clip, float volumeScale)
        {
            Core.BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, clip, volumeScale);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[] { })]
    internal static class AudioSourcePlaySyncPatch
    {
        // Looping sources are not reported; Play and the one-argument PlayOneShot pass volume
        // scale 1.
        static void Postfix(AudioSource __instance)
        {
            if (__instance != null && !__instance.loop)
            {
                Core.BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, __instance.clip, 1f);
            }
        }
    }
}
