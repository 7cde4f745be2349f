// Stand-in for UnityEngine's Object (the engine is not available here): identity, names, the destroyed-equals-null
// rule, Destroy (deferred to the end of the frame), DestroyImmediate, Instantiate (clones a GameObject tree) and the
// scene queries are real.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only these combined values have names here; Unity also names the single flags they are built
    /// from, such as HideInHierarchy and NotEditable.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>
    /// Unity also defines InstanceID; only None exists here, and FindObjectsByType ignores the mode
    /// it is given.
    /// </summary>
    public enum FindObjectsSortMode { None = 0 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextInstanceId;
        static readonly ConditionalWeakTable<Object, object> s_Live = new ConditionalWeakTable<Object, object>();

        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        internal bool m_DontDestroyOnLoad;

        public Object()
        {
            m_InstanceID = -(++s_NextInstanceId) * 2;
            s_Live.AddOrUpdate(this, null);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && IsNullOrDestroyed(this);
        }

        public override string ToString() => IsNullOrDestroyed(this) ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNullOrDestroyed(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNullOrDestroyed(x), yNull = IsNullOrDestroyed(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        /// <summary>Every object created and not yet collected (destroyed ones included; callers filter).</summary>
        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var pair in s_Live) yield return pair.Key;
        }

        // ---- destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNullOrDestroyed(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Tears the object down now; GameObject and Component override it to run the lifecycle.</summary>
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target)) return;
            target.m_DontDestroyOnLoad = true;
            if (target is Component c) c.gameObject.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- instantiate ----

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)InstantiateCore(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)InstantiateCore(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)InstantiateCore(original, parent, true, position, rotation);

        static Object InstantiateCore(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObject.CloneTree(sourceGo, parent, worldPositionStays, position, rotation);
            if (original is GameObject) return clone;
            int index = sourceGo.m_Components.IndexOf((Component)original);
            return clone.m_Components[index];
        }

        /// <summary>Member-wise copy with a fresh identity; stand-ins holding mutable state may override.</summary>
        internal virtual Object CloneObject()
        {
            // MemberwiseClone leaves every reference-typed field, such as a list or array, shared
            // between the original and the copy, whereas Unity's Instantiate copies an object's
            // serialized data, so a serialized list field there becomes a separate list in the
            // clone.
            var copy = (Object)MemberwiseClone();
            copy.SetFreshIdentity();
            return copy;
        }

        internal void SetFreshIdentity()
        {
            m_InstanceID = -(++s_NextInstanceId) * 2;
            m_Destroyed = false;
            m_DestroyPending = false;
            s_Live.AddOrUpdate(this, null);
        }

        // ---- find ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Enumerate(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            return list.ToArray();
        }

        /// <summary>Scene objects of a type: GameObjects and their components (active ones unless asked),
        /// then other live objects (assets) of that type.</summary>
        internal static IEnumerable<Object> Enumerate(Type type, bool includeInactive)
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                    yield return c;
                }
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) yield break;
            foreach (var o in AllObjects())
            {
                if (o.m_Destroyed || o is GameObject || o is Component) continue;
                if (type.IsInstanceOfType(o)) yield return o;
            }
        }
    }
}
