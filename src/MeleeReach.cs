/*
 * Lets mods scale a player's melee weapon reach with per-source held factors. MeleeReach forwards
 * every call to MeleeReachDriver. The ReachHandle it returns wraps the driver's entry, so callers
 * can read the hold's state, change its factor or release it.
 */
using UnityEngine;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// Melee reach driver. A held factor scales a melee weapon's reach for a
/// player's attacks.
public static class MeleeReach
{
    /// Hold <paramref name="factor"/> on a player's melee weapon under this source.
    public static ReachHandle Hold(Player player, ItemDrop.ItemData weapon, Source source, float factor)
        => MeleeReachDriver.Hold(player, weapon, source, factor);

    /// Product of the reach factors currently held over this player's melee weapon.
    public static float Factor(Player player, ItemDrop.ItemData weapon) => MeleeReachDriver.Product(player, weapon);
}

/// An active melee reach hold.
public sealed class ReachHandle : System.IDisposable
{
    /// <summary>
    /// The entry is shared with the driver: Ended stays null while the hold is active. Writing
    /// Factor goes through MeleeReachDriver.Set, not to the entry directly.
    /// </summary>
    internal readonly SpeedFactors.Entry Entry;

    internal ReachHandle(SpeedFactors.Entry entry) => Entry = entry;

    /// false once the hold ended.
    public bool IsActive => Entry.Ended == null;
    /// Why the hold ended; null while it is active.
    public HoldEnd? EndReason => Entry.Ended;

    /// Current held reach factor.
    public float Factor
    {
        get => Entry.Factor;
        set => MeleeReachDriver.Set(this, value);
    }

    /// Release the hold.
    public void Dispose() => MeleeReachDriver.End(this);
}
