/*
 * Defines the serializable replay records, a background decoder that buffers and rebuilds replay
 * samples for playback, and Harmony patches that decide whether the game or Bloodlink owns pause,
 * input and cursor state. ReplayPlaybackFrames starts a worker thread that decodes every sample in
 * order, shares repeated strings and unchanged pose, object and visual records between samples,
 * and publishes each sample under a lock. Playback asks it for samples, and it rebuilds full pose,
 * visual and object state by replaying stored samples forward from the nearest earlier keyframe.
 * The patches read flags on the plugin Instance and either skip the game's method or override its
 * result while Bloodlink UI, a replay or the cinema camera holds input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
#pragma warning disable IL2072
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Replays;
using ULTRAKILL.Bloodlink.UI;

namespace ULTRAKILL.Bloodlink.Core {
    public sealed partial class BloodlinkPlugin : BepInEx.BaseUnityPlugin {
        private static bool LegacyInputWorks = true;
        /// <summary>
        /// Built once, when the class is first initialized.
        /// </summary>
        private static readonly int[] availableMissions = BuildAvailableMissions();
        /// <summary>
        /// Orders snapshots by ascending PlayerId, and the one static delegate is reused for every
        /// comparison.
        /// </summary>
        private static readonly Comparison<global::ULTRAKILL.Bloodlink.Networking.PlayerSnapshot> FriendIdComparison = (a, b) => a.PlayerId.CompareTo(b.PlayerId);
        private sealed class ActiveTeamMarker {
            public uint OwnerPlayerId, Sequence;
            public Vector3 Position;
            public byte Kind;
            public float ExpiresAt;
        }
        private sealed class PendingSecretBonus {
            public SecretBonusLocation Location;
            public float ExpiresAt;
        }
        /// <summary>
        /// Groups samples into replayMotionTracks by path and creates a list the first time a path
        /// appears; samples keep their input order within a path. For example, samples with paths
        /// A, B, A give A two entries in that order and B one; a null array adds nothing.
        /// </summary>
        private void AppendReplayMotion(ReplayMotion[] samples) {
            foreach (ReplayMotion sample in samples ?? Array.Empty<ReplayMotion>()) {
                if (!replayMotionTracks.TryGetValue(sample.path, out List<ReplayMotion> track)) {
                    track = new List<ReplayMotion>();
                    replayMotionTracks[sample.path] = track;
                }
                track.Add(sample);
            }
        }

        [System.Serializable]
        private sealed class ReplayInfo {
            /// <summary>
            /// Decode requires the objects track once format is 9 or higher, so samples of earlier
            /// formats may lack it.
            /// </summary>
            public int format = 9;
            public int droppedFrames;
            public int protocol;
            public string build;
            public string scene;
            public string level;
            public string date;
            public string session;
            public string unityScene;
            public uint recordedBy;
            public string[] players;
            public string[] assets;
            public ReplayIdentity[] identities;
            public float duration;
        }
        [System.Serializable]
        private sealed class ReplayIdentity { public uint player; public ulong steamId; public string name; }
        [System.Serializable]
        private sealed class ReplayPose {
            public string path, name;
            public Vector3 p, s;
            public Quaternion r;
            public bool active, visible;
        }
        [System.Serializable]
        private sealed class ReplayEnemy {
            public string path, name;
            public int type;
            public Vector3 p;
            public Quaternion r;
        }
        [System.Serializable]
        private sealed class ReplayFrame {
            public float t, timescale = 1f;
            public PlayerSnapshot[] players;
            public ReplayPose[] poses;
            public ReplayEnemy[] enemies;
            public ReplayEvent[] events;
            public ReplayView[] views;
            public ReplayVisual[] visuals;
            public ReplayParticles[] particles;
            public ReplayLine[] lines;
            public ReplayLoop[] loops;
            public ReplayLight[] lights;
            public ReplayEnvironment environment;
            public ReplayObjectState[] objects;
            public ReplayMotion[] motion;
        }
        [System.Serializable]
        private sealed class ReplayLoop {
            public string path, clip;
            public Vector3 position;
            public float time, volume, pitch, spatial;
        }
        [System.Serializable]
        private sealed class ReplayLight {
            public string path;
            public bool enabled;
            public Color color; public float intensity, range, spot;
        }
        [System.Serializable]
        private sealed class ReplayEnvironment {
            public bool fog; public Color fogColor, ambient; public float fogDensity;
        }
        /// <summary>
        /// Takes ownership of the reader: Run disposes it when decoding finishes, fails or is
        /// stopped. All buffered samples stay in memory, bounded by the budget checked in Run.
        /// </summary>
        private sealed class ReplayPlaybackFrames : IDisposable {
            private readonly Replays.ReplayFileReader file;
            private readonly int format;
            /// <summary>
            /// Interns strings for the worker: the first instance of a value is stored and every
            /// later equal value returns that stored instance, so repeated paths and names across
            /// samples share one string. Null passes through unchanged.
            /// </summary>
            private string Share(string value) {
                if (value == null) return null;
                if (strings.TryGetValue(value, out string shared)) return shared;
                strings[value] = value;
                return value;
            }
            /// <summary>
            /// True when both are the same reference (including both null) or both are non-null
            /// with equal elements in the same order; exactly one null gives false.
            /// </summary>
            private static bool SameArray<T>(T[] a, T[] b) { return a == b || (a != null && b != null && a.SequenceEqual(b)); }
            /// <summary>
            /// For each path, keeps the last record seen; when a new record matches it in every
            /// compared field, the array slot is replaced with the earlier object so unchanged
            /// records are shared between samples, otherwise the new record becomes the one to
            /// compare against. Vector3.Equals and Quaternion.Equals compare components exactly, so
            /// any tiny change keeps the new record. Poses are not null-checked because Decode
            /// rejects samples without them.
            /// </summary>
            private void Compact(ReplayFrame frame) {
                for (int i = 0; i < frame.poses.Length; i++) {
                    ReplayPose pose = frame.poses[i];
                    pose.path = Share(pose.path); pose.name = Share(pose.name);
                    if (canonicalPoses.TryGetValue(pose.path, out ReplayPose known) && known.name == pose.name && known.active == pose.active
                        && known.visible == pose.visible && known.p.Equals(pose.p) && known.r.Equals(pose.r) && known.s.Equals(pose.s))
                        frame.poses[i] = known;
                    else canonicalPoses[pose.path] = pose;
                }
                // Objects may be null for formats below 9, so the length falls back to zero.
                for (int i = 0; i < (frame.objects?.Length ?? 0); i++) {
                    ReplayObjectState state = frame.objects[i];
                    state.path = Share(state.path);
                    if (canonicalObjects.TryGetValue(state.path, out ReplayObjectState known) && known.active == state.active
                        && known.pose == state.pose && known.p.Equals(state.p) && known.r.Equals(state.r) && known.s.Equals(state.s) && SameArray(known.renderers, state.renderers))
                        frame.objects[i] = known;
                    else canonicalObjects[state.path] = state;
                }
                // Strings inside materials and bones are shared before SameArray compares the
                // arrays. Only mesh, root, material and bone data are compared here.
                for (int i = 0; i < (frame.visuals?.Length ?? 0); i++) {
                    ReplayVisual visual = frame.visuals[i];
                    visual.path = Share(visual.path); visual.meshName = Share(visual.meshName); visual.meshFile = Share(visual.meshFile); visual.root = Share(visual.root);
                    if (visual.materials != null) for (int m = 0; m < visual.materials.Length; m++) visual.materials[m] = Share(visual.materials[m]);
                    if (visual.bones != null) for (int b = 0; b < visual.bones.Length; b++) visual.bones[b] = Share(visual.bones[b]);
                    if (canonicalVisuals.TryGetValue(visual.path, out ReplayVisual known)
                        && known.kind == visual.kind && known.meshVertices == visual.meshVertices && known.meshSubmeshes == visual.meshSubmeshes
                        && known.meshName == visual.meshName && known.meshFile == visual.meshFile && known.root == visual.root
                        && SameArray(known.materials, visual.materials) && SameArray(known.bones, visual.bones)) frame.visuals[i] = known;
                    else canonicalVisuals[visual.path] = visual;
                }
                // The remaining tracks only have their strings shared; their records are not
                // reused between samples.
                foreach (ReplayLight light in frame.lights ?? Array.Empty<ReplayLight>()) light.path = Share(light.path);
                foreach (ReplayLoop loop in frame.loops ?? Array.Empty<ReplayLoop>()) { loop.path = Share(loop.path); loop.clip = Share(loop.clip); }
                foreach (ReplayEnemy enemy in frame.enemies ?? Array.Empty<ReplayEnemy>()) { enemy.path = Share(enemy.path); enemy.name = Share(enemy.name); }
                foreach (ReplayMotion motion in frame.motion ?? Array.Empty<ReplayMotion>()) motion.path = Share(motion.path);
                foreach (ReplayLine line in frame.lines ?? Array.Empty<ReplayLine>()) line.path = Share(line.path);
                foreach (ReplayParticles particle in frame.particles ?? Array.Empty<ReplayParticles>()) { particle.path = Share(particle.path); particle.material = Share(particle.material); particle.mesh = Share(particle.mesh); }
            }
            /// <summary>
            /// Guards frames, expanded, failure, prepared and the playback snapshot maps, which the
            /// worker and the playback caller both reach.
            /// </summary>
            private readonly object gate = new object();
            /// <summary>
            /// Compacted samples by index, filled in order from 0 by the worker.
            /// </summary>
            private readonly Dictionary<int, ReplayFrame> frames = new Dictionary<int, ReplayFrame>();
            /// <summary>
            /// Small cache of fully rebuilt samples, kept at four entries by Expand.
            /// </summary>
            private readonly Dictionary<int, ReplayFrame> expanded = new Dictionary<int, ReplayFrame>();
            private readonly Dictionary<string, ReplayPose> canonicalPoses = new Dictionary<string, ReplayPose>(StringComparer.Ordinal);
            private readonly Dictionary<string, ReplayObjectState> canonicalObjects = new Dictionary<string, ReplayObjectState>(StringComparer.Ordinal);
            private readonly Dictionary<string, ReplayVisual> canonicalVisuals = new Dictionary<string, ReplayVisual>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Running state, keyed by path, that Expand builds forward sample by sample and
            /// snapshots into each rebuilt sample.
            /// </summary>
            private readonly Replays.ReplaySnapshotMap<ReplayPose> playbackPoses = new Replays.ReplaySnapshotMap<ReplayPose>(pose => pose.path);
            private readonly Replays.ReplaySnapshotMap<ReplayVisual> playbackVisuals = new Replays.ReplaySnapshotMap<ReplayVisual>(visual => visual.path);
            private readonly Replays.ReplaySnapshotMap<ReplayObjectState> playbackObjects = new Replays.ReplaySnapshotMap<ReplayObjectState>(state => state.path);
            private readonly Thread worker;
            private volatile bool stopping;
            /// <summary>
            /// Starts at -2 because index - 1 is at least -1 for any valid index, so the first
            /// Expand always rewinds to a keyframe.
            /// </summary>
            private int expandedThrough = -2;
            private Exception failure;
            private bool prepared;
            /// <summary>
            /// The worker starts at once; callers poll IsPrepared or PreparationStatus until it is
            /// done.
            /// </summary>
            internal ReplayPlaybackFrames(Replays.ReplayFileReader file, int format) {
                this.file = file; this.format = format;
                worker = new Thread(Run) { IsBackground = true, Name = "Bloodlink replay prefetch" };
                Request(0); worker.Start();
            }
            /// <summary>
            /// Throws InvalidDataException carrying the worker's failure, or
            /// ObjectDisposedException once Dispose has set stopping.
            /// </summary>
            private void Request(int index) {
                lock (gate) {
                    if (failure != null) throw new InvalidDataException("Replay decoding failed: " + failure.Message, failure);
                    if (stopping) throw new ObjectDisposedException(nameof(ReplayPlaybackFrames));
                }
            }
            /// <summary>
            /// Returns false until the whole file is decoded; then it rebuilds the sample at index
            /// and the next one, clamped to the last sample. With 100 samples, index 99 gives
            /// Expand(99) twice, and the second call is a cache hit. Rebuilding index and then
            /// index + 1 lets the second call apply just one sample.
            /// </summary>
            internal bool TryGetPair(int index, out ReplayFrame first, out ReplayFrame second) {
                Request(index);
                lock (gate) {
                    if (failure != null) throw new InvalidDataException("Replay data could not be decoded.", failure);
                    second = null;
                    first = null;
                    if (!prepared) return false;
                    first = Expand(index);
                    second = Expand(Math.Min(index + 1, file.Times.Count - 1));
                    return true;
                }
            }
            /// <summary>
            /// Checks that every sample from index to index + sampleCount - 1, clamped to the last
            /// sample, is decoded. With 12 samples, index 10 and count 5 checks 10 and 11. A count
            /// of zero or less returns true without checking for a failure.
            /// </summary>
            internal bool HasBufferedRange(int index, int sampleCount) {
                if (sampleCount <= 0) return true;
                Request(index);
                int last = Math.Min(index + sampleCount - 1, file.Times.Count - 1);
                lock (gate) {
                    if (failure != null) throw new InvalidDataException("Replay data could not be decoded.", failure);
                    for (int i = index; i <= last; i++) if (!frames.ContainsKey(i)) return false;
                    return true;
                }
            }
            /// <summary>
            /// Only the requested index is checked, which is enough because the worker decodes in
            /// order, so the keyframe Expand rewinds to is already buffered.
            /// </summary>
            internal ReplayFrame Ready(int index) {
                lock (gate) {
                    if (failure != null) throw new InvalidDataException("Replay data could not be decoded.", failure);
                    if (!frames.TryGetValue(index, out ReplayFrame _)) throw new InvalidOperationException("Replay sample is not buffered yet.");
                    return Expand(index);
                }
            }
            internal bool IsPrepared {
                get {
                    lock (gate) {
                        if (failure != null) throw new InvalidDataException("Replay preparation failed: " + failure.Message, failure);
                        return prepared;
                    }
                }
            }
            /// <summary>
            /// Decodes, compacts and publishes each sample in order. The memory check reads the
            /// heap cheaply first and forces a full collection only when that reading is over
            /// 536870912 bytes (512 MB) above the start, so uncollected garbage alone does not fail
            /// the replay. prepared becomes true only when the loop ran to the end without a stop.
            /// </summary>
            private void Run() {
                long baseline = GC.GetTotalMemory(false);
                try {
                    for (int i = 0; i < file.Times.Count && !stopping; i++) {
                        var decoded = Decode(i);
                        Compact(decoded);
                        lock (gate) frames[i] = decoded;
                        if (GC.GetTotalMemory(false) - baseline > 536870912L && GC.GetTotalMemory(true) - baseline > 536870912L)
                            throw new InvalidDataException("Replay changes exceed the 512 MB retained-memory budget. Choose a shorter recording.");
                    }
                    lock (gate) prepared = !stopping;
                } catch (OperationCanceledException) when (stopping) {
                } catch (Exception exception) { lock (gate) { failure = exception; frames.Clear(); } }
                finally { canonicalPoses.Clear(); canonicalObjects.Clear(); canonicalVisuals.Clear(); strings.Clear(); file.Dispose(); }
            }
            /// <summary>
            /// The percentage uses long arithmetic and divides by at least 1, so an empty file
            /// shows 0 / 0 (0%). For example, 250 of 1000 samples gives 25%.
            /// </summary>
            internal string PreparationStatus {
                get { lock (gate) return "Preparing replay: " + frames.Count + " / " + file.Times.Count + " samples (" + (100L * frames.Count / Math.Max(1, file.Times.Count)) + "%)"; }
            }
            /// <summary>
            /// A cached index is returned as is. If the previous rebuild was index - 1, the maps
            /// already hold that state and only index is applied; otherwise it steps back to the
            /// nearest keyframe at or before index, or to 0, and reapplies from there. With
            /// keyframes at 0 and 30, a seek from 10 to 45 applies 30 through 45.
            /// </summary>
            private ReplayFrame Expand(int index) {
                if (expanded.TryGetValue(index, out ReplayFrame cached)) return cached;
                int first = index;
                if (expandedThrough != index - 1) while (first > 0 && !file.Keyframes[first]) first--;
                for (int i = first; i <= index; i++) {
                    ReplayFrame source = frames[i];
                    playbackPoses.Apply(source.poses, file.Keyframes[i]);
                    playbackVisuals.Apply(source.visuals, file.Keyframes[i]);
                    playbackObjects.Apply(source.objects, file.Keyframes[i]);
                }
                ReplayFrame target = frames[index];
                // Tracks other than poses, visuals and objects are taken by reference from the
                // stored sample at index.
                var value = new ReplayFrame { t = target.t, timescale = target.timescale, players = target.players, enemies = target.enemies,
                    events = target.events, views = target.views, particles = target.particles, lines = target.lines, loops = target.loops,
                    lights = target.lights, environment = target.environment, motion = target.motion,
                    poses = playbackPoses.Snapshot(), visuals = playbackVisuals.Snapshot(), objects = playbackObjects.Snapshot() };
                expandedThrough = index; expanded[index] = value;
                while (expanded.Count > 4) expanded.Remove(expanded.Keys.Where(key => key != index).OrderByDescending(key => Math.Abs((long)key - index)).First());
                return value;
            }
            /// <summary>
            /// The loop covers only the sample at index. The sample's own time is replaced with the
            /// entry from the reader's time table. Duplicate player IDs are rejected: IDs 1, 2, 2
            /// give 2 distinct against 3 entries and throw.
            /// </summary>
            private ReplayFrame Decode(int index) {
                int first = index; ReplayFrame frame = null;
                for (int i = first; i <= index && !stopping; i++) {
                    frame = Replays.ReplayJson.FromJson<ReplayFrame>(file.ReadJson(i, format));
                    if (frame == null || frame.players == null || frame.poses == null || (format >= 9 && frame.objects == null))
                        throw new InvalidDataException("Replay sample is missing a required state track.");
                    if (frame.players.Any(player => player == null) || frame.players.Select(player => player.PlayerId).Distinct().Count() != frame.players.Length) throw new InvalidDataException("Replay sample contains invalid player identities.");
                    frame.t = file.Times[i];
                }
                // Run catches this while stopping, so a stopped decode ends without recording a
                // failure.
                if (stopping) throw new OperationCanceledException();
                return frame;
            }
            /// <summary>
            /// Only sets the flag; the worker sees it between samples and disposes the reader
            /// itself, so this does not wait for the thread.
            /// </summary>
            public void Dispose() { stopping = true; }
        }
        [System.Serializable]
        private sealed class ReplayEvent {
            public float t;
            public string kind, clip, payload;
            public Vector3 position, end;
            public float volume, pitch, spatial;
            public bool trace;
        }
        [System.Serializable]
        private sealed class ReplayView {
            public uint player;
            public Vector3 position;
            public Quaternion rotation;
            public float fov, received;
            public Bloodlink.Replays.ReplayHudStats hud;
            public bool hasNativeHudPose;
            public Vector3 nativeHudPosition; public Quaternion nativeHudRotation; public float nativeHudFov;
        }
        private sealed class ReplayEffect { internal GameObject Object; internal float Until; internal AudioSource Audio; }
        [System.Serializable]
        private sealed class ReplayMotion {
            public string path;
            public float t;
            public Vector3 p, s;
            public Quaternion r;
            public float fov;
        }
        private sealed class ReplayFriendCard {
            internal uint PlayerId;
            internal GameObject Root;
            internal RawImage Avatar;
            internal TMP_Text Name, Health, Weapon;
            internal Slider Bar;
        }
        [System.Serializable]
        private sealed class ReplayObjectState {
            public string path;
            public bool active, pose;
            public Vector3 p, s;
            public Quaternion r;
            public bool[] renderers;
        }
        private sealed class ReplayObjectCapture { internal Transform Transform; internal string Path; internal Renderer[] Renderers; }
        private sealed class ReplayObjectBinding {
            internal Transform Transform;
            internal Renderer[] Renderers;
            internal ReplayObjectState Last;
            internal ReplayObjectState Next;
            internal bool Interpolating;
        }
        private sealed class ReplayPoseBinding {
            internal Transform Target;
            internal Renderer Renderer;
            internal ReplayPose Current;
            internal ReplayPose Next;
            internal bool Moving;
        }
        private sealed class ReplayHealthBinding {
            internal Slider[] Health, After;
            internal Slider Hard;
            internal Image HardFill;
            internal TMP_Text Text;
            internal bool AntiText, ChangeTextColor, YellowColor;
            internal Color NormalTextColor;
        }
        private sealed class ReplayStyleBinding { internal Image Rank; internal GameObject Content; internal Sprite[] Ranks; internal Slider Meter; internal TMP_Text Info; }
        private sealed partial class ReplayWeaponBinding { internal Image Icon, Glow; }
        // While a replay or the cinema camera owns input, skipping the options update
        // preserves the native pause and the game's original cursor state.
        [HarmonyLib.HarmonyPatch(typeof(OptionsManager), "Update")]
        private static class CinemaPauseOwnershipPatch {
            /// <summary>
            /// Harmony skips the original when either prefix on OptionsManager.Update returns
            /// false, so this and the next patch each can block it.
            /// </summary>
            private static bool Prefix() { return Instance == null || (!Instance.replayActive && !Instance.replayLoading && Instance.cinemaCamera == null); }
        }
        [HarmonyLib.HarmonyPatch(typeof(OptionsManager), "Update")]
        private static class RouteBloodlinkPauseKeyPatch {
            /// <summary>
            /// NativePauseRoutingPolicy gets the main-menu flag, whether the panel, loading overlay
            /// or chat is taking input, and the frame on which Bloodlink used Escape together with
            /// the current frame, and decides whether the game's options update runs.
            /// </summary>
            private static bool Prefix(OptionsManager __instance) {
                BloodlinkPlugin mod = Instance;
                return mod == null || NativePauseRoutingPolicy.AllowNativeUpdate(__instance.mainMenu, mod.showPanel || mod.loadingOverlayInputActive || mod.chatTyping,
                    mod.bloodlinkEscapeConsumedFrame, Time.frameCount);
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(OptionsManager), "UnPause")]
        private static class UnpauseMenuInputPatch {
            /// <summary>
            /// Runs after the game's UnPause and acts only when that left the game out of the main
            /// menu and unpaused; it records the manager and asks for gameplay input to be
            /// restored.
            /// </summary>
            private static void Postfix(OptionsManager __instance) {
                BloodlinkPlugin mod = Instance;
                if (mod == null || __instance.mainMenu || __instance.paused) return;
                mod.nativeResumeSource = __instance;
                mod.nativeResumeRequested = true;
                mod.RequestGameplayInputRestore();
            }
        }
        /// <summary>
        /// Has no Harmony attribute; Apply and Restore are called directly.
        /// </summary>
        private static class EnforceMultiplayerPanelInputStatePatch {
            private static bool playerActionsCaptured;
            private static bool savedUi, savedMovement, savedFist, savedWeapon, savedHud;
            /// <summary>
            /// The action-map states are saved only on the first call after a Restore, so repeated
            /// calls keep the state from before the first one. The gameplay maps are disabled and
            /// UI is enabled, and the cursor is freed even when no InputManager is found.
            /// </summary>
            internal static void Apply(GameStateManager manager) {
                InputManager input = null;
                if (MonoSingleton<InputManager>.TryGetInstance(out input) && input.InputSource != null) {
                    if (!playerActionsCaptured) {
                        InputActions captured = input.InputSource.Actions;
                        savedUi = captured.UI.enabled;
                        savedMovement = captured.Movement.enabled;
                        savedFist = captured.Fist.enabled;
                        savedWeapon = captured.Weapon.enabled;
                        savedHud = captured.HUD.enabled;
                        playerActionsCaptured = true;
                    }
                    InputActions actions = input.InputSource.Actions;
                    actions.Movement.Disable(); actions.Fist.Disable(); actions.Weapon.Disable(); actions.HUD.Disable();
                    actions.UI.Enable();
                }
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            /// <summary>
            /// While the panel, loading overlay or chat still takes input, this reapplies the lock
            /// instead of restoring. Otherwise it restores the saved maps and clears the capture
            /// flag, even without an InputManager, so the next Apply saves fresh states. The cursor
            /// is left unchanged.
            /// </summary>
            internal static void Restore(GameStateManager manager, bool playerLocked, bool cameraLocked, bool cursorLocked) {
                BloodlinkPlugin mod = Instance;
                if (mod != null && (mod.showPanel || mod.loadingOverlayInputActive || mod.chatTyping)) { Apply(manager); return; }
                InputManager input = null;
                if (playerActionsCaptured && MonoSingleton<InputManager>.TryGetInstance(out input) && input.InputSource != null) {
                    InputActions actions = input.InputSource.Actions;
                    if (savedUi) actions.UI.Enable(); else actions.UI.Disable();
                    if (savedMovement) actions.Movement.Enable(); else actions.Movement.Disable();
                    if (savedFist) actions.Fist.Enable(); else actions.Fist.Disable();
                    if (savedWeapon) actions.Weapon.Enable(); else actions.Weapon.Disable();
                    if (savedHud) actions.HUD.Enable(); else actions.HUD.Disable();
                }
                playerActionsCaptured = false;
            }
            /// <summary>
            /// True if any of the five maps is enabled.
            /// </summary>
            private static bool ArePlayerActionsEnabled(InputActions actions) {
                return actions.UI.enabled || actions.Movement.enabled || actions.Fist.enabled || actions.Weapon.enabled || actions.HUD.enabled;
            }
        }
        // Game-state inputs are the ultimate source for scripts that would otherwise
        // enable FPS inputs. That centralizes the conflict instead of patching each of them.
        [HarmonyLib.HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.PlayerInputLocked), HarmonyLib.MethodType.Getter)]
        private static class MultiplayerPanelPlayerInputGetterPatch {
            /// <summary>
            /// Only ever forces true, so the game's own locks stay in effect when Bloodlink UI is
            /// closed.
            /// </summary>
            private static void Postfix(ref bool __result) {
                BloodlinkPlugin mod = Instance;
                if (mod != null && mod.IsUiInputLocked) __result = true;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.CameraLocked), HarmonyLib.MethodType.Getter)]
        private static class MultiplayerPanelCameraInputGetterPatch {
            /// <summary>
            /// Like the player getter, this only forces the camera lock on and never releases a
            /// lock the game set.
            /// </summary>
            private static void Postfix(ref bool __result) {
                BloodlinkPlugin mod = Instance;
                if (mod != null && mod.IsUiInputLocked) __result = true;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.CursorLocked), HarmonyLib.MethodType.Getter)]
        private static class MultiplayerPanelCursorGetterPatch {
            /// <summary>
            /// During a replay the cursor is locked unless replayMouse is set. Otherwise it is
            /// unlocked while Bloodlink UI holds input, or while connected with a dead local player
            /// whose spectator HUD is shown; in every other case the game's value stands.
            /// </summary>
            private static void Postfix(ref bool __result) {
                BloodlinkPlugin mod = Instance;
                if (mod != null && mod.replayActive) {
                    __result = !mod.replayMouse;
                } else if (mod != null
                    && (mod.IsUiInputLocked || (mod.IsConnected && mod.localPlayer != null && mod.localPlayer.dead && mod.spectator.ShowHud))) __result = false;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(EventSystem), "Update")]
        private static class BlockUnderlyingGameUiWhileBloodlinkOpenPatch {
            /// <summary>
            /// Skips the scene EventSystem's update, and with it the handling of UI input, while
            /// Bloodlink UI is locking input.
            /// </summary>
            private static bool Prefix() { BloodlinkPlugin mod = Instance; return mod == null || !mod.IsUiInputLocked; }
        }
        [HarmonyLib.HarmonyPatch(typeof(ULTRAKILL.Cheats.Flight), "Update")]
        private static class SlashFlightUiPatch {
            /// <summary>
            /// Skips the flight update and zeroes the player's velocity, so the player stays in
            /// place while Bloodlink UI is open.
            /// </summary>
            private static bool Prefix() {
                if (Instance == null || !Instance.IsUiInputLocked) return true;
                var movement = NewMovement.Instance;
                if (movement != null && movement.rb != null) movement.rb.velocity = Vector3.zero;
                return false;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(ULTRAKILL.Cheats.Noclip), "UpdateTick")]
        private static class SlashNoclipUiPatch {
            /// <summary>
            /// Skips the noclip tick and returns a zero vector while Bloodlink UI holds input.
            /// </summary>
            private static bool Prefix(ref Vector3 __result) {
                if (Instance == null || !Instance.IsUiInputLocked) return true;
                __result = Vector3.zero;
                return false;
            }
        }
        [HarmonyLib.HarmonyPatch(typeof(EnemyIdentifier), "OnEnable")]
        private static class EnemyActivationDiscoveryPatch {
            /// <summary>
            /// Runs after the enemy's own OnEnable, and reports the activation to enemy sync only
            /// while connected.
            /// </summary>
            private static void Postfix(EnemyIdentifier __instance) {
                BloodlinkPlugin mod = Instance;
                if (mod != null && mod.IsConnected) mod.enemySync.NoteEnemyActivation(__instance);
            }
        }
    }
}
#pragma warning restore IL2072
