using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// The surface and underfoot seams' native anchors, declared rather than trusted with a name
/// and an arity: the solid-geometry mask, the walking angle and the sweep bridge.
/// </summary>
internal static class SurfaceDependencies
{
    /// <summary>
    /// Slide angle and sweep need only the footprint service; the solids field builds its own list
    /// because presentation reads the same mask. The sweep lives in the engine's physics module, so
    /// it names UnityEngine.PhysicsModule rather than the game assembly.
    /// </summary>
    private static readonly Need[] Required = { Need.Required(ServiceCatalog.SurfaceFootprints) };

    /// <summary>
    /// The layers the character's ground checks use.
    /// </summary>
    internal static readonly FieldDependency Solid = Declare.Field(
        "surface.solids", "Native character solid geometry layers.",
        "assembly_valheim", "Character", nameof(Character.s_groundRayMask), Scope.Static,
        "int", new[] { Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation) });

    /// <summary>
    /// The client's own maximum walking slope.
    /// </summary>
    internal static readonly MethodDependency SlideAngle = Declare.Method(
        "surface.slide-angle", "Native maximum walking slope in degrees.",
        "assembly_valheim", "Character", nameof(Character.GetSlideAngle),
        Scope.Instance, "float", System.Array.Empty<string>(), Required);

    /// <summary>
    /// The engine's own non-allocating capsule sweep.
    /// </summary>
    internal static readonly MethodDependency Sweep = Declare.Method(
        "surface.sweep", "Sweep the upright and oriented capsule envelopes.",
        "UnityEngine.PhysicsModule", "UnityEngine.Physics", "CapsuleCastNonAlloc",
        Scope.Static, "int", new[]
        {
            "UnityEngine.Vector3", "UnityEngine.Vector3", "float",
            "UnityEngine.Vector3", "UnityEngine.RaycastHit[]", "float",
            "int", "UnityEngine.QueryTriggerInteraction",
        }, Required);
}
