// Stand-in for UnityEngine's Transform (the engine is not available here): the hierarchy and TRS math are real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        internal override Component CloneComponent()
        {
            var t = (Transform)base.CloneComponent();
            t.m_Children = new List<Transform>();
            t.m_Parent = null;
            return t;
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            // An index outside 0..childCount-1 throws the List's ArgumentOutOfRangeException here,
            // unlike Unity, which throws a UnityException saying the transform child is out of
            // bounds.
            return m_Children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent) || (parent is null && m_Parent is null)) return;
            if (!ReferenceEquals(parent, null) && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot parent a transform to one of its own children.");
                return;
            }
            SetParentCore(parent, worldPositionStays);
        }

        internal void SetParentCore(Transform parent, bool worldPositionStays)
        {
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            var before = GameObject.SnapshotActive(this);
            DetachFromParent();
            if (!ReferenceEquals(parent, null) && !parent.m_Destroyed)
            {
                m_Parent = parent;
                parent.m_Children.Add(this);
            }
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            GameObject.ApplyActivationChanges(before);
        }

        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        internal void DetachFromParent()
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            // A null name gives null in this stub, unlike Unity, which throws an
            // ArgumentNullException.
            if (n == null) return null;
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var child in current.m_Children)
                    if (child.m_GameObject.name == part) { next = child; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// A transform with no parent always reports 0 here, and SetAsLastSibling leaves it where
        /// it is, unlike Unity, where root objects have their own order among the scene's roots
        /// that both calls read and change.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;

        void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // ---- local TRS ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; }
        }

        // ---- world TRS ----

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform t = m_Parent; t != null; t = t.m_Parent) s = Vector3.Scale(s, t.m_LocalScale);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = position;
            for (Transform t = this; t != null; t = t.m_Parent)
                p = t.m_LocalRotation * Vector3.Scale(p, t.m_LocalScale) + t.m_LocalPosition;
            return p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
    }
}
