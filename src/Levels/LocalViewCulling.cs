/*
 * Classifies level objects whose effects stay local to each player: camera-visibility triggers
 * that only toggle themselves and sound, activators that only switch such triggers, music or
 * audio, and GameObjects holding nothing but audio. OwnsActivator, PreserveSurface and OwnsObject
 * (and OwnsActivation through it) first call CheckScene, which empties all four caches when the
 * active scene's handle changes, so each object is judged once per scene. Audio targets of a
 * qualifying view are recorded only when that view is first evaluated, so OwnsObject can answer
 * true for a sound object only after some view referencing it has been classified in the same
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels;

static class LocalViewCulling
{
    /// <summary>
    /// Cache of IsLocalView results per view; null owners are rejected before the lookup and never
    /// stored.
    /// </summary>
    static readonly Dictionary<OnCameraVisible, bool> views = new();
    static readonly Dictionary<ObjectActivator, bool> activators = new();
    /// <summary>
    /// Cache of AudioOnly per root; audioTargets holds only roots that passed AudioOnly and were
    /// referenced by a view that qualified as local.
    /// </summary>
    static readonly Dictionary<GameObject, bool> audioRoots = new();
    static readonly Dictionary<GameObject, bool> audioTargets = new();
    /// <summary>
    /// Set to -1 by Reset; the next CheckScene stores the active scene's handle here.
    /// </summary>
    static int sceneHandle = -1;

    internal static void Reset()
    {
        views.Clear();
        activators.Clear();
        audioRoots.Clear();
        audioTargets.Clear();
        sceneHandle = -1;
    }

    /// <summary>
    /// Clears every cache when the active scene's handle differs from the stored one, so cached
    /// answers from an earlier scene are never reused.
    /// </summary>
    static void CheckScene()
    {
        int handle = SceneManager.GetActiveScene().handle;
        if (handle == sceneHandle) return;
        Reset();
        sceneHandle = handle;
    }

    /// <summary>
    /// True when every persistent listener is an AudioSource receiving Play, Stop or PlayDelayed; a
    /// null event or one with no persistent listeners passes. Listeners added at runtime are not
    /// counted by GetPersistentEventCount.
    /// </summary>
    static bool AudioCalls(UnityEvent evt)
    {
        if (evt == null) return true;
        for (int index = 0; index < evt.GetPersistentEventCount(); index++)
        {
            if (evt.GetPersistentTarget(index) is not AudioSource) return false;
            string method = evt.GetPersistentMethodName(index);
            if (method != "Play" && method != "Stop" && method != "PlayDelayed") return false;
        }
        return true;
    }

    static bool Empty(GameObject[] array) => array == null || array.Length == 0;

    /// <summary>
    /// A root is audio-only when its hierarchy, inactive children included, has at least one
    /// AudioSource and no Renderer, Collider or Canvas, and each MonoBehaviour in it is a
    /// PlayOnAwakeTracker, a FadeOut, or an ObjectActivator that switches no objects and only makes
    /// audio calls. Any other behaviour disqualifies it. A null root returns false without caching;
    /// every other answer is cached.
    /// </summary>
    static bool AudioOnly(GameObject root)
    {
        if (root == null) return false;
        if (audioRoots.TryGetValue(root, out var cached)) return cached;
        bool playable = root.GetComponentInChildren<AudioSource>(true) != null && root.GetComponentInChildren<Renderer>(true) == null && root.GetComponentInChildren<Collider>(true) == null && root.GetComponentInChildren<Canvas>(true) == null;
        if (playable) foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null || behaviour is PlayOnAwakeTracker || behaviour is FadeOut) continue;
            if (behaviour is ObjectActivator local && local.events != null && Empty(local.events.toActivateObjects) && Empty(local.events.toDisActivateObjects) && AudioCalls(local.events.onActivate) && AudioCalls(local.events.onDisActivate)) continue;
            playable = false;
            break;
        }
        return audioRoots[root] = playable;
    }

    /// <summary>
    /// Null entries and the owner are skipped, so a view listing its own GameObject for
    /// self-deactivation is not judged as an audio target. A null array passes.
    /// </summary>
    static bool AllAudioOnly(GameObject[] array, GameObject owner)
    {
        if (array == null) return true;
        foreach (var target in array) if (target != null && target != owner && !AudioOnly(target)) return false;
        return true;
    }

    /// <summary>
    /// Accepts only these listeners: the view's own set_enabled, SetActive on its own GameObject
    /// (which also sets selfRetirement), SetActive on an audio-only GameObject, or Play, Stop or
    /// PlayDelayed on an AudioSource. Anything else fails the whole view. The caller shares
    /// selfRetirement across both events, so a SetActive on the owner in either one counts.
    /// </summary>
    static bool ViewCalls(UnityEvent evt, OnCameraVisible owner, ref bool selfRetirement)
    {
        if (evt == null) return true;
        for (int index = 0; index < evt.GetPersistentEventCount(); index++)
        {
            var target = evt.GetPersistentTarget(index); var method = evt.GetPersistentMethodName(index);
            if (target == owner && method == "set_enabled") continue;
            if (target == owner.gameObject && method == nameof(GameObject.SetActive)) { selfRetirement = true; continue; }
            if (target is not GameObject visual || method != nameof(GameObject.SetActive) || !AudioOnly(visual))
            {
                if (target is not AudioSource || (method != "Play" && method != "Stop" && method != "PlayDelayed")) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A view is local when it has onVisible and a Renderer on its own object, both events pass
    /// ViewCalls, every object it toggles is audio-only, and it removes itself, through a SetActive
    /// listener on its own GameObject or by listing that GameObject in toDisActivateObjects.
    /// Example: onActivate playing one AudioSource plus its own GameObject in toDisActivateObjects
    /// qualifies; adding a door with a Renderer to toActivateObjects makes AudioOnly fail.
    /// </summary>
    static bool IsLocalView(OnCameraVisible owner)
    {
        if (owner == null) return false;
        if (views.TryGetValue(owner, out var cached)) return cached;
        var evt = owner.onVisible; bool selfRetirement = false;
        bool result = evt != null && owner.GetComponent<Renderer>() != null
            && ViewCalls(evt.onActivate, owner, ref selfRetirement)
            && ViewCalls(evt.onDisActivate, owner, ref selfRetirement)
            && AllAudioOnly(evt.toActivateObjects, owner.gameObject)
            && AllAudioOnly(evt.toDisActivateObjects, owner.gameObject)
            && (selfRetirement || Contains(evt.toDisActivateObjects, owner.gameObject));
        // Registration happens only on this first, uncached evaluation; later calls return from
        // the cache without marking again.
        if (result) RegisterTargets(evt);
        views[owner] = result;
        return result;
    }

    /// <summary>
    /// Marks every audio-only GameObject a local view toggles, from its arrays and from listeners
    /// whose target is a GameObject, so OwnsObject recognises them later.
    /// </summary>
    static void RegisterTargets(UltrakillEvent evt)
    {
        if (evt == null) return;
        MarkTargets(evt.toActivateObjects); MarkTargets(evt.toDisActivateObjects);
        MarkEventTargets(evt.onActivate); MarkEventTargets(evt.onDisActivate);
    }

    static void MarkTargets(GameObject[] targets)
    {
        if (targets == null) return;
        foreach (var target in targets) MarkTarget(target);
    }

    static void MarkEventTargets(UnityEvent evt)
    {
        if (evt == null) return;
        for (int index = 0; index < evt.GetPersistentEventCount(); index++) MarkTarget(evt.GetPersistentTarget(index) as GameObject);
    }

    static void MarkTarget(GameObject target)
    {
        if (target != null && AudioOnly(target)) audioTargets[target] = true;
    }

    static bool Contains(GameObject[] array, GameObject item)
    {
        if (array != null) foreach (var entry in array) if (entry == item) return true;
        return false;
    }

    /// <summary>
    /// Allowed listeners: set_enabled on an OnCameraVisible that itself qualifies as local (this
    /// sets controlsView), StartMusic or StopMusic on a MusicManager, and Play, Stop or PlayDelayed
    /// on an AudioSource.
    /// </summary>
    static bool ActivatorCalls(UnityEvent evt, ref bool controlsView)
    {
        if (evt == null) return true;
        for (int index = 0; index < evt.GetPersistentEventCount(); index++)
        {
            var target = evt.GetPersistentTarget(index); var method = evt.GetPersistentMethodName(index);
            if (target is OnCameraVisible view && method == "set_enabled" && IsLocalView(view)) { controlsView = true; continue; }
            if (target is MusicManager && (method == "StartMusic" || method == "StopMusic")) continue;
            if (target is not AudioSource || (method != "Play" && method != "Stop" && method != "PlayDelayed")) return false;
        }
        return true;
    }

    /// <summary>
    /// Owned only when not for enemies, primed with a scene identity, not a checkpoint backup,
    /// making only calls ActivatorCalls accepts, toggling only audio-only objects, and switching at
    /// least one local view; an activator that only plays sounds yields false because controlsView
    /// stays false. The early rejections are not cached.
    /// </summary>
    internal static bool OwnsActivator(ObjectActivator source)
    {
        CheckScene(); if (source == null || source.forEnemies || !SceneObjectIdentity.HasPrimedIdentity(source.transform) || SceneObjectIdentity.IsCheckpointBackup(source.transform)) return false;
        if (activators.TryGetValue(source, out var cached)) return cached;
        bool controlsView = false, result = source.events is { } evt && ActivatorCalls(evt.onActivate, ref controlsView) && ActivatorCalls(evt.onDisActivate, ref controlsView) && AllAudioOnly(evt.toActivateObjects, null) && AllAudioOnly(evt.toDisActivateObjects, null) && controlsView;
        return activators[source] = result;
    }

    internal static bool OwnsActivation(GameObject target) => OwnsObject(target);

    internal static bool PreserveSurface(OnCameraVisible view)
    {
        CheckScene();
        return IsLocalView(view);
    }

    /// <summary>
    /// True for objects carrying a Portal, objects whose own OnCameraVisible is local, and audio
    /// targets recorded by RegisterTargets; an unregistered object returns false even if it is
    /// audio-only.
    /// </summary>
    internal static bool OwnsObject(GameObject target)
    {
        CheckScene();
        if (target == null) return false;
        if (target.GetComponent<ULTRAKILL.Portal.Portal>() != null) return true;
        if (IsLocalView(target.GetComponent<OnCameraVisible>())) return true;
        return audioTargets.TryGetValue(target, out bool owns) && owns;
    }
}
