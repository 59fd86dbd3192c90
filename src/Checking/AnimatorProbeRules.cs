using Volund.Registry;

namespace Volund.Checking;

/// <summary>
/// The judgement for a parameter the player's animator handed us. A creature-only key that is
/// absent on the player is not a failure.
/// </summary>
internal static class AnimatorProbeRules
{
    internal static EntryResult Judge(NamedKeyDependency d, string foundType, int parameterCount)
    {
        // Compared by the enum member's name, case-sensitively, so foundType must be spelled as
        // that name is.
        string expected = d.AnimatorType.ToString();
        if (foundType == null)
        {
            if (!d.CreatureOnly)
                return new EntryResult(d, EntryOutcome.Missing, null, $"The local player's animator has no parameter \"{d.Key}\" ({parameterCount} parameters).");
            // Absence of a creature-only key passes as Ok; the parameter count goes into the
            // detail for context.
            return new EntryResult(d, EntryOutcome.Ok, "absent on the player (creature-only)", $"The local player's animator has no parameter \"{d.Key}\" ({parameterCount} parameters), as in the game itself: only creature controllers carry it, and the game's writes to it on a player do nothing.");
        }
        if (foundType != expected)
            return new EntryResult(d, EntryOutcome.Changed, $"{foundType.ToLowerInvariant()} parameter \"{d.Key}\"", $"Animator parameter \"{d.Key}\" is a {foundType}, not a {expected}.");
        return new EntryResult(d, EntryOutcome.Ok, $"{expected.ToLowerInvariant()} parameter \"{d.Key}\"", "Seen on the local player's animator.");
    }
}
