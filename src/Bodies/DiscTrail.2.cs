/*
 * Remembers the centres a disc footprint recently rested on, so that input backing along that path
 * can be steered onto the same rests. Save pushes each previous rest into a 24-slot ring, cuts it
 * back when a stored rest is revisited, and trims it to 0.6 of path length. TryReturn and Retrace
 * aim travel at the newest rest, or at a destination approached in RetraceStride steps whose
 * landing Save checks. ConsumeReached pops rests once they are reached.
 */
using System;
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

internal readonly struct DiscPose
{
    internal readonly Vector3 Target;
    internal readonly Vector3 Axis;
    internal readonly Vector3 Reference;
    private readonly bool mayHold;

    internal DiscPose(Vector3 target, Vector3 axis, Vector3 reference,
        bool mayHold)
    {
        Target = target;
        Axis = axis;
        Reference = reference;
        this.mayHold = mayHold;
    }

    /// <summary>
    /// Only the four fit refusals may be kept, and only for a pose made with mayHold.
    /// </summary>
    internal bool MayRetain(SurfaceRefusal reason)
    {
        return mayHold && reason is SurfaceRefusal.MissingSurfaceHit or
            SurfaceRefusal.TurnTooSharp or
            SurfaceRefusal.SurfaceJumped or
            SurfaceRefusal.SurfaceTorn;
    }

    /// <summary>
    /// The feet join when the move stays within Skin along both normals. If it does along only one
    /// normal, the move must be at most twice Radius long and within Skin along the normalised sum
    /// of the normals.
    /// </summary>
    internal static bool FeetContinuous(Vector3 fromFoot,
        Vector3 fromNormal, Vector3 toFoot, Vector3 toNormal,
        in FittedFootprintSettings settings)
    {
        Vector3 move = toFoot - fromFoot;
        float old = MathF.Abs(Vector3.Dot(move, fromNormal));
        float next = MathF.Abs(Vector3.Dot(move, toNormal));
        if (Math.Max(old, next) <= settings.Skin)
            return true;
        if (Math.Min(old, next) > settings.Skin ||
            move.LengthSquared() > 4f * settings.Radius * settings.Radius)
            return false;
        Vector3 allowed = fromNormal + toNormal;
        return MathF.Abs(Vector3.Dot(move, allowed)) <=
            settings.Skin * allowed.Length();
    }
}

internal sealed class DiscTrail
{
    private const float TrailLength = 0.6f;
    private const float Coincident = 0.001f;

    private readonly DiscRest[] rests = new DiscRest[24];
    private readonly RestWalkCommand[] commands = new RestWalkCommand[24];
    private int next;
    private int count;
    internal RestWalkCommand Pending;
    private DiscRest destination;
    private Vector3 approachHeading;
    private Vector3 expectedCenter;

    internal RestWalkCommand LastWalk
    {
        get { return count == 0 ? default : commands[Index(1)]; }
    }

    internal void Clear()
    {
        next = count = 0;
        destination = default;
        Pending = default;
    }

    internal void CancelReturn()
    {
        destination = default;
    }

    /// <summary>
    /// Age 1 is the newest rest. Adding the length keeps the modulo non-negative.
    /// </summary>
    private int Index(int age)
    {
        return (next - age + rests.Length) % rests.Length;
    }

    /// <summary>
    /// Walks rests newest first and keeps the nearest one that is under currentDistance and at most
    /// Skin away. Equal distances keep the newer rest. The destination then wins whenever it is at
    /// least as near as the kept rest.
    /// </summary>
    internal bool Closest(Vector3 target, Vector3 extents,
        in FittedFootprintSettings s, float currentDistance, out DiscRest result)
    {
        result = default;
        float limit = Math.Min(s.Skin, currentDistance);
        for (int age = 1; age <= count; age++)
        {
            DiscRest rest = rests[Index(age)];
            float distance = rest.DistanceTo(target, extents, in s);
            if (distance >= currentDistance || distance > limit)
                continue;
            if (!result.Proven || distance != limit)
            {
                limit = distance;
                result = rest;
            }
        }
        if (destination.Proven)
        {
            float distance = destination.DistanceTo(target, extents, in s);
            if (distance <= limit && distance < currentDistance)
                result = destination;
        }
        return result.Proven;
    }

    /// <summary>
    /// Among rests that check out at their own centre and have the target within radius along their
    /// axis, this picks the one whose axis line passes nearest the target sideways, under Skin. A
    /// rest is skipped when current sits within Skin of that line, or when the normal change and
    /// foot change point against each other.
    /// </summary>
    internal bool ReturnAxis(in DiscRest current, Vector3 target,
        Vector3 extents, in FittedFootprintSettings s, out DiscRest previous)
    {
        previous = default;
        float nearest = s.Skin;
        float radius = Math.Min(s.Radius,
            Vector3.Distance(current.Center, target));
        for (int age = 1; age <= count; age++)
        {
            DiscRest rest = rests[Index(age)];
            if (rest.DistanceTo(rest.Center, extents, in s) > s.Skin)
                continue;
            Vector3 delta = target - rest.Center;
            float height = Vector3.Dot(delta, rest.Axis);
            if (MathF.Abs(height) > radius)
                continue;
            float side = (delta - height * rest.Axis).Length();
            Vector3 currentDelta = current.Center - rest.Center;
            if (Vector3.Dot(current.Normal - rest.Normal,
                current.Foot - rest.Foot) < 0f)
                continue;
            Vector3 currentSide = currentDelta -
                Vector3.Dot(currentDelta, rest.Axis) * rest.Axis;
            if (currentSide.LengthSquared() <= s.Skin * s.Skin ||
                side >= nearest)
                continue;
            nearest = side;
            previous = rest;
        }
        return previous.Proven;
    }

    internal void Save(in DiscRest previous, in DiscRest current,
        Vector3 extents, in FittedFootprintSettings s)
    {
        // Pending is consumed on every call, even when nothing gets stored.
        RestWalkCommand sourced = Pending;
        Pending = default;
        float distance = Vector3.Distance(previous.Center, current.Center);
        if (!previous.Proven || distance <= Coincident)
            return;
        if (destination.Proven &&
            (Vector3.Distance(current.Center, expectedCenter) >
            s.Skin || Vector3.Distance(current.Center,
            destination.Center) <= Coincident))
            destination = default;
        // A single move longer than the whole trail clears the trail, the destination and Pending.
        if (distance > TrailLength)
        {
            Clear();
            return;
        }
        // Arriving at a stored rest drops it and every newer rest, and next returns to its slot.
        // With count 5 and a match at age 3, count becomes 2.
        for (int age = 1; age <= count; age++)
        {
            int offset = Index(age);
            if (rests[offset].DistanceTo(current.Center,
                extents, in s) <= Coincident)
            {
                next = offset;
                count -= age;
                return;
            }
        }
        if (count > 0 && rests[Index(1)].DistanceTo(previous.Center,
            extents, in s) < Coincident)
            return;
        // LastWalk is read here, before next advances, so it repeats the newest stored command
        // whenever Pending carried no axes.
        commands[next] = sourced.Axes == default ? LastWalk : sourced;
        rests[next] = previous;
        next = (next + 1) % rests.Length;
        count = Math.Min(count + 1, rests.Length);
        // Path length runs from current through the rests, newest to oldest. The rest that pushes
        // it past TrailLength is dropped along with every older one. Legs of 0.3, 0.25 and 0.1
        // keep two rests.
        float travelled = 0f;
        Vector3 nearer = current.Center;
        for (int age = 1; age <= count; age++)
        {
            Vector3 farther = rests[Index(age)].Center;
            travelled += Vector3.Distance(farther, nearer);
            if (travelled > TrailLength)
            {
                count = age - 1;
                return;
            }
            nearer = farther;
        }
    }

    /// <summary>
    /// True when wanted has a positive part along heading laid into the surface, and a sideways
    /// part about normal no larger than that forward part.
    /// </summary>
    private static bool BackInput(Vector3 wanted, Vector3 heading,
        Vector3 normal)
    {
        Vector3 along = heading - normal * Vector3.Dot(heading, normal);
        float forward = Vector3.Dot(wanted, along);
        float side = Vector3.Dot(Vector3.Cross(wanted, along), normal);
        return forward > 0f && MathF.Abs(side) <= forward * 1.00001f;
    }

    /// <summary>
    /// With the destination 0.5 away and a stride of 0.2, the step is 0.2. Save drops the
    /// destination if the centre then lands more than Skin from expectedCenter.
    /// </summary>
    private Vector3 Approach(Vector3 from, float stride)
    {
        Vector3 full = destination.Center - from;
        float length = full.Length();
        Vector3 step = length > stride ? full * (stride / length) : full;
        expectedCenter = from + step;
        return step;
    }

    internal void ConsumeReached(Vector3 from, Vector3 extents,
        in FittedFootprintSettings s)
    {
        if (destination.Proven &&
            destination.DistanceTo(from, extents, in s) <= Coincident)
            destination = default;
        // While no destination is set, each newest rest already at from is popped.
        while (!destination.Proven && count > 0 &&
            rests[Index(1)].DistanceTo(from, extents, in s) <= Coincident)
        {
            next = Index(1);
            count--;
        }
    }

    internal bool TryReturn(in DiscRest current, Vector3 from,
        Vector3 extents, in FittedFootprintSettings s, out Vector3 travel)
    {
        travel = default;
        if (count == 0 ||
            current.DistanceTo(from, extents, in s) > s.Skin)
            return false;
        DiscRest nextRest = destination.Proven ? destination :
            rests[Index(1)];
        if (nextRest.DistanceTo(nextRest.Center, extents, in s) > s.Skin)
            return false;
        travel = nextRest.Center - from;
        // Rests beyond two strides, or an approach already under way, are reached in stride-length
        // steps. A RetraceStride of zero or less always moves straight to the rest.
        if (s.RetraceStride > 0f && (destination.Proven ||
            travel.Length() > 2f * s.RetraceStride))
        {
            destination = nextRest;
            travel = Approach(from, s.RetraceStride);
        }
        return travel != default;
    }

    internal Vector3 Retrace(in DiscRest current, Vector3 from,
        Vector3 extents, Vector3 proposed, in FittedFootprintSettings s)
    {
        if (proposed == default || count == 0 ||
            current.DistanceTo(from, extents, in s) > s.Skin)
            return proposed;
        Vector3 planar = proposed - current.Normal *
            Vector3.Dot(proposed, current.Normal);
        // Input almost entirely along the normal has no direction to compare, so it passes through
        // unchanged.
        if (planar.LengthSquared() <= 1e-12f * proposed.LengthSquared())
            return proposed;
        // An approach continues only while the input still points back along approachHeading.
        // Otherwise the approach is dropped and the trail is read afresh.
        if (destination.Proven)
        {
            if (s.RetraceStride > 0f && destination.DistanceTo(
                destination.Center, extents, in s) <= s.Skin &&
                BackInput(planar, approachHeading, current.Normal))
                return Approach(from, s.RetraceStride);
            destination = default;
        }

        // Only the first trail segment with an in-plane part of at least a tenth of its length
        // decides the outcome. A rest failing its own check ends the search. Either way, the
        // travel aims at the newest rest.
        Vector3 nearer = current.Center;
        for (int i = 1; i <= count; i++)
        {
            DiscRest farther = rests[Index(i)];
            if (farther.DistanceTo(farther.Center, extents, in s) > s.Skin)
                break;
            Vector3 delta = farther.Center - nearer;
            Vector3 heading = delta - farther.Normal *
                Vector3.Dot(delta, farther.Normal);
            if (heading.LengthSquared() <= 0.01f * delta.LengthSquared())
            {
                nearer = farther.Center;
                continue;
            }
            if (!BackInput(planar, heading, current.Normal))
                break;
            DiscRest nextRest = rests[Index(1)];
            Vector3 travel = nextRest.Center - from;
            if (s.RetraceStride <= 0f || travel.Length() <=
                2f * s.RetraceStride)
                return travel;
            destination = nextRest;
            approachHeading = heading;
            return Approach(from, s.RetraceStride);
        }
        return proposed;
    }
}
