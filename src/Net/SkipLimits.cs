/*
 * Collects per-source callbacks that cap how far one sleep may advance time, and applies them when
 * a skip is requested. Adding, evaluating and removing limits all run as CallbackGuard deferred
 * work. Request hands the bounded target to commit from inside that deferred call.
 */
using System;
using System.Collections.Generic;
using Volund.Control;

namespace Volund.Net
{
    // Bounds one skip by everything that must observe wall time, measured on the earliest. A report whose latest is
    // NaN or infinite is never exposed.
    internal sealed class SkipLimits
    {
        private readonly CallbackGuard guard;
        private readonly Action<string> warn;
        /// <summary>
        /// Holds one Limit per source; a duplicate source is warned about, not replaced.
        /// </summary>
        private readonly RankedSet<Limit> limits = new RankedSet<Limit>();

        internal SkipLimits(CallbackGuard guard, Action<string> warn)
        {
            this.guard = guard;
            this.warn = warn;
        }

        internal void Clear()
        {
            limits.Clear();
        }

        internal IDisposable Add(Source owner, Func<double, double?> latest)
        {
            if (!owner.IsValid) { throw new ArgumentException("A skip limit needs a source.", nameof(owner)); }
            Limit limit = new Limit(this, latest);
            // Registration is deferred, so the returned Limit may not be in the set yet when Add
            // returns.
            guard.DeferRegistration(() => { if (!limits.Add(owner, limit)) { warn("Duplicate sleep limit " + owner); } }, null);
            return limit;
        }

        internal void Request(double now, double target, Action<double> commit)
        {
            // commit runs later, inside deferred work, not before Request returns.
            guard.Defer(() => commit(Apply(now, target)));
        }

        private double Refused(double target)
        {
            warn("Sleep limit could not be applied during shutdown.");
            return target;
        }

        /// <summary>
        /// Each limit can only lower the target, never below now. With now 100 and target 500,
        /// limits of 300 and 50 give 300, then max(100, 50) = 100. A null answer changes nothing. A
        /// failed call or pending shutdown commits the unbounded target.
        /// </summary>
        private double Apply(double now, double target)
        {
            if (guard.ShutdownPending) { return Refused(target); }
            double allowed = target;
            foreach (RankedSet<Limit>.Entry entry in limits.Snapshot)
            {
                if (!entry.Value.Callback.Call(guard, now, out double? allow, out string violation)) { return Refused(target); }
                // A limit that reports a violation is disposed and skipped; its removal is
                // deferred like any other.
                if (violation != null) { entry.Value.Dispose(); warn($"Removed sleep limit {entry.Source}: {violation}"); continue; }
                if (allow.HasValue && !double.IsNaN(allow.Value) && !double.IsInfinity(allow.Value)) { allowed = Math.Min(allowed, Math.Max(now, allow.Value)); }
            }
            return allowed;
        }

        private sealed class Limit : IDisposable
        {
            private readonly SkipLimits owner;
            internal readonly ConsumerFunc<double, double?> Callback;

            internal Limit(SkipLimits owner, Func<double, double?> callback)
            {
                this.owner = owner;
                Callback = new ConsumerFunc<double, double?>(callback);
            }

            public void Dispose()
            {
                owner.guard.Defer(() => owner.limits.Remove(this));
            }
        }
    }
}
