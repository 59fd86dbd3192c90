/*
 * Schedules sends to the peer that owns each target and caps them at 50 per connection in any
 * rolling second. Track and Refresh set when each target, keyed by scope and object key, is due.
 * Tick prunes the rate history and, if anything is due, sends in rank order, batching renewals
 * through the renew callback. A target is rescheduled only after a successful send or a non-empty
 * renewal result, so failed ones stay due for the next Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Contracts;

namespace Volund.Net {
    internal sealed class HoldDispatch {
        internal const double UrgencySeconds = 1.25;
        internal const int PerSecond = 50, OwnerLimit = 25;
        internal sealed class Target { internal ObjectKey Key; internal Source Scope; internal PeerConnection Owner; internal double Due, Interval; internal long Sequence; internal bool Renew; internal int Priority; internal double UrgentAt; }
        readonly Dictionary<(Source, ObjectKey), Target> targets = new Dictionary<(Source, ObjectKey), Target>();
        readonly Dictionary<PeerConnection, Queue<double>> sent = new Dictionary<PeerConnection, Queue<double>>();
        readonly List<PeerConnection> idle = new List<PeerConnection>();
        long sequence;
        /// <summary>
        /// For example, resend 0.5 gives max(2.0, 2.0) = 2.0, and resend 2 gives max(4.5, 5) = 5.
        /// </summary>
        internal static double MinimumConfirmation(double resend) => Math.Max(resend + Math.Max(1.0, resend) + 0.5, 2.0 * resend + 1.0);
        /// <summary>
        /// Allows at most half a second of the per-second budget, e.g. 0.2 gives 10 and 1.0 gives
        /// 25.
        /// </summary>
        internal static int AdmissionLimit(double interval) => (int)(PerSecond * Math.Min(0.5, interval));
        internal void Track(ObjectKey key, PeerConnection owner, double now, double interval, Source scope = default, bool renew = false, double urgentAt = double.PositiveInfinity, int priority = 1) {
            Target target; if (!targets.TryGetValue((scope, key), out target)) targets.Add((scope, key), target = new Target { Key = key, Scope = scope, Due = now, Sequence = sequence++ });
            // Re-tracking with the same owner keeps the current due time. A new owner makes the
            // target due now with a fresh sequence.
            if (target.Owner != owner) { target.Due = now; target.Sequence = sequence++; }
            target.Owner = owner; target.Interval = interval; target.Renew = renew; target.Priority = priority; target.UrgentAt = urgentAt;
        }
        /// <summary>
        /// Only moves a due time earlier, and only for the same owner.
        /// </summary>
        internal void Refresh(ObjectKey key, PeerConnection owner, double now, Source scope = default) { Target target; if (targets.TryGetValue((scope, key), out target) && target.Owner == owner && target.Due > now) target.Due = now; }
        internal void Forget(ObjectKey key, Source scope = default) => targets.Remove((scope, key));
        internal void Tick(double now, Func<Source, ObjectKey, PeerConnection, bool> send, Func<PeerConnection, List<Target>, List<Target>> renew = null) {
            if (sent.Count > 0) {
                idle.Clear();
                foreach (KeyValuePair<PeerConnection, Queue<double>> pair in sent) {
                    while (pair.Value.Count > 0 && pair.Value.Peek() <= now - 1.0) pair.Value.Dequeue();
                    if (pair.Value.Count == 0) idle.Add(pair.Key);
                }
                foreach (PeerConnection connection in idle) sent.Remove(connection);
            }
            bool any = false;
            // Targets whose owner peer is 0 are skipped.
            foreach (Target target in targets.Values) any = any || target.Owner.Peer != 0 && target.Due <= now;
            if (any) SendDue(now, send, renew);
        }
        void SendDue(double now, Func<Source, ObjectKey, PeerConnection, bool> send, Func<PeerConnection, List<Target>, List<Target>> renew) {
            // Rank is 0 for urgent renewals, Priority (default 1) for other targets and 3 for
            // non-urgent renewals; ties go to earlier Due, then lower Sequence. GroupBy keeps this
            // order within each connection, and ToArray fixes the list before Schedule changes
            // Due.
            foreach (IGrouping<PeerConnection, Target> connection in targets.Values.Where(t => t.Owner.Peer != 0 && t.Due <= now).OrderBy(t => t.Renew ? (now >= t.UrgentAt ? 0 : 3) : t.Priority).ThenBy(t => t.Due).ThenBy(t => t.Sequence).GroupBy(t => t.Owner).ToArray()) {
                Queue<double> rate; if (!sent.TryGetValue(connection.Key, out rate)) sent.Add(connection.Key, rate = new Queue<double>());
                Queue<Target> due = new Queue<Target>(connection);
                while (due.Count > 0 && rate.Count < PerSecond) {
                    Target target = due.Dequeue();
                    if (target.Renew) {
                        List<Target> batch = new List<Target> { target };
                        while (batch.Count < HoldRenewals.BatchSize && due.Count > 0 && due.Peek().Renew) batch.Add(due.Dequeue());
                        // Only the returned contenders are rescheduled. An empty result spends no
                        // slot and leaves the whole batch due.
                        List<Target> contenders = renew(connection.Key, batch); if (contenders.Count == 0) continue;
                        foreach (Target contender in contenders) Schedule(contender, now);
                    } else {
                        if (!send(target.Scope, target.Key, target.Owner)) continue;
                        Schedule(target, now);
                    }
                    rate.Enqueue(now);
                }
            }
        }
        void Schedule(Target target, double now) { target.Due = now + target.Interval; target.Sequence = sequence++; }
    }
}
