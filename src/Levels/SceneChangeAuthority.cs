/*
 * Routes level changes in a networked session through the host and gives scene objects stable
 * identities based on their place in the hierarchy. On a connected client, Harmony prefixes on the
 * level-change methods cancel the local load and send a numbered request to the host. On the host,
 * ReceiveRequest checks the sender's identity, snapshot freshness, rate, sequence, life state and
 * distance to a trigger, and only then loads the scene itself. SceneObjectIdentity keeps two
 * dictionaries, one keyed by instance id and one by "scene|path", and every registration keeps
 * them in step. Paths are made of name-and-ordinal segments, so each peer can hash or resolve the
 * same object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using ULTRAKILL.Bloodlink.Core;
using ULTRAKILL.Bloodlink.Enemies;
using ULTRAKILL.Bloodlink.Networking;

namespace ULTRAKILL.Bloodlink.Levels
{
    internal static class SceneChangeAuthority
    {
        /// <summary>
        /// Kind codes carried in a request and switched on by ReceiveRequest. The first three send
        /// a scene name, KindMission sends a mission number, and KindSaved sends neither; the host
        /// works out the saved mission itself.
        /// </summary>
        internal const byte KindAbrupt = 0;
        internal const byte KindNormal = 1;
        internal const byte KindPosition = 2;
        internal const byte KindMission = 3;
        internal const byte KindSaved = 4;

        /// <summary>
        /// Counter for outgoing client requests. Request skips zero when it wraps, so a sent
        /// sequence is never 0.
        /// </summary>
        private static uint sequence;
        /// <summary>
        /// Host-side state keyed by sender id. TryAccept decides whether a request's sequence
        /// number is taken.
        /// </summary>
        private static readonly ReliableEventSequenceTracker sequences = new ReliableEventSequenceTracker();
        /// <summary>
        /// Host-side limiter for each sender, checked before the sequence tracker with
        /// Time.unscaledTime as its clock.
        /// </summary>
        private static readonly DamageRequestRateLimiter rate = new DamageRequestRateLimiter(1f, 0.34f);

        private static BloodlinkPlugin Plugin
        {
            get { return BloodlinkPlugin.Instance; }
        }

        /// <summary>
        /// Clears the host's state for every sender and restarts the outgoing counter, so the next
        /// request sent carries sequence 1.
        /// </summary>
        internal static void Reset()
        {
            sequences.Clear();
            rate.Clear();
            sequence = 0u;
        }

        /// <summary>
        /// Drops the sequence and rate state for one player id.
        /// </summary>
        internal static void Forget(uint id)
        {
            sequences.Remove(id);
            rate.Remove(id);
        }

        /// <summary>
        /// Returns true only for a connected non-host, after sending a request; the patches negate
        /// it so the game's own method is skipped. With no plugin, no connection, or as host it
        /// returns false and the original method runs. The result stays true even if the send
        /// throws inside Request.
        /// </summary>
        internal static bool SuppressForClient(byte kind, string scene, int mission)
        {
            BloodlinkPlugin instance = Plugin;
            if (instance == null || !instance.IsConnected || instance.IsHost) return false;
            Request(kind, scene, mission);
            return true;
        }

        private static void Request(byte kind, string scene, int mission)
        {
            BloodlinkPlugin instance = Plugin;
            if (instance == null || !instance.IsConnected || instance.IsHost) return;
            // Pre-increment, then skip zero: from uint.MaxValue the counter wraps to 0 and is set
            // to 1.
            if (++sequence == 0u) sequence = 1u;
            try
            {
                // A send failure is only logged. The caller has already chosen to suppress the
                // local load, so that level change is dropped on this client.
                instance.Network.SendToHost(MessageType.SceneChangeRequest,
                    SceneChangeCodec.Encode(instance.Network.LocalPlayerId, sequence, kind, scene, mission));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Bloodlink scene change request failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Host only. Every failed check returns silently, with no reply to the client.
        /// </summary>
        internal static void ReceiveRequest(uint sender, byte[] payload, NetworkService network)
        {
            if (network == null || !network.IsHost || !network.IsConnected) return;
            uint id, requestSequence;
            byte kind;
            string scene;
            int mission;
            if (!SceneChangeCodec.Decode(payload, out id, out requestSequence, out kind, out scene, out mission)) return;
            // The id inside the payload must match the transport sender. The sender must be a
            // known player whose snapshot passes HasFreshPlayerSnapshot with 0.75, and
            // SceneLoadPatch must allow it to drive mechanisms.
            if (sender != id || !network.Players.ContainsKey(sender) ||
                !network.HasFreshPlayerSnapshot(sender, 0.75f) ||
                !SceneLoadPatch.CanDriveMechanisms(sender)) return;
            // Rate comes before sequence. Because || stops at the first failure, a request the
            // rate limit refuses never reaches the sequence tracker.
            if (!rate.TryAccept(sender, Time.unscaledTime) || !sequences.TryAccept(sender, requestSequence)) return;
            // A request is dropped while a scene is pending or a transition is running, so a
            // second trigger during a load does not start another.
            if (!string.IsNullOrEmpty(SceneHelper.PendingScene) || SceneLoadPatch.IsTransitionInProgress) return;

            PlayerSnapshot snapshot;
            // A missing snapshot, zero health or the Dead movement flag all refuse the change.
            if (!network.Players.TryGetValue(sender, out snapshot) ||
                snapshot == null || snapshot.Health == 0 || (snapshot.MovementFlags & PlayerMovementFlags.Dead) != 0) return;
            // The player's reported position must be near an active level-change trigger, unless
            // the scene has none.
            if (!NearAnyTrigger(snapshot.Position)) return;

            BloodlinkPlugin instance = Plugin;
            if (instance == null) return;
            try
            {
                switch (kind)
                {
                    case KindAbrupt:
                    case KindNormal:
                    case KindPosition:
                        // A client-supplied scene name must pass AuthorizesSceneDestination before
                        // it is sanitized and loaded.
                        if (!instance.AuthorizesSceneDestination(scene)) return;
                        SceneHelper.LoadSceneAsync(SceneHelper.SanitizeLevelPath(scene), false);
                        break;
                    case KindMission:
                        // The mission number must be valid in SecretMissionCatalog, which also
                        // supplies the scene name to load.
                        if (!SecretMissionCatalog.IsValid(mission)) return;
                        SceneHelper.LoadSceneAsync(SecretMissionCatalog.SceneName(mission), false);
                        break;
                    case KindSaved:
                        // Resolved only from the host's own state. A PreviousMissionSaver is used
                        // and then destroyed; without one, saved progress is read for the host's
                        // "difficulty" preference, defaulting to 0.
                        PreviousMissionSaver previous = MonoSingleton<PreviousMissionSaver>.Instance;
                        int resolvedMission;
                        if (previous != null)
                        {
                            resolvedMission = previous.previousMission;
                            UnityEngine.Object.Destroy(previous.gameObject);
                        }
                        else
                        {
                            resolvedMission = GameProgressSaver.GetProgress(MonoSingleton<PrefsManager>.Instance.GetInt("difficulty", 0));
                        }
                        if (!SecretMissionCatalog.IsValid(resolvedMission)) return;
                        SceneHelper.LoadSceneAsync(SecretMissionCatalog.SceneName(resolvedMission), false);
                        break;
                    default:
                        return;
                }
                // For KindSaved the scene field is null, so the log reads "target (saved)". For
                // KindMission the catalog name is logged instead of the scene field.
                instance.LogLevelTransition("Host scene change authorized for player " + sender +
                    " (kind " + kind + ", target " + (kind == KindMission ? SecretMissionCatalog.SceneName(mission) : scene ?? "(saved)") + ").");
            }
            catch (Exception exception)
            {
                // Exceptions from authorization, catalog lookups or loading are logged as
                // rejections, not rethrown.
                instance.LogLevelTransition("Scene change request rejected: " + exception.Message);
            }
        }

        /// <summary>
        /// Compares squared distance against 60*60 = 3600. A trigger at the origin and a player at
        /// (50,0,30) give 2500+900 = 3400, which is accepted. If no active trigger exists at all,
        /// it returns true, so such scenes never block requests.
        /// </summary>
        private static bool NearAnyTrigger(Vector3 position)
        {
            AbruptLevelChanger[] triggers = UnityEngine.Object.FindObjectsOfType<AbruptLevelChanger>();
            bool any = false;
            foreach (AbruptLevelChanger trigger in triggers)
            {
                if (trigger == null || !trigger.isActiveAndEnabled) continue;
                any = true;
                if ((trigger.transform.position - position).sqrMagnitude <= 60f * 60f) return true;
            }
            return !any;
        }
    }

    /// <summary>
    /// Each prefix returns the negation of SuppressForClient. On a connected client the original
    /// method is skipped and the host is asked instead; everywhere else the game runs it unchanged.
    /// </summary>
    [HarmonyPatch(typeof(AbruptLevelChanger), "AbruptChangeLevel")]
    internal static class AbruptLevelChangePatch
    {
        private static bool Prefix(string levelname)
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindAbrupt, levelname, 0);
        }
    }

    [HarmonyPatch(typeof(AbruptLevelChanger), "NormalChangeLevel")]
    internal static class NormalLevelChangePatch
    {
        private static bool Prefix(string levelname)
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindNormal, levelname, 0);
        }
    }

    [HarmonyPatch(typeof(AbruptLevelChanger), "PositionChangeLevel")]
    internal static class PositionLevelChangePatch
    {
        private static bool Prefix(string levelname)
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindPosition, levelname, 0);
        }
    }

    [HarmonyPatch(typeof(AbruptLevelChanger), "GoToLevel")]
    internal static class GoToLevelPatch
    {
        /// <summary>
        /// Sends only the mission number; the scene field is null and the host maps the number
        /// through SecretMissionCatalog.
        /// </summary>
        private static bool Prefix(int missionNumber)
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindMission, null, missionNumber);
        }
    }

    [HarmonyPatch(typeof(AbruptLevelChanger), "GoToSavedLevel")]
    internal static class GoToSavedLevelPatch
    {
        /// <summary>
        /// Takes no arguments: the host resolves the saved mission from its own state.
        /// </summary>
        private static bool Prefix()
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindSaved, null, 0);
        }
    }

    // Some level-return paths use these lower-level helpers rather than the timed changers.
    [HarmonyPatch(typeof(OptionsManager), "ChangeLevel")]
    internal static class OptionsChangeLevelPatch
    {
        /// <summary>
        /// Shares KindNormal with NormalChangeLevel, so the host handles it with the same
        /// authorization of the scene name.
        /// </summary>
        private static bool Prefix(string levelname)
        {
            return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindNormal, levelname, 0);
        }
    }

    [HarmonyPatch(typeof(OptionsManager), "ChangeLevelWithPosition")]
    internal static class OptionsChangeLevelWithPositionPatch
    {
        /// <summary>
        /// Unlike the other prefixes, this one also replaces the original method on the host.
        /// </summary>
        private static bool Prefix(string levelname)
        {
            BloodlinkPlugin instance = BloodlinkPlugin.Instance;
            // Outside a session the vanilla helper runs untouched.
            if (instance == null || !instance.IsConnected) return true;
            if (!instance.IsHost)
                return !SceneChangeAuthority.SuppressForClient(SceneChangeAuthority.KindPosition, levelname, 0);

            // The vanilla helper can return before LoadLevel on an unavailable scene,
            // leaving every client stranded. Preserve its "main menu" fallback on the host.
            try
            {
                if (Application.CanStreamedLevelBeLoaded(levelname)) SceneHelper.LoadSceneAsync(levelname, false);
                else SceneHelper.LoadSceneAsync("Main Menu", false);
            }
            catch (Exception exception)
            {
                instance.LogLevelTransition("Host positioned scene change failed: " + exception.Message);
            }
            // Also returned after a failed load, so the vanilla helper never runs on a connected
            // host.
            return false;
        }
    }

    /// <summary>
    /// Maps transforms to identities made of a scene name and an encoded hierarchy path. Other code
    /// hashes these into keys or resolves them back into components.
    /// </summary>
    internal static class SceneObjectIdentity
    {
        private sealed class Entry
        {
            public Transform Transform;
            public string Scene;
            public string Path;
            /// <summary>
            /// The object's activeSelf when it was first registered. Registering the same transform
            /// again keeps this value, so CollectActivationDifferences measures change since
            /// priming.
            /// </summary>
            public bool InitialActive;
        }

        private static readonly Dictionary<int, Entry> byInstance = new Dictionary<int, Entry>();
        private static readonly Dictionary<string, Entry> byPath = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// Returns false when the active scene is invalid; otherwise LevelSceneReadinessPolicy
        /// compares the identity with SceneHelper's current scene and the active scene name.
        /// </summary>
        internal static bool IsCurrentScene(string identity)
        {
            Scene active = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            return active.IsValid() && LevelSceneReadinessPolicy.MatchesCurrentScene(identity, SceneHelper.CurrentScene, active.name);
        }

        /// <summary>
        /// Rebuilds identities for a loaded scene in three steps. It first drops entries of that
        /// scene and any destroyed ones, so InitialActive is captured fresh. It then registers
        /// every root tree. Checkpoint rooms come last, so their own paths replace the plain ones.
        /// </summary>
        internal static void PrimeScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            SceneQuery.Invalidate();
            List<int> removeInstances = new List<int>();
            foreach (KeyValuePair<int, Entry> pair in byInstance)
            {
                if (pair.Value.Scene == scene.name || pair.Value.Transform == null) removeInstances.Add(pair.Key);
            }
            foreach (int instance in removeInstances)
            {
                Entry old = byInstance[instance];
                byPath.Remove(old.Scene + "|" + old.Path);
                byInstance.Remove(instance);
            }

            GameObject[] roots = scene.GetRootGameObjects();
            Dictionary<string, int> rootNameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (GameObject root in roots)
            {
                int count;
                // TryGetValue leaves count at 0 for a new name. Three roots named "Room" therefore
                // get ordinals 0, 1 and 2.
                rootNameCounts.TryGetValue(root.name, out count);
                rootNameCounts[root.name] = count + 1;
                RegisterTree(root.transform, scene.name, StableHierarchyPath.EncodeSegment(root.name, count));
            }

            // Only checkpoints whose object belongs to this scene are processed.
            foreach (CheckPoint checkpoint in SceneQuery.Find<CheckPoint>(true))
            {
                if (checkpoint != null && checkpoint.gameObject.scene == scene)
                    RegisterCheckpointRooms(checkpoint);
            }
            FraudTvPassage.Prime(scene);
        }

        /// <summary>
        /// For each pair of default and new rooms, registers the new room's tree under the old
        /// room's path plus a suffix. The suffix holds the hashed checkpoint path as eight
        /// uppercase hex digits ("X8" turns 255 into 000000FF) and the pair index. The live copy is
        /// then addressable by its original's path.
        /// </summary>
        internal static void RegisterCheckpointRooms(CheckPoint checkpoint)
        {
            // Purges destroyed entries first. A path key is removed only if it still points at the
            // stale entry, so a newer registration under that key survives.
            if (checkpoint == null || checkpoint.defaultRooms == null || checkpoint.newRooms == null) return;
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, Entry> pair in byInstance)
            {
                if (pair.Value.Transform == null) stale.Add(pair.Key);
            }
            foreach (int instance in stale)
            {
                Entry stale_entry = byInstance[instance];
                string staleKey = stale_entry.Scene + "|" + stale_entry.Path;
                Entry current;
                if (byPath.TryGetValue(staleKey, out current) && current == stale_entry) byPath.Remove(staleKey);
                byInstance.Remove(instance);
            }
            // Only pairs present in both lists are used; extra entries in the longer list are
            // ignored.
            int count = Math.Min(checkpoint.defaultRooms.Count, checkpoint.newRooms.Count);
            for (int index = 0; index < count; index++)
            {
                GameObject oldRoot = checkpoint.defaultRooms[index];
                GameObject newRoot = checkpoint.newRooms[index];
                string originalPath;
                string checkpointPath;
                // Pairs are skipped when a room is missing, when both rooms are the same object,
                // or when either path cannot be built. Since TryBuildPath returns a cached path
                // when one exists, the old room keeps its primed identity.
                if (oldRoot == null || newRoot == null || oldRoot == newRoot ||
                    !TryBuildPath(oldRoot.transform, out originalPath) || !TryBuildPath(checkpoint.transform, out checkpointPath)) continue;
                uint checkpointKey = EnemyIdentityKey.HashPath(checkpointPath);
                RegisterTree(newRoot.transform, newRoot.scene.name,
                    originalPath + "/@bloodlink-checkpoint-live[" +
                    checkpointKey.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ":" + index + "]");
            }
            FraudTvPassage.RegisterCheckpointRooms(checkpoint);
        }

        /// <summary>
        /// Depth-first. Each child's ordinal counts only earlier siblings with the same name,
        /// matching how TryBuildPath and Resolve count.
        /// </summary>
        private static void RegisterTree(Transform target, string scene, string path)
        {
            Register(target, scene, path);
            if (target.childCount == 0) return;
            Dictionary<string, int> siblingCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < target.childCount; index++)
            {
                Transform child = target.GetChild(index);
                int count;
                siblingCounts.TryGetValue(child.name, out count);
                siblingCounts[child.name] = count + 1;
                RegisterTree(child, scene, path + "/" + StableHierarchyPath.EncodeSegment(child.name, count));
            }
        }

        /// <summary>
        /// Keeps both maps in step. The old entry's path key is removed only if it still maps to
        /// that entry. The new entry then replaces the instance-id slot and claims the new path
        /// key, even if another entry held it.
        /// </summary>
        private static void Register(Transform target, string scene, string path)
        {
            Entry oldEntry;
            if (byInstance.TryGetValue(target.GetInstanceID(), out oldEntry))
            {
                string oldKey = oldEntry.Scene + "|" + oldEntry.Path;
                Entry current;
                if (byPath.TryGetValue(oldKey, out current) && current == oldEntry) byPath.Remove(oldKey);
            }
            // InitialActive carries over only when the old entry is for this very transform;
            // otherwise the current activeSelf is recorded.
            Entry entry = new Entry
            {
                Transform = target,
                Scene = scene,
                Path = path,
                InitialActive = oldEntry != null && oldEntry.Transform == target
                    ? oldEntry.InitialActive : target.gameObject.activeSelf
            };
            byInstance[target.GetInstanceID()] = entry;
            byPath[scene + "|" + path] = entry;
        }

        internal static void AssignPath(Transform target, string scene, string path)
        {
            Register(target, scene, path);
        }

        /// <summary>
        /// Clears the list, then adds live transforms registered under the active scene's name
        /// whose activeSelf now differs from InitialActive.
        /// </summary>
        internal static void CollectActivationDifferences(List<Transform> targets)
        {
            targets.Clear();
            string activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            foreach (Entry entry in byInstance.Values)
            {
                if (entry.Scene == activeScene && entry.Transform != null &&
                    entry.Transform.gameObject.activeSelf != entry.InitialActive) targets.Add(entry.Transform);
            }
        }

        /// <summary>
        /// The Transform comparison guards against an entry under the same id that refers to
        /// another object or to a destroyed one.
        /// </summary>
        internal static bool HasPrimedIdentity(Transform target)
        {
            if (target == null) return false;
            Entry entry;
            return byInstance.TryGetValue(target.GetInstanceID(), out entry) && entry.Transform == target;
        }

        /// <summary>
        /// Walks from the target up through its parents. It returns true at the first level whose
        /// GoreZone has a checkpoint listing that same object in defaultRooms.
        /// </summary>
        internal static bool IsCheckpointBackup(Transform target)
        {
            for (Transform current = target; current != null; current = current.parent)
            {
                GoreZone zone = current.GetComponent<GoreZone>();
                if (zone != null && zone.checkpoint != null && zone.checkpoint.defaultRooms != null &&
                    zone.checkpoint.defaultRooms.Contains(current.gameObject)) return true;
            }
            return false;
        }

        /// <summary>
        /// The registered scene name overrides the object's current scene. componentIndex is the
        /// position among components of the same exact type on the object, and the call fails if
        /// that exceeds 255.
        /// </summary>
        internal static bool TryBuild<T>(T component, out string sceneName, out string path, out byte componentIndex) where T : Component
        {
            sceneName = null;
            path = null;
            componentIndex = 0;
            if (component == null || !component.gameObject.scene.IsValid()) return false;
            sceneName = component.gameObject.scene.name;
            if (!TryBuildPath(component.transform, out path)) return false;
            Entry entry;
            if (byInstance.TryGetValue(component.transform.GetInstanceID(), out entry)) sceneName = entry.Scene;

            Component[] peers = component.GetComponents(component.GetType());
            int index = Array.IndexOf(peers, (Component)component);
            if (index < 0 || index > byte.MaxValue) return false;
            componentIndex = (byte)index;
            return true;
        }

        /// <summary>
        /// Returns the cached path for a primed transform. Otherwise it builds one and registers
        /// it, which caches the path and records InitialActive at that moment.
        /// </summary>
        internal static bool TryBuildPath(Transform target, out string path)
        {
            path = null;
            if (target == null || !target.gameObject.scene.IsValid()) return false;
            Entry entry;
            if (byInstance.TryGetValue(target.GetInstanceID(), out entry) && entry.Transform == target)
            {
                path = entry.Path;
                return true;
            }

            // Segments are pushed leaf first, and Stack.ToArray yields them top first, so the
            // joined path runs from root to leaf.
            Stack<string> parts = new Stack<string>();
            for (Transform current = target; current != null; current = current.parent)
            {
                int sibling = 0;
                if (current.parent != null)
                {
                    // The ordinal counts same-named siblings that come before this one; roots are
                    // counted in GetRootGameObjects order.
                    for (int index = 0; index < current.GetSiblingIndex(); index++)
                        if (current.parent.GetChild(index).name == current.name) sibling++;
                }
                else
                {
                    foreach (GameObject root in current.gameObject.scene.GetRootGameObjects())
                    {
                        if (root.transform == current) break;
                        if (root.name == current.name) sibling++;
                    }
                }
                parts.Push(StableHierarchyPath.EncodeSegment(current.name, sibling));
            }
            path = string.Join("/", parts.ToArray());
            Register(target, target.gameObject.scene.name, path);
            return true;
        }

        /// <summary>
        /// Returns 0 when no identity can be built. The component's full type name is appended to
        /// the path so different component types on one object hash differently.
        /// </summary>
        internal static uint GetStableKey(Component component)
        {
            string scene, path;
            byte index;
            if (!TryBuild(component, out scene, out path, out index)) return 0u;
            return HashStableIdentity(scene, path + "@" + component.GetType().FullName, index);
        }

        /// <summary>
        /// The scene comes from the registry when present, and the index is always 0.
        /// </summary>
        internal static uint GetStableTransformKey(Transform target)
        {
            string path;
            if (target == null || !TryBuildPath(target, out path)) return 0u;
            Entry entry;
            return HashStableIdentity(byInstance.TryGetValue(target.GetInstanceID(), out entry)
                ? entry.Scene : target.gameObject.scene.name, path, 0);
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-8 bytes of "scene/path#index". An empty scene or path yields
        /// 0.
        /// </summary>
        internal static uint HashStableIdentity(string scene, string path, byte index)
        {
            if (string.IsNullOrEmpty(scene) || string.IsNullOrEmpty(path)) return 0u;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(scene + "/" + path + "#" + index);
            uint hash = 2166136261u;
            foreach (byte value in bytes)
            {
                hash ^= value;
                hash *= 16777619u;
            }
            // 0 is reserved for "identity unknown".
            return hash == 0u ? 1u : hash;
        }

        /// <summary>
        /// Checks the path cache first. A cached entry whose transform is destroyed returns null
        /// without walking the hierarchy again. index past the number of matching components also
        /// gives null.
        /// </summary>
        internal static T Resolve<T>(string sceneName, string path, byte index = 0) where T : Component
        {
            if (string.IsNullOrEmpty(sceneName) || string.IsNullOrEmpty(path)) return null;
            Entry cached;
            if (byPath.TryGetValue(sceneName + "|" + path, out cached))
            {
                if (cached.Transform == null) return null;
                T[] cachedPeers = cached.Transform.GetComponents<T>();
                return index < cachedPeers.Length ? cachedPeers[index] : null;
            }

            UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneByName(sceneName);
            // Fall back to the active scene only when the name matches the current level.
            if (!scene.IsValid() && IsCurrentScene(sceneName))
                scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded) return null;
            Transform current = null;
            // Each segment is decoded and matched to the ordinal-th child with that name. Any
            // undecodable or missing segment ends the walk with null.
            string[] parts = path.Split('/');
            foreach (string encoded in parts)
            {
                string name;
                int ordinal;
                if (!StableHierarchyPath.TryDecodeSegment(encoded, out name, out ordinal)) return null;
                int seen = 0;
                Transform next = null;
                if (current == null)
                {
                    foreach (GameObject root in scene.GetRootGameObjects())
                    {
                        // seen counts name matches, so ordinal 1 selects the second root named
                        // name.
                        if (root.name == name && seen++ == ordinal) { next = root.transform; break; }
                    }
                }
                else
                {
                    for (int childIndex = 0; childIndex < current.childCount; childIndex++)
                    {
                        Transform child = current.GetChild(childIndex);
                        if (child.name == name && seen++ == ordinal) { next = child; break; }
                    }
                }
                if (next == null) return null;
                current = next;
            }
            if (current == null) return null;
            // Cached under the requested scene name, which may differ from the object's real scene
            // when the fallback to the active scene was used.
            Register(current, sceneName, path);
            T[] peers = current.GetComponents<T>();
            return index < peers.Length ? peers[index] : null;
        }

        /// <summary>
        /// Tries an exact resolve first. Only when the path was never registered does it look for
        /// an object, inactive or not, that carries the leaf name and lies nearest to position.
        /// </summary>
        internal static T ResolveNear<T>(string sceneName, string path, byte index, Vector3 position) where T : Component
        {
            T exact = Resolve<T>(sceneName, path, index);
            if (exact != null) return exact;

            // If this object registered by identity and then disappeared, only Unity
            // object destruction may free the pending route. A likeness-based fallback
            // is reserved for components whose parent host never acquired an identity.
            Entry registered;
            if (byPath.TryGetValue(sceneName + "|" + path, out registered)) return null;

            string leaf;
            int ordinal;
            // LastIndexOf returns -1 when there is no '/', so a single-segment path is decoded
            // whole.
            if (!StableHierarchyPath.TryDecodeSegment(path.Substring(path.LastIndexOf('/') + 1), out leaf, out ordinal)) return null;
            T best = null;
            // A squared distance, so only candidates strictly closer than 1 unit are kept.
            float bestDistance = 1f;
            foreach (T candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate == null || candidate.name != leaf) continue;
                string candidateScene = candidate.gameObject.scene.name;
                // A candidate from another scene is accepted only when both the requested and the
                // candidate scene names count as the current scene.
                if (candidateScene != sceneName && (!IsCurrentScene(sceneName) || !IsCurrentScene(candidateScene))) continue;
                float distance = (candidate.transform.position - position).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = candidate; }
            }
            return best;
        }
    }
}
