using System.Numerics;

namespace Volund.Control
{
    /// <summary>
    /// A fall velocity held while motion control pauses the body and handed back when it resumes.
    /// Ground contact after a long enough fall removes the part of the held velocity that points into the ground.
    /// </summary>
    internal struct HeldMomentum
    {
        /// <summary>
        /// A solved velocity faster than 0.1 counts as the solve moving the body.
        /// </summary>
        private const float PushSpeed = 0.1f;
        /// <summary>
        /// A position more than 0.01 from the origin counts as displacement.
        /// </summary>
        private const float MaxTravel = 0.01f;
        private bool fa;
        private Vector3 origin, incoming;
        internal bool Active { readonly get => fa; private set => fa = value; }

        // A landing is observable only when the hook, the contact flag and the contact normal are all available.
        internal static bool CanObserveLanding(bool hook, bool contactFlag, bool contactNormal) =>
            hook & contactFlag & contactNormal;

        // A hold needs an observable landing and no displacement.
        internal static bool CanHold(bool landingAvailable, bool displaced) =>
            landingAvailable && !displaced;

        internal void Begin(Vector3 position, Vector3 velocity)
        {
            // A second Begin while holding keeps the first origin and velocity.
            if (Active) return;
            origin = position; incoming = velocity; Active = true;
        }

        // After a fall longer than 0.8, the velocity part pointing into the contact normal is removed;
        // a normal that cannot be used drops the held velocity.
        internal void GroundContact(bool hasGround, float fallDistance, Vector3 normal)
        {
            // A fall of exactly 0.8 keeps the whole held velocity; NaN distances fail the
            // comparison and do the same.
            if (!Active || !hasGround || !(fallDistance > 0.8f)) return;
            float length = normal.LengthSquared();
            // Zero, NaN or infinite squared length would make the division below non-finite.
            if (!(length > 0f) || !float.IsFinite(length)) { incoming = default; return; }
            float down = Vector3.Dot(incoming, normal);
            // Example: incoming (3,-5,0), normal (0,2,0): down -10, length 4, incoming becomes
            // (3,0,0). A part pointing away from the ground is kept.
            if (down < 0f) incoming -= normal * (down / length);
        }

        // Displaced when the solve moved the body or the position left the origin; then the solved velocity
        // is added on top of the held one.
        internal Vector3 Resume(Vector3 position, Vector3 solved, out bool displaced)
        {
            displaced = Active && (solved.LengthSquared() > PushSpeed * PushSpeed ||
                Vector3.DistanceSquared(origin, position) > MaxTravel * MaxTravel);
            // Without a hold the solved velocity passes through unchanged.
            if (!Active) return solved;
            return displaced ? incoming + solved : incoming;
        }
    }
}
