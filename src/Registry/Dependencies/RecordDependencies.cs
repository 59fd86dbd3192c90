/*
 * Declares the game members that the server-records feature reads, writes or hooks, each as a
 * static readonly descriptor built once when the class is first used. Each descriptor pairs a
 * dotted key and a reason with an assembly name, a declaring type, a member name, a static or
 * instance scope, and the exact return or field type and parameter types. Every entry shares the
 * single requirement on the server-records service. The entries cover world identity, object data
 * and sector bookkeeping, portal and chunk dirty marking, object setters, outgoing sync and
 * destroy queues, and routed calls. Many of the types line up, so one entry's result or field type
 * is what another entry takes.
 */
using System;
using Volund.Registry;

namespace Volund.Registry.Dependencies
{
    internal static class RecordDependencies
    {
        /// <summary>
        /// This is declared before every entry that uses it because static field initializers run
        /// in textual order. If it were moved below them, those entries would be built while this
        /// array is still null. Every declaration in this class passes this same array.
        /// </summary>
        private static readonly Need[] Required = { Need.Required(ServiceCatalog.ServerRecords) };

        /// <summary>
        /// World is reached with static scope, so no instance is needed to read it. WorldUid
        /// further down reads the identity through an instance method returning long.
        /// </summary>
        internal static readonly PropertyDependency World =
            Declare.Property(
                "records.world",
                "Wait for the world identity before reading its UID.",
                "assembly_valheim", "ZNet", "World", Scope.Static, "World", true, false, Required);

        /// <summary>
        /// A parameterless method is declared with Array.Empty&lt;string&gt;() rather than null.
        /// Every parameterless method in this class follows the same pattern.
        /// </summary>
        internal static readonly MethodDependency Invalidate =
            Declare.Method(
                "records.invalidate",
                "Keep record vehicles in the saved sector.",
                "assembly_valheim", "ZDO", "InvalidateSector", Scope.Instance, "void", Array.Empty<string>(), Required);

        /// <summary>
        /// The list spells out GetData's full parameter list in order: one ZDOID input followed by
        /// eight parameters, each marked with the out prefix. Generic arguments are written with
        /// commas and no spaces. The last out parameter is the ZDOConnection whose m_target
        /// LinkedId reads.
        /// </summary>
        internal static readonly MethodDependency NetworkFields =
            Declare.Method(
                "records.network-fields",
                "Omit a private target from an ordinary object's serialized connection.",
                "assembly_valheim", "ZDOExtraData", "GetData", Scope.Static, "void",
                new[]
                {
                    "ZDOID",
                    "out FastIterableKeyValues<int,float>",
                    "out FastIterableKeyValues<int,UnityEngine.Vector3>",
                    "out FastIterableKeyValues<int,UnityEngine.Quaternion>",
                    "out FastIterableKeyValues<int,int>",
                    "out FastIterableKeyValues<int,long>",
                    "out FastIterableKeyValues<int,string>",
                    "out FastIterableKeyValues<int,byte[]>",
                    "out ZDOConnection",
                },
                Required);

        /// <summary>
        /// The field's type is ZDOID, the same id type held by Objects, the peer sets, the destroy
        /// queue and the routed target. A link's target can therefore be compared with any of them
        /// directly.
        /// </summary>
        internal static readonly FieldDependency LinkedId =
            Declare.Field(
                "records.linked-id", "Check the object ID of a serialized link.",
                "assembly_valheim", "ZDOConnection", "m_target", Scope.Instance, "ZDOID", Required);

        /// <summary>
        /// The single ZPackage parameter identifies this overload by its argument type.
        /// </summary>
        internal static readonly MethodDependency Deserialize =
            Declare.Method(
                "records.read-network-data",
                "Keep incoming object data off record vehicles.",
                "assembly_valheim", "ZDO", "Deserialize", Scope.Instance, "void", new[] { "ZPackage" }, Required);

        internal static readonly PropertyDependency Outside =
            Declare.Property(
                "records.outside",
                "Repair an invalidated sector even if the position matches.",
                "assembly_valheim", "ZDO", "OutsideZones", Scope.Instance, "bool", true, false, Required);

        internal static readonly MethodDependency SceneAwake =
            Declare.Method(
                "records.scene-awake", "Register the vehicle before the world loads.",
                "assembly_valheim", "ZNetScene", "Awake", Scope.Instance, "void", Array.Empty<string>(), Required);

        /// <summary>
        /// The dictionary's int key has the same type that StableHash returns, that GetPrefab
        /// returns, and that SetPrefab and Create take.
        /// </summary>
        internal static readonly FieldDependency Prefabs =
            Declare.Field(
                "records.prefabs", "Add the empty prefab to the lookup table.",
                "assembly_valheim", "ZNetScene", "m_namedPrefabs", Scope.Instance, "System.Collections.Generic.Dictionary<int,UnityEngine.GameObject>", Required);

        internal static readonly MethodDependency Loaded =
            Declare.Method(
                "records.world-load", "Index vehicles after loading the world.",
                "assembly_valheim", "ZNet", "ServerLoadWorld", Scope.Instance, "void", Array.Empty<string>(), Required);

        internal static readonly MethodDependency WorldUid =
            Declare.Method(
                "records.world-uid", "Tag mirrors with their world.",
                "assembly_valheim", "ZNet", "GetWorldUID", Scope.Instance, "long", Array.Empty<string>(), Required);

        /// <summary>
        /// LocalUser, UserId and FormatUser chain by type. The static call returns a UserInfo,
        /// whose UserId field holds a PlatformUserID, and that value's ToString gives the string
        /// form.
        /// </summary>
        internal static readonly MethodDependency LocalUser =
            Declare.Method(
                "records.local-user",
                "Identify the host player locally.",
                "assembly_valheim", "UserInfo", "GetLocalUser", Scope.Static,
                "UserInfo", Array.Empty<string>(), Required);

        /// <summary>
        /// This type is named with its namespace and lives in a separate platform assembly. The
        /// game types, by contrast, are given by bare name in the game assembly.
        /// </summary>
        internal static readonly MethodDependency FormatUser =
            Declare.Method(
                "records.format-user",
                "Read the local account in the platform's canonical spelling.",
                "Splatform", "Splatform.PlatformUserID", "ToString", Scope.Instance,
                "string", Array.Empty<string>(), Required);

        internal static readonly FieldDependency UserId =
            Declare.Field(
                "records.user-id", "Read the platform ID of the local account.",
                "assembly_valheim", "UserInfo", "UserId", Scope.Instance,
                "Splatform.PlatformUserID", Required);

        internal static readonly MethodDependency LocalPlayerId =
            Declare.Method(
                "records.local-player-id",
                "Find the host character.",
                "assembly_valheim", "Player", "GetPlayerID", Scope.Instance,
                "long", Array.Empty<string>(), Required);

        /// <summary>
        /// GetStableHashCode is an extension method, so it is declared static with the extended
        /// string as its only parameter. It sits in the utilities assembly, not the game assembly.
        /// </summary>
        internal static readonly MethodDependency StableHash =
            Declare.Method(
                "records.stable-hash", "Use the game prefab hash.",
                "assembly_utils", "StringExtensionMethods", "GetStableHashCode",
                Scope.Static, "int", new[] { "string" }, Required);

        /// <summary>
        /// WorldSaveStarted is declared as a static field of delegate type System.Action rather
        /// than as a method, so it is described as a field and carries no parameters.
        /// </summary>
        internal static readonly FieldDependency SaveStart =
            Declare.Field(
                "records.save-start", "Repair vehicles before the snapshot.",
                "assembly_valheim", "ZNet", "WorldSaveStarted", Scope.Static, "System.Action", Required);

        /// <summary>
        /// The field is an array of object lists, one slot per sector. The generic list type is
        /// spelled in full with its namespace.
        /// </summary>
        internal static readonly FieldDependency Sectors =
            Declare.Field(
                "records.sectors", "Scan the reserved sector after a load.",
                "assembly_valheim", "ZDOMan", "m_objectsBySector", Scope.Instance, "System.Collections.Generic.List<ZDO>[]", Required);

        /// <summary>
        /// The dictionary is keyed by ZDOID, the same id type used by the peer sets and the destroy
        /// queue below.
        /// </summary>
        internal static readonly FieldDependency Objects =
            Declare.Field(
                "records.objects", "Inspect every live object before a save.",
                "assembly_valheim", "ZDOMan", "m_objectsByID", Scope.Instance, "System.Collections.Generic.Dictionary<ZDOID,ZDO>", Required);

        internal static readonly MethodDependency GetPosition =
            Declare.Method(
                "records.get-position",
                "Classify by the position a load will use.",
                "assembly_valheim", "ZDO", "GetPosition", Scope.Instance, "UnityEngine.Vector3", Array.Empty<string>(), Required);

        /// <summary>
        /// The return type's key nests SectorIndex inside ZoneSystem using the '+' separator for
        /// nested types. DirtyChunk and the SectorIndex constructor use the same spelling.
        /// </summary>
        internal static readonly MethodDependency Portals =
            Declare.Method(
                "records.portals", "Unlink quarantined objects from the portal chunk.",
                "assembly_valheim", "ZDOMan", "GetPortals", Scope.Instance,
                "System.Collections.Generic.Dictionary<ZoneSystem+SectorIndex,System.Collections.Generic.List<ZDO>>", Array.Empty<string>(), Required);

        internal static readonly MethodDependency DirtyPortals =
            Declare.Method(
                "records.dirty-portals", "Persist removal from the portal chunk.",
                "assembly_valheim", "ZDOMan", "SetDirtyPortals", Scope.Instance, "void", Array.Empty<string>(), Required);

        /// <summary>
        /// This method takes a SectorIndex, which the SectorIndex entry below builds from a uint.
        /// </summary>
        internal static readonly MethodDependency DirtyChunk =
            Declare.Method(
                "records.dirty-chunk", "Persist removal from the actual indexed chunk.",
                "assembly_valheim", "ZDOMan", "SetDirtyChunks", Scope.Instance, "void", new[] { "ZoneSystem+SectorIndex" }, Required);

        /// <summary>
        /// The constructor is named by its runtime member name, .ctor, and declared with instance
        /// scope and a void return.
        /// </summary>
        internal static readonly MethodDependency SectorIndex =
            Declare.Method(
                "records.sector-index", "Select the chunk whose list changed.",
                "assembly_valheim", "ZoneSystem+SectorIndex", ".ctor", Scope.Instance, "void", new[] { "uint" }, Required);

        /// <summary>
        /// Create returns a ZDO, the type that the setters below act on. Its int parameter has the
        /// same type as SetPrefab's argument and GetPrefab's result.
        /// </summary>
        internal static readonly MethodDependency Create =
            Declare.Method(
                "records.create", "Create a persistent record vehicle.",
                "assembly_valheim", "ZDOMan", "CreateNewZDO", Scope.Instance,
                "ZDO", new[] { "UnityEngine.Vector3", "int" }, Required);

        internal static readonly MethodDependency Prefab =
            Declare.Method(
                "records.prefab", "Identify the record vehicle.",
                "assembly_valheim", "ZDO", "GetPrefab", Scope.Instance, "int", Array.Empty<string>(), Required);

        /// <summary>
        /// This entry is declared static, taking the object and its ZDOID as separate parameters.
        /// </summary>
        internal static readonly MethodDependency ClearFields =
            Declare.Method(
                "records.clear-fields", "Remove foreign extra fields before writing canonical record data.",
                "assembly_valheim", "ZDOExtraData", "Release", Scope.Static, "void", new[] { "ZDO", "ZDOID" }, Required);

        internal static readonly MethodDependency Rotation =
            Declare.Method(
                "records.rotation", "Restore the stored vehicle's identity rotation.",
                "assembly_valheim", "ZDO", "SetRotation", Scope.Instance, "void", new[] { "UnityEngine.Quaternion" }, Required);

        /// <summary>
        /// The enum parameter is nested in ZDO, so it is spelled ZDO+ObjectType.
        /// </summary>
        internal static readonly MethodDependency ObjectType =
            Declare.Method(
                "records.object-type", "Restore the default object category.",
                "assembly_valheim", "ZDO", "SetType", Scope.Instance, "void", new[] { "ZDO+ObjectType" }, Required);

        internal static readonly MethodDependency Distant =
            Declare.Method(
                "records.distant", "Restore ordinary visibility flags on the backing object.",
                "assembly_valheim", "ZDO", "SetDistant", Scope.Instance, "void", new[] { "bool" }, Required);

        internal static readonly MethodDependency SetPrefab =
            Declare.Method(
                "records.set-prefab", "Restore the canonical prefab.",
                "assembly_valheim", "ZDO", "SetPrefab", Scope.Instance, "void", new[] { "int" }, Required);

        internal static readonly MethodDependency Position =
            Declare.Method(
                "records.set-position", "Restore the canonical position.",
                "assembly_valheim", "ZDO", "SetPosition", Scope.Instance, "void", new[] { "UnityEngine.Vector3" }, Required);

        internal static readonly MethodDependency Reown =
            Declare.Method(
                "records.reown", "Re-own a server-created record vehicle.",
                "assembly_valheim", "ZDO", "SetOwner", Scope.Instance, "void", new[] { "long" }, Required);

        internal static readonly MethodDependency GetText =
            Declare.Method("records.get-text", "Read durable scope and latch keys.",
                "assembly_valheim", "ZDO", "GetString", Scope.Instance, "string", new[] { "string", "string" }, Required);

        /// <summary>
        /// SetText and SetLong both name ZDO.Set. Only the second parameter type, string or long,
        /// separates the two overloads.
        /// </summary>
        internal static readonly MethodDependency SetText =
            Declare.Method("records.set-text", "Write durable scope and latch keys.",
                "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", new[] { "string", "string" }, Required);

        internal static readonly MethodDependency SetLong =
            Declare.Method("records.set-long", "Write the player ID.",
                "assembly_valheim", "ZDO", "Set", Scope.Instance, "void", new[] { "string", "long" }, Required);

        internal static readonly PropertyDependency Persistent =
            Declare.Property("records.persistent", "Include vehicles in world saves.",
                "assembly_valheim", "ZDO", "Persistent", Scope.Instance, "bool", true, true, Required);

        /// <summary>
        /// DataRevision is a uint and OwnerRevision a ushort. Each is declared with its own exact
        /// type.
        /// </summary>
        internal static readonly PropertyDependency DataRevision =
            Declare.Property(
                "records.data-revision",
                "Skip a save rewrite only while nothing changed the vehicle.",
                "assembly_valheim", "ZDO", "DataRevision", Scope.Instance, "uint", true, false, Required);

        internal static readonly PropertyDependency OwnerRevision =
            Declare.Property(
                "records.owner-revision",
                "Take a vehicle back after an ownership change.",
                "assembly_valheim", "ZDO", "OwnerRevision", Scope.Instance, "ushort", true, false, Required);

        internal static readonly MethodDependency Dirty =
            Declare.Method("records.dirty", "Include the repaired sector in the next snapshot.",
                "assembly_valheim", "ZDOMan", "SetDirtySector", Scope.Instance, "void", new[] { "ZDO" }, Required);

        /// <summary>
        /// SendZDOs returns bool. Together with Sync, it takes the nested ZDOMan+ZDOPeer type,
        /// which also owns the Invalid and Forced sets declared below.
        /// </summary>
        internal static readonly MethodDependency Send =
            Declare.Method("records.send", "Abort an individual packet when filtering its candidates fails.",
                "assembly_valheim", "ZDOMan", "SendZDOs", Scope.Instance, "bool", new[] { "ZDOMan+ZDOPeer", "bool" }, Required);

        internal static readonly MethodDependency Sync =
            Declare.Method("records.sync",
                "Filter all candidates after forced sends are added.",
                "assembly_valheim", "ZDOMan", "CreateSyncList", Scope.Instance, "void", new[] { "ZDOMan+ZDOPeer", "System.Collections.Generic.List<ZDO>" }, Required);

        /// <summary>
        /// This set and Forced are both HashSet&lt;ZDOID&gt; fields on the same peer type, so one
        /// id can be checked against both.
        /// </summary>
        internal static readonly FieldDependency Invalid =
            Declare.Field(
                "records.invalid", "Filter outgoing sector invalidations.",
                "assembly_valheim", "ZDOMan+ZDOPeer", "m_invalidSector", Scope.Instance,
                "System.Collections.Generic.HashSet<ZDOID>", Required);

        internal static readonly FieldDependency Forced =
            Declare.Field(
                "records.forced", "Retire forced requests for record vehicles.",
                "assembly_valheim", "ZDOMan+ZDOPeer", "m_forceSend", Scope.Instance,
                "System.Collections.Generic.HashSet<ZDOID>", Required);

        internal static readonly MethodDependency SendDestroyed =
            Declare.Method(
                "records.send-destroyed", "Suppress queued destroy notices for private vehicles.",
                "assembly_valheim", "ZDOMan", "SendDestroyed", Scope.Instance, "void", Array.Empty<string>(), Required);

        /// <summary>
        /// The queue holds ZDOIDs, the same type Remove accepts, so an id taken from the queue can
        /// be passed to Remove as is.
        /// </summary>
        internal static readonly FieldDependency DestroyQueue =
            Declare.Field(
                "records.destroy-queue", "Separate private destruction from ordinary notices.",
                "assembly_valheim", "ZDOMan", "m_destroySendList", Scope.Instance,
                "System.Collections.Generic.List<ZDOID>", Required);

        internal static readonly MethodDependency Remove =
            Declare.Method(
                "records.remove", "Remove a vehicle locally without a broadcast.",
                "assembly_valheim", "ZDOMan", "HandleDestroyedZDO", Scope.Instance, "void", new[] { "ZDOID" }, Required);

        /// <summary>
        /// RouteRPC takes a RoutedRPCData, and Target, Hash and Args are fields of that same nested
        /// type. A hook on this method can therefore read all three from its argument.
        /// </summary>
        internal static readonly MethodDependency Route =
            Declare.Method(
                "records.route", "Filter record references before forwarding object replication notices.",
                "assembly_valheim", "ZRoutedRpc", "RouteRPC", Scope.Instance, "void", new[] { "ZRoutedRpc+RoutedRPCData" }, Required);

        internal static readonly FieldDependency Target =
            Declare.Field(
                "records.route-target", "Identify routed object targets.",
                "assembly_valheim", "ZRoutedRpc+RoutedRPCData", "m_targetZDO", Scope.Instance, "ZDOID", Required);

        internal static readonly FieldDependency Hash =
            Declare.Field(
                "records.route-method", "Recognize destroy notices.",
                "assembly_valheim", "ZRoutedRpc+RoutedRPCData", "m_methodHash", Scope.Instance,
                "int", Required);

        internal static readonly FieldDependency Args =
            Declare.Field(
                "records.route-args", "Inspect the ID list before forwarding.",
                "assembly_valheim", "ZRoutedRpc+RoutedRPCData", "m_parameters", Scope.Instance,
                "ZPackage", Required);

        /// <summary>
        /// ReceiveRoute takes the connection and package of an incoming call. LocalRoute names the
        /// local invoke overload by its long, ZDOID, string and object[] parameters.
        /// </summary>
        internal static readonly MethodDependency ReceiveRoute =
            Declare.Method(
                "records.incoming-route",
                "Distinguish incoming world key changes from local ones.",
                "assembly_valheim", "ZRoutedRpc", "RPC_RoutedRPC", Scope.Instance,
                "void", new[] { "ZRpc", "ZPackage" }, Required);

        internal static readonly MethodDependency LocalRoute =
            Declare.Method(
                "records.local-route",
                "Recognize server-originated changes during nested routed calls.",
                "assembly_valheim", "ZRoutedRpc", "InvokeRoutedRPC", Scope.Instance,
                "void", new[] { "long", "ZDOID", "string", "object[]" }, Required);

        /// <summary>
        /// SetKey and RemoveKey share the same long-then-string parameter list and differ only by
        /// method name.
        /// </summary>
        internal static readonly MethodDependency SetKey =
            Declare.Method("records.set-key", "Guard incoming sets.",
                "assembly_valheim", "ZoneSystem", "RPC_SetGlobalKey", Scope.Instance, "void", new[] { "long", "string" }, Required);

        internal static readonly MethodDependency RemoveKey =
            Declare.Method("records.remove-key", "Guard incoming removes.",
                "assembly_valheim", "ZoneSystem", "RPC_RemoveGlobalKey", Scope.Instance, "void", new[] { "long", "string" }, Required);
    }
}
