/*
 * Portable motion contracts. A driver in another assembly can register a Step that reads a Frame
 * and returns a Command; these types use System.Numerics vectors only, and StepCallback converts
 * them to and from MotionFrame / MotionCommand. StartResult, StartState and Refusal report the
 * outcome of a motion start request.
 */
using System;
using System.Numerics;

namespace Volund.Contracts;

/// <summary>One portable motion step: reads the measured frame, returns this cycle's command.</summary>
public delegate Command Step(ref Frame frame);

/// <summary>Portable form of <see cref="MotionCommand"/>; built only through its factories.</summary>
public readonly struct Command
{
    /// <summary>None is the kind of default(Command), which converts to a default MotionCommand.</summary>
    public enum Kinds { None, Walk, Drive, Finish }

    Command(Kinds kind, Vector3 velocity, BodyMode body, float friction, FallMode fall, MotionPose pose)
    {
        Kind = kind;
        Velocity = velocity;
        Body = body;
        Friction = friction;
        Fall = fall;
        Pose = pose;
    }

    /// <summary>Same-cycle drift through the game's own walk branch.</summary>
    public static Command Walk(Vector3 driftMetresPerSecond) =>
        new Command(Kinds.Walk, driftMetresPerSecond, BodyMode.EngineGravity,
            MotionCommand.GameFriction, FallMode.Vanilla, MotionPose.Airborne);

    /// <summary>Same-cycle drive of the body.</summary>
    public static Command Drive(Vector3 velocity, BodyMode body, float friction, FallMode fall, MotionPose pose) =>
        new Command(Kinds.Drive, velocity, body, friction, fall, pose);

    /// <summary>Finishes the unit.</summary>
    public static Command Finish() =>
        new Command(Kinds.Finish, Vector3.Zero, BodyMode.EngineGravity,
            MotionCommand.GameFriction, FallMode.Vanilla, MotionPose.Airborne);

    public Kinds Kind { get; }
    public Vector3 Velocity { get; }
    public BodyMode Body { get; }
    public float Friction { get; }
    public FallMode Fall { get; }
    public MotionPose Pose { get; }
}

/// <summary>
/// Portable form of <see cref="MotionFrame"/>. Contacts and WindSources are views into buffers the
/// measuring adapter reuses, valid only until it measures again.
/// </summary>
public ref struct Frame
{
    public float Dt { get; set; }
    public double Time { get; set; }
    public Vector3 Position { get; set; }
    public Vector3 Center { get; set; }
    public Vector3 Velocity { get; set; }
    public bool HasPreviousCommand { get; set; }
    public Vector3 PreviousCommand { get; set; }
    public BodyMode PreviousBody { get; set; }
    public bool PreviousCommandFresh { get; set; }
    public bool PreviousStepPending { get; set; }
    public Vector3 Gravity { get; set; }
    public bool OnGround { get; set; }
    public float GroundContactAge { get; set; }
    public Vector3 GroundNormal { get; set; }
    public Vector3 SupportVelocity { get; set; }
    public Vector3 Input { get; set; }
    public Vector3 Facing { get; set; }
    public bool Crouching { get; set; }
    public float RunSpeed { get; set; }
    public MotionBranch Branch { get; set; }
    public bool InSwimDepth { get; set; }
    public bool WaterContactKnown { get; set; }
    public bool InWater { get; set; }
    public bool Swimming { get; set; }
    public Vector3 Wind { get; set; }
    public Span<Contact> Contacts { get; set; }
    public Span<WindContribution> WindSources { get; set; }
}

/// <summary>Portable form of <see cref="MotionContact"/>.</summary>
public readonly struct Contact
{
    public Contact(Vector3 normal, Vector3 surfaceVelocity, float massRatio, bool ground)
    {
        Normal = normal;
        SurfaceVelocity = surfaceVelocity;
        MassRatio = massRatio;
        Ground = ground;
    }

    public Vector3 Normal { get; }
    public Vector3 SurfaceVelocity { get; }
    /// <summary>Driven body mass over surface body mass.</summary>
    public float MassRatio { get; }
    public bool Ground { get; }
}

/// <summary>Portable form of <see cref="Volund.WindContribution"/>: the source as plain values.</summary>
public readonly struct WindContribution
{
    public WindContribution(string pluginGuid, string name, int priority, Vector3 acceleration)
    {
        PluginGuid = pluginGuid;
        Name = name;
        Priority = priority;
        Acceleration = acceleration;
    }

    public string PluginGuid { get; }
    public string Name { get; }
    public int Priority { get; }
    public Vector3 Acceleration { get; }
}

/// <summary>How a start request came out.</summary>
public enum StartState
{
    /// <summary>The lease is held and driving.</summary>
    Lease,
    /// <summary>Admitted; the lease is attached but not yet active.</summary>
    Wait,
    /// <summary>Refused; see the Refusal.</summary>
    Reject,
}

/// <summary>Why a start request was refused; None when it was not.</summary>
public enum Refusal
{
    None,
    Vetoed,
    Blocked,
    Closed,
    AlreadyOwned,
    OutrankedNow,
    PaymentRefused,
    Busy,
    WorldUnavailable,
    Invalid,
    LocalEpochClosed,
    ServiceUnavailable,
    UnresolvedOwner,
    Argument,
    CallbackReentry,
}

/// <summary>The typed outcome of a start request.</summary>
public readonly struct StartResult<T>
{
    public StartResult(StartState state, T lease, Refusal reason, string? detail)
    {
        State = state;
        Lease = lease;
        Reason = reason;
        Detail = detail;
    }

    public StartState State { get; }
    /// <summary>The lease for Lease and Wait; default otherwise.</summary>
    public T Lease { get; }
    public Refusal Reason { get; }
    /// <summary>Extra text about the outcome, or null.</summary>
    public string? Detail { get; }
}
