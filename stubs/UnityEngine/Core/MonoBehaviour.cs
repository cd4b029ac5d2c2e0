// Stand-in for the game engine (UnityEngine): MonoBehaviour with coroutines and Invoke, and the yield instructions the frame loop understands.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool live;
        internal bool started;
        internal int order;
        internal long sequence;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (gameObject is null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(coroutine);
            EngineLoop.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is object && routine.owner == this) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in EngineLoop.coroutines)
            {
                if (c.owner == this) c.done = true;
            }
        }

        public void Invoke(string methodName, float time) => EngineLoop.invokes.Add(new EngineLoop.DelayedCall(this, methodName, Time.time + time, -1f));
        public void CancelInvoke() => EngineLoop.invokes.RemoveAll(c => c.Owner == this);
        public void CancelInvoke(string methodName) => EngineLoop.invokes.RemoveAll(c => c.Owner == this && c.Method == methodName);
        public bool IsInvoking() => EngineLoop.invokes.Exists(c => c.Owner == this);
        public bool IsInvoking(string methodName) => EngineLoop.invokes.Exists(c => c.Owner == this && c.Method == methodName);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal object wait;
        internal double resumeAt;
        internal int yieldFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        /// <summary>
        /// Progress jumps straight from 0 (or 0.9 while held) to 1 in this one call, whereas Unity
        /// reports intermediate progress values while an operation is loading.
        /// </summary>
        internal void Complete()
        {
            isDone = true;
            progress = 1f;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }

        internal void Hold() => progress = 0.9f;
    }
}
