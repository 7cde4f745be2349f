// Stand-in for UnityEngine's Collider family (the engine is not available here): box, sphere and capsule shapes
// are real for queries and contacts; a MeshCollider counts as the box of its mesh bounds.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        public PhysicsMaterial sharedMaterial { get; set; }

        public Rigidbody attachedRigidbody => m_GameObject != null ? (Rigidbody)m_GameObject.FindInParent(typeof(Rigidbody), true) : null;

        /// <summary>Whether the physics scene sees this collider now.</summary>
        internal bool Live => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        /// <summary>
        /// Always computed from the shape, whereas Unity returns an empty box when the collider is
        /// disabled or its GameObject is inactive.
        /// </summary>
        public Bounds bounds => GetShape().WorldBounds();

        internal Shape GetShape() => GetShape(transform.position, transform.rotation);

        internal virtual Shape GetShape(Vector3 position, Quaternion rotation)
            => Shape.Sphere(position, 0f);

        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            Vector3 c = position + rotation * Vector3.Scale(center, s);
            Vector3 h = Vector3.Scale(size * 0.5f, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            return Shape.Box(c, rotation, h);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            float scale = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return Shape.Sphere(position + rotation * Vector3.Scale(center, s), radius * scale);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            float axisScale = Math.Abs(s[direction]);
            float radiusScale = direction == 0 ? MaxAbs(s.y, s.z) : direction == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            float r = radius * radiusScale;
            float half = Math.Max(0f, height * 0.5f * axisScale - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = position + rotation * Vector3.Scale(center, s);
            Vector3 d = rotation * axis * half;
            return Shape.Capsule(c - d, c + d, r);
        }
    }

    /// <summary>
    /// Unlike Unity, which collides against the assigned mesh, this stub always uses the oriented
    /// box m_LocalBounds, a unit cube at the local origin unless changed.
    /// </summary>
    public class MeshCollider : Collider
    {
        /// <summary>The local box the collider stands for when no mesh is assigned.</summary>
        internal Bounds m_LocalBounds = new Bounds(Vector3.zero, Vector3.one);

        internal override Shape GetShape(Vector3 position, Quaternion rotation)
        {
            Vector3 s = transform.lossyScale;
            Bounds b = m_LocalBounds;
            Vector3 c = position + rotation * Vector3.Scale(b.center, s);
            Vector3 h = Vector3.Scale(b.extents, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            return Shape.Box(c, rotation, h);
        }
    }
}
