// Stand-in for UnityEngine's Physics (the engine is not available here): queries are answered against the
// enabled box, sphere, capsule (and mesh-as-bounds) colliders of active GameObjects, honouring layer masks and
// QueryTriggerInteraction; Step integrates rigidbodies, pushes them out of colliders and sends the
// OnCollision*/OnTrigger* messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Unity exposes this as the settable Physics.bounceThreshold, also 2 by default; here it
        /// is fixed.
        /// </summary>
        internal const float BounceThreshold = 2f;

        static readonly bool[,] s_IgnoreLayers = new bool[32, 32];
            static HashSet<(Collider, Collider)> s_Contacts = new HashSet<(Collider, Collider)>();
        static HashSet<(Collider, Collider)> s_Triggers = new HashSet<(Collider, Collider)>();
        static readonly Dictionary<(Collider, Collider), Collision> s_LastCollision = new Dictionary<(Collider, Collider), Collision>();

        // ---- layer / pair filtering ----

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoreLayers[layer1 & 31, layer2 & 31];

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            s_IgnoreLayers[layer1 & 31, layer2 & 31] = ignore;
            s_IgnoreLayers[layer2 & 31, layer1 & 31] = ignore;
        }

        static IEnumerable<Collider> AllColliders()
        {
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components)
                    if (c is Collider col && col.Live) yield return col;
            }
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            bool triggers = qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in AllColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !triggers) continue;
                yield return c;
            }
        }

        // ---- casts ----

        static List<RaycastHit> CastAll(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction qti, bool keepInitialOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            foreach (var c in Candidates(layerMask, qti))
            {
                if (!c.GetShape().Sweep(origin, dir, maxDistance, radius, out float t, out Vector3 p, out Vector3 n, out bool inside)) continue;
                if (inside)
                {
                    if (!keepInitialOverlaps || radius <= 0f) continue;
                    hits.Add(new RaycastHit { m_Point = Vector3.zero, m_Normal = -dir, m_Distance = 0f, m_Collider = c });
                    continue;
                }
                hits.Add(new RaycastHit { m_Point = p, m_Normal = n, m_Distance = t, m_Collider = c });
            }
            return hits;
        }

        static bool CastFirst(Vector3 origin, Vector3 direction, float maxDistance, float radius, int layerMask, QueryTriggerInteraction qti, out RaycastHit hitInfo)
        {
            hitInfo = default;
            bool found = false;
            foreach (var h in CastAll(origin, direction, maxDistance, radius, layerMask, qti, false))
            {
                if (found && h.m_Distance >= hitInfo.m_Distance) continue;
                hitInfo = h;
                found = true;
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, out hitInfo);



        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction, false).ToArray();


        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return CastFirst(start, d, d.magnitude, 0f, layerMask, queryTriggerInteraction, out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, out hitInfo);



        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, true).ToArray();


        // ---- overlaps ----

        static List<Collider> OverlapSphereList(Vector3 position, float radius, int layerMask, QueryTriggerInteraction qti)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, qti))
                if (c.GetShape().Distance(position, out _) <= radius) list.Add(c);
            return list;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphereList(position, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphereList(position, radius, layerMask, queryTriggerInteraction).Count > 0;

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            Shape a = colliderA.GetShape(positionA, rotationA), b = colliderB.GetShape(positionB, rotationB);
            return a.Penetration(b, out direction, out distance);
        }

        // ---- simulation ----

        /// <summary>One fixed step: integrate bodies, resolve contacts, send collision and trigger messages.</summary>
        internal static void Step(float dt)
        {
            var bodies = Rigidbody.ActiveBodies();
            foreach (var rb in bodies) rb.Integrate(dt);

            var colliders = new List<Collider>(AllColliders());
            var owners = new Dictionary<Collider, Rigidbody>(ReferenceEqualityComparer.Instance);
            var shapes = new Dictionary<Collider, Shape>(ReferenceEqualityComparer.Instance);
            var boxes = new Dictionary<Collider, Bounds>(ReferenceEqualityComparer.Instance);
            foreach (var c in colliders)
            {
                owners[c] = c.attachedRigidbody;
                Shape sh = c.GetShape();
                shapes[c] = sh;
                boxes[c] = sh.WorldBounds();
            }
            var contacts = new HashSet<(Collider, Collider)>();
            var triggers = new HashSet<(Collider, Collider)>();
            var collisions = new Dictionary<(Collider, Collider), Collision>();

            foreach (var rb in bodies)
            {
                foreach (var own in colliders)
                {
                    if (!ReferenceEquals(owners[own], rb)) continue;
                    foreach (var other in colliders)
                    {
                        if (ReferenceEquals(own, other)) continue;
                        Rigidbody otherRb = owners[other];
                        if (ReferenceEquals(otherRb, rb)) continue;
                        if (GetIgnoreLayerCollision(own.gameObject.layer, other.gameObject.layer)) continue;
                        var key = Order(own, other);
                        if (contacts.Contains(key) || triggers.Contains(key)) continue;
                        // The body may have been pushed this step: its own shape is taken fresh.
                        Shape sa = own.GetShape(), sb = shapes[other];
                        Bounds ba = sa.WorldBounds();
                        if (!ba.Intersects(boxes[other])) continue;
                        if (!sa.Penetration(sb, out Vector3 dir, out float depth)) continue;
                        if (own.isTrigger || other.isTrigger) { triggers.Add(key); continue; }
                        if (!rb.detectCollisions || (otherRb != null && !otherRb.detectCollisions)) continue;
                        if (rb.isKinematic && (otherRb == null || otherRb.isKinematic)) continue;
                        Vector3 relative = rb.linearVelocity - (otherRb != null ? otherRb.linearVelocity : Vector3.zero);
                        Resolve(rb, otherRb, own, other, dir, depth);
                        contacts.Add(key);
                        collisions[(own, other)] = new Collision(other, -relative);
                        collisions[(other, own)] = new Collision(own, relative);
                    }
                }
            }

            foreach (var key in contacts)
            {
                string msg = s_Contacts.Contains(key) ? "OnCollisionStay" : "OnCollisionEnter";
                SendCollision(key.Item1, collisions[(key.Item1, key.Item2)], msg);
                SendCollision(key.Item2, collisions[(key.Item2, key.Item1)], msg);
                s_LastCollision[(key.Item1, key.Item2)] = collisions[(key.Item1, key.Item2)];
                s_LastCollision[(key.Item2, key.Item1)] = collisions[(key.Item2, key.Item1)];
            }
            foreach (var key in s_Contacts)
            {
                if (contacts.Contains(key)) continue;
                if (s_LastCollision.TryGetValue((key.Item1, key.Item2), out var c1)) SendCollision(key.Item1, c1, "OnCollisionExit");
                if (s_LastCollision.TryGetValue((key.Item2, key.Item1), out var c2)) SendCollision(key.Item2, c2, "OnCollisionExit");
                s_LastCollision.Remove((key.Item1, key.Item2));
                s_LastCollision.Remove((key.Item2, key.Item1));
            }
            foreach (var key in triggers)
            {
                string msg = s_Triggers.Contains(key) ? "OnTriggerStay" : "OnTriggerEnter";
                SendTrigger(key.Item1, key.Item2, msg);
                SendTrigger(key.Item2, key.Item1, msg);
            }
            foreach (var key in s_Triggers)
            {
                if (triggers.Contains(key)) continue;
                SendTrigger(key.Item1, key.Item2, "OnTriggerExit");
                SendTrigger(key.Item2, key.Item1, "OnTriggerExit");
            }
            s_Contacts = contacts;
            s_Triggers = triggers;
        }

        static (Collider, Collider) Order(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        static void Resolve(Rigidbody rb, Rigidbody otherRb, Collider own, Collider other, Vector3 dir, float depth)
        {
            bool otherDynamic = otherRb != null && !otherRb.isKinematic;
            float share = otherDynamic ? 0.5f : 1f;
            rb.PushOut(dir * depth * share);
            if (otherDynamic) otherRb.PushOut(-dir * depth * share);
            float bounce = Combine(own.sharedMaterial, other.sharedMaterial, true);
            float friction = Combine(own.sharedMaterial, other.sharedMaterial, false);
            rb.ResolveVelocity(dir, bounce, friction);
            if (otherDynamic) otherRb.ResolveVelocity(-dir, bounce, friction);
        }

        static float Combine(PhysicsMaterial a, PhysicsMaterial b, bool bounce)
        {
            float va = a == null ? (bounce ? 0f : 0.6f) : (bounce ? a.bounciness : a.dynamicFriction);
            float vb = b == null ? (bounce ? 0f : 0.6f) : (bounce ? b.bounciness : b.dynamicFriction);
            PhysicsMaterialCombine ca = a == null ? PhysicsMaterialCombine.Average : (bounce ? a.bounceCombine : a.frictionCombine);
            PhysicsMaterialCombine cb = b == null ? PhysicsMaterialCombine.Average : (bounce ? b.bounceCombine : b.frictionCombine);
            // The mode with the larger enum value wins, so Minimum (2) beats Multiply (1); Unity
            // ranks them Average < Minimum < Multiply < Maximum, so there Multiply wins over
            // Minimum.
            PhysicsMaterialCombine mode = (PhysicsMaterialCombine)Math.Max((int)ca, (int)cb);
            switch (mode)
            {
                case PhysicsMaterialCombine.Minimum: return Math.Min(va, vb);
                case PhysicsMaterialCombine.Maximum: return Math.Max(va, vb);
                case PhysicsMaterialCombine.Multiply: return va * vb;
                default: return (va + vb) * 0.5f;
            }
        }

        static void SendCollision(Collider target, Collision collision, string message)
        {
            var receivers = new List<GameObject> { target.gameObject };
            Rigidbody rb = target.attachedRigidbody;
            if (rb != null && !ReferenceEquals(rb.gameObject, target.gameObject)) receivers.Add(rb.gameObject);
            foreach (var go in receivers) Send(go, message, collision);
        }

        static void SendTrigger(Collider target, Collider other, string message) => Send(target.gameObject, message, other);

        static void Send(GameObject go, string message, object arg)
        {
            if (go == null || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed && Lifecycle.Has(mb, message)) Lifecycle.Call(mb, message, arg);
        }
    }
}
