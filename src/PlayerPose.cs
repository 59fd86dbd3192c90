/*
 * Lets mods claim a player's crouch, suppress sneaking or claim jumping per source, with every
 * call going to PlayerHoldsDriver. A crouch claim keeps its CrouchClaims set, entry and player, so
 * the driver can take pending crouch presses and end the claim. Dispose ends it plainly, while
 * Cancel passes true to also cancel a held latch. Sneak suppression and jump claims share
 * PoseHold, a boolean hold that ends itself on its PlayerFlags set.
 */
using UnityEngine;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// Crouch claims, sneak suppression and jump claims on a player.
public static class PlayerPose
{
    /// Claim the player's crouch under this source.
    public static CrouchClaim ClaimCrouch(Player player, Source source)
        => PlayerHoldsDriver.Claim(player, source);

    /// Suppress the player's sneak state while the hold is active.
    public static PoseHold SuppressSneak(Player player, Source source)
        => PlayerHoldsDriver.Sneak(player, source);

    /// Hold a jump claim on the player under this source.
    public static PoseHold ClaimJump(Player player, Source source)
        => PlayerHoldsDriver.Jump(player, source);

    /// True while the player's crouch latch is engaged.
    public static bool CrouchLatched(Player player) => PlayerHoldsDriver.Latched(player);

    /// True while a sneak suppression hold is active on the player.
    public static bool SneakSuppressed(Player player) => PlayerHoldsDriver.Suppressed(player);
}

/// A contributor's active claim over a player's crouch.
public sealed class CrouchClaim : System.IDisposable
{
    internal readonly CrouchClaims.Entry Entry;
    internal readonly Player Player;
    internal readonly CrouchClaims Claims;
    /// <summary>
    /// Storing the claims set and the player here lets TakePress and EndClaim find the claim's full
    /// context from the handle alone.
    /// </summary>
    internal CrouchClaim(CrouchClaims claims, CrouchClaims.Entry entry, Player player)
    {
        Claims = claims;
        Entry = entry;
        Player = player;
    }

    /// False once the claim has ended.
    public bool IsActive => Entry.Ended == null;
    /// Why this claim ended; null while it is active.
    public HoldEnd? EndReason => Entry.Ended;
    /// The player's latch state at the moment this claim was accepted.
    public bool WasLatched => Entry.WasLatched;

    /// Take a pending crouch press under this claim.
    public bool TryTakePress(out bool grounded) => PlayerHoldsDriver.TakePress(this, out grounded);

    /// Release the claim.
    public void Dispose() => PlayerHoldsDriver.EndClaim(this, false);
    /// Release the claim, cancelling a held latch.
    public void Cancel() => PlayerHoldsDriver.EndClaim(this, true);
}

/// A player-scoped boolean hold.
public sealed class PoseHold : System.IDisposable
{
    internal readonly PlayerFlags Set;
    internal readonly PlayerFlags.Entry Entry;
    /// <summary>
    /// Unlike the other handles, Dispose does not go through the driver. It ends the entry on the
    /// stored set directly, always with HoldEnd.Released.
    /// </summary>
    internal PoseHold(PlayerFlags set, PlayerFlags.Entry entry) { Set = set; Entry = entry; }

    /// false once the hold has ended.
    public bool IsActive => Entry.Ended == null;
    /// Why the hold ended; null while it is active.
    public HoldEnd? EndReason => Entry.Ended;

    /// Release the hold.
    public void Dispose() => Set.End(Entry, HoldEnd.Released);
}
