/*
 * Decides how much of a heal lands, picks the single index where a total call is followed by a
 * loss store, and keeps per-victim minimum-health floors. HealAdmission computes the health
 * headroom and, when a payment callback exists, admits the heal only on the payment's result.
 * HealthFloors registers floors through the callback guard's idle queue, caches each floor's
 * predicate answer per victim in weak tables, and answers Minimum from those caches, running
 * predicates only outside callbacks. RetryPending re-runs failed predicates until three failures.
 */
using System;
using System.Runtime.CompilerServices;

namespace Volund.Control
{
    // Single, callback-safe source of truth for the nil/positive/capped aspects and the legacy exact/diversion branches.
    internal static class HealAdmission
    {
        /// <summary>
        /// AllowDiversion measures against the unscaled request; other modes use the scaled amount.
        /// </summary>
        internal static float BeforeDiversion(HealScaling mode, float request, float scaled) =>
            mode == HealScaling.AllowDiversion ? request : scaled;
        /// <summary>
        /// AllowDiversion caps the request at what remains, Exact takes the request as is, and any
        /// other mode takes the remaining amount.
        /// </summary>
        internal static float Amount(HealScaling mode, float request, float remaining) => mode switch {
            HealScaling.AllowDiversion => Math.Min(request, remaining), HealScaling.Exact => request, _ => remaining };
        // Unscaled aspects never query payment; returned fact is measured after retirement and skull drops.
        internal static float Admit(float before, float max, float amount, ConsumerFunc<float, Source, bool> payment,
            Source cause, CallbackGuard guard, Func<object, bool> valid, object subject, Action<string> warn)
        {
            // Headroom up to max; e.g. before 80, max 100 and amount 30 give 20. At or above max
            // the result is not positive and nothing is admitted; NaN also fails the check below.
            float actual = Math.Min(max, before + amount) - before;
            if (!(actual > 0f) || float.IsInfinity(actual)) return 0f;
            // Without a payment callback the headroom is admitted as is.
            if (payment == null) return actual;
            // If the call reports false, the heal is admitted only when its result was true,
            // shutdown is pending and the subject is still valid.
            if (!payment.Call(guard, actual, cause, valid, subject, out bool required, out string failure))
                return required && guard.ShutdownPending && valid(subject) ? actual : 0f;
            // A reported failure is warned with its source, yet the payment's result still decides
            // admission.
            if (failure != null) warn(cause + ": " + failure);
            return required ? actual : 0f;
        }
    }

    // Ranked scaled-total resolution. The composite identifies its native anchor only after a loss descendant.
    internal static class HealthAnchors
    {
        /// <summary>
        /// Returns the index i with callsTotal(i) and storesLoss(i + 1), or -1 when there is none
        /// or more than one; e.g. matches at 1 and 3 give -1.
        /// </summary>
        internal static int ScaledTotal(int count, Func<int, bool> callsTotal, Func<int, bool> storesLoss)
        {
            int result = -1;
            for (int index = 0; index + 1 < count; index++) if (callsTotal(index) && storesLoss(index + 1))
            { if (result >= 0) return -1; result = index; }
            return result;
        }
    }

    // Replaceable lower bounds keyed by victim and weakly rooted by its runtime contract.
    internal sealed class HealthFloors
    {
        /// <summary>
        /// Dispose runs on the guard's deferred path, removing the floor and refreshing the caches
        /// once idle.
        /// </summary>
        private sealed class Floor : IDisposable
        {
            internal HealthFloors Owner;
            internal Source Source;
            internal ConsumerFunc<object, float, bool> Applies;
            internal float Minimum;
            internal bool Disposed;
            /// <summary>
            /// Cached predicate answers per victim, weakly keyed so victims can still be collected.
            /// </summary>
            internal readonly ConditionalWeakTable<object, Answer> Answers = new ConditionalWeakTable<object, Answer>();
            public void Dispose() => Owner.guard.Defer(() => { Disposed = true; if (Owner.entries.Remove(this)) Owner.guard.WhenIdle(Owner.Refresh); });
        }
        /// <summary>
        /// Selected is the cached decision, Failures counts predicate failures, Warned limits
        /// warnings to one, and RetryQueued keeps at most one retry queued.
        /// </summary>
        private sealed class Answer { internal bool Selected; internal int Failures; internal bool Warned; internal bool RetryQueued; }
        private sealed class Subject { internal Func<object, bool> Live; }
        private readonly CallbackGuard guard; private readonly Action<string> warn;
        private readonly RankedSet<Floor> entries = new RankedSet<Floor>();
        /// <summary>
        /// Failed evaluations awaiting retry, holding victims weakly.
        /// </summary>
        private readonly System.Collections.Generic.Queue<(Floor Floor, WeakReference<object> Victim)> retries = new System.Collections.Generic.Queue<(Floor, WeakReference<object>)>();
        /// <summary>
        /// Remembered victims with their liveness checks; Clear replaces the table rather than
        /// emptying it.
        /// </summary>
        private ConditionalWeakTable<object, Subject> subjects = new ConditionalWeakTable<object, Subject>();
        private bool selecting;
        /// <summary>
        /// True while floors exist or a registration is evaluating.
        /// </summary>
        internal bool Tracking => Any || selecting;
        internal HealthFloors(CallbackGuard guard, Action<string> warn) { this.guard = guard; this.warn = warn; }

        internal IDisposable Add(Source owner, Predicate<object> applies, float minimum, Func<HealthFloors, bool> rememberLoaded = null)
        {
            // Validation throws at once; the rest waits for an idle guard, and the returned handle
            // can be disposed before registration runs.
            if (!owner.IsValid) throw new ArgumentException("A floor needs a source.", nameof(owner));
            if (!(minimum > 0f) || float.IsInfinity(minimum)) throw new ArgumentOutOfRangeException(nameof(minimum));
            Floor floor = new Floor { Owner = this, Source = owner, Applies = ConsumerFunc<object, float, bool>.ForFloor(applies), Minimum = minimum };
            guard.WhenIdle(() => { if (floor.Disposed) return;
                // A second floor from the same source is warned about and dropped.
                if (System.Linq.Enumerable.Any(entries.Snapshot, e => e.Source.SameKey(owner))) { warn("Duplicate health floor " + owner); return; }
                // rememberLoaded can veto the registration. Existing floors are refreshed and the
                // new floor is evaluated for every remembered victim before it is added, so
                // Minimum finds cached answers.
                selecting = true; try { if (rememberLoaded != null && !rememberLoaded(this)) return; Refresh();
                    foreach (var pair in System.Linq.Enumerable.ToArray(subjects)) Evaluate(floor, pair.Key, pair.Value.Live, true);
                    // Not added if disposed during evaluation or while shutdown is pending.
                    if (!floor.Disposed && !guard.ShutdownPending) entries.Add(owner, floor);
                } finally { selecting = false; } });
            return floor;
        }

        // Only idle, never-unloaded subjects are made current in L3 due to a newly loaded floor.
        private void Refresh() { foreach (var pair in System.Linq.Enumerable.ToArray(subjects)) foreach (var entry in entries.Snapshot) Evaluate(entry.Value, pair.Key, pair.Value.Live, true); }

        internal void Observe(object victim, Func<object, bool> live)
        {
            Remember(victim, live);
            // Warms the caches once idle, only if the victim is still live.
            guard.WhenIdle(() => { if (live(victim)) Minimum(victim, live); });
        }

        /// <summary>
        /// The latest liveness check replaces any earlier one.
        /// </summary>
        internal void Remember(object victim, Func<object, bool> live) => subjects.GetOrCreateValue(victim).Live = live;

        // Earliest declared accepted, unfailed floor wins. L3 callbacks only use existing correct cache.
        private bool Evaluate(Floor floor, object victim, Func<object, bool> live, bool refresh)
        {
            if (floor.Disposed || !live(victim)) return false; bool existing = floor.Answers.TryGetValue(victim, out Answer answer);
            // Inside a callback no predicate runs: a cached answer is used and an uncached victim
            // counts as selected.
            if (guard.InCallback) return !existing || answer.Selected;
            // A cached answer stands after three failures, or after a success unless refreshing.
            if (existing && (answer.Failures >= 3 || (answer.Failures == 0 && !refresh))) return answer.Selected;
            if (!existing) answer = floor.Answers.GetOrCreateValue(victim);
            // A new answer is selected while its predicate runs; a call that does not complete
            // restores the earlier value.
            bool previous = answer.Selected; if (!existing) answer.Selected = true;
            if (!floor.Applies.Call(guard, victim, 0f, live, victim, out bool result, out string failure))
            { answer.Selected = previous; return false; }
            // Success stores the predicate result and clears failures.
            if (failure == null) { answer.Selected = result; answer.Failures = 0; }
            else { answer.Failures++; answer.Selected = true;
                if (!answer.Warned) { answer.Warned = true; warn(floor.Source + ": " + failure); }
                if (answer.Failures < 3 && !answer.RetryQueued) { answer.RetryQueued = true; retries.Enqueue((floor, new WeakReference<object>(victim))); }
            }
            // A floor disposed during the call no longer applies.
            return !floor.Disposed && answer.Selected;
        }

        // Accepted answers were cached by the queued registration/retry work; these live
        // probes use that exact victim contract and never call on the main loop.
        internal float Minimum(object victim, Func<object, bool> live)
        {
            // No floors or a pending shutdown means no floor.
            if (!Any || guard.ShutdownPending) return 0f;
            // Outside callbacks an unseen victim is remembered for later refreshes.
            if (!guard.InCallback && !subjects.TryGetValue(victim, out _)) subjects.GetOrCreateValue(victim).Live = live;
            float minimum = 0f; RankedSet<Floor>.Entry[] observed = entries.Snapshot;
            // The highest selected minimum wins; e.g. selected floors of 10 and 25 give 25.
            foreach (var entry in observed) if (Evaluate(entry.Value, victim, live, false))
                minimum = Math.Max(minimum, entry.Value.Minimum);
            // A one-shot retirement may advance while an off-thread predicate is executing. The published
            // result must be the current floor set at its END or minimum and armor accounting diverge for this
            // one health check. Equal snapshots prevent repeated predicate execution/cache writes in steady state.
            if (guard.ShutdownPending || !live(victim)) return 0f;
            // A different snapshot means floors changed meanwhile, so the result is rebuilt from
            // cached answers of the current set without running predicates.
            if (!ReferenceEquals(observed, entries.Snapshot)) { minimum = 0f;
                foreach (var entry in entries.Snapshot) if (entry.Value.Answers.TryGetValue(victim, out Answer latest) && latest.Selected)
                    minimum = Math.Max(minimum, entry.Value.Minimum); }
            return minimum;
        }

        internal bool Any => entries.Count != 0;

        // Footer work for ten armor-residency second-touch batches; not a new tick loop.
        internal void RetryPending()
        {
            if (guard.InCallback || guard.ShutdownPending) return;
            // Handles at most the entries queued at the start; retries queued meanwhile wait for
            // the next call.
            for (int i = retries.Count; i > 0 && retries.Count > 0; i--)
            {
                var retry = retries.Dequeue();
                // Retries only an undisposed floor whose victim is still in memory and cached, and
                // only for a remembered victim with failures.
                if (!retry.Floor.Disposed && retry.Victim.TryGetTarget(out object victim) &&
                    retry.Floor.Answers.TryGetValue(victim, out Answer answer))
                { answer.RetryQueued = false; if (answer.Failures > 0 && subjects.TryGetValue(victim, out Subject subject)) Evaluate(retry.Floor, victim, subject.Live, false); }
            }
        }
        /// <summary>
        /// Drops floors, retries and remembered victims; answer caches stay with their floor
        /// objects.
        /// </summary>
        internal void Clear() { entries.Clear(); retries.Clear(); subjects = new ConditionalWeakTable<object, Subject>(); }
    }
}
