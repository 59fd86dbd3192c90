/*
 * Geometry tests for fitting a foot onto ground. TerrainFacet is a plane through Point with Normal
 * over an X–Z rectangle, where the Vector2 Y components are world Z. Joins decides whether two
 * neighbouring facets meet along a shared edge and supplies the meeting point. SurfaceFit holds
 * stateless checks for refusal grouping, angle conversion, turn segmentation and slope allowances
 * for one or both feet.
 */
using System;
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

internal readonly struct TerrainFacet
{
    internal readonly Vector2 Min;
    internal readonly Vector2 Max;
    internal readonly Vector3 Point;
    internal readonly Vector3 Normal;
    internal TerrainFacet(Vector2 min, Vector2 max, Vector3 point, Vector3 normal)
    { Min = min; Max = max; Point = point; Normal = normal; }

    /// <summary>
    /// Solves the plane equation for Y at the X and Z of at; Normal.Y must be nonzero, which Joins
    /// checks before calling this.
    /// </summary>
    private float Height(Vector3 at) => Point.Y - ((at.X - Point.X) * Normal.X
        + (at.Z - Point.Z) * Normal.Z) / Normal.Y;

    /// <summary>
    /// Example with skin 0.05 and expected 1.0: heights 1.0 and 1.08 are each within 0.1 of
    /// expected, but they are 0.08 apart, so the edge is not clear.
    /// </summary>
    internal static bool EdgeClear(float leftHeight, float rightHeight, float expected, float skin)
        => MathF.Abs(leftHeight - expected) <= 2.0f * skin
            && MathF.Abs(rightHeight - expected) <= 2.0f * skin
            && MathF.Abs(leftHeight - rightHeight) <= skin;

    /// <summary>
    /// Whether two facets share an edge and meet there within <paramref name="skin"/>; the solved
    /// planes supply the shared edge point.
    /// </summary>
    internal bool Joins(TerrainFacet other, float skin, out Vector3 edgePoint)
    {
        edgePoint = default;
        if (!(Normal.Y > 0.0f) || !(other.Normal.Y > 0.0f) || !(skin > 0.0f)) return false;
        // Equal Z ranges make the facets neighbours along X, and equal X ranges make them
        // neighbours along Z; both or neither is rejected.
        bool eastEdge = Min.Y == other.Min.Y && Max.Y == other.Max.Y;
        bool northEdge = Min.X == other.Min.X && Max.X == other.Max.X;
        if (eastEdge == northEdge) return false;
        float first = eastEdge ? Min.X : Min.Y;
        float firstMax = eastEdge ? Max.X : Max.Y;
        float second = eastEdge ? other.Min.X : other.Min.Y;
        float secondMax = eastEdge ? other.Max.X : other.Max.Y;
        float low = Math.Max(first, second), high = Math.Min(firstMax, secondMax);
        // The ranges must touch or overlap by at most skin, and the edge taken at the middle of
        // that overlap must lie between the two facet points.
        if (high < low || high - low > skin) return false;
        float edge = (high + low) * 0.5f;
        float firstCenter = eastEdge ? Point.X : Point.Z;
        float secondCenter = eastEdge ? other.Point.X : other.Point.Z;
        if (edge < Math.Min(firstCenter, secondCenter) || edge > Math.Max(firstCenter, secondCenter)) return false;
        // Example: points at X 0.5 and 1.5 with the edge at 1 interpolate at 0.5. The mean height
        // is written to edgePoint even when the planes differ by more than skin.
        Vector3 corner = Vector3.Lerp(Point, other.Point,
            secondCenter == firstCenter ? 0.5f : (edge - firstCenter) / (secondCenter - firstCenter));
        float firstHeight = Height(corner), secondHeight = other.Height(corner);
        edgePoint = new Vector3(corner.X, (firstHeight + secondHeight) * 0.5f, corner.Z);
        return MathF.Abs(firstHeight - secondHeight) <= skin;
    }
}

/// <summary>The sole-fit checks over selected supports and segment offsets.</summary>
internal static class SurfaceFit
{
    private const int MaxTurnSegments = 32;
    private const float RadToDeg = 57.295776f;

    /// <summary>Refusals that demand the wider footprint reading.</summary>
    internal static bool Borderline(SurfaceRefusal reason) => reason is
        SurfaceRefusal.Geometric or SurfaceRefusal.NoGround or SurfaceRefusal.Untracked
        or SurfaceRefusal.AreaRoute or SurfaceRefusal.MissingRoute or SurfaceRefusal.AdmissibilityCap;

    /// <summary>
    /// Clamping keeps rounding beyond ±1 out of acos; a dot of 0.5 gives 60.
    /// </summary>
    internal static float Degrees(float dot) => MathF.Acos(Math.Clamp(dot, -1.0f, 1.0f)) * RadToDeg;

    /// <summary>
    /// Largest turn in degrees that TurnSegments still splits into at most 32 pieces, e.g. skin
    /// 0.01 and lever 0.5 give about 36.7.
    /// </summary>
    internal static float SweepLimit(float lever, float skin)
        => MaxTurnSegments * skin / lever * RadToDeg;

    internal static int TurnSegments(float radians, float lever, float skin)
    {
        // One segment per skin of arc at the lever, so 0.3 rad at lever 0.5 with skin 0.01 needs
        // 15. Negative, NaN or over-32 counts give 0, and a zero turn still gives 1.
        float required = radians * lever / skin;
        if (!(required >= 0.0f) || required > MaxTurnSegments) return 0;
        return Math.Max(1, (int)MathF.Ceiling(required));
    }

    /// <summary>
    /// Whether a support point at signed offset <paramref name="offset"/> fits within
    /// <paramref name="span"/> on a plane with foot-aligned normal <paramref name="dot"/>.
    /// </summary>
    internal static bool Fits(float offset, float dot, float span, float alignment, float skin)
    {
        // After this test the maximum equals dot. The allowance is skin plus span times the slope
        // tangent, e.g. dot 0.8, span 0.3 and skin 0.02 allow 0.245.
        if (!(dot >= alignment) || !(dot > 0.0f)) return false;
        float vertical = Math.Clamp(Math.Max(dot, alignment), 0.0f, 1.0f);
        return MathF.Abs(offset) <= skin + span * MathF.Sqrt(1.0f - vertical * vertical) / vertical;
    }

    /// <summary>
    /// Every measured neighbour normal must agree; <paramref name="others"/> being empty agrees.
    /// </summary>
    internal static bool Neighbours(Vector3 normal, ReadOnlySpan<Vector3> others, float alignment)
    { foreach (Vector3 other in others) if (!(Vector3.Dot(normal, other) >= alignment)) return false; return true; }

    /// <summary>
    /// Both feet must fit, and the normals between them must agree.
    /// </summary>
    internal static bool BothFeet(float leftOffset, float leftDot, float rightOffset, float rightDot,
        float between, float span, float alignment, float skin)
        => between >= alignment
            && Fits(leftOffset, leftDot, span, alignment, skin)
            && Fits(rightOffset, rightDot, span, alignment, skin);
}
