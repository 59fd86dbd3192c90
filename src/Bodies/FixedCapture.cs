/*
 * Picks the nearest usable contact from a hit list and keeps the smallest gap accepted so far.
 */
namespace Volund.Bodies;

/// <summary>The nearest accepted fixed-step contact gap.</summary>
internal struct FixedCapture
{
    private bool any;
    private float gap;

    internal float Gap => any ? gap : float.PositiveInfinity;

    /// <summary>
    /// Returns -1 when no hit qualifies. Rigidbody and own-body hits are skipped, NaN distances
    /// fail the negated test, and ties keep the earlier index.
    /// </summary>
    internal static int First(System.Collections.Generic.IReadOnlyList<Hit> hits)
    {
        int selected = -1;
        float least = float.PositiveInfinity;
        for (int index = 0; index < hits.Count; index++)
        {
            Hit hit = hits[index];
            if (hit.Rigidbody || hit.OwnBody || !(hit.Distance < least)) continue;
            least = hit.Distance;
            selected = index;
        }
        return selected;
    }

    internal bool Closer(float candidate, float limit)
    {
        // Gap is infinite until the first acceptance; a candidate must be within limit and
        // strictly below the stored gap.
        if (!(candidate <= limit) || !(candidate < Gap)) return false;
        any = true;
        gap = candidate;
        return true;
    }

    internal readonly struct Hit
    {
        internal Hit(float distance, bool rigidbody, bool ownBody)
        { Distance = distance; Rigidbody = rigidbody; OwnBody = ownBody; }

        internal float Distance { get; }
        internal bool Rigidbody { get; }
        internal bool OwnBody { get; }
    }
}
