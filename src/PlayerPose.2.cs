using System;
using Volund.Control;
using Volund.Game;

namespace Volund;

/// <summary>
/// The low-slide pose (crouched, not sneaking), the crouch-key claim and the native crouch
/// latch of the local player.
/// </summary>
public static class PlayerPose
{
    /// <summary>Claims the crouch key until the handle is released.</summary>
    /// <param name="player">The local player</param>
    /// <param name="source">Credited in diagnostics</param>
    public static CrouchClaim ClaimCrouch(Player? player, Source source)
        => PlayerHoldsDriver.Claim(player, source);
    /// <summary>Holds the low-slide pose.</summary>
    public static PoseHold SuppressSneak(Player? player, Source source)
        => PlayerHoldsDriver.Sneak(player, source);
    /// <summary>Owns the native jump press.</summary>
    public static PoseHold ClaimJump(Player? player, Source source)
        => PlayerHoldsDriver.Jump(player, source);
    /// <summary>True while the native crouch latch is engaged.</summary>
    public static bool CrouchLatched(Player? player)
        => PlayerHoldsDriver.Latched(player);
    /// <summary>
    /// Reads the driver's suppression state for this player. SuppressSneak is how a holder sets it.
    /// </summary>
    public static bool SneakSuppressed(Player? player)
        => PlayerHoldsDriver.Suppressed(player);
}
/// <summary>
/// A claim on the crouch key. <see cref="WasLatched"/> says whether the latch was engaged
/// when the claim was made.
/// </summary>
public sealed class CrouchClaim : IDisposable
{
    /// <summary>
    /// The claim keeps the set it came from and the player it was made for, so the driver can end
    /// it against the same set.
    /// </summary>
    internal readonly CrouchClaims.Entry Entry;
    internal readonly Player? Player;
    internal readonly CrouchClaims Claims;
    internal CrouchClaim(CrouchClaims claims, CrouchClaims.Entry entry, Player? player)
    {
        Claims = claims;
        Entry = entry;
        Player = player;
    }
    /// <summary>
    /// Active until the driver records an end reason. EndReason stays null while the claim is
    /// active.
    /// </summary>
    public bool IsActive => Entry.Ended is null;
    public HoldEnd? EndReason => Entry.Ended;
    /// <summary>
    /// Reports the latch as it was at claim time. Dispose ends the claim and leaves the latch as it
    /// is. Cancel ends it and restores the latch. Both go through the driver.
    /// </summary>
    public bool WasLatched => Entry.WasLatched;
    /// <summary>
    /// Takes a press made while the claim is live. <paramref name="grounded"/> is the
    /// player's on-ground state at that press.
    /// </summary>
    public bool TryTakePress(out bool grounded)
        => PlayerHoldsDriver.TakePress(this, out grounded);
    /// <summary>Releases the claim, leaving the latch as it is.</summary>
    public void Dispose() => PlayerHoldsDriver.EndClaim(this, false);
    /// <summary>Releases the claim and restores the latch.</summary>
    public void Cancel() => PlayerHoldsDriver.EndClaim(this, true);
}
/// <summary>
/// A sneak or jump holding. Readable once ended, with the reason it ended.
/// </summary>
public sealed class PoseHold : IDisposable
{
    /// <summary>
    /// A pose hold ends in its own flag set, not through the driver.
    /// </summary>
    internal readonly PlayerFlags Set;
    internal readonly PlayerFlags.Entry Entry;
    internal PoseHold(PlayerFlags set, PlayerFlags.Entry entry)
    {
        Set = set;
        Entry = entry;
    }
    public bool IsActive => Entry.Ended is null;
    public HoldEnd? EndReason => Entry.Ended;
    /// <summary>
    /// Disposing always records Released as the end reason.
    /// </summary>
    public void Dispose() => Set.End(Entry, HoldEnd.Released);
}
