/*
 * Declares, as static read-only entries, the game and engine members that the Bodies, LooseBodies
 * and SurfaceFootprints services reach into. Each entry gives an id, a one-line purpose, the
 * owning assembly, the declaring type, the member name, whether it is static or instance, its
 * value or return type, and, for methods, its parameter types. Each entry ends with a Need list.
 * That list ties the entry to services in ServiceCatalog and marks it Required or Optional for
 * each, so one member can be essential to one service and only optional to another. The shared
 * arrays at the top hold the most common combinations, and entries with other combinations build
 * their own inline.
 */
using System;
using Volund.Contracts;

namespace Volund.Registry.Dependencies;

internal static class BodyDependencies
{
    /// <summary>
    /// Static field initializers run in textual order, so these shared arrays must stay above every
    /// entry that uses them; if they were moved below, those entries would receive null. The arrays
    /// are also shared by reference, so changing one element changes the needs of every entry built
    /// from it. Required makes an entry essential to Bodies alone.
    /// </summary>
    private static readonly Need[] Required = new[] { Need.Required(ServiceCatalog.Bodies) };
    /// <summary>
    /// Both makes an entry required by Bodies and LooseBodies alike; the identity, ownership,
    /// record, network-peer and physics-query entries further down use it.
    /// </summary>
    private static readonly Need[] Both = new[] { Need.Required(ServiceCatalog.Bodies), Need.Required(ServiceCatalog.LooseBodies) };
    /// <summary>
    /// Lists both body services, but as Optional rather than Required; in this file only
    /// ContactSweepAll uses it.
    /// </summary>
    private static readonly Need[] NaturalContacts = new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies)
    };

    /// <summary>
    /// The 'ref WaterVolume' spelling marks the second parameter as passed by reference, and the
    /// Need list here is optional for Bodies only.
    /// </summary>
    internal static readonly MethodDependency WaterVolumeAt = Declare.Method("body.water-volume-at", "Identify the water volume over fixed footing.", "assembly_valheim", "Floating", "GetWaterLevel", Scope.Static, "float", new[] { "UnityEngine.Vector3", "ref WaterVolume" }, new[] { Need.Optional(ServiceCatalog.Bodies) });
    /// <summary>
    /// Carries the same single optional Bodies need as WaterVolumeAt, whose by-ref WaterVolume
    /// parameter is the type this instance field is declared on.
    /// </summary>
    internal static readonly FieldDependency WaterOffset = Declare.Field("body.water-offset", "Read the local still-water line when a wave covers fixed footing.", "assembly_valheim", "WaterVolume", "m_surfaceOffset", Scope.Instance, "float", new[] { Need.Optional(ServiceCatalog.Bodies) });
    /// <summary>
    /// BaseTick through GetAI, and the Flying to Path group below, use the shared Required array,
    /// so Bodies alone depends on them.
    /// </summary>
    internal static readonly MethodDependency BaseTick = Declare.Method("body.basetick", "End the derived decision branch after owner maintenance.", "assembly_valheim", "BaseAI", "UpdateAI", Scope.Instance, "bool", new[] { "float" }, Required);
    internal static readonly MethodDependency GetAI = Declare.Method("body.getai", "Select the ground creature adapter.", "assembly_valheim", "Character", "GetBaseAI", Scope.Instance, "BaseAI", Array.Empty<string>(), Required);
    /// <summary>
    /// The three parameter types select the Rigidbody.SweepTestAll overload that takes a direction,
    /// a maximum distance and a trigger-interaction mode, and returns every hit rather than only
    /// the first.
    /// </summary>
    internal static readonly MethodDependency ContactSweepAll = Declare.Method("body.contact-sweep-all", "Find obstructions beyond the selected fixed surface using the subject's real shapes.", "UnityEngine.PhysicsModule", "UnityEngine.Rigidbody", "SweepTestAll", Scope.Instance, "UnityEngine.RaycastHit[]", new[] { "UnityEngine.Vector3", "float", "UnityEngine.QueryTriggerInteraction" }, NaturalContacts);
    /// <summary>
    /// ContactLocation, ContactGroundHeight, ContactSnapOffset, StandVisual and StoneEffect each
    /// build an identical inline array with all three services Optional, instead of sharing one
    /// array.
    /// </summary>
    internal static readonly MethodDependency ContactLocation = Declare.Method("body.contact-location", "Find the loaded location whose layout can identify a detached network support.", "assembly_valheim", "Location", "GetLocation", Scope.Static, "Location", new[] { "UnityEngine.Vector3", "bool" }, new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly MethodDependency ContactGroundHeight = Declare.Method("body.contact-ground-height", "Verify a detached location slot after vanilla snaps it to terrain.", "assembly_valheim", "ZoneSystem", "GetGroundHeight", Scope.Instance, "float", new[] { "UnityEngine.Vector3" }, new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly FieldDependency ContactSnapOffset = Declare.Field("body.contact-snap-offset", "Reconstruct the terrain height of a snapped location prefab.", "assembly_valheim", "SnapToGround", "m_offset", Scope.Instance, "float", new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly FieldDependency StandVisual = Declare.Field("body.stand-visual", "Exclude the removable display from the fixed geometry of a location stand.", "assembly_valheim", "ItemStand", "m_visualItem", Scope.Instance, "UnityEngine.GameObject", new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly FieldDependency StoneEffect = Declare.Field("body.boss-stone-effect", "Exclude the switchable effect from a location stone's fixed geometry.", "assembly_valheim", "BossStone", "m_activeEffect", Scope.Instance, "UnityEngine.GameObject", new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    /// <summary>
    /// Vegetation, VegetationPrefab and ViewPrefabName differ from the contact entries only in
    /// making SurfaceFootprints Required while both body services stay Optional.
    /// </summary>
    internal static readonly FieldDependency Vegetation = Declare.Field("body.natural-prefabs", "Identify stationary world-generated supports.", "assembly_valheim", "ZoneSystem", "m_vegetation", Scope.Instance, "System.Collections.Generic.List<ZoneSystem+ZoneVegetation>", new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    /// <summary>
    /// 'ZoneSystem+ZoneVegetation' is the .NET reflection spelling of a nested type, here
    /// ZoneVegetation declared inside ZoneSystem, which matches the element type of the Vegetation
    /// list.
    /// </summary>
    internal static readonly FieldDependency VegetationPrefab = Declare.Field("body.natural-prefab", "Resolve each registered natural support prefab.", "assembly_valheim", "ZoneSystem+ZoneVegetation", "m_prefab", Scope.Instance, "UnityEngine.GameObject", new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly MethodDependency ViewPrefabName = Declare.Method("body.view-prefab-name", "Look up a loaded support in the world's natural prefab list.", "assembly_valheim", "ZNetView", "GetPrefabName", Scope.Instance, "string", Array.Empty<string>(), new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Optional(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    /// <summary>
    /// Optional for Bodies and required for SurfaceFootprints, with no LooseBodies need at all.
    /// </summary>
    internal static readonly MethodDependency GroundCollider = Declare.Method("body.ground-collider", "Match the selected foot contact to the owner's grounded collider.", "assembly_valheim", "Character", "GetLastGroundCollider", Scope.Instance, "UnityEngine.Collider", Array.Empty<string>(), new[]
    {
        Need.Optional(ServiceCatalog.Bodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    /// <summary>
    /// The narrowest Need list in the file: a single Optional SurfaceFootprints entry.
    /// </summary>
    internal static readonly FieldDependency GroundPoint = Declare.Field("body.ground-point", "Join a terrain landing to the support tile near the owner's ground point.", "assembly_valheim", "Character", "m_groundContactPoint", Scope.Instance, "UnityEngine.Vector3", new[]
    {
        Need.Optional(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly MethodDependency Flying = Declare.Method("body.flying", "Hand movement back on flight.", "assembly_valheim", "Character", "IsFlying", Scope.Instance, "bool", Array.Empty<string>(), Required);
    internal static readonly MethodDependency Liquid = Declare.Method("body.liquid", "Hand movement back in liquid.", "assembly_valheim", "Character", "InLiquid", Scope.Instance, "bool", Array.Empty<string>(), Required);
    internal static readonly MethodDependency Attack = Declare.Method("body.attack", "Reject attacks that already own movement.", "assembly_valheim", "Character", "InAttack", Scope.Instance, "bool", Array.Empty<string>(), Required);
    internal static readonly MethodDependency Sleeping = Declare.Method("body.sleeping", "A sleeping creature does not enter the walking branch.", "assembly_valheim", "BaseAI", "IsSleeping", Scope.Instance, "bool", Array.Empty<string>(), Required);
    internal static readonly FieldDependency PathTime = Declare.Field("body.pathtime", "Invalidate path reuse when movement returns.", "assembly_valheim", "BaseAI", "m_lastFindPathTime", Scope.Instance, "float", Required);
    internal static readonly FieldDependency JumpTime = Declare.Field("body.jumptime", "Clear queued jumping on handback.", "assembly_valheim", "BaseAI", "m_jumpTimer", Scope.Instance, "float", Required);
    internal static readonly FieldDependency Path = Declare.Field("body.path", "Discard path points from before the displacement.", "assembly_valheim", "BaseAI", "m_path", Scope.Instance, "System.Collections.Generic.List<UnityEngine.Vector3>", Required);
    /// <summary>
    /// From Lookup onward, most entries use Both. The exceptions are Eye, Capsule and ViewData,
    /// which carry their own wider Required lists.
    /// </summary>
    internal static readonly MethodDependency Lookup = Declare.Method("body.lookup", "Resolve server data without loading a zone.", "assembly_valheim", "ZDOMan", "GetZDO", Scope.Instance, "ZDO", new[] { "ZDOID" }, Both);
    internal static readonly MethodDependency Owner = Declare.Method("body.owner", "Resolve current authority for an object.", "assembly_valheim", "ZDO", "GetOwner", Scope.Instance, "long", Array.Empty<string>(), Both);
    internal static readonly MethodDependency Find = Declare.Method("body.find", "Find only the local incarnation.", "assembly_valheim", "ZNetScene", "FindInstance", Scope.Instance, "UnityEngine.GameObject", new[] { "ZDOID" }, Both);
    internal static readonly MethodDependency Record = Declare.Method("body.record", "Read the complete owner record.", "assembly_valheim", "ZDO", "GetByteArray", Scope.Instance, "byte[]", new[] { "string", "byte[]" }, Both);
    /// <summary>
    /// The (string, byte[]) parameter list is what separates this ZDO.Set from the (string, float)
    /// ZDO.Set declared under a different id in GrowthDependencies, since both share one type and
    /// member name.
    /// </summary>
    internal static readonly MethodDependency Publish = Declare.Method("body.publish", "Write a complete record on the current owner.", "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", new[] { "string", "byte[]" }, Both);
    /// <summary>
    /// Eye and Capsule make all three services Required, unlike the contact entries above, where
    /// the same three services are only Optional.
    /// </summary>
    internal static readonly MethodDependency Eye = Declare.Method("body.eye", "Measure nearest reachable contact from the caster.", "assembly_valheim", "Character", "GetEyePoint", Scope.Instance, "UnityEngine.Vector3", Array.Empty<string>(), new[]
    {
        Need.Required(ServiceCatalog.Bodies),
        Need.Required(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly MethodDependency Capsule = Declare.Method("body.capsule", "Find the nearest point on the creature.", "assembly_valheim", "Character", "GetCollider", Scope.Instance, "UnityEngine.CapsuleCollider", Array.Empty<string>(), new[]
    {
        Need.Required(ServiceCatalog.Bodies),
        Need.Required(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints)
    });
    internal static readonly MethodDependency ObjectId = Declare.Method("body.objectid", "Capture the object identity on selection.", "assembly_valheim", "Character", "GetZDOID", Scope.Instance, "ZDOID", Array.Empty<string>(), Both);
    internal static readonly MethodDependency PlayerId = Declare.Method("body.playerid", "Resolve the player identity on a remote character.", "assembly_valheim", "ZDO", "GetLong", Scope.Instance, "long", new[] { "string", "long" }, Both);
    /// <summary>
    /// Scene and Data both target a static 'instance' property, on ZNetScene and ZDOMan
    /// respectively, with get allowed and set not.
    /// </summary>
    internal static readonly PropertyDependency Scene = Declare.Property("body.scene", "Resolve the current world instance.", "assembly_valheim", "ZNetScene", "instance", Scope.Static, "ZNetScene", get: true, set: false, Both);
    internal static readonly PropertyDependency Data = Declare.Property("body.data", "Resolve the current world instance.", "assembly_valheim", "ZDOMan", "instance", Scope.Static, "ZDOMan", get: true, set: false, Both);
    /// <summary>
    /// The parameter types pick the Rigidbody.AddForce overload that takes a force vector together
    /// with an explicit ForceMode.
    /// </summary>
    internal static readonly MethodDependency CancelGravity = Declare.Method("body.cancel-gravity", "Cancel one solver step of engine gravity when a velocity command includes gravity.", "UnityEngine.PhysicsModule", "UnityEngine.Rigidbody", "AddForce", Scope.Instance, "void", new[] { "UnityEngine.Vector3", "UnityEngine.ForceMode" }, Both);
    internal static readonly FieldDependency SyncedOwner = Declare.Field("body.synced-owner", "Wait for the vanilla transform handoff before resuming control.", "assembly_valheim", "ZSyncTransform", "m_wasOwner", Scope.Instance, "bool", Both);
    internal static readonly FieldDependency SyncVelocity = Declare.Field("body.sync-velocity", "Detect a prefab that lacks velocity replication during transfer.", "assembly_valheim", "ZSyncTransform", "m_syncBodyVelocity", Scope.Instance, "bool", Both);
    /// <summary>
    /// Peer, Peers and ServerPeer are instance methods on ZNet, while LocalPeer is declared static;
    /// the scope matters as much as the name when matching these four.
    /// </summary>
    internal static readonly MethodDependency Peer = Declare.Method("body.peer", "Resolve authenticated body endpoints from the current network session.", "assembly_valheim", "ZNet", "GetPeer", Scope.Instance, "ZNetPeer", new[] { "long" }, Both);
    internal static readonly MethodDependency Peers = Declare.Method("body.peers", "Resolve authenticated body endpoints from the current network session.", "assembly_valheim", "ZNet", "GetPeers", Scope.Instance, "System.Collections.Generic.List<ZNetPeer>", Array.Empty<string>(), Both);
    internal static readonly MethodDependency ServerPeer = Declare.Method("body.serverpeer", "Resolve authenticated body endpoints from the current network session.", "assembly_valheim", "ZNet", "GetServerPeer", Scope.Instance, "ZNetPeer", Array.Empty<string>(), Both);
    internal static readonly MethodDependency LocalPeer = Declare.Method("body.localpeer", "Resolve authenticated body endpoints from the current network session.", "assembly_valheim", "ZNet", "GetUID", Scope.Static, "long", Array.Empty<string>(), Both);
    /// <summary>
    /// PeerId, Connection and PeerCharacter read three fields of the same ZNetPeer instance, so
    /// each one found through Peer or Peers can be checked against all three.
    /// </summary>
    internal static readonly FieldDependency PeerId = Declare.Field("body.peerid", "Match the transport connection to its authenticated peer and character.", "assembly_valheim", "ZNetPeer", "m_uid", Scope.Instance, "long", Both);
    internal static readonly FieldDependency Connection = Declare.Field("body.connection", "Match the transport connection to its authenticated peer and character.", "assembly_valheim", "ZNetPeer", "m_rpc", Scope.Instance, "ZRpc", Both);
    internal static readonly FieldDependency PeerCharacter = Declare.Field("body.peercharacter", "Match the transport connection to its authenticated peer and character.", "assembly_valheim", "ZNetPeer", "m_characterID", Scope.Instance, "ZDOID", Both);
    internal static readonly PropertyDependency LocalCharacter = Declare.Property("body.local-character", "Identify the host player on a local server connection.", "assembly_valheim", "ZNet", "LocalPlayerCharacterID", Scope.Instance, "ZDOID", get: true, set: false, Both);
    /// <summary>
    /// This ZNetView.GetZDO takes no arguments, which separates it from the ZDOMan.GetZDO taking a
    /// ZDOID at Lookup. It has the widest Need list in the document, with five services all
    /// Required, including Growth and OrientedPresentation.
    /// </summary>
    internal static readonly MethodDependency ViewData = Declare.Method("body.view-data", "Pin a claim to a particular incarnation of a network view.", "assembly_valheim", "ZNetView", "GetZDO", Scope.Instance, "ZDO", Array.Empty<string>(), new[]
    {
        Need.Required(ServiceCatalog.Growth),
        Need.Required(ServiceCatalog.Bodies),
        Need.Required(ServiceCatalog.LooseBodies),
        Need.Required(ServiceCatalog.SurfaceFootprints),
        Need.Required(ServiceCatalog.OrientedPresentation)
    });
    internal static readonly MethodDependency SavedFlag = Declare.Method("body.saved-flag", "Check player life on the server without requiring the character in its scene.", "assembly_valheim", "ZDO", "GetBool", Scope.Instance, "bool", new[] { "string", "bool" }, Both);
    /// <summary>
    /// The parameter types pick the Physics.RaycastAll overload that takes an origin, a direction,
    /// a maximum distance, an int layer mask and a trigger-interaction mode.
    /// </summary>
    internal static readonly MethodDependency Raycast = Declare.Method("body.raycast", "Resolve obstructions on the caster and body owner's scenes.", "UnityEngine.PhysicsModule", "UnityEngine.Physics", "RaycastAll", Scope.Static, "UnityEngine.RaycastHit[]", new[] { "UnityEngine.Vector3", "UnityEngine.Vector3", "float", "int", "UnityEngine.QueryTriggerInteraction" }, Both);
    /// <summary>
    /// Collider.ClosestPoint takes a world position and returns the nearest point on that collider,
    /// so the result does not depend on which way the caster faces.
    /// </summary>
    internal static readonly MethodDependency Closest = Declare.Method("body.closest", "Measure touch from the eyes to a collider independent of current aim.", "UnityEngine.PhysicsModule", "UnityEngine.Collider", "ClosestPoint", Scope.Instance, "UnityEngine.Vector3", new[] { "UnityEngine.Vector3" }, Both);
}
