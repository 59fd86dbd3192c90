/*
 * Defines the values the library hands to mods about connections and traffic, plus the channel a
 * mod sends through. A Channel has no transport of its own: every send and Dispose forwards to its
 * PeerProtocol and passes the channel itself, so the protocol can read its key, size maximum, keep
 * time and callbacks and update its mutable fields (NextWarning, KeptNow and the kept counters).
 * The plain and internal kept sends addressed by PeerConnection first ask the protocol's
 * IsCurrent, while the public kept overload hands the handle itself to SendKept. ChannelOptions
 * exposes plain delegates to mods but holds them in the same wrapped type that Channel's
 * constructor accepts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Volund.Contracts;
using Volund.Control;
using Volund.Net;

namespace Volund;

/// <summary>
/// A peer's verified connection: the peer id plus the connection generation of the socket.
/// The identity does not discriminate reconnection; the generation does.
/// </summary>
public readonly struct PeerConnection : IEquatable<PeerConnection>
{
    /// <summary>
    /// Only the library can build a handle. Scope is stored as given and used only for identity, by
    /// reference in Equals and through its hash in GetHashCode.
    /// </summary>
    internal PeerConnection(long peer, long generation, object scope)
    {
        Peer = peer;
        Generation = generation;
        Scope = scope;
    }

    /// <summary>The live connection a handle belongs to; compared by reference.</summary>
    internal object Scope { get; }

    public long Peer { get; }
    public long Generation { get; }

    // Scope is the connection's own object and distinguishes instances that reuse one
    // peer id; peer and generation distinguish reconnections of the same object.
    public bool Equals(PeerConnection other) =>
        ReferenceEquals(Scope, other.Scope) && Peer == other.Peer && Generation == other.Generation;

    public override bool Equals(object value) => value is PeerConnection a && Equals(a);
    /// <summary>
    /// default(PeerConnection) has a null Scope and zero peer and generation, so all default
    /// handles compare equal to one another and differ from any handle built with a non-null Scope.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Scope, Peer, Generation);
    public static bool operator ==(PeerConnection a, PeerConnection b) => a.Equals(b);
    public static bool operator !=(PeerConnection a, PeerConnection b) => !a.Equals(b);
}

/// <summary>
/// One peer's identity at a point in time: the transport-assigned peer id, its platform
/// socket user name, the game user name and player id it reports, the backend that
/// admitted it, and the character instance it reports. The reported values are
/// convenience labels, never an authenticity identity.
/// Equality is value equality over all members.
/// </summary>
public readonly struct PeerIdentity : IEquatable<PeerIdentity>
{
    private readonly long peer;
    private readonly string platformUser;
    private readonly string gameUser;
    private readonly PeerBackend backend;
    private readonly long player;
    private readonly ObjectKey character;

    internal PeerIdentity(long peer, string socketUser, string gameUser, PeerBackend backend,
        long player, ObjectKey character)
    {
        this.peer = peer;
        // Null names are stored as empty strings, but default(PeerIdentity) bypasses this
        // constructor and leaves both fields null; PlatformUser re-applies the fallback in its
        // getter, and Equals and GetHashCode apply it to ReportedPlatformUser.
        platformUser = socketUser ?? "";
        this.gameUser = gameUser ?? "";
        this.backend = backend;
        this.player = player;
        this.character = character;
    }

    /// <summary>The transport-assigned peer id.</summary>
    public long Peer => peer;

    /// <summary>
    /// The peer's platform socket user name, or empty until the connection's socket has
    /// resolved it.
    /// </summary>
    public string PlatformUser => platformUser ?? "";

    /// <summary>
    /// The game user name the peer reports, or empty until reported. Client-reported;
    /// never an authenticity identity.
    /// </summary>
    public string ReportedPlatformUser => gameUser;

    /// <summary>The backend that admitted the peer's connection.</summary>
    public PeerBackend Backend => backend;

    /// <summary>
    /// The player id the peer reports, or zero until reported. A convenience field.
    /// </summary>
    public long ReportedPlayerId => player;

    /// <summary>
    /// The character instance the peer reports owning, or <see cref="ObjectKey.None"/>
    /// until it declares one.
    /// </summary>
    public ObjectKey ReportedCharacter => character;

    /// <summary>
    /// Because both name fallbacks map null to empty, default(PeerIdentity) equals an identity
    /// built with peer 0, null names, the default backend, player 0 and the default ObjectKey, and
    /// both produce the same hash.
    /// </summary>
    public bool Equals(PeerIdentity other) =>
        Peer == other.Peer && PlatformUser == other.PlatformUser &&
        (ReportedPlatformUser ?? "") == (other.ReportedPlatformUser ?? "") &&
        Backend == other.Backend && ReportedPlayerId == other.ReportedPlayerId &&
        ReportedCharacter == other.ReportedCharacter;
    public override bool Equals(object value) => value is PeerIdentity a && Equals(a);
    public override int GetHashCode() =>
        HashCode.Combine(Peer, PlatformUser, ReportedPlatformUser ?? "", Backend,
            ReportedPlayerId, ReportedCharacter);
    public static bool operator ==(PeerIdentity a, PeerIdentity b) => a.Equals(b);
    public static bool operator !=(PeerIdentity a, PeerIdentity b) => !a.Equals(b);
}

/// <summary>
/// A directed message delivered to a channel handler with the verified connection it
/// arrived on.
/// </summary>
public readonly struct ChannelMessage
{
    /// <summary>
    /// Sender is taken from connection.Peer rather than passed separately, so the two can never
    /// disagree; FromServer is supplied by the caller and is not derived from the peer id.
    /// </summary>
    internal ChannelMessage(PeerConnection connection, bool server, byte[] payload)
    {
        Connection = connection;
        Sender = connection.Peer;
        FromServer = server;
        Payload = payload;
    }

    /// <summary>The live connection the message arrived on.</summary>
    public PeerConnection Connection { get; }

    /// <summary>The sender's peer id; equals <see cref="Connection"/>'s peer.</summary>
    public long Sender { get; }

    /// <summary>True when the traffic came from the server rather than a peer.</summary>
    public bool FromServer { get; }

    /// <summary>The mod payload after the namespace and channel header.</summary>
    public byte[] Payload { get; }
}

/// <summary>A kept frame that leaves its hold unsent, for an option's drop notification.</summary>
public readonly struct KeptSendDrop
{
    /// <summary>
    /// Reason records why the hold ended; Tag is null unless one is passed in.
    /// </summary>
    internal KeptSendDrop(PeerConnection connection, byte[] payload, KeptDropReason reason, object tag = null)
    {
        Connection = connection;
        Payload = payload;
        Reason = reason;
        Tag = tag;
    }

    public PeerConnection Connection { get; }
    public byte[] Payload { get; }
    public KeptDropReason Reason { get; }
    public object Tag { get; }
}

/// <summary>A kept frame that was sent after being held.</summary>
public readonly struct KeptSendSent
{
    /// <summary>
    /// KeptSeconds is stored as supplied; this constructor neither computes it nor checks it
    /// against MaxKeepSeconds.
    /// </summary>
    internal KeptSendSent(PeerConnection connection, object tag, double keptSeconds)
    {
        Connection = connection;
        Tag = tag;
        KeptSeconds = keptSeconds;
    }

    public PeerConnection Connection { get; }
    public object Tag { get; }
    public double KeptSeconds { get; }
}

/// <summary>
/// Per-connection counters for the state between send and delivery. An unobserved
/// counter is zero.
/// </summary>
public readonly struct PeerChannelCounters : IEquatable<PeerChannelCounters>
{
    /// <summary>
    /// The struct is immutable, so seeing a counter move means taking a new snapshot; two snapshots
    /// can be compared with == to tell whether any of the eight counts changed.
    /// </summary>
    internal PeerChannelCounters(long rateDrops, long relayDrops, long warningsSuppressed,
        long queueRefusals, long libraryKeptSent, long libraryKeptDrops, long channelKeptSent,
        long channelKeptDrops)
    {
        RateDrops = rateDrops;
        RelayDrops = relayDrops;
        WarningsSuppressed = warningsSuppressed;
        QueueRefusals = queueRefusals;
        LibraryKeptSent = libraryKeptSent;
        LibraryKeptDrops = libraryKeptDrops;
        ChannelKeptSent = channelKeptSent;
        ChannelKeptDrops = channelKeptDrops;
    }

    /// <summary>Bytes shed by the local rate limiter.</summary>
    public long RateDrops { get; }

    /// <summary>Relayed frames that were shed.</summary>
    public long RelayDrops { get; }

    /// <summary>Warnings that were suppressed.</summary>
    public long WarningsSuppressed { get; }

    /// <summary>Frames a connection refused because its queue was full.</summary>
    public long QueueRefusals { get; }
    public long LibraryKeptSent { get; }
    public long LibraryKeptDrops { get; }
    public long ChannelKeptSent { get; }
    public long ChannelKeptDrops { get; }
    /// <summary>
    /// The totals add the library-level and channel-level counts: with LibraryKeptSent 3 and
    /// ChannelKeptSent 2, KeptSent is 5. They are computed on each read and are not compared in
    /// Equals, but equal components give equal totals.
    /// </summary>
    public long KeptSent => LibraryKeptSent + ChannelKeptSent;
    public long KeptDrops => LibraryKeptDrops + ChannelKeptDrops;

    public bool Equals(PeerChannelCounters o) =>
        RateDrops == o.RateDrops && RelayDrops == o.RelayDrops &&
        WarningsSuppressed == o.WarningsSuppressed && QueueRefusals == o.QueueRefusals &&
        LibraryKeptSent == o.LibraryKeptSent && LibraryKeptDrops == o.LibraryKeptDrops &&
        ChannelKeptSent == o.ChannelKeptSent && ChannelKeptDrops == o.ChannelKeptDrops;
    public override bool Equals(object value) => value is PeerChannelCounters a && Equals(a);
    /// <summary>
    /// The first four counters are folded into one hash, which is then combined with the four kept
    /// counters; every field Equals compares feeds the hash, so equal snapshots hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        HashCode.Combine(RateDrops, RelayDrops, WarningsSuppressed, QueueRefusals),
        LibraryKeptSent, LibraryKeptDrops, ChannelKeptSent, ChannelKeptDrops);
    public static bool operator ==(PeerChannelCounters a, PeerChannelCounters b) => a.Equals(b);
    public static bool operator !=(PeerChannelCounters a, PeerChannelCounters b) => !a.Equals(b);
}

/// <summary>
/// Options for one keep-until-sendable send, with the library's fixed bounds for how long
/// and how much may be kept per connection and per channel.
/// </summary>
public sealed class ChannelOptions
{
    /// <summary>The longest a kept frame may be held.</summary>
    public const double MaxKeepSeconds = 30.0;

    /// <summary>Per connection, independent of any channel.</summary>
    public const int MaxKeptFramesPerConnection = 64;
    /// <summary>
    /// 64 * 1024 is 65536 bytes per connection.
    /// </summary>
    public const int MaxKeptBytesPerConnection = 64 * 1024;

    /// <summary>Per channel instance, counting every destination it is kept for.</summary>
    public const int MaxKeptFramesPerChannel = 32;
    /// <summary>
    /// 32 * 1024 is 32768 bytes, half the per-connection byte bound, just as 32 frames is half of
    /// 64.
    /// </summary>
    public const int MaxKeptBytesPerChannel = 32 * 1024;

    /// <summary>How long a kept frame may wait for its connection to open.</summary>
    public double KeepSeconds { get; set; }

    /// <summary>
    /// The callbacks are held as wrappers: the public properties take and return plain delegates,
    /// and the internal getters hand the wrappers to the library. KeepSeconds above is stored as
    /// set; nothing in this class bounds it by MaxKeepSeconds.
    /// </summary>
    private ConsumerAction<KeptSendDrop> dropped;

    internal ConsumerAction<KeptSendDrop> Dropped => dropped;

    /// <summary>Called if a kept frame's hold ends without it being sent.</summary>
    public Action<KeptSendDrop> OnDropped
    {
        get => dropped?.Delegate;
        // Assigning null clears the callback, so OnDropped then reads null; any other assignment
        // builds a fresh wrapper that replaces the previous one rather than adding to it.
        set => dropped = value == null ? null : new ConsumerAction<KeptSendDrop>(value);
    }

    private ConsumerAction<KeptSendSent> sent;

    internal ConsumerAction<KeptSendSent> Sent => sent;

    /// <summary>Called when a kept frame is sent after being held.</summary>
    public Action<KeptSendSent> OnSent
    {
        get => sent?.Delegate;
        // Same rule as OnDropped: null clears, anything else replaces.
        set => sent = value == null ? null : new ConsumerAction<KeptSendSent>(value);
    }
}

/// <summary>
/// One mod- and channel-scoped send/receive lane. <see cref="Dispose"/> closes it: its
/// further sends are refused and its traffic is discarded.
/// </summary>
public sealed class Channel : IDisposable
{
    /// <summary>
    /// The protocol receives the channel itself on every call, so these internal fields are its
    /// view of the channel; all but NextWarning, KeptNow and the three kept counters are readonly
    /// and fixed at construction.
    /// </summary>
    internal readonly PeerProtocol Protocol;
    internal readonly string Key;
    internal readonly int Maximum;
    internal readonly double KeepSeconds;
    internal double NextWarning;
    internal readonly ConsumerAction<ChannelMessage> Handler;
    internal readonly ConsumerAction<KeptSendDrop> OnDropped;
    internal readonly ConsumerAction<KeptSendSent> OnSent;

    /// <summary>
    /// The message handler is always wrapped here, while the two kept callbacks arrive already
    /// wrapped and may stay null; keepSeconds defaults to 0.0, the value the plain sends pass to
    /// Send.
    /// </summary>
    internal Channel(PeerProtocol protocol, string key, int maximum,
        Action<ChannelMessage> handler, double keepSeconds = 0.0,
        ConsumerAction<KeptSendDrop> onDropped = null,
        ConsumerAction<KeptSendSent> onSent = null)
    {
        Protocol = protocol;
        Key = key;
        Maximum = maximum;
        KeepSeconds = keepSeconds;
        Handler = new ConsumerAction<ChannelMessage>(handler);
        OnDropped = onDropped;
        OnSent = onSent;
    }

    /// <summary>How many kept frames this channel is holding right now.</summary>
    public int Kept => KeptNow;

    /// <summary>
    /// The library adjusts this field; Kept only reads it, so two reads can return different
    /// values.
    /// </summary>
    internal int KeptNow;

    /// <summary>Kept frames this channel has seen leave a hold and be sent.</summary>
    public long KeptSent => KeptSentCount;
    public long KeptDrops => KeptDropCount;

    /// <summary>Kept frames that left a hold because a later frame replaced them.</summary>
    public long KeptReplaced => KeptReplacedCount;

    /// <summary>
    /// The public KeptSent, KeptDrops and KeptReplaced properties are read-only views of these
    /// three fields.
    /// </summary>
    internal long KeptSentCount, KeptDropCount, KeptReplacedCount;

    /// <summary>Sends to the server authority.</summary>
    public SendResult ToServer(byte[] payload) => Protocol.Send(this, Protocol.Server, payload, false, 0.0);

    /// <summary>Send to a named peer.</summary>
    public SendResult ToPeer(long peer, byte[] payload) => Protocol.Send(this, peer, payload, false, 0.0);

    /// <summary>
    /// Send to the live connection a message arrived on. The connection must still be
    /// current at send time; otherwise this returns <see cref="SendResult.NotConnected"/>.
    /// </summary>
    public SendResult ToPeer(PeerConnection connection, byte[] payload)
    {
        // IsCurrent decides whether the handle still names the live connection; the check has to
        // run here, before the handle is reduced to a bare peer id that no longer carries its
        // generation or scope.
        if (!Protocol.IsCurrent(connection)) return SendResult.NotConnected;
        // Past the check, this is the plain peer-id send with no keep time.
        return ToPeer(connection.Peer, payload);
    }

    /// <summary>
    /// The keep-until-sendable send: the frame may be held at most
    /// <paramref name="keepSeconds"/> for its connection to open. A frame held under the
    /// same <paramref name="replaceKey"/> is replaced instead of queued behind.
    /// </summary>
    public SendResult ToPeer(PeerConnection connection, byte[] payload, double keepSeconds,
        string replaceKey = null, object tag = null) =>
        Protocol.SendKept(this, connection, payload, keepSeconds, replaceKey, tag);

    /// <summary>Sends to every connection.</summary>
    public SendResult ToAll(byte[] payload) => Protocol.Broadcast(this, payload, null);

    /// <summary>
    /// Same currency check as the plain handle send, but the keep time goes to Send instead of 0.0
    /// and no replace key or tag is involved; the public kept overload goes through SendKept
    /// instead.
    /// </summary>
    internal SendResult ToPeerKept(PeerConnection connection, byte[] payload, double keepSeconds)
    {
        if (!Protocol.IsCurrent(connection)) return SendResult.NotConnected;
        return Protocol.Send(this, connection.Peer, payload, false, keepSeconds);
    }

    /// <summary>
    /// Like <see cref="ToAll(byte[])"/> but also fills
    /// <paramref name="destinations"/> with each connection's own result.
    /// </summary>
    public SendResult ToAll(byte[] payload, out IReadOnlyDictionary<long, SendResult> destinations)
    {
        // The read-only wrapper is created over the empty dictionary before Broadcast fills it, so
        // the caller's view shows every entry Broadcast adds; ToAll without this parameter passes
        // null and reports only the overall result.
        var result = new Dictionary<long, SendResult>();
        destinations = new System.Collections.ObjectModel.ReadOnlyDictionary<long, SendResult>(result);
        return Protocol.Broadcast(this, payload, result);
    }

    /// <summary>Close the channel: refuse its further sends, discard its traffic.</summary>
    public void Dispose() => Protocol.Close(this);
}
