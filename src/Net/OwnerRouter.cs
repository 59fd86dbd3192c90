/*
 * Routes requests about a shared object to whichever peer currently owns it, going through the
 * server when that owner is remote. Send creates a ticket and queues a dispatch. Update must run
 * regularly: it drains that queue, retries rate-limited packets, runs deferred operations and
 * expires tickets, routes and dedup windows. The server admits each Start under per-caller and
 * per-owner budgets and confirms it with the caller (Probe, then Permit). It then reaches the
 * owner through Offer, Check and Execute, where a nonce ties each execution to one offer, and
 * Verdict and Final carry the answer back to finish the ticket once. Admitted effects stay tracked
 * until the owner sends End or the listener lapses, and Close hands dedup windows and identities
 * to the next router of the same session.
 */
using System;
using System.Linq;

namespace Volund.Net
{
    internal sealed class OwnerRouter
    {
        /// <summary>
        /// Cap on the handled window, and on offers plus executed tokens together; a request that
        /// would exceed it is refused or ignored rather than tracked.
        /// </summary>
        private const int WindowCapacity = 4096;
        private readonly IOwnerWorld world; private readonly PeerProtocol peers; private readonly Volund.Control.CallbackGuard guard; private readonly Channel channel;
        /// <summary>
        /// pending holds tickets awaiting a first answer and effects holds accepted tickets
        /// awaiting End. routes is keyed by each route's current token, which changes on every
        /// forward, so replies carrying an older token are dropped.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Source, Handler> handlers = new System.Collections.Generic.Dictionary<Source, Handler>(); private readonly System.Collections.Generic.Dictionary<Guid, OwnerRequestTicket> pending = new System.Collections.Generic.Dictionary<Guid, OwnerRequestTicket>(), effects = new System.Collections.Generic.Dictionary<Guid, OwnerRequestTicket>(); private readonly Window<Guid> retiredStarts = new Window<Guid>(); private readonly System.Collections.Generic.Dictionary<Guid, Route> routes = new System.Collections.Generic.Dictionary<Guid, Route>();
        /// <summary>
        /// Client side: offer token mapped to its arrival time and the nonce that a matching
        /// Execute must echo.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Guid, (double time, Guid nonce)> offers = new System.Collections.Generic.Dictionary<Guid, (double, Guid)>();
        private readonly Window<Guid> handled = new Window<Guid>();
        /// <summary>
        /// Server side: per-caller start times and finished request ids; the local server is the
        /// caller whose Peer is 0.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<PeerConnection, CallerBudget> callers = new System.Collections.Generic.Dictionary<PeerConnection, CallerBudget>();
        /// <summary>
        /// Per owner peer, recent forwards from the last second with their caller, used for
        /// fairness in ServeDestinations.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<(double time, PeerConnection caller)>> destinations = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Queue<(double, PeerConnection)>>();
        /// <summary>
        /// submissions defers callbacks and dispatches to the next Update. outbox retains
        /// rate-limited packets per connection, op, id and token. identities tracks what the server
        /// last published to each peer and whether that revision was acknowledged.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Action> submissions = new System.Collections.Generic.Queue<Action>(); private readonly System.Collections.Generic.Dictionary<(PeerConnection connection, OwnerOp op, Guid id, Guid token), (OwnerWire packet, double until, int size)> outbox = new System.Collections.Generic.Dictionary<(PeerConnection, OwnerOp, Guid, Guid), (OwnerWire, double, int)>(); private readonly System.Collections.Generic.Dictionary<PeerConnection, (PeerIdentity identity, long revision, bool acknowledged, double next)> identities = new System.Collections.Generic.Dictionary<PeerConnection, (PeerIdentity, long, bool, double)>();
        /// <summary>
        /// Client side: tokens already executed, so a replayed Offer for the same token is ignored
        /// for ten seconds.
        /// </summary>
        private readonly Window<Guid> executed = new Window<Guid>();
        /// <summary>
        /// OutboxCapacity limits retained packets per connection. ListenerCapacity caps tracked
        /// effects and also serves as the extra margin taken from a connection's reservation after
        /// each retry. The scratch lists are reused by Update to avoid allocations.
        /// </summary>
        private readonly System.Collections.Generic.Queue<double> sends = new System.Collections.Generic.Queue<double>(); const int OutboxCapacity = 256; const double ListenerSeconds = 60d; const int ListenerCapacity = 64; private readonly System.Collections.Generic.Dictionary<Source, IOwnerOperation> operations = new System.Collections.Generic.Dictionary<Source, IOwnerOperation>(); private readonly System.Collections.Generic.Queue<(OwnerWire, double, StillPending, Returned)> work = new System.Collections.Generic.Queue<(OwnerWire, double, StillPending, Returned)>(); private readonly System.Collections.Generic.List<OwnerRequestTicket> scratchTickets = new System.Collections.Generic.List<OwnerRequestTicket>(); private readonly System.Collections.Generic.List<Route> scratchRoutes = new System.Collections.Generic.List<Route>(); private readonly System.Collections.Generic.List<Guid> scratchIds = new System.Collections.Generic.List<Guid>(); private readonly System.Collections.Generic.List<PeerConnection> scratchConnections = new System.Collections.Generic.List<PeerConnection>(); private readonly System.Collections.Generic.List<long> scratchPeers = new System.Collections.Generic.List<long>(); long session; Carried carried; PeerIdentity localIdentity; long identityRevision; long arrival; bool closed;

        /// <summary>
        /// Built-in operations share one key space with Handle callbacks. A key already taken by a
        /// handler throws here, and a repeated operation key throws from Dictionary.Add.
        /// </summary>
        internal void Register(Source key, IOwnerOperation operation) { if (handlers.ContainsKey(Name(key))) throw new ArgumentException("Duplicate owner handler.", nameof(key)); operations.Add(Name(key), operation); }

        internal OwnerRouter(IOwnerWorld world, PeerProtocol peers, Volund.Control.CallbackGuard guard, Action<ChannelMessage> receive = null, OwnerRouter previous = null) {
            // Only Close fills carried, so passing a router that is still open throws.
            if (previous != null && previous.carried == null) throw new InvalidOperationException("Close the previous owner router first.");
            // The carried windows and identities are reused only when the session is unchanged.
            // Each copied entry keeps its original expiry, so an id seen just before the swap
            // stays rejected for the rest of its ten seconds.
            this.world = world; this.peers = peers; this.guard = guard; channel = peers.Open(new Source("volund", "owner-requests.v1"), 8192, receive ?? Receive); session = peers.Session; var t = previous?.carried; if (t == null || t.Session != session) return; handled.CopyFrom(t.Handled, world.Now); executed.CopyFrom(t.Executed, world.Now); retiredStarts.CopyFrom(t.Started, world.Now); foreach (var identity in t.Identities) identities[identity.Key] = identity.Value; localIdentity = t.LocalIdentity; identityRevision = t.IdentityRevision;
        }
        /// <summary>
        /// Rebuilds the key from its plugin guid and name only, so every lookup compares keys on
        /// those two parts.
        /// </summary>
        private static Source Name(Source key) => new Source(key.PluginGuid, key.Name);
        /// <summary>
        /// Both parts must fit within 512 under OwnerWire.Fits.
        /// </summary>
        private static bool Valid(Source key) => key.IsValid && OwnerWire.Fits(key.PluginGuid, 512) && OwnerWire.Fits(key.Name, 512);

        /// <summary>
        /// The ticket never times out, and its refusal is delivered on the next drain, so the
        /// answered callback never runs inside this call.
        /// </summary>
        internal OwnerRequestTicket Refuse(string reason, Action<OwnerAnswer> answered) {
            var ticket = new OwnerRequestTicket(world.NewId(), this, answered, null) { Deadline = double.PositiveInfinity };
            submissions.Enqueue(() => Finish(ticket, OwnerAnswerKind.Refused, new OwnerAnswer(ticket.Id, OwnerAnswerKind.Refused, 0, reason, null, default)));
            return ticket;
        }

        /// <summary>
        /// The returned handle removes the handler on Dispose. Keys reserved by Register throw, and
        /// a second handler for the same key throws from Dictionary.Add.
        /// </summary>
        internal IDisposable Handle(Source key, Func<OwnerRequest, OwnerVerdict> callback) {
            if (!Valid(key)) throw new ArgumentException("Invalid handler key.", nameof(key));
            var h = new Handler { Router = this, Key = Name(key), Callback = Volund.Control.ConsumerFunc<OwnerRequest, object, OwnerVerdict>.Narrowed(callback) };
            if (operations.ContainsKey(h.Key)) throw new ArgumentException("Reserved owner handler.", nameof(key));
            handlers.Add(h.Key, h); return h;
        }

        /// <summary>
        /// Every outcome, including rejection, reaches answered through the submissions queue on a
        /// later Update. ended is kept only if the answer is Admitted.
        /// </summary>
        internal OwnerRequestTicket Send(Source key, Volund.Contracts.ObjectKey target, byte[] payload, float seconds, Action<OwnerAnswer> answered, Action<OwnerAnswer> ended) {
            Trim(sends);
            var ticket = new OwnerRequestTicket(world.NewId(), this, answered, ended) { Deadline = world.Now + seconds };
            // Clients also need a current link to the server. The negated comparisons reject NaN
            // seconds; seconds must lie in (0, 10] and the payload must be at most 512 bytes.
            if (closed || !world.Available || peers.Local == 0 || (!peers.IsServer && !Current(peers.Server)) || !Valid(key) || !target.IsValid || payload == null || payload.Length > 512 || !(seconds > 0) || !(seconds <= 10)) return Later(ticket, OwnerAnswerKind.Unavailable);
            // At most 8 tickets in flight and 20 sends in any rolling second; for example, a 21st
            // Send within one second is answered RateLimited.
            if (pending.Count >= 8 || sends.Count >= 20) return Later(ticket, OwnerAnswerKind.RateLimited);
            sends.Enqueue(world.Now);
            pending.Add(ticket.Id, ticket);
            // The payload is cloned so later changes by the caller don't alter what is sent.
            var request = new OwnerWire { Op = OwnerOp.Start, Id = ticket.Id, Key = key, Target = target, Payload = (byte[])payload.Clone(), Remaining = seconds };
            submissions.Enqueue(() => Dispatch(ticket, request));
            return ticket;
        }
        /// <summary>
        /// Drops send times at least one second old. At now 5.0, entries 3.9 and 4.0 are removed
        /// and 4.2 stays.
        /// </summary>
        private void Trim(System.Collections.Generic.Queue<double> times) { while (times.Count != 0 && times.Peek() <= world.Now - 1) times.Dequeue(); }

        /// <summary>
        /// Finishes with kind on the next drain, so callers always get their answer asynchronously.
        /// </summary>
        private OwnerRequestTicket Later(OwnerRequestTicket ticket, OwnerAnswerKind kind) { submissions.Enqueue(() => Finish(ticket, kind, default)); return ticket; }
        private void Dispatch(OwnerRequestTicket ticket, OwnerWire m) {
            // A ticket already finished, for example by Cancel, makes the queued dispatch a no-op.
            if (!ticket.Pending) return;
            if (world.Now >= ticket.Deadline) { Finish(ticket, OwnerAnswerKind.NoAnswer, default); return; }
            if (!world.Available || session != peers.Session) { Finish(ticket, OwnerAnswerKind.Unavailable, default); return; }
            // Remaining shrinks to the time left, capped at 10 seconds.
            m.Remaining = Math.Min(10, ticket.Deadline - world.Now);
            // Owner lookup can change availability, so availability is checked again after it.
            var owner = world.Owner(m.Target); if (!world.Available) { Finish(ticket, OwnerAnswerKind.Unavailable, default); return; }
            if (owner == peers.Local) {
                ticket.Local = true;
                // A client that owns the target waits, re-queuing itself each Update, until the
                // server has published its identity, since From must carry it.
                if (!peers.IsServer && localIdentity.Peer != peers.Local) { submissions.Enqueue(() => Dispatch(ticket, m)); return; }
                // The server reads identities directly, while a client uses the one the server
                // published; Requester is set only on the server.
                ticket.Token = m.Token = world.NewId(); m.From = peers.IsServer ? world.Identity(peers.Local) : localIdentity; m.Requester = peers.IsServer ? peers.Connection(peers.Local) : default;
                InvokeWhenReady(m, ticket.Deadline, () => ticket.Pending, a => Finish(ticket, a.Kind, a.From(peers.Connection(peers.Local))));
                return;
            }
            // A server that is not the owner starts the route itself with an empty caller
            // connection, marking a local origin.
            if (peers.IsServer) Start(m, default);
            else if (!Post(peers.Connection(peers.Server), m, ticket.Deadline)) Finish(ticket, OwnerAnswerKind.Unavailable, default);
        }
        /// <summary>
        /// Frame sizes of packets still retained for one connection.
        /// </summary>
        internal int[] Retained(PeerConnection to) { return outbox.Where(p => p.Key.connection == to).Select(p => p.Value.size).ToArray(); }
        /// <summary>
        /// Returns false only when the channel fails outright. A rate-limited packet is retained
        /// until its deadline and true is returned, whether or not the outbox had room.
        /// </summary>
        internal bool Post(PeerConnection to, OwnerWire m, double until) {
            var encoded = m.Encode();
            var result = channel.ToPeer(to, encoded);
            if (result != SendResult.RateLimited) return Sent(result);
            var key = (to, m.Op, m.Id, m.Token);
            // At most 8 RateLimited Final packets are kept per connection; further ones are
            // reported as posted but not stored.
            if (m.Op == OwnerOp.Final && m.Kind == OwnerAnswerKind.RateLimited && outbox.Count(p => p.Key.connection == to && p.Value.packet.Kind == OwnerAnswerKind.RateLimited) >= 8) return true;
            // A packet with an existing key replaces the older entry; otherwise it is stored only
            // while the connection has fewer than 256 entries.
            if (outbox.ContainsKey(key) || outbox.Keys.Count(k => k.connection == to) < OutboxCapacity) outbox[key] = (m, until, peers.FrameSize(channel, encoded.Length));
            return true;
        }
        /// <summary>
        /// Runs each Update, resending retained packets within each connection's current outbound
        /// space.
        /// </summary>
        private void RetrySends() {
            if (outbox.Count == 0) return; var reservations = new System.Collections.Generic.Dictionary<PeerConnection, int>();
            foreach (var pair in outbox.ToArray()) {
                var (connection, op, id, token) = pair.Key; var (packet, until, size) = pair.Value;
                // Packets past their deadline or to stale connections are dropped. Offer, Execute
                // and Probe are dropped once their route token is gone, so no retry revives a
                // finished or re-forwarded route.
                if (world.Now >= until || !peers.IsCurrent(connection) || ((op == OwnerOp.Offer || op == OwnerOp.Execute || op == OwnerOp.Probe) && !routes.ContainsKey(token))) { outbox.Remove(pair.Key); continue; }
                // A reservation is read once per connection per pass and reduced locally as
                // packets go out.
                if (!reservations.TryGetValue(connection, out var remaining)) reservations[connection] = remaining = peers.OutboundSpace(connection.Peer);
                // A packet too large for what remains waits for a later Update instead of blocking
                // smaller ones.
                if (size > remaining) continue;
                // Deadline-bearing ops get their Remaining reduced to the time left. Final and
                // Verdict keep theirs.
                if (op != OwnerOp.Final && op != OwnerOp.Verdict) packet.Remaining = Math.Min(packet.Remaining, until - world.Now);
                // Anything except RateLimited removes the entry, so an outright failure is not
                // retried.
                var result = peers.Send(channel, connection.Peer, packet.Encode(), true); if (result != SendResult.RateLimited) outbox.Remove(pair.Key);
                // int.MaxValue means unlimited space and is left untouched. Otherwise the size
                // plus 64 more is subtracted, floored at zero.
                if (Sent(result) && remaining != int.MaxValue) reservations[connection] = Math.Max(0, remaining - size - ListenerCapacity);
            }
        }
        private bool Current(long peer) => peers.IsCurrent(peers.Connection(peer));
        private static bool Sent(SendResult result) { return result == SendResult.Sent || result == SendResult.Queued; }
        /// <summary>
        /// Callbacks run later through the guard, never inline. A failure text reported by the
        /// consumer is passed to world.Warn.
        /// </summary>
        private void Notify(Volund.Control.ConsumerAction<OwnerAnswer> callback, OwnerAnswer answer) { if (callback == null) return; guard.Defer(() => { callback.Notify(guard, answer, out var f); if (f != null) world.Warn(f); }); }
        /// <summary>
        /// Idempotent: only the first call on a pending ticket has any effect.
        /// </summary>
        private OwnerRequestTicket Finish(OwnerRequestTicket ticket, OwnerAnswerKind kind, OwnerAnswer answer = default) {
            if (!ticket.Pending) return ticket;
            // Closing or unavailability overrides the kind, and an expired deadline turns any
            // other kind into NoAnswer; for example, Admitted after the deadline becomes NoAnswer.
            if (!world.Available || closed) kind = OwnerAnswerKind.Unavailable; else if (world.Now >= ticket.Deadline && kind != OwnerAnswerKind.Unavailable) kind = OwnerAnswerKind.NoAnswer;
            // If the supplied answer doesn't match the ticket id and final kind, a blank answer of
            // that kind is sent instead.
            if (answer.RequestId != ticket.Id || kind != answer.Kind) answer = new OwnerAnswer(ticket.Id, kind, 0, "", null, default);
            ticket.Pending = false; pending.Remove(ticket.Id);
            var callback = ticket.Answered; ticket.Answered = null;
            // Admitted tickets with an ended callback become tracked effects for 60 seconds. When
            // 64 are already tracked, the one expiring soonest is ended with Untracked to make
            // room.
            if (kind == OwnerAnswerKind.Admitted && ticket.Ended != null) { ticket.Local = answer.OwnerSeen == peers.Local; ticket.OwnerPeer = answer.OwnerSeen; ticket.Owner = answer.Connection; if (effects.Count >= ListenerCapacity) StopListening(effects.Values.OrderBy(t => t.ListenerUntil).First(), "Untracked"); ticket.ListenerUntil = world.Now + ListenerSeconds; effects.Add(ticket.Id, ticket); }
            else ticket.Ended = null;
            Notify(callback, answer);
            // An End that arrived before the answer, from the same owner connection and token, is
            // delivered now; End ignores it unless the ticket was just tracked.
            if (ticket.EarlyEnds.TryGetValue((ticket.Owner, ticket.Token), out var withheld)) End(ticket, withheld);
            ticket.EarlyEnds.Clear();
            return ticket;
        }
        private void StopListening(OwnerRequestTicket t, string reason) { End(t, new OwnerAnswer(t.Id, OwnerAnswerKind.ListenerEnded, t.OwnerPeer, reason, null, default)); }
        /// <summary>
        /// Removal guards against double notification, since End, StopListening and Update can all
        /// reach the same ticket.
        /// </summary>
        private void End(OwnerRequestTicket t, OwnerAnswer answer) { if (!effects.Remove(t.Id)) return; var callback = t.Ended; t.Ended = null; Notify(callback, answer); }
        /// <summary>
        /// Drops effect tracking without notifying ended, then finishes the ticket as Unavailable
        /// if it is still pending.
        /// </summary>
        internal void Cancel(OwnerRequestTicket t) { effects.Remove(t.Id); t.Ended = null; Finish(t, OwnerAnswerKind.Unavailable); }

        /// <summary>
        /// Built-in operations reached while already inside a guarded callback are queued, up to
        /// 128, for Update to run outside it. Handler callbacks and operations reached elsewhere
        /// run at once.
        /// </summary>
        internal void InvokeWhenReady(OwnerWire m, double deadline, StillPending valid, Returned done) {
            if (operations.ContainsKey(Name(m.Key)) && guard.InCallback) {
                if (work.Count < 128) work.Enqueue((m, deadline, valid, done));
                else done(new OwnerAnswer(m.Id, OwnerAnswerKind.Refused, peers.Local, "Owner queue full", null, default));
            }
            else done(Invoke(m));
        }

        /// <summary>
        /// Only the current owner with the object loaded may act; otherwise the answer reports the
        /// owner it sees.
        /// </summary>
        private OwnerAnswer Invoke(OwnerWire m) {
            var owner = world.Owner(m.Target); var value = owner == peers.Local ? world.Loaded(m.Target) : null;
            if (!world.Available) return new OwnerAnswer(m.Id, OwnerAnswerKind.Unavailable, 0);
            if (value == null) return new OwnerAnswer(m.Id, OwnerAnswerKind.OwnerChanged, owner);
            operations.TryGetValue(Name(m.Key), out var operation); Handler handler = null;
            if (operation == null && !handlers.TryGetValue(Name(m.Key), out handler)) return new OwnerAnswer(m.Id, OwnerAnswerKind.Refused, owner, "NoHandler");
            handled.Expire(world.Now);
            // Each request id is handled at most once per ten-second window, and a full window
            // refuses everything new.
            if (handled.Contains(m.Id) || handled.Count >= WindowCapacity) return new OwnerAnswer(m.Id, OwnerAnswerKind.Refused, owner, "Duplicate or full request window");
            handled.Remember(m.Id, world.Now);
            // The requester connection is passed through only on the server and only while it is
            // current. ReturnTo is where NotifyEnded sends the End.
            var request = new OwnerRequest(m.Id, m.From, m.Target, value, m.Payload, peers.IsServer && peers.IsCurrent(m.Requester) ? m.Requester : default) { Session = session, Token = m.Token, ReturnTo = peers.Connection(m.From.Peer) };
            OwnerVerdict verdict; string failed = null; bool ok = true;
            if (operation != null) verdict = operation.Apply(request);
            else ok = handler.Callback.Call<object>(guard, request, null, null, null, out verdict, out failed);
            if (failed != null) world.Warn(failed);
            // Thrown or reported failures, closing during the call, and oversized replies or
            // reasons all become a generic refusal.
            if (!ok || closed || failed != null || (verdict.Reply?.Length ?? 0) > 512 || !OwnerWire.Fits(verdict.Reason, 512)) return new OwnerAnswer(m.Id, OwnerAnswerKind.Refused, owner, "Handler failed");
            // Only accepted requests are bound to this router, which enables one later
            // NotifyEnded.
            if (verdict.Accepted) request.Router = this;
            // The reply is cloned so the handler can reuse its buffer.
            return new OwnerAnswer(m.Id, verdict.Accepted ? OwnerAnswerKind.Admitted : OwnerAnswerKind.Refused, owner, verdict.Reason ?? "", (byte[])verdict.Reply?.Clone());
        }

        /// <summary>
        /// Called by the owner when an accepted effect stops. It is ignored for unbound, already
        /// ended or stale-session requests and for oversized reasons, and clearing Router makes it
        /// effective only once.
        /// </summary>
        internal void NotifyEnded(OwnerRequest request, string reason) {
            if (request?.Router != this || request.Session != peers.Session || !OwnerWire.Fits(reason, 512)) return;
            request.Router = null;
            var m = new OwnerWire { Op = OwnerOp.End, Id = request.Id, Token = request.Token, Reason = reason ?? "" };
            // A local requester is ended directly; otherwise the End goes straight to the
            // requester's connection.
            if (request.From.Peer == peers.Local) ReceiveEnd(m, peers.Connection(peers.Local));
            else channel.ToPeer(request.ReturnTo, m.Encode());
        }
        private void ReceiveEnd(OwnerWire m, PeerConnection sender) {
            var answer = new OwnerAnswer(m.Id, OwnerAnswerKind.Ended, sender.Peer, m.Reason, null, sender);
            // An End is honoured only when id, token and owner connection match a tracked effect.
            // If the answer has not arrived yet, up to 8 Ends are held on the pending ticket.
            if (effects.TryGetValue(m.Id, out var t) && m.Token == t.Token && sender == t.Owner && peers.IsCurrent(sender)) End(t, answer);
            else if (pending.TryGetValue(m.Id, out var earlyTicket) && earlyTicket.Ended != null && earlyTicket.EarlyEnds.Count < 8) earlyTicket.EarlyEnds[(sender, m.Token)] = answer;
        }

        internal void Receive(ChannelMessage message) { Receive(OwnerWire.Decode(message.Payload), message.Connection, message.FromServer); }
        /// <summary>
        /// End is accepted from any current peer. Beyond that, the server handles all ops, while
        /// clients handle only messages from the server.
        /// </summary>
        internal void Receive(OwnerWire m, PeerConnection sender, bool fromServer) { if (closed || !world.Available || session != peers.Session || m == null) return; if (!peers.IsCurrent(sender)) return; if (m.Op == OwnerOp.End) { ReceiveEnd(m, sender); return; } if (peers.IsServer) OnServer(m, sender); else if (fromServer) OnClient(m); }

        /// <summary>
        /// Server side. caller is empty for the server's own requests.
        /// </summary>
        private void Start(OwnerWire m, PeerConnection caller) {
            if (!Valid(m.Key) || !m.Target.IsValid || m.Remaining <= 0) return;
            // Ids carried over from a closed router, or still in flight when it closed, are
            // ignored here for ten seconds.
            retiredStarts.Expire(world.Now); if (retiredStarts.Contains(m.Id)) return;
            // Repeats of a request that finished recently or is still routed for the same caller
            // are silently dropped.
            if (!callers.TryGetValue(caller, out var budget)) callers.Add(caller, budget = new CallerBudget()); budget.Finished.Expire(world.Now); if (budget.Finished.Contains(m.Id) || routes.Values.Any(r => r.Caller == caller && r.Request.Id == m.Id)) return; Trim(budget.Starts);
            // Each caller gets 20 starts per rolling second and 8 open routes. A local caller's
            // ticket finishes as RateLimited, and a remote one receives a Final.
            if (budget.Starts.Count >= 20 || routes.Values.Count(r => r.Caller == caller) >= 8) { var limited = new OwnerAnswer(m.Id, OwnerAnswerKind.RateLimited, 0); if (caller.Peer == 0) Finish(pending[m.Id], limited.Kind); else Post(caller, Answer(m.Id, Guid.Empty, limited, OwnerOp.Final), world.Now + m.Remaining); return; }
            // From is replaced with the server's own view of the origin peer, so a client cannot
            // claim another identity.
            budget.Starts.Enqueue(world.Now); var origin = caller.Peer == 0 ? peers.Local : caller.Peer; m.From = world.Identity(origin);
            // A local caller's deadline comes from its ticket; a remote one's comes from the
            // Remaining it sent.
            var r = new Route { Request = m, Caller = caller, Token = world.NewId(), Started = world.Now, Deadline = caller.Peer == 0 ? pending[m.Id].Deadline : world.Now + m.Remaining };
            routes.Add(r.Token, r);
            // Remote callers must first answer a Probe with Permit before the route joins the
            // queue; local ones queue at once.
            if (m.From.Peer != origin || !OwnerWire.Fits(m.From.PlatformUser, 2048) || !OwnerWire.Fits(m.From.ReportedPlatformUser, 2048)) Final(r, new OwnerAnswer(m.Id, OwnerAnswerKind.Unavailable, 0));
            else if (caller.Peer == 0) WaitForDestination(r);
            else Post(caller, Packet(r, OwnerOp.Probe), r.Deadline);
        }
        /// <summary>
        /// Builds a control packet carrying the route's current token and remaining time, never
        /// negative.
        /// </summary>
        private OwnerWire Packet(Route r, OwnerOp op) { return new OwnerWire { Op = op, Id = r.Request.Id, Token = r.Token, Remaining = Math.Max(0, r.Deadline - world.Now) }; }
        /// <summary>
        /// WaitingOrder keeps arrival order, and clearing Owner keeps the route out of the owner's
        /// active count.
        /// </summary>
        private void WaitForDestination(Route r) { r.Waiting = true; r.WaitingOrder = ++arrival; r.Owner = default; }
        private void ServeDestinations() {
            bool waiting = false; foreach (var route in routes.Values) waiting |= route.Waiting; if (!waiting) return;
            // Waiting routes are grouped by their target's current owner, so a change of owner is
            // picked up at each pass.
            foreach (var group in routes.Values.Where(r => r.Waiting).ToArray().GroupBy(r => world.Owner(r.Request.Target))) {
                var owner = group.Key; if (!destinations.TryGetValue(owner, out var recent)) destinations.Add(owner, recent = new System.Collections.Generic.Queue<(double, PeerConnection)>());
                while (recent.Count > 0 && recent.Peek().time <= world.Now - 1) recent.Dequeue();
                // Active counts routes already forwarded to this remote owner.
                int active = routes.Values.Count(r => !r.Waiting && r.Owner.Peer == owner && owner != 0); var ordered = group.ToList();
                // Each owner takes at most 20 forwards per rolling second and 8 active routes. The
                // route chosen is the one whose caller has the fewest recent forwards, then the
                // earliest to wait; for example, a caller with 0 recent forwards goes before one
                // with 3.
                while (ordered.Count > 0 && recent.Count < 20 && active < 8) { var route = ordered.OrderBy(candidate => recent.Count(g => g.caller == candidate.Caller)).ThenBy(candidate => candidate.WaitingOrder).First(); ordered.Remove(route); recent.Enqueue((world.Now, route.Caller)); route.Waiting = false; Forward(route, owner); if (route.Owner.Peer != 0) active++; }
            }
        }
        private void Forward(Route r, long owner) {
            // An expired route is left for Update's sweep, which drops it without a Final.
            if (world.Now >= r.Deadline) return;
            if (!world.Available) { Final(r, new OwnerAnswer(r.Request.Id, OwnerAnswerKind.Unavailable, 0)); return; }
            if (owner == 0 || owner == peers.Local) {
                r.Request.Token = r.Token; r.Request.Requester = r.Caller.Peer == 0 ? peers.Connection(peers.Local) : r.Caller;
                // An owner of 0 means nobody owns the target, and the route ends as OwnerChanged.
                if (owner == 0) Final(r, new OwnerAnswer(r.Request.Id, OwnerAnswerKind.OwnerChanged, 0));
                else InvokeWhenReady(r.Request, r.Deadline, () => routes.ContainsKey(r.Token) && (r.Caller.Peer == 0 || peers.IsCurrent(r.Caller)), a => Final(r, a.From(peers.Connection(peers.Local))));
                return;
            }
            // Every forward gets a fresh token, so Check or Verdict from an earlier attempt no
            // longer matches.
            routes.Remove(r.Token); r.Token = world.NewId(); r.Attempts++; routes.Add(r.Token, r); r.Owner = peers.Connection(owner);
            // An outright send failure ends the route as Unavailable while a link to the owner
            // remains, otherwise as OwnerLeft.
            if (!Post(r.Owner, Packet(r, OwnerOp.Offer), r.Deadline)) Final(r, new OwnerAnswer(r.Request.Id, peers.HasLink(owner) ? OwnerAnswerKind.Unavailable : OwnerAnswerKind.OwnerLeft, owner));
        }
        private void OnServer(OwnerWire m, PeerConnection sender) {
            // An acknowledgement counts only for the revision last sent to that connection.
            if (m.Op == OwnerOp.IdentityAck) { if (identities.TryGetValue(sender, out var stored) && stored.revision == m.Seen) identities[sender] = (stored.identity, stored.revision, true, stored.next); return; }
            if (m.Op == OwnerOp.Start) { Start(m, sender); return; }
            if (!routes.TryGetValue(m.Token, out var r) || m.Id != r.Request.Id || world.Now >= r.Deadline) return;
            // Permit is accepted once, from the original caller, before any forward. The deadline
            // shrinks to the caller's view; for example, started at 100 with deadline 108 and a
            // reported 5 gives 105.
            if (m.Op == OwnerOp.Permit && sender == r.Caller && !r.Permitted && r.Attempts == 0) { r.Deadline = Math.Min(r.Deadline, r.Started + m.Remaining); r.Permitted = true; WaitForDestination(r); return; }
            // Owner traffic must come from the connection this attempt went to, and is ignored
            // while a retry is scheduled.
            if (sender != r.Owner || r.RetryAt != 0) return;
            // Check echoes the owner's nonce back in an Execute built from the stored request, now
            // carrying the current token.
            if (m.Op == OwnerOp.Check) { var w = r.Request; w.Op = OwnerOp.Execute; w.Token = r.Token; w.Remaining = r.Deadline - world.Now; w.Reason = m.Reason; Post(sender, w, r.Deadline); return; }
            if (m.Op == OwnerOp.Verdict && AllowedVerdict(m.Kind)) {
                // An owner that no longer holds the target triggers a retry, up to three forwards.
                // The wait is a third of the time left, capped at 0.5 seconds, so 0.9 seconds left
                // waits 0.3.
                if (m.Kind == OwnerAnswerKind.OwnerChanged && r.Attempts < 3) r.RetryAt = world.Now + Math.Min(0.5, (r.Deadline - world.Now) / 3);
                else Final(r, new OwnerAnswer(m.Id, m.Kind, m.Kind == OwnerAnswerKind.OwnerChanged ? m.Seen : sender.Peer, m.Reason, m.Payload, sender));
            }
        }
        private static bool AllowedVerdict(OwnerAnswerKind k) { return k == OwnerAnswerKind.Admitted || k == OwnerAnswerKind.Refused || k == OwnerAnswerKind.OwnerChanged || k == OwnerAnswerKind.Unavailable; }
        private void Final(Route r, OwnerAnswer answer) {
            // Removing the route first makes Final run once per route. The id is remembered so a
            // resent Start is ignored for ten seconds.
            if (!routes.Remove(r.Token)) return; callers[r.Caller].Finished.Remember(answer.RequestId, world.Now);
            if (r.Caller.Peer == 0) { if (pending.TryGetValue(answer.RequestId, out var ticket)) { ticket.Token = r.Token; Finish(ticket, answer.Kind, answer); } return; }
            // The owner connection's generation travels with the answer so the client can check
            // membership before trusting the connection.
            var m = Answer(r.Request.Id, r.Token, answer, OwnerOp.Final); m.OwnerGeneration = answer.Connection.Generation; m.AnsweringPeer = answer.Connection.Peer; Post(r.Caller, m, r.Deadline);
        }
        private static OwnerWire Answer(Guid id, Guid token, OwnerAnswer answer, OwnerOp op) { return new OwnerWire { Op = op, Id = id, Token = token, Kind = answer.Kind, Payload = answer.Reply, Reason = answer.Reason, Seen = answer.OwnerSeen }; }
        private void OnClient(OwnerWire m) {
            switch (m.Op) {
                // Only identities about this peer and no older than the newest revision seen are
                // kept, and each is acknowledged with its revision.
                case OwnerOp.Identity: { if (m.From.Peer != peers.Local || m.Seen < identityRevision) return; identityRevision = m.Seen; localIdentity = m.From; m.Op = OwnerOp.IdentityAck; channel.ToServer(m.Encode()); break; }
                // A Probe is answered only while the ticket is still pending. Without a Permit the
                // route waits until its deadline removes it.
                case OwnerOp.Probe: { if (pending.TryGetValue(m.Id, out var ticket) && ticket.Deadline > world.Now) { m.Op = OwnerOp.Permit; m.Remaining = ticket.Deadline - world.Now; Post(peers.Connection(peers.Server), m, ticket.Deadline); } break; }
                // A token is accepted once, and only while offers plus executed tokens stay under
                // 4096. The nonce is sent as 32 hex digits.
                case OwnerOp.Offer: { if (offers.ContainsKey(m.Token) || executed.Contains(m.Token) || offers.Count + executed.Count >= WindowCapacity) break; var nonce = world.NewId(); offers[m.Token] = (world.Now, nonce); m.Op = OwnerOp.Check; m.Reason = nonce.ToString("N"); Post(peers.Connection(peers.Server), m, world.Now + m.Remaining); break; }
                // The nonce must match the stored offer, and the deadline runs from the offer's
                // arrival. The token enters executed before invoking, so a replayed Offer is
                // ignored.
                case OwnerOp.Execute: { if (!offers.TryGetValue(m.Token, out var active) || active.nonce.ToString("N") != m.Reason) break; offers.Remove(m.Token); if (world.Now >= active.time + m.Remaining || !Valid(m.Key)) break; executed.Remember(m.Token, world.Now); var server = peers.Connection(peers.Server); InvokeWhenReady(m, active.time + m.Remaining, () => peers.IsCurrent(server), answer => Post(server, Answer(m.Id, m.Token, answer, OwnerOp.Verdict), active.time + m.Remaining)); break; }
                // Other kinds are ignored and left for the deadline. An answering peer other than
                // this peer or the server keeps its connection only if membership still matches
                // the generation.
                case OwnerOp.Final: if (pending.TryGetValue(m.Id, out var t) && (AllowedVerdict(m.Kind) || m.Kind == OwnerAnswerKind.OwnerLeft || m.Kind == OwnerAnswerKind.RateLimited)) { t.Token = m.Token; var owner = m.AnsweringPeer; var connection = peers.Connection(owner); if (owner != peers.Local && owner != peers.Server && !peers.MatchesMembership(owner, m.OwnerGeneration)) connection = default; Finish(t, m.Kind, new OwnerAnswer(m.Id, m.Kind, m.Seen, m.Reason, m.Payload, connection)); } break;
            }
        }

        /// <summary>
        /// Must be called regularly; every timeout, retry and deferred callback here is driven by
        /// it.
        /// </summary>
        internal void Update() {
            // A session change, unavailability or closing finishes all tickets, ends all effects
            // and clears every table. Queued submissions still drain so earlier rejections reach
            // their callers.
            if (session != peers.Session || !world.Available || closed) { session = peers.Session; foreach (var t in pending.Values.ToArray()) Finish(t, OwnerAnswerKind.Unavailable); foreach (var t in effects.Values.ToArray()) StopListening(t, "Disconnected"); work.Clear(); routes.Clear(); offers.Clear(); handled.Clear(); executed.Clear(); retiredStarts.Clear(); callers.Clear(); sends.Clear(); destinations.Clear(); outbox.Clear(); identities.Clear(); localIdentity = default; identityRevision = 0; DrainSubmissions(); return; }
            if (peers.IsServer) PublishIdentities();
            DrainSubmissions(); Trim(sends); RetrySends();
            // Outside callbacks, queued operations run once each, bounded by the starting count.
            // Items past their deadline or no longer valid are dropped without calling done.
            if (!guard.InCallback) for (int count = work.Count; count > 0 && work.Count > 0; count--) { var item = work.Dequeue(); if (world.Now < item.Item2 && item.Item3()) item.Item4(Invoke(item.Item1)); }
            if (pending.Count != 0) { scratchTickets.Clear(); foreach (var t in pending.Values) if (t.Deadline <= world.Now) scratchTickets.Add(t); foreach (var t in scratchTickets) Finish(t, OwnerAnswerKind.NoAnswer); }
            if (effects.Count != 0) { scratchTickets.Clear(); foreach (var t in effects.Values) scratchTickets.Add(t); foreach (var t in scratchTickets) { if (!peers.IsCurrent(t.Owner)) StopListening(t, "OwnerLeft"); else if (world.Now >= t.ListenerUntil) StopListening(t, "ListenerExpired"); } }
            if (routes.Count != 0) {
                // Expired routes and routes whose remote caller left are dropped without a Final,
                // because nobody is left to receive it.
                scratchRoutes.Clear(); foreach (var r in routes.Values) if (r.Deadline <= world.Now || (r.Caller.Peer != 0 && !peers.IsCurrent(r.Caller))) scratchRoutes.Add(r); foreach (var r in scratchRoutes) routes.Remove(r.Token);
                // Routes whose owner left end as OwnerLeft.
                scratchRoutes.Clear(); foreach (var r in routes.Values) if (r.Owner.Peer != 0 && !peers.IsCurrent(r.Owner)) scratchRoutes.Add(r); foreach (var r in scratchRoutes) Final(r, new OwnerAnswer(r.Request.Id, OwnerAnswerKind.OwnerLeft, r.Owner.Peer));
                // A scheduled retry is requeued when its time comes or as soon as ownership moves
                // away from the last owner.
                scratchRoutes.Clear(); foreach (var r in routes.Values) if (r.RetryAt != 0) scratchRoutes.Add(r); foreach (var r in scratchRoutes) if (world.Now >= r.RetryAt || world.Owner(r.Request.Target) != r.Owner.Peer) { r.RetryAt = 0; WaitForDestination(r); }
                scratchRoutes.Clear();
            }
            // Offers never followed by Execute are forgotten after ten seconds.
            if (offers.Count != 0) { scratchIds.Clear(); foreach (var pair in offers) if (pair.Value.time + 10 <= world.Now) scratchIds.Add(pair.Key); foreach (var id in scratchIds) offers.Remove(id); }
            // The local caller, Peer 0, keeps its budget. A destination queue is dropped once its
            // newest entry, the last one iterated, is at least a second old.
            ServeDestinations(); if (callers.Count != 0) { scratchConnections.Clear(); foreach (var caller in callers.Keys) if (caller.Peer != 0 && !peers.IsCurrent(caller)) scratchConnections.Add(caller); foreach (var caller in scratchConnections) callers.Remove(caller); } if (destinations.Count != 0) { scratchPeers.Clear(); foreach (var pair in destinations) { double latest = double.NegativeInfinity; foreach (var queued in pair.Value) latest = queued.time; if (pair.Value.Count == 0 || latest <= world.Now - 1) scratchPeers.Add(pair.Key); } foreach (var id in scratchPeers) destinations.Remove(id); }
            executed.Expire(world.Now); handled.Expire(world.Now); retiredStarts.Expire(world.Now);
        }
        private void PublishIdentities() {
            if (identities.Count != 0) { scratchConnections.Clear(); foreach (var connection in identities.Keys) if (!peers.IsCurrent(connection)) scratchConnections.Add(connection); foreach (var connection in scratchConnections) identities.Remove(connection); }
            // Fills scratchPeers from peers.FillReady.
            peers.FillReady(scratchPeers);
            foreach (var peer in scratchPeers) {
                // Each peer is considered at most once per second.
                var connection = peers.Connection(peer); identities.TryGetValue(connection, out var stored); if (world.Now < stored.next) continue; var identity = world.Identity(peer);
                // A changed identity raises the revision and clears the acknowledgement. For
                // example, revision 1 acknowledged then changed becomes revision 2, which is
                // resent each second until acknowledged with 2.
                bool changed = !identity.Equals(stored.identity), acknowledged = !changed && stored.acknowledged;
                long revision = changed ? stored.revision + 1 : stored.revision;
                if (!acknowledged && identity.Peer == peer && OwnerWire.Fits(identity.PlatformUser, 2048) && OwnerWire.Fits(identity.ReportedPlatformUser, 2048)) channel.ToPeer(connection, new OwnerWire { Id = world.NewId(), Op = OwnerOp.Identity, From = identity, Seen = revision }.Encode());
                identities[connection] = (identity, revision, acknowledged, world.Now + 1);
            }
        }
        /// <summary>
        /// Runs only the submissions present at the start, so work re-queued while draining waits
        /// for the next Update.
        /// </summary>
        private void DrainSubmissions() { for (int count = submissions.Count; count > 0 && submissions.Count > 0; count--) submissions.Dequeue()(); }

        /// <summary>
        /// Carry runs before the final Update clears the tables, and only on the first Close.
        /// </summary>
        internal void Close() { carried ??= Carry(); closed = true; channel.Dispose(); Update(); handlers.Clear(); operations.Clear(); }
        private Carried Carry() {
            var t = new Carried { Identities = new System.Collections.Generic.Dictionary<PeerConnection, (PeerIdentity, long, bool, double)>(identities), LocalIdentity = localIdentity, IdentityRevision = identityRevision, Session = session };
            // Offer tokens still outstanding are carried as executed, so the next router ignores
            // their repeat.
            t.Handled.CopyFrom(handled, world.Now); t.Executed.CopyFrom(executed, world.Now); foreach (var offer in offers.Keys) t.Executed.Remember(offer, world.Now); t.Started.CopyFrom(retiredStarts, world.Now);
            // Requests still being routed, and recently finished ones, are carried as started so a
            // resent Start is not executed twice.
            foreach (var route in routes.Values) t.Started.Remember(route.Request.Id, world.Now);
            foreach (var caller in callers.Values) t.Started.CopyFrom(caller.Finished, world.Now); return t;
        }
        private sealed class Carried { internal System.Collections.Generic.Dictionary<PeerConnection, (PeerIdentity identity, long revision, bool acknowledged, double next)> Identities; internal PeerIdentity LocalIdentity; internal long IdentityRevision; internal long Session; internal readonly Window<Guid> Handled = new Window<Guid>(), Executed = new Window<Guid>(), Started = new Window<Guid>(); }
        /// <summary>
        /// A set of ids that each expire ten seconds after first being remembered. Expire pops from
        /// the front of the queue and stops at the first entry still valid.
        /// </summary>
        private sealed class Window<T> {
            private readonly System.Collections.Generic.HashSet<T> ids = new System.Collections.Generic.HashSet<T>(); private readonly System.Collections.Generic.Queue<(T id, double deadline)> expiry = new System.Collections.Generic.Queue<(T, double)>();
            internal int Count => ids.Count;
            internal bool Contains(T id) => ids.Contains(id); internal void Remember(T id, double now) { if (ids.Add(id)) expiry.Enqueue((id, now + 10)); } internal void Expire(double now) { while (expiry.Count > 0 && expiry.Peek().deadline <= now) ids.Remove(expiry.Dequeue().id); } internal void Clear() { ids.Clear(); expiry.Clear(); }
            /// <summary>
            /// Keeps the source deadlines, skipping entries already expired or already present.
            /// </summary>
            internal void CopyFrom(Window<T> other, double now) { foreach (var entry in other.expiry) if (entry.deadline > now && ids.Add(entry.id)) expiry.Enqueue((entry.id, entry.deadline)); }
        }
        /// <summary>
        /// Dispose removes the handler only while it is still the one registered, so disposing a
        /// replaced handle does nothing.
        /// </summary>
        private sealed class Handler : IDisposable { internal OwnerRouter Router; internal Source Key; internal Volund.Control.ConsumerFunc<OwnerRequest, object, OwnerVerdict> Callback; public void Dispose() { if (Router.handlers.TryGetValue(Key, out var current) && current == this) Router.handlers.Remove(Key); } }
        internal delegate bool StillPending();
        internal delegate void Returned(OwnerAnswer answer);
        /// <summary>
        /// Attempts counts forwards to remote owners, and RetryAt is non-zero only while an
        /// owner-changed retry is scheduled.
        /// </summary>
        private sealed class Route { internal OwnerWire Request; internal PeerConnection Caller, Owner; internal Guid Token; internal double Started, Deadline; internal bool Waiting, Permitted; internal long WaitingOrder; internal double RetryAt; internal int Attempts; }
        /// <summary>
        /// Starts are the times of one caller's recent starts for the one-second limit; Finished
        /// holds its recently finished ids.
        /// </summary>
        private sealed class CallerBudget { internal readonly System.Collections.Generic.Queue<double> Starts = new System.Collections.Generic.Queue<double>(); internal readonly Window<Guid> Finished = new Window<Guid>(); }
    }
}
