/*
 * Keeps one plugin's records and latches for the current world and runs both sides of their
 * network protocol over one channel named by a hash. On the server, Receive routes request frames
 * to Serve, while Apply and Rebind mark changed characters dirty. Tick then pushes those rows to
 * every allowed peer through the outbox, and Flush sends them in 6000-byte chunks after any queued
 * removal notices for that peer. On a client, Ask registers a numbered query; Reply and
 * ReceivePart match answers and chunks back to it, or to a per-character push assembly when the id
 * is negative. Reset drops all session state when the server session or world changes, on
 * disposal, and when a client loses its server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Volund.Control;
using Volund.Net;

namespace Volund
{
    public sealed class RecordScope : IDisposable
    {
        /// <summary>
        /// Wire codes. Every value up to Take is a request a client sends and every later value is
        /// a reply from the server. Receive routes by comparing against Take, so new requests must
        /// stay before it, and the byte values are part of the wire format.
        /// </summary>
        private enum Op : byte
        {
            Own,
            World,
            Claim,
            Commit,
            Release,
            Take,
            Missing,
            Data,
            Answer,
            Removed
        }

        /// <summary>
        /// Payload bytes per Data frame. Records are capped at 16384 bytes, so a record needs at
        /// most three chunks: 14000 bytes goes out as 6000, 6000 and 2000 at offsets 0, 6000 and
        /// 12000, and ReceivePart tracks them as bits of Parts.
        /// </summary>
        private const int Chunk = 6000;

        /// <summary>
        /// Client-side state of one pending request, or of one push being reassembled; a push
        /// assembly uses only Push and the reassembly fields.
        /// </summary>
        private sealed class Query
        {
            internal long Player;
            /// <summary>
            /// For a Claim this is the request id; for other latch requests it is the token stored
            /// in tokens for the key, or 0.
            /// </summary>
            internal long Token;
            internal long Revision;
            /// <summary>
            /// Negative wire id of the push this assembly belongs to.
            /// </summary>
            internal long Push;
            internal Op Op;
            internal string Key;
            internal double Deadline;
            internal ConsumerAction<RecordView?> Read;
            internal ConsumerAction<LatchAnswer> Latch;
            internal byte[] Bytes;
            /// <summary>
            /// Bitmask of received chunks, where bit n stands for offset n times Chunk.
            /// </summary>
            internal int Parts;
        }

        /// <summary>
        /// A pending Removed notice to one peer, with the player and binding that peer had when it
        /// was queued; FlushRemovals sends it only if the peer still matches both.
        /// </summary>
        private readonly struct Removal
        {
            internal readonly PeerConnection Connection;
            internal readonly long Id, Player;
            internal readonly string Binding;
            internal Removal(PeerConnection connection, long id, long player, string binding)
            {
                Connection = connection;
                Id = id;
                Player = player;
                Binding = binding;
            }
        }

        /// <summary>
        /// An outgoing record transfer to one peer. Bytes and Revision are captured when it is
        /// queued, Row is kept to detect that the ledger row was removed or replaced, and Offset
        /// records how far the chunks have been sent.
        /// </summary>
        private sealed class Delivery
        {
            internal PeerConnection Connection;
            internal bool Local;
            internal long Player, Revision, Id;
            internal RecordBook.Row Row;
            internal byte[] Bytes;
            internal int Offset;
            internal double Deadline;
        }

        /// <summary>
        /// A live, expiring claim on a latch key: who holds it, the token that must come with
        /// Commit or Release, and its absolute end time.
        /// </summary>
        private sealed class Claim
        {
            internal long Peer, Player, Token;
            internal string Platform;
            internal double Until;
        }

        /// <summary>
        /// Per-peer record of latch answers, so a repeated request id gets the same answer again
        /// instead of acting twice; Recent holds only ids within 128 of Highest.
        /// </summary>
        private sealed class LatchReplies
        {
            internal long Highest;
            internal readonly Dictionary<long, LatchAnswer> Recent = new Dictionary<long, LatchAnswer>();
        }

        private readonly IRecordEndpoint endpoint;
        private readonly Channel channel;
        private readonly string scope;
        /// <summary>
        /// Whether any identified peer may read the world record (player 0).
        /// </summary>
        private readonly bool publicWorld;
        /// <summary>
        /// Largest accepted record in bytes, from 0 to 16384.
        /// </summary>
        private readonly int maxBytes;
        private bool closed;
        /// <summary>
        /// Set while a change callback runs inside Apply; Apply, Rebind and Remove refuse while it
        /// is set, so the callback cannot modify this scope re-entrantly.
        /// </summary>
        private bool changing;
        /// <summary>
        /// Server session and world last seen by Tick. Both stay 0 until the first tick, which is
        /// why that first change does not Reset.
        /// </summary>
        private long seenSession, seenWorld;
        private double nextSweep;
        private readonly List<ConsumerAction<RecordView>> listeners = new List<ConsumerAction<RecordView>>();
        private readonly Dictionary<long, LatchReplies> replies = new Dictionary<long, LatchReplies>();
        /// <summary>
        /// Client side: latch key to the claim token this client holds. A Claimed answer sets it,
        /// and later Commit or Release requests send it.
        /// </summary>
        private readonly Dictionary<string, long> tokens = new Dictionary<string, long>();
        /// <summary>
        /// Client side: pending queries by positive request id, at most 128.
        /// </summary>
        private readonly Dictionary<long, Query> queries = new Dictionary<long, Query>();
        /// <summary>
        /// Client side: push reassemblies by player id.
        /// </summary>
        private readonly Dictionary<long, Query> pushes = new Dictionary<long, Query>();
        /// <summary>
        /// Client side: id of the last push published for each player; only lower ids are accepted
        /// afterwards.
        /// </summary>
        private readonly Dictionary<long, long> lastPush = new Dictionary<long, long>();
        /// <summary>
        /// Server side: pending transfers keyed by peer and request id. Pushes use id 0 in the key,
        /// so a peer holds at most one pending push delivery and a newer one overwrites it.
        /// </summary>
        private readonly Dictionary<(long, long), Delivery> outbox = new Dictionary<(long, long), Delivery>();
        /// <summary>
        /// Server side: per-peer queues of removal notices; while a peer has any, FlushRecords
        /// holds back pushes to it.
        /// </summary>
        private readonly Dictionary<long, Queue<Removal>> removals = new Dictionary<long, Queue<Removal>>();
        /// <summary>
        /// Server side: players whose rows changed since the last Tick and must be pushed.
        /// </summary>
        private readonly HashSet<long> dirty = new HashSet<long>();
        /// <summary>
        /// Server side: live claims by latch key. Latch drops expired ones as it meets them, and
        /// the once-per-second sweep in Tick drops the rest.
        /// </summary>
        private readonly Dictionary<string, Claim> claims = new Dictionary<string, Claim>();
        /// <summary>
        /// Server side: latch key to a time until which clients may not claim it, so a server
        /// request that found a client claim gets the next turn.
        /// </summary>
        private readonly Dictionary<string, double> serverWaiting = new Dictionary<string, double>();
        /// <summary>
        /// Keys and key prefixes that clients may latch; the server may latch any valid key.
        /// </summary>
        private readonly HashSet<string> clientLatchKeys;
        private readonly string[] clientLatchPrefixes;
        /// <summary>
        /// Earliest time the next binding-refusal warning may be logged.
        /// </summary>
        private double nextBindingWarning;

        /// <summary>
        /// MaxLatches caps both the permanent latches and the rows of a ledger.
        /// MaxClaimsPerConnection is summed over every scope of the endpoint. MaxClaimSeconds caps
        /// a claim's lifetime and sets the length of the server's waiting window.
        /// </summary>
        internal const int MaxLatches = 4096, MaxClaimsPerConnection = 16, MaxClaimSeconds = 60;

        /// <summary>
        /// Raised on the client when a pushed record completes or a removal notice arrives;
        /// removals come with revision 0 and no bytes.
        /// </summary>
        public event Action<RecordView> OwnChanged
        {
            add
            {
                if (value != null)
                    listeners.Add(new ConsumerAction<RecordView>(value));
            }
            remove
            {
                // Removes only the most recently added matching handler, as a multicast event
                // does.
                for (int index = listeners.Count - 1; index >= 0; index--)
                    if (listeners[index].Wraps(value))
                    {
                        listeners.RemoveAt(index);
                        return;
                    }
            }
        }

        public void RequestOwn(Action<RecordView?> answered) => AskRead(Op.Own, answered);
        public void RequestWorld(Action<RecordView?> answered) => AskRead(Op.World, answered);
        /// <summary>
        /// Read requests carry no payload after the header and use ttl 0.
        /// </summary>
        private void AskRead(Op op, Action<RecordView?> answered) =>
            Ask(new Query { Op = op, Read = new ConsumerAction<RecordView?>(answered) }, 0);

        /// <summary>
        /// A ttl of 0 asks for an immediate permanent latch (Take). Any other value asks for a
        /// timed claim, which the server refuses unless the ttl is positive and finite.
        /// </summary>
        public void RequestLatch(string key, float ttlSeconds, Action<LatchAnswer> answered) =>
            AskLatch(ttlSeconds == 0 ? Op.Take : Op.Claim, key, ttlSeconds, answered);

        public void CommitLatch(string key, Action<LatchAnswer> answered) =>
            AskLatch(Op.Commit, key, 0, answered);

        public void ReleaseLatch(string key, Action<LatchAnswer> answered) =>
            AskLatch(Op.Release, key, 0, answered);

        private void AskLatch(Op op, string key, double ttl, Action<LatchAnswer> answered)
        {
            var query = new Query { Op = op, Key = key, Latch = new ConsumerAction<LatchAnswer>(answered) };
            // An invalid key is refused locally, without a round trip.
            if (!ValidKey(key))
            {
                Notify(query.Latch, new LatchAnswer(LatchState.Refused, 0, 0, 0));
                return;
            }
            // A missing entry leaves the token at 0. Claim tokens are positive request ids, so 0
            // never matches a claim on the server.
            tokens.TryGetValue(key, out query.Token);
            Ask(query, ttl);
        }

        /// <summary>
        /// Every frame starts with these 25 bytes: op, request id, world and server session.
        /// Receive drops shorter payloads and any frame whose world or session differs.
        /// </summary>
        private static BinaryWriter Header(Op op, long id, long world, long session)
        {
            var writer = new BinaryWriter(new MemoryStream());
            writer.Write((byte)op);
            writer.Write(id);
            writer.Write(world);
            writer.Write(session);
            return writer;
        }

        private static byte[] Frame(BinaryWriter writer) => ((MemoryStream)writer.BaseStream).ToArray();

        private void Ask(Query query, double ttl)
        {
            // The id is taken before any check. For a Claim it also serves as the token the server
            // stores, and the server rejects a Claim whose token differs from its id.
            long id = endpoint.Peers.NextRecordQuery();
            if (query.Op == Op.Claim)
                query.Token = id;
            // Tick fails the query if no answer completes within 5 seconds.
            query.Deadline = endpoint.Now + 5;
            // With no server or with 128 queries already pending, the request fails at once rather
            // than being sent.
            if (closed || endpoint.Peers.Server == 0 || queries.Count >= 128)
            {
                Fail(query);
                return;
            }
            using (var writer = Header(query.Op, id, endpoint.World, endpoint.Peers.Server))
            {
                if (query.Latch != null)
                {
                    writer.Write(query.Key);
                    writer.Write(query.Token);
                    writer.Write(ttl);
                }
                // The query is registered before sending so the answer can find it. It is removed
                // again and failed if the channel neither sent nor queued the frame.
                queries.Add(id, query);
                SendResult result = channel.ToServer(Frame(writer));
                if (result != SendResult.Sent && result != SendResult.Queued)
                {
                    queries.Remove(id);
                    Fail(query);
                }
            }
        }

        private void Notify<T>(ConsumerAction<T> callback, T value)
        {
            // Callbacks run through the endpoint guard; any warning it reports is passed to the
            // endpoint's Warn.
            callback.Notify(endpoint.Guard, value, out string warning);
            if (warning != null)
                endpoint.Warn(warning);
        }

        private void Fail(Query query)
        {
            // Reads fail with null and latch requests fail with NoAnswer.
            if (query.Read != null)
                Notify(query.Read, null);
            else
                Notify(query.Latch, new LatchAnswer(LatchState.NoAnswer, 0, 0, 0));
        }

        internal void Receive(ChannelMessage message)
        {
            // 25 is the size of the header written by Header.
            if (closed || !endpoint.Peers.IsCurrent(message.Connection) || message.Payload.Length < 25)
                return;
            using var reader = new BinaryReader(new MemoryStream(message.Payload, false));
            Op op = (Op)reader.ReadByte();
            long id = reader.ReadInt64();
            // Id 0 never names a query, and frames for another world or server session are stale.
            if (id == 0 || reader.ReadInt64() != endpoint.World || reader.ReadInt64() != endpoint.Peers.Server)
                return;
            try
            {
                // Requests are served only when this side holds the book and only with positive
                // ids. Replies are accepted only from the server, and a negative id there marks a
                // push.
                if (op <= Op.Take && Ready && id > 0)
                    Serve(message.Connection, op, id, reader);
                else if (message.FromServer && op > Op.Take)
                    Reply(op, id, reader);
            }
            catch (EndOfStreamException)
            {
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Any identified peer may read the world row, but only when publicWorld is set. A
        /// character row is readable only by a peer that reports that character and whose platform
        /// user the row's binding admits; an unbound row admits any non-empty user.
        /// </summary>
        private bool Allowed(PeerIdentity identity, long player, RecordBook.Row row) =>
            player == 0 ? publicWorld : identity.ReportedPlayerId == player && Bound(row.Platform, Platform(identity));

        private void Serve(PeerConnection connection, Op op, long id, BinaryReader reader)
        {
            long peer = connection.Peer;
            if (!endpoint.Identify(peer, out PeerIdentity identity))
                return;
            if (op == Op.Own || op == Op.World)
            {
                // Read requests must have nothing after the header.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    return;
                // Own from a peer with no reported character looks up nothing and is answered with
                // Missing.
                long player = op == Op.Own ? identity.ReportedPlayerId : 0;
                if ((op == Op.World || player != 0) && Ledger.Rows.TryGetValue(player, out RecordBook.Row row) && Allowed(identity, player, row))
                    SendRecord(peer, id, player, row);
                else
                    using (var missing = Header(Op.Missing, id, Book.World, Book.Session))
                        channel.ToPeerKept(connection, Frame(missing), 5);
                return;
            }
            string key = reader.ReadString();
            long token = reader.ReadInt64();
            double ttl = reader.ReadDouble();
            // A Claim's token must equal its request id, matching how Ask builds it.
            if (reader.BaseStream.Position != reader.BaseStream.Length || (op == Op.Claim && token != id))
                return;
            if (!replies.TryGetValue(peer, out LatchReplies cache))
                replies.Add(peer, cache = new LatchReplies());
            // A retried id gets its cached answer sent again instead of running Latch a second
            // time.
            if (!cache.Recent.TryGetValue(id, out LatchAnswer answer))
            {
                answer = new LatchAnswer(LatchState.Refused, 0, 0, 0);
                // Ids more than 128 below the highest seen are refused without caching. For
                // example, with Highest 500, id 372 is refused and id 373 is processed.
                if (id > cache.Highest - 128)
                {
                    // The peer needs a platform user. If its character already has a row, that row
                    // must admit the same user, so a latch cannot be taken under a character bound
                    // to another account.
                    if (!string.IsNullOrEmpty(Platform(identity))
                        && (!Ledger.Rows.TryGetValue(identity.ReportedPlayerId, out RecordBook.Row row)
                            || Bound(row.Platform, Platform(identity))))
                        answer = Latch(op, key, identity.ReportedPlayerId, peer, Platform(identity), token, ttl);
                    // Cached answers that fall out of the 128-id window are discarded, which keeps
                    // the cache bounded.
                    cache.Highest = Math.Max(cache.Highest, id);
                    foreach (long old in cache.Recent.Keys.Where(handled => handled <= cache.Highest - 128).ToArray())
                        cache.Recent.Remove(old);
                    cache.Recent.Add(id, answer);
                }
            }
            using var writer = Header(Op.Answer, id, Book.World, Book.Session);
            writer.Write((byte)answer.State);
            writer.Write(answer.Holder);
            double remaining = answer.RemainingAt(endpoint.Now);
            writer.Write(remaining);
            // For a Claimed answer the keep argument is lowered to the claim's remaining time.
            channel.ToPeerKept(connection, Frame(writer), answer.State == LatchState.Claimed ? Math.Min(5, remaining) : 5);
        }

        private void SendRecord(long peer, long id, long player, RecordBook.Row row)
        {
            // The local peer is the host's own client; FlushRecords sends its data through
            // ToServer instead of a direct connection.
            bool local = peer == endpoint.Peers.Local;
            if (!endpoint.Peers.TryDirectConnection(peer, out PeerConnection connection) && !local)
                return;
            (long, long) key = (peer, id);
            // A repeated request for a record already in the outbox is ignored, and requested
            // deliveries are capped at 128 per peer. A push (id 0) always overwrites.
            if (outbox.ContainsKey(key) && id != 0) return;
            if (id != 0 && outbox.Keys.Count(k => k.Item1 == peer) >= 128) return;
            outbox[key] = new Delivery
            {
                Connection = connection,
                Local = local,
                Player = player,
                Bytes = row.Bytes,
                Row = row,
                Revision = row.Revision,
                Deadline = id == 0 ? double.PositiveInfinity : endpoint.Now + 5,
                Id = id == 0 ? -endpoint.Peers.NextRecordQuery() : id
            };
        }

        private void QueueRemoval(long player, string binding)
        {
            // Every notice for this one removal shares a single negative id.
            long id = -endpoint.Peers.NextRecordQuery();
            // Only peers currently reporting this character with the binding the removed row had
            // are told.
            foreach (long peer in endpoint.Peers.Ready.Append(endpoint.Peers.Local))
            {
                PeerConnection connection = endpoint.Peers.Connection(peer);
                if (!endpoint.Peers.IsCurrent(connection) || !endpoint.Identify(peer, out PeerIdentity identity)
                    || identity.ReportedPlayerId != player || Platform(identity) != binding)
                    continue;
                if (!removals.TryGetValue(peer, out Queue<Removal> queue))
                    removals.Add(peer, queue = new Queue<Removal>());
                queue.Enqueue(new Removal(connection, id, player, binding));
            }
        }

        private void Flush()
        {
            if (removals.Count != 0)
                FlushRemovals();
            if (outbox.Count != 0)
                FlushRecords();
        }

        private void FlushRemovals()
        {
            foreach (var pair in removals.ToArray())
            {
                Queue<Removal> queue = pair.Value;
                // Notices for one peer go out in order. A stale notice is dequeued without
                // sending. A rate-limited send stops this peer's queue, so the same notice is
                // retried on the next Flush.
                while (queue.Count != 0)
                {
                    Removal removal = queue.Peek();
                    if (endpoint.Peers.IsCurrent(removal.Connection)
                        && endpoint.Identify(pair.Key, out PeerIdentity who)
                        && who.ReportedPlayerId == removal.Player
                        && Platform(who) == removal.Binding)
                    using (var writer = Header(Op.Removed, removal.Id, Book.World, Book.Session))
                    {
                        writer.Write(removal.Player);
                        if (channel.ToPeer(removal.Connection, Frame(writer)) == SendResult.RateLimited)
                            break;
                    }
                    queue.Dequeue();
                }
                if (queue.Count == 0)
                    removals.Remove(pair.Key);
            }
        }

        private void FlushRecords()
        {
            foreach (var pair in outbox.ToArray())
            {
                Delivery delivery = pair.Value;
                (long peer, long id) = pair.Key;
                // A delivery is dropped in any of these cases: its connection ended, its deadline
                // passed, the peer is no longer identified, its row was removed or replaced by
                // another object, or the peer may no longer read it.
                if ((!delivery.Local && !endpoint.Peers.IsCurrent(delivery.Connection))
                    || endpoint.Now >= delivery.Deadline
                    || !endpoint.Identify(peer, out PeerIdentity current)
                    || !Ledger.Rows.TryGetValue(delivery.Player, out RecordBook.Row liveRow)
                    || !ReferenceEquals(liveRow, delivery.Row)
                    || !Allowed(current, delivery.Player, liveRow))
                {
                    outbox.Remove(pair.Key);
                    continue;
                }
                // Pushes to a peer wait until its removal notices are sent, so a removal queued
                // earlier reaches the peer before a later push.
                if (id != 0 || !removals.ContainsKey(peer))
                    do
                    {
                        // Each frame carries player, revision, total size and offset, then the
                        // chunk bytes with no length prefix; the receiver takes the rest of the
                        // payload as the chunk.
                        using var writer = Header(Op.Data, delivery.Id, Book.World, Book.Session);
                        writer.Write(delivery.Player);
                        writer.Write(delivery.Revision);
                        writer.Write(delivery.Bytes.Length);
                        writer.Write(delivery.Offset);
                        int count = Math.Min(Chunk, delivery.Bytes.Length - delivery.Offset);
                        writer.Write(delivery.Bytes, delivery.Offset, count);
                        SendResult result = delivery.Local
                            ? channel.ToServer(Frame(writer))
                            : channel.ToPeer(delivery.Connection, Frame(writer));
                        // Rate limiting keeps the delivery and its offset for the next Flush; any
                        // other failure drops it.
                        if (result == SendResult.RateLimited)
                            break;
                        if (result != SendResult.Sent && result != SendResult.Queued)
                        {
                            outbox.Remove(pair.Key);
                            break;
                        }
                        delivery.Offset += count;
                        // A 0-byte record still sends one frame at offset 0 with count 0, because
                        // the loop body runs once before the test.
                        if (delivery.Offset == delivery.Bytes.Length)
                            outbox.Remove(pair.Key);
                    }
                    while (delivery.Offset < delivery.Bytes.Length);
            }
        }

        private void Reply(Op op, long id, BinaryReader reader)
        {
            // Negative ids are pushes, not answers to a query of this client.
            if (id < 0)
            {
                if (op == Op.Data)
                    ReceivePart(id, null, reader);
                else if (op == Op.Removed)
                {
                    long player = reader.ReadInt64();
                    // A removal is published like a push, with revision 0 and empty bytes.
                    if (reader.BaseStream.Position == reader.BaseStream.Length && NewPush(player, id))
                        PublishPush(id, new RecordView(player, 0, Array.Empty<byte>(), endpoint.World, endpoint.Peers.Server));
                }
                return;
            }
            queries.TryGetValue(id, out Query query);
            if (query == null)
                return;
            if (op == Op.Answer && query?.Latch != null)
            {
                LatchState state = (LatchState)reader.ReadByte();
                var answer = new LatchAnswer(state, reader.ReadInt64(), reader.ReadDouble(), 0);
                queries.Remove(id);
                // A Claimed answer stores the token so Commit and Release can present it. Released
                // or AlreadyLatched forget the token, but only if it is still this query's token,
                // so an answer to an older request cannot drop a newer claim's token.
                if (state == LatchState.Claimed)
                    tokens[query.Key] = query.Token;
                if (state == LatchState.Released || state == LatchState.AlreadyLatched)
                    if (tokens.TryGetValue(query.Key, out long held) && held == query.Token)
                        tokens.Remove(query.Key);
                Notify(query.Latch, answer);
                return;
            }
            // Missing completes a read with null.
            if (op == Op.Missing && query?.Read != null)
            {
                queries.Remove(id);
                Notify(query.Read, null);
                return;
            }
            if (op == Op.Data && query.Read != null)
                ReceivePart(id, query, reader);
        }

        /// <summary>
        /// Decides whether a push id for a player may still be used. It never may for player 0 or
        /// long.MinValue. Otherwise it must be below the last published id for that player and,
        /// while another push for that player is being assembled, at or below that assembly's id.
        /// </summary>
        private bool NewPush(long player, long id)
        {
            if (player == 0 || id == long.MinValue || (lastPush.TryGetValue(player, out long lastId) && id >= lastId))
                return false;
            return !pushes.TryGetValue(player, out Query current) || id <= current.Push;
        }

        /// <summary>
        /// Records the id so equal or higher ids are refused later, then drops the finished
        /// assembly. The listener list is copied, so handlers can subscribe or unsubscribe while
        /// being notified.
        /// </summary>
        private void PublishPush(long id, RecordView view)
        {
            long player = view.Subject.PlayerId;
            lastPush[player] = id;
            pushes.Remove(player);
            foreach (ConsumerAction<RecordView> listener in listeners.ToArray())
                Notify(listener, CopyView(view));
        }

        /// <summary>
        /// Adds one Data chunk to a query or push assembly, and completes the assembly once every
        /// chunk has arrived.
        /// </summary>
        private void ReceivePart(long id, Query query, BinaryReader reader)
        {
            long player = reader.ReadInt64();
            long revision = reader.ReadInt64();
            int size = reader.ReadInt32();
            int offset = reader.ReadInt32();
            int count = (int)(reader.BaseStream.Length - reader.BaseStream.Position);
            // Checks the header against the layout FlushRecords produces: offsets on 6000-byte
            // boundaries inside the record, with offset equal to size allowed only for a 0-byte
            // record, and a payload of exactly min(6000, size - offset) bytes. For example, size
            // 14000 at offset 12000 must carry 2000 bytes.
            if (revision <= 0 || size < 0 || size > 16384 || offset < 0 || offset % Chunk != 0
                || (offset >= size && (offset != 0 || size != 0)) || Math.Min(Chunk, size - offset) != count)
                return;
            if (id < 0)
            {
                if (!NewPush(player, id))
                    return;
                pushes.TryGetValue(player, out query);
                // A push with a lower id than the assembly in progress starts a new assembly and
                // discards the older partial one.
                if (query == null || id < query.Push)
                    pushes[player] = query = new Query { Push = id };
            }
            else if ((query.Op == Op.World) != (player == 0))
                return;
            // The first chunk fixes revision, player and size; later chunks that disagree with
            // them are ignored.
            if (query.Bytes == null)
            {
                query.Revision = revision;
                query.Player = player;
                query.Bytes = new byte[size];
            }
            if (query.Revision != revision || query.Player != player || query.Bytes.Length != size)
                return;
            reader.Read(query.Bytes, offset, count);
            // Bit offset/Chunk marks this chunk; a duplicate chunk just sets the same bit again.
            query.Parts |= 1 << offset / Chunk;
            // Number of chunks, at least 1 so a 0-byte record completes with its single empty
            // frame. For example, size 14000 gives 3 chunks and needs Parts equal to 0b111.
            int parts = Math.Max(1, (size + Chunk - 1) / Chunk);
            if (query.Parts != (1 << parts) - 1)
                return;
            var view = new RecordView(player, revision, query.Bytes, endpoint.World, endpoint.Peers.Server);
            if (id < 0)
            {
                PublishPush(id, view);
                return;
            }
            queries.Remove(id);
            Notify(query.Read, view);
        }

        /// <summary>
        /// Each listener gets a separate RecordView built from the same values.
        /// </summary>
        private static RecordView CopyView(RecordView view) =>
            new RecordView(view.Subject.PlayerId, view.Revision, view.Bytes, view.WorldUid, view.Session);
        internal bool Closed => closed;
        internal int ServerWaits => serverWaiting.Count;

        /// <summary>
        /// Clears every session-bound structure. Pending queries are failed only after the
        /// dictionary is emptied, so callbacks that issue new requests start from a clean state.
        /// </summary>
        internal void Reset()
        {
            seenSession = 0;
            seenWorld = 0;
            replies.Clear();
            outbox.Clear();
            removals.Clear();
            claims.Clear();
            serverWaiting.Clear();
            dirty.Clear();
            tokens.Clear();
            pushes.Clear();
            lastPush.Clear();
            Query[] pending = queries.Values.ToArray();
            queries.Clear();
            foreach (Query query in pending)
                Fail(query);
        }

        internal void Tick()
        {
            if (closed)
                return;
            // A change of server session or world invalidates everything; the first observation,
            // with seenSession at 0, only records the values.
            if (seenSession != endpoint.Peers.Server || seenWorld != endpoint.World)
            {
                if (seenSession != 0)
                    Reset();
                seenSession = endpoint.Peers.Server;
                seenWorld = endpoint.World;
            }
            // Queries past their 5-second deadline fail; Remove guards against a callback having
            // already taken one out.
            if (queries.Count != 0)
                foreach (var pair in queries.Where(q => endpoint.Now >= q.Value.Deadline).ToArray())
                    if (queries.Remove(pair.Key))
                        Fail(pair.Value);
            // Everything below is server-side work, which needs the book.
            if (!Ready)
                return;
            if (claims.Count != 0 || serverWaiting.Count != 0)
            {
                // Expired claims and server reservations are swept at most once per second.
                if (endpoint.Now >= nextSweep)
                {
                    foreach (var pair in claims.Where(c => endpoint.Now >= c.Value.Until).ToArray()) claims.Remove(pair.Key);
                    foreach (var pair in serverWaiting.Where(w => endpoint.Now >= w.Value).ToArray()) serverWaiting.Remove(pair.Key);
                    nextSweep = endpoint.Now + 1;
                }
            }
            if (dirty.Count == 0)
            {
                Flush();
                return;
            }
            // The local peer is appended so the host's own client also receives pushes.
            long[] recipients = endpoint.Peers.Ready.Append(endpoint.Peers.Local).ToArray();
            foreach (long player in dirty)
            {
                // The world row is never pushed; clients read it on request.
                if (player == 0)
                    continue;
                // Remove takes a player out of dirty, so each dirty player still has a row here.
                RecordBook.Row row = Ledger.Rows[player];
                foreach (long peer in recipients)
                    if (endpoint.Identify(peer, out PeerIdentity identity) && Allowed(identity, player, row))
                        SendRecord(peer, 0, player, row);
            }
            dirty.Clear();
            Flush();
        }

        internal RecordScope(IRecordEndpoint endpoint, Source source, RecordOptions options)
        {
            if (!source.IsValid)
                throw new ArgumentException("Expected a valid record scope.", nameof(source));
            if (options == null)
                options = new RecordOptions();
            // Record size must lie between 0 and 16384, the same bound ReceivePart enforces.
            if (options.MaxBytes < 0 || options.MaxBytes > 16384)
                throw new ArgumentOutOfRangeException(nameof(options));
            clientLatchKeys = new HashSet<string>(options.ClientLatchKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
            clientLatchPrefixes = (options.ClientLatchPrefixes ?? Array.Empty<string>()).ToArray();
            // Client keys and prefixes follow the same 1 to 64 byte rule as requests.
            if ((clientLatchKeys.Concat(clientLatchPrefixes)).Any(key => !ValidKey(key)))
                throw new ArgumentException("Expected client latch keys and prefixes of 1 to 64 UTF-8 bytes.", nameof(options));
            this.endpoint = endpoint;
            publicWorld = options.WorldRecordPublic;
            maxBytes = options.MaxBytes;
            // Prefixing the GUID's length keeps different GUID and name splits apart. For example,
            // "ab" with "c" gives "2/abc", while "a" with "bc" gives "1/abc".
            scope = source.PluginGuid.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + source.PluginGuid + source.Name;
            using SHA256 hash = SHA256.Create();
            // The channel name is the Base64 SHA-256 of the scope, so its length is fixed whatever
            // the GUID and name are.
            string channelName = Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(scope)));
            channel = endpoint.Peers.Open(new Source("volund.records", channelName), 8192, Receive);
            // Dispose makes the matching call with false as the last argument.
            endpoint.Peers.Listen(false, Left, true);
        }

        /// <summary>
        /// Closing hides the book, which makes Ready false and stops all server work.
        /// </summary>
        private RecordBook Book => closed ? null : endpoint.Book;
        private RecordBook.Ledger Ledger => Book?.For(scope);
        public bool Ready => Book != null;

        /// <summary>
        /// Snapshot of the subjects present; it is empty when the scope is not Ready.
        /// </summary>
        public IEnumerable<RecordSubject> Subjects => Ledger?.Rows.Keys.Select(RecordSubject.From).ToArray()
            ?? Array.Empty<RecordSubject>();

        public bool TryRead(RecordSubject subject, out RecordView view)
        {
            view = default;
            RecordBook.Ledger ledger = Ledger;
            if (ledger == null || !ledger.Rows.TryGetValue(subject.PlayerId, out RecordBook.Row row))
                return false;
            view = View(subject, row);
            return true;
        }

        private RecordView View(RecordSubject subject, RecordBook.Row row) =>
            new RecordView(subject.PlayerId, row.Revision, row.Bytes, Book.World, Book.Session);

        /// <summary>
        /// The platform user takes precedence; the reported one is used only when it is empty.
        /// </summary>
        private static string Platform(PeerIdentity who) =>
            string.IsNullOrEmpty(who.PlatformUser) ? who.ReportedPlatformUser : who.PlatformUser;

        /// <summary>
        /// An unbound row ("") admits any caller that has a platform user; a bound row admits only
        /// that user.
        /// </summary>
        private static bool Admits(string bound, string platform) =>
            !string.IsNullOrEmpty(platform) && (bound == "" || platform == bound);

        private bool Bound(string bound, string platform)
        {
            if (Admits(bound, platform))
                return true;
            // The refusal warning is throttled to one every 10 seconds.
            if (endpoint.Now >= nextBindingWarning)
            {
                nextBindingWarning = endpoint.Now + 10;
                endpoint.Warn("server-records: refused character access because the platform binding differs or is unavailable.");
            }
            return false;
        }

        /// <summary>
        /// Server-side write for any subject. With no connection given, TryPlatform resolves the
        /// binding from the connected characters.
        /// </summary>
        public RecordWrite TryApply(RecordSubject subject, Guid grantId, Func<RecordView, byte[]> change)
            => Apply(subject, null, null, grantId, change);

        /// <summary>
        /// Resolves the platform user a write should bind to; the world needs none. For a
        /// character, every connected peer reporting it must be admitted by the binding seen so
        /// far, which then becomes that peer's user. Two peers with different users are refused, as
        /// is a bound row while a different user is connected. An unbound row with no one connected
        /// yields "" and fails.
        /// </summary>
        private bool TryPlatform(RecordSubject subject, string bound, out string platform)
        {
            platform = bound;
            if (subject.IsWorld)
                return true;
            IEnumerable<PeerIdentity> connected = endpoint.ConnectedCharacters;
            if (connected == null)
                return false;
            foreach (PeerIdentity who in connected)
            {
                if (who.ReportedPlayerId != subject.PlayerId)
                    continue;
                if (!Bound(platform, Platform(who)))
                    return false;
                platform = Platform(who);
            }
            return platform != "";
        }

        /// <summary>
        /// Checked again after the change callback, which may have run while peers joined or left.
        /// Without a connection, the binding must still resolve to the same user. With one, the
        /// connection must still be current and report the same character and user.
        /// </summary>
        private bool StillBound(RecordSubject subject, string bound, string platform, PeerConnection? connection)
        {
            if (!connection.HasValue)
                return TryPlatform(subject, bound, out string currentPlatform) && currentPlatform == platform;
            PeerConnection live = connection.Value;
            return endpoint.Peers.IsCurrent(live)
                && endpoint.Identify(live.Peer, out PeerIdentity who)
                && who.ReportedPlayerId == subject.PlayerId
                && Platform(who) == platform;
        }

        /// <summary>
        /// A connection counts only while it is current, identified and reporting a character.
        /// </summary>
        private bool Reporting(PeerConnection connection, out PeerIdentity who)
        {
            who = default;
            return endpoint.Peers.IsCurrent(connection)
                && endpoint.Identify(connection.Peer, out who)
                && who.ReportedPlayerId != 0;
        }

        /// <summary>
        /// Writes the connection's own character, bound to that connection's platform user.
        /// </summary>
        public RecordWrite TryApply(PeerConnection connection, Guid grantId, Func<RecordView, byte[]> change) =>
            Reporting(connection, out PeerIdentity who)
                ? Apply(RecordSubject.Character(who.ReportedPlayerId), Platform(who), connection, grantId, change)
                : RecordWrite.Refused;

        public bool TryRead(PeerConnection connection, out RecordView view) => ReadBound(connection, out view, out _);

        public bool TryRead(PeerConnection connection, Guid grantId, out RecordView view, out bool alreadyApplied)
        {
            bool found = ReadBound(connection, out view, out RecordBook.Row row);
            // alreadyApplied tells whether grantId is among the row's recorded grants, which Apply
            // keeps for the last 1024 writes.
            alreadyApplied = found && row.Grants.Contains(grantId);
            return found;
        }

        /// <summary>
        /// Unlike Allowed, this requires the row to be bound to a platform user already before it
        /// can be read through a connection.
        /// </summary>
        private bool ReadBound(PeerConnection connection, out RecordView view, out RecordBook.Row row)
        {
            view = default;
            row = null;
            RecordBook.Ledger ledger = Book?.Find(scope);
            if (ledger == null || !Reporting(connection, out PeerIdentity who)
                || !ledger.Rows.TryGetValue(who.ReportedPlayerId, out RecordBook.Row found)
                || found.Platform == "" || !Admits(found.Platform, Platform(who)))
                return false;
            row = found;
            view = View(RecordSubject.Character(who.ReportedPlayerId), row);
            return true;
        }

        private RecordWrite Apply(RecordSubject subject, string platform, PeerConnection? connection, Guid grantId, Func<RecordView, byte[]> change)
        {
            RecordBook.Ledger ledger = Ledger;
            if (ledger == null || change == null || changing)
                return RecordWrite.Refused;
            if (!ledger.Rows.TryGetValue(subject.PlayerId, out RecordBook.Row row))
            {
                // A new row counts against MaxLatches and is stored only if the write succeeds.
                if (ledger.Rows.Count >= MaxLatches)
                    return RecordWrite.Refused;
                row = new RecordBook.Row();
            }
            // With a connection, its user must be admitted by the row's binding; without one,
            // TryPlatform supplies the user.
            if (connection.HasValue ? !Bound(row.Platform, platform)
                : !TryPlatform(subject, row.Platform, out platform))
                return RecordWrite.Refused;
            // A repeated grant id is reported rather than applied twice.
            if (row.Grants.Contains(grantId))
                return RecordWrite.AlreadyApplied;
            // Incrementing would overflow, so the write is refused.
            if (row.Revision == long.MaxValue)
                return RecordWrite.Refused;
            changing = true;
            try
            {
                // The callback gets a view of the current row. The write is refused if the call
                // fails or warns, returns null or more than maxBytes, or if the ledger or the
                // binding changed while it ran.
                if (!ConsumerFunc<RecordView, object, byte[]>.Narrowed<RecordView>(change).Call(endpoint.Guard, View(subject, row),
                        null, null, 0, out byte[] bytes, out string warning)
                    || warning != null || bytes == null || bytes.Length > maxBytes || !ReferenceEquals(Ledger, ledger)
                    || !StillBound(subject, row.Platform, platform, connection))
                {
                    if (warning != null)
                        endpoint.Warn(warning);
                    return RecordWrite.Refused;
                }
                // The result is cloned, so later changes to the returned array do not alter the
                // stored row.
                row.Bytes = (byte[])bytes.Clone();
                // Binds the row to the writer's user; the first character write to an unbound row
                // fixes the binding.
                row.Platform = platform;
                row.Revision++;
                // Grants form a window of the last 1024 ids, oldest dropped first.
                if (row.Grants.Count == 1024)
                    row.Grants.Dequeue();
                row.Grants.Enqueue(grantId);
                ledger.Rows[subject.PlayerId] = row;
                // Tick pushes the new row to the peers allowed to read it.
                dirty.Add(subject.PlayerId);
                return RecordWrite.Applied;
            }
            finally
            {
                changing = false;
            }
        }

        /// <summary>
        /// Moves an existing row to another platform user and marks it dirty so peers allowed under
        /// the new binding receive it. It refuses inside a change callback.
        /// </summary>
        public bool Rebind(long playerId, string platformUser)
        {
            if (changing || playerId == 0 || string.IsNullOrEmpty(platformUser)
                || Ledger == null || !Ledger.Rows.TryGetValue(playerId, out RecordBook.Row row))
                return false;
            row.Platform = platformUser;
            dirty.Add(playerId);
            return true;
        }

        public bool Remove(RecordSubject subject)
        {
            long player = subject.PlayerId;
            if (changing || Book == null || !Book.Remove(scope, player, out RecordBook.Row removed))
                return false;
            // Taking the player out of dirty keeps Tick from looking up a row that no longer
            // exists.
            dirty.Remove(player);
            if (!subject.IsWorld)
                QueueRemoval(player, removed.Platform);
            return true;
        }

        /// <summary>
        /// Counts this peer's unexpired claims in this scope; Latch sums the count over all scopes.
        /// </summary>
        private int LiveClaims(long peer, double now)
        {
            int count = 0;
            foreach (Claim claim in claims.Values)
                if (claim.Peer == peer && now < claim.Until)
                    count++;
            return count;
        }

        private bool ClientMayLatch(string key) =>
            clientLatchKeys.Contains(key) || (clientLatchPrefixes.Any(prefix => key.StartsWith(prefix, StringComparison.Ordinal)));

        /// <summary>
        /// Keys must be 1 to 64 characters and at most 64 UTF-8 bytes. For example, 40 two-byte
        /// characters make 80 bytes and are rejected.
        /// </summary>
        internal static bool ValidKey(string key) =>
            !string.IsNullOrEmpty(key) && key.Length <= 64 && Encoding.UTF8.GetByteCount(key) <= 64;

        /// <summary>
        /// Server-side immediate permanent latch, with peer 0, no platform and no token.
        /// </summary>
        public LatchAnswer TryLatch(string key, long holderPlayerId) =>
            Latch(Op.Take, key, holderPlayerId, 0, "", 0, 0);

        /// <summary>
        /// Server-side decision for one latch request; peer 0 means the server itself. A permanent
        /// latch beats everything, a live claim makes every other caller Busy, and a server
        /// reservation keeps clients out until it ends. Claims are the only timed state, and Commit
        /// or Take turn a key into a permanent latch.
        /// </summary>
        private LatchAnswer Latch(Op op, string key, long player, long peer, string platform, long token, double ttl)
        {
            RecordBook.Ledger ledger = Ledger;
            if (ledger == null || player == 0 || !ValidKey(key))
                return new LatchAnswer(LatchState.Refused, 0, 0, 0);
            // Clients may latch only keys that are listed or that match a listed prefix.
            if (peer != 0 && !ClientMayLatch(key))
                return new LatchAnswer(LatchState.Refused, 0, 0, 0);
            // A permanent latch wins over every op, including Release.
            if (ledger.Latches.TryGetValue(key, out var latch))
                return new LatchAnswer(LatchState.AlreadyLatched, latch.Item1, 0, 0);
            // The latch cap applies to everything except Release, which adds no latch.
            if (op != Op.Release && ledger.Latches.Count >= MaxLatches)
                return new LatchAnswer(LatchState.Refused, 0, 0, 0);
            // Expired claims and reservations are dropped here as well as by the sweep in Tick.
            if (claims.TryGetValue(key, out Claim claim) && endpoint.Now >= claim.Until)
            {
                claims.Remove(key);
                claim = null;
            }
            if (serverWaiting.TryGetValue(key, out double waitUntil) && endpoint.Now >= waitUntil)
            {
                serverWaiting.Remove(key);
                waitUntil = 0;
            }
            // A live claim blocks Take and anyone but the same peer, character and user. When the
            // server is the one blocked, it reserves the key until MaxClaimSeconds after the claim
            // ends; for example, a claim ending at 130 keeps clients waiting until 190.
            if (claim != null && (op == Op.Take || claim.Peer != peer || claim.Player != player || claim.Platform != platform))
            {
                if (peer == 0 && waitUntil == 0)
                    serverWaiting[key] = claim.Until + MaxClaimSeconds;
                return Answer(LatchState.Busy, claim.Player, claim);
            }
            // With no claim, clients stay Busy for as long as the server's reservation lasts.
            if (claim == null && peer != 0 && waitUntil != 0)
                return new LatchAnswer(LatchState.Busy, 0, waitUntil - endpoint.Now, waitUntil);
            // The server has reached this point, so it no longer needs its reservation.
            if (peer == 0)
                serverWaiting.Remove(key);
            if (op == Op.Claim)
            {
                // NaN fails this comparison too and is refused.
                if (!(ttl > 0 && !double.IsInfinity(ttl)))
                    return new LatchAnswer(LatchState.Refused, 0, 0, 0);
                if (claim == null)
                {
                    // The claim cap counts this peer's live claims across every scope of the
                    // endpoint.
                    if (endpoint.Scopes.Sum(scope => scope.LiveClaims(peer, endpoint.Now)) >= MaxClaimsPerConnection)
                        return new LatchAnswer(LatchState.Refused, 0, 0, 0);
                    // A claim lasts at most MaxClaimSeconds, and re-claiming does not extend it.
                    claims.Add(key, claim = new Claim { Peer = peer, Player = player, Platform = platform, Token = token, Until = endpoint.Now + Math.Min(ttl, MaxClaimSeconds) });
                }
                // The same holder asking with another token, as in a second claim request, gets
                // Busy.
                return claim.Token == token
                    ? Answer(LatchState.Claimed, player, claim)
                    : Answer(LatchState.Busy, player, claim);
            }
            // Commit and Release need the live claim with this token; a Take reaching here has no
            // claim to check.
            if (op != Op.Take && (claim == null || claim.Token != token))
                return new LatchAnswer(LatchState.Refused, 0, 0, 0);
            if (op == Op.Release)
            {
                EndClaimEarly(key);
                return new LatchAnswer(LatchState.Released, player, 0, 0);
            }
            // Commit or Take turns the key into a permanent latch and clears any remaining claim
            // or reservation.
            claims.Remove(key);
            ledger.Latches.Add(key, (player, null));
            serverWaiting.Remove(key);
            return new LatchAnswer(LatchState.Latched, player, 0, 0);
        }

        /// <summary>
        /// Carries both the remaining seconds and the absolute end of the claim.
        /// </summary>
        private LatchAnswer Answer(LatchState state, long holder, Claim claim) =>
            new LatchAnswer(state, holder, claim.Until - endpoint.Now, claim.Until);

        /// <summary>
        /// Drops a claim before its time. If the server is waiting for the key, its reservation is
        /// cut to at most 60 seconds from now; for example, a wait until 190 ends at 180 after a
        /// release at 120.
        /// </summary>
        private void EndClaimEarly(string key)
        {
            if (claims.Remove(key) && serverWaiting.TryGetValue(key, out double until))
                serverWaiting[key] = Math.Min(until, endpoint.Now + MaxClaimSeconds);
        }

        /// <summary>
        /// A departing peer loses its reply cache and its claims; its claims end early, so any
        /// server reservation on those keys is shortened.
        /// </summary>
        private void Left(PeerConnection connection)
        {
            replies.Remove(connection.Peer);
            foreach (string key in claims.Where(c => c.Value.Peer == connection.Peer).Select(c => c.Key).ToArray())
                EndClaimEarly(key);
            // A client that lost its server, or has none, drops all session state and fails its
            // pending queries.
            if (!endpoint.Peers.IsServer && (endpoint.Peers.Server == 0 || connection.Peer == endpoint.Peers.Server))
                Reset();
        }

        /// <summary>
        /// Calling Dispose a second time does nothing. After closing, Book is null so no server
        /// work runs, and Reset fails every pending query.
        /// </summary>
        public void Dispose()
        {
            if (closed)
                return;
            closed = true;
            channel.Dispose();
            endpoint.Peers.Listen(false, Left, false);
            Reset();
        }
    }
}
