/*
 * Mutable per-frame snapshot of the player's motion input and state, in UnityEngine vectors rather
 * than the System.Numerics ones used under Bodies. As a struct, it is copied on assignment.
 */
using UnityEngine;

namespace Volund;

internal struct FrameData
{
    internal Player Player;
    internal float Dt;
    internal double Time;
    internal Vector3 Position;
    internal Vector3 Center;
    internal Vector3 Velocity;
    internal Vector3 PreviousCommand;
    internal Vector3 Gravity;
    internal Vector3 GroundNormal;
    internal Vector3 SupportVelocity;
    internal Vector3 Input;
    internal Vector3 Facing;
    internal Vector3 Wind;
    internal bool HoldDisplaced;
    internal bool HasPreviousCommand;
    internal bool PreviousFresh;
    internal bool PreviousStepPending;
    internal bool OnGround;
    internal bool Crouching;
    internal bool InSwimDepth;
    internal bool InWater;
    internal bool WaterContactKnown;
    internal bool Swimming;
    internal BodyMode PreviousBody;
    internal float RunSpeed;
    internal float GroundContactAge;
    internal MotionBranch Branch;
    /// <summary>
    /// Each array sits beside its own count field, WindCount and ContactCount.
    /// </summary>
    internal WindContribution[] WindSources;
    internal int WindCount;
    internal MotionContact[] Contacts;
    internal int ContactCount;
}
