// Stand-in for UnityEngine's Transform (the engine is not available here): the hierarchy and TRS math are real.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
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

        public bool hasChanged { get; set; }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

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
            hasChanged = true;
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

        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void DetachChildren()
        {
            foreach (var child in m_Children.ToArray()) child.SetParent(null, true);
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- local TRS ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; hasChanged = true; }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; hasChanged = true; }
        }

        public Vector3 localEulerAngles
        {
            get => m_LocalRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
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

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation)
        {
            position = this.position;
            rotation = this.rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        // ---- conversions ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = position;
            for (Transform t = this; t != null; t = t.m_Parent)
                p = t.m_LocalRotation * Vector3.Scale(p, t.m_LocalScale) + t.m_LocalPosition;
            return p;
        }

        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(p.x, m_LocalScale.x), Div(p.y, m_LocalScale.y), Div(p.z, m_LocalScale.z));
        }

        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = vector;
            for (Transform t = this; t != null; t = t.m_Parent)
                v = t.m_LocalRotation * Vector3.Scale(v, t.m_LocalScale);
            return v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            v = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }

        // ---- motion ----

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);

        public void Translate(Vector3 translation, Space relativeTo)
        {
            if (relativeTo == Space.World) position += translation;
            else position += TransformDirection(translation);
        }

        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);

        public void Translate(Vector3 translation, Transform relativeTo)
        {
            if (relativeTo != null) position += relativeTo.TransformDirection(translation);
            else position += translation;
        }

        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);

        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
