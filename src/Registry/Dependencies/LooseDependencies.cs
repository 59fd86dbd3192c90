/*
 * Declares, as static descriptors, the engine and game members that the loose-drop code relies on.
 * Each descriptor holds a dotted key, a purpose sentence, the assembly, type and member name, a
 * static or per-instance scope, a return type and parameter type strings. Each also carries a list
 * of Need entries that pair catalog services with Required or Optional. Nothing here calls those
 * members. Every descriptor is built once, in declaration order, when the class is first
 * initialized.
 */
namespace Volund.Registry.Dependencies;

using static Scope;
using static ServiceCatalog;

internal static class LooseDependencies
{
    /// <summary>
    /// Declared before every descriptor because static field initializers run in textual order.
    /// Moved below a descriptor that uses it, it would still be null when that descriptor is built.
    /// Required is the one-entry list for members needed only by LooseBodies.
    /// </summary>
    private static readonly Need[] Required = { Need.Required(LooseBodies) };
    /// <summary>
    /// Both marks a member that LooseBodies requires and Bodies may use. Sweep, BoxSweep and
    /// WaterSurface share this list.
    /// </summary>
    private static readonly Need[] Both = { Need.Optional(Bodies), Need.Required(LooseBodies) };

    /// <summary>
    /// Sweep is per-instance on Rigidbody, so its parameter list leaves out the body it is called
    /// on. The out prefix in a type string follows how that parameter is written in C#.
    /// </summary>
    internal static readonly MethodDependency Sweep = Declare.Method("loose.sweep",
        "Sweep every attached collider before commanding travel.", "UnityEngine.PhysicsModule", "UnityEngine.Rigidbody", "SweepTest", Instance, "bool",
        ["UnityEngine.Vector3", "out UnityEngine.RaycastHit", "float", "UnityEngine.QueryTriggerInteraction"], Both);

    /// <summary>
    /// The eight strings list the parameters in signature order. That order selects the NonAlloc
    /// form, which fills a caller-supplied RaycastHit array and returns the hit count as an int.
    /// </summary>
    internal static readonly MethodDependency BoxSweep = Declare.Method("loose.box-sweep",
        "Check beyond an allowed character or support contact.", "UnityEngine.PhysicsModule", "UnityEngine.Physics", "BoxCastNonAlloc", Static, "int",
        ["UnityEngine.Vector3", "UnityEngine.Vector3", "UnityEngine.Vector3", "UnityEngine.RaycastHit[]", "UnityEngine.Quaternion", "float", "int", "UnityEngine.QueryTriggerInteraction"], Both);

    /// <summary>
    /// Nearby lists four services, each as required, which is more than any other descriptor here.
    /// Like BoxSweep, it writes into a caller-supplied Collider array and returns a count.
    /// </summary>
    internal static readonly MethodDependency Nearby = Declare.Method("loose.nearby",
        "Check clearance along the descent to the landing patch.", "UnityEngine.PhysicsModule", "UnityEngine.Physics", "OverlapCapsuleNonAlloc", Static, "int",
        ["UnityEngine.Vector3", "UnityEngine.Vector3", "float", "UnityEngine.Collider[]", "int", "UnityEngine.QueryTriggerInteraction"],
        [Need.Required(LooseBodies), Need.Required(PlayerContacts), Need.Required(SurfaceFootprints), Need.Required(OrientedPresentation)]);

    /// <summary>
    /// Penetration is the only descriptor whose sole need is optional. A Need list cannot be taken
    /// to hold a required entry.
    /// </summary>
    internal static readonly MethodDependency Penetration = Declare.Method("loose.character-overlap",
        "Test the solved item shape against a character even when their physics layers ignore each other.", "UnityEngine.PhysicsModule", "UnityEngine.Physics", "ComputePenetration", Static, "bool",
        ["UnityEngine.Collider", "UnityEngine.Vector3", "UnityEngine.Quaternion", "UnityEngine.Collider", "UnityEngine.Vector3", "UnityEngine.Quaternion", "out UnityEngine.Vector3", "out float"],
        [Need.Optional(LooseBodies)]);

    /// <summary>
    /// Players takes no parameters, written as an empty list. Its return type is spelled out as the
    /// full generic List of Player.
    /// </summary>
    internal static readonly MethodDependency Players = Declare.Method("loose.players",
        "Locate players beneath an uncontrolled release.", "assembly_valheim", "Player", "GetAllPlayers", Static,
        "System.Collections.Generic.List<Player>", [], Required);

    internal static readonly MethodDependency Ground = Declare.Method("loose.ground",
        "Measure static support while ignoring the drop itself and dynamic bodies.", "UnityEngine.PhysicsModule", "UnityEngine.Physics", "RaycastNonAlloc", Static, "int",
        ["UnityEngine.Vector3", "UnityEngine.Vector3", "UnityEngine.RaycastHit[]", "float", "int", "UnityEngine.QueryTriggerInteraction"],
        [Need.Optional(Bodies), Need.Required(LooseBodies), Need.Required(SurfaceFootprints)]);

    /// <summary>
    /// Fields go through Declare.Field, which takes no parameter list, only the field's type
    /// string, here int.
    /// </summary>
    internal static readonly FieldDependency Width = Declare.Field("loose.terrain-width",
        "Bound local vertex coordinates to the measured terrain collider.", "assembly_valheim", "Heightmap", "m_width", Instance, "int", Required);

    internal static readonly FieldDependency Scale = Declare.Field("loose.terrain-scale",
        "Locate the triangle under a landing sample.", "assembly_valheim", "Heightmap", "m_scale", Instance, "float", Required);

    /// <summary>
    /// Vertex reads one terrain height from two int indices. Width, declared above, bounds those
    /// indices.
    /// </summary>
    internal static readonly MethodDependency Vertex = Declare.Method("loose.terrain-height",
        "Read live terrain vertices along the landing corridor.", "assembly_valheim", "Heightmap", "GetHeight", Instance, "float",
        ["int", "int"], Required);

    internal static readonly MethodDependency WaterSurface = Declare.Method("loose.water-surface",
        "Read the live wave height in the measured water volume.", "assembly_valheim", "WaterVolume", "GetWaterSurface", Instance, "float",
        ["UnityEngine.Vector3", "float"], Both);

    internal static readonly MethodDependency LiquidSurface = Declare.Method("loose.liquid-surface",
        "Read the live height of a non-water liquid in the measured corridor.", "assembly_valheim", "LiquidSurface", "GetSurface", Instance, "float",
        ["UnityEngine.Vector3"], Required);

    internal static readonly FieldDependency WardRadius = Declare.Field("loose.ward-radius",
        "Invalidate cached ward bounds when their radius changes.", "assembly_valheim", "PrivateArea", "m_radius", Instance, "float", Required);

    /// <summary>
    /// The static Zones property returns the ZoneSystem instance on which the per-instance Loaded
    /// method is declared. Its two boolean arguments are passed as written.
    /// </summary>
    internal static readonly PropertyDependency Zones = Declare.Property("loose.zones",
        "Locate the local loaded-zone map.", "assembly_valheim", "ZoneSystem", "instance", Static, "ZoneSystem", true, false,
        [Need.Optional(Bodies), Need.Required(LooseBodies), Need.Required(SurfaceFootprints)]);

    internal static readonly MethodDependency Loaded = Declare.Method("loose.loaded",
        "Refuse a path leaving loaded terrain.", "assembly_valheim", "ZoneSystem", "IsZoneLoaded", Instance, "bool",
        ["UnityEngine.Vector3"], Required);

    /// <summary>
    /// Unlike Loaded, Zone is static, so it needs no ZoneSystem instance. It maps a position to the
    /// game's Vector2s type.
    /// </summary>
    internal static readonly MethodDependency Zone = Declare.Method("loose.zone",
        "Check each zone touched by the swept footprint.", "assembly_valheim", "ZoneSystem", "GetZone", Static, "Vector2s",
        ["UnityEngine.Vector3"], Required);

    internal static readonly MethodDependency Ready = Declare.Method("loose.ready",
        "Require nearby replicated wards and structures to have loaded instances.", "assembly_valheim", "ZNetScene", "IsAreaReady", Instance, "bool",
        ["UnityEngine.Vector3"], Required);

    /// <summary>
    /// Wards is a static list on PrivateArea. Enabled and Inside, below, are per-instance members
    /// of the same type, and WardRadius is one of its fields.
    /// </summary>
    internal static readonly FieldDependency Wards = Declare.Field("loose.wards",
        "Visit enabled wards independent of local access.", "assembly_valheim", "PrivateArea", "m_allAreas", Static, "System.Collections.Generic.List<PrivateArea>", Required);

    internal static readonly MethodDependency Enabled = Declare.Method("loose.enabled",
        "Ignore disabled wards.", "assembly_valheim", "PrivateArea", "IsEnabled", Instance, "bool", [], Required);

    internal static readonly MethodDependency Inside = Declare.Method("loose.inside",
        "Measure the expanded ward boundary.", "assembly_valheim", "PrivateArea", "IsInside", Instance, "bool", ["UnityEngine.Vector3", "float"], Required);

    /// <summary>
    /// Liquid is the only descriptor that names Motion, and it names it as optional. LooseBodies
    /// and SurfaceFootprints require it.
    /// </summary>
    internal static readonly MethodDependency Liquid = Declare.Method("loose.liquid",
        "Measure water height for landings and surface movement, with tar filtered separately.", "assembly_valheim", "Floating", "GetLiquidLevel", Static, "float",
        ["UnityEngine.Vector3", "float", "LiquidType"], [Need.Required(LooseBodies), Need.Required(SurfaceFootprints), Need.Optional(Motion)]);

    /// <summary>
    /// Identity shares its three-need list with Ground and Zones: Bodies optional, LooseBodies and
    /// SurfaceFootprints required.
    /// </summary>
    internal static readonly FieldDependency Identity = Declare.Field("loose.identity",
        "Pin the drop to its network identity.", "assembly_valheim", "ZDO", "m_uid", Instance, "ZDOID",
        [Need.Optional(Bodies), Need.Required(LooseBodies), Need.Required(SurfaceFootprints)]);

    internal static readonly MethodDependency Placed = Declare.Method("loose.placed",
        "Refuse placed items.", "assembly_valheim", "ItemDrop", "IsPiece", Instance, "bool", [], Required);

    /// <summary>
    /// Drops is a static list of ItemDrop. Placed, above, is a per-instance test on the same type.
    /// </summary>
    internal static readonly FieldDependency Drops = Declare.Field("loose.drops",
        "Find nearby dropped bodies for observer presentation.", "assembly_valheim", "ItemDrop", "s_instances", Static, "System.Collections.Generic.List<ItemDrop>", Required);
}
