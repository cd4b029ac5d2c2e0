/*
 * Builds the terminal's replay list from folders on disk, captures ambient state (looping audio,
 * lights, fog and ambient colour) and transform poses into recorded frames, and reapplies ambient
 * state from the current frame during playback. Capture reads arrays that an incremental walk over
 * the active scene's hierarchy refills. TickReplayDiscovery spreads that walk across calls and
 * swaps the results into the retained arrays only when a walk completes. ResetReplayDiscovery
 * clears everything, so TickReplayDiscovery reports false until a new walk finishes.
 * CaptureReplayPoses relies on the path and renderer caches that the walk fills.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Replays;
namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        #region MENU PAGES
        /// <summary>
        /// Rebuilds the replay page: frees old cover textures, scans replay folders, keeps one
        /// folder per session, and adds a clickable row per session, listed in reverse path order,
        /// with its cover and aggregated metadata.
        /// </summary>
        void BuildTerminalReplays()
        {
            // Each rebuild loads covers anew, so textures from the previous build are destroyed
            // here rather than left alive.
            foreach (Texture2D texture in replayCovers)
            {
                if (texture != null) Destroy(texture);
            }
            replayCovers.Clear();
            // Ensures the folder exists so GetDirectories does not throw on first use; it does
            // nothing if the folder is already there.
            Directory.CreateDirectory(ReplayFolder);
            // Ascending order matters: the first folder seen for a session becomes its
            // representative.
            string[] directories = Directory.GetDirectories(ReplayFolder)
                .OrderBy(directory => directory).ToArray();
            var sessions = new Dictionary<string, string>();
            foreach (string directory in directories)
            {
                try
                {
                    var probe = ReplayJson.FromJson<ReplayInfo>(File.ReadAllText(Path.Combine(directory, "info.json")));
                    // && binds tighter than ||, so a folder is skipped when (format is 8 or above
                    // and the ready marker is missing), or the scene is not a campaign scene, or
                    // the frames hold no players. A format 7 folder without the marker passes the
                    // first test.
                    if (probe.format >= 8 && !File.Exists(Path.Combine(directory, "frames.blr.ready")) ||
                        !IsReplayCampaignScene(probe.scene) || !ReplayRecordingProbe.HasPlayers(Path.Combine(directory, "frames.blr"), probe.format)) continue;
                    // A folder without a session id uses its own path as the key, so it always
                    // gets its own row.
                    string session = string.IsNullOrEmpty(probe.session) ? directory : probe.session;
                    // Later folders of the same session are ignored; the row still covers them
                    // through FindReplaySegments.
                    if (!sessions.ContainsKey(session)) sessions[session] = directory;
                }
                catch (Exception exception) { Logger.LogWarning("Replay metadata: " + exception.Message); }
            }
            string[] replays = sessions.Values.OrderByDescending(x => x).ToArray();
            EnsureReplayConfiguration();
            var rt = TerminalCard(terminalPage.transform, "R E P L A Y S", 20f, 58f, 1140f, 470f);
            // Turning recording off stops the active recording. Turning it on clears the fault
            // scene and error so an earlier failure is not carried over. Either way the page is
            // rebuilt to relabel the button.
            TerminalButton(rt, replayRecordingEnabled.Value ? "STOP RECORDING" : "RECORD NEXT MATCH", 16f, 48f, 330f, 42f, () =>
            {
                replayRecordingEnabled.Value = !replayRecordingEnabled.Value;
                if (!replayRecordingEnabled.Value) { StopReplayRecording(); }
                else { replayRecordingFault = false; replayFaultScene = null; replayError = ""; }
                ShowTerminalScreen(3);
            });
            TerminalButton(rt, "REFRESH", 366f, 48f, 180f, 42f, () => ShowTerminalScreen(3));
            Button detailButton = TerminalButton(rt, replayDetailedCapture.Value
                ? "CAPTURE: FULL FX" : "CAPTURE: BASIC", 566f, 48f, 360f, 42f, () =>
            {
                // Capture mode is locked while a writer is open; the binding below also greys the
                // button out.
                if (replayWriter != null) return;
                replayDetailedCapture.Value = !replayDetailedCapture.Value;
                ShowTerminalScreen(3);
            });
            BindTerminal(() => detailButton.interactable = replayWriter == null);
            TMP_Text notice = TerminalLabel(rt, "", 16f, 98f, 1100f, 36f, 16f, false);
            // The bound text is reevaluated, so a new replayError shows up after the fixed help
            // line.
            BindTerminal(() => notice.text = "F8: RECORD // F6: FREECAM // BASIC: WORLD + ENEMIES // FULL FX: PARTICLES, HIGHER COST. " + replayError);
            // Content height is 148 per row with a floor of 310. For example, 5 replays give 740
            // and 1 replay gives 310.
            RectTransform scroll = TerminalScroll(rt, 12f, 140f, 1110f, 310f, Mathf.Max(310, replays.Length * 148));
            int row = 0;
            foreach (string directory in replays)
            {
                try
                {
                    // The stored info is overwritten with totals across every segment. Two
                    // segments of 60s and 45s show as 105s, levels are joined with " > ", and
                    // duplicate player names are removed.
                    var info = ReplayJson.FromJson<ReplayInfo>(File.ReadAllText(Path.Combine(directory, "info.json")));
                    List<ReplaySegment> segments = FindReplaySegments(directory);
                    info.level = string.Join(" > ", segments.Select(segment => segment.Info.level));
                    info.duration = segments.Sum(segment => segment.Info.duration);
                    info.players = segments.SelectMany(segment => segment.Info.players ?? Array.Empty<string>()).Distinct().ToArray();
                    // row advances only for rows that got this far, so rows stay contiguous when a
                    // folder throws.
                    float y = row++ * 148;
                    string path = directory;
                    Button row_button = TerminalButton(scroll, "", 0f, y, 1080f, 136f, () => OpenReplay(path));
                    string cover = Path.Combine(directory, "cover.png");
                    if (File.Exists(cover))
                    {
                        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's
                        // size. The texture is tracked in replayCovers so the next rebuild can
                        // destroy it.
                        var texture = new Texture2D(2, 2);
                        ImageConversion.LoadImage(texture, File.ReadAllBytes(cover));
                        replayCovers.Add(texture);
                        var image = TerminalRect("Cover", row_button.transform, 8f, 8f, 208f, 117f).gameObject.AddComponent<RawImage>();
                        image.texture = texture; image.raycastTarget = false;
                    }
                    // The label ignores raycasts so clicks fall through to the row button. Format
                    // 9 and above is labelled as full world state.
                    var label = TerminalLabel(row_button.transform,
                        info.level + "\n" + string.Join(", ", info.players ?? Array.Empty<string>()) +
                        "\n" + info.date + "  //  " + Mathf.RoundToInt(info.duration) + "s\n" +
                        (info.format >= 9 ? "RECORDED WORLD STATE" : "LEGACY - PARTIAL SCENE DATA"), 234f, 12f, 820f, 110f, 20f, false); label.raycastTarget = false;
                }
                catch (Exception exception) { Logger.LogWarning("Skipping replay: " + exception.Message); }
            }
            // Shown when no row was built, including when every folder failed to load.
            if (row == 0) TerminalLabel(scroll, "NO REPLAYS YET — PLAY AN ONLINE MATCH", 20f, 20f, 1000f, 50f, 22f, false);
        }
        #endregion

        #region TERMINAL REPLAYS

        /// <summary>
        /// Records looping audio that is actually playing, excluding voice sources, along with
        /// every tracked light and the global fog and ambient settings. A light's enabled flag
        /// needs both the component and its hierarchy to be active.
        /// </summary>
        void CaptureReplayAmbient(ReplayFrame frame)
        {
            frame.loops = replaySoundSources.Where(source => source != null && source.enabled &&
                source.gameObject.activeInHierarchy && source.isPlaying && source.loop && source.clip != null &&
                source.GetComponent<Voice.VoiceAudioMarker>() == null).Select(source =>
                new ReplayLoop { path = ReplayPath(source.transform), clip = source.clip.name,
                    position = source.transform.position, time = source.time,
                    volume = source.volume, pitch = source.pitch, spatial = source.spatialBlend }).ToArray();
            frame.lights = replayLights.Where(light => light != null).Select(light => new ReplayLight
            {
                path = ReplayPath(light.transform), enabled = light.enabled && light.gameObject.activeInHierarchy,
                color = light.color, intensity = light.intensity, range = light.range, spot = light.spotAngle
            }).ToArray();
            frame.environment = new ReplayEnvironment { fog = RenderSettings.fog, fogColor = RenderSettings.fogColor,
                fogDensity = RenderSettings.fogDensity, ambient = RenderSettings.ambientLight };
        }

        /// <summary>
        /// Destroys the playback loop objects and forgets them, for example when playback ends.
        /// </summary>
        void ClearReplayLoops()
        {
            foreach (AudioSource source in replayLoopSources.Values)
                if (source != null) Destroy(source.gameObject);
            replayLoopSources.Clear();
        }

        /// <summary>
        /// Brings the playback loop sources in line with frame replayA. It first removes sources
        /// whose path is absent from the frame, then creates or updates one source per loop with a
        /// loaded clip. Last, it pushes light values onto scene lights and applies the recorded fog
        /// and ambient settings.
        /// </summary>
        void ApplyReplayAmbient()
        {
            ReplayLoop[] loops = replayA.loops ?? Array.Empty<ReplayLoop>();
            // Keys are copied first because removing entries while enumerating the live key
            // collection would throw.
            string[] stale = replayLoopSources.Keys.ToArray();
            foreach (string path in stale)
            {
                bool active = loops.Any(loop => loop.path == path);
                if (!active)
                {
                    if (replayLoopSources[path] != null) Destroy(replayLoopSources[path].gameObject);
                    replayLoopSources.Remove(path);
                }
            }
            foreach (ReplayLoop loop in loops)
            {
                // Loops whose clip is unknown or not yet loaded are skipped and retried on a later
                // call.
                if (!replayAudioClips.TryGetValue(loop.clip ?? "", out AudioClip clip) ||
                    clip == null || clip.loadState != AudioDataLoadState.Loaded) continue;
                if (!replayLoopSources.TryGetValue(loop.path, out AudioSource source) || source == null)
                {
                    source = new GameObject("Replay loop audio").AddComponent<AudioSource>();
                    source.loop = true; source.clip = clip; replayLoopSources[loop.path] = source;
                    // The start time is kept inside the clip. A 10s clip recorded at 12s starts at
                    // 9.99s, and a negative time starts at 0.
                    source.time = Mathf.Clamp(loop.time, 0f, Mathf.Max(0f, clip.length - 0.01f)); source.Play();
                }
                source.transform.position = loop.position; source.volume = loop.volume;
                // Pitch follows playback speed within Unity's range. Pitch 1.8 at speed 2 gives
                // 3.6, which clamps to 3.
                source.pitch = Mathf.Clamp(loop.pitch * replaySpeed, -3f, 3f); source.spatialBlend = loop.spatial;
                // The source is reseeked only when it has drifted more than 0.3s, so small jitter
                // does not cause audible skips.
                if (Mathf.Abs(source.time - loop.time) > 0.3f)
                    source.time = Mathf.Clamp(loop.time, 0f, Mathf.Max(0f, clip.length - 0.01f));
                if (replayPaused) source.Pause(); else source.UnPause();
            }
            foreach (ReplayLight light in replayA.lights ?? Array.Empty<ReplayLight>())
            {
                // Lights are matched to scene objects by recorded path; lights whose target is
                // missing or has no Light are skipped.
                if (!replayTargets.TryGetValue(light.path, out Transform target) || target == null) continue;
                Light component = target.GetComponent<Light>(); if (component == null) continue;
                component.enabled = light.enabled; component.color = light.color;
                component.intensity = light.intensity; component.range = light.range; component.spotAngle = light.spot;
            }
            ReplayEnvironment environment = replayA.environment;
            // Frames without an environment leave the current render settings untouched.
            if (environment != null)
            {
                RenderSettings.fog = environment.fog; RenderSettings.fogColor = environment.fogColor;
                RenderSettings.fogDensity = environment.fogDensity; RenderSettings.ambientLight = environment.ambient;
            }
        }

        void DisposeReplayData()
        {
            // When the frame buffer exists, only it is disposed here. The reader is disposed
            // directly only without a buffer. Both references are cleared either way.
            if (replayFrames != null) { replayFrames.Dispose(); replayFrames = null; }
            else { replayReader?.Dispose(); }
            replayReader = null; replayBuffering = false;
        }

        ReplayFrame ReadReplayFrame(int index)
        {
            return replayFrames.Ready(index);
        }

        bool ReplayStartFramesReady()
        {
            // A pending start at or past the last frame time maps to the last interval; otherwise
            // the reader locates the interval.
            int interval = replayPendingStart >= replayTimes[replayTimes.Count - 1]
                ? replayTimes.Count - 1 : replayReader.FindInterval(replayPendingStart);
            return replayFrames.IsPrepared && replayFrames.TryGetPair(interval, out _, out _);
        }

        /// <summary>
        /// Takes the network's player snapshots and overwrites the local player's entry with values
        /// read from the live movement, camera, ground check and gun objects.
        /// </summary>
        PlayerSnapshot[] CaptureReplayPlayers()
        {
            PlayerSnapshot[] snapshots = network.Players.Values.Select(player => player.Clone()).ToArray();
            PlayerSnapshot local = snapshots.FirstOrDefault(player => player.PlayerId == network.LocalPlayerId);
            // Without a local entry or a live local player, the network values are returned
            // unchanged.
            if (local == null || localPlayer == null) return snapshots;
            local.Position = localPlayer.transform.position;
            if (localPlayer.rb != null) local.Velocity = localPlayer.rb.velocity;
            local.Rotation = localPlayer.transform.rotation;
            local.ViewRotation = localPlayer.cc != null && localPlayer.cc.cam != null
                ? localPlayer.cc.cam.transform.rotation : local.Rotation;
            // Health is clamped into the ushort range, so a negative hp records as 0.
            local.Health = (ushort)Mathf.Clamp(localPlayer.hp, 0, ushort.MaxValue);
            // Flags are rebuilt from zero so stale bits from the network copy do not survive.
            local.MovementFlags = 0;
            if (localPlayer.boost) local.MovementFlags |= 1;
            if (localPlayer.sliding) local.MovementFlags |= PlayerMovementFlags.Sliding;
            if (localPlayer.dead) local.MovementFlags |= PlayerMovementFlags.Dead;
            if (localPlayer.gc != null && localPlayer.gc.onGround) local.MovementFlags |= PlayerMovementFlags.Grounded;
            GunControl gun = localGun;
            if (gun != null)
            {
                local.WeaponSlot = Networking.WeaponInventoryPolicy.ToNetworkSlot(gun.currentSlotIndex);
                // The variation index is clamped to 0..255 to fit the byte field.
                local.WeaponVariation = (byte)Mathf.Clamp(gun.currentVariationIndex, 0, byte.MaxValue);
                local.WeaponName = gun.currentWeapon != null ? gun.currentWeapon.name : "";
                var identifier = gun.currentWeapon != null ? gun.currentWeapon.GetComponent<WeaponIdentifier>() : null;
                local.WeaponAlternate = identifier != null && identifier.alternateVersion;
            }
            return snapshots;
        }

        /// <summary>
        /// Stops any walk in progress and empties every discovery set and per-node cache.
        /// TickReplayDiscovery then returns false until a fresh walk completes.
        /// </summary>
        void ResetReplayDiscovery()
        {
            replayDiscovery?.Clear();
            replayInitialDiscoveryDone = false;
            replayDiscoveredAudio.Clear(); replayDiscoveredLights.Clear(); replayDiscoveredParticles.Clear();
            replayDiscoveredEnemies.Clear(); replayDiscoveredRenderers.Clear(); replayDiscoveredTracks.Clear();
            replayNodeRenderers.Clear(); replayTrackRenderers.Clear(); replayCaptureParticles = Array.Empty<ParticleSystem>();
        }

        void VisitReplayDiscovery(Transform target)
        {
            // A dying loaded scene remains reachable until Unity finishes removing it.
            if (!target || target.gameObject.scene.handle != replayDiscoveryScene) return;
            // Audio, lights, particles and enemies are collected whether or not the node counts as
            // a world object. Lights and enemies also become pose tracks together with their
            // ancestors.
            AudioSource audioSource = target.GetComponent<AudioSource>(); if (audioSource) replayDiscoveredAudio.Add(audioSource);
            Light light = target.GetComponent<Light>(); if (light) { replayDiscoveredLights.Add(light); AddReplayDiscoveryTrack(target); }
            ParticleSystem particle = target.GetComponent<ParticleSystem>(); if (particle) replayDiscoveredParticles.Add(particle);
            EnemyIdentifier enemy = target.GetComponent<EnemyIdentifier>();
            if (enemy) { replayDiscoveredEnemies.Add(enemy); AddReplayDiscoveryTrack(target); RememberReplayEnemyAssets(enemy.enemyType, enemy.name); }
            bool replayObject = IsReplayWorldObject(target);
            if (replayObject) RegisterReplayObject(target, true);
            // Renderers are gathered only for world objects that are not under the local player or
            // a remote player visual.
            if (!replayObject ||
                target.GetComponentInParent<NewMovement>(true) ||
                target.GetComponentInParent<Players.RemotePlayerVisual>(true)) return;
            // Fills a reused list, so there is no allocation per visited node.
            target.GetComponents(replayNodeRenderers);
            foreach (Renderer renderer in replayNodeRenderers)
            {
                // Basic mode tracks only renderers under enemies, doors, breakables,
                // physics bodies, animators and projectiles.
                if (!replayDetailedCapture.Value && !(target.GetComponentInParent<EnemyIdentifier>() ||
                    target.GetComponentInParent<Door>() || target.GetComponentInParent<Breakable>() ||
                    target.GetComponentInParent<Rigidbody>() || target.GetComponentInParent<Animator>() ||
                    target.GetComponentInParent<Projectile>() || target.GetComponentInParent<Nail>() ||
                    target.GetComponentInParent<Coin>() || target.GetComponentInParent<Grenade>() ||
                    target.GetComponentInParent<Cannonball>() || target.GetComponentInParent<GasolineProjectile>())) continue;
                // Bones of skinned meshes become tracks as well, so the captured poses carry the
                // mesh's animation.
                replayDiscoveredRenderers.Add(renderer); replayTrackRenderers[target] = renderer;
                AddReplayDiscoveryTrack(target);
                if (renderer is SkinnedMeshRenderer skinned) foreach (Transform bone in skinned.bones)
                            { if (bone != null) AddReplayDiscoveryTrack(bone); }
            }
        }

        // Walked ancestors join the live collection; the invariant up the chain
        // stops a walk from re-climbing an already adopted path.
        void AddReplayDiscoveryTrack(Transform target)
        {
            // HashSet.Add returns false once a transform is present, which ends the climb. Adding
            // two sibling bones climbs from the first up to the root, but the second stops at
            // their shared parent.
            while (target != null && replayDiscoveredTracks.Add(target)) { target = target.parent; }
        }

        /// <summary>
        /// Runs one slice of discovery per call. It lazily builds the walker, starts a new walk
        /// over the active scene's roots once the rescan time has passed, and advances it. While a
        /// walk is unfinished it returns the previous completion state. When the walk finishes, it
        /// publishes the results and returns true.
        /// </summary>
        bool TickReplayDiscovery()
        {
            if (replayDiscovery == null)
            {
                replayDiscovery = new IncrementalTreeWalk<Transform>(
                    t => t != null,
                    t => t.childCount,
                    (t, i) => t.GetChild(i),
                    VisitReplayDiscovery);
            }

            if (!replayDiscovery.Active)
            {
                // Between scans the previous result stands.
                if (Time.unscaledTime < replayNextScan) return replayInitialDiscoveryDone;
                // The handle recorded here makes VisitReplayDiscovery ignore nodes from any other
                // scene, such as one still unloading.
                replayDiscoveryScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                replayDiscoveredAudio.Clear(); replayDiscoveredLights.Clear(); replayDiscoveredParticles.Clear();
                replayDiscoveredEnemies.Clear(); replayDiscoveredRenderers.Clear(); replayDiscoveredTracks.Clear();
                replayDiscovery.Begin(UnityEngine.SceneManagement.SceneManager.GetActiveScene()
                    .GetRootGameObjects().Select(root => root.transform));
            }

            FrameWorkBudget budget = FrameWorkBudget.Start(1.0d, 8);
            // At most 1024 nodes per call, also bounded by the frame budget; false means nodes
            // remain.
            if (!replayDiscovery.Advance(1024, budget)) return replayInitialDiscoveryDone;
            // The next maintenance scan starts 3 seconds after this one finishes.
            replayNextScan = Time.unscaledTime + 3f;
            // Only current-scene assets may replace retained references. A
            // delayed maintenance scan can still be finishing while the next
            // mission has already adopted its own hierarchy.
            replaySoundSources = replayDiscoveredAudio.Where(a => a != null).ToArray();
            replayLights = replayDiscoveredLights.Where(l => l != null).ToArray();
            replayCaptureParticles = replayDiscoveredParticles.Where(p => p != null).ToArray();
            // Enemies, renderers and tracks merge new finds with the retained arrays, dropping
            // destroyed or other-scene entries. An object missed by this walk but still alive is
            // kept. Audio, lights and particles are replaced outright.
            replayEnemies = replayDiscoveredEnemies.Concat(replayEnemies)
                .Where(e => e != null && e.gameObject.scene.handle == replayDiscoveryScene).Distinct().ToArray();
            replayRenderers = replayDiscoveredRenderers.Concat(replayRenderers)
                .Where(r => r != null && r.gameObject.scene.handle == replayDiscoveryScene).Distinct().ToArray();
            replayDiscoveredTracks.UnionWith(replayTracks.Where(t =>
                t != null && t.gameObject.scene.handle == replayDiscoveryScene));
            replayTracks = replayDiscoveredTracks.ToArray();
            // Paths and renderers are cached once per track and are not refreshed later.
            foreach (Transform track in replayTracks)
            {
                if (!replayPaths.ContainsKey(track)) replayPaths[track] = ReplayPath(track);
                if (!replayTrackRenderers.ContainsKey(track))
                    replayTrackRenderers[track] = track.GetComponent<Renderer>();
            }
            // Destroyed capture objects are dropped and the id index is rebuilt so lookups never
            // return a dead transform.
            replayCaptureObjects.RemoveAll(item => item.Transform == null);
            replayCaptureObjectById.Clear();
            foreach (ReplayObjectCapture capture in replayCaptureObjects)
                replayCaptureObjectById[capture.Transform.GetInstanceID()] = capture;
            replayInitialDiscoveryDone = true;
            return true;
        }

        /// <summary>
        /// Captures each track's local transform, activity and renderer visibility. If the pose
        /// stored for the same path in replayKnownPoses is unchanged, that stored object is reused
        /// instead of a new one.
        /// </summary>
        ReplayPose[] CaptureReplayPoses()
        {
            var poses = new List<ReplayPose>(replayTracks.Length);
            foreach (Transform track in replayTracks)
            {
                if (track == null) continue;
                string path;
                // Tracks added without cache entries get their path and renderer cached lazily
                // here.
                if (!replayPaths.TryGetValue(track, out path)) replayPaths[track] = path = ReplayPath(track);
                Renderer renderer;
                if (!replayTrackRenderers.TryGetValue(track, out renderer))
                    replayTrackRenderers[track] = renderer = track.GetComponent<Renderer>();
                Vector3 p = track.localPosition; Quaternion r = track.localRotation; Vector3 s = track.localScale;
                // A track without a renderer always counts as visible.
                bool active = track.gameObject.activeSelf; bool visible = renderer == null || renderer.enabled;
                ReplayPose previous;
                // Position and scale must match exactly. Rotations match when the absolute dot
                // product is at least 0.999999, so q and -q, which are the same rotation, count as
                // equal.
                if (replayKnownPoses.TryGetValue(path, out previous) && previous.p == p && previous.s == s &&
                    Mathf.Abs(Quaternion.Dot(previous.r, r)) >= 0.999999f && previous.active == active && previous.visible == visible)
                {
                    poses.Add(previous);
                    continue;
                }
                poses.Add(new ReplayPose { path = path, name = track.name, p = p, r = r, s = s, active = active, visible = visible });
            }
            return poses.ToArray();
        }
        #endregion
    }
}
