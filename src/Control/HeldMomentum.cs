/*
 * Holds a player's incoming velocity across a landing and decides whether to keep replaying it or
 * to add it to the solver's result. Begin captures position and velocity once. GroundContact
 * strips the part of the held velocity that points into the surface. Resume returns the held
 * velocity while the player stays put.
 */
using System.Numerics;

namespace Volund.Control
{
    internal struct HeldMomentum
    {
        private const float PushSpeed = 0.1f;
        private const float MaxTravel = 0.01f;

        private bool active;
        private Vector3 origin;
        private Vector3 incoming;

        internal bool Active { readonly get { return active; } private set { active = value; } }

        internal static bool CanObserveLanding(bool hook, bool contactFlag, bool contactNormal)
        {
            return hook && contactFlag && contactNormal;
        }

        internal static bool CanHold(bool landingAvailable, bool displaced)
        {
            return landingAvailable && !displaced;
        }

        internal void Begin(Vector3 position, Vector3 velocity)
        {
            if (Active) return;
            origin = position;
            incoming = velocity;
            Active = true;
        }

        internal void GroundContact(bool hasGround, float fallDistance, Vector3 normal)
        {
            // Only contacts with ground and a fall distance above 0.8 adjust the held velocity,
            // and a NaN distance fails the negated check.
            if (!Active || !hasGround || !(fallDistance > 0.8f)) return;

            float lengthSquared = normal.LengthSquared();
            // A zero or non-finite normal drops the held velocity entirely.
            if (!(lengthSquared > 0f) || !float.IsFinite(lengthSquared))
            {
                incoming = Vector3.Zero;
                return;
            }

            float toward = Vector3.Dot(incoming, normal);
            // Example: incoming (0,-5,0) against normal (0,2,0) gives toward -10 and a squared
            // length of 4. Subtracting normal times -2.5 leaves (0,0,0).
            if (toward < 0f) incoming -= normal * (toward / lengthSquared);
        }

        internal Vector3 Resume(Vector3 position, Vector3 solved, out bool displaced)
        {
            // The player counts as displaced when the solver's speed exceeds 0.1 or the position
            // has drifted more than 0.01 from the captured origin.
            displaced = Active && (solved.LengthSquared() > PushSpeed * PushSpeed
                || Vector3.DistanceSquared(origin, position) > MaxTravel * MaxTravel);
            if (!Active) return solved;
            return displaced ? incoming + solved : incoming;
        }
    }
}
