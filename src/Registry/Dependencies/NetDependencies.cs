/*
 * Declares the networking members of the game assembly that the peer channel and its neighbouring
 * services depend on, as static readonly descriptors built through Declare. Each descriptor pairs
 * an identifier and a purpose with the declaring type, the member name, its instance or static
 * scope and its signature, then lists the services that need it. Nearly every entry names
 * PeerChannel. Some also name the admin-list guard, world clock, damage credit, owner requests or
 * server records, and one entry relies on the guard alone.
 */
using BepInEx;
using Splatform;
using UnityEngine;
namespace Volund.Registry.Dependencies;
internal static class NetDependencies
{
    /// <summary>
    /// Needs array for the admin-list entry, naming only the admin-list guard; its one user,
    /// AdminList, is therefore the single entry here without PeerChannel.
    /// </summary>
    private static readonly Need[] Guard = [Need.Required(ServiceCatalog.AdminListGuard)];
    /// <summary>
    /// An interface method on ISocket returning int; the empty parameter list declares the
    /// parameterless signature.
    /// </summary>
    internal static readonly MethodDependency QueueSize = Declare.Method("net.socket-queue", "Leave room for world sync.", "assembly_valheim", "ISocket", "GetSendQueueSize", Scope.Instance, returns: "int", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// This entry, PlayFabHost and Host all declare GetHostName with the same parameterless,
    /// string-returning signature. This one and PlayFabHost sit on concrete socket classes, while
    /// Host sits on the ISocket interface itself.
    /// </summary>
    internal static readonly MethodDependency SteamHost = Declare.Method("net.steam-host", "Read the socket-bound Steam ID.", "assembly_valheim", "ZSteamSocket", "GetHostName", Scope.Instance, returns: "string", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly MethodDependency PlayFabHost = Declare.Method("net.playfab-host", "Track the reported crossplay list ID.", "assembly_valheim", "ZPlayFabSocket", "GetHostName", Scope.Instance, returns: "string", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// Declare.Constant names the enum member OnlineBackendType.Steamworks along with its value
    /// type. The result is a FieldDependency because .NET exposes enum members as static fields. It
    /// pairs with Backend, the static field of the same enum type.
    /// </summary>
    internal static readonly FieldDependency SteamBackend = Declare.Constant("net.steam-backend", "Resolve the game's Steamworks discriminator.", "assembly_valheim", "OnlineBackendType", "Steamworks", "OnlineBackendType", [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// The T inside System.Action&lt;ZRpc,T&gt; is left open, so this declares the generic form of
    /// Register rather than a closed one.
    /// </summary>
    internal static readonly MethodDependency RpcRegister = Declare.Method("net.rpc-register", "Register the receiver on this connection.", "assembly_valheim", "ZRpc", "Register", Scope.Instance, returns: "void", parameters: ["string", "System.Action<ZRpc,T>"], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly MethodDependency Invoke = Declare.Method("net.rpc-invoke", "Send a frame on a direct connection.", "assembly_valheim", "ZRpc", "Invoke", Scope.Instance, returns: "void", parameters: ["string", "object[]"], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// 'ZDOMan+ZDOPeer' is the reflection form for the nested type ZDOPeer declared inside ZDOMan.
    /// SyncPeer reads m_peer from that same nested type, which is the first parameter of SendZDOs.
    /// </summary>
    internal static readonly MethodDependency ObjectSync = Declare.Method("net.object-sync", "Offer kept frames just before world sync fills a peer's queue.", "assembly_valheim", "ZDOMan", "SendZDOs", Scope.Instance, returns: "bool", parameters: ["ZDOMan+ZDOPeer", "bool"], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly FieldDependency SyncPeer = Declare.Field("net.object-sync-peer", "Name the connection world sync is about to fill.", "assembly_valheim", "ZDOMan+ZDOPeer", "m_peer", Scope.Instance, fieldType: "ZNetPeer", needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly MethodDependency Ready = Declare.Method("net.peer-ready", "Wait for peer-info admission.", "assembly_valheim", "ZNetPeer", "IsReady", Scope.Instance, returns: "bool", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly MethodDependency Host = Declare.Method("net.socket-host", "Read the identifier used by game lists.", "assembly_valheim", "ISocket", "GetHostName", Scope.Instance, returns: "string", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly MethodDependency Admin = Declare.Method("net.is-admin", "Consult the live server list.", "assembly_valheim", "ZNet", "IsAdmin", Scope.Instance, returns: "bool", ["string"], [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// The parameter list declares the (ZRpc, ZPackage) signature of the game's incoming admin-list
    /// handler.
    /// </summary>
    internal static readonly MethodDependency AdminList = Declare.Method("net.admin-list-rpc", "Keep incoming list snapshots off the server.", "assembly_valheim", "ZNet", "RPC_AdminList", Scope.Instance, returns: "void", parameters: ["ZRpc", "ZPackage"], needs: Guard);
    /// <summary>
    /// IsServer is needed by four services, listed in an inline array instead of a shared one.
    /// </summary>
    internal static readonly MethodDependency Server = Declare.Method("net.is-server", "Determine this world's role.", "assembly_valheim", "ZNet", "IsServer", Scope.Instance, returns: "bool", parameters: [], needs: [
        Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.AdminListGuard), Need.Required(ServiceCatalog.WorldClock),
        Need.Required(ServiceCatalog.DamageCredit)
    ]);
    /// <summary>
    /// '.ctor' is the reflection name for a constructor, so this declares the ZPackage(byte[])
    /// constructor, recorded with a void return.
    /// </summary>
    internal static readonly MethodDependency Package = Declare.Method("net.package-create", "Wrap an encoded frame.", "assembly_valheim", "ZPackage", ".ctor", Scope.Instance, returns: "void", ["byte[]"], [
        Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.DamageCredit), Need.Required(ServiceCatalog.ServerRecords)
    ]);
    /// <summary>
    /// GetArray carries the same three needs as the package constructor, whereas Size below is
    /// needed by the peer channel alone.
    /// </summary>
    internal static readonly MethodDependency Bytes = Declare.Method("net.package-bytes", "Copy an admitted frame.", "assembly_valheim", "ZPackage", "GetArray", Scope.Instance, returns: "byte[]", parameters: [], needs: [
        Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.DamageCredit), Need.Required(ServiceCatalog.ServerRecords)
    ]);
    internal static readonly MethodDependency Size = Declare.Method("net.package-size", "Check a frame before copying.", "assembly_valheim", "ZPackage", "Size", Scope.Instance, returns: "int", parameters: [], needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly FieldDependency Socket = Declare.Field("net.peer-socket", "Read the connection socket.", "assembly_valheim", "ZNetPeer", "m_socket", Scope.Instance, fieldType: "ISocket", needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    internal static readonly FieldDependency DropView = Declare.Field("net.drop-view", "Identify a dropped object.", "assembly_valheim", "ItemDrop", "m_nview", Scope.Instance, fieldType: "ZNetView", needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// Declared with Scope.Static, so m_onlineBackend is read on the ZNet type itself, unlike the
    /// instance members around it.
    /// </summary>
    internal static readonly FieldDependency Backend = Declare.Field("net.backend", "Determine which ticket check the game used.", "assembly_valheim", "ZNet", "m_onlineBackend", Scope.Static, fieldType: "OnlineBackendType", needs: [Need.Required(ServiceCatalog.PeerChannel)]);
    /// <summary>
    /// UserID (long) and ID (uint) below are declared as getter-only ZDOID properties needed by the
    /// same four services. Their types match the (long, uint) constructor that
    /// OwnerDependencies.Key declares.
    /// </summary>
    internal static readonly PropertyDependency KeyUser = Declare.Property("net.key-user", "Expand the process-local user table index.", "assembly_valheim", "ZDOID", "UserID", Scope.Instance, propertyType: "long", get: true, set: false, needs: [
        Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.OwnerRequests), Need.Required(ServiceCatalog.DamageCredit),
        Need.Required(ServiceCatalog.ServerRecords)
    ]);
    internal static readonly PropertyDependency KeyId = Declare.Property("net.key-id", "Read the object counter.", "assembly_valheim", "ZDOID", "ID", Scope.Instance, propertyType: "uint", get: true, set: false, needs: [
        Need.Required(ServiceCatalog.PeerChannel), Need.Required(ServiceCatalog.OwnerRequests), Need.Required(ServiceCatalog.DamageCredit),
        Need.Required(ServiceCatalog.ServerRecords)
    ]);
}
