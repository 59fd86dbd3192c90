/*
 * Surface contracts: refusal reasons and results of footprint sampling, the settings of fitted
 * disc sampling and its per-ray readings, the walk command recorded with each rest, and the
 * interfaces FixedSurface, FixedSurface.Footprint and its standing routes implement.
 * Portable members use System.Numerics vectors; contact members keep the host's own types.
 */
using System;
using Vector3 = System.Numerics.Vector3;
using Vector2 = System.Numerics.Vector2;
using UnityVector3 = UnityEngine.Vector3;

namespace Volund.Contracts;

/// <summary>Why a surface sample, route or contact was refused; None when it was not.</summary>
public enum SurfaceRefusal
{
    None,
    AdmissibilityCap,
    AimTooFar,
    AmbiguousHit,
    AreaRoute,
    BlockedCapsule,
    BodyNotClear,
    CapsuleMoved,
    CapsuleNotClear,
    CenterMoved,
    ClearanceBlocked,
    DestinationObstacle,
    DiscreteDisplay,
    DisplayNotClear,
    DisplayedPose,
    DynamicSurface,
    ExcessiveFaceTurn,
    ExcessiveSweep,
    FeetDisagree,
    FirstLadderRung,
    Geometric,
    HighLadderRung,
    IndeterminateSurface,
    IneligibleHit,
    InvalidGeometry,
    InvalidTick,
    KinematicSupport,
    LandingOccupied,
    LandingOutOfReach,
    LandingRung,
    LeftFootMissing,
    Liquid,
    LiquidSurface,
    LocomotorObstacle,
    MissedGround,
    MissingRoute,
    MissingSurfaceHit,
    MoveBlocked,
    NextCapsule,
    NoFooting,
    NoGround,
    NoLanding,
    NoLandingGround,
    NoLeftGround,
    NoOutwardDirection,
    NoRightGround,
    NoSideGround,
    NoSurface,
    NoWalkableGround,
    NonWalkableAhead,
    NonWalkableSide,
    OccupiedByCharacter,
    OutOfReach,
    PoorlyFittedFootprint,
    ReachTruncated,
    RightFootMissing,
    RigidOwnerSupport,
    RouteStep,
    SeparatedSupport,
    Stale,
    StepOffPlane,
    StepTooTall,
    SubjectNotFollowed,
    SupportChanged,
    SurfaceChanged,
    SurfaceJumped,
    SurfaceMismatch,
    SurfaceTorn,
    SweepBlocked,
    TurnSweep,
    TurnTooSharp,
    TurnTooStrong,
    Unavailable,
    UnevenFeet,
    Untracked,
    UnwalkableSurface,
    WalkOnObstacle,
    WalkOnPath,
    WalkTooSteep,
}

/// <summary>Outcome of one footprint sample.</summary>
public enum SurfaceResult
{
    /// <summary>Refused because the request or the capsule's clearance is blocked.</summary>
    Blocked,
    /// <summary>Measured; the outputs hold the new pose.</summary>
    Sampled,
    Accepted,
    Rejected,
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
    SurfaceRefusal LastRefusal { get; }
}

/// <summary>A validated, uncommitted landing that the caller measures and steps toward.</summary>
public interface IStandingRoute : ISurfaceDiagnostics
{
    Vector3 Destination { get; }
    float CrossingHeight { get; }
    bool Measure(out Vector3 center, out bool grounded);
    bool ClearStep(Vector3 displacement);
}

/// <summary>Fitted disc sampling.</summary>
public interface IFittedFootprint
{
    SurfaceResult SampleFitted(Vector3 travel, in FittedFootprintSettings settings, float seconds,
        out Vector3 feet, out Vector3 normal, out float separation);
}

/// <summary>Per-ray diagnostics of the last fitted sample.</summary>
public interface IFittedRayDiagnostics
{
    ReadOnlySpan<DiscRayReading> Rays { get; }
    int RaysHit { get; }
    float LargestResidual { get; }
    float WorstRayDegrees { get; }
}

/// <summary>Plane diagnostics of the last fitted sample.</summary>
public interface IFittedSurfaceDiagnostics
{
    bool HasMeasuredPlane { get; }
    SurfaceRefusal FitRefusal { get; }
    Vector3 DisplayNormal { get; }
}

/// <summary>Walk-on ground found ahead by a moving fitted sample.</summary>
public interface IFittedWalkOnFootprint
{
    bool WalkableAhead { get; }
    IStandingRoute FindWalkOnAhead(float skin);
}

/// <summary>Retracing toward recorded rests.</summary>
public interface IFittedRestTrail
{
    Vector3 Retrace(Vector3 proposedTravel, in FittedFootprintSettings settings);
    void ClearTrail();
}

/// <summary>Walk commands recorded with rests, and the way back along them.</summary>
public interface ICommandedRestTrail
{
    RestWalkCommand LastWalk { get; }
    void RecordWalk(RestWalkCommand command);
    bool TryReturn(in FittedFootprintSettings settings, out Vector3 travel);
    void CancelReturn();
}

/// <summary>The capsule center of the last proven pose.</summary>
public interface ICheckedCapsuleCenter
{
    Vector3 CheckedCenter { get; }
}

/// <summary>Three-ray footprint sampling.</summary>
public interface ISurfaceFootprint
{
    SurfaceResult Sample(Vector3 travel, Vector3 heading, float reach, float width, float skin,
        out Vector3 feet, out Vector3 normal, out float separation);
}

/// <summary>Walk-on routes from the last sample's contact.</summary>
public interface IWalkableFootprint
{
    bool LandingOccupied { get; }
    IStandingRoute FindWalkOnRoute(float skin);
}

/// <summary>Standing routes outward from the checked surface.</summary>
public interface IStandingFootprint
{
    IStandingRoute FindStandingRoute(float reach, float skin);
}

/// <summary>Angles and offsets of the last sample, in degrees and metres.</summary>
public interface ISurfaceAngles
{
    float FaceDegrees { get; }
    float LimitDegrees { get; }
    float LeftOffset { get; }
    float RightOffset { get; }
    float BootDegrees { get; }
    float SweepLimitDegrees { get; }
    float WalkableNormalY { get; }
}

/// <summary>A body held against a fixed world surface.</summary>
public interface IFixedContact
{
    bool SupportsBody { get; }
    /// <summary>Network identity of the surface; default for terrain.</summary>
    ZDOID Id { get; }
    UnityVector3 Point { get; }
    UnityVector3 Normal { get; }
    UnityVector3 LocalPoint { get; }
    UnityVector3 LocalNormal { get; }
    UnityVector3 BodyPoint { get; }
}

/// <summary>Rechecking a held contact and clearing steps along it.</summary>
public interface IFixedGroundContact
{
    bool TryError(out Vector3 displacement);
    bool Clear(Vector3 step);
}
