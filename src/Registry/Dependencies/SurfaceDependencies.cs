/*
 * Declares the game and physics members used by the surface-footprint feature: the character's
 * ground layer mask, its slide angle, and the capsule sweep call. Most entries share one
 * requirement. The layer mask also lists a second service.
 */
using System;
using Volund.Registry.Dependencies;

namespace Volund.Registry.Dependencies
{
    internal static class SurfaceDependencies
    {
        /// <summary>
        /// This array is declared first because static initializers run in textual order. The
        /// entries below would otherwise read it as null.
        /// </summary>
        private static readonly Need[] Required = { Need.Required(ServiceCatalog.SurfaceFootprints) };

        /// <summary>
        /// This entry builds its own requirement list instead of the shared array, so it depends on
        /// both the footprint and oriented-presentation services.
        /// </summary>
        internal static readonly FieldDependency Solid =
            Declare.Field(
                "surface.solids", "Native character solid geometry layers.",
                "assembly_valheim", "Character", "s_groundRayMask", Scope.Static, "int",
                new[] { Need.Required(ServiceCatalog.SurfaceFootprints), Need.Required(ServiceCatalog.OrientedPresentation) });

        internal static readonly MethodDependency SlideAngle =
            Declare.Method(
                "surface.slide-angle", "Native maximum walking slope in degrees.",
                "assembly_valheim", "Character", "GetSlideAngle", Scope.Instance,
                "float", Array.Empty<string>(), Required);

        /// <summary>
        /// The eight parameters follow the CapsuleCastNonAlloc overload: two capsule end points,
        /// radius, direction, a caller-supplied hit buffer, maximum distance, layer mask and
        /// trigger handling. The int result is the number of hits written into the buffer.
        /// </summary>
        internal static readonly MethodDependency Sweep =
            Declare.Method(
                "surface.sweep", "Sweep the upright and oriented capsule envelopes.",
                "UnityEngine.PhysicsModule", "UnityEngine.Physics", "CapsuleCastNonAlloc",
                Scope.Static, "int",
                new[]
                {
                    "UnityEngine.Vector3", "UnityEngine.Vector3", "float",
                    "UnityEngine.Vector3", "UnityEngine.RaycastHit[]", "float",
                    "int", "UnityEngine.QueryTriggerInteraction",
                },
                Required);
    }
}
