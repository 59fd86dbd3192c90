// Plain stand-in for the engine's physics step (UnityEngine.PhysicsModule), which cannot be had
// here: the tests call it where the engine steps its physics after the
// scripts' FixedUpdate. Each free rigid body falls, moves by its velocity and is pushed out of the
// colliders it overlaps (the shapes of Shapes.cs), losing its speed into them; for each collider
// it overlaps or rests within the contact offset of, both sides get
// OnCollisionEnter (first touch) or OnCollisionStay with the contact point and normal.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        /// <summary>Shapes closer than this touch, as the engine's default contact offset.</summary>
        private const float ContactOffset = 0.01f;

        private static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

        public static void Simulate(float step)
        {
            var touching = new HashSet<(Collider, Collider)>();
            Rigidbody[] bodies = Collider.s_scene.Where(c => c.InScene).Select(c => c.attachedRigidbody)
                .Where(b => b && !b.isKinematic).Distinct().ToArray();
            foreach (Rigidbody body in bodies)
            {
                if (body.useGravity) body.linearVelocity += gravity * step;
                body.position += body.linearVelocity * step;
                foreach (Collider own in body.GetComponentsInChildren<Collider>())
                    foreach (Collider other in Collider.s_scene.ToArray())
                    {
                        if (!own.InScene || own.isTrigger || !other.InScene || other.isTrigger || other.attachedRigidbody == body
                            || touching.Contains((other, own)) || GetIgnoreLayerCollision(own.gameObject.layer, other.gameObject.layer)) continue;
                        if (Geometry.Gap(own.WorldShape, other.WorldShape) > ContactOffset) continue;
                        Geometry.ClosestPair(own.WorldShape, other.WorldShape, out Vector3 near, out Vector3 far);
                        Vector3 normal = (near - far).normalized;
                        if (Geometry.Penetration(own.WorldShape, other.WorldShape, out Vector3 outward, out float depth))
                        {
                            body.position += outward * depth;
                            normal = outward;
                        }
                        Rigidbody otherBody = other.attachedRigidbody;
                        Vector3 relative = body.linearVelocity - (otherBody ? otherBody.linearVelocity : Vector3.zero);
                        float into = Vector3.Dot(body.linearVelocity, normal);
                        if (into < 0f) body.linearVelocity -= normal * into;
                        Vector3 point = other.ClosestPoint(near);
                        bool first = !s_touching.Contains((own, other)) && !s_touching.Contains((other, own));
                        touching.Add((own, other));
                        string message = first ? "OnCollisionEnter" : "OnCollisionStay";
                        own.gameObject.SendMessage(message, new Collision(other, relative, new ContactPoint(point, normal)));
                        other.gameObject.SendMessage(message, new Collision(own, -relative, new ContactPoint(point, -normal)));
                    }
            }
            s_touching = touching;
        }
    }
}
