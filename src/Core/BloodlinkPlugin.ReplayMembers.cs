/*
 * Recording adds weapon fire, player animation and one-shot audio events, plus 60 Hz samples of
 * fast-moving transforms, to pending lists that are bounded. PublishReplayView and
 * ReceiveReplayView share each player's camera pose and HUD state in a fixed binary layout, with
 * the host relaying. During playback, the loaded level is frozen by saving undo closures in
 * replayWorldState and changing values afterwards. Each frame, playback interpolates fast motion
 * and particles between frames replayA and replayB at replayClock and plays the events that fall
 * within the clock's advance. It also drives the live HUD from the watched player's recorded
 * state. The motion-track and particle-seed caches are rebuilt only when replayIndex changes, and
 * the Clear methods reset them with -1 sentinels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Replays;
using Object = UnityEngine.Object;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        // Recording: transient events (fire, animation, one-shot audio) and fast motion.

        private bool CanRecordReplayEvent() =>
            replayWriter != null && !replayActive && replayPendingEvents.Count < 512;

        /// <summary>
        /// Stores a fire event with the shooter's eye position and the traced end point. Nothing is
        /// stored for player id 0, for a remote player missing from the player table, or when the
        /// codec rejects the event.
        /// </summary>
        private void RecordReplayFire(uint playerId, WeaponFireEvent fire)
        {
            if (!CanRecordReplayEvent() || fire == null || playerId == 0) return;
            Vector3 origin;
            // The local origin is the camera when one exists. Otherwise it is the body raised 1.1
            // units, and remote shooters use their snapshot position raised by the same amount.
            if (playerId == network.LocalPlayerId && localPlayer != null)
                origin = localPlayer.cc != null && localPlayer.cc.cam != null
                    ? localPlayer.cc.cam.transform.position : localPlayer.transform.position + Vector3.up * 1.1f;
            else if (network.Players.TryGetValue(playerId, out PlayerSnapshot shooter))
                origin = shooter.Position + Vector3.up * 1.1f;
            else return;
            string payload;
            // The relay encoding is stored as Base64 so that PlayReplayEvent can decode it with
            // WeaponFireCodec.DecodeRelay. An ArgumentException while encoding drops the event.
            try { payload = Convert.ToBase64String(WeaponFireCodec.EncodeRelay(playerId, fire)); }
            catch (ArgumentException) { return; }
            // The trace ends at the first solid hit within 100 units, or 100 units along the aim.
            Vector3 direction = fire.AimRotation * Vector3.forward;
            Vector3 end = origin + direction * 100f;
            // The mask ~0 covers every layer, and trigger colliders are ignored so they never cut
            // the trace short.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, 100f, ~0, QueryTriggerInteraction.Ignore)) end = hit.point;
            // Slots 1 and 4 fire hitscan beams, so only they leave a trace line on playback.
            replayPendingEvents.Add(new ReplayEvent { t = Time.unscaledTime - replayStarted, kind = "fire", payload = payload,
                position = origin, end = end, trace = fire.WeaponSlot == 1 || fire.WeaponSlot == 4 });
        }

        /// <summary>
        /// Records only the actor's position and the relay-encoded animation, with the same rules
        /// as fire events for player id 0, unknown players and codec failures.
        /// </summary>
        private void RecordReplayAnimation(uint playerId, PlayerAnimationEvent animation)
        {
            if (!CanRecordReplayEvent() || animation == null || playerId == 0) return;
            Vector3 position;
            if (playerId == network.LocalPlayerId && localPlayer != null) position = localPlayer.transform.position;
            else if (network.Players.TryGetValue(playerId, out PlayerSnapshot player)) position = player.Position;
            else return;
            string payload;
            try { payload = Convert.ToBase64String(PlayerAnimationCodec.EncodeRelay(playerId, animation)); }
            catch (ArgumentException) { return; }
            replayPendingEvents.Add(new ReplayEvent { t = Time.unscaledTime - replayStarted, kind = "animation",
                payload = payload, position = position });
        }

        private void RecordReplayAudio(AudioSource source, AudioClip clip, float volumeScale)
        {
            // Audio is stored by clip name, and playback resolves it through replayAudioClips, so
            // a name missing there is skipped without a sound.
            if (!CanRecordReplayEvent() || clip == null) return;
            // Sources carrying a VoiceAudioMarker are never recorded.
            if (source != null && source.GetComponent<Voice.VoiceAudioMarker>() != null) return;
            // One entry per source and clip per frame, so a sound played twice in the same frame is
            // stored once.
            long key = ((long)(source != null ? source.GetInstanceID() : 0) << 32) | (uint)clip.GetInstanceID();
            if (replayAudioDedup.TryGetValue(key, out int frame) && frame == Time.frameCount) return;
            // The table is wiped at 4096 keys to bound its size, so a sound already stored in this
            // frame could be stored a second time right after a wipe.
            if (replayAudioDedup.Count >= 4096) replayAudioDedup.Clear();
            replayAudioDedup[key] = Time.frameCount;
            // Position falls back to the local player and then to the origin. Volume multiplies
            // the source volume by volumeScale and clamps the result, so 0.8 × 1.5 gives 1. A null
            // source counts as volume 1, pitch 1 and fully 2D.
            replayPendingEvents.Add(new ReplayEvent
            {
                t = Time.unscaledTime - replayStarted, kind = "audio", clip = clip.name,
                position = source != null ? source.transform.position : localPlayer != null ? localPlayer.transform.position : Vector3.zero,
                volume = Mathf.Clamp01((source != null ? source.volume : 1f) * volumeScale),
                pitch = source != null ? source.pitch : 1f, spatial = source != null ? source.spatialBlend : 0f
            });
        }

        /// <summary>
        /// Adds a transform to the set that CaptureReplayFastMotion samples. The set holds at most
        /// 256 entries, and later registrations are ignored.
        /// </summary>
        private void RegisterReplayFastMotion(Component component)
        {
            // Spawned projectiles move too fast for the 0.1 s pose samples. Enemies and blood stay
            // on the pose track.
            if (component == null || component is EnemyIdentifier || component is Bloodsplatter ||
                replayFastTransforms.Count >= 256) return;
            replayFastTransforms.Add(component.transform);
        }

        /// <summary>
        /// Each sample adds the local player's body, its camera view and every active registered
        /// transform, all stamped with the same time relative to replayStarted.
        /// </summary>
        private void CaptureReplayFastMotion()
        {
            // At most 60 samples a second, and the backlog is capped while the writer drops frames.
            if (localPlayer == null || Time.unscaledTime < replayNextMotionSample || replayPendingMotion.Count >= 8192) return;
            // The next sample is due 1/60 s after now rather than after the previous due time, so
            // a slow frame delays the schedule instead of producing catch-up samples.
            replayNextMotionSample = Time.unscaledTime + 1f / 60f;
            float t = Time.unscaledTime - replayStarted;
            uint id = network.LocalPlayerId;
            // The player track reuses the fov field for speed: the rigidbody velocity magnitude,
            // or 0 when there is no rigidbody.
            replayPendingMotion.Add(new ReplayMotion { path = "@player/" + id, t = t, p = localPlayer.transform.position,
                r = localPlayer.transform.rotation, s = Vector3.one, fov = localPlayer.rb != null ? localPlayer.rb.velocity.magnitude : 0f });
            Camera cam = localPlayer.cc != null ? localPlayer.cc.cam : null;
            // The view track stores the camera's real field of view under "@view/" plus the player
            // id.
            if (cam != null)
                replayPendingMotion.Add(new ReplayMotion { path = "@view/" + id, t = t, p = cam.transform.position,
                    r = cam.transform.rotation, s = Vector3.one, fov = cam.fieldOfView });
            CaptureReplayNativeHudMotion();
            // Destroyed objects compare equal to null in Unity, so they are pruned before the
            // loop, which also frees room under the 256 cap.
            replayFastTransforms.RemoveWhere(target => target == null);
            foreach (Transform target in replayFastTransforms)
            {
                // Inactive objects are skipped but kept, so sampling resumes when they are
                // reactivated.
                if (!target.gameObject.activeInHierarchy) continue;
                // Each transform's path is computed once and cached in replayPaths.
                if (!replayPaths.TryGetValue(target, out string path)) replayPaths[target] = path = ReplayPath(target);
                // Local values are stored, which matches playback writing localPosition and
                // localRotation.
                replayPendingMotion.Add(new ReplayMotion { path = path, t = t, p = target.localPosition,
                    r = target.localRotation, s = target.localScale });
            }
        }

        /// <summary>
        /// After this, the next CaptureReplayFastMotion call samples at once because the due time
        /// is 0.
        /// </summary>
        private void ClearReplayFastMotionCapture()
        {
            replayFastTransforms.Clear();
            replayPendingMotion.Clear();
            replayAudioDedup.Clear();
            replayNextMotionSample = 0f;
        }

        /// <summary>
        /// Returns default stats when the HUD or gun canvas is missing. Hard damage is left at its
        /// default when the slider value is NaN or infinite, and otherwise is clamped to 0..10000.
        /// </summary>
        private ReplayHudStats CaptureReplayHudStats()
        {
            var stats = new ReplayHudStats();
            HudController hud = HudController.Instance;
            if (hud == null || hud.gunCanvas == null) return stats;
            // Health bars are searched including inactive ones, and the first bar whose
            // hard-damage slider can be found is used.
            Slider hard = hud.gunCanvas.GetComponentsInChildren<HealthBar>(true)
                .Select(ReplayHardDamageSlider).FirstOrDefault(slider => slider != null);
            if (hard != null && IsFiniteReplayValue(hard.value)) stats.hardDamage = Mathf.Clamp(hard.value, 0f, 10000f);
            // Inactive weapon HUDs are searched as well, but only one that is active in the
            // hierarchy is taken.
            WeaponHUD weapon = hud.gunCanvas.GetComponentsInChildren<WeaponHUD>(true).FirstOrDefault(w => w.gameObject.activeInHierarchy);
            if (weapon != null && ReplayWeaponImages(weapon, out Image icon, out Image glow))
            {
                // Sprite names, not sprites, are stored, and playback resolves them through
                // FindReplayHudSprite.
                stats.weaponIcon = icon.sprite != null ? icon.sprite.name : null;
                stats.weaponGlow = glow != null && glow.sprite != null ? glow.sprite.name : null;
            }
            return stats;
        }

        /// <summary>
        /// The hard-damage slider is the one whose fill is the bar's anti-HP fill image.
        /// </summary>
        private static Slider ReplayHardDamageSlider(HealthBar bar)
        {
            // Returns null when the bar has no anti-HP fill or when no child slider uses that
            // fill's object as its fillRect.
            if (bar == null || bar.antiHpSliderFill == null) return null;
            return bar.GetComponentsInChildren<Slider>(true)
                .FirstOrDefault(slider => slider.fillRect != null && slider.fillRect.gameObject == bar.antiHpSliderFill.gameObject);
        }

        /// <summary>
        /// The icon is the image on the weapon HUD object itself; the glow is the first other image
        /// under it.
        /// </summary>
        private static bool ReplayWeaponImages(WeaponHUD weapon, out Image icon, out Image glow)
        {
            Image own = weapon.GetComponent<Image>();
            icon = own;
            // Any other child image qualifies, so the glow is whichever comes first in hierarchy
            // order, or null if there is none.
            glow = weapon.GetComponentsInChildren<Image>(true).FirstOrDefault(image => image != own);
            // Success depends only on the icon, so a missing glow still returns true with glow
            // null.
            return icon != null;
        }

        // Camera views shared between players (MessageType.ReplayCamera), so each recorder stores
        // every player's first-person view.

        private void PublishReplayView(Camera cam)
        {
            // A host broadcasts the local view directly. A client sends it to the host, whose
            // ReceiveReplayView stamps and relays it to everyone.
            if (cam == null) return;
            var view = new ReplayView { player = network.LocalPlayerId, position = cam.transform.position,
                rotation = cam.transform.rotation, fov = cam.fieldOfView, received = Time.unscaledTime, hud = CaptureReplayHudStats() };
            CaptureReplayNativeHudPose(view);
            byte[] payload = EncodeReplayView(view);
            if (network.IsHost) network.BroadcastUnreliable(MessageType.ReplayCamera, payload);
            else network.SendUnreliableToHost(MessageType.ReplayCamera, payload);
        }

        private void ReceiveReplayView(uint senderId, byte[] payload)
        {
            // Views received while disconnected and payloads longer than 512 bytes are dropped
            // before decoding. Decode errors of the listed kinds are swallowed.
            if (!network.IsConnected || payload == null || payload.Length > 512) return;
            ReplayView view;
            try { view = DecodeReplayView(payload); }
            catch (Exception error) when (error is IOException || error is InvalidDataException || error is ArgumentException) { return; }
            if (network.IsHost)
            {
                // The host stamps the sending connection as the owner before relaying.
                if (senderId == 0 || senderId == network.LocalPlayerId || !network.Players.ContainsKey(senderId)) return;
                // Whatever player id the client wrote is discarded here, so the stored and relayed
                // view always carries the sender's id.
                view.player = senderId;
                // The view is re-encoded because the player id changed, and the host keeps its own
                // copy below.
                network.BroadcastUnreliable(MessageType.ReplayCamera, EncodeReplayView(view));
            }
            else if (senderId != 1 || view.player == network.LocalPlayerId || !network.Players.ContainsKey(view.player)) return;
            // received is not part of the wire format, so it is set from the local clock on
            // arrival.
            view.received = Time.unscaledTime;
            // Only the latest view per player is kept.
            replaySharedViews[view.player] = view;
        }

        /// <summary>
        /// Layout: uint32 player, position (3 floats), rotation (4), fov, native-HUD flag, HUD pose
        /// position (3), rotation (4) and fov, then the ReplayHudCodec block.
        /// </summary>
        private static byte[] EncodeReplayView(ReplayView view)
        {
            // 96 bytes is only the starting capacity. The fixed part is 4 + 32 + 1 + 32 = 69
            // bytes, and the stream grows for the HUD block.
            using (var stream = new MemoryStream(96))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(view.player);
                WriteReplayPose(writer, view.position, view.rotation, view.fov);
                // The flag and the second pose are always written, so the HUD block always starts
                // at the same offset.
                writer.Write(view.hasNativeHudPose);
                WriteReplayPose(writer, view.nativeHudPosition, view.nativeHudRotation, view.nativeHudFov);
                ReplayHudCodec.Write(writer, view.hud);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Each pose is eight floats, 32 bytes: position x y z, rotation x y z w, then fov.
        /// </summary>
        private static void WriteReplayPose(BinaryWriter writer, Vector3 position, Quaternion rotation, float fov)
        {
            // An unset pose (no native HUD) holds the all-zero quaternion, which the reader rejects.
            if (rotation.x == 0f && rotation.y == 0f && rotation.z == 0f && rotation.w == 0f) rotation = Quaternion.identity;
            writer.Write(position.x); writer.Write(position.y); writer.Write(position.z);
            writer.Write(rotation.x); writer.Write(rotation.y); writer.Write(rotation.z); writer.Write(rotation.w);
            writer.Write(fov);
        }

        /// <summary>
        /// Reads fields in encode order and throws InvalidDataException on trailing bytes or when
        /// the view fov lies outside 1..179. A truncated payload throws EndOfStreamException, an
        /// IOException that ReceiveReplayView catches.
        /// </summary>
        private static ReplayView DecodeReplayView(byte[] payload)
        {
            using (var reader = new BinaryReader(new MemoryStream(payload, false)))
            {
                var view = new ReplayView { player = reader.ReadUInt32() };
                ReadReplayPose(reader, out view.position, out view.rotation, out view.fov);
                view.hasNativeHudPose = reader.ReadBoolean();
                ReadReplayPose(reader, out view.nativeHudPosition, out view.nativeHudRotation, out view.nativeHudFov);
                view.hud = ReplayHudCodec.Read(reader);
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Replay view has trailing bytes.");
                // Only the main view fov is range-checked, while the native-HUD pose fov only has
                // to be finite.
                if (view.fov < 1f || view.fov > 179f) throw new InvalidDataException("Invalid replay view field of view.");
                return view;
            }
        }

        /// <summary>
        /// All eight floats are read before any check, so a rejected pose never leaves the reader
        /// misaligned.
        /// </summary>
        private static void ReadReplayPose(BinaryReader reader, out Vector3 position, out Quaternion rotation, out float fov)
        {
            position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var raw = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            fov = reader.ReadSingle();
            float magnitude = raw.magnitude;
            // The quaternion's length must be finite and between 0.5 and 1.5. That length check
            // also rejects the all-zero quaternion.
            if (!IsFiniteReplayValue(position.x) || !IsFiniteReplayValue(position.y) || !IsFiniteReplayValue(position.z) ||
                !IsFiniteReplayValue(magnitude) || magnitude < 0.5f || magnitude > 1.5f || !IsFiniteReplayValue(fov))
                throw new InvalidDataException("Invalid replay view pose.");
            // Normalising fixes small scale errors, for example (0, 0, 0, 1.2) becomes (0, 0, 0,
            // 1).
            raw /= magnitude;
            rotation = new Quaternion(raw.x, raw.y, raw.z, raw.w);
        }

        private static bool IsFiniteReplayValue(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // Playback: freezing the loaded level and putting it back.

        private void SetReplayEnabled(Behaviour behaviour, bool enabled)
        {
            if (behaviour == null) return;
            // Each freezing helper captures the current value in a closure before changing it. The
            // closure checks for null again because the object may be destroyed before restore.
            bool original = behaviour.enabled;
            replayWorldState.Remember(behaviour, () => { if (behaviour != null) behaviour.enabled = original; });
            behaviour.enabled = enabled;
        }

        private void SuspendReplayAudio(AudioSource audio)
        {
            if (audio == null) return;
            // Playing state and volume are captured before the change, so restore unpauses only
            // sources that were playing.
            bool playing = audio.isPlaying;
            float volume = audio.volume;
            replayWorldState.Remember(audio, () =>
            {
                if (audio == null) return;
                audio.volume = volume;
                if (playing) audio.UnPause();
            });
            // Muted as well as paused, so a source woken by recorded object activation stays silent.
            audio.Pause();
            audio.volume = 0f;
        }

        private void HideReplayRenderer(Renderer renderer)
        {
            if (renderer == null) return;
            bool enabled = renderer.enabled;
            replayWorldState.Remember(renderer, () => { if (renderer != null) renderer.enabled = enabled; });
            renderer.enabled = false;
        }

        private void CaptureReplayEnvironment()
        {
            // Recorded fog and ambient light overwrite RenderSettings during playback.
            bool fog = RenderSettings.fog;
            // The values are only saved here, keyed by the RenderSettings type because its
            // settings are static and have no instance to key by.
            Color fogColor = RenderSettings.fogColor, ambient = RenderSettings.ambientLight;
            float density = RenderSettings.fogDensity;
            replayWorldState.Remember(typeof(RenderSettings), () =>
            {
                RenderSettings.fog = fog; RenderSettings.fogColor = fogColor;
                RenderSettings.fogDensity = density; RenderSettings.ambientLight = ambient;
            });
        }

        private void RestoreReplayWorld()
        {
            // Errors raised while restoring are handed to this callback and logged as warnings.
            replayWorldState.Restore(error => Logger.LogWarning("Replay restore: " + error.Message));
        }

        // Playback: fast motion.

        private void ClearReplayFastMotionPlayback()
        {
            replayMotionTracks.Clear();
            // -1 forces the next ApplyReplayFastMotion call to rebuild the tracks for any
            // non-negative replayIndex.
            replayMotionIndex = -1;
        }

        private void ApplyReplayFastMotion()
        {
            // Motion captured between samples A and B travels with B; A's own samples cover the
            // start of the interval.
            if (replayMotionIndex != replayIndex)
            {
                // Tracks are rebuilt only when the frame pair changes. A's samples go in before
                // B's, and TryReplayFastMotion finds the first sample at or after the clock, so it
                // relies on each track being in time order.
                replayMotionIndex = replayIndex;
                replayMotionTracks.Clear();
                AppendReplayMotion(replayA.motion);
                // When A and B are the same frame, its motion is added once.
                if (!ReferenceEquals(replayA, replayB)) AppendReplayMotion(replayB.motion);
            }
            foreach (string path in replayMotionTracks.Keys)
            {
                // "@" tracks (players, views, HUD) are read by their own consumers.
                if (path.StartsWith("@", StringComparison.Ordinal)) continue;
                // Unknown or destroyed targets are skipped, as are targets under the replay
                // camera, which leaves the camera rig to its own placement.
                if (!replayTargets.TryGetValue(path, out Transform target) || target == null ||
                    (replayCamera != null && target.IsChildOf(replayCamera.transform))) continue;
                // The interpolated value output is not needed for plain transforms.
                if (!TryReplayFastMotion(path, out Vector3 position, out Quaternion rotation, out _)) continue;
                target.localPosition = position;
                target.localRotation = rotation;
            }
        }

        /// <summary>
        /// Interpolates the track at the replay clock. False when the path has no track or the
        /// clock lies more than 0.1 s outside its samples, so callers fall back to the frame data.
        /// </summary>
        private bool TryReplayFastMotion(string path, out Vector3 position, out Quaternion rotation, out float value)
        {
            position = Vector3.zero; rotation = Quaternion.identity; value = 0f;
            if (!replayMotionTracks.TryGetValue(path, out List<ReplayMotion> track) || track.Count == 0) return false;
            // For example, a track with samples at 2.0 s and 2.5 s serves clocks from 1.9 s to 2.6
            // s.
            if (replayClock < track[0].t - 0.1f || replayClock > track[track.Count - 1].t + 0.1f) return false;
            int next = track.FindIndex(sample => sample.t >= replayClock);
            ReplayMotion from, to;
            // Beyond the last sample or at or before the first, the nearest sample is held rather
            // than extrapolated.
            if (next < 0) from = to = track[track.Count - 1];
            else if (next == 0) from = to = track[0];
            else { from = track[next - 1]; to = track[next]; }
            // For example, from at 1.0 s, to at 1.5 s and clock 1.2 s give a blend of 0.4. When
            // from and to are the same sample, the blend is 0.
            float blend = Mathf.InverseLerp(from.t, to.t, replayClock);
            // Jumps of 50 units or more snap, as for player samples.
            if ((to.p - from.p).sqrMagnitude >= 2500f) blend = blend < 0.5f ? 0f : 1f;
            position = Vector3.Lerp(from.p, to.p, blend);
            rotation = Quaternion.Slerp(from.r, to.r, blend);
            // This is speed for "@player" tracks and field of view for "@view" tracks.
            value = Mathf.Lerp(from.fov, to.fov, blend);
            return true;
        }

        // Playback: lines and particles.

        private void ApplyReplayVisualEffects(ReplayFrame a, ReplayFrame b, float t)
        {
            // Lines are set from frame A as recorded, with no blending towards B. Targets without
            // a LineRenderer are skipped.
            foreach (ReplayLine line in a.lines ?? Array.Empty<ReplayLine>())
            {
                if (line.points == null || !replayTargets.TryGetValue(line.path ?? "", out Transform target) || target == null) continue;
                LineRenderer renderer = target.GetComponent<LineRenderer>();
                if (renderer == null) continue;
                renderer.positionCount = line.points.Length;
                renderer.SetPositions(line.points);
                renderer.useWorldSpace = line.world;
                renderer.startWidth = line.start; renderer.endWidth = line.end;
                renderer.startColor = line.a; renderer.endColor = line.b;
            }
            // The seed lookup for B's particles is built once per frame pair, not every frame.
            if (replayParticleInterpolationIndex != replayIndex)
            {
                replayParticleInterpolationIndex = replayIndex;
                replayNextParticles.Clear();
                foreach (ReplayParticles group in b.particles ?? Array.Empty<ReplayParticles>())
                {
                    if (group.path == null) continue;
                    var bySeed = new Dictionary<uint, ReplayParticle>();
                    // A repeated seed keeps the last particle with that seed.
                    foreach (ReplayParticle particle in group.particles ?? Array.Empty<ReplayParticle>()) bySeed[particle.seed] = particle;
                    replayNextParticles[group.path] = bySeed;
                }
            }
            // Paths applied this frame are collected so that the loop at the end can switch off
            // systems that A no longer uses.
            replayActiveParticlePaths.Clear();
            // span is the A-to-B time in seconds and t the 0..1 fraction. A drifting particle with
            // span 0.1, t 0.5 and velocity (0, 10, 0) moves 0.5 units up.
            float span = Mathf.Max(0f, b.t - a.t);
            foreach (ReplayParticles group in a.particles ?? Array.Empty<ReplayParticles>())
            {
                // HashSet.Add fails for a repeated path, so only the first group per path in A is
                // applied.
                if (group.path == null || group.particles == null || !replayActiveParticlePaths.Add(group.path)) continue;
                ParticleSystem system = EnsureReplayParticleSystem(group);
                replayNextParticles.TryGetValue(group.path, out Dictionary<uint, ReplayParticle> next);
                // Groups larger than replayParticleBuffer are cut to its length.
                int count = Mathf.Min(group.particles.Length, replayParticleBuffer.Length);
                for (int i = 0; i < count; i++)
                {
                    ReplayParticle recorded = group.particles[i];
                    // A particle found in B by its seed is blended towards it; otherwise it drifts
                    // along its recorded velocity.
                    Vector3 position = next != null && next.TryGetValue(recorded.seed, out ReplayParticle following)
                        ? Vector3.Lerp(recorded.p, following.p, t) : recorded.p + recorded.v * (span * t);
                    // Lifetimes are raised to at least 0.01 so that SetParticles does not receive
                    // particles that are already dead.
                    replayParticleBuffer[i] = new ParticleSystem.Particle
                    {
                        position = position, velocity = recorded.v, startSize3D = recorded.size, startColor = recorded.color,
                        rotation = recorded.rotation, remainingLifetime = Mathf.Max(0.01f, recorded.life),
                        startLifetime = Mathf.Max(0.01f, recorded.start), randomSeed = recorded.seed
                    };
                }
                if (!system.gameObject.activeSelf) system.gameObject.SetActive(true);
                system.SetParticles(replayParticleBuffer, count);
            }
            // Systems whose path is absent from A are cleared and deactivated, and already
            // inactive ones are left alone.
            foreach (KeyValuePair<string, ParticleSystem> pair in replayParticleSystems)
            {
                if (pair.Value == null || replayActiveParticlePaths.Contains(pair.Key) || !pair.Value.gameObject.activeSelf) continue;
                pair.Value.Clear();
                pair.Value.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates one non-emitting ParticleSystem per path on first use. Every call then reapplies
        /// the group's transform, simulation space, render mode, and material and mesh from the
        /// loaded resources.
        /// </summary>
        private ParticleSystem EnsureReplayParticleSystem(ReplayParticles group)
        {
            if (!replayParticleSystems.TryGetValue(group.path, out ParticleSystem system) || system == null)
            {
                var holder = new GameObject("Replay particles");
                system = holder.AddComponent<ParticleSystem>();
                // Playback drives the particles; the system itself never emits or simulates.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.playOnAwake = false;
                main.loop = false;
                // maxParticles equals the buffer length, so SetParticles never receives more
                // particles than the system can hold.
                main.maxParticles = replayParticleBuffer.Length;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                replayParticleSystems[group.path] = system;
            }
            system.transform.SetPositionAndRotation(group.position, group.rotation);
            system.transform.localScale = group.scale;
            ParticleSystem.MainModule settings = system.main;
            // Space 0 holds positions local to the system; everything else was stored in world space.
            settings.simulationSpace = group.space == 0 ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            var renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer != null)
            {
                // The recorded mode is cast straight to Unity's ParticleSystemRenderMode.
                renderer.renderMode = (ParticleSystemRenderMode)group.mode;
                // Unknown or null material and mesh names leave the renderer's current ones in
                // place.
                if (replayMaterialResources.TryGetValue(group.material ?? "", out Material material)) renderer.sharedMaterial = material;
                if (replayMeshResources.TryGetValue(group.mesh ?? "", out Mesh mesh)) renderer.mesh = mesh;
            }
            return system;
        }

        /// <summary>
        /// Destroys what playback created: proxies, particle holders and loaded meshes. The
        /// material and mesh lookup tables are only emptied.
        /// </summary>
        private void ClearReplayVisualResources()
        {
            foreach (GameObject proxy in replayProxyObjects) if (proxy != null) Destroy(proxy);
            replayProxyObjects.Clear();
            replayProxyRootPaths.Clear();
            foreach (ParticleSystem system in replayParticleSystems.Values) if (system != null) Destroy(system.gameObject);
            replayParticleSystems.Clear();
            foreach (Mesh mesh in replayLoadedMeshes.Values) if (mesh != null) Destroy(mesh);
            replayLoadedMeshes.Clear();
            replayMeshResources.Clear();
            replayMaterialResources.Clear();
            replayActiveParticlePaths.Clear();
            replayNextParticles.Clear();
            // -1 makes the next ApplyReplayVisualEffects rebuild B's seed lookup.
            replayParticleInterpolationIndex = -1;
        }

        // Playback: transient events.

        private void ReplayTransientEvents()
        {
            // Walks backwards so that RemoveAt leaves the indices still to be visited valid.
            for (int i = replayEffects.Count - 1; i >= 0; i--)
            {
                ReplayEffect effect = replayEffects[i];
                // Effects hold their remaining time while paused.
                if (replayPaused && effect.Object != null) effect.Until += Time.unscaledDeltaTime;
                if (effect.Audio != null) { if (replayPaused) effect.Audio.Pause(); else effect.Audio.UnPause(); }
                // An effect whose object is already gone is removed at once.
                if (effect.Object != null && Time.unscaledTime < effect.Until) continue;
                if (effect.Object != null) Destroy(effect.Object);
                replayEffects.RemoveAt(i);
            }
            // After a seek, a rewind or on the first frame nothing is replayed; the event clock
            // restarts at the current time.
            if (replaySeeking || replayLastEventClock < 0f || replayClock < replayLastEventClock)
            {
                replayLastEventClock = replayClock;
                replaySeeking = false;
                return;
            }
            // Events play when their time falls in the range from the last clock (excluded) to the
            // current clock (included), so an event on the boundary never plays in two consecutive
            // frames.
            if (replayClock > replayLastEventClock)
            {
                int played = 0;
                // Events from both A and B are scanned, and the time window alone decides which
                // ones play.
                IEnumerable<ReplayEvent> events = replayA.events ?? Array.Empty<ReplayEvent>();
                if (!ReferenceEquals(replayA, replayB)) events = events.Concat(replayB.events ?? Array.Empty<ReplayEvent>());
                foreach (ReplayEvent replayEvent in events)
                {
                    if (replayEvent == null || replayEvent.t <= replayLastEventClock || replayEvent.t > replayClock) continue;
                    PlayReplayEvent(replayEvent);
                    // At most 64 events play per frame, and the rest are lost because the event
                    // clock still advances to replayClock.
                    if (++played >= 64) break;
                }
                replayLastEventClock = replayClock;
            }
            replaySeeking = false;
        }

        /// <summary>
        /// Dispatches on kind and ignores unknown kinds. Bad Base64, codec errors and read errors
        /// are logged at debug level and the event is skipped.
        /// </summary>
        private void PlayReplayEvent(ReplayEvent replayEvent)
        {
            try
            {
                if (replayEvent.kind == "audio")
                {
                    // A clip name missing from replayAudioClips plays nothing.
                    if (!replayAudioClips.TryGetValue(replayEvent.clip ?? "", out AudioClip clip) || clip == null) return;
                    var holder = new GameObject("Replay audio");
                    holder.transform.position = replayEvent.position;
                    AudioSource source = holder.AddComponent<AudioSource>();
                    source.clip = clip;
                    source.volume = replayEvent.volume;
                    // Pitch scales with replay speed and is clamped to -3..3, so pitch 1.2 at 2×
                    // speed becomes 2.4.
                    source.pitch = Mathf.Clamp(replayEvent.pitch * replaySpeed, -3f, 3f);
                    source.spatialBlend = replayEvent.spatial;
                    source.Play();
                    // Lifetime is the clip length divided by the absolute pitch (at least 0.05),
                    // plus 0.1 s. A 2 s clip at pitch 2 is kept for 1.1 s.
                    replayEffects.Add(new ReplayEffect { Object = holder, Audio = source,
                        Until = Time.unscaledTime + clip.length / Mathf.Max(0.05f, Mathf.Abs(source.pitch)) + 0.1f });
                }
                else if (replayEvent.kind == "fire")
                {
                    WeaponFireEvent fire = WeaponFireCodec.DecodeRelay(Convert.FromBase64String(replayEvent.payload ?? ""));
                    if (replayActors.TryGetValue(fire.OwnerPlayerId, out RemotePlayerVisual actor) && actor != null)
                        actor.PlayWeaponFire(fire.WeaponSlot, fire.WeaponVariation, fire.FireKind, fire.AimRotation, fire.WeaponAlternate);
                    // When the shooter is the watched player, the first-person viewmodel also
                    // plays the fire.
                    if ((int)fire.OwnerPlayerId == replayPov) PlayReplayPovViewmodelFire(fire);
                    // Slot 4 draws the wide cyan line that stays longer.
                    if (replayEvent.trace) ShowReplayTrace(replayEvent.position, replayEvent.end, fire.WeaponSlot == 4);
                }
                else if (replayEvent.kind == "animation")
                {
                    PlayerAnimationEvent animation = PlayerAnimationCodec.DecodeRelay(Convert.FromBase64String(replayEvent.payload ?? ""));
                    if (replayActors.TryGetValue(animation.OwnerPlayerId, out RemotePlayerVisual actor) && actor != null)
                        actor.PlayPlayerAnimation(animation);
                }
            }
            catch (Exception error) when (error is FormatException || error is InvalidDataException || error is IOException)
            {
                Logger.LogDebug("Replay event skipped: " + error.Message);
            }
        }

        /// <summary>
        /// Draws a two-point world-space line that ReplayTransientEvents destroys after 0.3 s for
        /// rail traces or 0.1 s otherwise.
        /// </summary>
        private void ShowReplayTrace(Vector3 start, Vector3 end, bool rail)
        {
            if (replayTraceMaterial == null)
            {
                // The material is created once and shared by all traces. If the shader is not
                // found, lines keep the renderer's default material.
                Shader shader = Shader.Find("Sprites/Default");
                if (shader != null) replayTraceMaterial = new Material(shader);
            }
            var holder = new GameObject("Replay trace");
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, start);
            line.SetPosition(1, end);
            line.startWidth = rail ? 0.25f : 0.06f;
            line.endWidth = rail ? 0.25f : 0.02f;
            line.startColor = line.endColor = rail ? new Color(0.2f, 0.8f, 1f, 0.9f) : new Color(1f, 0.85f, 0.4f, 0.9f);
            if (replayTraceMaterial != null) line.sharedMaterial = replayTraceMaterial;
            replayEffects.Add(new ReplayEffect { Object = holder, Until = Time.unscaledTime + (rail ? 0.3f : 0.1f) });
        }

        private void ClearReplayEffects()
        {
            // Removes every live effect and resets the event clock to -1, so the next frame
            // replays nothing, as after a seek.
            foreach (ReplayEffect effect in replayEffects)
            {
                if (effect.Object != null) Destroy(effect.Object);
                else if (effect.Audio != null) Destroy(effect.Audio.gameObject);
            }
            replayEffects.Clear();
            replayLastEventClock = -1f;
        }

        // Playback: the watched player's HUD.

        private void BuildReplayPovHud()
        {
            // Building starts from a cleared state, so repeated builds never duplicate bindings.
            ClearReplayPovHud();
            HudController hud = HudController.Instance;
            // The native HUD is taken over only when the gun canvas and the post-process HUD
            // camera both exist. The sprite table, viewmodel and identity panel are prepared
            // regardless.
            if (hud != null && hud.gunCanvas != null &&
                MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out PostProcessV2_Handler post) && post != null && post.hudCam != null)
            {
                GameObject root = hud.gunCanvas;
                RememberNativeReplayHud(root);
                PrepareNativeReplayHud(root);
                // Every canvas under the root is switched on, including ones that were disabled.
                foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(true)) canvas.enabled = true;
                CaptureNativeReplayHudRestPose();
                CreateNativeReplayHudCamera();
                // Bindings copy each bar's sliders, texts and colours once, so per-frame updates
                // avoid searching the hierarchy.
                foreach (HealthBar bar in root.GetComponentsInChildren<HealthBar>(true))
                {
                    Slider hard = ReplayHardDamageSlider(bar);
                    replayHealthBindings.Add(new ReplayHealthBinding
                    {
                        Health = bar.hpSliders ?? Array.Empty<Slider>(), After = bar.afterImageSliders ?? Array.Empty<Slider>(),
                        Hard = hard, HardFill = bar.antiHpSliderFill, Text = bar.hpText, AntiText = bar.antiHpText,
                        ChangeTextColor = bar.changeTextColor, YellowColor = bar.yellowColor, NormalTextColor = bar.normalTextColor
                    });
                }
                foreach (WeaponHUD weapon in root.GetComponentsInChildren<WeaponHUD>(true))
                {
                    if (!ReplayWeaponImages(weapon, out Image icon, out Image glow)) continue;
                    replayWeaponBindings.Add(new ReplayWeaponBinding { Icon = icon, Glow = glow });
                    // The sprites the live HUD holds are preferred over same-named loaded sprites.
                    if (icon.sprite != null) replayWeaponIcons[icon.sprite.name] = icon.sprite;
                    if (glow != null && glow.sprite != null) replayWeaponGlows[glow.sprite.name] = glow.sprite;
                }
                replayHudRoots.Add(root);
                // The root stays hidden until UpdateReplayPovHud shows it for a watched player
                // with recorded HUD state.
                root.SetActive(false);
            }
            // Every loaded sprite is indexed by name, and the first sprite found with a given name
            // is kept.
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                if (sprite != null && !replayHudSprites.ContainsKey(sprite.name)) replayHudSprites[sprite.name] = sprite;
            PrepareReplayPovViewmodel();
            BuildReplayPovIdentity();
        }

        /// <summary>
        /// Builds a hidden overlay panel at sorting order 900 with an avatar, name, health text, a
        /// health bar, and weapon and notice labels. Offsets are in pixels from the panel's top
        /// left.
        /// </summary>
        private void BuildReplayPovIdentity()
        {
            var canvasObject = new GameObject("Replay POV identity", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            replayPovIdentityCanvas = canvasObject.GetComponent<Canvas>();
            replayPovIdentityCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            replayPovIdentityCanvas.sortingOrder = 900;
            var panelObject = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelObject.transform.SetParent(canvasObject.transform, false);
            var panel = (RectTransform)panelObject.transform;
            // Top right, clear of the status and next-level panels on the left.
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(1f, 1f);
            panel.anchoredPosition = new Vector2(-12f, -12f);
            panel.sizeDelta = new Vector2(340f, 90f);
            Image background = panelObject.GetComponent<Image>();
            background.color = new Color(0.18f, 0.18f, 0.19f, 0.76f);
            background.raycastTarget = false;
            var avatarObject = new GameObject("Avatar", typeof(RectTransform), typeof(RawImage));
            avatarObject.transform.SetParent(panel, false);
            var avatarRect = (RectTransform)avatarObject.transform;
            avatarRect.anchorMin = avatarRect.anchorMax = avatarRect.pivot = new Vector2(0f, 1f);
            avatarRect.anchoredPosition = new Vector2(8f, -8f);
            avatarRect.sizeDelta = new Vector2(64f, 64f);
            replayPovIdentityAvatar = avatarObject.GetComponent<RawImage>();
            // Avatar data arrives top row first, so the image is flipped vertically.
            replayPovIdentityAvatar.uvRect = new Rect(0f, 1f, 1f, -1f);
            replayPovIdentityAvatar.raycastTarget = false;
            replayPovIdentityName = CreateReplayLabel(panel, "", 80f, -6f, 252f, 24f, 18f, terminalFont);
            replayPovIdentityHealth = CreateReplayLabel(panel, "", 80f, -31f, 70f, 20f, 14f, terminalFont);
            var barObject = new GameObject("Health", typeof(RectTransform), typeof(Image));
            barObject.transform.SetParent(panel, false);
            var barRect = (RectTransform)barObject.transform;
            barRect.anchorMin = barRect.anchorMax = barRect.pivot = new Vector2(0f, 1f);
            barRect.anchoredPosition = new Vector2(154f, -36f);
            barRect.sizeDelta = new Vector2(176f, 10f);
            Image barBackground = barObject.GetComponent<Image>();
            barBackground.color = new Color(0.08f, 0.08f, 0.09f, 0.95f);
            barBackground.raycastTarget = false;
            var fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(barRect, false);
            var fillRect = (RectTransform)fillObject.transform;
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            replayPovIdentityHealthFill = fillObject.GetComponent<Image>();
            // A horizontal filled image lets health be shown through fillAmount.
            replayPovIdentityHealthFill.type = Image.Type.Filled;
            replayPovIdentityHealthFill.fillMethod = Image.FillMethod.Horizontal;
            replayPovIdentityHealthFill.color = new Color(0.9f, 0.12f, 0.16f, 0.95f);
            replayPovIdentityHealthFill.raycastTarget = false;
            replayPovIdentityWeapon = CreateReplayLabel(panel, "", 80f, -50f, 252f, 18f, 12f, terminalFont);
            replayPovIdentityNotice = CreateReplayLabel(panel, "", 80f, -68f, 252f, 18f, 12f, terminalFont);
            canvasObject.SetActive(false);
        }

        private void UpdateReplayPovHud()
        {
            // Player and view are read from frame A only, and a negative replayPov means no player
            // is watched.
            PlayerSnapshot player = replayPov >= 0 ? replayA.players.FirstOrDefault(p => (int)p.PlayerId == replayPov) : null;
            ReplayView view = player != null ? (replayA.views ?? Array.Empty<ReplayView>()).FirstOrDefault(v => v.player == player.PlayerId) : null;
            ReplayHudStats hud = view?.hud;
            // The native HUD shows only for a watched player whose HUD state was recorded.
            bool native = player != null && hud != null;
            foreach (GameObject root in replayHudRoots)
                if (root != null && root.activeSelf != native) root.SetActive(native);
            UpdateNativeReplayHudCamera(native);
            if (native)
            {
                ApplyRecordedNativeHudPose(player.PlayerId);
                ApplyReplayHudStats(player, hud);
            }
            UpdateReplayPovPresentation(player, hud);
        }

        private void ApplyReplayHudStats(PlayerSnapshot player, ReplayHudStats hud)
        {
            // Health is clamped to 0..200 before display, so 250 shows as 200 and -5 as 0.
            int hp = Mathf.Clamp((int)player.Health, 0, 200);
            foreach (ReplayHealthBinding binding in replayHealthBindings)
            {
                // SetValueWithoutNotify updates the sliders without firing their change callbacks.
                foreach (Slider slider in binding.Health) if (slider != null) slider.SetValueWithoutNotify(hp);
                foreach (Slider slider in binding.After) if (slider != null) slider.SetValueWithoutNotify(hp);
                if (binding.Hard != null) binding.Hard.SetValueWithoutNotify(hud.hardDamage);
                if (binding.HardFill != null) binding.HardFill.enabled = hud.hardDamage > 0f;
                if (binding.Text == null) continue;
                // The anti-HP text shows rounded hard damage, and other texts show HP in the
                // colour chosen by NativeHealthTextColor.
                if (binding.AntiText) binding.Text.text = Mathf.RoundToInt(hud.hardDamage).ToString();
                else
                {
                    binding.Text.text = hp.ToString();
                    binding.Text.color = NativeHealthTextColor(hp, binding.ChangeTextColor, binding.YellowColor, binding.NormalTextColor);
                }
            }
            // When a name is empty or not found, bindings keep their current sprite.
            Sprite icon = FindReplayHudSprite(replayWeaponIcons, hud.weaponIcon);
            Sprite glow = FindReplayHudSprite(replayWeaponGlows, hud.weaponGlow);
            foreach (ReplayWeaponBinding binding in replayWeaponBindings)
            {
                if (binding.Icon != null && icon != null) binding.Icon.sprite = icon;
                if (binding.Glow != null && glow != null) binding.Glow.sprite = glow;
            }
        }

        /// <summary>
        /// Searches the preferred table first and then the sprite table built from all loaded
        /// sprites. Returns null for an empty name or when neither has a match.
        /// </summary>
        private Sprite FindReplayHudSprite(Dictionary<string, Sprite> preferred, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (preferred.TryGetValue(name, out Sprite sprite) && sprite != null) return sprite;
            replayHudSprites.TryGetValue(name, out sprite);
            return sprite;
        }

        private void ClearReplayPovHud()
        {
            // The native HUD objects belong to the level; their state comes back through
            // RestoreReplayWorld, so only the references are dropped here.
            replayHudRoots.Clear();
            replayHealthBindings.Clear();
            replayStaminaBars.Clear();
            replayStaminaTexts.Clear();
            replayRailMeters.Clear();
            replayStyleBindings.Clear();
            replayWeaponBindings.Clear();
            replayHudSprites.Clear();
            replayWeaponIcons.Clear();
            replayWeaponGlows.Clear();
            // The HUD camera is the only HUD object destroyed here.
            if (replayHudCamera != null) Destroy(replayHudCamera.gameObject);
            replayHudCamera = null;
            ClearReplayPovIdentity();
            ClearReplayPovViewmodel();
            ClearReplayFriendHud();
            ClearReplayAvatars();
        }
    }
}
