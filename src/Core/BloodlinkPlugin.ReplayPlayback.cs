/*
 * Runs offline playback of a recorded session inside an already loaded game scene.
 * BeginReplayWorld checks the scene and player camera, freezes the scene's own behaviour, and adds
 * a top-depth viewport camera. It records how to put the native camera back and loads the first
 * pair of samples. TickReplay then advances the replay clock each frame with Time.timeScale held
 * at zero. RenderReplayFrame blends the two samples around the clock into object states, player
 * models, the point-of-view camera and effects. After each frame the game's main camera is copied
 * to the viewport's pose, whether that pose came from the recording or from the free-fly camera.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using BepInEx;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Networking;
using ULTRAKILL.Bloodlink.Replays;
using ULTRAKILL.Bloodlink.UI;
using ULTRAKILL.Portal;
using HarmonyLib;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    public sealed partial class BloodlinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Must run once the scene that replayObservedScene names has finished loading and no
        /// network session is live; every check throws before any world state is touched, so a
        /// failed start leaves the scene as it was.
        /// </summary>
        private void BeginReplayWorld()
        {
            if (network.IsRunning || network.IsConnected)
                throw new InvalidOperationException("Replay playback requires an offline world.");
            var activeScene = SceneManager.GetActiveScene();
            if (activeScene.handle != replayObservedScene || !activeScene.isLoaded)
                throw new InvalidOperationException("Replay scene ownership was lost.");
            // Only a NewMovement whose controller already has a camera counts, which excludes
            // players whose camera chain is not set up yet.
            var player = ReplaySceneComponents<NewMovement>().FirstOrDefault(p => p != null && p.cc != null && p.cc.cam != null);
            if (player == null) throw new InvalidOperationException("The loaded scene has no initialized player camera.");
            replayPlayerTemplate = player.GetComponentInChildren<PlayerAnimations>(true) ?? ReplaySceneComponents<PlayerAnimations>().FirstOrDefault();
            if (replayPlayerTemplate == null)
                throw new InvalidOperationException("The loaded scene has no player model template.");
            // Picks the sample interval that holds the requested start time; a start at or past
            // the last sample time uses the final index instead of searching.
            int initialInterval = replayPendingStart >= replayTimes[replayTimes.Count - 1] ? replayTimes.Count - 1 : replayReader.FindInterval(replayPendingStart);
            if (!replayFrames.TryGetPair(initialInterval, out replayA, out replayB))
                throw new InvalidOperationException("Replay startup samples are not ready.");
            if (replayA.players.Length == 0)
                throw new InvalidDataException("Replay has no recorded players to display.");
            localPlayer = player;
            replayWorldSceneHandle = activeScene.handle;
            PostProcessV2_Handler postProcess;
            if (!MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out postProcess) || postProcess == null || postProcess.mainCam == null)
                throw new InvalidOperationException("ULTRAKILL's main render camera is unavailable for replay playback.");
            var previous = player.cc.cam;
            replayNativeCamera = postProcess.mainCam;
            // A zero time scale is stored as 1, so a scene that was already paused cannot be
            // restored to a frozen state on exit.
            replayPreviousScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            CaptureReplayEnvironment();
            PrepareReplayVisualResources(replayPlaybackDirectory);
            replayAudioClips.Clear();
            // Indexes every loaded AudioClip by name; when names repeat, the first clip found
            // keeps the entry.
            foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (clip != null && !replayAudioClips.ContainsKey(clip.name))
                    replayAudioClips.Add(clip.name, clip);
            var cameraTransform = replayNativeCamera.transform;
            var originalParent = cameraTransform.parent;
            var originalPosition = cameraTransform.localPosition;
            var originalRotation = cameraTransform.localRotation;
            var originalFov = replayNativeCamera.fieldOfView;
            var originalEnabled = replayNativeCamera.enabled;
            // Captures the camera's parent, local pose, field of view and enabled flag now, before
            // FreezeReplayScene or the viewport changes anything. The restore action skips
            // everything if the transform is gone and skips the camera fields if the camera is
            // gone.
            replayWorldState.Remember(replayNativeCamera, () => { if (cameraTransform == null) return; cameraTransform.SetParent(originalParent, false); cameraTransform.localPosition = originalPosition; cameraTransform.localRotation = originalRotation; if (replayNativeCamera != null) { replayNativeCamera.fieldOfView = originalFov; replayNativeCamera.enabled = originalEnabled; } });
            FreezeReplayScene();
            RestoreNativeRenderTargets();
            replayCamera = CreateReplayViewport(replayNativeCamera);
            replayTargets.Clear();
            // Maps each scene transform by its ReplayPath; a later transform with the same path
            // overwrites an earlier one.
            foreach (var t in ReplaySceneComponents<Transform>()) replayTargets[ReplayPath(t)] = t;
            ClearReplayObjectPlayback();
            BuildReplayPovHud();
            SceneHelper.DismissBlockers();
            replayClock = Mathf.Clamp(replayPendingStart, replayTimes[0], replayInfo.duration);
            // An index of -1 matches no real interval, so the first RenderReplayFrame always loads
            // a sample pair. The seeking flag makes player models snap to the first pose instead
            // of blending toward it.
            replayIndex = -1; replaySeeking = true; replayLastEventClock = -1f;
            replayPaused = replayResumePaused;
            replayMouse = true; replayHideControls = false;
            // The point of view starts on the player who recorded the file, or on the first
            // recorded player if that id is absent from the first sample.
            var pov = replayA.players.FirstOrDefault(p => p.PlayerId == replayInfo.recordedBy) ?? replayA.players[0];
            replayPov = (int)pov.PlayerId;
            replayCameraVelocity = Vector3.zero;
            replayActive = true; replayLoading = false;
            // Game time stays stopped for the whole replay; TickReplay advances its own clock from
            // unscaled time.
            Time.timeScale = 0f;
            AttachReplayRenderProbe();
            // The first frame is drawn before the free-camera angles are read, so those angles
            // start from the point-of-view pose rather than the viewport's copied start pose.
            RenderReplayFrame();
            SynchronizeReplayNativeCamera();
            replayFreeAngles = replayCamera.transform.eulerAngles;
            Logger.LogInfo("Replay: playback started; scene='" + replayLoadScene + "', handle=" + activeScene.handle
                + ", frames=" + replayTimes.Count + ", players=" + replayA.players.Length + ", POV=" + replayPov
                + ", saved world objects=" + (replayA.objects?.Length ?? 0) + ", outputCamera='" + replayCamera.name + "', nativeCamera='" + replayNativeCamera.name
                + "', playerCameraMatch=" + (previous == replayNativeCamera) + ", outputDepth=" + replayCamera.depth
                + ", outputClear=" + replayCamera.clearFlags + ", outputTargetTexture=" + (replayCamera.targetTexture != null)
                + ", outputMask=" + replayCamera.cullingMask + ".");
            // Files older than format 9 lack a full room-visibility track, so a warning is logged
            // and playback continues.
            if (replayInfo.format < 9)
                Logger.LogWarning("Replay: legacy file has no complete room-visibility track. Only previously recorded state can be reconstructed.");
        }
        /// <summary>
        /// Disables gameplay and world-space UI scripts, then stops animators, screen-space
        /// canvases, raycasters, audio and particles. Anything IsReplayRenderingService accepts is
        /// left running and counted.
        /// </summary>
        private void FreezeReplayScene()
        {
            int preservedRenderers = 0;
            foreach (var script in ReplaySceneComponents<MonoBehaviour>())
            {
                if (script == null) continue;
                if (IsReplayRenderingService(script)) { ++preservedRenderers; continue; }
                // Movement, camera, weapon, player-animation, door and arena scripts, plus any
                // script under an EnemyIdentifier, count as gameplay.
                bool gameplay = script is NewMovement || script is CameraController || script is GunControl || script is PlayerAnimations || script is Door || script is ActivateArena || script.GetComponentInParent<EnemyIdentifier>() != null;
                var canvas = script.GetComponentInParent<Canvas>(true);
                // Also disables any script from the game's own assembly that sits under no Camera
                // and under either no Canvas or a world-space Canvas.
                bool worldCanvas = script.GetType().Assembly == typeof(NewMovement).Assembly
                    && script.GetComponentInParent<Camera>(true) == null
                    && (canvas == null || canvas.renderMode == RenderMode.WorldSpace);
                if (gameplay || worldCanvas) SetReplayEnabled(script, false);
            }
            foreach (var a in ReplaySceneComponents<Animator>()) SetReplayEnabled(a, false);
            // World-space canvases stay enabled here because they are part of the scene image;
            // their game scripts were already handled above.
            foreach (var canvas in ReplaySceneComponents<Canvas>()) if (canvas.renderMode != RenderMode.WorldSpace) SetReplayEnabled(canvas, false);
            foreach (var raycaster in ReplaySceneComponents<GraphicRaycaster>()) SetReplayEnabled(raycaster, false);
            foreach (var audio in ReplaySceneComponents<AudioSource>()) SuspendReplayAudio(audio);
            // StopEmittingAndClear also removes particles already alive, so effects present at
            // freeze time do not hang in the air.
            foreach (var particles in ReplaySceneComponents<ParticleSystem>()) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // The local player's body is hidden; recorded players are drawn by separate models.
            foreach (var renderer in localPlayer.GetComponentsInChildren<Renderer>(true)) HideReplayRenderer(renderer);
            Logger.LogInfo("Replay: kept " + preservedRenderers + " native rendering components active; playback data is prefetched off the main thread.");
        }
        /// <summary>
        /// Builds the output camera as a copy of the native one that draws straight to the screen.
        /// Depth 10000 makes it render after any camera with lower depth.
        /// </summary>
        private Camera CreateReplayViewport(Camera source)
        {
            if (source == null) throw new InvalidOperationException("Cannot create replay output without ULTRAKILL's native camera.");
            var output = new GameObject("Bloodlink Replay Viewport");
            output.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            var camera = output.AddComponent<Camera>();
            // CopyFrom copies camera settings only, so the Skybox component is copied by hand
            // below.
            camera.CopyFrom(source);
            camera.name = "Bloodlink Replay Viewport Camera";
            camera.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            // Clearing the target texture and forced render texture sends this camera's output to
            // the display rather than to the source's buffer.
            camera.targetTexture = null;
            camera.forceIntoRenderTexture = false;
            camera.useOcclusionCulling = false;
            // Any clear mode other than Skybox becomes SolidColor, so each frame starts from a
            // cleared image.
            camera.clearFlags = source.clearFlags == CameraClearFlags.Skybox ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            camera.depth = 10000f;
            var skybox = source.GetComponent<Skybox>();
            if (skybox != null)
            {
                var copy = output.AddComponent<Skybox>();
                copy.material = skybox.material;
                copy.enabled = skybox.enabled;
            }
            camera.enabled = true;
            // Makes the view matrix follow the transform again in case CopyFrom carried over a
            // custom matrix.
            camera.ResetWorldToCameraMatrix();
            return camera;
        }
        /// <summary>
        /// Copies the viewport's position, rotation and field of view onto ULTRAKILL's main camera
        /// so both look from the same place; it does nothing if either camera is missing.
        /// </summary>
        private void SynchronizeReplayNativeCamera()
        {
            if (replayCamera == null || replayNativeCamera == null) return;
            replayNativeCamera.transform.SetPositionAndRotation(replayCamera.transform.position, replayCamera.transform.rotation);
            replayNativeCamera.fieldOfView = replayCamera.fieldOfView;
        }
        /// <summary>
        /// Lists the post-process, portal, blood and stain, and skybox components that
        /// FreezeReplayScene keeps running.
        /// </summary>
        private static bool IsReplayRenderingService(MonoBehaviour script)
        {
            return script is PostProcessV2_Handler || script is PortalManagerV2 || script is PortalRenderV2
                || script is PortalAwareRenderer || script is PortalAwareRendererClone || script is PortalAwareRendererTarget
                || script is BloodsplatterManager || script is StainVoxelManager || script is LimboSkybox || script is SpaceSkybox;
        }
        /// <summary>
        /// A requested exit is handled before the health checks, so leaving works even when the
        /// camera or scene is already gone.
        /// </summary>
        private void TickReplay()
        {
            if (replayExitRequested)
            {
                replayExitRequested = false;
                ExitReplay();
                return;
            }
            if (!replayActive || replayCamera == null)
                throw new InvalidOperationException("Replay lost its playback camera.");
            if (SceneManager.GetActiveScene().handle != replayWorldSceneHandle)
                throw new InvalidOperationException("The replay scene was replaced during playback.");
            // The time scale is forced back to zero on every tick in case something else changed
            // it.
            Time.timeScale = 0f;
            ReadReplayControls();
            // A pending segment seek takes the whole tick and skips drawing a frame.
            if (ProcessReplaySessionSeek()) return;
            // The clock stands still while paused or while waiting for samples to arrive.
            if (!replayPaused && !replayBuffering)
                replayClock = ReplayTiming.Advance(replayClock, Time.unscaledDeltaTime, replaySpeed, replayInfo.duration);
            if (replayClock >= replayInfo.duration)
            {
                // At the end of a segment the next one starts at time 0 unless playback is paused.
                // The last segment, or a paused one, stays paused on its final frame.
                if (!replayPaused && replaySegmentIndex + 1 < replaySegments.Count)
                { ChangeReplaySegment(replaySegmentIndex + 1, 0f); return; }
                replayPaused = true;
            }
            replayClock = Mathf.Clamp(replayClock, replayTimes[0], replayInfo.duration);
            RenderReplayFrame();
            // The free camera moves only when no player is followed and the mouse is not in cursor
            // mode.
            if (replayPov < 0 && !replayMouse) MoveReplayFreeCamera();
            SynchronizeReplayNativeCamera();
        }
        /// <summary>
        /// Loads a new sample pair only when the clock crosses into a different interval. Every
        /// frame, it blends between the two samples with a fraction t.
        /// </summary>
        private void RenderReplayFrame()
        {
            int index = replayClock >= replayTimes[replayTimes.Count - 1] ? replayTimes.Count - 1 : replayReader.FindInterval(replayClock);
            if (index != replayIndex)
            {
                // A missing pair here throws, while BeginReplayWorld reports the same condition as
                // samples not ready.
                if (!replayFrames.TryGetPair(index, out var a, out var b))
                    throw new InvalidDataException("Prepared replay lost a required sample.");
                replayBuffering = false;
                replayIndex = index;
                replayA = a; replayB = b;
                EnsureLegacyReplayEnemies();
                EnsureReplayVisuals(replayA);
                replayFollowingPlayers.Clear();
                replayFollowingViews.Clear();
                // The later sample's players and views are indexed by id, so each id can be
                // blended toward its next recorded state.
                foreach (var player in replayB.players) replayFollowingPlayers[player.PlayerId] = player;
                foreach (var view in replayB.views ?? Array.Empty<ReplayView>()) replayFollowingViews[view.player] = view;
            }
            // InverseLerp clamps to 0..1. For example, samples at 2.0 and 2.5 with the clock at
            // 2.1 give t = 0.2, and samples with equal times give 0.
            float t = Mathf.InverseLerp(replayA.t, replayB.t, replayClock);
            ApplyReplayObjectStates(replayA, t);
            ApplyReplayPoses(t);
            ApplyReplayFastMotion();
            ApplyReplayVisualEffects(replayA, replayB, t);
            PresentReplayPlayers(t);
            PositionReplayPovCamera(t);
            UpdateReplayPovHud();
            ReplayTransientEvents();
            ApplyReplayAmbient();
        }
        /// <summary>
        /// Shows one model per player present in the earlier sample and hides models for players
        /// who are not. If the followed player disappears, the view switches to the free camera.
        /// </summary>
        private void PresentReplayPlayers(float blend)
        {
            var seen = new HashSet<uint>();
            foreach (var recorded in replayA.players)
            {
                // Later changes such as blending and the tick are made to the object that Clone
                // returns.
                var snapshot = recorded.Clone();
                seen.Add(snapshot.PlayerId);
                // A model is made again if its entry is missing or its Unity object has been
                // destroyed, and its renderers are cached under the same id.
                if (!replayActors.TryGetValue(snapshot.PlayerId, out var actor) || actor == null)
                {
                    actor = RemotePlayerVisual.Create(replayPlayerTemplate, localPlayer.transform, snapshot.PlayerId, snapshot.PlayerName);
                    if (actor == null) throw new InvalidOperationException("Could not create the recorded player model.");
                    replayActors[snapshot.PlayerId] = actor;
                    replayActorRenderers[snapshot.PlayerId] = actor.GetComponentsInChildren<Renderer>(true);
                }
                if (!actor.gameObject.activeSelf) actor.gameObject.SetActive(true);
                PlayerSnapshot following;
                if (replayFollowingPlayers.TryGetValue(snapshot.PlayerId, out following))
                {
                    var offset = following.Position - snapshot.Position;
                    // 2500 is 50 squared, so players blend only when they moved under 50 units and
                    // their Dead flag is unchanged. A larger jump or a death or respawn shows the
                    // earlier pose without a glide.
                    if (offset.sqrMagnitude < 2500f && (following.MovementFlags & PlayerMovementFlags.Dead) == (snapshot.MovementFlags & PlayerMovementFlags.Dead))
                    {
                        snapshot.Position = Vector3.Lerp(snapshot.Position, following.Position, blend);
                        snapshot.Rotation = Quaternion.Slerp(snapshot.Rotation, following.Rotation, blend);
                        snapshot.ViewRotation = Quaternion.Slerp(snapshot.ViewRotation, following.ViewRotation, blend);
                        snapshot.Velocity = Vector3.Lerp(snapshot.Velocity, following.Velocity, blend);
                    }
                }
                {
                    Vector3 fastPosition; Quaternion fastRotation; float fastSpeed;
                    // Fast-motion data for this player, when present, replaces the blended
                    // position and rotation.
                    if (TryReplayFastMotion("@player/" + snapshot.PlayerId, out fastPosition, out fastRotation, out fastSpeed)) { snapshot.Position = fastPosition; snapshot.Rotation = fastRotation; }
                }
                // The tick is set one past the current frame count, so each frame's snapshot
                // carries a larger tick than the last.
                snapshot.Tick = (uint)Time.frameCount + 1;
                // The model snaps when seeking or when the clock moved back before the last event
                // time. Speed is 0 while paused, and the time since the last event is 0 when no
                // event has been seen yet.
                actor.ApplyReplaySnapshot(snapshot, replaySeeking || replayClock < replayLastEventClock,
                    replayPaused ? 0f : replaySpeed, replayLastEventClock < 0f ? 0f : Mathf.Max(0f, replayClock - replayLastEventClock));
                // The followed player's own model is hidden so it does not block the first-person
                // view.
                foreach (var renderer in replayActorRenderers[snapshot.PlayerId])
                    if (renderer != null) renderer.enabled = replayPov != (int)snapshot.PlayerId;
            }
            foreach (var pair in replayActors)
                if (!seen.Contains(pair.Key) && pair.Value != null && pair.Value.gameObject.activeSelf)
                    pair.Value.gameObject.SetActive(false);
            // The free camera starts at rest, aimed the way the view last pointed.
            if (replayPov >= 0 && !seen.Contains((uint)replayPov))
            {
                replayPov = -1;
                replayCameraVelocity = Vector3.zero;
                replayFreeAngles = replayCamera.transform.eulerAngles;
            }
        }
        /// <summary>
        /// Picks the followed player's camera from three sources in order: fast-motion view data, a
        /// recorded camera view, or an estimate from the player's pose. Nothing happens in
        /// free-camera mode.
        /// </summary>
        private void PositionReplayPovCamera(float blend)
        {
            if (replayPov < 0) return;
            var id = (uint)replayPov;
            Vector3 fastPosition; Quaternion fastRotation; float fastFov;
            if (TryReplayFastMotion("@view/" + id, out fastPosition, out fastRotation, out fastFov))
            {
                replayCamera.transform.SetPositionAndRotation(fastPosition, fastRotation);
                // The field of view is clamped to 10–170 degrees on this path and on the
                // recorded-view path.
                replayCamera.fieldOfView = Mathf.Clamp(fastFov, 10f, 170f);
                return;
            }
            var captured = (replayA.views ?? Array.Empty<ReplayView>()).FirstOrDefault(v => v.player == id);
            if (captured != null)
            {
                ReplayView following;
                replayFollowingViews.TryGetValue(id, out following);
                // As with player models, a recorded view glides to its next sample only when the
                // next one is under 50 units away; otherwise it holds the earlier view.
                bool interpolate = following != null && (captured.position - following.position).sqrMagnitude < 2500f;
                replayCamera.transform.SetPositionAndRotation(interpolate ? Vector3.Lerp(captured.position, following.position, blend) : captured.position,
                    interpolate ? Quaternion.Slerp(captured.rotation, following.rotation, blend) : captured.rotation);
                replayCamera.fieldOfView = Mathf.Clamp(interpolate ? Mathf.Lerp(captured.fov, following.fov, blend) : captured.fov, 10f, 170f);
                return;
            }
            // A legacy replay has ordinary player poses but no first-person camera state.
            var snapshot = replayA.players.FirstOrDefault(p => p.PlayerId == id);
            // If the player is missing from the sample, the camera keeps its last pose.
            if (snapshot == null) return;
            PlayerSnapshot nextPlayer;
            replayFollowingPlayers.TryGetValue(id, out nextPlayer);
            bool glideToNextPlayer = nextPlayer != null && (nextPlayer.Position - snapshot.Position).sqrMagnitude < 2500f;
            // The camera is placed 1.1 units above the player's position. The field of view is
            // left unchanged because old files store none.
            replayCamera.transform.SetPositionAndRotation(
                (glideToNextPlayer ? Vector3.Lerp(snapshot.Position, nextPlayer.Position, blend) : snapshot.Position) + Vector3.up * 1.1f,
                glideToNextPlayer ? Quaternion.Slerp(snapshot.ViewRotation, nextPlayer.ViewRotation, blend) : snapshot.ViewRotation);
        }
        /// <summary>
        /// Moves the free-fly camera with eased rotation and movement driven by unscaled time, so
        /// it keeps working while game time is stopped.
        /// </summary>
        private void MoveReplayFreeCamera()
        {
            // Capping the step at 0.1 s stops a long frame from throwing the camera far in one
            // jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Two unitless look scales remain independent: New Input uses pointer-sample delta, while legacy uses axis delta.
            Vector2 mouse = Mouse.current != null ? Mouse.current.delta.ReadValue() * 0.12f : new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 2f;
            // Mouse movement is dropped up to the frame stored in replayIgnoreMouseUntil.
            if (Time.frameCount <= replayIgnoreMouseUntil) mouse = Vector2.zero;
            replayFreeAngles.x -= mouse.y;
            replayFreeAngles.y += mouse.x;
            // Z and X roll the view at 75 degrees per second; holding both cancels out.
            replayFreeAngles.z += ((ReplayHeld(Key.Z, KeyCode.Z) ? 1 : 0) - (ReplayHeld(Key.X, KeyCode.X) ? 1 : 0)) * dt * 75f;
            // The rotation eases toward the target angles. At 60 fps, dt ≈ 0.0167 gives 1 −
            // e^(−0.2) ≈ 0.18 of the remaining turn per frame.
            replayCamera.transform.rotation = Quaternion.Slerp(replayCamera.transform.rotation, Quaternion.Euler(replayFreeAngles), 1f - Mathf.Exp(-12f * dt));
            float wheel = Mouse.current != null ? Mouse.current.scroll.ReadValue().y / 120f : Input.mouseScrollDelta.y;
            // Each wheel step narrows or widens the view by 2 degrees, kept within 15–120, which
            // is narrower than the 10–170 range used when following a player.
            replayCamera.fieldOfView = Mathf.Clamp(replayCamera.fieldOfView - wheel * 2f, 15f, 120f);
            // The axes are right (D−A), up (E−Q) and forward (W−S), expressed in camera space
            // below.
            Vector3 input = new Vector3((ReplayHeld(Key.D, KeyCode.D) ? 1 : 0) - (ReplayHeld(Key.A, KeyCode.A) ? 1 : 0),
                (ReplayHeld(Key.E, KeyCode.E) ? 1 : 0) - (ReplayHeld(Key.Q, KeyCode.Q) ? 1 : 0),
                (ReplayHeld(Key.W, KeyCode.W) ? 1 : 0) - (ReplayHeld(Key.S, KeyCode.S) ? 1 : 0));
            // Shift is spatial motion speed.
            float speed = ReplayHeld(Key.LeftShift, KeyCode.LeftShift) ? 24f : (ReplayHeld(Key.LeftCtrl, KeyCode.LeftControl) ? 2f : 8f);
            // ClampMagnitude keeps diagonal movement as fast as straight movement. Velocity eases
            // toward target speed 24, 2 or 8 units per second with factor 1 − e^(−8·dt).
            replayCameraVelocity = Vector3.Lerp(replayCameraVelocity, replayCamera.transform.TransformDirection(Vector3.ClampMagnitude(input, 1f)) * speed, 1f - Mathf.Exp(-8f * dt));
            replayCamera.transform.position += replayCameraVelocity * dt;
            replayCamera.ResetWorldToCameraMatrix();
            SynchronizeReplayNativeCamera();
            // Camera and rendering state is logged at most once every 2 seconds of real time.
            if (Time.unscaledTime >= replayNextCameraDiagnostics)
            {
                replayNextCameraDiagnostics = Time.unscaledTime + 2f;
                PostProcessV2_Handler postProcess;
                bool postProcessActive = MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out postProcess)
                    && postProcess != null && postProcess.isActiveAndEnabled;
                bool colorBufferLive = postProcessActive && postProcess.mainTex != null && postProcess.mainTex.IsCreated();
                bool portalRendererActive;
                {
                    PortalManagerV2 portalManager;
                    portalRendererActive = MonoSingleton<PortalManagerV2>.TryGetInstance(out portalManager)
                        && portalManager != null && portalManager.isActiveAndEnabled;
                }
                Logger.LogInfo("Replay free-camera tick: pos=" + replayCamera.transform.position.ToString("F1") + ", input=" + input.ToString("F0")
                    + ", mouse=" + mouse.ToString("F1") + ", locked=" + (Cursor.lockState == CursorLockMode.Locked)
                    + ", cameraActive=" + replayCamera.isActiveAndEnabled + ", cameraRenders=" + replayMainCameraPreCull + "/" + replayMainCameraPostRender
                    + ", postProcess=" + postProcessActive + ", colorBuffer=" + colorBufferLive + ", portalRenderer=" + portalRendererActive + ".");
            }
        }
        private void EnsureLegacyReplayEnemies()
        {
            if (replayInfo.format >= 5) return;
            foreach (var enemy in replayA.enemies ?? Array.Empty<ReplayEnemy>())
            {
                // Enemies already mapped to a live transform are skipped, so each one is spawned
                // only once.
                if (replayTargets.TryGetValue(enemy.path, out var target) && target != null) continue;
                var identifier = EnemyReplicaFactory.Create((EnemyType)enemy.type, EnemyArchetypeKey.ForName(enemy.name), enemy.p, enemy.r);
                // If the factory returns null, that enemy is skipped.
                if (identifier == null) continue;
                if (!string.IsNullOrEmpty(enemy.name)) identifier.name = enemy.name;
                foreach (var script in identifier.GetComponentsInChildren<MonoBehaviour>(true)) script.enabled = false;
                foreach (var animator in identifier.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                string root = ReplayPath(identifier.transform);
                foreach (var transform in identifier.GetComponentsInChildren<Transform>(true))
                {
                    string path = ReplayPath(transform);
                    // Each child's path relative to the new root is added to the recorded path. If
                    // the root's path is R and a child's is R + "/Head", that child is registered
                    // as the recorded path followed by "/Head".
                    replayTargets[enemy.path + path.Substring(root.Length)] = transform;
                }
            }
        }
    }
}
