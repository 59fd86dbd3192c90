// Plain stand-in for the engine's physics (UnityEngine.PhysicsModule), which cannot be had here:
// the scene queries, answered from the shapes of the colliders in the stand-in scene (Shapes.cs),
// and the contact reports.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static readonly HashSet<(int, int)> s_ignoredLayers = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            s_ignoredLayers.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));

        /// <summary>
        /// A ray that starts inside a collider gets a hit here with distance 0, point zero and a
        /// normal pointing back along the ray, unlike Unity, whose ray casts do not report
        /// colliders the ray starts inside.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Sweep(Shape.Segment(origin, origin, 0f), direction, maxDistance, layerMask, queryTriggerInteraction, hits, null);
            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Sweep(Shape.Box(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, hits, null);
            return Fill(hits, results);
        }

        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Sweep(Shape.Segment(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, hits, null);
            return Fill(hits, results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Shape capsule = Shape.Segment(point0, point1, radius);
            Collider[] found = Candidates(layerMask, queryTriggerInteraction, null).Where(c => Geometry.Gap(capsule, c.WorldShape) <= 0f).ToArray();
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Shape a = Placed(colliderA, positionA, rotationA), b = Placed(colliderB, positionB, rotationB);
            return Geometry.Penetration(a, b, out direction, out distance);
        }

        /// <summary>A collider's shape as if its transform stood at the given pose.</summary>
        private static Shape Placed(Collider c, Vector3 position, Quaternion rotation)
        {
            Transform t = c.transform;
            Vector3 oldPosition = t.position;
            Quaternion oldRotation = t.rotation;
            t.SetPositionAndRotation(position, rotation);
            Shape s = c.WorldShape;
            t.SetPositionAndRotation(oldPosition, oldRotation);
            return s;
        }

        private static int Fill(IList<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>
        /// QueryTriggerInteraction.UseGlobal drops trigger colliders here, just as Ignore does,
        /// unlike Unity, where UseGlobal follows Physics.queriesHitTriggers, which is true by
        /// default, so triggers are hit.
        /// </summary>
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers, ICollection<Collider>? skip) =>
            Collider.s_scene.Where(c => c.InScene && (layerMask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide) && (skip is null || !skip.Contains(c))).ToArray();

        /// <summary>Moves a shape along a direction and notes every collider it meets.</summary>
        internal static void Sweep(Shape shape, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, List<RaycastHit> hits, ICollection<Collider>? skip)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Candidates(layerMask, triggers, skip))
            {
                if (!Geometry.Sweep(shape, dir, maxDistance, c.WorldShape, out float t, out Vector3 point, out Vector3 normal, out bool overlap)) continue;
                hits.Add(overlap
                    ? new RaycastHit { m_Collider = c, m_Distance = 0f, m_Point = Vector3.zero, m_Normal = -dir }
                    : new RaycastHit { m_Collider = c, m_Distance = t, m_Point = point, m_Normal = normal });
            }
        }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal float m_Distance;
        internal Vector3 m_Point, m_Normal;

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null!;
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
    }

    public class Collision
    {
        private readonly ContactPoint[] m_Contacts;

        public Collision(Collider other, Vector3 relativeVelocity, params ContactPoint[] contacts)
        {
            collider = other;
            this.relativeVelocity = relativeVelocity;
            m_Contacts = contacts;
        }

        public Collider collider { get; }
        public Rigidbody rigidbody => collider.attachedRigidbody;
        public Vector3 relativeVelocity { get; }

        public int GetContacts(ContactPoint[] contacts)
        {
            int n = Math.Min(contacts.Length, m_Contacts.Length);
            Array.Copy(m_Contacts, contacts, n);
            return n;
        }
    }

    public struct ContactPoint
    {
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }

        public Vector3 point { get; }
        public Vector3 normal { get; }
    }
}
