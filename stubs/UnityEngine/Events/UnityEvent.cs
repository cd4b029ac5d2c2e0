// Stand-in for the game engine (UnityEngine.Events): listener lists that really call their listeners.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> listeners = new List<Delegate>();

        /// <summary>
        /// Persistent listeners set in the Inspector never exist here: the count is fixed at zero,
        /// and Invoke calls only runtime listeners, unlike Unity.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => null;
        public Object GetPersistentTarget(int index) => null;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke()
        {
            foreach (Delegate call in listeners.ToArray())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in listeners.ToArray())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}
