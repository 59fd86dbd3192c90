/*
 * Lets mods hold per-source factors on a player's ground speed and on incoming knockback, both
 * through PlayerHoldsDriver. Each Hold returns a handle over a SpeedFactors entry. The handle
 * reads that entry for state and hands factor changes and release back to the driver.
 */
using UnityEngine;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// Player ground-speed driver.
public static class PlayerSpeed
{
    /// Hold a speed factor on the player under this source.
    public static SpeedHandle Hold(Player player, Source source, float factor)
        => PlayerHoldsDriver.HoldSpeed(player, source, factor);

    /// Product of the factors currently held on this player.
    public static float Factor(Player player) => PlayerHoldsDriver.SpeedProduct(player);
}

/// An active player move-speed hold.
public sealed class SpeedHandle : System.IDisposable
{
    /// <summary>
    /// Ended stays null while the hold is active and holds the HoldEnd reason afterwards. Setting
    /// Factor goes through PlayerHoldsDriver.SetSpeed rather than writing the entry.
    /// </summary>
    internal readonly SpeedFactors.Entry Entry;

    internal SpeedHandle(SpeedFactors.Entry entry) => Entry = entry;

    /// false once the hold has ended.
    public bool IsActive => Entry.Ended == null;
    /// Why the hold ended; null while it is active.
    public HoldEnd? EndReason => Entry.Ended;

    /// Currently held factor.
    public float Factor { get => Entry.Factor; set => PlayerHoldsDriver.SetSpeed(this, value); }

    /// End the hold.
    public void Dispose() => PlayerHoldsDriver.EndSpeed(this);
}

/// Player knockback driver.
public static class PlayerKnockback
{
    /// Attenuate incoming knockback dealt to the player under this source.
    public static KnockbackHandle Hold(Player player, Source source, float factor)
        => PlayerHoldsDriver.HoldKnockback(player, source, factor);

    /// Product of the knockback factors currently held on this player.
    public static float Factor(Player player) => PlayerHoldsDriver.KnockbackProduct(player);
}

/// An active player knockback hold.
public sealed class KnockbackHandle : System.IDisposable
{
    /// <summary>
    /// This follows the same pattern as SpeedHandle and also wraps a SpeedFactors entry. Its setter
    /// and Dispose, however, go to the knockback calls of the driver.
    /// </summary>
    internal readonly SpeedFactors.Entry Entry;

    internal KnockbackHandle(SpeedFactors.Entry entry) => Entry = entry;

    /// false once the hold has ended.
    public bool IsActive => Entry.Ended == null;
    /// Why the hold ended; null while it is active.
    public HoldEnd? EndReason => Entry.Ended;

    /// Currently held factor.
    public float Factor { get => Entry.Factor; set => PlayerHoldsDriver.SetKnockback(this, value); }

    /// End the hold.
    public void Dispose() => PlayerHoldsDriver.EndKnockback(this);
}
