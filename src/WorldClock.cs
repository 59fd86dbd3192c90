/*
 * Reads the world clock through ClockDriver.Read, whose nullable values stay null until the clock
 * is ready. Readiness and jump notifications are exposed as events whose accessors add to or
 * remove from handler lists held in ClockDriver.State.
 */
using System;
using Volund.Checking;
using Volund.Registry;
using Volund.Registry.Dependencies;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// World clock reads, in simulation seconds. Getters are null while the clock
/// is not ready.
public static class WorldClock
{
    /// Total simulation seconds this frame. Null when unready.
    public static double? Now => ClockDriver.Read.Now;
    /// The uncorrected reading of the same clock.
    public static double? RawNow => ClockDriver.Read.RawNow;
    /// Length of one day in seconds. Null when unready.
    public static long? DayLength => ClockDriver.Read.DayLength;
    /// Seed of the active world. Null when unready.
    public static int? Seed => ClockDriver.Read.Seed;
    /// Stable identity of the active world; null when unavailable.
    public static long? WorldUid => ClockDriver.Read.WorldUid;
    /// True while the clock can be read.
    public static bool Ready => ClockDriver.Read.Ready;

    /// Raised on transitions into or out of readiness, carrying the new readiness.
    public static event Action<bool> ReadyChanged
    {
        // The accessors go straight to ClockDriver.State with no service check, so handlers can be
        // attached before the clock becomes ready.
        add => ClockDriver.State.Readiness.Add(value);
        remove => ClockDriver.State.Readiness.Remove(value);
    }

    /// Raised when the clock jumps, carrying (before, after).
    public static event Action<(double, double)> Jumped
    {
        add => ClockDriver.State.Jumps.Add(value);
        remove => ClockDriver.State.Jumps.Remove(value);
    }
}
