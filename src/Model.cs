/*
 * Value types describing one damage result: how it splits by element, what caused it, and what a
 * result-rule does with it. DamageCause is immutable, and WithSplit returns a copy carrying a new
 * split. DamageSplit.Scaled rescales the element parts in proportion. DamageChange is built only
 * through its static members, and all of them mark a change except Keep.
 */
using System;

namespace Volund;

/// <summary>
/// One result's split by damage element.
/// </summary>
public readonly struct DamageSplit
{
    public DamageSplit(float fire, float spirit, float poison, float poisonRemaining = 0f)
        => (Fire, Spirit, Poison, PoisonRemaining) = (fire, spirit, poison, poisonRemaining);

    public readonly float Fire, Spirit, Poison, PoisonRemaining;
    /// <summary>
    /// PoisonRemaining is not part of the total.
    /// </summary>
    public float Total => Fire + Spirit + Poison;

    /// <summary>
    /// Scales each element by after/total and keeps PoisonRemaining. Example: Fire 30, Spirit 10,
    /// Poison 0 scaled to 20 of 40 gives 15, 5, 0.
    /// </summary>
    internal DamageSplit Scaled(float after, float total) => new(
        Scale(Fire, after, total), Scale(Spirit, after, total), Scale(Poison, after, total), PoisonRemaining);
    /// <summary>
    /// A zero part stays zero without dividing; others are computed in double and capped at
    /// float.MaxValue.
    /// </summary>
    internal static float Scale(float part, float after, float total)
        => part == 0f ? 0f : (float)Math.Min((double)part * after / total, float.MaxValue);
}

/// <summary>A result's recorded context (a player-caused hit, a status
/// tick, or an environmental cause).</summary>
public readonly struct DamageCause
{
    public readonly object Victim;
    public DamageCause(object victim, object attacker, string kind,
        short toolTier, bool hasAttacker, Guid hitId = default,
        string marker = null, bool statusTick = false)
    {
        // Split, skill and credit player start empty here (default split, empty skill, player 0)
        // and are set only by the longer constructor or WithSplit.
        Split = default;
        Victim = victim; Skill = string.Empty; CreditPlayerId = 0;
        Attacker = attacker; Kind = kind; ToolTier = toolTier;
        HasAttacker = hasAttacker; HitId = hitId; Marker = marker;
        IsStatusTick = statusTick;
    }

    public DamageCause(object victim, object attacker, string kind,
        short toolTier, bool hasAttacker, Guid hitId, string marker,
        bool statusTick, string skill, long creditPlayerId)
        : this(victim, attacker, kind, toolTier, hasAttacker, hitId, marker, statusTick)
    {
        // A null skill is stored as empty.
        Skill = skill ?? string.Empty; CreditPlayerId = creditPlayerId;
    }
    public readonly bool HasAttacker, IsStatusTick;
    public readonly Guid HitId;
    public readonly string Marker, Skill;
    public readonly long CreditPlayerId;
    public readonly DamageSplit Split;
    public readonly object Attacker;
    public readonly string Kind;
    public readonly short ToolTier;
    /// <summary>Whether the game reported the result as a fall.</summary>
    public bool IsFall => Kind == "Fall";
    /// <summary>
    /// True only when there is no attacker and the result is not a status tick.
    /// </summary>
    public bool IsEnvironmental => !HasAttacker && !IsStatusTick;
    private DamageCause(in DamageCause cause, DamageSplit split)
    {
        // Copies every field of the source, then overrides only the split.
        this = cause;
        Split = split;
    }
    public DamageCause WithSplit(DamageSplit split) => new(this, split);
}

/// <summary>What a result-rule does with the result: leave it, replace its
/// final amount, or replace it with an amount and settle a caller-provided
/// payment or equipment edit along with it.
/// </summary>
public readonly struct DamageChange
{
    internal readonly float Remaining;
    internal readonly bool Changes;
    internal readonly Volund.Control.ConsumerFunc<bool> Payment;
    internal readonly Volund.Control.ConsumerAction<bool> Settlement;
    internal readonly EquipmentEdit Equipment;
    /// <summary>
    /// Every value built here has Changes true; only default, which Keep returns, has it false.
    /// Callbacks are wrapped only when given.
    /// </summary>
    DamageChange(float remaining, Func<bool> pay, Action<bool> settled = null, EquipmentEdit equipment = null)
    { Settlement = settled == null ? null : new(settled); Equipment = equipment; Remaining = remaining; Changes = true; Payment = pay == null ? null : new(pay); }
    /// <summary>
    /// Requires an edit and sets no payment function.
    /// </summary>
    public static DamageChange PaidByEquipment(float remaining, EquipmentEdit edit)
        => new(remaining, null, null, edit ?? throw new ArgumentNullException(nameof(edit)));
    public static DamageChange Keep => default;
    public static DamageChange Replace(float amount) => new(amount, null);
    /// <summary>
    /// Requires a payment function; the settlement callback is optional.
    /// </summary>
    public static DamageChange Paid(float remaining, Func<bool> pay, Action<bool> settled = null) => new(remaining, pay ?? throw new ArgumentNullException(nameof(pay)), settled);
}
