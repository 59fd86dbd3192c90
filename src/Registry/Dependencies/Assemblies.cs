/*
 * Holds constant assembly names for use under the registry dependency namespace.
 */
namespace Volund.Registry.Dependencies;

internal static class Assemblies
{
    internal const string Valheim = "assembly_valheim";

    internal const string UnityPhysics = "UnityEngine.PhysicsModule";

    internal const string UnityAnimation = "UnityEngine.AnimationModule";
}
