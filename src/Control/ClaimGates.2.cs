using System;

namespace Volund.Control
{
    /// <summary>
    /// Row-state storage for motion claim gates.
    ///
    /// <para>Gates are kept in the rank order of their owners; <see cref="Veto"/> asks the ones for a
    /// subject in that order and stops at the first veto.</para></summary>
    internal sealed class ClaimGates
    {
        private readonly Action<string> _warn;
        private readonly CallbackGuard _guard;

        internal ClaimGates(Action<string> warn, CallbackGuard guard = null)
        {
            _warn = warn ?? (_ => { });
            // Without the shared guard, these gates keep their own depth and never see the shared
            // shutdown.
            _guard = guard ?? new CallbackGuard(_warn);
        }

        /// <summary>
        /// Replaced, never edited in place: Veto and RemoveWhere walk the array they read,
        /// untouched by removals in between.
        /// </summary>
        private Gate[] _gates = Array.Empty<Gate>();

        internal int Count => _gates.Length;
        internal Gate Add(Source owner, object subject, Source[] appliesTo, Func<object, Source, string> check)
        {
            var gate = Create(owner, subject, appliesTo, check == null ? null : new ConsumerFunc<object, Source, string>(check));
            Insert(gate);
            return gate;
        }

        internal static Gate Create(Source owner, object subject, Source[] appliesTo, ConsumerFunc<object, Source, string> check)
        {
            if (!owner.IsValid) throw new ArgumentException("invalid source", nameof(owner));
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            if (check == null) throw new ArgumentNullException(nameof(check));
            return new Gate { Owner = owner, Subject = subject,
                AppliesTo = appliesTo ?? Array.Empty<Source>(), Check = check };
        }

        internal void Insert(Gate gate)
        {
            if (gate.Removed) return;
            Source owner = gate.Owner;
            Gate[] v = _gates, next = new Gate[v.Length + 1];
            int n = 0;
            while (n < v.Length && Source.CompareRank(v[n].Owner, owner) <= 0) n++;
            Array.Copy(v, 0, next, 0, n);
            next[n] = gate;
            Array.Copy(v, n, next, n + 1, v.Length - n);
            _gates = next;
        }

        internal bool Remove(Gate gate)
        {
            if (gate == null) return false;
            // Flagged first so a gate whose deferred Insert hasn't run yet is never added.
            gate.Removed = true;
            Gate[] v = _gates;
            int i = Array.IndexOf(v, gate);
            if (i < 0) return false;
            Gate[] next = new Gate[v.Length - 1];
            Array.Copy(v, 0, next, 0, i);
            Array.Copy(v, i + 1, next, i, v.Length - i - 1);
            _gates = next;
            return true;
        }

        internal int RemoveWhere(Func<object, bool> gone)
        {
            int removed = 0;
            foreach (Gate g in _gates)
                if (!g.Removed && gone(g.Subject) && Remove(g)) removed++;
            return removed;
        }

        internal void Clear()
        {
            foreach (Gate g in _gates) g.Removed = true;
            _gates = Array.Empty<Gate>();
        }

        /// <summary>
        /// Asks the claim gates of a subject. <c>reason</c> is the veto reason; a gate that throws
        /// vetoes this time and is removed.
        /// <para><paramref name="decide"/> is called after each consumer notification; a <c>false</c>
        /// result stops the round (<see cref="CallbackGuard.Decide"/>).</para>
        /// </summary>
        internal GateVerdict Veto<TState>(object subject, Source claimant,
            Func<TState, bool> decide, TState state, out string reason)
        {
            reason = null; // default-to-allow
            foreach (Gate g in _gates)
            {
                // Subjects are matched by reference.
                if (g.Removed || g.Subject != subject || !Applies(g, claimant)) continue;
                // Call returns the guard's go-on answer; the gate's own verdict is consumerReason.
                bool vetoed = g.Check.Call(_guard, subject, claimant, decide, state,
                    out string consumerReason, out string error);
                if (error != null)
                {
                    consumerReason = $"{g.Owner} gate failed ({error})";
                    _warn($"Volund motion: the gate of {g.Owner} threw {error}; refused this time and removed.");
                    Remove(g);
                }
                // A reason is kept even when the round stops at this gate.
                if (consumerReason != null) reason = consumerReason;
                // A stopped round wins over a veto from this same gate.
                if (!vetoed) return GateVerdict.Stopped;
                // The first non-null reason ends the asking; null passes on to the next gate.
                if (consumerReason != null) return GateVerdict.Vetoed;
            }
            return GateVerdict.Allowed;
        }
        /// <summary>
        /// No list: the gate answers for every claimant; otherwise only for the listed ones.
        /// </summary>
        private static bool Applies(Gate g, Source claimant)
        {
            Source[] list = g.AppliesTo;
            if (list.Length == 0) return true;
            for (int i = 0; i < list.Length; i++)
                if (list[i].SameKey(claimant)) return true;
            return false;
        }
        internal sealed class Gate
        {
            internal Source Owner;
            internal object Subject;
            internal Source[] AppliesTo;
            /// <summary>Returns the veto reason while the claim is refused; <c>null</c> while it is allowed.</summary>
            internal ConsumerFunc<object, Source, string> Check;
            internal bool Removed;
        }
    }
}
