/*
 * Recognises a runtime Type as one of two location components, each declared as an optional type
 * dependency. Allows compares by reference, so subclasses never match, and it rejects null before
 * comparing.
 */
namespace Volund.Registry.Dependencies;

using System;
using Volund.Contracts;

/// <summary>
/// Components that may be found on a location rather than anything this plugin declared.
///
/// The SoftReferenceableAssets holder is resolved by name so that it need not be linked.
/// </summary>
internal static class LocationComponents
{
    /// <summary>True only for one of the two recognised location components.</summary>
    internal static bool Allows(Type actual)
        => actual is not null && (ReferenceEquals(actual, LodFade.Resolved) || ReferenceEquals(actual, AssetHolder.Resolved));

    /// <summary>
    /// Static initializers run in textual order, so this array must stay above LodFade and
    /// AssetHolder, which would otherwise receive null.
    /// </summary>
    static readonly Need[] Optional =
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    };

    /// <summary>
    /// Every need here is optional, across three services.
    /// </summary>
    internal static readonly TypeDependency LodFade = Declare.Type("body.location-lod-fade",
        "Recognise the component that fades renderers on fixed location geometry.",
        "assembly_valheim", "LodFadeInOut", Optional);

    // Resolved by name so the plugin need not reference the soft-asset package.
    internal static readonly TypeDependency AssetHolder = Declare.Type("body.location-asset-holder",
        "Recognise the component that retains assets for a location or dungeon instance.",
        "SoftReferenceableAssets", "SoftReferenceableAssets.ReferenceHolder", Optional);
}
