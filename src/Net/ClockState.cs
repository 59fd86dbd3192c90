/*
 * Records the latest server clock and world facts and derives a Now that does not step back for
 * small drifts. Observe queues a readiness notification when Ready flips and a jump notification
 * for large moves. Deliver hands the queued closures to the guard to run later.
 */
using System;
using System.Collections.Generic;
using Volund.Control;

namespace Volund.Net
{
    internal sealed class ClockState
    {
        private readonly CallbackGuard guard;
        private readonly Action<string> warn;
        private readonly Queue<Action> notifications = new Queue<Action>();
        private bool delivering;

        internal readonly ClockSignal<ValueTuple<double, double>> Jumps =
            new ClockSignal<ValueTuple<double, double>>();
        internal readonly ClockSignal<bool> Readiness = new ClockSignal<bool>();

        internal ClockState(CallbackGuard guard, Action<string> warn)
        {
            this.guard = guard;
            this.warn = warn;
        }

        internal double? Now { get; private set; }

        internal double? RawNow { get; private set; }

        internal long? DayLength { get; private set; }
        internal int? Seed { get; private set; }
        internal long? WorldUid { get; private set; }

        internal bool Ready =>
            Now.HasValue && DayLength.HasValue && DayLength.Value > 0 &&
            Seed.HasValue && WorldUid.HasValue;

        internal void Observe(
            double? raw, int? seed, long? uid, long? day)
        {
            // A non-finite reading is treated like an absent one.
            if (raw.HasValue && !double.IsFinite(raw.Value))
            {
                raw = null;
            }

            bool wasReady = Ready;
            double? previous = Now;
            // Nullable arithmetic yields null when either side is null, and comparisons against
            // null are false, so a missing value never counts as a jump. Example: with Now 100 and
            // RawNow 99, a reading of 98 gives regress 2 and advance -1, so there is no jump and
            // Now stays 100. A reading of 94 gives regress 6, which is a jump: Now becomes 94 and
            // Jumps receives (100, 94).
            double? advance = raw - RawNow;
            double? regress = previous - raw;
            bool jumped = regress >= 5 || advance > 5;
            Now = raw.HasValue && previous.HasValue && !jumped
                ? Math.Max(previous.Value, raw.Value)
                : raw;
            RawNow = raw;
            Seed = seed;
            WorldUid = uid;
            DayLength = day;
            if (wasReady != Ready) Readiness.Queue(notifications, guard, Ready, warn);
            // After each Observe call, Now is null only when RawNow is, so a jump, which needs
            // either previous or RawNow to be set along with raw, always has both values present.
            if (jumped)
                Jumps.Queue(notifications, guard,
                    (previous.Value, raw.Value), warn);
        }

        internal void EndSession()
        {
            // Queued notifications from the ended session are dropped first. The all-null Observe
            // then queues only a readiness change to false, and never a jump.
            notifications.Clear();
            Observe(null, null, null, null);
        }

        internal void Deliver()
        {
            // If the queue is already being drained, a nested call adds nothing, because the
            // running loop picks up newly queued closures.
            if (delivering || notifications.Count == 0) return;
            guard.Defer(Drain);
        }

        private void Drain()
        {
            if (delivering) return;
            delivering = true;
            // The flag is reset in finally, so if a closure throws, later Deliver calls can still
            // drain whatever remains queued.
            try
            {
                while (notifications.Count > 0) notifications.Dequeue()();
            }
            finally
            {
                delivering = false;
            }
        }
    }
}
