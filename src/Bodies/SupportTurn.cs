/*
 * Checks a foot turn by probing ITurnProbe in stages and returning the first refusal. The straight
 * sole-to-head capsule is swept along the foot's travel, first at the padded radius and then
 * unpadded. The turn is then split at its midpoint into two halves whose capsules tilt from each
 * axis to the bisecting axis, with the radius widened for the rotation. TentState carries the
 * values both halves share.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Volund.Contracts;

namespace Volund.Bodies;

/// <summary>Conservative tent probe stages around a support turn.</summary>
internal static class SupportTurn
{
    internal static SurfaceRefusal Check<TProbe>(ref TProbe query,
        Vector3 foot, Vector3 nextFoot, Vector3 axis, Vector3 nextAxis,
        float soleHeight, float headHeight, float radius, float paddedRadius, float segmentAngle)
        where TProbe : struct, ITurnProbe
    {
        TentState<TProbe> state = default;
        Vector3 sole = foot + axis * soleHeight, head = foot + axis * headHeight;
        Vector3 travel = nextFoot - foot;
        SurfaceRefusal hit = query.Probe(sole, head, travel, paddedRadius, TurnPass.OtherRoots);
        if (hit != SurfaceRefusal.None) return hit;
        hit = query.Probe(sole, head, travel, radius, TurnPass.Unpadded);
        if (hit != SurfaceRefusal.None) return hit;
        Vector3 middle = foot + travel * 0.5f;
        Vector3 midAxis = Vector3.Normalize(axis + nextAxis);
        state.midHeight = (headHeight + soleHeight) * 0.5f;
        state.halfLength = (headHeight - soleHeight) * 0.5f;
        float half = segmentAngle * 0.5f;
        // Example: radius 0.3, midHeight 1, halfLength 0.5 and segmentAngle 0.2 give 0.3 +
        // 1·0.01/8 + 0.5·0.1/2 = 0.32625.
        state.envelope = radius + state.midHeight * half * half / 8.0f + state.halfLength * half / 2.0f;
        // Rotated reference-tent capsules: one per half.
        hit = ProbeHalf(ref query, foot, middle, axis, midAxis, TurnPass.FirstHalf, ref state);
        if (hit != SurfaceRefusal.None) return hit;
        return ProbeHalf(ref query, middle, nextFoot, midAxis, nextAxis, TurnPass.SecondHalf, ref state);
    }

    private static SurfaceRefusal ProbeHalf<TProbe>(ref TProbe probe,
        Vector3 start, Vector3 end, Vector3 first, Vector3 last, TurnPass pass, ref TentState<TProbe> state)
        where TProbe : struct, ITurnProbe
    {
        Vector3 mid = start + first * state.midHeight;
        // The capsule center's travel adds the midpoint's swing from the start axis to the end
        // axis.
        Vector3 travel = end - start + (last - first) * state.midHeight;
        Vector3 axis = Vector3.Normalize(first + last) * state.halfLength;
        return probe.Probe(mid - axis, mid + axis, travel, state.envelope, pass);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TentState<TProbe> where TProbe : struct, ITurnProbe
    {
        public float midHeight;
        public float halfLength;
        public float envelope;
    }
}
