using System.Numerics;
namespace Volund.Bodies
{
    /// <summary>
    /// One measured body frame, as the subject's adapter read it: the resting centre, the physics
    /// velocity the game solved, the gravity it applied, the contact data, the body's mass, and whether
    /// it counts as supported/grounded.
    /// </summary>
    public readonly struct BodyFrame
    {
        /// <summary>Resting centre (character: capsule middle).</summary>
        public readonly Vector3 Center;
        /// <summary>The velocity the engine solved.</summary>
        public readonly Vector3 SolvedVelocity;
        /// <summary>
        /// The gravity the game applied, as the adapter read it.
        /// </summary>
        public readonly Vector3 Gravity;
        public readonly Vector3 ContactNormal;
        public readonly Vector3 SupportVelocity;
        /// <summary>
        /// Zero when the caller passes no contact data, and the contact point and steepest normal
        /// are then zero vectors.
        /// </summary>
        public readonly int ContactCount;
        public readonly Vector3 ContactPoint;
        public readonly Vector3 SteepestNormal;
        public readonly float Mass;
        /// <summary>Whether the body counts as supported/grounded.</summary>
        public readonly bool Supported;
        /// <summary>The body's path as the adapter reports it; null when the adapter has none.</summary>
        public readonly IBodyPath Path;
        /// <summary>The subject's horizontal collision radius.</summary>
        public readonly float Radius;
        /// <summary>The body-bottom value the adapter reports.</summary>
        public readonly float Bottom;

        /// <summary>
        /// Only the first six arguments are required. Contacts, support velocity, path, radius and
        /// bottom default to zero or null, so a minimal frame reports no contact and a zero radius.
        /// </summary>
        internal BodyFrame(Vector3 center, Vector3 velocity, Vector3 gravity, Vector3 normal, float mass,
            bool supported, int contacts = 0, Vector3 point = default, Vector3 steepest = default,
            Vector3 supportVelocity = default, IBodyPath path = null, float radius = 0f, float bottom = 0f)
        {
            Path = path;
            Radius = radius;
            Bottom = bottom;
            Center = center;
            SolvedVelocity = velocity;
            Gravity = gravity;
            ContactNormal = normal;
            Mass = mass;
            Supported = supported;
            ContactCount = contacts;
            ContactPoint = point;
            SteepestNormal = steepest;
            SupportVelocity = supportVelocity;
        }
    }
}
