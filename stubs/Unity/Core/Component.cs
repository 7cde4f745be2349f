// Stand-in for UnityEngine's Component and Behaviour (the engine is not available here): the lifecycle
// (Awake, OnEnable, OnDisable, OnDestroy) found by reflection on the concrete type is real.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        /// <summary>Creates a component of the given type with its parameterless constructor (public or not).</summary>
        internal static Component Create(Type type) => (Component)Activator.CreateInstance(type, true);

        /// <summary>The engine's per-component copy for Instantiate: member-wise, fresh identity.</summary>
        internal virtual Component CloneComponent()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // leaves arrays of other types shared with the source. Unity's Instantiate copies only
            // serialized fields, gives the clone its own arrays, and leaves other fields at the
            // values from constructors and field initialisers.
            var copy = (Component)MemberwiseClone();
            copy.SetFreshIdentity();
            copy.m_Awoken = false;
            return copy;
        }

        /// <summary>The owner became active in the hierarchy (or the component was added to an active one).</summary>
        internal virtual void OnHierarchyActivated()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Lifecycle.Call(this, "Awake");
            }
        }

        internal virtual void OnHierarchyDeactivated() { }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component and logs an error instead.
            if (this is Transform) { m_GameObject.DestroyNow(); return; }
            if (m_GameObject != null && m_GameObject.activeInHierarchy) OnHierarchyDeactivated();
            DestroyComponentNow(true);
        }

        internal void DestroyComponentNow(bool removeFromOwner)
        {
            if (m_Destroyed) return;
            if (m_Awoken) Lifecycle.Call(this, "OnDestroy");
            OnDestroyedByEngine();
            m_Destroyed = true;
            if (removeFromOwner) m_GameObject?.m_Components.Remove(this);
            EngineLoop.Forget(this);
        }

        /// <summary>Hook for stand-ins that keep engine-side state (colliders, rigidbodies).</summary>
        internal virtual void OnDestroyedByEngine() { }

        // ---- component queries, forwarded to the owner ----

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_EnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value || m_Destroyed) { m_Enabled = value; return; }
                m_Enabled = value;
                if (m_GameObject == null || !m_GameObject.activeInHierarchy || !m_Awoken) return;
                if (value) CallEnable();
                else CallDisable();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override void OnHierarchyActivated()
        {
            base.OnHierarchyActivated();
            if (m_Destroyed) return;
            if (m_Enabled && m_GameObject.activeInHierarchy && !m_EnabledCalled) CallEnable();
        }

        internal override void OnHierarchyDeactivated()
        {
            if (m_EnabledCalled) CallDisable();
        }

        internal override Component CloneComponent()
        {
            var c = (Behaviour)base.CloneComponent();
            c.m_EnabledCalled = false;
            return c;
        }

        void CallEnable()
        {
            m_EnabledCalled = true;
            EngineLoop.Register(this);
            Lifecycle.Call(this, "OnEnable");
        }

        void CallDisable()
        {
            m_EnabledCalled = false;
            Lifecycle.Call(this, "OnDisable");
        }
    }
}
