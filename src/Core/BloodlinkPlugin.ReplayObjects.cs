/*
 * Snapshots and restores the native HUD, records world-object and HUD motion for a replay, and
 * plays it back. RememberNativeReplayHud stores undo closures in replayWorldState, and
 * PrepareNativeReplayHud then changes the same kinds of settings. During capture, objects are
 * registered into replayCaptureObjects and diffed against replayKnownObjects each frame. Playback
 * interpolates between frames replayA and replayB using replayClock and a blend value. It caches
 * bindings per replayIndex so objects that hold still are written only when the segment changes or
 * a seek is active.
 */
using BepInEx;
using ULTRAKILL.Bloodlink.Players;
using ULTRAKILL.Bloodlink.Replays;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace ULTRAKILL.Bloodlink.Core;

public sealed partial class BloodlinkPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Builds one restore closure per component and property, each capturing the values as they are
    /// now. Passing true includes inactive children, so hidden HUD parts are restored too. Every
    /// closure checks for a destroyed object first, so restoring after parts of the HUD were
    /// removed just skips them.
    /// </summary>
    void RememberNativeReplayHud(GameObject root)
    {
        var restore = new List<System.Action>();
        foreach (var behaviour in root.GetComponentsInChildren<Behaviour>(true))
        {
            var enabled = behaviour.enabled;
            // The loop variables are copied into per-iteration locals, so each closure keeps the
            // value read at snapshot time, not a later one.
            restore.Add(() => { if (behaviour != null) behaviour.enabled = enabled; });
        }
        foreach (var target in root.GetComponentsInChildren<Transform>(true))
        {
            var active = target.gameObject.activeSelf;
            var p = target.localPosition;
            var r = target.localRotation;
            var s = target.localScale;
            restore.Add(() =>
            {
                if (target == null) return;
                target.localPosition = p;
                target.localRotation = r;
                target.localScale = s;
                // Activity is set after the pose, so an object reactivated here appears already in
                // its saved place.
                target.gameObject.SetActive(active);
            });
        }
        foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
        {
            var camera = canvas.worldCamera;
            restore.Add(() => { if (canvas != null) canvas.worldCamera = camera; });
        }
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var enabled = renderer.enabled;
            restore.Add(() => { if (renderer != null) renderer.enabled = enabled; });
        }
        foreach (var image in root.GetComponentsInChildren<Image>(true))
        {
            var color = image.color;
            var sprite = image.sprite;
            var enabled = image.enabled;
            var fill = image.fillAmount;
            restore.Add(() =>
            {
                if (image == null) return;
                image.color = color;
                image.sprite = sprite;
                image.enabled = enabled;
                image.fillAmount = fill;
            });
        }
        foreach (var text in root.GetComponentsInChildren<TMPro.TMP_Text>(true))
        {
            var value = text.text;
            var color = text.color;
            restore.Add(() =>
            {
                if (text == null) return;
                text.text = value;
                text.color = color;
            });
        }
        foreach (var group in root.GetComponentsInChildren<CanvasGroup>(true))
        {
            var alpha = group.alpha;
            var interactable = group.interactable;
            var raycasts = group.blocksRaycasts;
            restore.Add(() =>
            {
                if (group == null) return;
                group.alpha = alpha;
                group.interactable = interactable;
                group.blocksRaycasts = raycasts;
            });
        }
        foreach (var slider in root.GetComponentsInChildren<Slider>(true))
        {
            var value = slider.value;
            var interactable = slider.interactable;
            restore.Add(() =>
            {
                if (slider == null) return;
                // SetValueWithoutNotify puts the value back without raising onValueChanged, so
                // game listeners do not react to the restore.
                slider.SetValueWithoutNotify(value);
                slider.interactable = interactable;
            });
        }
        foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
        {
            var raycasts = graphic.raycastTarget;
            restore.Add(() => { if (graphic != null) graphic.raycastTarget = raycasts; });
        }
        replayWorldState.Remember(new object(), () =>
        {
            // Undoes the changes in reverse order of registration, with Graphic raycast targets
            // restored first and Behaviour.enabled last.
            for (var i = restore.Count - 1; i >= 0; i--) restore[i]();
        });
    }
    /// <summary>
    /// Turns off every MonoBehaviour under the HUD root that comes from the game's own assembly,
    /// found by comparing with NewMovement's assembly, so game scripts stop driving it. It then
    /// forces every renderer on. Both settings are among those RememberNativeReplayHud records.
    /// </summary>
    void PrepareNativeReplayHud(GameObject root)
    {
        foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour != null && behaviour.GetType().Assembly == typeof(NewMovement).Assembly)
                SetReplayEnabled(behaviour, false);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;
    }
    /// <summary>
    /// Stores the gun canvas pose relative to the HUD camera. If the view, HUD, canvas,
    /// post-process handler or HUD camera is missing, the view is left unchanged and
    /// hasNativeHudPose stays as it was.
    /// </summary>
    void CaptureReplayNativeHudPose(ReplayView view)
    {
        var hud = HudController.Instance;
        if (view == null || hud == null || hud.gunCanvas == null || !MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out var post) || post.hudCam == null) return;
        view.hasNativeHudPose = true;
        view.nativeHudFov = post.hudCam.fieldOfView;
        // InverseTransformPoint gives a camera-local position, so playback can rebuild it from any
        // camera with TransformPoint.
        view.nativeHudPosition = post.hudCam.transform.InverseTransformPoint(hud.gunCanvas.transform.position);
        // The relative rotation is inverse(camera) * canvas, so camera * relative gives back the
        // world rotation during playback.
        view.nativeHudRotation = Quaternion.Inverse(post.hudCam.transform.rotation) * hud.gunCanvas.transform.rotation;
    }
    void ApplyRecordedNativeHudPose(uint player)
    {
        var hud = HudController.Instance;
        if (hud != null && hud.gunCanvas != null && replayHudCamera != null && TryReplayFastMotion("@hud/" + player, out var fastPosition, out var fastRotation, out var fastFov))
        {
            hud.gunCanvas.transform.SetPositionAndRotation(replayHudCamera.transform.TransformPoint(fastPosition), replayHudCamera.transform.rotation * fastRotation);
            // Clamped to 10–170 degrees, so a bad sample cannot produce an unusable projection.
            replayHudCamera.fieldOfView = Mathf.Clamp(fastFov, 10f, 170f);
            return;
        }
        var view = (replayA.views ?? Array.Empty<ReplayView>()).FirstOrDefault(v => v.player == player);
        if (hud == null || hud.gunCanvas == null || replayHudCamera == null) return;
        if (view == null || !view.hasNativeHudPose)
        {
            // With no recorded pose for this player, the canvas sits at the rest offset relative
            // to the replay HUD camera.
            hud.gunCanvas.transform.SetPositionAndRotation(replayHudCamera.transform.TransformPoint(replayNativeHudRestPosition), replayHudCamera.transform.rotation * replayNativeHudRestRotation);
            return;
        }
        replayFollowingViews.TryGetValue(player, out var next);
        // InverseLerp clamps to 0..1. For example, replayA.t = 2, replayB.t = 3 and replayClock =
        // 2.25 give t = 0.25. Equal frame times give 0.
        var t = Mathf.InverseLerp(replayA.t, replayB.t, replayClock);
        var both = next != null && next.hasNativeHudPose;
        // An out-of-range recorded FOV leaves the camera's current FOV unchanged. The next frame's
        // FOV is blended in only if it is also in range.
        if (view.nativeHudFov >= 10f && view.nativeHudFov <= 170f)
            replayHudCamera.fieldOfView = both && next.nativeHudFov >= 10f && next.nativeHudFov <= 170f ? Mathf.Lerp(view.nativeHudFov, next.nativeHudFov, t) : view.nativeHudFov;
        var hudPosition = both ? Vector3.Lerp(view.nativeHudPosition, next.nativeHudPosition, t) : view.nativeHudPosition;
        var hudRotation = both ? Quaternion.Slerp(view.nativeHudRotation, next.nativeHudRotation, t) : view.nativeHudRotation;
        hud.gunCanvas.transform.SetPositionAndRotation(replayHudCamera.transform.TransformPoint(hudPosition), replayHudCamera.transform.rotation * hudRotation);
    }
    /// <summary>
    /// Appends one HUD motion sample for the local player in camera-local space. Its time comes
    /// from unscaled time since replayStarted, so slow motion or pause does not distort the
    /// timeline.
    /// </summary>
    void CaptureReplayNativeHudMotion()
    {
        var hud = HudController.Instance;
        if (hud == null || hud.gunCanvas == null || !MonoSingleton<PostProcessV2_Handler>.TryGetInstance(out var post) || post.hudCam == null) return;
        replayPendingMotion.Add(new ReplayMotion
        {
            path = "@hud/" + network.LocalPlayerId,
            t = Time.unscaledTime - replayStarted,
            p = post.hudCam.transform.InverseTransformPoint(hud.gunCanvas.transform.position),
            r = Quaternion.Inverse(post.hudCam.transform.rotation) * hud.gunCanvas.transform.rotation,
            s = Vector3.one,
            fov = post.hudCam.fieldOfView
        });
    }
    /// <summary>
    /// Collects components of type T from every root of the active scene, including inactive
    /// objects. Other loaded scenes are ignored.
    /// </summary>
    static List<T> ReplaySceneComponents<T>() where T : Component
    {
        var result = new List<T>();
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            result.AddRange(root.GetComponentsInChildren<T>(true));
        return result;
    }
    /// <summary>
    /// Decides whether a transform counts as world content. Rejected are the local player, remote
    /// player visuals, anything under a non-world-space canvas, and anything under a camera.
    /// Because &amp;&amp; binds tighter than ||, the canvas rule only rejects when a canvas exists
    /// and is not WorldSpace.
    /// </summary>
    static bool IsReplayWorldObject(Transform target)
    {
        if (target == null) return false;
        var canvas = target.GetComponentInParent<Canvas>(true);
        if (target.GetComponentInParent<NewMovement>(true) != null || target.GetComponentInParent<RemotePlayerVisual>(true) != null || canvas != null && canvas.renderMode != RenderMode.WorldSpace || target.GetComponentInParent<Camera>(true) != null)
            return false;
        return true;
    }
    /// <summary>
    /// Registers a capture entry once per instance ID. When the stored entry holds a different
    /// transform, a new capture replaces it in the map and is also appended to the list.
    /// </summary>
    void RegisterReplayObject(Transform target, bool refreshRenderers)
    {
        if (!IsReplayWorldObject(target)) return;
        var id = target.GetInstanceID();
        if (replayCaptureObjectById.TryGetValue(id, out var existing) && existing.Transform == target)
        {
            // Re-reads the renderer array in place when the caller signals that components may
            // have changed, and keeps the existing path.
            if (refreshRenderers) existing.Renderers = target.GetComponents<Renderer>();
            return;
        }
        // The path is computed once here and then serves as the object's key in every captured
        // state.
        var capture = new ReplayObjectCapture { Transform = target, Path = ReplayPath(target), Renderers = target.GetComponents<Renderer>() };
        replayCaptureObjectById[id] = capture;
        replayCaptureObjects.Add(capture);
    }
    /// <summary>
    /// Drains the queued spawn roots, registering their whole hierarchies. Roots that are destroyed
    /// or belong to another scene are dropped without registration, since the queue is cleared
    /// regardless.
    /// </summary>
    void RegisterPendingReplayObjects()
    {
        foreach (var root in replaySpawnObjectRoots)
        {
            if (root == null || root.gameObject.scene != SceneManager.GetActiveScene()) continue;
            foreach (var target in root.GetComponentsInChildren<Transform>(true)) RegisterReplayObject(target, false);
        }
        replaySpawnObjectRoots.Clear();
    }
    /// <summary>
    /// Diffs every registered object against its last recorded state and replaces a state only when
    /// something changed. Unchanged paths keep the same state instance. The returned array always
    /// holds the full set of known paths, not just the changes.
    /// </summary>
    ReplayObjectState[] CaptureReplayObjectStates()
    {
        replayPresentObjectPaths.Clear();
        replayMissingObjectPaths.Clear();
        foreach (var capture in replayCaptureObjects)
        {
            if (capture.Transform == null) continue;
            replayPresentObjectPaths.Add(capture.Path);
            replayKnownObjects.TryGetValue(capture.Path, out var prior);
            // Transforms with an entry in replayPaths record only activity and renderer
            // visibility. Their pose is stored as zero position, identity rotation and unit scale.
            var isPoseObject = !replayPaths.ContainsKey(capture.Transform);
            var p = isPoseObject ? capture.Transform.localPosition : Vector3.zero;
            var r = isPoseObject ? capture.Transform.localRotation : Quaternion.identity;
            var s = isPoseObject ? capture.Transform.localScale : Vector3.one;
            // The rotation test uses |dot| because q and −q are the same rotation. A dot below
            // 0.999999 is a change of roughly 0.16 degrees or more.
            var changed = prior == null
                || prior.pose != isPoseObject
                || isPoseObject && (p != prior.p || s != prior.s || Mathf.Abs(Quaternion.Dot(r, prior.r)) < 0.999999f)
	            || prior.active != capture.Transform.gameObject.activeSelf
	            || prior.renderers == null || prior.renderers.Length != capture.Renderers.Length;
            // Renderers are compared by index. A destroyed renderer counts as disabled.
            if (!changed)
                for (var i = 0; i < capture.Renderers.Length; i++)
                    if (prior.renderers[i] != (capture.Renderers[i] != null && capture.Renderers[i].enabled)) { changed = true; break; }
	            // A new state object is stored rather than mutating the old one, so arrays
	            // returned by earlier calls keep their values.
	            if (changed) replayKnownObjects[capture.Path] = new ReplayObjectState { path = capture.Path, active = capture.Transform.gameObject.activeSelf, pose = isPoseObject, p = p, r = r, s = s, renderers = capture.Renderers.Select(r => r != null && r.enabled).ToArray() };
        }
        // Any path that was active before but was not seen this pass has lost its transform.
        foreach (var (path, prior) in replayKnownObjects)
            if (!replayPresentObjectPaths.Contains(path) && prior.active)
                replayMissingObjectPaths.Add(path);
        // Applied in a second loop because changing replayKnownObjects while enumerating it would
        // throw. The state is marked inactive with no renderers, and since it is now inactive it
        // is not re-added on later passes.
        foreach (var path in replayMissingObjectPaths)
            replayKnownObjects[path] = new ReplayObjectState { path = path, active = false, renderers = [] };
        return replayKnownObjects.Values.ToArray();
    }
    /// <summary>
    /// Resets all capture-side bookkeeping, so the next recording starts with no registered objects
    /// or known states.
    /// </summary>
    void ClearReplayObjectCapture()
    {
        ResetReplayDiscovery();
        ClearReplayFastMotionCapture();
        replayCaptureObjects.Clear();
        replayCaptureObjectById.Clear();
        replaySpawnObjectRoots.Clear();
        replayKnownObjects.Clear();
        replayLastQueuedObjects.Clear();
        replayPresentObjectPaths.Clear();
        replayMissingObjectPaths.Clear();
        replayPresentPosePaths.Clear();
        replayMissingPosePaths.Clear();
    }
    /// <summary>
    /// Setting both binding indices to −1 forces the next ApplyReplayObjectStates and
    /// ApplyReplayPoses calls to rebuild, unless replayIndex itself is −1.
    /// </summary>
    void ClearReplayObjectPlayback()
    {
        replayMovingObjects.Clear();
        ClearReplayFastMotionPlayback();
        replayPoseBindings.Clear();
        replayObjectBindings.Clear();
        replayFollowingObjects.Clear();
        replayObjectBindingIndex = -1;
        replayNextPoses.Clear();
        replayPoseBindingIndex = -1;
    }
    /// <summary>
    /// Applies object states for the current frame, with blend as the 0..1 progress toward replayB.
    /// </summary>
    void ApplyReplayObjectStates(ReplayFrame frame, float blend)
    {
        // Fast path: within the same segment and without seeking, only interpolating bindings are
        // moved. Activity and renderers were already set when the segment began.
        if (replayObjectBindingIndex == replayIndex && !replaySeeking)
        {
            foreach (var binding in replayMovingObjects)
                if (binding.Transform != null) ApplyMovingReplayObject(binding, blend);
            return;
        }
        replayMovingObjects.Clear();
        // On a new segment, indexes the following frame's states by path for lookup below.
        if (replayObjectBindingIndex != replayIndex)
        {
            replayObjectBindingIndex = replayIndex;
            replayFollowingObjects.Clear();
            foreach (var state in replayB.objects ?? Array.Empty<ReplayObjectState>())
                replayFollowingObjects[state.path] = state;
        }
        foreach (var state in frame.objects ?? Array.Empty<ReplayObjectState>())
        {
            // Bindings are cached by path and re-resolved through replayTargets when the cached
            // transform was destroyed. Paths with no live world target are skipped.
            if (!replayObjectBindings.TryGetValue(state.path, out var binding) || binding.Transform == null)
            {
                if (!replayTargets.TryGetValue(state.path, out var target) || !IsReplayWorldObject(target)) continue;
                binding = new ReplayObjectBinding { Transform = target, Renderers = target.GetComponents<Renderer>() };
                replayObjectBindings[state.path] = binding;
            }
            replayFollowingObjects.TryGetValue(state.path, out var next);
            // A binding is written only if its state or next state instance changed, it was
            // interpolating, or a seek is in progress. Static objects are touched once per change.
            if (!ReferenceEquals(binding.Last, state) || !ReferenceEquals(binding.Next, next) || binding.Interpolating || replaySeeking)
            {
                binding.Last = state;
                // Interpolates only between two posed, equally active states less than 50 units
                // apart (2500 = 50²) that actually differ. For example, a 60-unit jump gives 3600
                // and snaps instead.
                binding.Interpolating = state.pose && next != null && next.pose && next.active == state.active
                    && (next.p - state.p).sqrMagnitude < 2500f
                    && (next.p != state.p || next.s != state.s || Mathf.Abs(Quaternion.Dot(next.r, state.r)) < 0.999999f);
                binding.Next = next;
                if (binding.Interpolating) replayMovingObjects.Add(binding);
                if (state.pose)
                {
                    binding.Transform.localPosition = binding.Interpolating ? Vector3.Lerp(state.p, next.p, blend) : state.p;
                    binding.Transform.localRotation = binding.Interpolating ? Quaternion.Slerp(state.r, next.r, blend) : state.r;
                    binding.Transform.localScale = binding.Interpolating ? Vector3.Lerp(state.s, next.s, blend) : state.s;
                }
                if (binding.Transform.gameObject.activeSelf != state.active) binding.Transform.gameObject.SetActive(state.active);
	                var visibilities = state.renderers ?? Array.Empty<bool>();
	                // Visibility is matched to renderers by index up to the shorter length.
	                // Particle system renderers are never toggled.
	                for (var i = 0; i < visibilities.Length && i < binding.Renderers.Length; i++)
	                    if (binding.Renderers[i] != null && binding.Renderers[i] is not ParticleSystemRenderer) binding.Renderers[i].enabled = visibilities[i];
            }
        }
    }
    /// <summary>
    /// Reads both Last and Next, so it is only valid for bindings that ApplyReplayObjectStates
    /// marked as interpolating.
    /// </summary>
    static void ApplyMovingReplayObject(ReplayObjectBinding binding, float blend)
    {
        binding.Transform.localPosition = Vector3.Lerp(binding.Last.p, binding.Next.p, blend);
        binding.Transform.localRotation = Quaternion.Slerp(binding.Last.r, binding.Next.r, blend);
        binding.Transform.localScale = Vector3.Lerp(binding.Last.s, binding.Next.s, blend);
    }
    /// <summary>
    /// Drives pose entries from replayA toward replayB. It rebuilds the binding list when
    /// replayIndex changes and otherwise moves only the moving bindings.
    /// </summary>
    void ApplyReplayPoses(float blend)
    {
        var rebuilt = replayPoseBindingIndex != replayIndex;
        if (rebuilt)
        {
            replayPoseBindingIndex = replayIndex;
            replayNextPoses.Clear();
            replayPoseBindings.Clear();
            foreach (var pose in replayB.poses) replayNextPoses[pose.path] = pose;
            foreach (var pose in replayA.poses)
            {
                // Skips targets whose name no longer matches the recorded one, as well as the
                // replay camera and its children, so the camera rig is not overwritten.
                if (!replayTargets.TryGetValue(pose.path, out var target) || target == null || target.name != pose.name || target == replayCamera.transform || target.IsChildOf(replayCamera.transform)) continue;
                replayNextPoses.TryGetValue(pose.path, out var next);
                // Uses the same 50-unit jump limit and matching activity rule as the object
                // states.
                var comparable = next != null && next.active == pose.active && (next.p - pose.p).sqrMagnitude < 2500f;
                replayPoseBindings.Add(new ReplayPoseBinding { Target = target, Renderer = target.GetComponent<Renderer>(), Current = pose, Next = next,
                    Moving = comparable && (next.p != pose.p || next.s != pose.s || Mathf.Abs(Quaternion.Dot(next.r, pose.r)) < 0.999999f) });
            }
        }
        foreach (var binding in replayPoseBindings)
        {
            // Outside a rebuild or a seek, bindings that hold still are skipped entirely.
            if (binding.Target == null || !rebuilt && !binding.Moving && !replaySeeking) continue;
            var target = binding.Target;
            var pose = binding.Current;
            var next = binding.Next;
            target.localPosition = binding.Moving ? Vector3.Lerp(pose.p, next.p, blend) : pose.p;
            target.localRotation = binding.Moving ? Quaternion.Slerp(pose.r, next.r, blend) : pose.r;
            target.localScale = binding.Moving ? Vector3.Lerp(pose.s, next.s, blend) : pose.s;
            // Activity and renderer visibility are applied only on rebuild or seek. The per-frame
            // path updates the transform alone.
            if (!rebuilt && !replaySeeking) continue;
            if (target.gameObject.activeSelf != pose.active) target.gameObject.SetActive(pose.active);
            if (binding.Renderer != null && binding.Renderer is not ParticleSystemRenderer && binding.Renderer.enabled != pose.visible) binding.Renderer.enabled = pose.visible;
        }
    }
    /// <summary>
    /// Runs for every camera but acts only on replayCamera while a replay is active. Resetting the
    /// world-to-camera matrix makes it follow its transform again, and the counter records that
    /// culling happened.
    /// </summary>
    void ReplayMainCameraPreCull(Camera camera)
    {
        if (!replayActive || camera == null || camera != replayCamera) return;
        camera.ResetWorldToCameraMatrix();
        replayMainCameraPreCull++;
    }
    void ReplayMainCameraPostRender(Camera camera)
    {
        if (replayActive && camera != null && camera == replayCamera) replayMainCameraPostRender++;
    }
    /// <summary>
    /// Zeroes the counters and unsubscribes before subscribing, so repeated calls never register
    /// the handlers twice.
    /// </summary>
    void AttachReplayRenderProbe()
    {
        replayMainCameraPreCull = replayMainCameraPostRender = 0;
        Camera.onPreCull -= ReplayMainCameraPreCull;
        Camera.onPostRender -= ReplayMainCameraPostRender;
        Camera.onPreCull += ReplayMainCameraPreCull;
        Camera.onPostRender += ReplayMainCameraPostRender;
    }
    /// <summary>
    /// Removing a handler that is not subscribed has no effect, so this is harmless to call more
    /// than once.
    /// </summary>
    void DetachReplayRenderProbe()
    {
        Camera.onPreCull -= ReplayMainCameraPreCull;
        Camera.onPostRender -= ReplayMainCameraPostRender;
    }
}
