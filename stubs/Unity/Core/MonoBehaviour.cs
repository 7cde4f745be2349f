// Stand-in for UnityEngine's MonoBehaviour (the engine is not available here): coroutines and Invoke timers are
// real and run by EngineLoop.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal int m_RegisterSeq = -1;

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return EngineLoop.StartCoroutine(this, routine);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Lifecycle.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutine(routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            EngineLoop.StopCoroutine(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            EngineLoop.StopCoroutine(this, routine);
        }

        public void StopAllCoroutines() => EngineLoop.StopAllCoroutines(this);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);

        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);

        internal override Component CloneComponent()
        {
            var c = (MonoBehaviour)base.CloneComponent();
            c.m_Started = false;
            c.m_RegisterSeq = -1;
            return c;
        }

        internal override void OnHierarchyDeactivated()
        {
            base.OnHierarchyDeactivated();
            // The engine stops a behaviour's coroutines when its GameObject goes inactive.
            if (m_GameObject != null && !m_GameObject.activeInHierarchy) EngineLoop.StopAllCoroutines(this);
        }
    }
}
