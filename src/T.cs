/*
 * Defines the public wind API. Wind registers per-source contributions, scales one contribution
 * for one player and samples the wind at a position, all through WindDriver. WindSource is the
 * contribution handle, whose target player, drift and tick counts are written internally.
 * WindScale wraps a per-player factor entry, and disposing either handle hands it back to the
 * driver. WindResponse holds a contribution's immutable timing values and crouch scale.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Volund.Contracts;
using Volund.Control;
using Volund.Game;
using Volund.Registry;
using Volund.Registry.Dependencies;

namespace Volund;

/// Response contract for one contribution's wind effects; immutable.
public readonly struct WindResponse
{
    public WindResponse(float groundSeconds, float airSeconds, float easeSeconds, float crouchFactor)
    { GroundSeconds = groundSeconds; AirSeconds = airSeconds; EaseSeconds = easeSeconds; CrouchFactor = crouchFactor; }
    public float GroundSeconds { get; }
    public float AirSeconds { get; }
    public float EaseSeconds { get; }
    /// Response scale while crouched.
    public float CrouchFactor { get; }
}

/// An active wind contribution.
public sealed class WindSource : IDisposable
{
    /// <summary>
    /// For and Drift are internal fields; CurrentDrift exposes Drift read-only to other mods.
    /// </summary>
    internal Player For;
    internal Vector3 Drift;
    /// <summary>
    /// The sample delegate is wrapped in a WindCallback at construction, and the starting IsActive
    /// comes from the caller.
    /// </summary>
    internal WindSource(Source source, WindSample sample, WindResponse response, bool active)
    { Source = source; Sample = new WindCallback(sample); Response = response; IsActive = active; }

    public Source Source { get; }
    internal WindCallback Sample { get; }
    internal WindResponse Response { get; }

    public bool IsActive { get; internal set; }
    public Vector3 CurrentDrift => Drift;
    /// <summary>
    /// GroundTicks and AirTicks have internal setters, so only library code advances them.
    /// </summary>
    public int GroundTicks { get; internal set; }
    public int AirTicks { get; internal set; }

    /// Remove the contribution.
    public void Dispose() => WindDriver.Remove(this);
}

/// One wind contribution's scale over a specific player.
public sealed class WindScale : IDisposable
{
    internal WindScale(WindFactors.Entry entry) { Entry = entry; }
    internal WindFactors.Entry Entry { get; }
    /// <summary>
    /// Factor reads the entry each time, so it follows changes made to that entry.
    /// </summary>
    public float Factor => Entry.Factor;

    public void Dispose() => WindDriver.Unscale(this);
}

/// Wind source seam.
public static class Wind
{
    /// Add one wind contribution under this source.
    public static WindSource Register(Source source, WindSample sample, WindResponse response)
        => WindDriver.Register(source, sample, response);

    /// Scale another contribution's wind for this player under <paramref name="owner"/>.
    public static WindScale ScaleFor(Source owner, Player player, Source wind, float factor)
        => WindDriver.Scale(owner, player, wind, factor);

    /// Contribution wind at a position for this player.
    public static Vector3 SampleAt(Player player, Vector3 position)
        => WindDriver.SampleAt(player, position);
}
