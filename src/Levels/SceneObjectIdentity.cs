/*
 * Gives scene objects identities that match across machines. Each identity is a path of per-level
 * name segments, and each segment records how many earlier siblings share that name. Paths are
 * cached both by instance id and by scene and path. PrimeScene walks a freshly loaded scene and
 * registers every transform, so paths reflect the hierarchy at load, while TryBuildPath computes
 * and registers paths for objects not yet seen. Keys hash scene, path and component index into a
 * nonzero uint, Resolve walks a path back to a component, and ResolveNear falls back to a
 * same-named object within one unit of a position.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Bloodlink.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SceneObjectIdentity
    {
        /// <summary>
        /// Instance-id lookup; callers compare the stored Transform with the queried one and check
        /// it for destruction, since an entry can outlive its object.
        /// </summary>
        private static readonly Dictionary<int, Entry> byInstance = new Dictionary<int, Entry>();
        /// <summary>
        /// Keyed by scene name and path joined with '|'.
        /// </summary>
        private static readonly Dictionary<string, Entry> byPath = new Dictionary<string, Entry>(StringComparer.Ordinal);

        internal static bool IsCurrentScene(string identity)
        {
            Scene scene = SceneManager.GetActiveScene();
            return scene.IsValid() && LevelSceneReadinessPolicy.MatchesCurrentScene(identity, SceneHelper.CurrentScene, scene.name);
        }

        internal static void PrimeScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            // Entries for this scene name or for destroyed transforms are dropped from both maps
            // before re-registering, so a reloaded scene does not resolve to old objects.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Entry> value in byInstance)
                if (value.Value.Scene == scene.name || value.Value.Transform == null) stale.Add(value.Key);
            foreach (int instance in stale)
            {
                Entry old = byInstance[instance]; byPath.Remove(old.Scene + "|" + old.Path); byInstance.Remove(instance);
            }
            GameObject[] roots = scene.GetRootGameObjects();
            Dictionary<string, int> rootIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (GameObject root in roots)
            {
                // Numbers same-named roots in order: the first root called X gets 0, the second
                // gets 1.
                rootIndex.TryGetValue(root.name, out int duplicate); rootIndex[root.name] = duplicate + 1;
                RegisterTree(root.transform, scene.name, StableHierarchyPath.EncodeSegment(root.name, duplicate));
            }
        }

        private static void RegisterTree(Transform target, string scene, string path)
        {
            Register(target, scene, path);
            Dictionary<string, int> index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < target.childCount; i++)
            {
                Transform child = target.GetChild(i);
                // Duplicate numbering restarts at 0 for each parent and each name.
                index.TryGetValue(child.name, out int duplicate); index[child.name] = duplicate + 1;
                RegisterTree(child, scene, path + "/" + StableHierarchyPath.EncodeSegment(child.name, duplicate));
            }
        }

        private static void Register(Transform target, string scene, string path)
        {
            Entry entry = new Entry { Transform = target, Scene = scene, Path = path };
            byInstance[target.GetInstanceID()] = entry; byPath[scene + "|" + path] = entry;
        }

        /// <summary>
        /// Overrides any derived path with a scene and path supplied by the caller.
        /// </summary>
        internal static void AssignPath(Transform target, string scene, string path) => Register(target, scene, path);

        internal static bool HasPrimedIdentity(Transform target)
        {
            return target != null && byInstance.TryGetValue(target.GetInstanceID(), out Entry entry) && entry.Transform == target;
        }

        internal static bool TryBuild<T>(T component, out string sceneName, out string path, out byte componentIndex) where T : Component
        {
            sceneName = null; path = null; componentIndex = 0;
            if (component == null || !component.gameObject.scene.IsValid()) return false;
            sceneName = component.gameObject.scene.name;
            if (!TryBuildPath(component.transform, out path)) return false;
            // A registered entry's scene wins over the object's own scene, so an assigned identity
            // keeps its recorded scene name.
            if (byInstance.TryGetValue(component.transform.GetInstanceID(), out Entry entry)) sceneName = entry.Scene;
            // The index is the component's position among those returned for its runtime type; a
            // position above 255 does not fit a byte and fails.
            int index = Array.IndexOf(component.GetComponents(component.GetType()), component);
            if (index < 0 || index > byte.MaxValue) return false;
            componentIndex = (byte)index; return true;
        }

        internal static bool TryBuildPath(Transform target, out string path)
        {
            path = null;
            if (target == null || !target.gameObject.scene.IsValid()) return false;
            // Once registered, a path is reused even if the object has since been renamed or moved
            // in the hierarchy.
            if (byInstance.TryGetValue(target.GetInstanceID(), out Entry existing) && existing.Transform == target) { path = existing.Path; return true; }
            Stack<string> segments = new Stack<string>();
            for (Transform current = target; current != null; current = current.parent)
            {
                int duplicate = 0;
                if (current.parent != null)
                {
                    Transform parent = current.parent;
                    // Counts earlier siblings with the same name, matching the numbering
                    // RegisterTree gives at load.
                    for (int i = 0; i < current.GetSiblingIndex(); i++) if (parent.GetChild(i).name == current.name) duplicate++;
                }
                else
                {
                    foreach (GameObject root in current.gameObject.scene.GetRootGameObjects())
                    {
                        if (root.transform == current) break;
                        if (root.name == current.name) duplicate++;
                    }
                }
                segments.Push(StableHierarchyPath.EncodeSegment(current.name, duplicate));
            }
            // Segments were pushed leaf first, so the stack yields them root first.
            path = string.Join("/", segments.ToArray());
            Register(target, target.gameObject.scene.name, path);
            return true;
        }

        internal static uint GetStableKey(Component component)
        {
            if (!TryBuild(component, out string scene, out string path, out byte index)) return 0;
            // Appending the full type name keeps different component types on the same object
            // apart.
            return HashStableIdentity(scene, path + "@" + component.GetType().FullName, index);
        }

        internal static uint GetStableTransformKey(Transform target)
        {
            if (target == null || !TryBuildPath(target, out string path)) return 0;
            return HashStableIdentity(byInstance.TryGetValue(target.GetInstanceID(), out Entry entry) ? entry.Scene : target.gameObject.scene.name, path, 0);
        }

        internal static uint HashStableIdentity(string scene, string path, byte index)
        {
            // 0 means no identity, so empty input yields 0, and a hash that happens to be 0 is
            // moved to 1.
            if (string.IsNullOrEmpty(scene) || string.IsNullOrEmpty(path)) return 0;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(scene + "/" + path + "#" + index);
            uint hash = 2166136261;
            // 32-bit FNV-1a over the UTF-8 bytes of scene/path#index.
            foreach (byte value in bytes) { hash ^= value; hash *= 16777619u; }
            return hash == 0 ? 1u : hash;
        }

        internal static T Resolve<T>(string sceneName, string path, byte index) where T : Component
        {
            if (string.IsNullOrEmpty(sceneName) || string.IsNullOrEmpty(path)) return null;
            // A cached path is used without re-walking; a destroyed cached transform yields null
            // rather than a fresh search.
            if (byPath.TryGetValue(sceneName + "|" + path, out Entry cached))
            {
                if (cached.Transform == null) return null;
                T[] cachedComponents = cached.Transform.GetComponents<T>(); return index < cachedComponents.Length ? cachedComponents[index] : null;
            }
            // If no loaded scene has that name but the name counts as the current scene, the
            // active scene is searched instead.
            Scene scene = SceneManager.GetSceneByName(sceneName); if (!scene.IsValid() && IsCurrentScene(sceneName)) scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded) return null;
            Transform current = null;
            foreach (string rawSegment in path.Split('/'))
            {
                // Each segment gives a name and the wanted occurrence; wanted 1 picks the second
                // child with that name, and a missing one ends the lookup with null.
                if (!StableHierarchyPath.TryDecodeSegment(rawSegment, out string name, out int wanted)) return null;
                int duplicate = 0; Transform next = null;
                if (current == null)
                {
                    foreach (GameObject root in scene.GetRootGameObjects()) if (root.name == name && duplicate++ == wanted) { next = root.transform; break; }
                }
                else
                {
                    for (int i = 0; i < current.childCount; i++)
                    {
                        Transform child = current.GetChild(i);
                        if (child.name == name && duplicate++ == wanted) { next = child; break; }
                    }
                }
                if (next == null) return null;
                current = next;
            }
            // The found transform is cached under the requested scene name, so later lookups skip
            // the walk.
            if (current == null) return null; Register(current, sceneName, path);
            T[] components = current.GetComponents<T>();
            return index < components.Length ? components[index] : null;
        }

        internal static T ResolveNear<T>(string sceneName, string path, byte index, Vector3 position) where T : Component
        {
            T exact = Resolve<T>(sceneName, path, index); if (exact != null) return exact;
            // A cached path that still fails, because its object is gone or lacks the component,
            // is not retried by proximity.
            if (byPath.TryGetValue(sceneName + "|" + path, out Entry _)) return null;
            // Only the final segment's name is used; without a '/', separator is -1 and the whole
            // path is decoded.
            int separator = path.LastIndexOf('/'); if (!StableHierarchyPath.TryDecodeSegment(path.Substring(separator + 1), out string name, out _)) return null;
            // bestDistance holds a squared distance starting at 1, so only objects closer than one
            // unit qualify.
            T best = null; float bestDistance = 1f;
            // FindObjectsOfTypeAll also returns inactive objects, so disabled matches are
            // candidates too.
            foreach (T component in Resources.FindObjectsOfTypeAll<T>())
            {
                if (component == null || component.name != name) continue;
                // A candidate passes when it is in the named scene, or when both the requested
                // scene and its own scene count as current.
                if (component.gameObject.scene.name != sceneName && !IsCurrentScene(sceneName) || component.gameObject.scene.name != sceneName && !IsCurrentScene(component.gameObject.scene.name)) continue;
                float distance = (component.transform.position - position).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = component; }
            }
            return best;
        }

        private sealed class Entry { public Transform Transform; public string Scene, Path; }
    }
}
