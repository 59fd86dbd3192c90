/*
 * Static entry points that forward to HoldNetwork to install body-hold rules, check whether a
 * scope's build is closing, and read the longest confirmation time.
 */
using Volund.Game;

namespace Volund;

/// <summary>
/// IsClosing returns false when HoldNetwork.Live is null, while Register goes through
/// HoldNetwork.Running() rather than Live.
/// </summary>
public static class BodyHolds {

    /// <summary>Install <paramref name="rules"/> under <paramref name="scope"/>.</summary>
    public static BodyHoldScope Register(Source scope, BodyHoldRules rules) => HoldNetwork.Running().Register(scope, rules);

    /// <summary>Whether a build under <paramref name="scope"/> is closing.</summary>
    public static bool IsClosing(Source scope) => HoldNetwork.Live?.IsClosing(scope) ?? false;

    /// <summary>The longest confirmation any installed rule set asks for, in seconds.</summary>
    public static double LongestConfirmSeconds => HoldNetwork.LongestConfirm;
}
