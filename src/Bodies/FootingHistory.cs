/*
 * Holds two footing proofs: the one saved at rest, which also clears the proposal, and the latest
 * proposal made while moving. TryAt drops whichever no longer matches the body's center, extents
 * and settings. It then returns the rest proof if that proof faces the heading, and otherwise the
 * proposal.
 */
using System.Numerics;

namespace Volund.Bodies;

/// <summary>The footing proven at rest and the latest proposed one, kept while the body stays near them.</summary>
internal sealed class FootingHistory<T> where T : struct
{
    private Proof actual;
    private Proof proposed;

    internal void Save(bool atRest, Proof proof)
    {
        if (atRest)
        {
            actual = proof;
            proposed = default;
            return;
        }
        proposed = proof;
    }

    internal bool TryAt(Vector3 center, Vector3 heading, Vector3 extents, float reach, float width,
        float skin, out Proof proof)
    {
        if (!actual.Near(center, extents, reach, width, skin)) actual = default;
        if (!proposed.Near(center, extents, reach, width, skin)) proposed = default;
        proof = actual.Faces(heading) ? actual : proposed;
        return proof.Faces(heading);
    }

    internal void ForgetProposal() => proposed = default;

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
        /// Settings must match exactly, and center drift plus extents change must stay within skin;
        /// a default proof, with Skin 0, never matches.
        /// </summary>
        internal bool Near(Vector3 center, Vector3 extents, float reach, float width, float skin)
            => skin > 0.0f && Skin == skin && Reach == reach && Width == width
                && Vector3.Distance(Center, center) + Vector3.Distance(Extents, extents) <= skin;

        /// <summary>
        /// Passes when the heading difference times half the width is within Skin, e.g. Width 0.8
        /// and Skin 0.02 allow a difference of 0.05.
        /// </summary>
        internal bool Faces(Vector3 heading)
            => Skin > 0.0f && Vector3.DistanceSquared(Heading, heading) * Width * Width * 0.25f <= Skin * Skin;
    }
}
