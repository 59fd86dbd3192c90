/*
 * Declares the game members that the oriented presentation hooks or calls. Each is a registry
 * entry giving an id, a purpose, the assembly, the declaring type, the member name, static or
 * instance scope, the return or value type, the parameter types and the services that need it.
 * Entries are resolved in the start-up self-check. A binding over an entry that did not resolve
 * throws DependencyUnavailableException on first use. A field or property binding also throws when
 * the formatted name of its value type differs from the declared type string.
 */
using Volund.Registry.Ledger;

namespace Volund.Registry.Dependencies;

/// <summary>
/// The physical orientation's native presentation points, declared rather than trusted.
/// </summary>
internal static class PresentationDependencies
{
    /// <summary>
    /// One array shared by every entry here, so each is required by the oriented presentation
    /// service.
    /// </summary>
    private static readonly Need[] Required = { Need.Required(ServiceCatalog.OrientedPresentation) };

    internal static readonly MethodDependency Camera = Declare.Method(
        "surface.camera", "Supply the pivot before the game's camera smoothing and obstruction checks.",
        "assembly_valheim", "GameCamera", nameof(GameCamera.GetCameraBaseOffset),
        Scope.Instance, "UnityEngine.Vector3", new[] { "Player" }, Required);

    internal static readonly MethodDependency Visual = Declare.Method(
        "surface.visual", "Orient the visual and its equipment without rotating the physics root.",
        "assembly_valheim", "Character", nameof(Character.GetVisual),
        Scope.Instance, "UnityEngine.GameObject", System.Array.Empty<string>(), Required);

    internal static readonly MethodDependency Head = Declare.Method(
        "surface.head", "Locate the displayed head for the camera pivot.",
        "assembly_valheim", "Character", nameof(Character.GetHeadPoint),
        Scope.Instance, "UnityEngine.Vector3", System.Array.Empty<string>(), Required);

    internal static readonly MethodDependency Tilt = Declare.Method(
        "surface.tilt", "Apply the oriented presentation after native tilt.",
        "assembly_valheim", "Character", nameof(Character.UpdateGroundTilt),
        Scope.Instance, "void", new[] { "float" }, Required);

    /// <summary>
    /// The third parameter is passed by reference, written with a ref prefix in the parameter list.
    /// </summary>
    internal static readonly MethodDependency CameraRay = Declare.Method(
        "surface.camera-ray", "Begin the obstruction sweep at the displayed head.",
        "assembly_valheim", "GameCamera", nameof(GameCamera.CollideRay2),
        Scope.Instance, "void", new[] { "UnityEngine.Vector3", "UnityEngine.Vector3", "ref UnityEngine.Vector3" }, Required);

    /// <summary>
    /// Net, a static property, supplies the ZNet instance on which this instance method reads the
    /// clock.
    /// </summary>
    internal static readonly MethodDependency Time = Declare.Method(
        "surface.clock", "Expire replicated visual frames on the shared game clock.",
        "assembly_valheim", "ZNet", nameof(ZNet.GetTimeSeconds),
        Scope.Instance, "double", System.Array.Empty<string>(), Required);

    internal static readonly PropertyDependency Net = Declare.Property(
        "surface.net", "Find the shared clock.",
        "assembly_valheim", "ZNet", nameof(ZNet.instance),
        Scope.Static, "ZNet", true, false, Required);

    /// <summary>
    /// Expiry is read as a long, matching the value type SetEnd publishes.
    /// </summary>
    internal static readonly MethodDependency GetEnd = Declare.Method(
        "surface.get-end", "Read the presentation expiry.",
        "assembly_valheim", "ZDO", nameof(ZDO.GetLong),
        Scope.Instance, "long", new[] { "string", "long" }, Required);

    /// <summary>
    /// SetEnd and SetVector name the same ZDO.Set member. Only their parameter lists, string with
    /// long versus string with Vector3, tell the overloads apart.
    /// </summary>
    internal static readonly MethodDependency SetEnd = Declare.Method(
        "surface.set-end", "Publish presentation expiry.",
        "assembly_valheim", "ZDO", nameof(ZDO.Set),
        Scope.Instance, "void", new[] { "string", "long" }, Required);

    internal static readonly MethodDependency GetVector = Declare.Method(
        "surface.get-vector", "Read the owner's oriented visual frame.",
        "assembly_valheim", "ZDO", nameof(ZDO.GetVec3),
        Scope.Instance, "UnityEngine.Vector3", new[] { "string", "UnityEngine.Vector3" }, Required);

    internal static readonly MethodDependency SetVector = Declare.Method(
        "surface.set-vector", "Publish the oriented visual frame.",
        "assembly_valheim", "ZDO", nameof(ZDO.Set),
        Scope.Instance, "void", new[] { "string", "UnityEngine.Vector3" }, Required);
}
