using System;

namespace Volund.Registry.Dependencies;

internal static class LocationComponents
{
    /// <summary>
    /// Every service that may recognise location components lists them as optional.
    /// </summary>
    private static readonly Need[] Optional =
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints),
    };

    /// <summary>
    /// Resolved from the game assembly, unlike the asset holder.
    /// </summary>
    internal static readonly TypeDependency LodFade = Declare.Type(
        "body.location-lod-fade",
        "Recognise the component that fades renderers on fixed location geometry.",
        "assembly_valheim", "LodFadeInOut", Optional);

    /// <summary>
    /// Resolved from its own assembly, using the type name exactly as written here.
    /// </summary>
    internal static readonly TypeDependency AssetHolder = Declare.Type(
        "body.location-asset-holder",
        "Recognise the component that retains assets for a location or dungeon instance.",
        "SoftReferenceableAssets", "SoftReferenceableAssets.ReferenceHolder", Optional);

    /// <summary>
    /// A null type never matches, even when a dependency's Resolved value is also null.
    /// </summary>
    internal static bool Allows(Type? actual) =>
        actual != null && (actual == LodFade.Resolved || actual == AssetHolder.Resolved);
}
