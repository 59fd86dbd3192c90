using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// The integration test bench's control seam, declared rather than trusted with a literal
/// name and an unanchored arity.
/// </summary>
internal static class TestInputDependencies
{
    /// <summary>
    /// Postfix point: while a scenario is the directive, its direction replaces the player's
    /// native movement result. Postfix, so the native result is fully computed before it is
    /// overwritten.
    /// </summary>
    internal static readonly MethodDependency SetControls = Declare.Method(
        "player.set-controls", "Postfix point where a scenario's movement direction replaces the player's physical input.",
        "assembly_valheim", "Player", nameof(Player.SetControls),
        Scope.Instance, "void", new[]
        {
            "UnityEngine.Vector3", "bool", "bool", "bool", "bool", "bool", "bool",
            "bool", "bool", "bool", "bool", "bool",
        },
        new[] { Need.Required(ServiceCatalog.TestInput), Need.Required(ServiceCatalog.PlayerPose), Need.Required(ServiceCatalog.TraversalInput) });
}
