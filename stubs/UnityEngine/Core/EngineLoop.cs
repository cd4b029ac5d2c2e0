// Stand-in for the game engine (UnityEngine): the frame loop the host drives (messages, coroutines, Destroy, one-frame input, the mouse pointer, IMGUI passes) and Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static int FrameRate = 60;

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<DelayedCall> invokes = new List<DelayedCall>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysLastFrame = new HashSet<KeyCode>();
        internal static string typed = "";
        internal static string clickText;
        internal static Vector2 pointer;
        internal static bool inFrame;
        private static readonly object inputLock = new object();
        private static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        private static string pendingTyped = "";
        private static string pendingClick;
        private static readonly List<KeyValuePair<Object, double>> destroyQueue = new List<KeyValuePair<Object, double>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static List<(string Text, Rect Rect)> guiControls = new List<(string Text, Rect Rect)>();
        private static long lastSequence;

        public static IReadOnlyList<string> GuiText => guiControls.Select(c => c.Text).ToList();
        /// <summary>The text of each control the last OnGUI pass drew, with its rect on screen (GUI coordinates: y down from the top left).</summary>
        public static IReadOnlyList<(string Text, Rect Rect)> GuiControls => guiControls;

        public static void PressKey(KeyCode key) { lock (inputLock) pendingKeys.Add(key); }
        /// <summary>Moves the mouse pointer to the screen position (y up from the bottom left) and presses the left button for one frame; it is released the frame after.</summary>
        public static void PressMouse(Vector2 position) { lock (inputLock) { pointer = position; pendingKeys.Add(KeyCode.Mouse0); } }
        public static void TypeText(string text) { lock (inputLock) pendingTyped += text; }
        public static void ClickGui(string text) { lock (inputLock) pendingClick = text; }

        public static void RunFrame()
        {
            if (System.Threading.SynchronizationContext.Current != FrameContext.Main) System.Threading.SynchronizationContext.SetSynchronizationContext(FrameContext.Main);
            inFrame = true;
            keysUp.Clear();
            keysUp.UnionWith(keysLastFrame);
            keys.Clear();
            lock (inputLock)
            {
                keys.UnionWith(pendingKeys);
                keysUp.ExceptWith(keys);
                pendingKeys.Clear();
                typed = pendingTyped;
                pendingTyped = "";
                clickText = pendingClick;
                pendingClick = null;
            }
            // Each frame advances by a fixed 1/FrameRate of a second (at 60, about 0.0167), not by
            // the real time elapsed as in Unity.
            Time.Advance(1f / Math.Max(1, FrameRate));
            SceneManager.RunQueued(true);
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.live && !b.started && !b.destroyed)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            // At most eight fixed steps run per frame, and any remaining backlog is dropped by
            // snapping fixed time to the frame's time, whereas Unity limits catching up through
            // Time.maximumDeltaTime.
            for (int steps = 0; Time.fixedDeltaTime > 0f && Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue; steps++)
            {
                if (steps == 8)
                {
                    Time.fixedTimeValue = Time.timeValue;
                    break;
                }
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                CallAll("FixedUpdate");
                Time.inFixedStep = false;
            }
            CallAll("Update");
            FrameContext.Main.Pump();
            AudioSource.Pull(Time.unscaledDeltaTime);
            ResumeCoroutines(Ready);
            RunInvokes();
            CallAll("LateUpdate");
            RunGui();
            coroutines.RemoveAll(c => c.done);
            foreach (KeyValuePair<Object, double> pair in destroyQueue.ToArray())
            {
                if (pair.Value > Time.timeValue) continue;
                destroyQueue.Remove(pair);
                DestroyNow(pair.Key);
            }
            SceneManager.RunQueued(false);
            keysLastFrame.Clear();
            keysLastFrame.UnionWith(keys);
            keys.Clear();
            typed = "";
            clickText = null;
            inFrame = false;
        }

        internal static bool IsKeyDown(KeyCode key) => keys.Contains(key);

        internal static Component CreateComponent(GameObject owner, Type type)
        {
            // Components are made on the main thread, which has the engine's context before the first frame too.
            if (System.Threading.SynchronizationContext.Current != FrameContext.Main) System.Threading.SynchronizationContext.SetSynchronizationContext(FrameContext.Main);
            Component.pendingOwner = owner;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                Component.pendingOwner = null;
            }
            owner.components.Add(component);
            if (component is MonoBehaviour b)
            {
                var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                b.order = attribute?.order ?? 0;
                b.sequence = ++lastSequence;
                int index = behaviours.FindLastIndex(x => x.order <= b.order) + 1;
                behaviours.Insert(index, b);
            }
            return component;
        }

        internal static void Refresh(MonoBehaviour b)
        {
            if (b.destroyed || b.gameObject is null) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Send(b, "Awake");
            }
            bool live = !b.destroyed && !b.dying && b.enabledValue && b.gameObject.activeInHierarchy;
            if (live && !b.live)
            {
                b.live = true;
                Send(b, "OnEnable");
            }
            else if (!live && b.live)
            {
                b.live = false;
                Send(b, "OnDisable");
            }
            if (!b.gameObject.activeInHierarchy) b.StopAllCoroutines();
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToArray()) Refresh(b);
            foreach (Transform child in go.transform.children.ToArray()) RefreshTree(child.gameObject);
        }

        internal static void MarkDestroy(Object obj, float delay)
        {
            if (obj is null || obj.destroyed) return;
            destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.timeValue + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed || obj.dying) return;
            if (obj is Transform t)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (obj is Component c)
            {
                c.dying = true;
                if (c is MonoBehaviour b) Retire(b);
                c.gameObject?.components.Remove(c);
                c.Unregister();
                return;
            }
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                Gather(go, tree);
                foreach (GameObject g in tree) g.dying = true;
                foreach (GameObject g in tree)
                {
                    foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToArray())
                    {
                        if (b.live)
                        {
                            b.live = false;
                            Send(b, "OnDisable");
                        }
                    }
                }
                foreach (GameObject g in tree)
                {
                    foreach (Component comp in g.components.ToArray())
                    {
                        comp.dying = true;
                        if (comp is MonoBehaviour b) Retire(b);
                        comp.Unregister();
                    }
                }
                go.transform.parentValue?.children.Remove(go.transform);
                foreach (GameObject g in tree) g.Unregister();
                return;
            }
            obj.Unregister();
        }

        private static void Gather(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go.transform.children) Gather(child.gameObject, tree);
        }

        private static void Retire(MonoBehaviour b)
        {
            if (b.live)
            {
                b.live = false;
                Send(b, "OnDisable");
            }
            b.StopAllCoroutines();
            invokes.RemoveAll(x => x.Owner == b);
            if (b.awoken) Send(b, "OnDestroy");
            behaviours.Remove(b);
        }

        private static void CallAll(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && b.live && !b.destroyed) Send(b, message);
            }
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo method = FindMethod(b.GetType(), message);
            if (method == null) return;
            if (Invoke(b, method, null) is IEnumerator routine && b.gameObject.activeInHierarchy) b.StartCoroutine(routine);
        }

        internal static object Invoke(MonoBehaviour b, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(b, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            messages[(type, name)] = method;
            return method;
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    break;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    break;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                co.wait = yielded;
                co.yieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds seconds) co.resumeAt = Time.timeValue + seconds.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (co.yieldFrame >= Time.frameCount) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.timeValue >= co.resumeAt;
                case Coroutine other: return other.done;
                case AsyncOperation operation: return operation.isDone;
                // Any other yielded value resumes after Update on the next frame here, whereas
                // Unity resumes WaitForEndOfFrame at the end of the frame and WaitForFixedUpdate
                // after the physics step.
                default: return true;
            }
        }

        private static void ResumeCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || co.owner.gameObject is null || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                if (ready(co)) Step(co);
            }
        }

        private static void RunInvokes()
        {
            foreach (DelayedCall call in invokes.ToArray())
            {
                if (!invokes.Contains(call) || call.At > Time.timeValue) continue;
                if (call.Repeat > 0f) call.At += call.Repeat;
                else invokes.Remove(call);
                if (call.Owner.destroyed) continue;
                MethodInfo method = FindMethod(call.Owner.GetType(), call.Method);
                if (method == null) Debug.LogError("Trying to Invoke method: " + call.Owner.GetType().Name + "." + call.Method + " couldn't be called.");
                else Invoke(call.Owner, method, null);
            }
        }

        private static void RunGui()
        {
            var recorded = new List<(string Text, Rect Rect)>();
            if (behaviours.Exists(b => b.started && b.live && FindMethod(b.GetType(), "OnGUI") != null))
            {
                var mouse = new Vector2(pointer.x, Screen.height - pointer.y);
                // Only one Layout pass comes before all of the frame's input events, whereas Unity
                // sends a Layout event to OnGUI before each event it delivers.
                GuiPass(new Event { type = EventType.Layout }, null);
                foreach (KeyCode key in keys) GuiPass(key == KeyCode.Mouse0 ? new Event { type = EventType.MouseDown, mousePosition = mouse } : new Event { type = EventType.KeyDown, keyCode = key }, null);
                if (keysUp.Contains(KeyCode.Mouse0)) GuiPass(new Event { type = EventType.MouseUp, mousePosition = mouse }, null);
                foreach (char c in typed) GuiPass(new Event { type = EventType.KeyDown, character = c }, null);
                if (clickText != null) GuiPass(new Event { type = EventType.MouseUp, mousePosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) }, null);
                GuiPass(new Event { type = EventType.Repaint }, recorded);
            }
            guiControls = recorded;
        }

        private static void GuiPass(Event e, List<(string, Rect)> recorded)
        {
            GUIState.BeginPass(recorded, e.type == EventType.Layout);
            Event.current = e;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.started || !b.live || b.destroyed) continue;
                GUIState.BeginBehaviour(b);
                Send(b, "OnGUI");
            }
            Event.current = null;
            GUIState.EndPass();
        }

        internal sealed class DelayedCall
        {
            public readonly MonoBehaviour Owner;
            public readonly string Method;
            public readonly float Repeat;
            public double At;

            public DelayedCall(MonoBehaviour owner, string method, double at, float repeat)
            {
                Owner = owner;
                Method = method;
                At = at;
                Repeat = repeat;
            }
        }
    }

    public static class Time
    {
        internal static double timeValue;
        internal static double unscaledTimeValue;
        internal static double fixedTimeValue;
        internal static bool inFixedStep;
        private static float scale = 1f;
        private static float unscaledDelta;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : unscaledDelta * scale;
        public static float unscaledDeltaTime => unscaledDelta;
        /// <summary>
        /// Inside FixedUpdate this still gives the frame's time, whereas Unity returns fixedTime
        /// there.
        /// </summary>
        public static float time => (float)timeValue;
        public static float unscaledTime => (float)unscaledTimeValue;
        /// <summary>
        /// This follows the simulated frame clock here, not the wall clock as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaledTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => scale;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => scale = value;
        }

        internal static void Advance(float delta)
        {
            unscaledDelta = delta;
            unscaledTimeValue += delta;
            timeValue += delta * scale;
            frameCount++;
        }
    }

    /// <summary>Like the engine's own context: work posted from other threads runs on the frame loop, after Update.</summary>
    internal sealed class FrameContext : System.Threading.SynchronizationContext
    {
        internal static readonly FrameContext Main = new FrameContext();
        private readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> posted = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();

        /// <summary>
        /// Send is not overridden, so the base class runs the callback at once on the calling
        /// thread, whereas Unity's context has the main thread run it while the caller waits.
        /// </summary>
        public override void Post(System.Threading.SendOrPostCallback d, object state) => posted.Enqueue((d, state));

        internal void Pump()
        {
            for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
            {
                try { work.Item1(work.Item2); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }
    }
}
