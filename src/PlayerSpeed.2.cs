using System;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// <summary>
/// Speed factors on the local player's native jog and sprint speed.
/// </summary>
public static class PlayerSpeed
{
    /// <summary>
    /// Holds a speed factor on the local player for as long as the handle lives.
    /// </summary>
    /// <param name="player">The local player</param>
    /// <param name="source">Credited in diagnostics</param>
    /// <param name="factor">Multiplies the native speed</param>
    public static SpeedHandle Hold(Player? player, Source source, float factor)
        => PlayerHoldsDriver.HoldSpeed(player, source, factor);
    /// <summary>The total speed factor: the product of all holders'.</summary>
    public static float Factor(Player? player)
        => PlayerHoldsDriver.SpeedProduct(player);
}
/// <summary>
/// A held speed factor. Readable once ended, with the reason it ended.
/// </summary>
public sealed class SpeedHandle : IDisposable
{
    /// <summary>
    /// The handle only wraps its entry. The entry's end reason decides IsActive, and null means the
    /// factor is still held.
    /// </summary>
    internal readonly SpeedFactors.Entry Entry;
    internal SpeedHandle(SpeedFactors.Entry entry) => Entry = entry;
    public bool IsActive => Entry.Ended is null;
    public HoldEnd? EndReason => Entry.Ended;
    /// <summary>The live factor; writing it retunes this holder.</summary>
    public float Factor
    {
        get => Entry.Factor;
        // Writes go through the driver, while reads come straight from the entry. With holders at
        // 1.5 and 0.5, PlayerSpeed.Factor reports 0.75.
        set => PlayerHoldsDriver.SetSpeed(this, value);
    }
    public void Dispose() => PlayerHoldsDriver.EndSpeed(this);
}
