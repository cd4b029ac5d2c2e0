/*
 * Caches component lookups for 0.5 s of unscaled time, with separate caches for searches that
 * exclude and include inactive objects. FindInActiveScene walks the active scene's root objects
 * and keys its cache by scene handle. Find uses FindObjectsByType and keys only by type and
 * expiry. Callers share the returned arrays, which may hold destroyed objects until they expire.
 * Invalidate clears all types or one type.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ULTRAKILL.Bloodlink.Core
{
    internal static class SceneQuery
    {
        private sealed class Entry
        {
            internal Array Value;
            internal float Expires;
        }

        /// <summary>
        /// Each entry keeps its own reusable lists. The dictionaries store these entries as object
        /// because the entry type is generic in T.
        /// </summary>
        private sealed class SceneEntry<T> where T : Component
        {
            internal T[] Value;
            internal int Scene;
            internal float Expires;
            internal readonly List<GameObject> Roots = new List<GameObject>();
            internal readonly List<T> Scratch = new List<T>();
            internal readonly List<T> Results = new List<T>();
        }

        private const float CacheSeconds = 0.5f;
        private static readonly Dictionary<Type, Entry> active = new Dictionary<Type, Entry>();
        private static readonly Dictionary<Type, Entry> inactive = new Dictionary<Type, Entry>();
        private static readonly Dictionary<Type, object> sceneActive = new Dictionary<Type, object>();
        private static readonly Dictionary<Type, object> sceneInactive = new Dictionary<Type, object>();

        internal static T[] FindInActiveScene<T>(bool includeInactive = false) where T : Component
        {
            Scene scene = SceneManager.GetActiveScene();
            // An invalid or unloaded scene returns an empty array, and nothing is cached.
            if (!scene.IsValid() || !scene.isLoaded) return Array.Empty<T>();
            // Split the two modes so neither result hides the other's objects.
            Dictionary<Type, object> cache = includeInactive ? sceneInactive : sceneActive;
            if (!cache.TryGetValue(typeof(T), out object stored)) cache[typeof(T)] = stored = new SceneEntry<T>();
            SceneEntry<T> entry = (SceneEntry<T>)stored;
            // A cache hit needs the same scene handle and an unexpired time, so switching scenes
            // forces a rebuild even inside the 0.5 s window.
            if (entry.Value != null && entry.Scene == scene.handle && Time.unscaledTime < entry.Expires) return entry.Value;
            entry.Results.Clear();
            entry.Roots.Clear();
            scene.GetRootGameObjects(entry.Roots);
            foreach (GameObject root in entry.Roots)
            {
                // When inactive objects are excluded, an inactive root is skipped along with all
                // its children.
                if (root == null || (!includeInactive && !root.activeInHierarchy)) continue;
                root.GetComponentsInChildren(includeInactive, entry.Scratch);
                entry.Results.AddRange(entry.Scratch);
            }
            entry.Value = entry.Results.ToArray();
            entry.Scene = scene.handle;
            entry.Expires = Time.unscaledTime + CacheSeconds;
            // Emptied so the reusable lists do not hold component references until the next
            // rebuild.
            entry.Roots.Clear(); entry.Results.Clear(); entry.Scratch.Clear();
            return entry.Value;
        }

        internal static T[] Find<T>(bool includeInactive = false) where T : UnityEngine.Object
        {
            Dictionary<Type, Entry> cache = includeInactive ? inactive : active;
            // Only expiry is checked here, not the scene, so a scene change inside 0.5 s can
            // return the previous scene's objects unless Invalidate is called.
            if (cache.TryGetValue(typeof(T), out Entry entry) && Time.unscaledTime < entry.Expires) return (T[])entry.Value;
            // With FindObjectsSortMode.None, the result order is not defined.
            T[] found = UnityEngine.Object.FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            cache[typeof(T)] = new Entry { Value = found, Expires = Time.unscaledTime + CacheSeconds };
            return found;
        }

        internal static void Invalidate()
        {
            active.Clear(); inactive.Clear();
            sceneActive.Clear(); sceneInactive.Clear();
        }

        /// <summary>
        /// Only the exact type key is removed; cached results for base or derived types remain.
        /// </summary>
        internal static void Invalidate<T>() where T : UnityEngine.Object
        {
            active.Remove(typeof(T)); inactive.Remove(typeof(T));
            sceneActive.Remove(typeof(T)); sceneInactive.Remove(typeof(T));
        }
    }
}
