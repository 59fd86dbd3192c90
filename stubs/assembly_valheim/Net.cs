// Plain stand-in for the host game's networking, which cannot be had here: in-memory sockets,
// direct and routed RPCs that register handlers by name and call them with package arguments,
// peers, and the network manager with its server/client role, time and world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum OnlineBackendType
{
    Steamworks,
}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
    void Close();
}

/// <summary>
/// Stand-in transport shared by the socket types: what one end sends is queued for the end it is
/// connected to. The queues are plain BCL objects, so two ends may live in different load contexts
/// (one per peer in the tests' multi-peer harness); a null in the queue marks the sender's close.
/// </summary>
public abstract class ZMemorySocket : ISocket
{
    private readonly Queue<byte[]> m_inbox;
    private readonly string m_hostName;
    private Queue<byte[]> m_outbox;
    private bool m_closed;
    private bool m_remoteClosed;

    protected ZMemorySocket(string hostName, Queue<byte[]> inbox = null, Queue<byte[]> outbox = null)
    {
        m_hostName = hostName;
        m_inbox = inbox ?? new Queue<byte[]>();
        m_outbox = outbox;
    }

    public bool IsConnected() => m_outbox != null && !m_closed && !m_remoteClosed;

    public void Send(ZPackage pkg)
    {
        if (IsConnected())
            m_outbox.Enqueue(pkg.GetArray());
    }

    public ZPackage Recv()
    {
        if (m_inbox.Count == 0)
            return null;
        byte[] bytes = m_inbox.Dequeue();
        m_remoteClosed |= bytes == null;
        return bytes == null ? null : new ZPackage(bytes);
    }

    /// <summary>Bytes sent but not yet received by the other end.</summary>
    public virtual int GetSendQueueSize() => m_outbox?.Sum(b => b?.Length ?? 0) ?? 0;

    public virtual string GetHostName() => m_hostName;

    public void Close()
    {
        if (!m_closed)
            m_outbox?.Enqueue(null);
        m_closed = true;
    }
}

public class ZSteamSocket : ZMemorySocket
{
    public ZSteamSocket(string hostName, Queue<byte[]> inbox = null, Queue<byte[]> outbox = null)
        : base(hostName, inbox, outbox) { }

    public override string GetHostName() => base.GetHostName();
}

public class ZPlayFabSocket : ZMemorySocket
{
    public ZPlayFabSocket(string hostName) : base(hostName) { }

    public override string GetHostName() => base.GetHostName();
}

/// <summary>A direct connection: named handlers, invoked with package arguments.</summary>
public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, ZRpcArgs.Read<T>(pkg));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        ZRpcArgs.Write(pkg, parameters);
        m_socket.Send(pkg);
    }

    /// <summary>Handles every package that has arrived; false once the connection is gone.</summary>
    public bool Update()
    {
        while (m_socket.Recv() is { } pkg)
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out var f))
                f(this, pkg);
        }
        return m_socket.IsConnected();
    }
}

/// <summary>RPCs addressed to a peer (or everybody), relayed through the server.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private static ZRoutedRpc s_instance;
    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private long m_id;
    private int m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        s_instance = this;
        m_server = server;
    }

    public static ZRoutedRpc instance => s_instance;

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, ZRpcArgs.Read<T>(pkg));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        ZRpcArgs.Write(data.m_parameters, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (targetPeerID != m_id)
            RouteRPC(data);
    }

    /// <summary>The server forwards to the addressed peers; a client hands everything to the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (var peer in m_peers.ToArray())
        {
            if (!peer.IsReady())
                continue;
            if (m_server)
            {
                bool addressed = rpcData.m_targetPeerID == Everybody
                    ? peer.m_uid != rpcData.m_senderPeerID
                    : peer.m_uid == rpcData.m_targetPeerID;
                if (!addressed)
                    continue;
            }
            peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id)
            RouteRPC(data);
    }

    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out var f))
            return;
        data.m_parameters.SetPos(0);
        f(data.m_senderPeerID, data.m_parameters);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    /// <summary>Ready once the peer's identity (uid) is known.</summary>
    public bool IsReady() => m_uid != 0;
}

/// <summary>The network manager: role, peers, network time and the loaded world.</summary>
public class ZNet : MonoBehaviour
{
    public static World m_world;
    public static bool m_loadError;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.Steamworks;
    public static Action WorldSaveStarted;

    private static ZNet s_instance;
    private static bool s_isServer;
    private static bool s_isDedicated;
    private static readonly long s_uid = NewUID();
    private static string[] s_admins = Array.Empty<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private double m_netTime;
    private bool m_haveStopped;
    private bool m_worldLoaded;

    public static ZNet instance => s_instance;

    public static World World => m_world;

    /// <summary>Role and world for the next network manager to wake (set by a host or test).</summary>
    public static void SetServer(bool server, bool dedicated, World world)
    {
        s_isServer = server;
        s_isDedicated = dedicated;
        m_world = world;
    }

    private static long NewUID()
    {
        var bytes = Guid.NewGuid().ToByteArray();
        long uid = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
        return uid == 0 ? 1 : uid;
    }

    private void Awake()
    {
        s_instance = this;
        m_routedRpc = new ZRoutedRpc(s_isServer);
        m_routedRpc.SetUID(s_uid);
        m_zdoMan = new ZDOMan();
        m_adminList.AddRange(s_admins);
    }

    private void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    public static long GetUID() => s_uid;

    public bool IsServer() => s_isServer;

    public ZDOID LocalPlayerCharacterID { get; set; }

    public bool HaveStopped => m_haveStopped;

    /// <summary>
    /// Opens a connection over a socket (the other end is the server when toServer). Both ends
    /// send their peer info at once; a peer is ready when the other end's info has arrived.
    /// </summary>
    public ZNetPeer Connect(ISocket socket, bool toServer)
    {
        var peer = new ZNetPeer(socket, toServer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        AddPeer(peer);
        var info = new ZPackage();
        info.Write(s_uid);
        info.Write(Player.m_localPlayer ? Player.m_localPlayer.name : "");
        info.Write(LocalPlayerCharacterID);
        peer.m_rpc.Invoke("PeerInfo", info);
        if (IsServer())
            peer.m_rpc.Invoke("NetTime", m_netTime);
        return peer;
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage info)
    {
        var peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_uid = info.ReadLong();
        peer.m_playerName = info.ReadString();
        peer.m_characterID = info.ReadZDOID();
    }

    /// <summary>Handles what every connection received, drops closed ones, then syncs objects.</summary>
    private void Update()
    {
        foreach (var peer in m_peers.ToArray())
        {
            if (!peer.m_rpc.Update())
                RemovePeer(peer);
        }
        m_zdoMan.Update(Time.deltaTime);
    }

    /// <summary>The server's admin list (host names), as read from its settings.</summary>
    public static void SetAdmins(params string[] hostNames)
    {
        s_admins = hostNames;
        s_instance?.m_adminList.Clear();
        s_instance?.m_adminList.AddRange(hostNames);
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (!IsServer())
            peer.m_rpc.Register<double>("NetTime", RPC_NetTime);
        peer.m_rpc.Register<ZPackage>("AdminList", RPC_AdminList);
        m_routedRpc.AddPeer(peer);
        m_zdoMan.AddPeer(peer);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        m_routedRpc.RemovePeer(peer);
        m_zdoMan.RemovePeer(peer);
    }

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetServerPeer() => IsServer() ? null : m_peers.Find(p => p.m_server);

    public double GetTimeSeconds() => m_netTime;

    /// <summary>Sets the network time; the server also sends it to every client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNetTime(double time)
    {
        m_netTime = time;
        if (!IsServer())
            return;
        foreach (var peer in m_peers)
            peer.m_rpc.Invoke("NetTime", time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_NetTime(ZRpc rpc, double time) => m_netTime = time;

    public long GetWorldUID() => m_world?.m_uid ?? 0L;

    /// <summary>Loads the configured world on the server; a missing world is a load error.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        if (!IsServer())
            return;
        m_loadError = m_world == null;
        if (!m_loadError)
            OnWorldSaveLoaded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnWorldSaveLoaded() => m_worldLoaded = true;

    public void SaveWorld() => WorldSaveStarted?.Invoke();

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AdminList(ZRpc rpc, ZPackage pkg)
    {
        m_adminList.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_adminList.Add(pkg.ReadString());
    }
}

public class UserInfo
{
    private static readonly UserInfo s_localUser = new UserInfo();

    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser() => s_localUser;
}

public static class Version
{
    public const string CurrentVersion = "0.0.0-stand-in";

    public static string GetVersionString(bool includeMercurialHash = false) =>
        includeMercurialHash ? CurrentVersion + "-local" : CurrentVersion;
}
