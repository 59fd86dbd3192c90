/*
 * Keeps two footing proofs, an actual one saved at rest and a proposed one saved while moving.
 * TryAt first drops whichever no longer matches the body, then returns actual if it faces the
 * heading, otherwise proposed. Saving at rest also clears the proposal.
 */
using System.Numerics;

namespace Volund.Bodies;

internal sealed class FootingHistory<T> where T : struct
{
    internal struct Proof
    {
        internal Vector3 Center;
        internal Vector3 Heading;
        internal Vector3 Extents;
        internal float Reach;
        internal float Width;
        internal float Skin;
        internal T Contacts;

        /// <summary>
        /// Reach, width and skin must match exactly, and centre drift plus extents drift may total
        /// at most skin. A default proof has zero skin, so it never matches.
        /// </summary>
        internal bool Near(Vector3 center, Vector3 extents, float reach,
            float width, float skin)
        {
            return skin > 0f && Skin == skin && Reach == reach &&
                Width == width &&
                Vector3.Distance(Center, center) +
                Vector3.Distance(Extents, extents) <= skin;
        }

        internal bool Faces(Vector3 heading)
        {
            // Compares half the width times the heading difference with Skin. With width 0.5 and
            // skin 0.01, heading differences up to 0.04 pass.
            return Skin > 0f && Vector3.DistanceSquared(Heading, heading) *
                Width * Width * 0.25f <= Skin * Skin;
        }
    }

    private Proof actual;
    private Proof proposed;

    internal void Save(bool atRest, Proof proof)
    {
        if (atRest)
        {
            actual = proof;
            proposed = default;
        }
        else
            proposed = proof;
    }

    internal bool TryAt(Vector3 center, Vector3 heading, Vector3 extents,
        float reach, float width, float skin, out Proof proof)
    {
        if (!actual.Near(center, extents, reach, width, skin))
            actual = default;
        if (!proposed.Near(center, extents, reach, width, skin))
            proposed = default;
        proof = actual.Faces(heading) ? actual : proposed;
        return proof.Faces(heading);
    }

    internal void ForgetProposal()
    {
        proposed = default;
    }
}
