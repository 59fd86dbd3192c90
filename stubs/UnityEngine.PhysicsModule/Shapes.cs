// Plain stand-in for the engine's physics (UnityEngine.PhysicsModule), which cannot be had here:
// the simple geometry that the stand-in queries answer from. Every collider is a convex "core"
// (a point, a segment or an oriented box) grown by a radius: spheres, capsules and boxes are exact,
// meshes are taken as their bounding box.
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        internal bool IsBox;
        internal Vector3 A, B;        // point or segment core
        internal float Radius;
        internal Vector3 Center;      // box core
        internal Quaternion Rotation;
        internal Vector3 Half;

        internal static Shape Segment(Vector3 a, Vector3 b, float radius) => new Shape { A = a, B = b, Radius = radius, Rotation = Quaternion.identity };

        internal static Shape Box(Vector3 center, Quaternion rotation, Vector3 half) =>
            new Shape { IsBox = true, Center = center, Rotation = rotation, Half = Vector3.Max(half, Vector3.zero) };

        internal Shape Moved(Vector3 d)
        {
            Shape s = this;
            s.A += d; s.B += d; s.Center += d;
            return s;
        }

        internal Vector3 CoreCenter => IsBox ? Center : (A + B) * 0.5f;

        /// <summary>The point of the core nearest to p.</summary>
        internal Vector3 Project(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 local = Quaternion.Inverse(Rotation) * (p - Center);
                local = new Vector3(Mathf.Clamp(local.x, -Half.x, Half.x), Mathf.Clamp(local.y, -Half.y, Half.y), Mathf.Clamp(local.z, -Half.z, Half.z));
                return Center + Rotation * local;
            }
            Vector3 ab = B - A;
            float len = ab.sqrMagnitude;
            if (len < 1E-12f) return A;
            return A + ab * Mathf.Clamp01(Vector3.Dot(p - A, ab) / len);
        }

        /// <summary>The nearest point of the whole shape (the point itself when inside).</summary>
        internal Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = Project(p);
            Vector3 d = p - c;
            float m = d.magnitude;
            return m <= Radius ? p : c + d / m * Radius;
        }

        /// <summary>The extent of the shape along a unit axis.</summary>
        internal void Interval(Vector3 n, out float lo, out float hi)
        {
            if (IsBox)
            {
                float c = Vector3.Dot(Center, n);
                float e = Math.Abs(Vector3.Dot(Rotation * Vector3.right, n)) * Half.x +
                          Math.Abs(Vector3.Dot(Rotation * Vector3.up, n)) * Half.y +
                          Math.Abs(Vector3.Dot(Rotation * Vector3.forward, n)) * Half.z;
                lo = c - e; hi = c + e;
            }
            else
            {
                float a = Vector3.Dot(A, n), b = Vector3.Dot(B, n);
                lo = Math.Min(a, b); hi = Math.Max(a, b);
            }
            lo -= Radius; hi += Radius;
        }

        internal Bounds Bounds
        {
            get
            {
                Vector3 ext;
                Vector3 c = CoreCenter;
                if (IsBox)
                {
                    Interval(Vector3.right, out float x0, out float x1);
                    Interval(Vector3.up, out float y0, out float y1);
                    Interval(Vector3.forward, out float z0, out float z1);
                    return new Bounds(new Vector3(x0 + x1, y0 + y1, z0 + z1) * 0.5f, new Vector3(x1 - x0, y1 - y0, z1 - z0));
                }
                ext = new Vector3(Math.Abs(B.x - A.x), Math.Abs(B.y - A.y), Math.Abs(B.z - A.z)) * 0.5f + Vector3.one * Radius;
                return new Bounds(c, ext * 2f);
            }
        }
    }

    internal static class Geometry
    {
        /// <summary>Nearest points of two cores, by alternating projection (both are convex).</summary>
        internal static void ClosestPair(in Shape a, in Shape b, out Vector3 pa, out Vector3 pb)
        {
            pa = a.Project(b.CoreCenter);
            pb = b.Project(pa);
            for (int i = 0; i < 64; i++)
            {
                Vector3 na = a.Project(pb);
                Vector3 nb = b.Project(na);
                bool settled = (na - pa).sqrMagnitude < 1E-14f && (nb - pb).sqrMagnitude < 1E-14f;
                pa = na; pb = nb;
                if (settled) break;
            }
        }

        /// <summary>Gap between the two shapes; zero or less when they touch or overlap.</summary>
        internal static float Gap(in Shape a, in Shape b)
        {
            ClosestPair(a, b, out Vector3 pa, out Vector3 pb);
            return (pa - pb).magnitude - a.Radius - b.Radius;
        }

        /// <summary>
        /// Separating-axis estimate of the smallest move of a out of b, tried along the box axes, the
        /// nearest-point direction and the centre line.
        /// </summary>
        internal static bool Penetration(in Shape a, in Shape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            ClosestPair(a, b, out Vector3 pa, out Vector3 pb);
            var axes = new System.Collections.Generic.List<Vector3>();
            if ((pa - pb).sqrMagnitude > 1E-12f) axes.Add((pa - pb).normalized);
            Vector3 centres = a.CoreCenter - b.CoreCenter;
            if (centres.sqrMagnitude > 1E-12f) axes.Add(centres.normalized);
            foreach (Shape s in new[] { a, b })
            {
                if (s.IsBox) { axes.Add(s.Rotation * Vector3.right); axes.Add(s.Rotation * Vector3.up); axes.Add(s.Rotation * Vector3.forward); }
                else if ((s.B - s.A).sqrMagnitude > 1E-12f)
                {
                    // The directions across a segment core, towards the other shape.
                    Vector3 axis = (s.B - s.A).normalized;
                    Vector3 across = Vector3.ProjectOnPlane(centres, axis);
                    if (across.sqrMagnitude > 1E-12f) axes.Add(across.normalized);
                }
            }
            if (axes.Count == 0) axes.Add(Vector3.up);

            float best = float.PositiveInfinity;
            foreach (Vector3 n in axes)
            {
                a.Interval(n, out float aLo, out float aHi);
                b.Interval(n, out float bLo, out float bHi);
                float up = bHi - aLo, down = aHi - bLo;
                if (up <= 0f || down <= 0f) return false;
                if (up < best) { best = up; direction = n; }
                if (down < best) { best = down; direction = -n; }
            }
            distance = best;
            return true;
        }

        /// <summary>
        /// Moves a along a unit direction until it touches b (conservative advancement).
        /// </summary>
        internal static bool Sweep(in Shape a, Vector3 dir, float maxDistance, in Shape b,
            out float t, out Vector3 point, out Vector3 normal, out bool initialOverlap)
        {
            t = 0f;
            point = Vector3.zero;
            normal = -dir;
            initialOverlap = false;
            for (int i = 0; i < 256; i++)
            {
                Shape moved = a.Moved(dir * t);
                ClosestPair(moved, b, out Vector3 pa, out Vector3 pb);
                Vector3 gapVector = pa - pb;
                float gap = gapVector.magnitude - a.Radius - b.Radius;
                if (gap <= 1E-4f)
                {
                    if (i == 0 && gap <= 0f) { initialOverlap = true; return true; }
                    normal = gapVector.sqrMagnitude > 1E-12f ? gapVector.normalized : -dir;
                    point = pb + normal * b.Radius;
                    return true;
                }
                // The gap is convex in t: once it stops shrinking it never shrinks again.
                if (Vector3.Dot(dir, -gapVector) <= 0f) return false;
                t += gap;
                if (t > maxDistance) return false;
            }
            return false;
        }
    }
}
