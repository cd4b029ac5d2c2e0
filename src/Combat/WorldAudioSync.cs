/*
 * Mirrors short one-shot world sounds between players, and hooks Destroy, Breakable and Glass
 * calls so that world changes can be captured and committed. Harmony postfixes on
 * AudioSource.PlayOneShot and Play report local sounds to the plugin. WorldAudioSync filters each
 * sound, encodes it and fingerprints it. The host validates incoming sounds in TryRelay and
 * rebroadcasts them, and PlayRemote plays them through a temporary AudioSource. All three paths
 * share one fingerprint table and one rate limiter to drop duplicates. IsApplyingRemote is raised
 * around remote playback so the Play postfix does not send that sound out again. The mutation
 * patches capture state in a prefix and commit it in a postfix, and a finalizer closes the
 * native-mutation scope even when the game method throws.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Levels;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace ULTRAKILL.Bloodlink.Combat
{
    /// <summary>
    /// Holds per-session dedupe and rate-limit state; one instance serves outgoing sounds, host
    /// relay and remote playback alike.
    /// </summary>
    internal sealed class WorldAudioSync
    {
        /// <summary>
        /// Clips longer than 8 seconds are never sent, which keeps long sounds and music off the
        /// wire.
        /// </summary>
        private const float MaximumClipDuration = 8f;
        /// <summary>
        /// Compared as a squared distance in TryRelay (180 × 180 = 32400), so no square root is
        /// taken.
        /// </summary>
        private const float MaximumSourceDistanceFromPlayer = 180f;
        /// <summary>
        /// Maps a combined source/clip identity to the Time.frameCount it last went out on; the
        /// whole map is dropped once it passes 1024 entries.
        /// </summary>
        private readonly Dictionary<int, int> emittedFrameBySourceAndClip = new();
        /// <summary>
        /// Clip name to loaded clip, filled by ResolveClip's scans; when several loaded clips share
        /// a name, the last one scanned wins.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clipCache = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Fingerprint to the unscaled time it was last seen; it is written by sends, relays and
        /// playback, and it is cleared wholesale above 512 entries.
        /// </summary>
        private readonly Dictionary<uint, float> recentSoundFingerprints = new();
        /// <summary>
        /// A single limiter keyed by player id; on the host, local sends and relayed sounds with
        /// the same id draw on the same budget.
        /// </summary>
        private readonly WeaponFireRateLimiter eventRateLimiter = new WeaponFireRateLimiter(24f, 48f);
        /// <summary>
        /// Earliest unscaled time at which ResolveClip may scan all loaded clips again; it limits
        /// the scans to one per second.
        /// </summary>
        private float nextClipDiscovery;
        /// <summary>
        /// True only for the duration of remoteSource.Play() in PlayRemote; ShouldSendLocal refuses
        /// everything while it is set.
        /// </summary>
        internal static bool IsApplyingRemote { get; private set; }

        /// <summary>
        /// Keeps the clip cache and the scan timer, since loaded clips stay valid across a reset.
        /// </summary>
        public void Reset()
        {
            emittedFrameBySourceAndClip.Clear();
            recentSoundFingerprints.Clear();
            eventRateLimiter.Clear();
        }

        /// <summary>
        /// Returns true with an encoded payload only when every filter passes, and otherwise
        /// returns false with a null payload. It rejects nearly 2D sources (spatialBlend below
        /// 0.05), looping sources, clip lengths outside (0, 8], and effective volumes outside
        /// [0.01, 2]. For example, a source volume of 0.5 at a scale of 0.01 gives 0.005 and is
        /// dropped. It also rejects pitch outside [0.1, 3], and any source under the local player
        /// or under a remote-effect marker, so only world sounds are sent.
        /// </summary>
        public bool ShouldSendLocal(AudioSource source, AudioClip clip, float volumeScale, out byte[] payload,
            uint ownerPlayerId)
        {
            payload = null;
            if (IsApplyingRemote || source == null || clip == null || ownerPlayerId == 0 ||
                source.spatialBlend < 0.05f || source.loop || clip.length <= 0f ||
                clip.length > MaximumClipDuration || !IsFinite(volumeScale) || volumeScale <= 0f ||
                source.volume * volumeScale < 0.01f || source.volume * volumeScale > 2f ||
                source.pitch < 0.1f || source.pitch > 3f ||
                source.GetComponentInParent<PlayerAnimations>() != null ||
                source.GetComponentInParent<NewMovement>() != null ||
                source.GetComponentInParent<RemotePlayerVisual>() != null ||
                source.GetComponentInParent<RemotePrimeEffectMarker>() != null ||
                source.GetComponentInParent<RemoteShockwaveMarker>() != null ||
                source.GetComponentInParent<RemoteEnemyExplosionLifetime>() != null ||
                source.GetComponentInParent<RemoteFraudAttackMarker>() != null)
                return false;
            // Emit each source/clip pair at most once per rendered frame without
            // suppressing duplicate world sounds from concurrently firing sources.
            int sourceClipIdentity = source.GetInstanceID() * 397 ^ clip.GetInstanceID();
            // Different pairs can produce the same identity value; when that happens, the second
            // pair is simply skipped for that frame.
            int currentFrame = Time.frameCount;
            if (emittedFrameBySourceAndClip.TryGetValue(sourceClipIdentity, out int emittedFrame) &&
                emittedFrame == currentFrame)
                return false;
            // The limiter is asked only after the same-frame check, so repeats within a frame use
            // no budget. The frame is recorded only after the limiter accepts, so a refused sound
            // can try again in the same frame.
            if (!eventRateLimiter.TryAccept(ownerPlayerId, Time.unscaledTime)) return false;
            emittedFrameBySourceAndClip[sourceClipIdentity] = currentFrame;
            // Clearing the whole map lets a pair that was already sent this frame go out once
            // more; this is the price of bounding its size.
            if (emittedFrameBySourceAndClip.Count > 1024) emittedFrameBySourceAndClip.Clear();
            // An encoding failure returns false, but the frame entry and the limiter budget have
            // already been spent.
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
                // Remembering the sound here lets the host's TryRelay (within 0.18 s) and
                // PlayRemote (within 0.3 s) drop another player's copy of the same clip at the
                // same spot.
                RememberFingerprint(sound, Time.unscaledTime);
                return true;
            }
            catch
            {
                payload = null;
                return false;
            }
        }

        /// <summary>
        /// Runs only on the host. The connection, sender and rate checks come before decoding, so
        /// flooded or unhosted input is never decoded. The decoded owner must equal the sender, so
        /// a peer can relay only sounds it claims as its own.
        /// </summary>
        public bool TryRelay(uint senderId, byte[] payload, NetworkService network, float now)
        {
            if (network == null || !network.IsHost || senderId == 0 || !eventRateLimiter.TryAccept(senderId, now))
                return false;

            WorldAudioEvent sound = WorldAudioCodec.Decode(payload);
            if (sound.OwnerPlayerId != senderId) return false;

            // The fingerprint is remembered before the distance check below, so a sound rejected
            // for distance still blocks duplicates for 0.18 s.
            uint fingerprint = GetFingerprint(sound);
            if (recentSoundFingerprints.TryGetValue(fingerprint, out float previousTime) &&
                now - previousTime < 0.18f)
                return false;

            RememberFingerprint(sound, now);
            // A sender with no entry in network.Players, or with a null entry, is refused, as is a
            // sound more than 180 units from that player's recorded position.
            if (!network.Players.TryGetValue(senderId, out var player) || player == null ||
                (sound.Position - player.Position).sqrMagnitude >
                MaximumSourceDistanceFromPlayer * MaximumSourceDistanceFromPlayer) return false;
            // The original payload bytes are rebroadcast as they are, over unreliable delivery.
            network.BroadcastUnreliable(MessageType.WorldAudio, payload);
            return true;
        }

        public void RemovePlayer(uint playerId) => eventRateLimiter.Remove(playerId);

        /// <summary>
        /// Drops sounds whose owner is the local player, then drops duplicates within a 0.3 s
        /// window. This window is wider than the relay's 0.18 s because copies can reach a player
        /// by more than one route. The fingerprint is stored before the clip lookup, so a sound
        /// whose clip is not found still blocks its repeats.
        /// </summary>
        public void PlayRemote(byte[] payload, uint localPlayerId)
        {
            WorldAudioEvent sound = WorldAudioCodec.Decode(payload);
            if (sound.OwnerPlayerId == localPlayerId) return;

            float now = Time.unscaledTime;
            uint fingerprint = GetFingerprint(sound);
            if (recentSoundFingerprints.TryGetValue(fingerprint, out float previousTime) &&
                now - previousTime < 0.3f)
                return;

            RememberFingerprint(sound, now);

            // A clip that is not yet loaded drops the sound; it is not queued for later.
            AudioClip clip = ResolveClip(sound.ClipName);
            if (clip == null) return;

            // Each remote sound gets its own GameObject at the sent position, so overlapping
            // sounds do not cut each other off.
            var owner = new GameObject("Bloodlink Remote Audio - " + sound.ClipName);
            owner.transform.position = sound.Position;
            var remoteSource = owner.AddComponent<AudioSource>();
            remoteSource.clip = clip;

            // Route the transient playback through ULTRAKILL's master mixer
            // group so the local volume settings are honoured.
            var mixer = MonoSingleton<AudioMixerController>.Instance;
            if (mixer != null) remoteSource.outputAudioMixerGroup = mixer.allGroup;
            remoteSource.volume = sound.Volume;
            remoteSource.pitch = sound.Pitch;
            remoteSource.spatialBlend = sound.SpatialBlend;
            // Fixed logarithmic rolloff from 1 to 65 units; the sending source's own distance
            // settings are not carried over.
            remoteSource.rolloffMode = AudioRolloffMode.Logarithmic;
            remoteSource.minDistance = 1f;
            remoteSource.maxDistance = 65f;

            // Recognise the playback so its Play patch does not relay it again.
            IsApplyingRemote = true;
            try { remoteSource.Play(); }
            finally { IsApplyingRemote = false; }
            // Lifetime is the clip length divided by |pitch| (floored at 0.1), plus 0.15 s, and at
            // least 0.1 s. For example, a 2 s clip at pitch 0.5 lives 2 / 0.5 + 0.15 = 4.15 s.
            // This Destroy(Object, float) overload is not the one patched below.
            Object.Destroy(owner, Mathf.Max(0.1f, clip.length / Mathf.Max(0.1f, Mathf.Abs(sound.Pitch)) + 0.15f));
        }

        /// <summary>
        /// A cached clip that Unity has since destroyed compares equal to null and forces a fresh
        /// lookup.
        /// </summary>
        private AudioClip ResolveClip(string name)
        {
            if (clipCache.TryGetValue(name, out AudioClip cached) && cached != null) return cached;
            // Within a second of the last scan, a miss returns null without scanning, so a burst
            // of unknown names costs at most one scan per second.
            if (Time.unscaledTime < nextClipDiscovery) return null;
            nextClipDiscovery = Time.unscaledTime + 1f;
            // FindObjectsOfTypeAll also returns loaded clips that no scene object references.
            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < clips.Length; ++i)
                if (clips[i] != null) clipCache[clips[i].name] = clips[i];
            return clipCache.TryGetValue(name, out AudioClip discovered) ? discovered : null;
        }

        /// <summary>
        /// Once the table passes 512 entries it is emptied, so every dedupe window is lost at once
        /// until new sounds refill it.
        /// </summary>
        private void RememberFingerprint(WorldAudioEvent sound, float now)
        {
            recentSoundFingerprints[GetFingerprint(sound)] = now;
            if (recentSoundFingerprints.Count > 512) recentSoundFingerprints.Clear();
        }

        /// <summary>
        /// A 32-bit FNV-1a style hash over the UTF-16 chars of the clip name and the position
        /// rounded to half-unit steps. A null name hashes as empty. For example, x = 3.2 gives
        /// RoundToInt(6.4) = 6, while x = 3.3 gives 7. Positions less than about half a unit apart
        /// therefore usually share a fingerprint, and unchecked makes negative coordinates wrap
        /// into uint.
        /// </summary>
        private static uint GetFingerprint(WorldAudioEvent sound)
        {
            unchecked
            {
                const uint offset = 2166136261;
                const uint prime = 16777619;
                uint hash = offset;
                string clipName = sound.ClipName ?? string.Empty;
                for (int i = 0; i < clipName.Length; ++i)
                {
                    hash ^= clipName[i];
                    hash *= prime;
                }

                hash ^= (uint)Mathf.RoundToInt(sound.Position.x * 2f);
                hash *= prime;
                hash ^= (uint)Mathf.RoundToInt(sound.Position.y * 2f);
                hash *= prime;
                hash ^= (uint)Mathf.RoundToInt(sound.Position.z * 2f);
                return hash * prime;
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// The one-argument PlayOneShot overload is reported with a volume scale of 1.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new System.Type[] { typeof(AudioClip) })]
    internal static class AudioSourcePlayOneShotDefaultVolumeSyncPatch
    {
        private static void Postfix(AudioSource __instance, AudioClip clip) =>
            BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, clip, 1f);
    }

    /// <summary>
    /// The two-argument overload passes on the caller's scale, which ShouldSendLocal multiplies by
    /// source.volume.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayOneShot), new System.Type[] { typeof(AudioClip), typeof(float) })]
    internal static class AudioSourcePlayOneShotSyncPatch
    {
        private static void Postfix(AudioSource __instance, AudioClip clip, float volumeScale) =>
            BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, clip, volumeScale);
    }

    /// <summary>
    /// Looping sources are skipped before notifying; the clip reported is whatever is currently
    /// assigned to the source.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[] { })]
    internal static class AudioSourcePlaySyncPatch
    {
        private static void Postfix(AudioSource __instance)
        {
            if (__instance != null && !__instance.loop)
                BloodlinkPlugin.Instance?.NotifyLocalWorldAudio(__instance, __instance.clip, 1f);
        }
    }

    /// <summary>
    /// Patches only Destroy(Object); the delayed Destroy(Object, float) overload is not hooked.
    /// </summary>
    [HarmonyPatch(typeof(Object), nameof(Object.Destroy), new System.Type[] { typeof(Object) })]
    internal static class GenericSceneObjectDestroySyncPatch
    {
        // Captures state before the object is gone. It skips capture while not connected, on a
        // client while ItemSync applies a scenario, while remote scene or world state is being
        // applied, and during a native mutation. A GameObject is captured as a Destroy operation,
        // a Component through the component capture, and any other Object yields no state.
        private static void Prefix(Object obj, out SceneObjectState __state)
        {
            __state = null;
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected ||
                (!plugin.IsHost && ItemSync.IsApplyingScenario) || SceneObjectStateSync.IsApplyingRemote ||
                WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation) return;
            var gameObject = obj as GameObject;
            if (gameObject != null)
            {
                __state = plugin.CaptureSceneObjectState(gameObject, SceneObjectOperation.Destroy, false, 0f);
                return;
            }
            var component = obj as Component;
            if (component != null)
                __state = plugin.CaptureSceneObjectComponent(component, 0f);
        }

        // Connection is checked again because the original Destroy ran in between.
        private static void Postfix(SceneObjectState __state)
        {
            if (__state == null) return;
            var plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected)
                plugin.CommitSceneObjectState(__state);
        }
    }

    /// <summary>
    /// Always returns true, so the game's Break still runs. When a mutation is captured, the
    /// native-mutation scope is opened. Any Destroy, Break, ForceBreak or Shatter patch reached
    /// inside it then sees IsRunningNativeMutation and captures nothing.
    /// </summary>
    [HarmonyPatch(typeof(Breakable), nameof(Breakable.Break), new System.Type[] { typeof(float) })]
    internal static class BreakableSyncPatch
    {
        private static bool Prefix(Breakable __instance, float damage, out WorldMutation __state)
        {
            __state = null;
            if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation ||
                SceneObjectStateSync.IsApplyingRemote) return true;
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            __state = plugin.CaptureBreakableMutation(__instance, damage);
            if (__state != null) WorldObjectSync.BeginNativeMutation();
            return true;
        }

        private static void Postfix(WorldMutation __state)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected && __state != null)
                plugin.CommitCapturedWorldMutation(__state);
        }

        // Ends the scope only when the prefix opened it. If Break throws, Harmony skips the
        // postfix, so nothing is committed, yet the scope still closes. Returning __exception
        // rethrows it unchanged.
        private static System.Exception Finalizer(System.Exception __exception, WorldMutation __state)
        {
            if (__state != null) WorldObjectSync.EndNativeMutation();
            return __exception;
        }
    }

    /// <summary>
    /// Uses the same capture, postfix commit and finalizer pattern as Break, with a fixed damage of
    /// 99999.
    /// </summary>
    [HarmonyPatch(typeof(Breakable), nameof(Breakable.ForceBreak))]
    internal static class ForceBreakSyncPatch
    {
        private static void Prefix(Breakable __instance, out WorldMutation __state)
        {
            __state = null;
            if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation ||
                SceneObjectStateSync.IsApplyingRemote) return;
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return;
            __state = plugin.CaptureBreakableMutation(__instance, 99999f);
            if (__state != null) WorldObjectSync.BeginNativeMutation();
        }

        /// <summary>
        /// Unlike the other postfixes, this one does not check IsConnected before committing.
        /// </summary>
        private static void Postfix(WorldMutation __state)
        {
            if (__state != null)
                BloodlinkPlugin.Instance?.CommitCapturedWorldMutation(__state);
        }

        private static System.Exception Finalizer(System.Exception __exception, WorldMutation __state)
        {
            if (__state != null) WorldObjectSync.EndNativeMutation();
            return __exception;
        }
    }

    /// <summary>
    /// Uses the same pattern for Glass.Shatter, with its own glass capture.
    /// </summary>
    [HarmonyPatch(typeof(Glass), nameof(Glass.Shatter))]
    internal static class GlassSyncPatch
    {
        private static bool Prefix(Glass __instance, out WorldMutation __state)
        {
            __state = null;
            if (WorldObjectSync.IsApplyingRemote || WorldObjectSync.IsRunningNativeMutation ||
                SceneObjectStateSync.IsApplyingRemote) return true;
            var plugin = BloodlinkPlugin.Instance;
            if (plugin == null || !plugin.IsConnected) return true;
            __state = plugin.CaptureGlassMutation(__instance);
            if (__state != null) WorldObjectSync.BeginNativeMutation();
            return true;
        }

        private static void Postfix(WorldMutation __state)
        {
            var plugin = BloodlinkPlugin.Instance;
            if (plugin != null && plugin.IsConnected && __state != null)
                plugin.CommitCapturedWorldMutation(__state);
        }

        private static System.Exception Finalizer(System.Exception __exception, WorldMutation __state)
        {
            if (__state != null) WorldObjectSync.EndNativeMutation();
            return __exception;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The runtime recognises this attribute by name, so the local declaration is enough for it to
    /// take effect. AllowMultiple lets several files each repeat the assembly-level usage for
    /// Assembly-CSharp. The constructor keeps nothing because the argument is read from metadata.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
