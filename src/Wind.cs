using System;
using UnityEngine;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// <summary>
/// Additive wind: pushing the local player while vanilla walking or airborne movement runs.
/// </summary>
public static class Wind
{
    /// <summary>
    /// Registers a wind source.
    /// </summary>
    /// <param name="sample">Samples the source's wind</param>
    public static WindSource Register(Source source, WindSample sample, WindResponse response)
        => WindDriver.Register(source, sample, response);
    /// <summary>
    /// Scales a wind source's push on one player; disposing the scale restores it.
    /// </summary>
    public static WindScale ScaleFor(Source owner, Player? player, Source wind, float factor)
        => WindDriver.Scale(owner, player, wind, factor);
    /// <summary>
    /// This player's additive wind sample at the given world position.
    /// </summary>
    public static Vector3 SampleAt(Player player, Vector3 position)
        => WindDriver.SampleAt(player, position);
}
/// <summary>One additive wind source's response times</summary>
public readonly struct WindResponse
{
    /// <summary>
    /// Values are stored as given, with no range check. CrouchFactor multiplies the push while
    /// crouched, so 0.5 halves it and 1 leaves it unchanged.
    /// </summary>
    public WindResponse(float groundSeconds, float airSeconds, float easeSeconds,
        float crouchFactor)
    {
        GroundSeconds = groundSeconds;
        AirSeconds = airSeconds;
        EaseSeconds = easeSeconds;
        CrouchFactor = crouchFactor;
    }
    /// <summary>Response time on the ground, in seconds</summary>
    public float GroundSeconds { get; }
    /// <summary>Response time in the air, in seconds</summary>
    public float AirSeconds { get; }
    /// <summary>
    /// Easing time, in seconds.
    /// </summary>
    public float EaseSeconds { get; }
    /// <summary>
    /// Multiplies the push while the player is crouched.
    /// </summary>
    public float CrouchFactor { get; }
}
/// <summary>
/// A registered wind source; disposing removes it.
/// </summary>
public sealed class WindSource : IDisposable
{
    /// <summary>
    /// The sample delegate is wrapped once, at construction.
    /// </summary>
    internal WindCallback Sample { get; }
    internal WindResponse Response { get; }
    /// <summary>
    /// For and Drift are driver state, and CurrentDrift reads Drift directly.
    /// </summary>
    internal Player? For;
    internal Vector3 Drift;
    internal WindSource(Source source, WindSample sample, WindResponse response, bool active)
    {
        Source = source;
        Sample = new(sample);
        Response = response;
        // A source can be created inactive, and only code in this assembly can change IsActive.
        IsActive = active;
    }
    public Source Source { get; }
    public bool IsActive { get; internal set; }
    /// <summary>The current eased drift on the player</summary>
    public Vector3 CurrentDrift => Drift;
    /// <summary>Ticks pushed on the ground</summary>
    public int GroundTicks { get; internal set; }
    /// <summary>Ticks pushed in the air</summary>
    public int AirTicks { get; internal set; }
    /// <summary>
    /// Removal goes through the driver.
    /// </summary>
    public void Dispose() => WindDriver.Remove(this);
}
/// <summary>
/// One <c>Wind.ScaleFor</c> outcome; disposing restores the source.
/// </summary>
public sealed class WindScale : IDisposable
{
    /// <summary>
    /// Factor reads the entry live, so it follows any change the driver makes to it.
    /// </summary>
    internal WindScale(WindFactors.Entry entry) => Entry = entry;
    internal WindFactors.Entry Entry { get; }
    public float Factor => Entry.Factor;
    /// <summary>
    /// Restoring goes through the driver.
    /// </summary>
    public void Dispose() => WindDriver.Unscale(this);
}
