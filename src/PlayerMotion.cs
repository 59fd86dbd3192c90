/*
 * Exposes the motion driver. A mod tries to lease a player's motion under a source and then drives
 * the body each cycle. Gates can refuse claims, and reads report ground velocity, the controlling
 * source and the last refusal. Every PlayerMotion member forwards to MotionDriver, and the
 * MotionGate and MotionLease handles return to it on Dispose. MotionCommand is the immutable
 * per-cycle instruction built by its factories. MotionContact, WindContribution and MotionFrame
 * are read-only snapshots built internally; the frame exposes its wind and contacts by
 * bounds-checked index.
 */
using UnityEngine;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// Player motion driver. A mod may lease a player's motion and drive the body
/// (dash, grapple pull, wallslide, zipline) one cycle at a time.
public static class PlayerMotion
{
    public static bool HoldAvailable => MotionDriver.HoldAvailable;

    /// One try to claim <paramref name="player"/> for a motion unit under
    /// <paramref name="source"/>. <paramref name="ended"/> fires when the driving ends;
    /// <paramref name="tryPay"/> pays the unit's start costs and may refuse the try.
    public static bool TryStart(Player player, Source source, MotionStep step,
        System.Action<MotionEnd> ended, out MotionLease lease,
        System.Func<bool> tryPay = null)
        => MotionDriver.TryStart(player, source, step, ended, out lease, tryPay);

    /// Request-shaped try returning the typed result.
    public static StartResult<MotionLease> Start(
        Player player, Source source, Step step,
        System.Action<MotionEnd> ended, System.Func<bool> tryPay = null)
        => MotionDriver.Start(player, source, step, ended, tryPay);

    /// Velocity of the ground beneath the player. False when it cannot be measured.
    public static bool TryGroundVelocity(Player player, out Vector3 velocity)
        => MotionDriver.TryGroundVelocity(player, out velocity);

    public static bool Controls(Player player) => MotionDriver.Controls(player);
    /// Source holding control over the player's motion.
    public static Source Holder(Player player) => MotionDriver.Holder(player);

    /// Claim-time gate for the player. <paramref name="appliesTo"/> optionally narrows
    /// the gate to claims under the named sources.
    public static MotionGate AddGate(Source owner, Player player,
        System.Func<Player, string> gate, params Source[] appliesTo)
        => MotionDriver.AddGate(owner, player, gate, appliesTo);

    /// Name of the most recent refusal.
    public static string LastRefusal => MotionDriver.LastRefusal;
}

/// A claim-time gate and its registration.
public sealed class MotionGate : System.IDisposable
{
    /// <summary>
    /// The gate keeps the ClaimGates.Gate it registered; Owner reads from that gate, and Dispose
    /// removes it through MotionDriver.RemoveGate.
    /// </summary>
    internal MotionGate(ClaimGates.Gate gate) { Gate = gate; }
    internal ClaimGates.Gate Gate { get; }
    public Source Owner => Gate.Owner;
    public void Dispose() => MotionDriver.RemoveGate(this);
}

/// A held motion lease — drives the player until released or the unit ends.
public sealed class MotionLease : System.IDisposable
{
    /// <summary>
    /// Core holds the lease state that IsActive, EndReason and EndDetail read, so those values
    /// change as the driver ends the unit. Step is the callback stored alongside it.
    /// </summary>
    internal MotionLease(LeaseCore core, StepCallback step) { Core = core; Step = step; }
    internal LeaseCore Core { get; }
    internal StepCallback Step { get; }

    /// Source of this lease's unit.
    public Source Source => Core.Source;
    public bool IsActive => Core.IsActive;
    /// Why a driven unit ended; null while active.
    public MotionEnd? EndReason => Core.EndReason;
    /// Detail accompanying the end reason; null without one.
    public string EndDetail => Core.EndDetail;

    /// Read the current motion frame for this lease.
    public bool TryMeasure(out MotionFrame frame)
        => MotionDriver.TryMeasure(this, out frame);

    /// <summary>
    /// Releasing goes through MotionDriver.Release, which receives the whole lease.
    /// </summary>
    public void Dispose() => MotionDriver.Release(this);
}

/// The driver's primitive motion unit: what one prediction cycle drives.
public readonly struct MotionCommand
{
    /// Friction value requesting the game's own friction.
    public const float GameFriction = -1f;
    /// Same-tick no-op that keeps the body's momentum for one cycle.
    public static MotionCommand Hold() => new MotionCommand(Kinds.Drive,
        Vector3.zero, BodyMode.ControllerGravity, 0f, FallMode.Vanilla, MotionPose.Coasting, hold: true);
    /// True only for an explicit Hold.
    public bool HoldsMomentum { get; }

    /// <summary>
    /// The constructor is private, so commands come only from the factories, each of which fixes
    /// its combination. Finish carries zero velocity, EngineGravity, GameFriction (-1), vanilla
    /// fall and the Airborne pose. Hold is a Drive with zero velocity, ControllerGravity, friction
    /// 0 and Coasting; only its hold flag sets it apart from an equal Drive.
    /// </summary>
    MotionCommand(Kinds kind, Vector3 velocity, BodyMode body, float friction, FallMode fall,
        MotionPose pose, bool hold = false)
    { HoldsMomentum = hold; Kind = kind; Velocity = velocity; Body = body; Friction = friction; Fall = fall; Pose = pose; }
    /// Same-cycle trajectory influence through the stock Walk/Run branch.
    public static MotionCommand Walk(Vector3 driftMetresPerSecond)
        => new MotionCommand(Kinds.Walk, driftMetresPerSecond,
            BodyMode.EngineGravity, GameFriction, FallMode.Vanilla, MotionPose.Airborne, false);
    /// Same-cycle drive: velocity, body gravity mode, friction, fall and pose for this cycle.
    public static MotionCommand Drive(Vector3 velocity, BodyMode body, float friction,
        FallMode fall, MotionPose pose)
        => new MotionCommand(Kinds.Drive, velocity, body, friction, fall, pose, false);
    /// Same-cycle command that finishes the unit.
    public static MotionCommand Finish()
        => new MotionCommand(Kinds.Finish, Vector3.zero, BodyMode.EngineGravity, GameFriction,
            FallMode.Vanilla, MotionPose.Airborne, false);

    /// <summary>
    /// No factory produces None. It is the Kind of default(MotionCommand), for which IsWalk,
    /// IsDrive and IsFinish are all false.
    /// </summary>
    internal enum Kinds { None, Walk, Drive, Finish }
    internal Kinds Kind { get; }
    public Vector3 Velocity { get; }
    public BodyMode Body { get; }
    public float Friction { get; }
    public FallMode Fall { get; }
    public MotionPose Pose { get; }
    public bool IsWalk => Kind == Kinds.Walk;
    public bool IsDrive => Kind == Kinds.Drive;
    public bool IsFinish => Kind == Kinds.Finish;
}

/// <summary>
/// The constructor is internal, so contacts are built by library code only. By the property's
/// definition, a 90 kg driven body on a 30 kg surface body gives a MassRatio of 3.
/// </summary>
public readonly struct MotionContact
{
    internal MotionContact(Vector3 normal, Vector3 surfaceVelocity, float massRatio, bool ground)
    { Normal = normal; SurfaceVelocity = surfaceVelocity; MassRatio = massRatio; Ground = ground; }

    /// Contact normal.
    public Vector3 Normal { get; }
    /// Surface velocity at the contact point.
    public Vector3 SurfaceVelocity { get; }
    /// Driven body mass over surface body mass.
    public float MassRatio { get; }
    /// Surface reads as ground.
    public bool Ground { get; }
}

/// <summary>
/// Pairs one contributing source with the acceleration it adds; frames expose these through WindAt.
/// </summary>
public readonly struct WindContribution
{
    internal WindContribution(Source source, Vector3 acceleration)
    { Source = source; Acceleration = acceleration; }
    public Source Source { get; }
    public Vector3 Acceleration { get; }
}

/// Read-only snapshot of one motion frame.
public readonly struct MotionFrame
{
    /// <summary>
    /// Every property below reads straight from the stored FrameData, with no extra work.
    /// </summary>
    readonly FrameData _d;
    internal MotionFrame(in FrameData d) { _d = d; }

    public Player Player => _d.Player;
    public float Dt => _d.Dt;
    public double Time => _d.Time;
    public Vector3 Position => _d.Position;
    public Vector3 Center => _d.Center;
    public Vector3 Velocity => _d.Velocity;
    public bool HasPreviousCommand => _d.HasPreviousCommand;
    public Vector3 PreviousCommand => _d.PreviousCommand;
    public BodyMode PreviousBody => _d.PreviousBody;
    public bool PreviousCommandFresh => _d.PreviousFresh;
    public bool PreviousStepPending => _d.PreviousStepPending;
    public bool HoldDisplaced => _d.HoldDisplaced;
    public Vector3 Gravity => _d.Gravity;
    public bool OnGround => _d.OnGround;
    public float GroundContactAge => _d.GroundContactAge;
    public Vector3 GroundNormal => _d.GroundNormal;
    /// Velocity of the support under the player this cycle.
    public Vector3 SupportVelocity => _d.SupportVelocity;
    public Vector3 Input => _d.Input;
    public Vector3 Facing => _d.Facing;
    public bool Crouching => _d.Crouching;
    public float RunSpeed => _d.RunSpeed;
    public MotionBranch Branch => _d.Branch;
    public bool InSwimDepth => _d.InSwimDepth;
    public bool InWater => _d.InWater;
    public bool WaterContactKnown => _d.WaterContactKnown;
    public bool Swimming => _d.Swimming;
    /// Wind vector this cycle.
    public Vector3 Wind => _d.Wind;
    /// Number of wind contributions in this frame.
    public int WindCount => _d.WindCount;
    public WindContribution WindAt(int index)
    {
        // The uint cast turns a negative index into a huge value, so one compare rejects both
        // index < 0 and index >= WindCount. For example, -1 becomes 4294967295.
        if ((uint)index >= (uint)_d.WindCount) throw new System.ArgumentOutOfRangeException(nameof(index));
        return _d.WindSources[index];
    }
    /// Number of contacts in this frame.
    public int ContactCount => _d.ContactCount;
    public MotionContact ContactAt(int index)
    {
        // The same unsigned check limits reads to the first ContactCount entries of Contacts.
        if ((uint)index >= (uint)_d.ContactCount) throw new System.ArgumentOutOfRangeException(nameof(index));
        return _d.Contacts[index];
    }
}
