/*
 * Lets registered features hold bodies under server authority, and packs and checks killing-blow
 * reports. HoldService keeps one BodyHoldScope per registered Source and drives everything from
 * Update: it resets scopes when the peer session changes, expires remembered ids once a second,
 * sends timing probes to the server and updates every scope. On the server it also caps each owner
 * at 25 running holds, updates the authority and dispatches renewals to owners over one shared
 * channel. Ending notices are queued and delivered outside callbacks. HoldIds is a bounded set of
 * ids that expire, and KillWire packs and checks kill report payloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Volund.Control;
using Volund.Contracts;
using UnityEngine;

namespace Volund.Net
{
    internal sealed class HoldService
    {
        internal readonly IHoldWorld World;
        internal readonly PeerProtocol Peers;
        internal readonly HoldAuthority Authority;
        internal readonly CallbackGuard Guard;
        internal HoldDispatch Dispatch = new HoldDispatch();
        /// <summary>
        /// Maps each held object key to the scope holding it; EndOverflowBusy ends overflowing
        /// holds through it and NoteIsLive checks notes against it on the server.
        /// </summary>
        internal readonly Dictionary<ObjectKey, BodyHoldScope> Targets = new Dictionary<ObjectKey, BodyHoldScope>();
        private readonly Dictionary<Source, BodyHoldScope> scopes = new Dictionary<Source, BodyHoldScope>();
        /// <summary>
        /// Filled by QueueEnding and drained in order by DeliverEndings.
        /// </summary>
        private readonly Queue<(BodyHoldScope scope, HoldEnding ending)> endings = new Queue<(BodyHoldScope, HoldEnding)>();
        internal long Revision, NextRequest;
        /// <summary>
        /// -1 means no probe has been sent in this session; ResetSession restores it.
        /// </summary>
        internal double LastProbe { get; private set; } = -1;
        internal Guid ProbeEpoch { get; private set; }
        /// <summary>
        /// Compared with Peers.Session on every Update; a mismatch triggers ResetSession.
        /// </summary>
        private long session;
        private double nextProbe;
        /// <summary>
        /// Register can only lower this, while Remove recomputes it as the minimum over the
        /// remaining scopes, falling back to 0.25 when none are left.
        /// </summary>
        private double probeInterval = 0.25;
        private readonly Channel renewals;
        /// <summary>
        /// Server side: the latest probe each client connection reported, echoed back to that
        /// client by Stamp.
        /// </summary>
        private readonly Dictionary<PeerConnection, (Guid Epoch, double Value)> probes =
            new Dictionary<PeerConnection, (Guid, double)>();
        /// <summary>
        /// Looks up the scope for each incoming renewal frame by its ScopeId.
        /// </summary>
        private readonly Dictionary<ulong, BodyHoldScope> renewalScopes = new Dictionary<ulong, BodyHoldScope>();
        private readonly HoldIds known = new HoldIds();
        /// <summary>
        /// Ids inherited from a previous service; Retired makes ReceiveRenewals drop renewals
        /// carrying them until they expire.
        /// </summary>
        private readonly HoldIds retired = new HoldIds();
        /// <summary>
        /// Seconds an over-limit claim may keep running before its scope is told to end it.
        /// </summary>
        internal const double OverflowGrace = 2.5;
        /// <summary>
        /// Holds the claim id and the first time each key was seen over the limit; a different
        /// ClaimId for the same key restarts the clock.
        /// </summary>
        private readonly Dictionary<ObjectKey, (long ClaimId, double Seen)> overflow =
            new Dictionary<ObjectKey, (long, double)>();
        private readonly HashSet<ObjectKey> waitingForSlot = new HashSet<ObjectKey>();
        /// <summary>
        /// A copy of the scopes, so scope.Update can register or remove scopes without breaking the
        /// enumeration.
        /// </summary>
        private readonly List<BodyHoldScope> updating = new List<BodyHoldScope>();
        private readonly List<PeerConnection> departed = new List<PeerConnection>();
        /// <summary>
        /// Cached on first use in Update so the same delegates are reused every tick.
        /// </summary>
        private Func<Source, ObjectKey, PeerConnection, bool> snapshot;
        private Func<PeerConnection, List<HoldDispatch.Target>, List<HoldDispatch.Target>> renew;

        internal HoldService(IHoldWorld world, PeerProtocol peers, CallbackGuard guard) : this(world, peers, guard, null) { }

        /// <summary>
        /// The previous service must be closed. Its counters, authority and session carry over, and
        /// both its retired and its known ids become retired here, so their frames are refused
        /// until they expire.
        /// </summary>
        internal HoldService(IHoldWorld world, PeerProtocol peers, CallbackGuard guard, HoldService previous)
        {
            if (previous != null && !previous.closed) throw new InvalidOperationException(
                "Close the previous body hold service first.");
            World = world; Peers = peers; Guard = guard;
            Authority = new HoldAuthority(peers);
            renewals = peers.Open(new Source("volund", "holds.renew.1"), HoldRenewals.MaxBytes, ReceiveRenewals);
            if (previous == null) return;
            Revision = previous.Revision;
            NextRequest = previous.NextRequest;
            LongestConfirm = previous.LongestConfirm;
            session = previous.session;
            Authority.Adopt(previous.Authority);
            retired.Add(previous.retired, world.Now);
            retired.Add(previous.known, world.Now);
        }

        internal bool Retired(Guid id) { return retired.Contains(id, World.Now); }
        internal void Know(Guid id, double seconds) { known.Remember(id, World.Now + seconds); }

        /// <summary>
        /// Handles two message shapes. On the server, a 42-byte payload that decodes as a probe for
        /// this server session and world only updates the probe table. Every other message is read
        /// as renewals only when it came from the server.
        /// </summary>
        private void ReceiveRenewals(ChannelMessage message)
        {
            if (closed || !World.Available || !Peers.IsCurrent(message.Connection)) return;
            if (Peers.IsServer && message.Payload.Length == HoldFrame.ProbeBytes)
            {
                HoldFrame probe = HoldFrame.Decode(message.Payload);
                if (probe != null && probe.Op == HoldOp.Probe && probe.Session == Peers.Server && probe.WorldUid == World.WorldUid)
                {
                    // Negative probes are ignored, and a probe is kept only if its value is at
                    // least the stored one: with 3.5 stored, 3.0 is dropped but 3.5 is accepted,
                    // which replaces the epoch.
                    if (probe.Probe >= 0 && (!probes.TryGetValue(message.Connection, out (Guid Epoch, double Value) old) || probe.Probe >= old.Value)) probes[message.Connection] = (probe.ProbeEpoch, probe.Probe);
                    return;
                }
            }
            if (!message.FromServer) return;
            // Frames for unknown scope ids or retired hold ids are dropped.
            HoldRenewals.Read(message.Payload, Peers.Server, World.WorldUid, (scope, frame) =>
            { if (renewalScopes.TryGetValue(scope, out BodyHoldScope target) && !Retired(frame.Id)) target.Renew(frame); });
        }

        /// <summary>
        /// Builds one renewal frame per target whose scope still exists and has a renewal, and
        /// sends them all in one message. The returned list tells Dispatch which targets went out.
        /// `sent` and `frames` are appended together, so index i pairs them.
        /// </summary>
        private List<HoldDispatch.Target> SendRenewals(PeerConnection owner, List<HoldDispatch.Target> batch)
        {
            var sent = new List<HoldDispatch.Target>();
            var frames = new List<(ulong Scope, HoldFrame Frame)>();
            foreach (HoldDispatch.Target target in batch)
                if (scopes.TryGetValue(target.Scope, out BodyHoldScope scope))
                {
                    HoldFrame frame = scope.Renewal(target.Key, owner);
                    if (frame != null) { sent.Add(target); frames.Add((scope.ScopeId, frame)); }
                }
            if (frames.Count == 0) return sent;
            SendResult result = renewals.ToPeer(owner.Peer, HoldRenewals.Encode(Peers.Server, World.WorldUid, frames));
            // A failed send reports nothing sent, so SentRenewal is not recorded for any frame.
            if (result != SendResult.Sent && result != SendResult.Queued) { sent.Clear(); return sent; }
            for (int i = 0; i < sent.Count; i++) scopes[sent[i].Scope].SentRenewal(frames[i].Frame, owner);
            return sent;
        }

        /// <summary>
        /// Duplicates are found by plugin guid and name. A scope still closing stays in the table
        /// and blocks re-registration until it is removed.
        /// </summary>
        internal BodyHoldScope Register(Source source, BodyHoldRules rules)
        {
            BodyHoldScope existing = Find(source);
            if (existing != null && existing.Closing) throw new ArgumentException("A body hold scope for " + Name(source) +
                " was disposed and is still closing; register again once BodyHolds.IsClosing(source) is false.", "scope");
            if (existing != null) throw new ArgumentException("A body hold scope for " + Name(source) +
                " is already registered on this machine; dispose it first.", "scope");
            var scope = new BodyHoldScope(this, source, rules);
            scopes.Add(source, scope);
            // LongestConfirm only grows; Remove never lowers it.
            LongestConfirm = Math.Max(LongestConfirm, rules.ConfirmSeconds);
            probeInterval = Math.Min(probeInterval, scope.ProbeInterval);
            renewalScopes.Add(scope.ScopeId, scope);
            return scope;
        }

        internal bool IsClosing(Source source) { BodyHoldScope scope = Find(source); return scope != null && scope.Closing; }
        internal int ScopeCount { get { return scopes.Count; } }

        private BodyHoldScope Find(Source source)
        {
            foreach (BodyHoldScope scope in scopes.Values)
                if (scope.Source.PluginGuid == source.PluginGuid && scope.Source.Name == source.Name) return scope;
            return null;
        }
        private static string Name(Source source) { return source.PluginGuid + "/" + source.Name; }
        internal int Count((bool Has, long Value) payer, PeerConnection from)
        { return scopes.Values.Sum(s => s.Count(payer, from)); }
        internal int CountOwner(PeerConnection owner)
        {
            return scopes.Values.Sum(s => s.CountOwner(owner));
        }
        internal double LongestConfirm { get; private set; }
        /// <summary>
        /// Removes the scope from both lookup tables.
        /// </summary>
        internal void Remove(Source scope)
        {
            if (scopes.Remove(scope, out BodyHoldScope removed)) renewalScopes.Remove(removed.ScopeId);
            probeInterval = scopes.Values.Select(s => s.ProbeInterval).DefaultIfEmpty(0.25).Min();
        }
        /// <summary>
        /// Echoes the last probe seen from that connection, or -1 when none was seen.
        /// </summary>
        internal void Stamp(HoldFrame f, PeerConnection to)
        {
            if (probes.TryGetValue(to, out var seen)) { f.ProbeEpoch = seen.Epoch; f.Probe = seen.Value; }
            else f.Probe = -1;
        }
        private void SendProbe()
        {
            // Skipped when no scope is registered, when there is no server connection (Peer 0), or
            // before the interval has passed.
            if (scopes.Count == 0 || Peers.Connection(Peers.Server).Peer == 0 || World.Now < nextProbe) return;
            // One epoch per session; ResetSession clears it so the next probe makes a new one.
            if (ProbeEpoch == Guid.Empty) ProbeEpoch = World.NewId();
            LastProbe = World.Now;
            nextProbe = LastProbe + probeInterval;
            renewals.ToServer(new HoldFrame { Op = HoldOp.Probe, Session = Peers.Server, WorldUid = World.WorldUid,
                ProbeEpoch = ProbeEpoch, Probe = LastProbe }.Encode());
        }
        internal bool AwaitingCapacity(ObjectKey key) { return waitingForSlot.Contains(key); }

        private void EndOverflow()
        {
            int active = 0;
            foreach (BodyHoldScope scope in scopes.Values) active += scope.RunningCount;
            // Fast path: if all scopes together run at most 25 holds, no single owner can exceed
            // 25, so nothing waits unless an overflow is still tracked.
            if (active <= 25 && overflow.Count == 0) { waitingForSlot.Clear(); return; }
            EndOverflowBusy();
        }

        /// <summary>
        /// For each owner with a real connection and more than 25 running holds, the first 25 by
        /// request time, then claim id, may stay. Example with 27 running and 3 releasing:
        /// reschedulable is 22. If two releasing holds fall in the first 25, the 22 earliest
        /// non-releasing ones keep their slot and the 23rd waits. Among the last two, a
        /// non-releasing hold waits and a releasing one does not, and both enter overflow tracking.
        /// </summary>
        private void EndOverflowBusy()
        {
            var running = scopes.Values.SelectMany(s => s.Running).Where(o => o.Owner.Peer != 0)
                .GroupBy(o => o.Owner);
            var excess = new HashSet<ObjectKey>();
            waitingForSlot.Clear();
            foreach (var group in running.Where(g => g.Count() > 25))
            {
                int reschedulable = 25 - group.Count(o => o.Releasing);
                int sent = 0;
                foreach (var body in group.OrderBy(o => o.RequestedAt).ThenBy(o => o.ClaimId))
                {
                    if (++sent <= 25) { if (!body.Releasing) { if (reschedulable > 0) reschedulable--; else waitingForSlot.Add(body.Key); } continue; }
                    if (!body.Releasing) waitingForSlot.Add(body.Key);
                    if (!overflow.TryGetValue(body.Key, out var seen) || seen.ClaimId != body.ClaimId)
                        overflow[body.Key] = (body.ClaimId, World.Now);
                    // Within the grace period the key stays tracked in excess; after it, the scope
                    // ends the hold and the key is dropped from overflow below.
                    if (World.Now < overflow[body.Key].Seen + OverflowGrace) excess.Add(body.Key);
                    else Targets[body.Key].EndOverflow(body.Key);
                }
            }
            // Claims no longer in excess lose their grace allowance.
            foreach (ObjectKey key in overflow.Keys.Where(key => !excess.Contains(key)).ToArray()) overflow.Remove(key);
        }

        /// <summary>
        /// Clients accept a live note only with a server connection. The server also needs the
        /// scope holding the key to match the note.
        /// </summary>
        internal bool NoteIsLive(ObjectKey key, byte[] bytes)
        {
            return Peers.Connection(Peers.Server).Peer != 0
                && HoldNote.Live(bytes, World.WorldUid, Peers.Server, World.WorldTime)
                && (!Peers.IsServer || (Targets.TryGetValue(key, out BodyHoldScope scope) && scope.MatchesNote(key, bytes)));
        }

        /// <summary>
        /// Stores the new session first so Update does not reset again; the probe state is cleared
        /// so timing starts fresh, and Dispatch is replaced.
        /// </summary>
        internal void ResetSession()
        {
            session = Peers.Session;
            foreach (var scope in scopes.Values.ToArray()) scope.Reset("Body hold session ended");
            probes.Clear(); ProbeEpoch = Guid.Empty; LastProbe = -1; nextProbe = 0; Authority.Clear(); Targets.Clear(); overflow.Clear(); waitingForSlot.Clear(); Dispatch = new HoldDispatch();
        }
        private double nextForget;
        private bool closed;

        /// <summary>
        /// Endings are delivered last, so notices queued by this tick's scope updates go out in the
        /// same call.
        /// </summary>
        internal void Update()
        {
            if (session != Peers.Session) ResetSession();
            if (World.Now >= nextForget) { nextForget = World.Now + 1; known.Forget(World.Now); retired.Forget(World.Now); }
            SendProbe();
            updating.Clear();
            foreach (BodyHoldScope scope in scopes.Values) updating.Add(scope);
            foreach (BodyHoldScope scope in updating) scope.Update();
            updating.Clear();
            if (Peers.IsServer)
            {
                Sweep.Departed(probes, Peers, departed);
                EndOverflow();
                Authority.Update(World.Now);
                Dispatch.Tick(World.Now, snapshot ?? (snapshot = (key, target, owner) => scopes.TryGetValue(key, out BodyHoldScope scope) && scope.Snapshot(target, owner)),
                    renew ?? (renew = SendRenewals));
            }
            DeliverEndings();
        }

        internal void QueueEnding(BodyHoldScope scope, HoldEnding ending) { endings.Enqueue((scope, ending)); }
        internal bool HasEndings { get { return endings.Count != 0; } }

        /// <summary>
        /// Skipped inside a guarded callback. The loop runs only over endings present at the start,
        /// so endings queued by NotifyEnding wait for the next call.
        /// </summary>
        internal void DeliverEndings()
        {
            if (Guard.InCallback) return;
            for (int i = endings.Count; i > 0; i--)
            {
                var (scope, ending) = endings.Dequeue();
                scope.NotifyEnding(ending);
            }
        }

        internal void Close()
        {
            // Setting closed first makes ReceiveRenewals ignore late messages and lets a successor
            // service be built from this one.
            closed = true;
            foreach (BodyHoldScope scope in scopes.Values.ToArray()) scope.Close();
            renewals.Dispose();
        }
    }

    /// <summary>
    /// Holds at most Limit ids, each with an expiry time; `order` keeps insertion order for
    /// evicting the oldest.
    /// </summary>
    internal sealed class HoldIds
    {
        internal const int Limit = 8192;
        private readonly Dictionary<Guid, double> until = new Dictionary<Guid, double>();
        private readonly Queue<Guid> order = new Queue<Guid>();
        private readonly List<Guid> expired = new List<Guid>();
        internal int Count { get { return until.Count; } }

        internal void Remember(Guid id, double expires)
        {
            // Re-remembering an id keeps the later of the two expiry times.
            if (until.TryGetValue(id, out var old)) { until[id] = Math.Max(old, expires); return; }
            // At the limit, queue entries are dequeued until one actually removes an id, skipping
            // any already gone.
            if (until.Count >= Limit) do { } while (order.Count > 0 && !until.Remove(order.Dequeue()));
            until.Add(id, expires); order.Enqueue(id);
        }

        internal bool Contains(Guid id, double now) { return until.Count != 0 && until.TryGetValue(id, out var expires) && now < expires; }

        /// <summary>
        /// Copies only unexpired ids, in the other set's insertion order.
        /// </summary>
        internal void Add(HoldIds other, double now)
        {
            foreach (Guid id in other.order)
                if (other.until.TryGetValue(id, out var expires) && now < expires) Remember(id, expires);
        }

        internal void Forget(double now)
        {
            if (until.Count == 0) return;
            expired.Clear();
            foreach (var pair in until) if (now >= pair.Value) expired.Add(pair.Key);
            foreach (Guid id in expired) until.Remove(id);
            expired.Clear();
            // Rotates the queue once, keeping only ids still present and keeping their order.
            for (int i = order.Count; i > 0; i--) { Guid id = order.Dequeue(); if (until.ContainsKey(id)) order.Enqueue(id); }
        }
    }

    /// <summary>
    /// Layout: version 1, marker flag, ushort ledger length and bytes, kind and attacker strings,
    /// Int16 tool tier, then ushort marker length and bytes.
    /// </summary>
    internal static class KillWire
    {
        /// <summary>
        /// 4 header bytes + 1095 ledger + (1+32) kind + (1+32) attacker + 2 tier + 2 marker length
        /// + 256 marker = 1425.
        /// </summary>
        internal const int Maximum = 1425;
        /// <summary>
        /// No byte-order mark; invalid bytes throw, and Decode catches that as ArgumentException.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

        /// <summary>
        /// Returns null when the ledger or the kind and attacker strings are too large. An
        /// incomplete or oversized marker is not an error: it is sent as an empty marker with the
        /// flag off.
        /// </summary>
        internal static byte[] Encode(KillReport report)
        {
            byte[] ledgerBytes = CreditLedger.EncodeFrozen(report);
            if (ledgerBytes.Length > CreditLedger.MaxBytes || !OwnerWire.Fits(report.Lethal.Kind, 32) ||
                !OwnerWire.Fits(report.Lethal.AttackerId, 32)) return null;
            using (var stream = new MemoryStream()) using (var w = new BinaryWriter(stream, Utf8))
            {
                w.Write((byte)1);
                bool marked = report.LethalMarkerComplete && OwnerWire.Fits(report.Lethal.Marker, 256);
                w.Write(marked);
                w.Write((ushort)ledgerBytes.Length);
                w.Write(ledgerBytes);
                // BinaryWriter prefixes strings with a 7-bit length, one byte for under 128 bytes,
                // so Decode reads that prefix with ReadByte.
                w.Write(report.Lethal.Kind);
                w.Write(report.Lethal.AttackerId);
                w.Write(report.Lethal.ToolTier);
                byte[] marker = marked ? Utf8.GetBytes(report.Lethal.Marker ?? "") : Array.Empty<byte>();
                w.Write((ushort)marker.Length);
                w.Write(marker);
                return stream.ToArray();
            }
        }

        private static string Text(BinaryReader r, int bytes, int limit)
        {
            // Lengths over the limit or past the end of the stream throw FormatException, which
            // Decode turns into null.
            if (bytes > limit || bytes > r.BaseStream.Length - r.BaseStream.Position) throw new FormatException();
            return Utf8.GetString(r.ReadBytes(bytes));
        }

        internal static KillReport Decode(byte[] payload, PeerConnection reporter)
        {
            if (payload == null || payload.Length > Maximum) return null;
            try { using (var r = new BinaryReader(new MemoryStream(payload, false), Utf8)) {
                if (r.ReadByte() != 1) return null;
                byte marked = r.ReadByte(); int ledgerLength = r.ReadUInt16();
                // The flag must be 0 or 1. The ledger must fit after the 4 header bytes already
                // read, so ReadBytes cannot return a short array.
                if (marked > 1 || ledgerLength > CreditLedger.MaxBytes || ledgerLength > payload.Length - 4) return null;
                byte[] ledgerBytes = r.ReadBytes(ledgerLength);
                CreditLedger ledger = CreditLedger.Decode(ledgerBytes);
                if (ledger.DeathId == Guid.Empty || !ledger.Victim.IsValid) return null;
                string kind = Text(r, r.ReadByte(), 32);
                string attacker = Text(r, r.ReadByte(), 32);
                short tier = r.ReadInt16();
                string marker = Text(r, r.ReadUInt16(), 256);
                // Trailing bytes are rejected, and an unmarked report must carry an empty marker.
                if (r.BaseStream.Position != r.BaseStream.Length || (marked == 0 && marker.Length != 0)) return null;
                var hit = new LethalHit(ledger.DeathId, kind, attacker, tier, marker);
                KillReport report = ledger.Report(hit, marked == 1, reporter);
                // Reports with NaN or infinite times, positions or contribution values are
                // rejected.
                return Finite(report.At) && Finite(report.Position.X) && Finite(report.Position.Y) && Finite(report.Position.Z) &&
                    !report.Contributions.Any(c => !Finite(c.FirstAt) || !Finite(c.LastAt) || !Finite(c.Damage)) ? report : null;
            } }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (FormatException) { return null; }
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
