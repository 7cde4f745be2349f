// Stand-in for UnityEngine's Rigidbody (the engine is not available here): velocity integrates with gravity in the
// fixed steps, forces follow ForceMode, kinematic bodies move only when told (MovePosition/MoveRotation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Unity has this as the settable maxAngularVelocity, also 7 by default; here it is a fixed
        /// cap.
        /// </summary>
        const float MaxAngularVelocity = 7f;
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();

        Vector3 m_Force;
        Vector3 m_Torque;
        Vector3? m_MovePosition;
        Quaternion? m_MoveRotation;
        /// <summary>
        /// Only Sleep sets this; unlike Unity, bodies never fall asleep on their own when they come
        /// to rest.
        /// </summary>
        bool m_Sleeping;

        public Rigidbody() { s_Bodies.Add(this); }

        internal override Component CloneComponent()
        {
            var c = (Rigidbody)base.CloneComponent();
            s_Bodies.Add(c);
            return c;
        }

        internal override void OnDestroyedByEngine() => s_Bodies.Remove(this);

        internal static List<Rigidbody> ActiveBodies()
        {
            var list = new List<Rigidbody>();
            foreach (var rb in s_Bodies)
                if (!rb.m_Destroyed && rb.m_GameObject != null && rb.m_GameObject.activeInHierarchy) list.Add(rb);
            return list;
        }

        Vector3 m_LinearVelocity;

        // Setting a velocity wakes the body, as the engine's does.
        public Vector3 linearVelocity
        {
            get => m_LinearVelocity;
            set
            {
                m_LinearVelocity = value;
                if (value != Vector3.zero) m_Sleeping = false;
            }
        }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>
        /// This and collisionDetectionMode are only stored: nothing here reads them, so there is no
        /// interpolation or continuous detection as in Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        /// <summary>
        /// Reads and writes the Transform at once, whereas Unity's setter moves the body and
        /// updates the Transform only after the next simulation step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force / Math.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: m_Force += force; break;
                case ForceMode.Impulse: linearVelocity += force / Math.Max(mass, 1e-6f); break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                // Torque in Force and Impulse modes is divided by mass, where Unity uses the
                // body's inertia tensor.
                case ForceMode.Force: m_Torque += torque / Math.Max(mass, 1e-6f); break;
                case ForceMode.Acceleration: m_Torque += torque; break;
                case ForceMode.Impulse: angularVelocity += torque / Math.Max(mass, 1e-6f); break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        public void MovePosition(Vector3 position) { m_MovePosition = position; }

        public void MoveRotation(Quaternion rot) { m_MoveRotation = rot; }

        public void Sleep() { m_Sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; }

        public bool IsSleeping() => m_Sleeping;

        // ---- simulation (driven by Physics.Step) ----

        internal void Integrate(float dt)
        {
            Transform t = transform;
            if (m_MovePosition.HasValue)
            {
                Vector3 target = m_MovePosition.Value;
                if (isKinematic && dt > 0f) linearVelocity = (target - t.position) / dt;
                t.position = target;
                m_MovePosition = null;
            }
            if (m_MoveRotation.HasValue)
            {
                t.rotation = m_MoveRotation.Value;
                m_MoveRotation = null;
            }
            if (isKinematic) { m_Force = Vector3.zero; m_Torque = Vector3.zero; return; }
            if (m_Sleeping) return;
            Vector3 v = linearVelocity + m_Force * dt;
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + dt * linearDamping);
            Vector3 w = angularVelocity + m_Torque * dt;
            w *= 1f / (1f + dt * angularDamping);
            if (w.magnitude > MaxAngularVelocity) w = w.normalized * MaxAngularVelocity;
            m_Force = Vector3.zero;
            m_Torque = Vector3.zero;
            v = ApplyPositionConstraints(v);
            w = ApplyRotationConstraints(w);
            linearVelocity = v;
            angularVelocity = w;
            t.position += v * dt;
            float angle = w.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 1e-6f) t.rotation = Quaternion.AngleAxis(angle, w) * t.rotation;
        }

        Vector3 ApplyPositionConstraints(Vector3 v)
        {
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        Vector3 ApplyRotationConstraints(Vector3 w)
        {
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            return w;
        }

        internal void PushOut(Vector3 delta)
        {
            if (isKinematic) return;
            transform.position += ApplyPositionConstraints(delta);
        }

        internal void ResolveVelocity(Vector3 normal, float bounce, float friction)
        {
            if (isKinematic) return;
            Vector3 v = linearVelocity;
            float vn = Vector3.Dot(v, normal);
            if (vn >= 0f) return;
            Vector3 normalPart = normal * vn;
            Vector3 tangent = v - normalPart;
            float restitution = -vn > Physics.BounceThreshold ? bounce : 0f;
            tangent *= Math.Max(0f, 1f - friction * 0.1f);
            linearVelocity = tangent - normalPart * restitution;
        }
    }

    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }

        public PhysicsMaterial(string name) { this.name = name; }

        public float dynamicFriction { get; set; } = 0.6f;
        /// <summary>
        /// Nothing here reads this; Unity uses static friction for bodies resting on a surface.
        /// </summary>
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    /// <summary>
    /// Carries only the other collider and a relative velocity; Unity's Collision also gives
    /// contact points, impulse, rigidbody and transform.
    /// </summary>
    public class Collision
    {
        internal Collision(Collider other, Vector3 relativeVelocity)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
    }
}
