/*
 * Declares the player controls method used by the test-input feature. It lists three required
 * services rather than one shared requirement.
 */
using Volund.Registry.Dependencies;

namespace Volund.Registry.Dependencies
{
    internal static class TestInputDependencies
    {
        /// <summary>
        /// The parameter list is one Vector3 followed by eleven bools in order. The full count and
        /// order identify this exact SetControls signature.
        /// </summary>
        internal static readonly MethodDependency SetControls =
            Declare.Method(
                "player.set-controls",
                "Postfix point where a scenario's movement direction replaces the player's physical input.",
                "assembly_valheim", "Player", "SetControls", Scope.Instance, "void",
                new[]
                {
                    "UnityEngine.Vector3", "bool", "bool", "bool", "bool", "bool",
                    "bool", "bool", "bool", "bool", "bool", "bool",
                },
                new[]
                {
                    Need.Required(ServiceCatalog.TestInput),
                    Need.Required(ServiceCatalog.PlayerPose),
                    Need.Required(ServiceCatalog.TraversalInput),
                });
    }
}
