// Stand-in for UnityEngine's GameObject (the engine is not available here): components, activation with
// OnEnable/OnDisable, tags, layers, CreatePrimitive and cloning of whole trees are real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        bool m_ActiveSelf = true;
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (var t in components)
                if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            m_Transform = (Transform)Component.Create(transformType);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_All.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            // Any int is stored here, unlike Unity, which accepts only layers 0 to 31 and logs an
            // error for other values.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted here, unlike Unity, which throws when the tag is not defined
            // in the project's tag list.
            set => m_Tag = value ?? "Untagged";
        }

        /// <summary>
        /// This always gives the active scene, unlike Unity, which gives the scene the object
        /// actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public bool CompareTag(string tag) => m_Tag == tag;

        // ---- activation ----

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            var before = SnapshotActive(m_Transform);
            m_ActiveSelf = value;
            ApplyActivationChanges(before);
        }

        /// <summary>Records activeInHierarchy of every object below (and including) root.</summary>
        internal static List<KeyValuePair<GameObject, bool>> SnapshotActive(Transform root)
        {
            var list = new List<KeyValuePair<GameObject, bool>>();
            Collect(root, list);
            return list;
        }

        static void Collect(Transform t, List<KeyValuePair<GameObject, bool>> list)
        {
            list.Add(new KeyValuePair<GameObject, bool>(t.m_GameObject, t.m_GameObject.activeInHierarchy));
            foreach (var child in t.m_Children.ToArray()) Collect(child, list);
        }

        /// <summary>Calls Awake/OnEnable or OnDisable on the objects whose activeInHierarchy changed.</summary>
        internal static void ApplyActivationChanges(List<KeyValuePair<GameObject, bool>> before)
        {
            foreach (var pair in before)
            {
                GameObject go = pair.Key;
                if (go.m_Destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == pair.Value) continue;
                foreach (var c in go.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (now) c.OnHierarchyActivated();
                    else c.OnHierarchyDeactivated();
                }
            }
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The GameObject has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                ReplaceTransform(componentType);
                return m_Transform;
            }
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component type.");
            // RequireComponent attributes are not applied here, unlike Unity, whose AddComponent
            // first adds the components that the new type requires.
            Component c = Component.Create(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (activeInHierarchy) c.OnHierarchyActivated();
            return c;
        }

        void ReplaceTransform(Type newType)
        {
            Transform old = m_Transform;
            var t = (Transform)Component.Create(newType);
            t.m_GameObject = this;
            t.m_LocalPosition = old.m_LocalPosition;
            t.m_LocalRotation = old.m_LocalRotation;
            t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                int i = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[i] = t;
            }
            t.m_Children.AddRange(old.m_Children);
            foreach (var child in t.m_Children) child.m_Parent = t;
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.m_Destroyed = true;
            if (activeInHierarchy) t.OnHierarchyActivated();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in Walk(m_Transform, typeof(T), includeInactive)) return (T)(object)c;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (var c in Walk(m_Transform, typeof(T), includeInactive)) list.Add((T)(object)c);
            return list.ToArray();
        }

        static IEnumerable<Component> Walk(Transform t, Type type, bool includeInactive)
        {
            GameObject go = t.m_GameObject;
            if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) yield break;
            foreach (var c in go.m_Components.ToArray())
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            foreach (var child in t.m_Children.ToArray())
                foreach (var c in Walk(child, type, includeInactive)) yield return c;
        }

        public T GetComponentInParent<T>() => (T)(object)FindInParent(typeof(T), false);

        internal Component FindInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                var c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // ---- static helpers ----

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cylinder:
                    // The engine gives a cylinder a capsule collider as well.
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Plane:
                {
                    var mc = go.AddComponent<MeshCollider>();
                    mc.m_LocalBounds = new Bounds(Vector3.zero, new Vector3(10f, 0f, 10f));
                    break;
                }
                case PrimitiveType.Quad:
                {
                    var mc = go.AddComponent<MeshCollider>();
                    mc.m_LocalBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f));
                    break;
                }
            }
            return go;
        }

        // ---- destroy ----

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in m_Transform.m_Children.ToArray()) child.m_GameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            var comps = m_Components.ToArray();
            if (wasActive)
                foreach (var c in comps) if (!c.m_Destroyed) c.OnHierarchyDeactivated();
            for (int i = comps.Length - 1; i >= 0; i--)
                if (!(comps[i] is Transform)) comps[i].DestroyComponentNow(false);
            m_Transform.DestroyComponentNow(false);
            m_Transform.DetachFromParent();
            m_Destroyed = true;
            s_All.Remove(this);
        }

        // ---- cloning ----

        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneShallow(source, map);
            // Re-point references inside the cloned tree to the clones.
            foreach (var pair in map)
                if (pair.Value is Component c) RemapFields(c, map);
            Transform t = clone.m_Transform;
            Transform st = source.m_Transform;
            if (position.HasValue)
            {
                t.m_LocalPosition = position.Value;
                t.m_LocalRotation = rotation.Value;
                t.m_LocalScale = st.m_LocalScale;
                if (parent != null) t.SetParentCore(parent, true);
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    t.m_LocalPosition = st.position;
                    t.m_LocalRotation = st.rotation;
                    t.m_LocalScale = st.lossyScale;
                    t.SetParentCore(parent, true);
                }
                else
                {
                    t.SetParentCore(parent, false);
                }
            }
            else
            {
                t.m_LocalPosition = st.position;
                t.m_LocalRotation = st.rotation;
                t.m_LocalScale = st.lossyScale;
            }
            clone.name = source.name + "(Clone)";
            // Awake/OnEnable for the clones that are active.
            foreach (var go in SnapshotActive(t))
            {
                if (!go.Value) continue;
                foreach (var c in go.Key.m_Components.ToArray())
                    if (!c.m_Destroyed) c.OnHierarchyActivated();
            }
            return clone;
        }

        static GameObject CloneShallow(GameObject source, Dictionary<Object, Object> map)
        {
            var go = (GameObject)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(GameObject));
            go.name = source.name;
            go.hideFlags = source.hideFlags;
            go.m_Components = new List<Component>();
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.m_Tag = source.m_Tag;
            go.m_Layer = source.m_Layer;
            go.SetFreshIdentity();
            map[source] = go;
            foreach (var c in source.m_Components)
            {
                if (c.m_Destroyed) continue;
                Component cc = c.CloneComponent();
                cc.m_GameObject = go;
                go.m_Components.Add(cc);
                map[c] = cc;
                if (cc is Transform tr) go.m_Transform = tr;
            }
            go.m_Transform.m_Children = new List<Transform>();
            go.m_Transform.m_Parent = null;
            s_All.Add(go);
            foreach (var child in source.m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject cg = CloneShallow(child.m_GameObject, map);
                cg.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        /// <summary>
        /// Only fields typed as Object, or as arrays of Object, are re-pointed to clones. Object
        /// references held in lists or nested objects still point into the source tree, unlike
        /// Unity, which remaps references in all serialized fields, lists included.
        /// </summary>
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType.Namespace == "UnityEngine") continue;
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        var v = f.GetValue(c) as Object;
                        if (!ReferenceEquals(v, null) && map.TryGetValue(v, out var nv)) f.SetValue(c, nv);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        if (!(f.GetValue(c) is Array arr)) continue;
                        Array copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var no)) copy.SetValue(no, i);
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
