/*
 * Wraps PeerNetwork.Instance as a static API for addressing peers: node id, server role, ready
 * list, connection handles, join, leave and identity events, admin checks, identity reads and
 * object keys. The plain reads check Available and fall back to false, 0 or an empty list before
 * networking starts. The events, Counters and the admin calls go straight to the instance.
 * Identity and key reads run under ServiceGate for peer-channel with an explicit fallback.
 * Channels opens message channels once that service is required.
 */
using System;
using Volund.Contracts;
using System.Collections.Generic;
using Volund.Game;
using Volund.Net;

namespace Volund;

/// Addressed peer channel. The network server is peer zero and the sole authority.
public static class Peers
{
    /// This machine is the connected server.
    public static bool IsServer => PeerNetwork.Instance.Available && PeerNetwork.Instance.Protocol.IsServer;
    /// This machine's node id, or 0 before networking starts.
    public static long Local => PeerNetwork.Instance.Available ? PeerNetwork.Instance.Protocol.Local : 0L;
    /// Currently ready peers. Empty before networking starts.
    public static IReadOnlyList<long> Ready
        => PeerNetwork.Instance.Available ? PeerNetwork.Instance.Protocol.Ready : Array.Empty<long>();
    /// Current handle for a ready peer. False while networking is unavailable
    /// or the peer is unknown.
    public static bool TryConnection(long peer, out PeerConnection connection)
    {
        // An out parameter must be assigned on every path. Without this line, the early false from
        // Available would leave connection unassigned.
        connection = default;
        return PeerNetwork.Instance.Available
            && PeerNetwork.Instance.Protocol.TryConnection(peer, out connection);
    }

    /// <summary>
    /// Joined and Left share Protocol.Listen: the first bool picks the join list (true) or the
    /// leave list (false), and the last bool adds or removes. Unlike Ready, these accessors do not
    /// check Available first.
    /// </summary>
    public static event Action<PeerConnection> Joined
    {
        add => PeerNetwork.Instance.Protocol.Listen(true, value, true);
        remove => PeerNetwork.Instance.Protocol.Listen(true, value, false);
    }
    public static event Action<PeerConnection> Left
    {
        add => PeerNetwork.Instance.Protocol.Listen(false, value, true);
        remove => PeerNetwork.Instance.Protocol.Listen(false, value, false);
    }
    public static event Action<PeerConnection, PeerIdentity> IdentityChanged
    {
        add => PeerNetwork.Instance.Protocol.ListenIdentity(value, true);
        remove => PeerNetwork.Instance.Protocol.ListenIdentity(value, false);
    }
    /// Diagnostic wire counters.
    public static PeerChannelCounters Counters => PeerNetwork.Instance.Protocol.Counters;

    /// Connected peer's identity. False when it cannot be read.
    public static bool TryIdentify(long peer, out PeerIdentity who)
    {
        // A lambda cannot assign an out parameter, so the read fills a local snapshot that is
        // copied to who afterwards. If the gate never runs the lambda, who stays default and the
        // fallback false is returned.
        var snapshot = default(PeerIdentity);
        var found = ServiceGate.Run("peer-channel", "reading peer identity",
            () => PeerNetwork.Instance.Identify(peer, out snapshot), false);
        who = snapshot;
        return found;
    }

    /// Identity of a current handle. False once that peer has left or been
    /// replaced, or while it has no route.
    public static bool TryIdentify(PeerConnection connection, out PeerIdentity who)
    {
        who = default;
        var network = PeerNetwork.Instance;
        // The checks short-circuit in order. A handle that is not current, or a peer with no
        // route, returns false before the gated identity read. Presetting who keeps every path
        // assigning it.
        return network.Protocol.IsCurrent(connection)
            && network.HasRoute(connection.Peer)
            && TryIdentify(connection.Peer, out who);
    }

    public static bool IsAdmin(long peer) => PeerNetwork.Instance.IsAdmin(peer);
    public static bool IsAdmin(PeerConnection connection) => PeerNetwork.Instance.IsAdmin(connection);
    /// Ask whether this machine holds server administration; the answer
    /// arrives through <paramref name="answered"/>.
    public static void AskAdmin(Action<bool?> answered)
    {
        Api.Require("peer-channel");
        PeerNetwork.Instance.Protocol.AskAdmin(answered);
    }

    /// Stable scene identity of a network view, or the null key when it cannot be read.
    public static ObjectKey KeyOf(ZNetView view)
        => ServiceGate.Run("peer-channel", "reading view key",
            () => PeerNetwork.KeyOf(view), default);
    /// Stable identity of a character; the null key when it cannot be read.
    public static ObjectKey KeyOf(Character character)
        => ServiceGate.Run("peer-channel", "reading character key",
            () => PeerNetwork.KeyOf(character), default);
    /// Stable identity of a dropped item; the null key when it cannot be read.
    public static ObjectKey KeyOf(ItemDrop drop)
        => ServiceGate.Run("peer-channel", "reading item key",
            () => PeerNetwork.KeyOf(drop), default);
}

/// <summary>
/// Both Open overloads require peer-channel and then pass the owner source, the byte limit and the
/// receive callback to the protocol; the second also passes options.
/// </summary>
public static class Channels
{
    /// Open a channel under the identity of <paramref name="owner"/>.
    public static Channel Open(Source owner, int maxBytes, Action<ChannelMessage> received)
    {
        Api.Require("peer-channel");
        return PeerNetwork.Instance.Protocol.Open(owner, maxBytes, received);
    }

    /// Open a channel with options.
    public static Channel Open(Source owner, int maxBytes, Action<ChannelMessage> received,
        ChannelOptions options)
    {
        Api.Require("peer-channel");
        return PeerNetwork.Instance.Protocol.Open(owner, maxBytes, received, options);
    }
}
