// Plain stand-in for the engine's physics (UnityEngine.PhysicsModule), which cannot be had here:
// colliders, rigid bodies and their settings. Colliders are kept in the stand-in scene for the
// queries of Queries.cs; a rigid body keeps its values, and Physics.Simulate (Simulation.cs) steps
// the free ones when the tests call it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum PhysicsMaterialCombine { Average, Minimum }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_scene = new List<Collider>();

        public Collider() => s_scene.Add(this);

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public PhysicsMaterial material { get; } = new PhysicsMaterial();

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Bounds bounds => WorldShape.Bounds;

        public Vector3 ClosestPoint(Vector3 position) => WorldShape.ClosestPoint(position);

        /// <summary>The collider's shape in world space; a plain collider is a point.</summary>
        internal virtual Shape WorldShape => Shape.Segment(transform.position, transform.position, 0f);

        internal bool InScene => this && enabled && gameObject.activeInHierarchy;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// The segment always runs along the transform's up axis, whereas Unity's capsule can lie
        /// along X, Y or Z through its direction property, with Y as the default.
        /// </summary>
        internal override Shape WorldShape
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                float r = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float half = Mathf.Max(0f, height * Mathf.Abs(scale.y) * 0.5f - r);
                Vector3 c = transform.TransformPoint(center);
                Vector3 up = transform.up * half;
                return Shape.Segment(c - up, c + up, r);
            }
        }
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The mesh is reduced to the oriented box of its bounds, so queries hit that box, whereas
        /// Unity collides with the mesh's triangles or, when convex, its hull.
        /// </summary>
        internal override Shape WorldShape
        {
            get
            {
                Bounds b = sharedMesh ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Shape.Box(transform.TransformPoint(b.center), transform.rotation, Vector3.Scale(b.extents, transform.lossyScale));
            }
        }
    }

    public class PhysicsMaterial : Object
    {
        public float staticFriction { get; set; } = 0.6f;
        public float dynamicFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Reads and writes go straight to the transform, whereas in Unity setting a body's
        /// position moves the transform only once physics syncs at its next step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - transform.position);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            // Velocity changes at once here, so a read right after the call already sees it,
            // whereas in Unity a force added this way takes effect in the next simulation step.
            linearVelocity += mode switch
            {
                ForceMode.Force => force * (dt / mass),
                ForceMode.Acceleration => force * dt,
                ForceMode.Impulse => force / mass,
                _ => force,
            };
        }

        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = SweepTestAll(direction, maxDistance, queryTriggerInteraction);
            hitInfo = default;
            foreach (RaycastHit h in hits)
                if (hitInfo.collider is null || h.distance < hitInfo.distance) hitInfo = h;
            return hits.Length > 0;
        }

        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction)
        {
            var own = new List<Collider>(GetComponentsInChildren<Collider>());
            var hits = new List<RaycastHit>();
            foreach (Collider c in own)
                if (c.InScene && !c.isTrigger)
                    Physics.Sweep(c.WorldShape, direction, maxDistance, ~0, queryTriggerInteraction, hits, own);
            return hits.ToArray();
        }
    }
}
