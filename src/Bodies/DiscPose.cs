/*
 * Carries a pose target, axis and reference with a private flag. MayRetain keeps the pose only
 * when that flag is set and the refusal is geometric, a missing route, or rigid or kinematic
 * support. FeetContinuous is an independent static chord test between two feet.
 */
using System;
namespace Volund.Bodies;

using System.Numerics;
using Volund.Contracts;

/// <summary>
/// The target the body seeks, the axis the prepared pose secures, and whether the
/// original answer could have held them.
/// </summary>
internal readonly struct DiscPose
{
    internal readonly Vector3 Target;
    internal readonly Vector3 Axis;
    internal readonly Vector3 Reference;
    private readonly bool mayHold;

    internal DiscPose(Vector3 target, Vector3 axis, Vector3 reference, bool mayHold)
    {
        Target = target;
        Axis = axis;
        Reference = reference;
        this.mayHold = mayHold;
    }

    /// <summary>Whether the pose may be retained despite <paramref name="reason"/>.</summary>
    internal bool MayRetain(SurfaceRefusal reason) => mayHold && reason switch
    {
        SurfaceRefusal.Geometric or SurfaceRefusal.MissingRoute
            or SurfaceRefusal.RigidOwnerSupport or SurfaceRefusal.KinematicSupport => true,
        _ => false,
    };

    /// <summary>
    /// Whether two feet stay continuous along their measured chord given their supporting normals.
    /// </summary>
    internal static bool FeetContinuous(Vector3 fromFoot, Vector3 fromNormal,
        Vector3 toFoot, Vector3 toNormal, in FittedFootprintSettings settings)
    {
        // If both chord components along the normals are within Skin, the feet are continuous. If
        // both exceed Skin, or the chord is longer than two radii, they are not. Otherwise the
        // chord must lie within Skin of the plane perpendicular to the summed normals.
        Vector3 delta = toFoot - fromFoot;
        float depth = MathF.Abs(Vector3.Dot(delta, fromNormal));
        float exit = MathF.Abs(Vector3.Dot(delta, toNormal));
        if (Math.Max(depth, exit) <= settings.Skin) return true; // both seated in the ground
        if (Math.Min(depth, exit) > settings.Skin || (delta.LengthSquared() > 4.0f
            * settings.Radius * settings.Radius)) return false;
        Vector3 step = fromNormal + toNormal;
        return MathF.Abs(Vector3.Dot(delta, step)) <= settings.Skin * step.Length();
    }
}
