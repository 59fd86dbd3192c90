/*
 * Carries kill reports from clients to the server and credit notices from the server back to the
 * credited players. On the server, Receive stages each report only within per-connection limits.
 * Update then drains the staged reports, favouring the quietest sender, admits each kill id once
 * per replay window, calls the server listeners and forwards the original payload to each credited
 * player's single current connection. Notices that cannot be delivered yet are either queued for
 * retry after a rate limit or held for up to a minute and retried once per second. Submit, Receive
 * and Update compare the peer session first, and any change wipes all staged, held and
 * deduplication state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Control;

namespace Volund.Net;

/// <summary>The kill stream submissions and credit notices travel over.
/// It owns the session's dedup and rate state and clears it when the
/// peer session changes.</summary>
internal sealed class KillDelivery : IDisposable
{
    /// <summary>Reports one peer may start per second.</summary>
    private const int PerPeer = 20;
    /// <summary>How long the server holds a notice whose recipients
    /// have no current connection before giving the credit up.</summary>
    private const double HoldSeconds = 60;
    /// <summary>Notices held at once across all recipients.</summary>
    private const int HoldCapacity = 256;

    private readonly PeerProtocol peers;
    private readonly IKillWorld world;
    private readonly CallbackGuard guard;
    /// <summary>
    /// The last peer session seen; Session() compares it with peers.Session to decide when to wipe
    /// the tables.
    /// </summary>
    private long session;
    /// <summary>
    /// Set only by Dispose; Submit, Receive and Update return at once when it is set.
    /// </summary>
    private bool closed;

    /// <summary>Client, toward the server.</summary>
    internal readonly Channel Submission;
    /// <summary>Server, toward the credited players' connections.</summary>
    private readonly Channel notice;

    /// <summary>Ids already submitted, so a retry is not sent twice.</summary>
    private readonly Recent submitted = new();
    /// <summary>Notice ids already credited, so a notice received again
    /// is not a second win.</summary>
    private readonly Recent credited = new();
    /// <summary>
    /// Server-side replay window: a kill id is admitted at most once per 1800 seconds, and at most
    /// 64 ids are admitted per second across all senders.
    /// </summary>
    internal readonly ReportWindow Reports = new();
    /// <summary>Operation starts this second, not outstanding operations.</summary>
    private readonly Queue<double> sends = new();
    /// <summary>Notices a current connection refused for rate, retried
    /// on later frames.</summary>
    private readonly Queue<(PeerConnection Connection, long Player, byte[] Payload, double Deadline, double HoldUntil, KillSends Kill)> retries = new();

    /// <summary>(notice?, message, deadline). A report beyond one
    /// frame's drain waits here rather than being answered refused.</summary>
    private readonly List<(bool Notice, ChannelMessage Message, double Deadline)> incoming = new();
    /// <summary>Notices whose recipient has no current connection.</summary>
    private readonly List<(long Player, byte[] Payload, double HoldUntil, KillSends Kill)> held = new();
    /// <summary>
    /// Earliest time Redeliver may next try held notices, which paces redelivery to once per
    /// second.
    /// </summary>
    private double nextHeld;
    /// <summary>
    /// Per-connection counters for staged reports, arrivals this second and admissions this second,
    /// created on a connection's first report.
    /// </summary>
    private readonly Dictionary<PeerConnection, Reporter> rates = new();
    private readonly List<PeerConnection> departed = new();
    private readonly List<ConsumerAction<KillReport>> serverListeners = new();
    private readonly List<ConsumerAction<KillReport>> clientListeners = new();
    /// <summary>
    /// Encoded reports waiting to go to the server; Submit stops queueing at 64.
    /// </summary>
    private readonly Queue<byte[]> outgoing = new();

    internal int Staged => incoming.Count;
    internal int HeldNotices => held.Count;
    internal int Reporters => rates.Count;
    internal int PendingSends => outgoing.Count;
    internal int PendingNotices => retries.Count;

    /// <summary>
    /// Capturing the current session here keeps the first Session() call from wiping anything; each
    /// channel's receive delegate passes a flag that tells notices from reports.
    /// </summary>
    internal KillDelivery(PeerProtocol peers, CallbackGuard guard, IKillWorld world)
    {
        this.peers = peers;
        this.world = world;
        this.guard = guard;
        session = peers.Session;
        Submission = peers.Open(new Source("volund", "kill-report.v1", 0), KillWire.Maximum, m => Receive(false, m), null);
        notice = peers.Open(new Source("volund", "kill-credit.v1", 0), KillWire.Maximum, m => Receive(true, m), null);
    }

    /// <summary>
    /// Keeps only timestamps from the last second. For example, at now 10.5 the entries 9.4 and 9.5
    /// are dropped (9.5 &lt;= 9.5) and 10.0 stays, so Count is the number of starts within the past
    /// second.
    /// </summary>
    private static void ExpireRate(Queue<double> times, double now)
    {
        while (times.Count > 0 && times.Peek() <= now - 1)
        {
            times.Dequeue();
        }
    }

    /// <summary>
    /// Ignores a null listener. Removal drops only the latest registration that wraps the listener,
    /// so a listener added twice must be removed twice.
    /// </summary>
    internal void Listen(bool server, Action<KillReport> listener, bool add)
    {
        if (listener is null)
        {
            return;
        }
        var list = server ? serverListeners : clientListeners;
        if (add)
        {
            list.Add(new ConsumerAction<KillReport>(listener));
        }
        else
        {
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Wraps(listener))
                {
                    list.RemoveAt(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Listeners survive a session change; everything else is cleared, so no staged, held or
    /// deduplicated entry carries into the new session.
    /// </summary>
    private void Session()
    {
        if (session == peers.Session)
        {
            return;
        }
        session = peers.Session;
        ClearSession();
    }

    private void ClearSession()
    {
        incoming.Clear();
        outgoing.Clear();
        rates.Clear();
        submitted.Clear();
        credited.Clear();
        Reports.Clear();
        sends.Clear();
        retries.Clear();
        held.Clear();
    }

    /// <summary>Queues a kill report for the server, once per kill id.</summary>
    internal void Submit(KillReport report)
    {
        Session();
        if (closed || report is null || !report.Victim.IsValid
            || peers.Local == 0 || outgoing.Count >= 64 || !submitted.First(report.KillId))
        {
            return;
        }
        var wire = KillWire.Encode(report);
        if (wire is not null)
        {
            outgoing.Enqueue(wire);
        }
    }

    internal void Receive(bool isNotice, ChannelMessage message)
    {
        Session();
        if (closed || !peers.IsCurrent(message.Connection))
        {
            return;
        }
        if (isNotice)
        {
            // A notice is accepted only from the server's own current connection.
            if (!message.FromServer || message.Connection != peers.Connection(peers.Server))
            {
                return;
            }
            if (incoming.Count >= HoldCapacity)
            {
                return;
            }
        }
        else
        {
            // Reports are handled only on the server.
            if (!peers.IsServer)
            {
                return;
            }
            if (!rates.TryGetValue(message.Connection, out var reporter))
            {
                rates.Add(message.Connection, reporter = new Reporter());
            }
            var times = reporter.Arrivals;
            ExpireRate(times, world.Now);
            // Each connection may start at most 20 reports per second and have at most 32 staged
            // at once.
            if (times.Count >= PerPeer || reporter.Pending >= 32)
            {
                return;
            }
            // When staging is full, a report can still enter by evicting a staged report from a
            // much busier sender.
            if (incoming.Count >= HoldCapacity && !MakeRoom(reporter))
            {
                return;
            }
            // Pending counts this connection's staged reports. It drops when Update drains one or
            // MakeRoom evicts one.
            reporter.Pending++;
            times.Enqueue(world.Now);
        }
        // Five seconds: long enough to ride out the drain cadence under
        // a burst.
        incoming.Add((isNotice, message, world.Now + 5));
    }

    /// <summary>
    /// The victim must have strictly more staged reports than the newcomer's count plus one. For
    /// example, a newcomer with 3 pending can only displace a sender with 5 or more. The newcomer
    /// can never pick itself, and ties keep the first connection found.
    /// </summary>
    private bool MakeRoom(Reporter newcomer)
    {
        PeerConnection largest = default;
        var most = newcomer.Pending + 1;
        foreach (var (connection, reporter) in rates)
        {
            if (reporter.Pending > most)
            {
                largest = connection;
                most = reporter.Pending;
            }
        }
        if (largest == default)
        {
            return false;
        }
        // Evict the newest from the loudest.
        var evict = incoming.FindLastIndex(item => !item.Notice && item.Message.Connection == largest);
        if (evict < 0)
        {
            return false;
        }
        incoming.RemoveAt(evict);
        rates[largest].Pending--;
        return true;
    }

    /// <summary>Once per frame: validate and credit what arrived, then
    /// distribute what the credits produced.</summary>
    internal void Update()
    {
        // Skipped while a guarded callback is running, a shutdown is pending or there is no local
        // peer. The order is: expire windows, retry rate-limited notices, redeliver held ones,
        // send client reports, then drain staged entries.
        Session();
        if (closed || guard.InCallback || guard.ShutdownPending || peers.Local == 0)
        {
            return;
        }
        Reports.Expire(world.Now);
        ExpireRate(sends, world.Now);
        if (retries.Count != 0)
        {
            Retry();
        }
        if (held.Count != 0)
        {
            Redeliver();
        }
        Sweep.Departed(rates, peers, departed);

        // Client sends are capped at 20 starts per second and run only while the server connection
        // is current. A rate-limited report stays at the head for the next frame, any other
        // outcome removes it, and only Sent or Queued counts toward the cap.
        while (outgoing.Count > 0 && sends.Count < PerPeer
            && peers.IsCurrent(peers.Connection(peers.Server)))
        {
            var outcome = Submission.ToServer(outgoing.Peek());
            if (outcome is SendResult.RateLimited)
            {
                break;
            }
            if (outcome is SendResult.Sent or SendResult.Queued)
            {
                sends.Enqueue(world.Now);
            }
            outgoing.Dequeue();
        }

        if (incoming.Count == 0)
        {
            return;
        }
        // Grant windows are refreshed before NextMessage compares them.
        foreach (var reporter in rates.Values)
        {
            ExpireRate(reporter.Grants, world.Now);
        }
        // One frame's work is limited to the entries staged when the drain began.
        var processed = incoming.Count;
        for (var drained = 0; drained < processed && incoming.Count > 0; drained++)
        {
            var index = NextMessage();
            if (index < 0)
            {
                break;
            }
            var (notice, message, deadline) = incoming[index];
            incoming.RemoveAt(index);
            if (!peers.IsCurrent(message.Connection))
            {
                continue;
            }
            // For a current connection the slot is freed before the deadline, decode and dedup
            // checks, so rejected entries release it too.
            if (!notice && rates.TryGetValue(message.Connection, out var counted))
            {
                counted.Pending--;
            }
            if (!notice && world.Now >= deadline)
            {
                // No answer, and none will come.
                continue;
            }

            // Decode receives the sender's connection for a report and default for a notice.
            var report = KillWire.Decode(message.Payload,
                notice ? default : message.Connection);
            if (report is null)
            {
                continue;
            }
            // A report credits once per window; a notice is re-received
            // on every current connection, so the client deduplicates.
            if (notice ? !credited.First(report.KillId) : !Reports.Admit(report.KillId, world.Now))
            {
                continue;
            }
            // Grants counts admitted reports per sender so that NextMessage can favour quieter
            // senders. A report refused by Admit, whether repeated or over the 64-per-second
            // window, is dropped rather than restaged.
            if (!notice)
            {
                rates[message.Connection].Grants.Enqueue(world.Now);
            }
            // The session is snapshotted and the listener list copied, so a listener that edits
            // the list, closes delivery or changes the session cannot disturb the iteration.
            // Either of the last two, or a failed Call, ends this frame's drain and leaves the
            // remaining entries staged.
            var session = this.session;
            foreach (var listener in (notice ? clientListeners : serverListeners).ToArray())
            {
                if (closed || session != peers.Session)
                {
                    return;
                }
                if (!listener.Call<object>(guard, report, null, null, out var warning))
                {
                    return;
                }
                if (warning != null)
                {
                    world.Warn(warning);
                }
            }
            // Only an admitted report is forwarded, and its wire payload is sent unchanged as the
            // notice.
            if (!notice && !closed && session == peers.Session)
            {
                Forward(report, message.Payload);
            }
        }
    }

    /// <summary>The next entry to drain: a notice, an expired report or
    /// one from an untracked connection goes at once; otherwise the
    /// report whose sender has the fewest grants this second, while the
    /// window and that sender's rate allow. -1 when none may go.</summary>
    private int NextMessage()
    {
        var candidate = -1;
        var fewest = int.MaxValue;
        for (var index = 0; index < incoming.Count; index++)
        {
            var entry = incoming[index];
            if (entry.Notice || world.Now >= entry.Deadline
                || !rates.TryGetValue(entry.Message.Connection, out var reporter))
            {
                return index;
            }
            // While Reports is full nothing can be admitted this second, so only notices, expired
            // entries and untracked connections still drain, and -1 stops the loop.
            if (Reports.Full || reporter.Grants.Count >= PerPeer)
            {
                continue;
            }
            // Example: with reports staged from A (2 grants), B (1) and C (0), A is picked, then B
            // replaces it, and C ends the scan at zero. On a tie the earlier index is kept.
            if (reporter.Grants.Count < fewest)
            {
                fewest = reporter.Grants.Count;
                candidate = index;
                if (fewest == 0)
                {
                    break;
                }
            }
        }
        return candidate;
    }

    /// <summary>Distribute a validated report to the credited players'
    /// current connections.</summary>
    private void Forward(KillReport report, byte[] payload)
    {
        // Player id 0 is skipped, and the set collapses duplicate contributions so each player is
        // addressed once.
        var recipients = report.Contributions.Where(c => c.PlayerId != 0).Select(c => c.PlayerId).ToHashSet();
        var destinations = Destinations(recipients);
        // One KillSends is shared by every send, retry and redelivery of this kill, so no
        // connection receives the notice twice.
        var kill = new KillSends();
        // The hold deadline is fixed here and carried through retries and redelivery, so a notice
        // is pursued for at most 60 seconds after forwarding.
        var holdUntil = world.Now + HoldSeconds;
        foreach (var player in recipients)
        {
            // A default connection means the player has more than one connection; an absent player
            // and an ambiguous one are both held.
            if (destinations.TryGetValue(player, out var connection) && connection != default)
            {
                Send(connection, player, payload, holdUntil, kill);
            }
            else
            {
                Hold((player, payload, holdUntil, kill));
            }
        }
    }

    /// <summary>
    /// Keeps held sorted by HoldUntil, searching back from the end, where a new entry usually
    /// belongs. Past capacity the entry that expires soonest is dropped. Starting an empty list
    /// also pushes the first redelivery one second out.
    /// </summary>
    private void Hold((long Player, byte[] Payload, double HoldUntil, KillSends Kill) entry)
    {
        if (held.Count == 0)
        {
            nextHeld = world.Now + 1;
        }
        var insertAt = held.Count;
        while (insertAt > 0 && held[insertAt - 1].HoldUntil > entry.HoldUntil)
        {
            insertAt--;
        }
        held.Insert(insertAt, entry);
        if (held.Count > HoldCapacity)
        {
            held.RemoveAt(0);
        }
    }

    /// <summary>Each recipient's current connection among the local and
    /// ready peers. A player with more than one gets none.</summary>
    private Dictionary<long, PeerConnection> Destinations(HashSet<long> recipients)
    {
        var resolved = new Dictionary<long, PeerConnection>();
        // The local peer is checked first, and connections of players who are not recipients are
        // ignored.
        foreach (var peer in peers.Ready.Prepend(peers.Local))
        {
            var connection = peers.Connection(peer);
            var player = world.Player(connection);
            if (recipients.Contains(player) && !resolved.TryAdd(player, connection))
            {
                // A second connection for the same player marks it ambiguous with default; further
                // ones fail TryAdd and leave it default.
                resolved[player] = default;
            }
        }
        return resolved;
    }

    /// <summary>
    /// A rate-limited notice joins the retry queue with a five-second deadline while fewer than
    /// 1024 are queued. Any other failure is neither retried nor held.
    /// </summary>
    private void Send(PeerConnection connection, long player, byte[] payload, double holdUntil, KillSends kill)
    {
        if (!peers.IsCurrent(connection) || kill.Sent.Contains(connection))
        {
            // A departed connection never learns.
            return;
        }
        var outcome = notice.ToPeer(connection, payload);
        if (outcome is SendResult.Sent or SendResult.Queued)
        {
            kill.Sent.Add(connection);
        }
        else if (outcome is SendResult.RateLimited && retries.Count < 1024)
        {
            retries.Enqueue((connection, player, payload, world.Now + 5, holdUntil, kill));
        }
    }

    /// <summary>Retry notices the transport rate-limited. One whose
    /// connection is no longer its player's current one is held
    /// instead.</summary>
    private void Retry()
    {
        // Current connections are resolved once for the whole pass, and only the entries present
        // at the start are tried, so requeued ones wait a frame.
        var targets = Destinations(retries.Select(r => r.Player).ToHashSet());
        var attempts = retries.Count;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var retry = retries.Dequeue();
            if (retry.Deadline <= world.Now || retry.Kill.Sent.Contains(retry.Connection))
            {
                continue;
            }
            // A notice whose connection is no longer its player's single current one moves to the
            // held list while its hold lasts, so it can still reach the player's new connection.
            if (!peers.IsCurrent(retry.Connection) || !targets.TryGetValue(retry.Player, out var current)
                || current != retry.Connection)
            {
                if (retry.HoldUntil > world.Now)
                {
                    Hold((retry.Player, retry.Payload, retry.HoldUntil, retry.Kill));
                }
                continue;
            }
            var outcome = notice.ToPeer(retry.Connection, retry.Payload);
            if (outcome is SendResult.RateLimited)
            {
                retries.Enqueue(retry);
            }
            else if (outcome is SendResult.Sent or SendResult.Queued)
            {
                retry.Kill.Sent.Add(retry.Connection);
            }
        }
    }

    private void Redeliver()
    {
        // Because held is sorted by HoldUntil, every expired entry sits at the front.
        while (held.Count > 0 && held[0].HoldUntil <= world.Now)
        {
            held.RemoveAt(0);
        }
        if (held.Count == 0 || world.Now < nextHeld)
        {
            return;
        }
        // Redelivery is attempted at most once per second.
        nextHeld = world.Now + 1;
        var targets = Destinations(held.Select(h => h.Player).ToHashSet());
        var waiting = 0;
        // Compacts in place: sent entries drop out and the rest shift down in order, keeping the
        // list sorted. For example, [a, b, c] with only b reachable becomes [a, c].
        for (var i = 0; i < held.Count; i++)
        {
            var entry = held[i];
            if (targets.TryGetValue(entry.Player, out var connection) && connection != default)
            {
                Send(connection, entry.Player, entry.Payload, entry.HoldUntil, entry.Kill);
            }
            else
            {
                held[waiting++] = entry;
            }
        }
        held.RemoveRange(waiting, held.Count - waiting);
    }

    /// <summary>Stop using the session and release its tables without
    /// closing peer infrastructure the composition root still owns.</summary>
    public void Dispose()
    {
        // Listeners are cleared here but not on a session change.
        closed = true;
        Submission.Dispose();
        notice.Dispose();
        ClearSession();
        serverListeners.Clear();
        clientListeners.Clear();
    }

    /// <summary>
    /// A bounded dedup set of the last 2048 ids. Adding the 2049th forgets the oldest, so an id
    /// repeated after that many newer ones is accepted again.
    /// </summary>
    private sealed class Recent
    {
        private readonly HashSet<Guid> seen = new();
        private readonly Queue<Guid> order = new();

        internal bool First(Guid id)
        {
            if (!seen.Add(id))
            {
                return false;
            }
            order.Enqueue(id);
            if (order.Count > 2048)
            {
                seen.Remove(order.Dequeue());
            }
            return true;
        }

        internal void Clear()
        {
            seen.Clear();
            order.Clear();
        }
    }

    private sealed class KillSends
    {
        internal readonly HashSet<PeerConnection> Sent = new();
    }

    internal sealed class ReportWindow
    {
        private readonly HashSet<Guid> seen = new();
        private readonly Queue<(Guid Id, double Time)> history = new();
        private readonly Queue<double> accepted = new();
        private int peak;

        internal int Count => seen.Count;
        /// <summary>
        /// EnsureCapacity(0) reports the current capacity without growing it.
        /// </summary>
        internal int Capacity => seen.EnsureCapacity(0);
        internal bool Full => accepted.Count >= 64;

        internal void Expire(double now)
        {
            while (history.Count > 0 && history.Peek().Time <= now - 1800)
            {
                seen.Remove(history.Dequeue().Id);
            }
            // Memory is trimmed once the live count falls below half its peak since the last trim.
            // For example, with a peak of 1000 and 400 live, it trims and resets the peak to 400.
            if (peak > seen.Count * 2)
            {
                history.TrimExcess();
                seen.TrimExcess();
                peak = seen.Count;
            }
            ExpireRate(accepted, now);
        }

        internal bool Admit(Guid id, double now)
        {
            Expire(now);
            if (accepted.Count >= 64 || !seen.Add(id))
            {
                return false;
            }
            accepted.Enqueue(now);
            history.Enqueue((id, now));
            peak = Math.Max(peak, seen.Count);
            return true;
        }

        internal void Clear()
        {
            history.Clear();
            seen.Clear();
            accepted.Clear();
            // With everything empty, a leftover peak above zero triggers a trim and resets the
            // peak to 0.
            Expire(0);
        }
    }

    /// <summary>
    /// Pending is the connection's staged report count, Arrivals its receipt times in the last
    /// second, and Grants its admitted reports in the last second, used to order draining.
    /// </summary>
    private sealed class Reporter
    {
        internal int Pending;
        internal readonly Queue<double> Arrivals = new();
        internal readonly Queue<double> Grants = new();
    }
}
