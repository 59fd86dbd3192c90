using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// Wind's native points: the crouch query that reduces the push a player feels, and the
/// arrival intro during which there is no push.
/// </summary>
internal static class WindDependencies
{
    private const string Game = "assembly_valheim";

    /// <summary>
    /// Motion is optional here but required for the intro check: the stance query still serves wind
    /// when no controller is running.
    /// </summary>
    internal static readonly MethodDependency IsCrouching = Declare.Method(
        "character.is-crouching", "Crouching reduces the push a player feels; a controller's frame reports the stance.",
        Game, "Character", nameof(Character.IsCrouching),
        Scope.Instance, "bool", System.Array.Empty<string>(),
        new[] { Need.Required(ServiceCatalog.Wind), Need.Optional(ServiceCatalog.Motion) });

    /// <summary>
    /// Both services need this, since the intro suspends wind push and the controller alike.
    /// </summary>
    internal static readonly MethodDependency InIntro = Declare.Method(
        "character.in-intro", "No push and no controller during the arrival intro.",
        Game, "Character", nameof(Character.InIntro),
        Scope.Instance, "bool", System.Array.Empty<string>(),
        new[] { Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Motion) });
}
