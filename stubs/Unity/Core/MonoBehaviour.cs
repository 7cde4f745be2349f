// Stand-in for UnityEngine's MonoBehaviour (the engine is not available here): coroutines are real and run by
// EngineLoop.
using System;
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal int m_RegisterSeq = -1;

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

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            EngineLoop.StopCoroutine(this, routine);
        }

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
