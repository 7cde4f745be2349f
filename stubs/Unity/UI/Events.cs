// Stand-in for UnityEngine.Events (the engine is not available here): UnityEvent listeners are real — Invoke calls
// each listener added, in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Listeners = new List<Delegate>();

        /// <summary>
        /// Clears every listener. Unity's RemoveAllListeners leaves persistent listeners set in the
        /// inspector, which this stub does not have.
        /// </summary>
        public void RemoveAllListeners() => m_Listeners.Clear();

        internal Delegate[] Snapshot() => m_Listeners.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Listeners.Add(call);

        public void Invoke()
        {
            foreach (var d in Snapshot()) ((UnityAction)d)();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => m_Listeners.Add(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (var d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}
