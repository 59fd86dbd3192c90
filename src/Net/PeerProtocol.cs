/*
 * Runs a peer message protocol over an IPeerTransport. Links open with a Hello/Ack exchange of
 * version numbers, and only links whose announced version matches count as ready. The server
 * introduces ready peers to one another with Joined and Left frames that carry link generations,
 * and clients keep those peers as relayed members with handles of their own. Channel sends go out
 * as Data frames; a client's send to another peer goes as a Relay frame, which the server
 * rate-limits and forwards as a Delivered frame. When a peer's transport queue is full, the server
 * keeps frames per link and flushes them later. Incoming messages, join and leave events,
 * kept-frame notices and admin answers are queued and reach callbacks only through Update and the
 * CallbackGuard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Volund.Control;

namespace Volund.Net
{
    /// <summary>
    /// One instance owns all link, membership, channel, kept-frame and query state. The transport
    /// side feeds it through Connect, Receive, Disconnect and Reset, and listeners hear about the
    /// results when Update runs.
    /// </summary>
    internal sealed class PeerProtocol
    {
        /// <summary>
        /// QueueLimit caps the bytes a peer may have waiting in the transport; OutboundSpace and
        /// relay forwarding measure against it. SocketOverhead is added to each kept frame's size
        /// when FlushLink counts bytes spent.
        /// </summary>
        internal const int Version = 2, MaxPayload = 8192, SyncFlushBytesPerSecond = 2048,
            SyncFlushBurst = 4096, SocketOverhead = 64, QueueLimit = 8128;
        // Kind byte, int64, key length, key, payload and an int64 trace.
        internal const int MaxFrame = 1 + 8 + 2 + 512 + MaxPayload + 8;
        /// <summary>
        /// The key bytes start at offset 11, after the kind byte, the int64 id and the uint16 key
        /// length.
        /// </summary>
        private const int Header = 1 + 8 + 2;
        private const int MaxKey = 512;
        /// <summary>
        /// Library replies are kept under their own per-link cap of 16 frames and 8192 bytes in
        /// HasKeepRoom, apart from the limits on other frames.
        /// </summary>
        private const int ReplyReserveFrames = 16;
        private const int ReplyReserveBytes = 8192;
        private readonly IPeerTransport transport;
        private readonly CallbackGuard guard;
        /// <summary>
        /// This is the protocol number this instance announces; a link is ready only when its peer
        /// announced the same number.
        /// </summary>
        private readonly int version;
        /// <summary>
        /// Counts kept frames across all links. Every removal path lowers it, so the early exits
        /// taken at zero skip no work.
        /// </summary>
        private int keptTotal;
        /// <summary>
        /// generation is shared by Connect and by Joined handling, so every direct link and every
        /// relayed handle gets a number not used before; both start at 1.
        /// </summary>
        private long generation, nextRecordQuery;
        /// <summary>
        /// Shared throttle slot for warnings that are not tied to a channel.
        /// </summary>
        private double nextWarning;
        /// <summary>
        /// Local and Server hold peer numbers, and 0 means not yet known. The instance is the
        /// server when both are set and equal.
        /// </summary>
        internal long Local;
        internal long Server;
        internal int KeptCount { get { return keptTotal; } }
        internal int ChannelCount { get { return registrations.Count; } }

        /// <summary>
        /// The scope object ties the handle to this instance, so IsCurrent rejects handles made by
        /// another PeerProtocol.
        /// </summary>
        private PeerConnection Handle(long peer, long serial)
        { return new PeerConnection(peer, serial, scope); }

        internal bool IsLocalHandle(PeerConnection connection)
        {
            // The local generation is negative while link generations are positive, so a link
            // handle can never pass as the local one.
            return connection.Scope == scope && Local != 0 && Server != 0 &&
                connection.Peer == Local && connection.Generation == LocalGeneration;
        }

        internal bool IsCurrent(PeerConnection connection)
        {
            // Each branch compares generations, so a handle kept from before a reconnect fails:
            // Connect gave the new link a new generation.
            return connection.Scope == scope && ((Local != 0 && Server != 0 &&
                connection.Peer == Local && connection.Generation == LocalGeneration) ||
                (links.TryGetValue(connection.Peer, out Link link) &&
                    link.Version == version && link.Generation == connection.Generation) ||
                (indirect.TryGetValue(connection.Peer, out PeerConnection handle) &&
                    handle.Generation == connection.Generation));
        }

        /// <summary>
        /// Only ready direct links count here; the local handle and relayed peers are not returned.
        /// </summary>
        internal bool TryDirectConnection(long peer, out PeerConnection connection)
        {
            connection = default(PeerConnection);
            if (!links.TryGetValue(peer, out Link link) || link.Version != version)
                return false;
            connection = Handle(peer, link.Generation);
            return true;
        }

        /// <summary>
        /// Pre-increment, so the first call returns 1.
        /// </summary>
        internal long NextRecordQuery() { return ++nextRecordQuery; }
        internal bool MatchesMembership(long peer, long serverGeneration)
        {
            // The compared value is the token the server sent with Joined, which is the server's
            // link generation for that peer.
            return members.TryGetValue(peer, out long generation) && generation == serverGeneration;
        }
        internal bool HasLink(long peer) { return links.ContainsKey(peer); }
        internal long Session { get { return session; } }

        internal bool TryConnection(long peer, out PeerConnection connection)
        {
            connection = default(PeerConnection);
            // All three peer numbers must be known and the transport available before any handle
            // is given out.
            if (!transport.Available || peer == 0 || Local == 0 || Server == 0) return false;
            // The server addressing itself needs no link and gets the local handle.
            if (IsServer && peer == Local) { connection = Connection(peer); return true; }
            // A server needs a direct link to the peer. A client reaches everyone through its
            // server link, and may address only itself, the server or a known member.
            long link = IsServer ? peer : Server;
            if (!links.TryGetValue(link, out Link state) || state.Version != version) return false;
            if (!IsServer && peer != Local && peer != Server && !members.ContainsKey(peer)) return false;
            connection = Connection(peer);
            // Connection returns a default handle with Peer 0 when nothing matches; that case is
            // turned into a failure here.
            if (connection.Peer == peer) return true;
            connection = default(PeerConnection);
            return false;
        }

        internal PeerConnection Connection(long peer)
        {
            // The order is the local handle first, then a ready direct link, then a relayed
            // handle. A peer with none of these gets a default handle.
            if (peer != 0 && peer == Local && Server != 0)
                return Handle(Local, LocalGeneration);
            if (links.TryGetValue(peer, out Link link) && link.Version == version)
                return Handle(peer, link.Generation);
            return indirect.TryGetValue(peer, out PeerConnection connection)
                ? connection : default(PeerConnection);
        }

        /// <summary>
        /// Queues a leave event for every relayed peer before clearing, so listeners hear each
        /// departure once. Clients call this when they lose a link, and Reset calls it too.
        /// </summary>
        private void ForgetMembership()
        {
            foreach (PeerConnection connection in indirect.Values)
                changes.Enqueue((false, connection));
            indirect.Clear(); members.Clear();
        }

        internal void Listen(bool join, Action<PeerConnection> callback, bool add)
        {
            if (callback == null) return;
            // Removal scans from the end and removes only one matching wrapper, so a callback
            // added twice has to be removed twice. A null callback is ignored.
            List<ConsumerAction<PeerConnection>> listeners = join ? joined : left;
            if (add) listeners.Add(new ConsumerAction<PeerConnection>(callback));
            else for (int i = listeners.Count - 1; i >= 0; i--)
                    if (listeners[i].Wraps(callback)) { listeners.RemoveAt(i); break; }
        }

        internal void ListenIdentity(Action<PeerConnection, PeerIdentity> callback, bool add)
        {
            if (callback == null) return;
            // The same add-or-remove-one rule as Listen, for identity listeners.
            if (add) identityListeners.Add(new ConsumerAction<PeerConnection, PeerIdentity>(callback));
            else for (int i = identityListeners.Count - 1; i >= 0; i--)
                if (identityListeners[i].Wraps(callback)) { identityListeners.RemoveAt(i); break; }
        }

        internal int IdentityEntries { get { return identities.Count; } }

        /// <summary>
        /// First drops cached identities whose handle is no longer current; on a client it drops
        /// them all. On a server whose transport implements IPeerIdentities, it then polls each
        /// ready peer at most once a second. It returns false when a listener call fails, which
        /// makes Update stop at once.
        /// </summary>
        private bool SampleIdentities()
        {
            if (identities.Count != 0)
            {
                identityGone.Clear();
                foreach (PeerConnection connection in identities.Keys)
                    if (!IsServer || !IsCurrent(connection)) identityGone.Add(connection);
                foreach (PeerConnection connection in identityGone) identities.Remove(connection);
            }
            if (!IsServer || !(transport is IPeerIdentities source) || !transport.Available) return true;
            FillReady(identityPeers);
            foreach (long peer in identityPeers)
            {
                PeerConnection connection = Connection(peer);
                if (!IsCurrent(connection)) continue;
                // A peer not seen yet gets a default record with nextTry 0, so its first poll
                // happens at once.
                identities.TryGetValue(connection, out var record);
                double now = transport.Now;
                if (now < record.nextTry) continue;
                // A failed or mismatched lookup keeps the old identity and retries one second
                // later.
                if (!source.Identify(peer, out PeerIdentity next) || next.Peer != peer)
                {
                    identities[connection] =
                        (record.identity, record.successful, now + 1.0);
                    continue;
                }
                // Once a non-zero ReportedPlayerId is seen the record stays successful. Before
                // that an identity is stored as default. For example, a first answer with player
                // id 0 stores default and notifies no one; a later answer with id 7 sets
                // successful and notifies listeners.
                bool successful = record.successful || next.ReportedPlayerId != 0;
                bool changed = successful && (!record.successful || !next.Equals(record.identity));
                identities[connection] = (successful ? next : default(PeerIdentity),
                    successful, now + 1.0);
                if (!changed) continue;
                // The list is copied, so listeners can add or remove listeners during the call.
                foreach (ConsumerAction<PeerConnection, PeerIdentity> listener in identityListeners.ToArray())
                {
                    if (!listener.Call(guard, connection, next, out string lateError)) return false;
                    if (lateError != null) Warn(lateError);
                }
            }
            return true;
        }

        /// <summary>
        /// Rate-limit state for the server's sends to itself; Reset replaces it.
        /// </summary>
        private PeerProtocol.Link loopback = new PeerProtocol.Link();
        /// <summary>
        /// Direct links by peer number. Version stays null until a Hello or Ack arrives and is -1
        /// after a mismatch.
        /// </summary>
        private readonly Dictionary<long, Link> links = new Dictionary<long, Link>();
        /// <summary>
        /// Client only: relayed peers mapped to the server's generation token from their latest
        /// Joined frame.
        /// </summary>
        private readonly Dictionary<long, long> members = new Dictionary<long, long>();
        /// <summary>
        /// registrations changes at once in Open and Close, for duplicate checks. channels changes
        /// through guard deferral and is the map that Receive and Current use.
        /// </summary>
        private readonly Dictionary<string, Channel> registrations = new Dictionary<string, Channel>();
        private readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
        /// <summary>
        /// Maps each query nonce to its deadline, the session at the time of asking (-1 when there
        /// was no server link) and the callback.
        /// </summary>
        private readonly Dictionary<long, (double at, long session, ConsumerAction<bool?> action)> queries =
            new Dictionary<long, (double, long, ConsumerAction<bool?>)>();
        /// <summary>
        /// Each item carries a sequence number from nextDelivery, so Update can deliver only items
        /// queued before it began.
        /// </summary>
        private readonly Queue<(long due, Channel channel, long peer, ChannelMessage message)> inbox =
            new Queue<(long, Channel, long, ChannelMessage)>();
        /// <summary>
        /// Reports on kept frames being sent or dropped, handed to the channel callbacks in
        /// NotifyKept.
        /// </summary>
        private readonly Queue<(Channel channel, bool sent, KeptSendDrop drop, KeptSendSent report)> notices =
            new Queue<(Channel, bool, KeptSendDrop, KeptSendSent)>();
        /// <summary>
        /// Scratch set, used only inside FlushLink.
        /// </summary>
        private readonly HashSet<Channel> blockedChannels = new HashSet<Channel>();
        /// <summary>
        /// Peers already warned about for announcing this machine's number; each is warned about
        /// once until Reset clears the set.
        /// </summary>
        private readonly HashSet<long> refused = new HashSet<long>();
        private readonly object scope = new object();
        /// <summary>
        /// session goes up on Reset and when a client loses a link. That changes the local
        /// generation and voids query answers that were pending.
        /// </summary>
        private long nextDelivery, session, nextQuery;

        /// <summary>
        /// Client handles for relayed peers. Their generations come from the local counter, not
        /// from the server's token.
        /// </summary>
        private readonly Dictionary<long, PeerConnection> indirect = new Dictionary<long, PeerConnection>();
        /// <summary>
        /// Answers waiting to be handed out by ExpireQueries; Finish keeps the first answer
        /// recorded for a nonce.
        /// </summary>
        private readonly Dictionary<long, bool?> answers = new Dictionary<long, bool?>();
        private readonly Queue<(bool joined, PeerConnection connection)> changes = new Queue<(bool, PeerConnection)>();
        private readonly List<ConsumerAction<PeerConnection>> joined = new List<ConsumerAction<PeerConnection>>();
        private readonly List<ConsumerAction<PeerConnection>> left = new List<ConsumerAction<PeerConnection>>();
        private readonly List<ConsumerAction<PeerConnection, PeerIdentity>> identityListeners =
            new List<ConsumerAction<PeerConnection, PeerIdentity>>();
        /// <summary>
        /// Per handle, the last accepted identity, whether a non-zero player id was ever reported,
        /// and the next time to poll.
        /// </summary>
        private readonly Dictionary<PeerConnection, (PeerIdentity identity, bool successful, double nextTry)> identities =
            new Dictionary<PeerConnection, (PeerIdentity, bool, double)>();
        private readonly List<long> identityPeers = new List<long>();
        private readonly List<PeerConnection> identityGone = new List<PeerConnection>();
        internal long SuppressedWarnings { get; private set; }
        internal long RelayDrops { get; private set; }
        internal long QueueRefusals { get; private set; }
        internal long KeptDrops { get; private set; }
        internal long KeptSent { get; private set; }
        internal long LibraryKeptDrops { get; private set; }
        internal long LibraryKeptSent { get; private set; }
        internal PeerChannelCounters Counters
        {
            get
            {
                // Kept counts are split into library replies and other frames by subtraction. For
                // example, KeptSent 10 with LibraryKeptSent 3 reports 7 other frames sent.
                return new PeerChannelCounters(RateDrops, RelayDrops, SuppressedWarnings,
                    QueueRefusals, LibraryKeptSent, LibraryKeptDrops,
                    KeptSent - LibraryKeptSent, KeptDrops - LibraryKeptDrops);
            }
        }

        /// <summary>
        /// Strict UTF-8 without a BOM. Invalid bytes throw DecoderFallbackException, which Receive
        /// catches to drop the frame.
        /// </summary>
        private static readonly System.Text.Encoding KeyEncoding =
            new UTF8Encoding(false, true);
        internal PeerProtocol(IPeerTransport transport, CallbackGuard guard,
            int version = PeerProtocol.Version)
        {
            this.transport = transport;
            this.guard = guard;
            this.version = version;
        }
        /// <summary>
        /// session 0 gives -1 and session 1 gives -2, so each new session gives the local handle a
        /// new, always negative, generation.
        /// </summary>
        private long LocalGeneration { get { return -1 - session; } }

        internal bool HasQueries { get { return queries.Count != 0; } }
        internal long RateDrops { get; private set; }
        internal bool IsServer { get { return Local != 0 && Server == Local; } }
        /// <summary>
        /// Sorted peer numbers of ready links. A new array is built on each read; FillReady fills a
        /// caller's list instead.
        /// </summary>
        internal long[] Ready
        {
            get
            {
                return links.Where(p => p.Value.Version == version)
                    .Select(p => p.Key).OrderBy(p => p).ToArray();
            }
        }

        internal void FillReady(List<long> into)
        {
            into.Clear();
            foreach (KeyValuePair<long, Link> pair in links)
                if (pair.Value.Version == version) into.Add(pair.Key);
            into.Sort();
        }

        internal Channel Open(Source source, int maximum, Action<ChannelMessage> handler,
            ChannelOptions options = null)
        {
            if (!source.IsValid) throw new ArgumentException("A channel needs a valid source.", "source");
            if (maximum < 0 || maximum > MaxPayload) throw new ArgumentOutOfRangeException("maximum");
            double keepSeconds = options?.KeepSeconds ?? 0;
            if (Double.IsNaN(keepSeconds) || keepSeconds < 0 || keepSeconds > ChannelOptions.MaxKeepSeconds)
                throw new ArgumentOutOfRangeException("options", "KeepSeconds must be between 0 and 30.");
            // The length prefix keeps different guid and name pairs apart. Guid "ab" with name "c"
            // gives "2/abc", while guid "a" with name "bc" gives "1/abc".
            string key = source.PluginGuid.Length.ToString(CultureInfo.InvariantCulture) + "/" + source.PluginGuid + source.Name;
            // The key must fit the limit that Receive applies to the uint16 key-length field.
            if (KeyEncoding.GetByteCount(key) > MaxKey) throw new ArgumentException("Channel key exceeds 512 bytes.", "source");
            Channel channel = new Channel(this, key, maximum, handler, keepSeconds,
                options?.Dropped, options?.Sent);
            // A duplicate key throws before anything is registered.
            if (registrations.ContainsKey(key)) throw new ArgumentException("This source already has an open channel.", "source");
            registrations.Add(key, channel);
            // The channel joins channels only when the guard runs the deferred add, and the second
            // delegate takes the registration back out. Until the add runs, Current is false and
            // sends return Unavailable.
            guard.DeferRegistration(() => { channels.Add(key, channel); },
                () => { registrations.Remove(key); });
            return channel;
        }

        internal void Close(Channel channel)
        {
            Channel registered;
            // A stale channel object that no longer matches the registered one is ignored.
            if (!registrations.TryGetValue(channel.Key, out registered) || registered != channel) return;
            // The registration goes at once, so the same source can open a new channel. Removal
            // from channels and dropping of its kept frames wait for the guard.
            registrations.Remove(channel.Key);
            guard.Defer(() => {
                channels.Remove(channel.Key); DropChannelKept(channel);
            });
        }
        private void DropKept(KeptFrame item, KeptDropReason reason)
        {
            // A replaced frame counts only toward the channel's replaced count, not toward the
            // drop totals.
            if (reason == KeptDropReason.Replaced) item.Channel.KeptReplacedCount++;
            else
            {
                KeptDrops++;
                item.Channel.KeptDropCount++;
                if (item.LibraryReply) LibraryKeptDrops++;
            }
            // A notice is queued only when the channel has a drop callback.
            if (item.Channel.OnDropped != null)
                notices.Enqueue((item.Channel, false,
                    new KeptSendDrop(item.Connection, item.Payload, reason, item.Tag),
                    default(KeptSendSent)));
        }

        private void SentKept(KeptFrame item)
        {
            KeptSent++;
            item.Channel.KeptSentCount++;
            if (item.LibraryReply) LibraryKeptSent++;
            if (item.Channel.OnSent != null)
                notices.Enqueue((item.Channel, true,
                    default(KeptSendDrop),
                    new KeptSendSent(item.Connection, item.Tag, transport.Now - item.KeptAt)));
        }

        internal void DropKeptWhileUnavailable()
        {
            // Does nothing inside a callback. Otherwise it drops every kept frame and delivers the
            // drop notices at once.
            if (guard.InCallback) return;
            DropAllKept(KeptDropReason.Unavailable);
            if (notices.Count != 0) NotifyKept(false);
        }

        internal void DropAllKept(KeptDropReason reason)
        {
            if (keptTotal == 0) return;
            foreach (Link link in links.Values) DropLinkKept(link, reason);
        }
        private void DropLinkKept(Link link, KeptDropReason reason)
        {
            // Lowers each channel's KeptNow directly and then zeroes the link's counters in one
            // step, instead of calling RemoveKept for each frame.
            if (link.Kept == null || link.Kept.Count == 0) return;
            for (int i = 0; i < link.Kept.Count; i++)
            {
                link.Kept[i].Channel.KeptNow--;
                DropKept(link.Kept[i], reason);
            }
            keptTotal -= link.Kept.Count;
            link.Kept.Clear(); link.KeptBytes = 0;
            link.ReplyFrames = link.ReplyBytes = 0;
        }

        private void DropChannelKept(Channel channel)
        {
            if (keptTotal == 0) return;
            foreach (Link link in links.Values)
            {
                if (link.Kept == null || link.Kept.Count == 0) continue;
                int index = 0;
                // Removes frames in place; the index moves only past frames that belong to other
                // channels.
                while (index < link.Kept.Count)
                {
                    KeptFrame item = link.Kept[index];
                    if (item.Channel != channel) { index++; continue; }
                    link.RemoveKept(index);
                    keptTotal--;
                    DropKept(item, KeptDropReason.ChannelClosed);
                }
            }
        }

        private bool Current(Channel channel)
        {
            Channel registered;
            return channels.TryGetValue(channel.Key, out registered) && registered == channel;
        }

        internal bool Admits(long peer)
        {
            // Peer 0 is always refused. While Local is still 0, any non-zero peer is admitted.
            if (peer == 0) return false;
            if (peer != Local) return true;
            if (refused.Add(peer))
                Warn(String.Format("A remote link announces this machine's own number {0}; the peer channel refuses it.", peer));
            return false;
        }

        internal long ServerNumber(long announced, bool isServer)
        {
            // A client refuses a server that announces its own number and treats it as 0; a server
            // keeps the number it announced.
            return !isServer && !Admits(announced) ? 0 : announced;
        }

        internal void Connect(long peer)
        {
            if (!Admits(peer)) return;
            // A peer that already has a link makes Dictionary.Add throw ArgumentException. The new
            // link has no version until the peer answers this Hello.
            links.Add(peer, new Link { Generation = ++generation });
            Control(peer, Kind.Hello, version);
        }

        internal void Disconnect(long peer)
        {
            Link link;
            if (!links.TryGetValue(peer, out link)) return;
            DropLinkKept(link, KeptDropReason.Disconnected);
            links.Remove(peer);
            // Only a ready link produces a leave event, matching the join event raised in
            // Announced.
            if (link.Version == version) changes.Enqueue((false, Handle(peer, link.Generation)));
            // The server tells each remaining ready peer with a Left frame. The token is the
            // departed link's generation, the same value its Joined frame carried.
            if (IsServer) foreach (long other in Ready) Membership(other, Kind.Left, peer, link.Generation);
            else { ForgetMembership(); session++; }
            // Runs exactly Count times and re-queues messages from other peers, so their order is
            // kept while this peer's messages are removed.
            for (int i = inbox.Count; i > 0; i--)
            {
                var item = inbox.Dequeue();
                if (item.peer != peer) inbox.Enqueue(item);
            }
        }

        internal void Reset()
        {
            // Leave events go out for ready links only, before the kept frames are dropped as
            // SessionEnded.
            foreach (KeyValuePair<long, Link> pair in links.Where(p => p.Value.Version == version))
                changes.Enqueue((false, Handle(pair.Key, pair.Value.Generation)));
            foreach (Link link in links.Values) DropLinkKept(link, KeptDropReason.SessionEnded);
            links.Clear(); ForgetMembership(); inbox.Clear(); refused.Clear();
            // Local and Server go back to 0, so the instance stays neither client nor server until
            // they are set again.
            loopback = new Link(); Local = Server = 0; session++;
        }

        private void Control(long peer, Kind kind, long value)
        {
            // Control frames are 9 bytes: the kind, then an int64 little-endian value.
            byte[] frame = new byte[9]; frame[0] = (byte)kind;
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(1), value);
            transport.Transmit(peer, frame);
        }

        private void Membership(long target, Kind kind, long peer, long token)
        {
            // Membership frames are 17 bytes: the kind, the peer, then the token.
            byte[] frame = new byte[17]; frame[0] = (byte)kind;
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(1), peer);
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(9), token);
            transport.Transmit(target, frame);
        }

        private void Announced(long peer, Link link, long announced)
        {
            // Only the first Hello or Ack sets the version; later ones change nothing.
            if (link.Version != null) return;
            link.Version = announced == version ? version : -1;
            if (announced != version)
            {
                // This warning goes straight to the transport, without the one-per-second
                // throttle.
                transport.Warn(String.Format("Peer {0} announced protocol {1}, expected {2}.", peer, announced, version));
                return;
            }
            changes.Enqueue((true, Handle(peer, link.Generation)));
            if (!IsServer) return;
            // A server introduces the new peer to every other ready peer and each of them to the
            // new peer, using each link's generation as the token.
            foreach (long other in Ready) if (other != peer)
            {
                    Membership(other, Kind.Joined, peer, link.Generation);
                    Membership(peer, Kind.Joined, other, links[other].Generation);
                }
        }

        /// <summary>
        /// Sends to every ready direct link. The server's loopback is not one of them, because
        /// Connect refuses this machine's own number.
        /// </summary>
        internal SendResult Broadcast(Channel channel, byte[] bytes,
            IDictionary<long, SendResult> results = null)
        {
            if (!IsServer || !transport.Available || !Current(channel))
                return SendResult.Unavailable;
            if (bytes == null || bytes.Length > channel.Maximum) return SendResult.TooLarge;
            SendResult result = SendResult.Sent;
            bool anySent = false, anyQueued = false;
            // Results combine as follows. All Sent gives Sent; Sent with Queued gives Queued; any
            // failure alongside a Sent or Queued gives Partial; if every peer failed, the first
            // failure is returned. For example, Sent, Queued and RateLimited give Partial.
            foreach (long peer in Ready)
            {
                SendResult sent = Send(channel, peer, bytes);
                // The caller's dictionary must not already hold these peers, because Add throws on
                // duplicate keys.
                if (results != null) results.Add(peer, sent);
                if (sent == SendResult.Sent) anySent = true;
                else if (sent == SendResult.Queued) anyQueued = true;
                else if (result == SendResult.Sent) result = sent;
            }
            if (result != SendResult.Sent)
                return anySent || anyQueued ? SendResult.Partial : result;
            return anyQueued ? SendResult.Queued : SendResult.Sent;
        }

        internal int OutboundSpace(long dest)
        {
            // No limit applies to clients or to the loopback. For example, with 8000 bytes queued
            // a peer has 128 bytes of space.
            return !IsServer || dest == Local ? Int32.MaxValue
                : Math.Max(0, QueueLimit - transport.QueuedBytes(dest));
        }

        internal int FrameSize(Channel channel, int payload)
        {
            // This is the size of an untracked Data frame. For example, a 5-byte key with a
            // 100-byte payload gives 11 + 5 + 100 = 116.
            return Header + KeyEncoding.GetByteCount(channel.Key) + payload;
        }

        internal SendResult Send(Channel channel, long dest, byte[] bytes, bool queueChecked = false,
            double keepSeconds = 0)
        {
            // Any positive keepSeconds marks the frame as a library reply. Library replies use the
            // reply reserve and the given keep time.
            return Send(channel, dest, bytes, queueChecked, keepSeconds,
                keepSeconds > 0, false, null, null);
        }

        /// <summary>
        /// Only the server keeps frames for a connection. The handle must be current. A non-null
        /// replaceKey lets this frame replace a kept frame with the same key on the channel.
        /// </summary>
        internal SendResult SendKept(Channel channel, PeerConnection connection, byte[] bytes,
            double keepSeconds, string replaceKey, object tag)
        {
            if (channel.KeepSeconds <= 0)
                throw new InvalidOperationException(
                    "This channel was opened without ChannelOptions.KeepSeconds.");
            if (Double.IsNaN(keepSeconds) || keepSeconds <= 0 ||
                keepSeconds > channel.KeepSeconds) throw new ArgumentOutOfRangeException("keepSeconds",
                    "The keep time must be above 0 and at most the channel's KeepSeconds.");
            if (!IsServer) return SendResult.Unavailable;
            if (!IsCurrent(connection)) return SendResult.NotConnected;
            return Send(channel, connection.Peer, bytes, false, keepSeconds, false,
                true, replaceKey, tag);
        }

        private SendResult Send(Channel channel, long dest, byte[] bytes, bool queueChecked,
            double keepSeconds, bool libraryReply, bool perSend, string replaceKey, object tag)
        {
            if (!transport.Available || !Current(channel)) return SendResult.Unavailable;
            if (bytes == null || bytes.Length > channel.Maximum) return SendResult.TooLarge;
            if (Local == 0 || Server == 0 || dest == 0) return SendResult.NotConnected;
            long server;
            Link link;

            // Sends to itself never reach the transport. They are rate-limited on the loopback
            // link and queued in the inbox with a copy of the payload.
            if (IsServer && dest == Local)
            {
                int size = FrameSize(channel, bytes.Length);
                if (!loopback.Admit(transport.Now, size))
                {
                    RateDrops++;
                    return SendResult.RateLimited;
                }
                inbox.Enqueue((++nextDelivery, channel, Local, new ChannelMessage(
                    Handle(Local, LocalGeneration), true, (byte[])bytes.Clone())));
                return SendResult.Queued;
            }
            // The hop is the destination itself on the server, and always the server link on a
            // client.
            server = IsServer ? dest : Server;
            if (!links.TryGetValue(server, out link)) return SendResult.NotConnected;
            if (link.Version != version) return SendResult.NoPeerSupport;
            // A client may address only itself, the server or a peer the server announced.
            if (!IsServer && dest != Local && dest != Server && !members.ContainsKey(dest))
                return SendResult.NoPeerSupport;
            if (IsServer)
            {
                int size = FrameSize(channel, bytes.Length);
                // A frame larger than the transport queue limit could never fit, so it is refused
                // outright.
                if (size > QueueLimit) { QueueRefusals++; return SendResult.RateLimited; }
                // Library replies and SendKept frames use the time given per call; other frames
                // use the channel's KeepSeconds, where 0 means the frame is not kept.
                double retention = libraryReply || perSend ? keepSeconds : channel.KeepSeconds;
                KeptFrame identical = link.FindKept(channel, replaceKey);
                // True when the link already holds another frame of this channel. The new frame
                // must then join the list behind it, because FlushLink sends a channel's frames in
                // list order.
                bool accountedFrameReplaced = link.HasKeptFor(channel, identical);
                bool full = !queueChecked && OutboundSpace(server) < size;
                if (accountedFrameReplaced || full)
                {
                    // Library replies are checked only against the reply reserve; other frames are
                    // checked against the link and channel caps. The frame being replaced is not
                    // counted.
                    if (retention <= 0 || !link.HasKeepRoom(size, libraryReply, libraryReply ? null : channel,
                        identical))
                    {
                        QueueRefusals++;
                        return perSend ? SendResult.KeptFull : SendResult.RateLimited;
                    }
                    // The frame with the same replace key is dropped as Replaced before the new
                    // frame is appended.
                    if (identical != null) Replace(link, identical);
                    double retainedAt = transport.Now;
                    link.AddKept(new KeptFrame
                    {
                        Channel = channel, Connection = Handle(server, link.Generation),
                        Payload = (byte[])bytes.Clone(), Size = size, KeptAt = retainedAt,
                        Deadline = retainedAt + Math.Min(retention, ChannelOptions.MaxKeepSeconds), LibraryReply = libraryReply, ReplaceKey = replaceKey,
                        Tag = tag
                    });
                    keptTotal++;
                    return SendResult.Queued;
                }
                // This branch runs when the new frame can go at once while an older frame with the
                // same replace key is still kept. The older frame is dropped only after the
                // transmit succeeds.
                if (identical != null)
                {
                    if (!Data(server, Kind.Data, dest, channel.Key, bytes))
                        return transport.Available ? SendResult.NotConnected
                            : SendResult.Unavailable;
                    Replace(link, identical);
                    return SendResult.Sent;
                }
            }
            // A client's frame to any peer other than the server goes as Relay, including one
            // addressed to itself, which the server sends back.
            Kind kind = !IsServer && dest != Server ? Kind.Relay : Kind.Data;
            // Relay frames carry an 8-byte trace, which is counted here against the queue limit.
            if (kind == Kind.Relay && FrameSize(channel, bytes.Length) + 8 > QueueLimit) return SendResult.TooLarge;
            if (Data(server, kind, dest, channel.Key, bytes))
                return SendResult.Sent;
            // A failed transmit means NotConnected while the transport is still available, and
            // Unavailable once it is not.
            return transport.Available ? SendResult.NotConnected : SendResult.Unavailable;
        }

        private void Replace(Link link, KeptFrame older)
        {
            // IndexOf finds the same object, so only the frame being replaced is removed.
            link.RemoveKept(link.Kept.IndexOf(older));
            keptTotal--;
            DropKept(older, KeptDropReason.Replaced);
        }

        private bool Data(long hop, Kind kind, long id, string key, byte[] payload)
        {
            byte[] keyBytes = KeyEncoding.GetBytes(key);
            bool tracked = kind == Kind.Relay || kind == Kind.Delivered;
            // Relay and Delivered frames end with an int64 trace. For example, a 5-byte key with a
            // 100-byte payload gives a Relay frame of 11 + 5 + 100 + 8 = 124 bytes.
            byte[] frame = new byte[Header + keyBytes.Length + payload.Length + (tracked ? 8 : 0)];
            if (tracked)
            {
                // A Delivered frame carries the sender's link generation on the server. A Relay
                // frame carries the destination's membership token, or 0 for the client itself.
                // Send has already checked that the member is known.
                long trace = kind == Kind.Delivered ? links[id].Generation :
                    id == Local ? 0 : members[id];
                BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(frame.Length - 8), trace);
            }
            frame[0] = (byte)kind;
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(1), id);
            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(9), (ushort)keyBytes.Length);
            keyBytes.CopyTo(frame, Header);
            payload.CopyTo(frame, Header + keyBytes.Length);
            return transport.Transmit(hop, frame);
        }

        internal bool Admit(long peer, int size)
        {
            Link link;
            if (!transport.Available) return false;
            if (!links.TryGetValue(peer, out link)) return false;
            // The server charges the rate window before the size check, so an oversized frame
            // still uses up the budget.
            if (IsServer && !link.Admit(transport.Now, size)) { RateDrops++; return false; }
            return size >= 9 && size <= MaxFrame;
        }

        internal void Receive(long peer, byte[] frame)
        {
            Link link;
            // Frames from peers without a link, and frames outside the size bounds, are ignored.
            if (!links.TryGetValue(peer, out link) || frame.Length < 9 || frame.Length > MaxFrame) return;
            Kind kind = (Kind)frame[0];
            long value = BinaryPrimitives.ReadInt64LittleEndian(frame.AsSpan(1));
            if (frame.Length == 9 && (kind == Kind.Hello || kind == Kind.Ack))
            {
                // Every Hello is answered with an Ack carrying this instance's version, even when
                // the version was already set.
                if (kind == Kind.Hello) Control(peer, Kind.Ack, version);
                Announced(peer, link, value);
                return;
            }
            // Every other frame needs a ready link. A client accepts them only from its server.
            if (link.Version != version || (!IsServer && peer != Server)) return;
            if (!IsServer && frame.Length == 17 &&
                (kind == Kind.Joined || kind == Kind.Left))
            {
                long serverGeneration = BinaryPrimitives.ReadInt64LittleEndian(frame.AsSpan(9));
                if (kind == Kind.Joined)
                {
                    if (members.TryGetValue(value, out long current))
                    {
                        // A Joined frame whose token is not newer is ignored. A newer one ends the
                        // old handle with a leave event, then creates a new handle with a fresh
                        // local generation.
                        if (serverGeneration <= current) return;
                        changes.Enqueue((false, indirect[value]));
                    }
                    members[value] = serverGeneration;
                    PeerConnection id = Handle(value, ++generation);
                    indirect[value] = id;
                    changes.Enqueue((true, id));
                }
                else if (members.TryGetValue(value, out long current) &&
                    current == serverGeneration)
                {
                    members.Remove(value);
                    changes.Enqueue((false, indirect[value]));
                    indirect.Remove(value);
                    // Queued messages whose Sender equals the departed peer are removed; the rest
                    // keep their order.
                    for (int i = inbox.Count; i > 0; i--)
                    {
                        var item = inbox.Dequeue();
                        if (item.message.Sender != value) inbox.Enqueue(item);
                    }
                }
                return;
            }
            if (frame.Length == 9)
            {
                switch (kind)
                {
                case Kind.Ask:
                    // The sign carries the answer: nonce 7 comes back as 7 for an admin and -7
                    // otherwise. A nonce that is not positive gets no answer.
                    if (IsServer && value > 0)
                        Control(peer, Kind.Answer, transport.Admin(peer) ? value : -value);
                    break;
                case Kind.Answer:
                    // long.MinValue is skipped because Math.Abs throws OverflowException for it.
                    if (!IsServer && value != long.MinValue)
                        Finish(Math.Abs(value), value > 0);
                    break;
                }
                return;
            }
            // Data is accepted either way. Relay is accepted only on the server, and Delivered
            // only on a client.
            if (kind != Kind.Data && !(kind == Kind.Relay && IsServer) &&
                !(kind == Kind.Delivered && !IsServer)) return;
            // Frames of 9 or 10 bytes are too short to hold the key-length field.
            if (frame.Length < Header) return;
            int keyLength = BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(9));
            int payloadStart = Header + keyLength;
            if (keyLength > MaxKey || payloadStart > frame.Length) return;
            string key;
            try { key = KeyEncoding.GetString(frame, Header, keyLength); }
            catch (DecoderFallbackException) { return; }
            bool tracked = kind != Kind.Data;
            // For example, a 124-byte Relay frame with a 5-byte key has its payload at offset 16
            // and a length of 124 - 16 - 8 = 100.
            int payload = frame.Length - payloadStart - (tracked ? 8 : 0);
            Channel channel;
            // Frames for unknown or closed channels, or with a payload over the channel's maximum,
            // are dropped.
            if (payload < 0 || !channels.TryGetValue(key, out channel) || payload > channel.Maximum) return;
            long encodedTrace = tracked ? BinaryPrimitives.ReadInt64LittleEndian(frame.AsSpan(frame.Length - 8)) : 0;
            // A Delivered frame from another client must carry that peer's current membership
            // token, so frames sent from an earlier link of that peer are dropped.
            if (kind == Kind.Delivered && value != Local)
            {
                long current;
                if (!members.TryGetValue(value, out current) || current != encodedTrace) return;
            }
            byte[] data = frame.AsSpan(payloadStart, payload).ToArray();
            // A Relay frame addressed to another peer is forwarded and never delivered here. A
            // Relay frame addressed to the server itself falls through to local delivery.
            if (kind == Kind.Relay && value != Local)
            {
                Link delivery;
                // The trace must match the destination's current link generation, unless a client
                // is relaying to itself.
                if (links.TryGetValue(value, out delivery) && delivery.Version == version &&
                    (value == peer || delivery.Generation == encodedTrace))
                {
                    // This count is at least 1, because the destination link is ready.
                    int ready = links.Values.Count(l => l.Version == version);
                    // The Delivered frame has the same length as this Relay frame, so the incoming
                    // length is what gets checked against the destination's queue space.
                    if (transport.QueuedBytes(value) <=
                            QueueLimit - frame.Length &&
                        delivery.Relay(transport.Now, frame.Length, link.Generation, ready))
                        Data(value, Kind.Delivered, peer, key, data);
                    else RelayDrops++;
                }
                return;
            }
            long sender = kind == Kind.Delivered ? value : peer;
            // A Delivered sender passed the membership check above, so its relayed handle exists.
            PeerConnection connection = kind != Kind.Delivered ? Handle(peer, link.Generation) :
                sender == Local ? Handle(Local, LocalGeneration) : indirect[sender];
            // The flag is true only for Data that a client receives, which the earlier check
            // limits to frames from the server.
            inbox.Enqueue((++nextDelivery, channel, peer, new ChannelMessage(
                connection, !IsServer && kind == Kind.Data, data)));
        }

        internal void Shutdown(bool notifyDrops = false)
        {
            // Reset runs first, so every kept frame is already dropped as SessionEnded when
            // notices are flushed.
            Reset();
            // Records a null answer for each pending query.
            foreach (long nonce in queries.Keys.ToArray()) Finish(nonce, null);
            channels.Clear();
            registrations.Clear();
            // Passing true lets drop notices go out even while a shutdown is pending.
            if (notifyDrops) NotifyKept(true);
        }

        internal void AskAdmin(Action<bool?> callback)
        {
            ConsumerAction<bool?> action = new ConsumerAction<bool?>(callback);
            long nonce = ++nextQuery;
            bool serverReady = links.TryGetValue(Server, out Link server) && server.Version == version;
            // Each question has a 5-second deadline. When a client has no ready server link, its
            // session is stored as -1; no later answer can match that, so the callback receives
            // null.
            queries.Add(nonce, (transport.Now + 5, IsServer || serverReady ? session : -1, action));
            // A disconnected client has no link left to carry its question.
            if (IsServer) Finish(nonce, transport.HostAdmin());
            else if (serverReady) Control(Server, Kind.Ask, nonce);
        }

        private void Finish(long id, bool? answer)
        {
            (double at, long session, ConsumerAction<bool?> callback) ask;
            if (!queries.TryGetValue(id, out ask)) return;
            // A non-null answer from an earlier session is ignored and leaves the query to time
            // out.
            if (answer != null && ask.session != this.session) return;
            // An answer arriving at or after the deadline is recorded as null.
            if (transport.Now >= ask.at) answer = null;
            if (!answers.ContainsKey(id)) answers.Add(id, answer);
        }

        /// <summary>
        /// Clients drop every kept frame as SessionEnded. When the transport is unavailable,
        /// everything is dropped. Links that are no longer ready lose their frames as Disconnected.
        /// </summary>
        private void FlushKept()
        {
            if (keptTotal == 0) return;
            if (!IsServer)
            {
                foreach (Link link in links.Values) DropLinkKept(link, KeptDropReason.SessionEnded);
                return;
            }
            if (!transport.Available) { DropAllKept(KeptDropReason.Unavailable); return; }
            foreach (KeyValuePair<long, Link> pair in links)
            {
                Link link = pair.Value;
                if (link.Kept == null || link.Kept.Count == 0) continue;
                if (link.Version != version) { DropLinkKept(link, KeptDropReason.Disconnected); continue; }
                FlushLink(pair.Key, link);
            }
        }

        internal void FlushBeforeSync(long peer)
        {
            if (keptTotal == 0 || guard.InCallback || !IsServer || peer == Local ||
                !transport.Available) return;
            if (!links.TryGetValue(peer, out Link link) || link.Version != version ||
                link.Kept == null || link.Kept.Count == 0) return;
            // The allowance refills before the flush, and then only library replies may pass it.
            link.RefillSyncAllowance(transport.Now);
            FlushLink(peer, link, true);
        }

        /// <summary>
        /// Walks the list in order. The room starts at the peer's outbound space, and after each
        /// send it becomes the smaller of the fresh outbound space and the first space minus the
        /// bytes spent. For example, with 1000 bytes of space, sending a 300-byte frame spends 364
        /// and leaves at most 636.
        /// </summary>
        private void FlushLink(long peer, Link link, bool beforeSync = false)
        {
            blockedChannels.Clear();
            int space = OutboundSpace(peer);
            int room = space;
            int spent = 0;
            int index = 0;
            while (index < link.Kept.Count)
            {
                KeptFrame item = link.Kept[index];
                if (!Current(item.Channel))
                {
                    link.RemoveKept(index);
                    keptTotal--;
                    DropKept(item, KeptDropReason.ChannelClosed);
                }
                else if (item.Deadline <= transport.Now)
                {
                    link.RemoveKept(index);
                    keptTotal--;
                    DropKept(item, KeptDropReason.Expired);
                }
                else if (blockedChannels.Contains(item.Channel)) index++;
                else if (item.Size > room || (beforeSync && !item.LibraryReply && link.SyncAllowance <= 0))
                {
                    // Later frames of a channel wait behind its first frame that cannot go.
                    blockedChannels.Add(item.Channel);
                    index++;
                }
                else
                {
                    link.RemoveKept(index);
                    keptTotal--;
                    if (Data(peer, Kind.Data, peer, item.Channel.Key, item.Payload))
                    {
                        // The allowance can go negative: with 100 left, a 300-byte frame brings it
                        // to -264. Further frames that are not library replies then wait for the
                        // refill.
                        if (beforeSync && !item.LibraryReply)
                            link.SyncAllowance -= item.Size + SocketOverhead;
                        SentKept(item);
                        spent += item.Size + SocketOverhead;
                        room = Math.Min(OutboundSpace(peer), Math.Max(0, space - spent));
                    }
                    else if (transport.Available) DropKept(item, KeptDropReason.Disconnected);
                    else
                    {
                        DropKept(item, KeptDropReason.Unavailable);
                        DropAllKept(KeptDropReason.Unavailable);
                        break;
                    }
                }
            }
            blockedChannels.Clear();
        }

        internal void Update()
        {
            if (guard.InCallback) return;
            // Only inbox items queued before this point are delivered. Messages queued by handlers
            // during this Update wait for the next one.
            long last = nextDelivery;
            ExpireQueries();
            FlushKept();
            // Only the changes present at the start are handled here; changes queued by listeners
            // wait for the next Update.
            for (int i = changes.Count; i > 0 && changes.Count > 0; i--)
            {
                var change = changes.Dequeue();
                foreach (ConsumerAction<PeerConnection> listener in (change.joined ? joined : left).ToArray())
                {
                    // A failed listener call ends this Update at once, and the later steps run
                    // next time.
                    if (!listener.Call<object>(guard, change.connection, null, null, out string error)) return;
                    if (error != null) Warn(error);
                }
            }
            if (!SampleIdentities()) return;
            NotifyKept(false);
            while (inbox.Count > 0 && inbox.Peek().due <= last && !guard.ShutdownPending)
            {
                var item = inbox.Dequeue();
                // Messages for channels closed since they were queued are dropped.
                if (!Current(item.channel)) continue;
                bool handled = item.channel.Handler.Call<object>(guard, item.message, null, null, out string error);
                if (error != null) Warn(error, ref item.channel.NextWarning);
                if (!handled) return;
            }
        }

        private void NotifyKept(bool shutdown)
        {
            // Notices queued while this runs wait for a later call. Without the shutdown flag, the
            // loop stops once a shutdown is pending.
            for (int i = notices.Count; i > 0 && notices.Count > 0 && (shutdown || !guard.ShutdownPending); i--)
            {
                var notice = notices.Dequeue();
                string error;
                if (notice.sent) notice.channel.OnSent.Notify(guard, notice.report, out error);
                else notice.channel.OnDropped.Notify(guard, notice.drop, out error);
                if (error != null) Warn(error, ref notice.channel.NextWarning);
            }
        }

        private void Warn(string error)
        {
            Warn(error, ref nextWarning);
        }

        private void Warn(string error, ref double nextWarning)
        {
            // Allows one warning per second for each throttle slot; each channel has a slot of its
            // own. For example, a warning at 10.0 goes out, one at 10.5 is only counted, and one
            // at 11.0 goes out.
            if (transport.Now < nextWarning) { SuppressedWarnings++; return; }
            nextWarning = transport.Now + 1;
            transport.Warn(error);
        }

        internal void ExpireQueries()
        {
            if (guard.InCallback || queries.Count == 0) return;
            // Queries past their deadline get a null answer first, so they are handed out in the
            // same pass.
            foreach (long nonce in queries.Where(q => q.Value.at <= transport.Now).Select(q => q.Key).ToArray())
                Finish(nonce, null);
            foreach (KeyValuePair<long, bool?> pair in answers.ToArray())
            {
                if (!queries.TryGetValue(pair.Key, out var query)) continue;
                answers.Remove(pair.Key);
                queries.Remove(pair.Key);
                // A query asked in an earlier session reports null, whatever answer was recorded.
                query.action.Notify(guard, query.session != session ? null : pair.Value, out string error);
                if (error != null) Warn(error);
            }
        }

        /// <summary>
        /// One held frame. Size is the Data frame size charged against the link's limits, and
        /// Deadline is when FlushLink drops it as Expired.
        /// </summary>
        private sealed class KeptFrame
        {
            internal Channel Channel;
            internal PeerConnection Connection;
            internal byte[] Payload;
            internal int Size;
            internal double KeptAt;
            internal double Deadline;
            internal bool LibraryReply;
            internal string ReplaceKey;
            internal object Tag;
        }
        private sealed class Link
        {
            /// <summary>
            /// null until a Hello or Ack arrives; -1 after a mismatch.
            /// </summary>
            internal int? Version;
            internal long Generation;
            // Held deliveries.
            internal List<KeptFrame> Kept;
            /// <summary>
            /// Bytes of kept frames that are not library replies; library replies are counted in
            /// ReplyBytes.
            /// </summary>
            internal int KeptBytes;
            // Library replies are counted apart from the other kept frames.
            internal int ReplyFrames, ReplyBytes;
            /// <summary>
            /// Relayed frames sent to this link in the last second, with the generation of each
            /// sender's link, used by Relay for per-sender shares.
            /// </summary>
            private readonly Queue<(double at, int size, long generation)> Relays =
                new Queue<(double, int, long)>();
            private const int RelayFrameLimit = 100, RelayByteLimit = 16384;
            private int relayBytes;
            /// <summary>
            /// Sum of the sizes in Recent, for the inbound rate window.
            /// </summary>
            internal int Bytes;
            // Syncs may spend the saved allowance at once; it refills at
            // 2048 bytes per second up to 4096.
            internal void RefillSyncAllowance(double now) {
                // The first call only sets the timestamp. For example, an allowance of -264
                // refilled after 0.5 seconds becomes -264 + 1024 = 760.
                if (!Double.IsNaN(SyncAllowanceAt) && now > SyncAllowanceAt)
                    SyncAllowance = Math.Min(SyncFlushBurst, SyncAllowance +
                        (now - SyncAllowanceAt) * SyncFlushBytesPerSecond);
                SyncAllowanceAt = now;
            }

            /// <summary>
            /// Frames that are not library replies are limited to 64 frames and 65536 bytes per
            /// link, and to 32 frames and 32768 bytes per channel. The frame being replaced is left
            /// out of the counts, so a full link can still swap one frame for another.
            /// </summary>
            internal bool HasKeepRoom(int size, bool libraryReply,
                Channel channel = null, KeptFrame replacing = null)
            {
                if (libraryReply)
                    return ReplyFrames < ReplyReserveFrames &&
                        ReplyBytes + size <= ReplyReserveBytes;
                int removedBytes = replacing?.Size ?? 0;
                int removedFrames = replacing != null ? 1 : 0;
                if ((Kept?.Count ?? 0) - ReplyFrames - removedFrames >=
                        ChannelOptions.MaxKeptFramesPerConnection || KeptBytes - removedBytes + size >
                        ChannelOptions.MaxKeptBytesPerConnection) return false;
                if (channel == null || Kept == null) return true;
                int count = 0;
                int bytes = 0;
                for (int i = 0; i < Kept.Count; i++)
                {
                    if (!Kept[i].LibraryReply && Kept[i].Channel == channel &&
                        Kept[i] != replacing)
                    {
                        count++;
                        bytes += Kept[i].Size;
                    }
                }
                return count < ChannelOptions.MaxKeptFramesPerChannel &&
                    bytes + size <= ChannelOptions.MaxKeptBytesPerChannel;
            }

            internal KeptFrame FindKept(Channel channel, string replaceKey)
            {
                // A null replace key never matches, so such frames are never replaced.
                if (Kept == null || replaceKey == null) return null;
                for (int i = 0; i < Kept.Count; i++)
                {
                    KeptFrame item = Kept[i];
                    if (item.Channel == channel && item.ReplaceKey == replaceKey)
                        return item;
                }
                return null;
            }

            internal void AddKept(KeptFrame item)
            {
                if (Kept == null) Kept = new List<KeptFrame>();
                // Bumps the channel's KeptNow and the counter matching the frame's kind;
                // RemoveKept reverses exactly these.
                Kept.Add(item); item.Channel.KeptNow++;
                if (item.LibraryReply) { ReplyFrames++; ReplyBytes += item.Size; }
                else KeptBytes += item.Size;
            }

            internal void RemoveKept(int index)
            {
                KeptFrame item = Kept[index];
                Kept.RemoveAt(index);
                item.Channel.KeptNow--;
                if (item.LibraryReply) { ReplyFrames--; ReplyBytes -= item.Size; }
                else KeptBytes -= item.Size;
            }

            internal bool HasKeptFor(Channel channel, KeptFrame except = null)
            {
                if (Kept == null) return false;
                for (int i = 0; i < Kept.Count; i++)
                    if (Kept[i].Channel == channel && Kept[i] != except) return true;
                return false;
            }

            /// <summary>
            /// A sliding one-second window per destination. A sender's first frame in the window is
            /// always let through. After that the sender is held to an equal share: with 4 ready
            /// peers, 25 frames and 4096 bytes, within the overall cap of 100 frames and 16384
            /// bytes.
            /// </summary>
            internal bool Relay(double now, int size, long senderGeneration,
                    int readySenders)
                {
                    while (Relays.Count > 0 && Relays.Peek().at <= now - 1)
                        relayBytes -= Relays.Dequeue().size;
                    int senderFrames = 0, senderBytes = 0;
                    foreach (var item in Relays)
                        if (item.generation == senderGeneration)
                        {
                            senderFrames++;
                            senderBytes += item.size;
                        }
                    if (senderFrames != 0 && (Relays.Count >= RelayFrameLimit ||
                            size > RelayByteLimit - relayBytes ||
                            senderFrames >= RelayFrameLimit / readySenders ||
                            senderBytes + size > RelayByteLimit / readySenders))
                        return false;
                    Relays.Enqueue((now, size, senderGeneration));
                    relayBytes += size;
                    return true;
                }
            internal bool Admit(double now, int size)
            {
                // A window of one second that allows at most 200 frames and 65536 bytes. For
                // example, with 65000 bytes already counted, a 600-byte frame is refused.
                while (Recent.Count > 0 && Recent.Peek().at <= now - 1)
                    Bytes -= Recent.Dequeue().size;
                if (Recent.Count >= 200 || size > 65536 - Bytes)
                    return false;
                Recent.Enqueue((now, size));
                Bytes += size;
                return true;
            }

            /// <summary>
            /// Starts full at 4096 bytes.
            /// </summary>
            internal double SyncAllowance = SyncFlushBurst;
            internal double SyncAllowanceAt = Double.NaN;
            internal readonly Queue<(double at, int size)> Recent =
                new Queue<(double, int)>();
        }

        /// <summary>
        /// Each value is written as the first byte of every frame.
        /// </summary>
        private enum Kind : byte
        {
            Hello = 0, Ack = 1, Data = 2, Relay = 3, Delivered = 4,
            Ask = 5, Answer = 6, Joined = 7, Left = 8
        }
    }
}
