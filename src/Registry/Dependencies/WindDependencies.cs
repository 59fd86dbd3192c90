/*
 * Declares two character state queries for the wind feature. Each entry also lists the motion
 * service: as optional for the crouch check and as required for the intro check.
 */
using Volund.Registry.Dependencies;

namespace Volund.Registry.Dependencies
{
    internal static class WindDependencies
    {
        /// <summary>
        /// A const is substituted at compile time, so unlike a static readonly array its position
        /// among the fields does not matter.
        /// </summary>
        private const string Game = "assembly_valheim";

        /// <summary>
        /// new string[0] declares that the method takes no parameters.
        /// </summary>
        internal static readonly MethodDependency IsCrouching =
            Declare.Method(
                "character.is-crouching",
                "Crouching reduces the push a player feels; a controller's frame reports the stance.",
                Game, "Character", "IsCrouching", Scope.Instance, "bool", new string[0],
                new[] { Need.Required(ServiceCatalog.Wind), Need.Optional(ServiceCatalog.Motion) });

        internal static readonly MethodDependency InIntro =
            Declare.Method(
                "character.in-intro",
                "No push and no controller during the arrival intro.",
                Game, "Character", "InIntro", Scope.Instance, "bool", new string[0],
                new[] { Need.Required(ServiceCatalog.Wind), Need.Required(ServiceCatalog.Motion) });
    }
}
