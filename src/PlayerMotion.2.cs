using System;
using UnityEngine;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// <summary>
/// Owned-player motion: replacing or adjusting the local player's walking and swimming
/// movement. The latest refusal is readable at <see cref="LastRefusal"/>.
/// </summary>
public static class PlayerMotion
{
    /// <summary>True when a hold is available.</summary>
    public static bool HoldAvailable => MotionDriver.HoldAvailable;
    /// <summary>Tries to claim the local player's motion.</summary>
    public static bool TryStart(Player? player, Source source, MotionStep step,
        Action<MotionEnd> ended, out MotionLease lease, Func<bool>? tryPay = null)
        => MotionDriver.TryStart(player, source, step, ended, out lease, tryPay);
    /// <summary>Claims the local player's motion and reports the outcome.</summary>
    public static StartResult<MotionLease> Start(Player? player, Source source,
        Contracts.Step step, Action<MotionEnd> ended, Func<bool>? tryPay = null)
        => MotionDriver.Start(player, source, step, ended, tryPay);
    /// <summary>The velocity of the ground under the player, when known.</summary>
    public static bool TryGroundVelocity(Player? player, out Vector3 velocity)
        => MotionDriver.TryGroundVelocity(player, out velocity);
    /// <summary>
    /// Adds a gate on claims of the local player's motion; <paramref name="appliesTo"/>
    /// narrows it to the named holders.
    /// </summary>
    public static MotionGate AddGate(
        Source owner,
        Player? player,
        Func<Player, string?> gate,
        params Source[] appliesTo)
        => MotionDriver.AddGate(owner, player, gate, appliesTo);
    /// <summary>The latest refusal.</summary>
    public static string LastRefusal => MotionDriver.LastRefusal;
    /// <summary>True when the local player's motion is controlled.</summary>
    public static bool Controls(Player? player) => MotionDriver.Controls(player);
    /// <summary>Which source holds the motion</summary>
    public static Source Holder(Player? player) => MotionDriver.Holder(player);
}
/// <summary>A motion gate; disposing removes it</summary>
public sealed class MotionGate : IDisposable
{
    /// <summary>
    /// Wraps a gate from the claim gates, and that gate stays internal.
    /// </summary>
    internal MotionGate(ClaimGates.Gate gate) => Gate = gate;
    internal ClaimGates.Gate Gate { get; }
    /// <summary>The source behind the gate</summary>
    public Source Owner => Gate.Owner;
    /// <summary>
    /// Removal goes through the driver, not through the gate.
    /// </summary>
    public void Dispose() => MotionDriver.RemoveGate(this);
}
/// <summary>A live motion claim; explicitly owned by the caller.</summary>
public sealed class MotionLease : IDisposable
{
    /// <summary>
    /// The core carries the lease's live state and end reason, and the step callback is kept
    /// alongside it.
    /// </summary>
    internal MotionLease(LeaseCore core, StepCallback step)
    {
        Core = core;
        Step = step;
    }
    internal LeaseCore Core { get; }
    internal StepCallback Step { get; }
    public Source Source => Core.Source;
    /// <summary>
    /// These read the core, so they follow its state rather than a copy.
    /// </summary>
    public bool IsActive => Core.IsActive;
    public MotionEnd? EndReason => Core.EndReason;
    public string? EndDetail => Core.EndDetail;
    /// <summary>Takes this frame's measurements.</summary>
    public bool TryMeasure(out MotionFrame frame) => MotionDriver.TryMeasure(this, out frame);
    /// <summary>
    /// Releasing goes through the driver.
    /// </summary>
    public void Dispose() => MotionDriver.Release(this);
}
/// <summary>A movement order.</summary>
public readonly struct MotionCommand
{
    /// <summary>
    /// None is the default, so a default MotionCommand is neither a walk, a drive nor a finish.
    /// </summary>
    internal enum Kinds { None, Walk, Drive, Finish }
    /// <summary>
    /// A drive's friction that leaves it to the game.
    /// </summary>
    public const float GameFriction = -1f;
    /// <summary>Keep whatever the player already has.</summary>
    public static MotionCommand Hold() => new(Kinds.Drive, Vector3.zero,
        BodyMode.ControllerGravity, 0f, FallMode.Vanilla, MotionPose.Coasting, hold: true);
    /// <summary>True for a hold.</summary>
    public bool HoldsMomentum { get; }
    /// <summary>
    /// hold defaults to false, and only Hold sets it. Hold is built as a drive with zero velocity,
    /// zero friction and ControllerGravity, so IsDrive is true for it too. HoldsMomentum is what
    /// tells a hold apart from a drive.
    /// </summary>
    private MotionCommand(Kinds kind, Vector3 velocity, BodyMode body, float friction,
                          FallMode fall, MotionPose pose, bool hold = false)
    {
        HoldsMomentum = hold;
        Kind = kind;
        Velocity = velocity;
        Body = body;
        Friction = friction;
        Fall = fall;
        Pose = pose;
    }
    internal Kinds Kind { get; }
    public Vector3 Velocity { get; }
    public BodyMode Body { get; }
    /// <summary>
    /// A friction of -1 is the GameFriction marker. Walk and Finish carry it, while Hold carries 0.
    /// </summary>
    public float Friction { get; }
    public FallMode Fall { get; }
    public MotionPose Pose { get; }
    public bool IsWalk => Kind == Kinds.Walk;
    /// <summary>
    /// Also true for Hold.
    /// </summary>
    public bool IsDrive => Kind == Kinds.Drive;
    public bool IsFinish => Kind == Kinds.Finish;
    /// <summary>
    /// Native walking with a drift added.
    /// </summary>
    /// <param name="driftMetresPerSecond">Carry on top of the native velocity (drifts, gusts).</param>
    public static MotionCommand Walk(Vector3 driftMetresPerSecond)
        => new(Kinds.Walk, driftMetresPerSecond, BodyMode.EngineGravity,
            GameFriction, FallMode.Vanilla, MotionPose.Airborne);
    /// <summary>
    /// A directed motion.
    /// </summary>
    /// <param name="velocity">The velocity to drive</param>
    /// <param name="body">How the body moves</param>
    /// <param name="friction">Horizontal deceleration, or <see cref="GameFriction"/></param>
    /// <param name="fall">How free fall is handled</param>
    /// <param name="pose">The pose during the drive</param>
    public static MotionCommand Drive(Vector3 velocity, BodyMode body, float friction,
                                      FallMode fall, MotionPose pose)
        => new(Kinds.Drive, velocity, body, friction, fall, pose);
    /// <summary>
    /// Ends controlled motion.
    /// </summary>
    public static MotionCommand Finish()
        => new(Kinds.Finish, Vector3.zero, BodyMode.EngineGravity,
            GameFriction, FallMode.Vanilla, MotionPose.Airborne);
}
/// <summary>
/// One measured contact.
/// </summary>
public readonly struct MotionContact
{
    /// <summary>
    /// Contacts are built only inside the assembly, and callers read them through
    /// MotionFrame.ContactAt.
    /// </summary>
    internal MotionContact(Vector3 normal, Vector3 surfaceVelocity,
                           float massRatio, bool ground)
    {
        Normal = normal;
        SurfaceVelocity = surfaceVelocity;
        MassRatio = massRatio;
        Ground = ground;
    }
    /// <summary>Surface normal.</summary>
    public Vector3 Normal { get; }
    /// <summary>The other surface's velocity at the contact, in metres per second.</summary>
    public Vector3 SurfaceVelocity { get; }
    /// <summary>The mass ratio of the contact.</summary>
    public float MassRatio { get; }
    /// <summary>True for ground contacts.</summary>
    public bool Ground { get; }
}
/// <summary>One additive wind source's raw push on the player</summary>
public readonly struct WindContribution
{
    /// <summary>
    /// Built only inside the assembly, and read through MotionFrame.WindAt.
    /// </summary>
    internal WindContribution(Source source, Vector3 acceleration)
    {
        Source = source;
        Acceleration = acceleration;
    }
    public Source Source { get; }
    public Vector3 Acceleration { get; }
}
/// <summary>
/// This frame's measurements: the player's kinematics, the wind pushes and the contacts.
/// </summary>
public readonly struct MotionFrame
{
    /// <summary>
    /// Every property reads this one frame record, and the struct exposes nothing writable.
    /// </summary>
    private readonly FrameData _d;
    internal MotionFrame(in FrameData d) => _d = d;
    public Player Player => _d.Player;
    public float Dt => _d.Dt;
    public double Time => _d.Time;
    public Vector3 Position => _d.Position;
    /// <summary>The capsule's centre</summary>
    public Vector3 Center => _d.Center;
    public Vector3 Velocity => _d.Velocity;
    public bool HasPreviousCommand => _d.HasPreviousCommand;
    public Vector3 PreviousCommand => _d.PreviousCommand;
    public BodyMode PreviousBody => _d.PreviousBody;
    public bool PreviousCommandFresh => _d.PreviousFresh;
    /// <summary>
    /// True when a step is in flight and has not been delivered.
    /// </summary>
    public bool PreviousStepPending => _d.PreviousStepPending;
    /// <summary>True when a hold was displaced</summary>
    public bool HoldDisplaced => _d.HoldDisplaced;
    public Vector3 Gravity => _d.Gravity;
    public bool OnGround => _d.OnGround;
    /// <summary>
    /// How long the ground contact has lasted.
    /// </summary>
    public float GroundContactAge => _d.GroundContactAge;
    public Vector3 GroundNormal => _d.GroundNormal;
    public Vector3 SupportVelocity => _d.SupportVelocity;
    /// <summary>The game movement input</summary>
    public Vector3 Input => _d.Input;
    /// <summary>The body forward</summary>
    public Vector3 Facing => _d.Facing;
    public bool Crouching => _d.Crouching;
    /// <summary>The game's own run speed</summary>
    public float RunSpeed => _d.RunSpeed;
    public MotionBranch Branch => _d.Branch;
    public bool InSwimDepth => _d.InSwimDepth;
    public bool InWater => _d.InWater;
    public bool WaterContactKnown => _d.WaterContactKnown;
    public bool Swimming => _d.Swimming;
    /// <summary>The wind drift</summary>
    public Vector3 Wind => _d.Wind;
    /// <summary>How many wind sources pushed this frame</summary>
    public int WindCount => _d.WindCount;
    /// <summary>One source's push; the index must be below <see cref="WindCount"/></summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public WindContribution WindAt(int index)
    {
        // The uint cast rejects negatives in the same test, since -1 becomes 4294967295. The bound
        // is WindCount, so slots past it are never returned.
        if ((uint)index >= (uint)_d.WindCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _d.WindSources[index];
    }
    /// <summary>How many contacts were measured this frame</summary>
    public int ContactCount => _d.ContactCount;
    /// <summary>
    /// One measured contact; the index must be below <see cref="ContactCount"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public MotionContact ContactAt(int index)
    {
        // The same check against ContactCount: -1 and any index from ContactCount up throw.
        if ((uint)index >= (uint)_d.ContactCount)
            throw new ArgumentOutOfRangeException(nameof(index));
        return _d.Contacts[index];
    }
}
