/*
 * Interfaces through which a physical body is read as a frame, driven with velocities and handed
 * back, with optional extras for stopping locomotion or spin. A null Authority means the body is
 * still held.
 */
using System.Numerics;
using Volund.Contracts;

namespace Volund.Bodies;

/// <summary>The physics body an adapter measures and drives.</summary>
internal interface IBodyAdapter
{
    /// <summary>Recorded end of the body's authority, or null while it still holds.</summary>
    MotionEnd? Authority { get; }
    /// <summary>The committed body-origin frame.</summary>
    BodyFrame Measure();
    /// <summary>Drive the body along <paramref name="velocity"/>.</summary>
    void Write(Vector3 velocity);
    /// <summary>Hand control back.</summary>
    void End(bool successor);
}

/// <summary>A body whose locomotion can be stopped.</summary>
internal interface IBodyLocomotion
{
    void StopLocomotion();
}

/// <summary>Angular counterpart for optional committed body spin.</summary>
internal interface IBodySpin
{
    void StopSpin();
}
