// Stand-in for the engine's player loop (the engine is not available here): the host drives frames with
// EngineLoop.RunFrame(deltaTime). Order per frame: input edges, Start, FixedUpdate steps at Time.fixedDeltaTime
// (physics and WaitForFixedUpdate after each), Start, Update, coroutines, LateUpdate, OnGUI, then the pending
// destroys. [DefaultExecutionOrder] is honoured.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted = new MonoBehaviour[0];
        static bool s_SortDirty;
        static int s_Seq;
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroys = new List<KeyValuePair<Object, float>>();
        static float s_FixedAccumulator;

        // ---- registration ----

        internal static void Register(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_RegisterSeq >= 0) return;
            mb.m_RegisterSeq = s_Seq++;
            s_Behaviours.Add(mb);
            s_SortDirty = true;
        }

        internal static void Forget(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (s_Behaviours.Remove(mb)) s_SortDirty = true;
                StopAllCoroutines(mb);
            }
        }

        static MonoBehaviour[] Sorted()
        {
            if (s_SortDirty)
            {
                var list = new List<MonoBehaviour>(s_Behaviours);
                list.Sort((a, b) =>
                {
                    int oa = Lifecycle.ExecutionOrder(a.GetType()), ob = Lifecycle.ExecutionOrder(b.GetType());
                    return oa != ob ? oa.CompareTo(ob) : a.m_RegisterSeq.CompareTo(b.m_RegisterSeq);
                });
                s_Sorted = list.ToArray();
                s_SortDirty = false;
            }
            return s_Sorted;
        }

        // ---- the frame ----

        public static void RunFrame(float deltaTime)
        {
            if (deltaTime < 0f) deltaTime = 0f;
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();

            RunStarts();

            s_FixedAccumulator += Time.deltaTime;
            int steps = 0;
            float frameDelta = Time.deltaTime;
            // At most 20 fixed steps run in one frame, and any time left over stays in the
            // accumulator for later frames. Unity instead limits catch-up by capping the frame
            // delta at Time.maximumDeltaTime.
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f && steps < 20)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                Time.BeginFixedStep();
                foreach (var mb in Sorted()) if (Runnable(mb)) Lifecycle.Call(mb, "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                ResumeCoroutines(Phase.Fixed);
                Time.EndFixedStep(frameDelta);
            }

            RunStarts();
            foreach (var mb in Sorted()) if (Runnable(mb)) Lifecycle.Call(mb, "Update");
            ResumeCoroutines(Phase.Update);
            foreach (var mb in Sorted()) if (Runnable(mb)) Lifecycle.Call(mb, "LateUpdate");
            // OnGUI is called once per frame here, unlike Unity, which calls it several times per
            // frame, once for each GUI event such as layout and repaint.
            foreach (var mb in Sorted()) if (Runnable(mb)) Lifecycle.Call(mb, "OnGUI");
            ProcessDestroys();
        }

        /// <summary>The application quits: every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            // No OnApplicationQuit message is sent here, unlike Unity, which sends it to
            // behaviours on quit before they get OnDisable and OnDestroy.
            foreach (var go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) go.DestroyNow();
            s_PendingDestroys.Clear();
        }

        static bool Runnable(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_Started && mb.isActiveAndEnabled;

        static void RunStarts()
        {
            foreach (var mb in Sorted())
            {
                if (mb.m_Started || mb.m_Destroyed || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                object r = Lifecycle.Call(mb, "Start");
                if (r is IEnumerator e && !mb.m_Destroyed && mb.isActiveAndEnabled) mb.StartCoroutine(e);
            }
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.m_DestroyPending && delay > 0f) return;
            if (delay <= 0f) obj.m_DestroyPending = true;
            s_PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));
        }

        static void ProcessDestroys()
        {
            if (s_PendingDestroys.Count == 0) return;
            var due = new List<Object>();
            for (int i = s_PendingDestroys.Count - 1; i >= 0; i--)
            {
                if (s_PendingDestroys[i].Value > Time.time) continue;
                due.Add(s_PendingDestroys[i].Key);
                s_PendingDestroys.RemoveAt(i);
            }
            due.Reverse();
            foreach (var o in due)
                if (!o.m_Destroyed) o.DestroyNow();
        }

        // ---- coroutines ----

        enum Phase { Update, Fixed }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co)
        {
            if (!ReferenceEquals(co.m_Owner, owner)) return;
            Finish(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var co in s_Coroutines.ToArray())
                if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.m_Finished = true;
            co.m_Stack.Clear();
            s_Coroutines.Remove(co);
        }

        static void ResumeCoroutines(Phase phase)
        {
            foreach (var co in s_Coroutines.ToArray())
            {
                if (co.m_Finished) continue;
                if (co.m_Owner.m_Destroyed) { Finish(co); continue; }
                if (!Ready(co, phase)) continue;
                Advance(co);
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.m_Wait;
            switch (w)
            {
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForSeconds _:
                    return phase == Phase.Update && Time.frameCount >= co.m_ResumeFrame && Time.time >= co.m_WaitUntilTime;
                case Coroutine inner: return phase == Phase.Update && inner.m_Finished;
                default: return phase == Phase.Update && Time.frameCount >= co.m_ResumeFrame;
            }
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_Finished && co.m_Stack.Count > 0)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Finish(co);
                    return;
                }
                if (co.m_Finished) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                if (current is Coroutine inner && inner.m_Finished) continue;
                co.m_Wait = current;
                co.m_ResumeFrame = Time.frameCount + 1;
                if (current is WaitForSeconds ws) co.m_WaitUntilTime = Time.time + ws.m_Seconds;
                return;
            }
            if (co.m_Stack.Count == 0) Finish(co);
        }
    }

    /// <summary>Finds and calls lifecycle/message methods by name on the concrete type, any access level.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = (type, name);
            if (s_Methods.TryGetValue(key, out var m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name || mi.IsAbstract || mi.ContainsGenericParameters) continue;
                    if (m == null || mi.GetParameters().Length < m.GetParameters().Length) m = mi;
                }
                if (m != null) break;
            }
            s_Methods[key] = m;
            return m;
        }

        internal static object Call(Component target, string name, params object[] args)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return null;
            var ps = m.GetParameters();
            object[] callArgs = ps.Length == 0 ? null : new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                callArgs[i] = args != null && i < args.Length ? args[i] : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
            try
            {
                return m.Invoke(target, callArgs);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }

        internal static bool Has(Component target, string name) => FindMethod(target.GetType(), name) != null;

        internal static int ExecutionOrder(Type type)
        {
            if (s_Order.TryGetValue(type, out int order)) return order;
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            order = attr?.order ?? 0;
            s_Order[type] = order;
            return order;
        }
    }
}
