/*
 * Declares the camera, visual, head, tilt, clock and ZDO members behind the oriented presentation.
 * Most entries share the Required array naming only OrientedPresentation, while the clock and the
 * ZNet instance also list other services. The ZDO entries pair up: GetLong with Set(string, long)
 * for the expiry, and GetVec3 with Set(string, Vector3) for the frame.
 */
using UnityEngine;

namespace Volund.Registry.Dependencies;
internal static class PresentationDependencies
{
    private static readonly Need[] Required = [Need.Required(ServiceCatalog.OrientedPresentation)];
    /// <summary>
    /// GetCameraBaseOffset is declared with a Player argument and a Vector3 return.
    /// </summary>
    internal static readonly MethodDependency Camera = Declare.Method("surface.camera", "Supply the pivot before the game's camera smoothing and obstruction checks.", "assembly_valheim", "GameCamera", "GetCameraBaseOffset", Scope.Instance, returns: "UnityEngine.Vector3", ["Player"], Required);
    internal static readonly MethodDependency Visual = Declare.Method("surface.visual", "Orient the visual and its equipment without rotating the physics root.", "assembly_valheim", "Character", "GetVisual", Scope.Instance, returns: "UnityEngine.GameObject", parameters: [], needs: Required);
    internal static readonly MethodDependency Head = Declare.Method("surface.head", "Locate the displayed head for the camera pivot.", "assembly_valheim", "Character", "GetHeadPoint", Scope.Instance, returns: "UnityEngine.Vector3", parameters: [], needs: Required);
    internal static readonly MethodDependency Tilt = Declare.Method("surface.tilt", "Apply the oriented presentation after native tilt.", "assembly_valheim", "Character", "UpdateGroundTilt", Scope.Instance, returns: "void", ["float"], Required);
    /// <summary>
    /// 'ref UnityEngine.Vector3' marks the third parameter of CollideRay2 as passed by reference.
    /// </summary>
    internal static readonly MethodDependency CameraRay = Declare.Method("surface.camera-ray", "Begin the obstruction sweep at the displayed head.", "assembly_valheim", "GameCamera", "CollideRay2", Scope.Instance, returns: "void", [
        "UnityEngine.Vector3", "UnityEngine.Vector3", "ref UnityEngine.Vector3"
    ], Required);
    /// <summary>
    /// An instance method, so it is read through a ZNet object such as the one the static instance
    /// property below returns.
    /// </summary>
    internal static readonly MethodDependency Time = Declare.Method("surface.clock", "Expire replicated visual frames on the shared game clock.", "assembly_valheim", "ZNet", "GetTimeSeconds", Scope.Instance, returns: "double", parameters: [], needs: [
        Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.WorldClock), Need.Required(ServiceCatalog.DamageCredit),
        Need.Required(ServiceCatalog.BodyHolds)
    ]);
    /// <summary>
    /// Diagnostics is the only Optional need in these files; the other six services listed here are
    /// required.
    /// </summary>
    internal static readonly PropertyDependency Net = Declare.Property("surface.net", "Find the shared clock.", "assembly_valheim", "ZNet", "instance", Scope.Static, propertyType: "ZNet", get: true, set: false, needs: [
        Need.Required(ServiceCatalog.OrientedPresentation), Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.WorldClock),
        Need.Required(ServiceCatalog.DamageCredit), Need.Required(ServiceCatalog.ServerRecords), Need.Required(ServiceCatalog.BodyHolds),
        Need.Optional(ServiceCatalog.Diagnostics)
    ]);
    /// <summary>
    /// Both expiry entries use a string key with a long value; GetEnd and SetEnd differ from the
    /// vector pair only in that value type.
    /// </summary>
    internal static readonly MethodDependency GetEnd = Declare.Method("surface.get-end", "Read the presentation expiry.", "assembly_valheim", "ZDO", "GetLong", Scope.Instance, returns: "long", ["string", "long"], Required);
    internal static readonly MethodDependency SetEnd = Declare.Method("surface.set-end", "Publish presentation expiry.", "assembly_valheim", "ZDO", "Set", Scope.Instance, returns: "void", ["string", "long"], Required);
    internal static readonly MethodDependency GetVector = Declare.Method("surface.get-vector", "Read the owner's oriented visual frame.", "assembly_valheim", "ZDO", "GetVec3", Scope.Instance, returns: "UnityEngine.Vector3", ["string", "UnityEngine.Vector3"], Required);
    internal static readonly MethodDependency SetVector = Declare.Method("surface.set-vector", "Publish the oriented visual frame.", "assembly_valheim", "ZDO", "Set", Scope.Instance, returns: "void", ["string", "UnityEngine.Vector3"], Required);
}
