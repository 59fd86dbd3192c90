/*
 * Exposes the clock driver's sleep-skip state, and lets an owner register a limit callback with
 * the driver's shared limit collection, which is released by disposing the returned handle.
 */
namespace Volund;

using System;
using Volund.Game;

/// <summary>
/// Public sleep-skip API over the shared clock: read the skip state and
/// cap how far an in-flight skip runs.
/// </summary>
public static class SleepSkip {
    /// <summary>
    /// The current skip state as reported by the clock driver.
    /// </summary>
    public static bool? Active => ClockDriver.ReadSkip();

    /// <summary>
    /// Cap how far an in-flight skip runs. Requires the world-clock API;
    /// owners release the limit via Dispose.
    /// </summary>
    public static IDisposable Limit(Source owner, Func<double, double?> latestTarget) {
        // The world-clock requirement is checked first, so the limit is registered only after
        // Api.Require returns.
        Api.Require("world-clock");
        return ClockDriver.Limits.Add(owner, latestTarget);
    }
}
