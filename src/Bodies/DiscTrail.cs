/*
 * Records where a body came to rest in a 24-slot ring, each rest paired with the walk command in
 * force, and turns those rests into travel back along the walked path. Save is the only writer. It
 * appends the previous rest after each real move, cuts the trail when the body steps onto a
 * recorded place, clears it on a jump, and trims it so the summed way back stays within 0.6.
 * TryReturn and Retrace aim at the youngest rest. Beyond two strides they switch to a
 * stride-limited approach whose destination persists until Save, ConsumeReached, CancelReturn or a
 * turned input drops it.
 */
using System;
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

/// <summary>A fixed-capacity stationary-rest trail and timeless constant-rate return authority.</summary>
internal sealed class DiscTrail
{
    /// <summary>
    /// Limit on the summed way back from the current center through the rests, and also the
    /// single-move length above which Save treats a move as a jump and clears the trail.
    /// </summary>
    private const float TrailLength = 0.6f;
    /// <summary>
    /// Distance at or below which two places count as the same place.
    /// </summary>
    private const float Coincident = 0.001f;
    /// <summary>
    /// Ring of rests: next is the slot written next, count is how many entries are valid, and age 1
    /// is the youngest.
    /// </summary>
    private readonly DiscRest[] rests = new DiscRest[24];
    private readonly RestWalkCommand[] commands = new RestWalkCommand[24];
    private int next;
    private int count;
    /// <summary>
    /// Save reads this and resets it to default on every call, including calls that record nothing.
    /// </summary>
    internal RestWalkCommand Pending;
    internal RestWalkCommand LastWalk => count == 0 ? default : commands[Index(1)];
    /// <summary>
    /// While Proven, this overrides the youngest rest in TryReturn and Retrace and wins ties in
    /// Closest.
    /// </summary>
    private DiscRest destination;
    /// <summary>
    /// Heading the Retrace approach began with; later input must still back along it for the
    /// approach to continue.
    /// </summary>
    private Vector3 approachHeading;
    /// <summary>
    /// Center that Approach predicted after its stride; Save drops the destination once the body
    /// ends more than Skin away from it.
    /// </summary>
    private Vector3 expectedCenter;

    /// <summary>
    /// Only the counters and the destination are reset; old array entries stay but fall outside
    /// count and are never read.
    /// </summary>
    internal void Clear()
    {
        next = 0;
        count = 0;
        destination = default;
        Pending = default;
    }

    internal void CancelReturn() => destination = default;
    /// <summary>
    /// Adding the length keeps the operand non-negative for ages up to 24, e.g. next 2 and age 3
    /// give slot 23.
    /// </summary>
    private int Index(int age) => (next - age + rests.Length) % rests.Length;

    /// <summary>
    /// Scans youngest first. A candidate needs a distance below currentDistance and at most Skin,
    /// and after the first pick only a strictly smaller distance replaces it, so the younger of
    /// equal rests wins. Example: Skin 0.05, currentDistance 0.2, two rests at 0.03: the younger is
    /// kept.
    /// </summary>
    internal bool Closest(Vector3 target, Vector3 extents, in FittedFootprintSettings s,
        float currentDistance, out DiscRest result)
    {
        result = default;
        // Only places unmistakably closer than where the body is may take over.
        float limit = Math.Min(s.Skin, currentDistance);
        for (int age = 1; age <= count; age++)
        {
            DiscRest candidate = rests[Index(age)];
            float d = candidate.DistanceTo(target, extents, s);
            if (d >= currentDistance || d > limit) continue;
            if (result.Proven && d == limit) continue;
            limit = d;
            result = candidate;
        }
        // The approach destination is rest evidence too: a fresh input turn may retarget
        // the return toward it, but a worse stationary rest never overrides it.
        if (destination.Proven)
        {
            float d = destination.DistanceTo(target, extents, s);
            if (d <= limit && d < currentDistance) result = destination;
        }
        return result.Proven;
    }

    /// <summary>
    /// Picks the rest whose axis passes nearest the target, measured perpendicular to that axis and
    /// required to be below Skin, with the along-axis offset capped by Radius or the
    /// current-to-target distance. Strict comparison keeps the youngest on ties.
    /// </summary>
    internal bool ReturnAxis(in DiscRest current, Vector3 target, Vector3 extents,
        in FittedFootprintSettings s, out DiscRest previous)
    {
        previous = default;
        float distance = s.Skin;
        float alongLimit = Math.Min(s.Radius, Vector3.Distance(current.Center, target));
        for (int age = 1; age <= count; age++)
        {
            DiscRest candidate = rests[Index(age)];
            if (candidate.DistanceTo(candidate.Center, extents, s) > s.Skin) continue;
            Vector3 d = target - candidate.Center;
            float along = Vector3.Dot(d, candidate.Axis);
            if (Math.Abs(along) > alongLimit) continue;
            float lateralDistance = (d - along * candidate.Axis).Length();
            Vector3 side = current.Center - candidate.Center;
            if (Vector3.Dot(current.Normal - candidate.Normal, current.Foot - candidate.Foot) < 0.0f) continue;
            side -= Vector3.Dot(side, candidate.Axis) * candidate.Axis;
            // A rest is skipped when its axis passes within Skin of the current center.
            if (side.LengthSquared() <= s.Skin * s.Skin) continue;
            if (lateralDistance >= distance) continue;
            distance = lateralDistance;
            previous = candidate;
        }
        return previous.Proven;
    }

    /// <summary>
    /// Order matters: Pending is taken first, the destination is tested against the new center, the
    /// jump test may clear everything, a revisit cuts the trail, and only then is previous appended
    /// and trimmed.
    /// </summary>
    internal void Save(in DiscRest previous, in DiscRest current, Vector3 extents,
        in FittedFootprintSettings s)
    {
        RestWalkCommand command = Pending;
        Pending = default; // only the body's own closing measurement may witness a turn
        float moved = Vector3.Distance(previous.Center, current.Center);
        if (!previous.Proven || moved <= Coincident) return;
        if (destination.Proven)
        {
            if (Vector3.Distance(current.Center, expectedCenter) > s.Skin
                || Vector3.Distance(current.Center, destination.Center) <= Coincident)
                destination = default; // diverged, or came to rest: turns apply from here
        }
        if (moved > TrailLength) { Clear(); return; } // a return jump, not a walked step
        // A current center that coincides with a recorded rest drops that rest and every younger
        // one and records nothing. Example: count 5 with a match at age 3 leaves count 2, with
        // next at the matched slot.
        for (int age = 1; age <= count; age++)
        {
            int index = Index(age);
            if (!(rests[index].DistanceTo(current.Center, extents, s) > Coincident))
            {
                next = index; // rewalking a footprint becomes the youngest rather than a loop
                count -= age;
                return;
            }
        }
        if (count > 0 && rests[Index(1)].DistanceTo(previous.Center, extents, s) < Coincident)
            return; // the same counted place, not a second left step
        // A Pending with default axes repeats the youngest rest's command.
        commands[next] = command.Axes == default ? LastWalk : command;
        rests[next] = previous;
        next = (next + 1) % rests.Length;
        count = Math.Min(count + 1, rests.Length);
        // Example: current to age 1 is 0.25, age 1 to age 2 is 0.25, and age 2 to age 3 is 0.2;
        // the sum reaches 0.7 at age 3, so count becomes 2.
        float length = 0.0f;
        Vector3 from = current.Center;
        for (int age = 1; age <= count; age++) // a step survives while the way back stays within the trail length
        {
            Vector3 center = rests[Index(age)].Center;
            length += Vector3.Distance(center, from);
            if (length > TrailLength) { count = age - 1; return; }
            from = center;
        }
    }

    /// <summary>Forward and unambiguous, in the body heading's surface-tangent plane.</summary>
    private static bool BackInput(Vector3 wanted, Vector3 heading, Vector3 normal)
    {
        // For a unit normal and in-plane input, component tracks the cosine and cross the signed
        // sine of the angle, so the test passes within 45 degrees. Example: (1,0,1) against
        // (1,0,0) gives 1 and 1 and passes through the tolerance.
        Vector3 forward = heading - normal * Vector3.Dot(heading, normal);
        float component = Vector3.Dot(wanted, forward);
        float cross = Vector3.Dot(Vector3.Cross(wanted, forward), normal);
        return component > 0.0f && Math.Abs(cross) <= component * 1.00001f;
    }

    /// <summary>
    /// Example: a destination 1.0 away with stride 0.25 yields a 0.25 step; one 0.1 away yields the
    /// full 0.1.
    /// </summary>
    private Vector3 Approach(Vector3 from, float stride)
    {
        Vector3 direction = destination.Center - from;
        float length = direction.Length();
        Vector3 travel = length > stride ? direction * (stride / length) : direction;
        expectedCenter = from + travel;
        return travel;
    }

    /// <summary>
    /// Rest that the body measured standing on closes an approach; coincident rests
    /// behind it merely carried the same heading.
    /// </summary>
    internal void ConsumeReached(Vector3 from, Vector3 extents, in FittedFootprintSettings s)
    {
        // Reaching the destination clears it; youngest rests coinciding with from are popped only
        // while no destination remains.
        if (destination.Proven && destination.DistanceTo(from, extents, s) <= Coincident)
            destination = default;
        while (!destination.Proven && count > 0 && rests[Index(1)].DistanceTo(from, extents, s) <= Coincident)
        {
            next = Index(1);
            count--;
        }
    }

    /// <summary>Retrace toward the youngest recorded rest, one stride at a time.</summary>
    internal bool TryReturn(in DiscRest current, Vector3 from, Vector3 extents,
        in FittedFootprintSettings s, out Vector3 travel)
    {
        travel = default;
        // Fails with an empty trail or once the body has left its current rest by more than Skin.
        if (count == 0 || current.DistanceTo(from, extents, s) > s.Skin) return false;
        DiscRest candidate = destination.Proven ? destination : rests[Index(1)];
        if (candidate.DistanceTo(candidate.Center, extents, s) > s.Skin) return false;
        travel = candidate.Center - from;
        // Example with stride 0.1: a rest 0.15 away comes back as the full vector, while one 0.3
        // away is stored as the destination and yields 0.1; zero travel returns false.
        if (s.RetraceStride > 0.0f && (destination.Proven || travel.Length() > 2.0f * s.RetraceStride))
        {
            destination = candidate;
            travel = Approach(from, s.RetraceStride);
        }
        return travel != default;
    }

    /// <summary>
    /// Backing up along a recorded walk retraces the recorded rests, not the keys.
    /// </summary>
    internal Vector3 Retrace(in DiscRest current, Vector3 from, Vector3 extents,
        Vector3 proposed, in FittedFootprintSettings s)
    {
        if (proposed == default || count == 0 || current.DistanceTo(from, extents, s) > s.Skin)
            return proposed;
        // Only the tangent part of the input is compared; almost purely normal input is returned
        // as proposed.
        Vector3 wanted = proposed - current.Normal * Vector3.Dot(proposed, current.Normal);
        if (wanted.LengthSquared() <= 1e-12f * proposed.LengthSquared()) return proposed;
        if (destination.Proven)
        {
            // The approach continues only while the input still backs along the heading it was proven with.
            if (s.RetraceStride > 0.0f && destination.DistanceTo(destination.Center, extents, s) <= s.Skin
                && BackInput(wanted, approachHeading, current.Normal)) return Approach(from, s.RetraceStride);
            // The input turned away, so the approach ends and the trail is scanned afresh.
            destination = default;
        }
        // Walks chords from the current center toward older rests, skipping chords whose tangent
        // part is under a tenth of their length. The first real chord decides: input backing along
        // it aims at the youngest rest, otherwise the input passes through.
        Vector3 previous = current.Center;
        for (int age = 1; age <= count; age++)
        {
            DiscRest recorded = rests[Index(age)];
            if (recorded.DistanceTo(recorded.Center, extents, s) > s.Skin) break;
            Vector3 chord = recorded.Center - previous;
            Vector3 heading = chord - recorded.Normal * Vector3.Dot(chord, recorded.Normal);
            if (heading.LengthSquared() > 0.01f * chord.LengthSquared())
            {
                if (!BackInput(wanted, heading, current.Normal)) break;
                DiscRest end = rests[Index(1)];
                Vector3 distance = end.Center - from;
                if (!(s.RetraceStride > 0.0f) || distance.Length() <= 2.0f * s.RetraceStride)
                    return distance;
                destination = end;
                approachHeading = heading;
                return Approach(from, s.RetraceStride);
            }
            previous = recorded.Center;
        }
        return proposed;
    }
}

/// <summary>
/// A resting pose along with the settings it was proven under. The default value has a zero normal
/// and counts as unproven.
/// </summary>
internal readonly struct DiscRest
{
    internal readonly Vector3 Center;
    internal readonly Vector3 Axis;
    internal readonly Vector3 Foot;
    internal readonly Vector3 Normal;
    private readonly Vector3 extents;
    private readonly FittedFootprintSettings settings;

    internal DiscRest(Vector3 center, Vector3 extents, Vector3 axis,
        Vector3 foot, Vector3 normal, in FittedFootprintSettings settings)
    {
        Center = center;
        this.extents = extents;
        Axis = axis;
        Foot = foot;
        Normal = normal;
        this.settings = settings;
    }

    internal bool Proven
    {
        get { return Normal != default; }
    }

    /// <summary>
    /// Adds the centre distance to the extents difference. An unproven rest, or one with other disc
    /// settings, is infinitely far, so it never passes a finite limit.
    /// </summary>
    internal float DistanceTo(Vector3 center, Vector3 size,
        in FittedFootprintSettings s)
    {
        return Proven && DiscFooting.SameDisc(in settings, in s) ?
            Vector3.Distance(Center, center) +
            Vector3.Distance(extents, size) : float.PositiveInfinity;
    }

    internal DiscPose At(Vector3 center, Vector3 capsuleExtents,
        Vector3 travel, Vector3 initialNormal,
        in FittedFootprintSettings s, DiscTrail trail)
    {
        Vector3 target = center + travel;
        float distance = DistanceTo(target, capsuleExtents, in s);
        Vector3 reference = Proven ? Normal : initialNormal;
        DiscRest rest;
        if (trail.Closest(target, capsuleExtents, in s, distance,
            out rest) ||
            (distance > s.Skin &&
            trail.ReturnAxis(in this, target, capsuleExtents, in s, out rest)))
        {
            return new DiscPose(target, rest.Axis, reference, false);
        }
        // A pose may hold only when it rests within Skin and has zero travel. Poses taken from the
        // trail never hold.
        bool resting = distance <= s.Skin;
        return new DiscPose(target, resting ? Axis : reference, reference,
            resting && travel == default);
    }
}
