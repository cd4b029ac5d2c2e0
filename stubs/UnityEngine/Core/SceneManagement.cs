// Stand-in for the game engine (UnityEngine.SceneManagement): named scenes, loading (sync and async), roots and the scene events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        private readonly int sceneHandle;

        internal Scene(int handle) { sceneHandle = handle; }

        public int handle => sceneHandle;
        public string name { get => SceneManager.Data(sceneHandle)?.Name; set { SceneManager.SceneData data = SceneManager.Data(sceneHandle); if (data != null) data.Name = value; } }
        public bool isLoaded => SceneManager.Data(sceneHandle)?.Loaded ?? false;
        public int buildIndex => SceneManager.Data(sceneHandle)?.BuildIndex ?? -1;
        public bool IsValid() => SceneManager.Data(sceneHandle)?.Valid ?? false;

        public GameObject[] GetRootGameObjects()
        {
            int h = sceneHandle;
            return Object.FindLive(typeof(GameObject), true).Cast<GameObject>().Where(g => g.transform.parentValue is null && g.sceneHandle == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.sceneHandle == rhs.sceneHandle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.sceneHandle != rhs.sceneHandle;
        public override bool Equals(object other) => other is Scene s && s.sceneHandle == sceneHandle;
        public override int GetHashCode() => sceneHandle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public bool Loaded = true;
            public bool Valid = true;
        }

        private sealed class Queued
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Operation;
            public int Unload;
        }

        private static readonly Dictionary<int, SceneData> all = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> loaded = new List<SceneData>();
        private static readonly Dictionary<string, int> buildIndexes = new Dictionary<string, int>();
        private static readonly List<Queued> atFrameStart = new List<Queued>();
        private static readonly List<Queued> atFrameEnd = new List<Queued>();
        private static SceneData active;
        private static SceneData dontDestroy;
        private static int lastHandle;

        static SceneManager()
        {
            active = Add("");
            loaded.Add(active);
        }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => loaded.Count;
        public static Scene GetActiveScene() => new Scene(active.Handle);
        public static Scene GetSceneAt(int index) => new Scene(loaded[index].Handle);
        public static Scene GetSceneByName(string name) => new Scene(loaded.FirstOrDefault(s => s.Name == name)?.Handle ?? 0);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = loaded.FirstOrDefault(s => s.Handle == scene.handle);
            if (data == null) return false;
            Scene old = GetActiveScene();
            active = data;
            if (old != scene) Raise(activeSceneChanged, old, scene);
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            // Outside a frame, the scene loads before this call returns, whereas Unity finishes
            // LoadScene only in the next frame.
            if (EngineLoop.inFrame) atFrameEnd.Add(new Queued { Name = sceneName, Mode = mode });
            else Load(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var operation = new AsyncOperation();
            atFrameStart.Add(new Queued { Name = sceneName, Mode = mode, Operation = operation });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var operation = new AsyncOperation();
            atFrameStart.Add(new Queued { Operation = operation, Unload = scene.handle });
            return operation;
        }

        internal static SceneData Data(int handle) => all.TryGetValue(handle, out SceneData data) ? data : null;

        internal static void RunQueued(bool frameStart)
        {
            List<Queued> queue = frameStart ? atFrameStart : atFrameEnd;
            foreach (Queued q in queue.ToArray())
            {
                if (q.Operation != null && !q.Operation.allowSceneActivation)
                {
                    q.Operation.Hold();
                    continue;
                }
                queue.Remove(q);
                if (q.Unload != 0) Unload(Data(q.Unload));
                else Load(q.Name, q.Mode);
                q.Operation?.Complete();
            }
        }

        internal static void MoveToDontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            if (dontDestroy == null) dontDestroy = Add("DontDestroyOnLoad", -1);
            // The root of any object passed is moved, even when it is a child, whereas Unity
            // accepts only a root GameObject or a component on one and otherwise only warns.
            go.transform.root.gameObject.sceneHandle = dontDestroy.Handle;
        }

        private static SceneData Add(string name, int buildIndex = -2)
        {
            // Build indexes are handed out in the order names are first seen, so any name loads;
            // Unity takes the index from the build settings and logs an error for a scene that is
            // not listed there.
            if (buildIndex == -2 && !buildIndexes.TryGetValue(name, out buildIndex)) buildIndexes[name] = buildIndex = buildIndexes.Count;
            var data = new SceneData { Handle = ++lastHandle, Name = name, BuildIndex = buildIndex };
            all[data.Handle] = data;
            return data;
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            Scene old = GetActiveScene();
            SceneData data = Add(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                SceneData[] unloaded = loaded.ToArray();
                foreach (SceneData s in unloaded) DestroyRoots(s);
                loaded.Clear();
                loaded.Add(data);
                active = data;
                foreach (SceneData s in unloaded) Raise(sceneUnloaded, new Scene(s.Handle));
                Raise(sceneLoaded, new Scene(data.Handle), mode);
                Raise(activeSceneChanged, old, new Scene(data.Handle));
            }
            else
            {
                loaded.Add(data);
                Raise(sceneLoaded, new Scene(data.Handle), mode);
            }
        }

        private static void Unload(SceneData data)
        {
            // Unloading the last loaded scene returns silently here, and the queued operation
            // still completes, whereas Unity logs an error for it.
            if (data == null || !loaded.Contains(data) || loaded.Count == 1) return;
            DestroyRoots(data);
            loaded.Remove(data);
            if (active == data) SetActiveScene(new Scene(loaded[0].Handle));
            Raise(sceneUnloaded, new Scene(data.Handle));
        }

        private static void DestroyRoots(SceneData data)
        {
            foreach (GameObject root in new Scene(data.Handle).GetRootGameObjects()) EngineLoop.DestroyNow(root);
            data.Loaded = false;
            data.Valid = false;
        }

        private static void Raise(Delegate handlers, params object[] args)
        {
            if (handlers == null) return;
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }
    }
}
