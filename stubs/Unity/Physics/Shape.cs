// Part of the physics stand-in (the engine is not available here): world-space box / sphere / capsule geometry
// used by the queries and the contact solver.
using System;

namespace UnityEngine
{
    internal enum ShapeKind { Sphere, Capsule, Box }

    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 A, B;          // sphere: A = B = centre; capsule: segment ends
        public float Radius;
        public Vector3 Center;        // box
        public Quaternion Rotation;   // box
        public Vector3 Half;          // box half extents

        public static Shape Sphere(Vector3 c, float r) => new Shape { Kind = ShapeKind.Sphere, A = c, B = c, Radius = r, Center = c, Rotation = Quaternion.identity };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { Kind = ShapeKind.Capsule, A = a, B = b, Radius = r, Center = (a + b) * 0.5f, Rotation = Quaternion.identity };
        public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape { Kind = ShapeKind.Box, Center = c, Rotation = q, Half = h };

        public Bounds WorldBounds()
        {
            if (Kind == ShapeKind.Box)
            {
                Vector3 ax = Rotation * Vector3.right, ay = Rotation * Vector3.up, az = Rotation * Vector3.forward;
                Vector3 e = new Vector3(
                    Math.Abs(ax.x) * Half.x + Math.Abs(ay.x) * Half.y + Math.Abs(az.x) * Half.z,
                    Math.Abs(ax.y) * Half.x + Math.Abs(ay.y) * Half.y + Math.Abs(az.y) * Half.z,
                    Math.Abs(ax.z) * Half.x + Math.Abs(ay.z) * Half.y + Math.Abs(az.z) * Half.z);
                return new Bounds(Center, e * 2f);
            }
            var b = new Bounds(A, Vector3.zero);
            b.Encapsulate(B);
            b.Expand(Radius * 2f);
            return b;
        }

        /// <summary>Closest point of the solid to p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (Kind == ShapeKind.Box)
            {
                Vector3 l = Quaternion.Inverse(Rotation) * (p - Center);
                l = new Vector3(Mathf.Clamp(l.x, -Half.x, Half.x), Mathf.Clamp(l.y, -Half.y, Half.y), Mathf.Clamp(l.z, -Half.z, Half.z));
                return Center + Rotation * l;
            }
            Vector3 s = ClosestOnSegment(A, B, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            if (m <= Radius) return p;
            return s + d / m * Radius;
        }

        /// <summary>Signed-ish distance from p to the surface: negative inside (depth), positive outside.</summary>
        public float Distance(Vector3 p, out Vector3 outward)
        {
            if (Kind == ShapeKind.Box)
            {
                Vector3 l = Quaternion.Inverse(Rotation) * (p - Center);
                Vector3 q = new Vector3(Math.Abs(l.x) - Half.x, Math.Abs(l.y) - Half.y, Math.Abs(l.z) - Half.z);
                if (q.x > 0f || q.y > 0f || q.z > 0f)
                {
                    Vector3 c = ClosestPoint(p);
                    Vector3 d = p - c;
                    float m = d.magnitude;
                    outward = m > 1e-9f ? d / m : Vector3.up;
                    return m;
                }
                int axis = q.x > q.y ? (q.x > q.z ? 0 : 2) : (q.y > q.z ? 1 : 2);
                Vector3 n = Vector3.zero;
                n[axis] = l[axis] >= 0f ? 1f : -1f;
                outward = Rotation * n;
                return q[axis];
            }
            Vector3 s = ClosestOnSegment(A, B, p);
            Vector3 dd = p - s;
            float mm = dd.magnitude;
            outward = mm > 1e-9f ? dd / mm : Vector3.up;
            return mm - Radius;
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        /// <summary>Sweeps a sphere of radius r (0 = a ray) from origin along dir. startInside reports an initial overlap.</summary>
        public bool Sweep(Vector3 origin, Vector3 dir, float maxDistance, float r, out float t, out Vector3 point, out Vector3 normal, out bool startInside)
        {
            t = 0f;
            point = Vector3.zero;
            normal = Vector3.zero;
            dir = dir.normalized;
            startInside = Distance(origin, out _) <= r;
            if (startInside)
            {
                normal = -dir;
                return true;
            }
            bool hit;
            if (Kind == ShapeKind.Box) hit = SweepBox(origin, dir, r, out t);
            else hit = RayCapsule(origin, dir, A, B, Radius + r, out t);
            if (!hit || t > maxDistance || t < 0f) return false;
            Vector3 c = origin + dir * t;
            point = ClosestPoint(c);
            if (r <= 0f)
            {
                point = c;
                Distance(c - dir * 1e-4f, out normal);
                if (Kind != ShapeKind.Box)
                {
                    Vector3 s = ClosestOnSegment(A, B, c);
                    normal = (c - s).normalized;
                }
            }
            else
            {
                Vector3 d = c - point;
                normal = d.sqrMagnitude > 1e-12f ? d.normalized : -dir;
            }
            return true;
        }

        bool SweepBox(Vector3 origin, Vector3 dir, float r, out float t)
        {
            Quaternion inv = Quaternion.Inverse(Rotation);
            Vector3 o = inv * (origin - Center), d = inv * dir;
            t = float.PositiveInfinity;
            bool any = false;
            if (r <= 0f)
            {
                if (RayAabb(o, d, Half, out float tb)) { t = tb; any = true; }
                return any;
            }
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 h = Half;
                h[axis] += r;
                if (RayAabb(o, d, h, out float tb) && tb < t) { t = tb; any = true; }
            }
            // The twelve rounded edges.
            for (int axis = 0; axis < 3; axis++)
            {
                int u = (axis + 1) % 3, v = (axis + 2) % 3;
                for (int su = -1; su <= 1; su += 2)
                    for (int sv = -1; sv <= 1; sv += 2)
                    {
                        Vector3 a = Vector3.zero, b = Vector3.zero;
                        a[axis] = -Half[axis]; b[axis] = Half[axis];
                        a[u] = b[u] = su * Half[u];
                        a[v] = b[v] = sv * Half[v];
                        if (RayCapsule(o, d, a, b, r, out float tc) && tc < t) { t = tc; any = true; }
                    }
            }
            return any;
        }

        static bool RayAabb(Vector3 o, Vector3 d, Vector3 h, out float t)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmin < 0f) return false;
            t = tmin;
            return true;
        }

        /// <summary>First entry of a ray into a capsule (segment a-b, radius r); a sphere when a == b.</summary>
        static bool RayCapsule(Vector3 ro, Vector3 rd, Vector3 pa, Vector3 pb, float r, out float t)
        {
            t = 0f;
            Vector3 ba = pb - pa, oa = ro - pa;
            float baba = Vector3.Dot(ba, ba);
            if (baba < 1e-12f) return RaySphere(ro, rd, pa, r, out t);
            float bard = Vector3.Dot(ba, rd), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(rd, oa), oaoa = Vector3.Dot(oa, oa);
            float a = baba - bard * bard;
            float b = baba * rdoa - baoa * bard;
            float c = baba * oaoa - baoa * baoa - r * r * baba;
            float h = b * b - a * c;
            if (a > 1e-12f && h >= 0f)
            {
                float tt = (-b - (float)Math.Sqrt(h)) / a;
                float y = baoa + tt * bard;
                if (y > 0f && y < baba && tt >= 0f) { t = tt; return true; }
            }
            bool hit = false;
            float best = float.PositiveInfinity;
            if (RaySphere(ro, rd, pa, r, out float t0) && t0 < best) { best = t0; hit = true; }
            if (RaySphere(ro, rd, pb, r, out float t1) && t1 < best) { best = t1; hit = true; }
            t = best;
            return hit;
        }

        static bool RaySphere(Vector3 ro, Vector3 rd, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 oc = ro - c;
            float b = Vector3.Dot(oc, rd);
            float cc = Vector3.Dot(oc, oc) - r * r;
            float h = b * b - cc;
            if (h < 0f) return false;
            float tt = -b - (float)Math.Sqrt(h);
            if (tt < 0f) return false;
            t = tt;
            return true;
        }

        // ---- penetration between two shapes: direction to move this one out and the depth ----

        public bool Penetration(Shape other, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (Kind != ShapeKind.Box && other.Kind != ShapeKind.Box)
            {
                SegmentSegment(A, B, other.A, other.B, out Vector3 p, out Vector3 q);
                Vector3 d = p - q;
                float m = d.magnitude;
                float depth = Radius + other.Radius - m;
                if (depth <= 0f) return false;
                direction = m > 1e-9f ? d / m : Vector3.up;
                distance = depth;
                return true;
            }
            if (Kind == ShapeKind.Box && other.Kind == ShapeKind.Box) return BoxBox(this, other, out direction, out distance);
            if (Kind == ShapeKind.Box)
            {
                if (!RoundVsBox(other, this, out direction, out distance)) return false;
                direction = -direction;
                return true;
            }
            return RoundVsBox(this, other, out direction, out distance);
        }

        static bool RoundVsBox(Shape round, Shape box, out Vector3 direction, out float distance)
        {
            // Closest pair between the segment and the box, by alternating projection.
            Vector3 p = (round.A + round.B) * 0.5f;
            Vector3 q = box.ClosestPoint(p);
            for (int i = 0; i < 8; i++)
            {
                p = ClosestOnSegment(round.A, round.B, q);
                q = box.ClosestPoint(p);
            }
            float sd = box.Distance(p, out Vector3 outward);
            float depth = round.Radius - sd;
            direction = outward;
            distance = depth;
            return depth > 0f;
        }

        static bool BoxBox(Shape a, Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = float.PositiveInfinity;
            Vector3[] aa = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] ba = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 t = a.Center - b.Center;
            var axes = new System.Collections.Generic.List<Vector3>(15);
            axes.AddRange(aa);
            axes.AddRange(ba);
            foreach (var x in aa)
                foreach (var y in ba)
                {
                    Vector3 c = Vector3.Cross(x, y);
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            foreach (var axis in axes)
            {
                float ra = a.Half.x * Math.Abs(Vector3.Dot(aa[0], axis)) + a.Half.y * Math.Abs(Vector3.Dot(aa[1], axis)) + a.Half.z * Math.Abs(Vector3.Dot(aa[2], axis));
                float rb = b.Half.x * Math.Abs(Vector3.Dot(ba[0], axis)) + b.Half.y * Math.Abs(Vector3.Dot(ba[1], axis)) + b.Half.z * Math.Abs(Vector3.Dot(ba[2], axis));
                float dist = Vector3.Dot(t, axis);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap <= 0f) return false;
                if (overlap < distance)
                {
                    distance = overlap;
                    direction = dist >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
