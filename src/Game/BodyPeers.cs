using System;
using System.Collections.Generic;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>
/// The network peers seen through the bound game members: the local and server peer ids, the
/// connected peers and their connections, and the player behind a sender.
/// </summary>
public static class BodyPeers
{
    private static readonly GameMethod<Func<ZNet, long, ZNetPeer>> Peer =
        Bind.Method<Func<ZNet, long, ZNetPeer>>(BodyDependencies.Peer);

    private static readonly GameMethod<Func<ZNet, List<ZNetPeer>>> Peers =
        Bind.Method<Func<ZNet, List<ZNetPeer>>>(BodyDependencies.Peers);

    private static readonly GameMethod<Func<ZNet, ZNetPeer>> ServerPeer =
        Bind.Method<Func<ZNet, ZNetPeer>>(BodyDependencies.ServerPeer);

    private static readonly GameMethod<Func<long>> LocalPeer =
        Bind.Method<Func<long>>(BodyDependencies.LocalPeer);

    private static readonly GameField<ZNetPeer, long> PeerId =
        Bind.Field<ZNetPeer, long>(BodyDependencies.PeerId);

    private static readonly GameField<ZNetPeer, ZRpc> Connection =
        Bind.Field<ZNetPeer, ZRpc>(BodyDependencies.Connection);

    private static readonly GameField<ZNetPeer, ZDOID> PeerCharacter =
        Bind.Field<ZNetPeer, ZDOID>(BodyDependencies.PeerCharacter);

    private static readonly GameAccessor<ZNet, ZDOID> LocalCharacter =
        Bind.Accessor<ZNet, ZDOID>(BodyDependencies.LocalCharacter);

    /// <summary>The local peer's id.</summary>
    public static long Local => LocalPeer.Call();

    /// <summary>The server's peer id, or 0 when no server peer is known.</summary>
    public static long Server(ZNet net, bool localServer)
    {
        // A host is its own server, so its id is the local one and the server peer is consulted
        // only on clients.
        if (localServer)
        {
            return Local;
        }

        ZNetPeer server = ServerPeer.Call(net);
        // 0 stands for no known server peer.
        return server is null ? 0L : PeerId.Get(server);
    }

    public static int Count(ZNet net) => Peers.Call(net).Count;

    public static long At(ZNet net, int index, out ZRpc rpc)
    {
        // index must lie in [0, Count(net)); outside that the list indexer throws.
        ZNetPeer peer = Peers.Call(net)[index];
        rpc = Connection.Get(peer);
        return PeerId.Get(peer);
    }

    /// <summary>The connection to a peer, or null when the peer is not connected.</summary>
    public static ZRpc Route(ZNet net, long id)
    {
        ZNetPeer peer = Peer.Call(net, id);
        return peer is null ? null : Connection.Get(peer);
    }

    /// <summary>
    /// The character a sender controls and its player identity; the identity is 0 unless the
    /// sender currently owns that character.
    /// </summary>
    public static bool Identify(ZNet net, long sender, out ZDOID character, out long playerId)
    {
        ZNetPeer peer = Peer.Call(net, sender);
        // A local sender takes its character from ZNet's local-character property rather than from
        // a peer entry.
        if (sender == Local)
        {
            character = LocalCharacter.Get(net);
        }
        else
        {
            // An unknown sender yields the default ZDOID.
            character = peer is null ? default : PeerCharacter.Get(peer);
        }

        // Identity only while the sender still owns the character: a character owned by peer 7,
        // reported by sender 9, gives 0 and Identify returns false.
        playerId = BodyWorld.CurrentOwner(character) == sender ? BodyWorld.CharacterIdentity(character) : 0L;
        return playerId != 0L;
    }
}
