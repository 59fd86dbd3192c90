/*
 * Carries the peer protocol's frames over one named game RPC. Each Tick follows the game's network
 * object: on a change it clears the peer table and resets the protocol, then sets the local and
 * server numbers, reconciles the peers and updates the protocol. Both receiving and Transmit
 * accept a peer only while the table's connection matches the game's route for that number. Stop
 * swaps in a fresh instance, so the old one's Available becomes false. The remaining members read
 * identities, admin rights and object keys through bound game members.
 */
using System;
using Volund.Contracts;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Volund.Control;
using Volund.Registry;
using Volund.Registry.Dependencies;
using Volund.Net;

namespace Volund.Game;

/// <summary>Volund's peer channel, carried over Valheim's RPC.
///
/// This file is the Unity side of the transport. PeerNetwork implements what the protocol needs and must be the only
/// thing that touches ZRpc or ZNetPeer.</summary>
internal sealed class PeerNetwork : IPeerTransport, IPeerIdentities
{
    /// <summary>
    /// The RPC name registered on each linked connection and used by Transmit for sending.
    /// </summary>
    private const string Rpc = "Volund.PeerChannel";

    internal readonly PeerProtocol Protocol;

    private PeerNetwork()
    {
        Protocol = new PeerProtocol(this, Callbacks.Guard, PeerProtocol.Version);
        // The table reads readiness, peer number and connection through the bindings below. Link
        // is its callback for attaching a connection to a number.
        connected = new PeerTable<ZNetPeer, ZRpc>(p => ready.Call(p), p => id.Get(p), p => rpc.Get(p), Link);
    }

    private readonly PeerTable<ZNetPeer, ZRpc> connected;
    private ZNet world;
    /// <summary>
    /// A monotonic timebase that starts at construction, so each instance's Now begins at zero.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// register and package are bound only in Install.
    /// </summary>
    private Action<ZRpc, string, Action<ZRpc, ZPackage>> register;
    private Func<byte[], ZPackage> package;

    /// <summary>Bindings to the members of Valheim that this transport reads or calls. Each one is pinned in the
    /// dependency registry.</summary>
    private readonly GameStaticGetter<ZNet> net = Bind.StaticGetter<ZNet>(PresentationDependencies.Net);
    private readonly GameMethod<Func<ZNet, bool>> server = Bind.Method<Func<ZNet, bool>>(NetDependencies.Server);
    private readonly GameMethod<Func<ZNet, List<ZNetPeer>>> peers = Bind.Method<Func<ZNet, List<ZNetPeer>>>(BodyDependencies.Peers);
    private readonly GameMethod<Func<ZNetPeer, bool>> ready = Bind.Method<Func<ZNetPeer, bool>>(NetDependencies.Ready);
    private readonly GameField<ZNetPeer, ZRpc> rpc = Bind.Field<ZNetPeer, ZRpc>(BodyDependencies.Connection);
    private readonly GameField<ZNetPeer, long> id = Bind.Field<ZNetPeer, long>(BodyDependencies.PeerId);
    private readonly GameStaticField<Player> localPlayer = Bind.StaticField<Player>(MotionDependencies.LocalPlayer);
    private readonly GameStaticField<OnlineBackendType> backend = Bind.StaticField<OnlineBackendType>(NetDependencies.Backend);
    private readonly GameStaticField<OnlineBackendType> steamBackend = Bind.StaticField<OnlineBackendType>(NetDependencies.SteamBackend);
    private readonly GameMethod<Func<ZSteamSocket, string>> steamHost = Bind.Method<Func<ZSteamSocket, string>>(NetDependencies.SteamHost);
    private readonly GameField<ZNetPeer, ISocket> socket = Bind.Field<ZNetPeer, ISocket>(NetDependencies.Socket);
    private readonly GameField<ZNetPeer, ZDOID> character = Bind.Field<ZNetPeer, ZDOID>(BodyDependencies.PeerCharacter);
    private readonly GameMethod<Func<ISocket, int>> queueSize = Bind.Method<Func<ISocket, int>>(NetDependencies.QueueSize);
    private readonly GameMethod<Func<ZPlayFabSocket, string>> playFabHost = Bind.Method<Func<ZPlayFabSocket, string>>(NetDependencies.PlayFabHost);
    private readonly GameMethod<Func<ISocket, string>> host = Bind.Method<Func<ISocket, string>>(NetDependencies.Host);
    private readonly GameMethod<Func<ZNet, string, bool>> admin = Bind.Method<Func<ZNet, string, bool>>(NetDependencies.Admin);
    private readonly GameMethod<Action<ZRpc, string, object[]>> invoke = Bind.Method<Action<ZRpc, string, object[]>>(NetDependencies.Invoke);
    private readonly GameMethod<Func<ZPackage, byte[]>> bytes = Bind.Method<Func<ZPackage, byte[]>>(NetDependencies.Bytes);
    private readonly GameMethod<Func<ZPackage, int>> size = Bind.Method<Func<ZPackage, int>>(NetDependencies.Size);
    /// <summary>
    /// Created at type initialization and replaced by Stop.
    /// </summary>
    internal static PeerNetwork Instance { get; private set; } = new();

    /// <summary>Seconds since this instance was created, taken from a monotonic Stopwatch.</summary>
    public double Now => clock.Elapsed.TotalSeconds;

    /// <summary>Only the current instance may send, verify an admin, or receive traffic.</summary>
    public bool Available => ReferenceEquals(this, Instance) && Api.IsUsable("peer-channel");

    public void Warn(string error) => VolundPlugin.Warn($"peer-channel: {error}");

    /// <summary>Binds the RPC registration and the package constructor, resolves the object-sync peer fields, and
    /// patches the object sync with a prefix.</summary>
    internal static void Install()
    {
        var instance = Instance;
        instance.register = Bind.GenericMethod<Action<ZRpc, string, Action<ZRpc, ZPackage>>, ZPackage>(NetDependencies.RpcRegister).Call;
        instance.package = Bind.Constructor<byte[], ZPackage>(NetDependencies.Package);
        SyncPeer.Resolve();
        SyncPeerId.Resolve();
        // Runs before the vanilla object sync.
        Hooks.Prefix(ServiceCatalog.PeerChannel, NetDependencies.ObjectSync,
            typeof(PeerNetwork).GetMethod(nameof(BeforeObjectSync), BindingFlags.NonPublic | BindingFlags.Static), 400);
    }

    /// <summary>
    /// These static bindings serve only the object-sync prefix. PeerOf maps a sync peer to its peer
    /// number through its ZNetPeer.
    /// </summary>
    private static readonly GameField<ZDOMan.ZDOPeer, ZNetPeer> SyncPeer = Bind.Field<ZDOMan.ZDOPeer, ZNetPeer>(NetDependencies.SyncPeer);
    private static readonly GameField<ZNetPeer, long> SyncPeerId = Bind.Field<ZNetPeer, long>(BodyDependencies.PeerId);
    private static readonly Func<ZDOMan.ZDOPeer, long> PeerOf = p => SyncPeerId.Get(SyncPeer.Get(p));
    private static readonly ObjectSyncFlush SyncFlush = new(ServiceGate.Degrader("peer-channel", NetDependencies.ObjectSync.Id));

    /// <summary>
    /// Harmony passes the patched method's first argument as __0. Reading Instance on each call
    /// means the current protocol is always used.
    /// </summary>
    private static void BeforeObjectSync(ZDOMan.ZDOPeer __0)
        => SyncFlush.Before(Instance.Protocol, PeerOf, __0);

    /// <summary>Replaces the instance with a fresh one and shuts the old protocol down. If the game is not quitting and
    /// queries are still outstanding, a component keeps expiring them.</summary>
    internal static void Stop(bool quitting)
    {
        var stopped = Instance;
        // The new instance is set first, so the old one's Available is already false while its
        // protocol shuts down.
        Instance = new PeerNetwork();
        stopped.Protocol.Shutdown(true);
        stopped.ReportDrops(true);
        // A cancellation host is created only when the game is not quitting and queries remain. It
        // survives scene loads.
        if (!quitting && stopped.Protocol.HasQueries)
        {
            var go = new GameObject("Volund peer query cancellation");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PeerQueryCancellation>().Protocol = stopped.Protocol;
        }
    }

    internal void Tick()
    {
        var current = net.Get();
        // Compared by reference, so any new network object counts as a new world. It also counts
        // as a new world when the object goes from present to null.
        if (!ReferenceEquals(world, current))
        {
            connected.Clear();      // never carryover a connection across a world boundary
            Protocol.Reset();
            world = current;
        }
        if (world != null)
        {
            Protocol.Local = BodyPeers.Local;
            var isServer = server.Call(world);
            // The server number comes from the game's server peer and whether this side is the
            // server.
            Protocol.Server = Protocol.ServerNumber(BodyPeers.Server(world, isServer), isServer);
            connected.Reconcile(peers.Call(world), isServer, Protocol);
        }

        // Runs whether or not a world exists.
        Protocol.Update();
        ReportDrops(false);
    }

    private void Link(long number, ZRpc connection)
    {
        // The closure captures number, so a frame is attributed to the peer this connection was
        // linked for. Admit sees the package size before the bytes are read, so a frame it refuses
        // is never passed to Receive.
        register(connection, Rpc, (actualConnection, pkg) =>
            ServiceGate.TryRun("peer-channel", "receiving frame", () =>
            {
                // Accept only frames that arrive on the connection currently known and routed for this number.
                if (Available && connected.TryGet(number, out var known) &&
                    ReferenceEquals(known, actualConnection) && ReferenceEquals(net.Get(), world) &&
                    ReferenceEquals(BodyPeers.Route(world, number), actualConnection) &&
                    Protocol.Admit(number, size.Call(pkg)))
                    Protocol.Receive(number, bytes.Call(pkg));
            }));
    }

    /// <summary>
    /// Stop passes true to force a report; Tick passes false.
    /// </summary>
    private void ReportDrops(bool force) => VolundPlugin.Check?.PeerCounters(Protocol.Counters, Now, force);

    public bool Transmit(long peer, byte[] frame)
    {
        return ServiceGate.Run("peer-channel", "sending frame", () =>
        {
            // Returns false with no world, a changed world, an unknown peer, or a connection that
            // is no longer the game's route. False is also the fallback on a guarded failure.
            if (world == null || !ReferenceEquals(net.Get(), world) ||
                !connected.TryGet(peer, out var connection) ||
                !ReferenceEquals(BodyPeers.Route(world, peer), connection)) return false;
            // Each send wraps the frame in a new game package.
            invoke.Call(connection, Rpc, [package(frame)]);
            return true;
        }, false);
    }

    /// <summary>The identity of a ready peer in the current server world.</summary>
    internal bool Identify(long peer, out PeerIdentity identity)
    {
        identity = default;
        // Finds a match only on the server, in the current world, for a ready peer.
        var match = FindReady(peer);
        if (match == null) return false;
        identity = Identify(match);
        return true;
    }

    bool IPeerIdentities.Identify(long peer, out PeerIdentity who) => Peers.TryIdentify(peer, out who);

    /// <summary>The identities of every ready peer, read only on the server.</summary>
    internal PeerIdentity[] ConnectedCharacters() => ServiceGate.Run("peer-channel",
        "reading connected character identities", () =>
    {
        var z = net.Get();
        // Returns null on a client or with no world, and also on a guarded failure.
        if (z == null || !server.Call(z)) return null;
        return peers.Call(z).Where(p => ready.Call(p)).Select(Identify).ToArray();
    }, null);

    private PeerIdentity Identify(ZNetPeer p)
    {
        // PlayFab sockets use their own host getter, and every other socket uses the generic one.
        var socket = this.socket.Get(p);
        string playerId;
        if (socket is ZPlayFabSocket playFab)
            playerId = playFabHost.Call(playFab);
        else
            playerId = host.Call(socket);
        var steam = socket as ZSteamSocket;
        // Steam needs both a Steam socket and an active backend equal to the Steam backend. A
        // Steam socket under another backend falls through to the later tests.
        var kind = steam != null && backend.Get() == steamBackend.Get() ? PeerBackend.Steam
                 : socket is ZPlayFabSocket ? PeerBackend.PlayFab
                 : PeerBackend.Other;
        // The user comes from the game's peer rows. The character key is taken from the peer's own
        // field, so the out key is discarded.
        BodyPeers.Identify(net.Get(), id.Get(p), out _, out var user);
        // The Steam host string is empty for non-Steam sockets.
        return new PeerIdentity(id.Get(p), steam == null ? "" : steamHost.Call(steam), playerId, kind, user, Key(character.Get(p)));
    }

    /// <summary>
    /// True only on the server, and only while the world seen at the last Tick is still current.
    /// </summary>
    private bool InServerWorld => Protocol.IsServer &&
        world != null && ReferenceEquals(net.Get(), world);

    private ZNetPeer FindReady(long number)
    {
        // Returns the first ready peer with that number, or null on a client.
        return InServerWorld
            ? peers.Call(world).Find(candidate => id.Get(candidate) == number && ready.Call(candidate))
            : null;
    }

    internal bool HasRoute(long number) => ServiceGate.Run("peer-channel", "checking connection generation", () =>
        world != null && connected.TryGet(number, out var connection) &&
        ReferenceEquals(BodyPeers.Route(world, number), connection), false);

    /// <summary>
    /// Returns 0 when no ready peer matches, and int.MaxValue when the guarded read fails.
    /// </summary>
    public int QueuedBytes(long peer)
        => ServiceGate.Run("peer-channel", "checking outbound socket queue", () =>
            FindReady(peer) is { } found ? queueSize.Call(socket.Get(found)) : 0, int.MaxValue);

    /// <summary>Valheim's own admin test, answered with the host string of this peer's socket.</summary>
    public bool Admin(long peer)
        => ServiceGate.Run("peer-channel", "checking peer admin", () =>
        AdminAnswers.Decide(false, Api.IsUsable("admin-list-guard"),
            FindReady(peer) is { } match && admin.Call(world, host.Call(socket.Get(match)))),
            false);

    /// <summary>The host qualifies while it runs the current server world.</summary>
    public bool HostAdmin()
        => ServiceGate.Run("peer-channel", "checking host admin", () => InServerWorld, false);

    /// <summary>The local peer qualifies in a server world with a local player. Any other peer qualifies only through
    /// <see cref="Admin"/>.</summary>
    internal bool IsAdmin(long peer)
        => ServiceGate.Run("peer-channel", "checking peer admin", () =>
        peer == Protocol.Local ? InServerWorld && MotionDependencies.LocalPlayer.Resolved != null && localPlayer.Get() != null :
            Admin(peer), false);

    /// <summary>
    /// The local handle goes to HostAdmin. Any other handle must be current and routed, and must
    /// pass Admin.
    /// </summary>
    internal bool IsAdmin(PeerConnection connection)
        => Protocol.IsLocalHandle(connection) ? HostAdmin() :
            Protocol.IsCurrent(connection) && HasRoute(connection.Peer) && Admin(connection.Peer);

    /// <summary>This client's own peer entry, read from Valheim's rows: its character id and its player id.</summary>
    internal PeerIdentity LocalIdentity()
    {
        // In batch mode or with no world, the key stays default and the user stays 0.
        var key = default(ZDOID);
        long user = 0;
        if (!Application.isBatchMode && world != null)
            BodyPeers.Identify(world, Protocol.Local, out key, out user);
        return new PeerIdentity(Protocol.Local, "", "", PeerBackend.Other, user, Key(key));
    }

    private static readonly GameProperty<long> KeyUser = Bind.Property<long>(NetDependencies.KeyUser);
    private static readonly GameProperty<uint> KeyId = Bind.Property<uint>(NetDependencies.KeyId);

    /// <summary>
    /// Builds the ObjectKey from the ZDOID's user and id properties.
    /// </summary>
    internal static ObjectKey Key(ZDOID key) => new(KeyUser.Get(key), KeyId.Get(key));
    private static readonly GameField<Character, ZNetView> CharacterView = Bind.Field<Character, ZNetView>(MotionDependencies.NView);
    internal static ObjectKey KeyOf(Character c) => c == null ? default : KeyOf(CharacterView.Get(c));

    private static readonly GameField<ItemDrop, ZNetView> DropView = Bind.Field<ItemDrop, ZNetView>(NetDependencies.DropView);
    internal static ObjectKey KeyOf(ItemDrop drop) => drop == null ? default : KeyOf(DropView.Get(drop));

    private static readonly GameMethod<Func<ZNetView, ZDO>> ViewRecord = Bind.Method<Func<ZNetView, ZDO>>(BodyDependencies.ViewData);
    private static readonly GameField<ZDO, ZDOID> RecordId = Bind.Field<ZDO, ZDOID>(LooseDependencies.Identity);
    /// <summary>
    /// A null view, or a view with no record, gives the default key.
    /// </summary>
    internal static ObjectKey KeyOf(ZNetView view)
    {
        var record = view == null ? null : ViewRecord.Call(view);
        return record == null ? default : Key(RecordId.Get(record));
    }
}
