/*
 * Surface contracts: refusal reasons and results of footprint sampling, the settings of fitted
 * disc sampling and its per-ray readings, the walk command recorded with each rest, and the
 * interfaces FixedSurface, FixedSurface.Footprint and its standing routes implement.
 * Portable members use System.Numerics vectors.
 */
using Vector2 = System.Numerics.Vector2;

namespace Volund.Contracts;

/// <summary>Why a surface sample, route or contact was refused; None when it was not.</summary>
public enum SurfaceRefusal
{
    None,
    AdmissibilityCap,
    AmbiguousHit,
    AreaRoute,
    BlockedCapsule,
    CapsuleMoved,
    ClearanceBlocked,
    DiscreteDisplay,
    DisplayedPose,
    ExcessiveFaceTurn,
    ExcessiveSweep,
    FirstLadderRung,
    Geometric,
    HighLadderRung,
    IneligibleHit,
    InvalidTick,
    KinematicSupport,
    LandingOutOfReach,
    LandingRung,
    Liquid,
    MissedGround,
    MissingRoute,
    MissingSurfaceHit,
    MoveBlocked,
    NextCapsule,
    NoFooting,
    NoGround,
    NoLandingGround,
    NoLeftGround,
    NoOutwardDirection,
    NoRightGround,
    NoSideGround,
    NoWalkableGround,
    NonWalkableAhead,
    NonWalkableSide,
    OccupiedByCharacter,
    OutOfReach,
    PoorlyFittedFootprint,
    RigidOwnerSupport,
    RouteStep,
    Stale,
    StepTooTall,
    SurfaceJumped,
    SurfaceMismatch,
    SurfaceTorn,
    SweepBlocked,
    TurnSweep,
    TurnTooSharp,
    Unavailable,
    UnevenFeet,
    Untracked,
    UnwalkableSurface,
    WalkOnPath,
}

/// <summary>Outcome of one footprint sample.</summary>
public enum SurfaceResult
{
    /// <summary>Refused because the request or the capsule's clearance is blocked.</summary>
    Blocked,
    /// <summary>Measured; the outputs hold the new pose.</summary>
    Sampled,
    /// <summary>Refused; the footprint's LastRefusal says why.</summary>
    Unavailable,
}

/// <summary>
/// Settings of fitted disc sampling, supplied by the caller. DiscFooting.Valid states the accepted
/// ranges (5 to 9 rays, positive radius and residual, reach above skin, and so on).
/// </summary>
public struct FittedFootprintSettings
{
    /// <summary>Radius of the ray disc.</summary>
    public float Radius;
    /// <summary>Contact skin and position tolerance.</summary>
    public float Skin;
    /// <summary>Length of each ray.</summary>
    public float Reach;
    /// <summary>Number of rays, centre included.</summary>
    public int RayCount;
    /// <summary>Largest angle between a ray's normal and the fitted plane.</summary>
    public float RayDegrees;
    /// <summary>Stride of one retrace step toward an earlier rest.</summary>
    public float RetraceStride;
    /// <summary>Largest distance of a ray hit from the fitted plane.</summary>
    public float MaxResidual;
    public float DisplayDegreesPerSecond;
    public float DisplayDegreesPerMetre;
    public float MaxDisplayLagDegrees;
    /// <summary>Whether walkable ground beside the face may stand in for one ray.</summary>
    public bool AllowAdjacentGround;
}

/// <summary>Where a disc ray sits relative to the disc centre.</summary>
public enum DiscRayPosition { Centre, Middle, Leading, Trailing }

/// <summary>One ray of the last fitted sample.</summary>
public readonly struct DiscRayReading
{
    public DiscRayReading(DiscRayPosition position, bool leading, SurfaceRefusal reason,
        float planeOffset, float degrees)
    {
        Position = position;
        Leading = leading;
        Reason = reason;
        PlaneOffset = planeOffset;
        Degrees = degrees;
    }

    public DiscRayPosition Position { get; }
    /// <summary>Whether the ray lies ahead of travel.</summary>
    public bool Leading { get; }
    /// <summary>Why this ray found no ground; None for a hit.</summary>
    public SurfaceRefusal Reason { get; }
    /// <summary>Distance of the hit from the fitted plane; NaN before the fit.</summary>
    public float PlaneOffset { get; }
    /// <summary>Angle of the hit normal from the fitted normal; NaN before the fit.</summary>
    public float Degrees { get; }
}

/// <summary>The walk input in force when a rest was recorded; default axes mean "no new command".</summary>
public readonly struct RestWalkCommand
{
    public RestWalkCommand(Vector2 axes) { Axes = axes; }

    public Vector2 Axes { get; }
}

/// <summary>Reports the last refusal.</summary>
public interface ISurfaceDiagnostics
{
}

/// <summary>A validated, uncommitted landing that the caller measures and steps toward.</summary>
public interface IStandingRoute : ISurfaceDiagnostics
{
}

/// <summary>Fitted disc sampling.</summary>
public interface IFittedFootprint
{
}

/// <summary>Per-ray diagnostics of the last fitted sample.</summary>
public interface IFittedRayDiagnostics
{
}

/// <summary>Plane diagnostics of the last fitted sample.</summary>
public interface IFittedSurfaceDiagnostics
{
}

/// <summary>Walk-on ground found ahead by a moving fitted sample.</summary>
public interface IFittedWalkOnFootprint
{
}

/// <summary>Retracing toward recorded rests.</summary>
public interface IFittedRestTrail
{
}

/// <summary>Walk commands recorded with rests, and the way back along them.</summary>
public interface ICommandedRestTrail
{
}

/// <summary>The capsule center of the last proven pose.</summary>
public interface ICheckedCapsuleCenter
{
}

/// <summary>Three-ray footprint sampling.</summary>
public interface ISurfaceFootprint
{
}

/// <summary>Walk-on routes from the last sample's contact.</summary>
public interface IWalkableFootprint
{
}

/// <summary>Standing routes outward from the checked surface.</summary>
public interface IStandingFootprint
{
}

/// <summary>Angles and offsets of the last sample, in degrees and metres.</summary>
public interface ISurfaceAngles
{
}

/// <summary>A body held against a fixed world surface.</summary>
public interface IFixedContact
{
}

/// <summary>Rechecking a held contact and clearing steps along it.</summary>
public interface IFixedGroundContact
{
}
