// Stand-in for UnityEngine's coroutine and yield instruction types (the engine is not available here): EngineLoop
// resumes them at the points the engine would.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_WaitUntilTime;
        internal int m_ResumeFrame;
        internal bool m_Finished;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;

        readonly float m_Time;

        public WaitForSecondsRealtime(float time) { m_Time = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.unscaledTime + m_Time;
                bool wait = Time.unscaledTime < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }
}
