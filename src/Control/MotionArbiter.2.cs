using System;

namespace Volund.Control
{
    /// <summary>The outcome of a motion start.</summary>
    internal enum Admission
    { Admitted, Invalid, Closed, Duplicate, Outranked, PaymentRefused, Busy, Vetoed, Blocked }

    /// <summary>
    /// Admission and ownership of the player's motion.
    /// The arbiter starts no motion work; it owns the lease state and says how each lease ended, and the
    /// caller's Ended callback stops its own runner and releases its effects.
    /// </summary>
    internal sealed class LeaseCore
    {
        /// <summary>
        /// A null callback stays null, and Finish then skips the end notification.
        /// </summary>
        internal LeaseCore(object subject, Source source, Action<MotionEnd> ended)
        { Subject = subject; Source = source; Ended = ended == null ? null : new ConsumerAction<MotionEnd>(ended); }
        internal object Subject { get; }
        internal Source Source { get; }
        internal ConsumerAction<MotionEnd> Ended { get; }
        internal object Payload { get; set; }
        internal bool IsActive { get; set; }
        internal MotionEnd? EndReason { get; set; }
        internal string EndDetail { get; set; }
    }

    internal sealed class MotionArbiter
    {
        internal CallbackGuard Guard { get; }
        internal ClaimGates Gates { get; }

        /// <summary>The preallocated verification predicate handed to the claim gates; one instance, no heap delegate per call.</summary>
        internal Func<LeaseCore, bool> Decision { get; }
        private readonly TeardownHandler _teardown;
        private readonly Action<string> _warn;
        private bool _closed;

        /// <summary>
        /// The default warn does nothing, so later calls need no null check.
        /// </summary>
        internal MotionArbiter(TeardownHandler teardown, Action<string> warn, CallbackGuard guard = null)
        { _teardown = teardown; _warn = warn ?? delegate { }; Guard = guard ?? new CallbackGuard(_warn);
          Gates = new ClaimGates(_warn, Guard);
          // Bound once here, so each gate check reuses the same delegate.
          Decision = Verify; }

        /// <summary>Why the last start was refused, when the admission check or a gate said; null otherwise.</summary>
        internal string LastRefusal { get; private set; }

        internal LeaseCore Active { get; private set; }
        private bool _admitting;
        private object _admitSubject;
        private Source _admitSource;

        /// <summary>True while a start is being admitted or a callback runs; a second start is then refused as Busy.</summary>
        internal bool Admitting => _admitting || Guard.InCallback;
        internal Func<object, MotionEnd?> Authority { get; set; }

        /// <summary>Checked at every admission; a non-null result refuses the start as Blocked.</summary>
        internal Func<object, string> AdmissionCheck { get; set; }

        internal bool Closed => _closed || Guard.ShutdownPending;
        internal void Close() => _closed = true;
        internal void Reopen() { _closed = false; Guard.Reopen(); }

        /// <summary>The decision and the install of a new lease.</summary>
        internal Admission TryStart(object subject, Source source, Action<MotionEnd> ended, Func<bool> tryPay, out LeaseCore lease) =>
            TryStart(subject, source, ended, tryPay, null, null, out lease);

        internal Admission TryStart(object subject, Source source, Action<MotionEnd> ended, Func<bool> tryPay,
            Action<LeaseCore> prepare, Action<LeaseCore> install, out LeaseCore lease)
        {
            lease = null;
            // Bad arguments are reported before Closed or Busy.
            if (subject == null || !source.IsValid) return Admission.Invalid;
            if (Closed) return Admission.Closed;
            // This refuses a start made from inside another admission or from a callback.
            if (Admitting) return Admission.Busy;
            _admitting = true;
            try { return Admit(subject, source, ended, tryPay == null ? null : new ConsumerFunc<bool>(tryPay),
                prepare, install, out lease); }
            finally { _admitting = false; _admitSubject = null; }
        }
        /// <summary>
        /// If a fresh decision would admit, the stop still stands and is reported as Invalid.
        /// </summary>
        private Admission WhyStopped(object subject, Source source)
        {
            Admission why = Decide(subject, source);
            if (why != Admission.Admitted) return why;
            return Admission.Invalid;
        }

        internal MotionEnd? LastAuthority { get; private set; }

        /// <summary>
        /// Order: closed, admission check, rank, authority. LastRefusal is cleared first so an
        /// earlier reason is not reported; LastAuthority is refreshed only when the rank admits.
        /// </summary>
        private Admission Decide(object subject, Source source)
        {
            LastRefusal = null;
            if (Closed) return Admission.Closed;
            LastRefusal = AdmissionCheck?.Invoke(subject);
            if (LastRefusal != null) return Admission.Blocked;
            Admission why = RankAgainst(Active, source);
            if (why != Admission.Admitted) return why;
            LastAuthority = Authority?.Invoke(subject);
            // Invalid also covers an authority refusal; LastAuthority keeps which one.
            if (LastAuthority != null) return Admission.Invalid;
            return Admission.Admitted;
        }

        /// <summary>
        /// A static lambda that takes the arbiter as state captures nothing, so no closure is
        /// allocated per call.
        /// </summary>
        private static readonly Func<MotionArbiter, bool> s_redecide = a =>
            a.Decide(a._admitSubject, a._admitSource) == Admission.Admitted;

        private Admission Admit(object subject, Source source, Action<MotionEnd> ended, ConsumerFunc<bool> pay,
            Action<LeaseCore> prepare, Action<LeaseCore> install, out LeaseCore lease)
        {
            lease = null;
            // A blocked start returns here, before the other subject's lease is touched.
            LastRefusal = AdmissionCheck?.Invoke(subject);
            if (LastRefusal != null) return Admission.Blocked;
            LeaseCore previousActive = Active;
            // That lease ends even if this start is refused further down.
            if (previousActive != null && !ReferenceEquals(previousActive.Subject, subject))
                End(previousActive, MotionEnd.OwnershipLost);
            Admission why = Decide(subject, source);
            if (why != Admission.Admitted) return why;
            // Kept for s_redecide while gates and payment run.
            _admitSubject = subject;
            _admitSource = source;
            // The claim gates: a veto refuses the start before any payment or install.
            switch (Gates.Veto(subject, source, s_redecide, this, out string gateRefusal))
            {
                case GateVerdict.Vetoed:
                    LastRefusal = gateRefusal;
                    return Admission.Vetoed;
                case GateVerdict.Stopped:
                    return WhyStopped(subject, source);
            }
            // The candidate is not active yet; prepare sees it before payment.
            var candidate = new LeaseCore(subject, source, ended);
            prepare?.Invoke(candidate);
            bool accepted = true;
            bool stillAdmitted = true;
            if (pay != null)
            {
                // The payment runs under the guard and reports whether the start is still admitted afterwards.
                stillAdmitted = pay.Call(Guard, s_redecide, this, out accepted, out string faulted);
                if (faulted != null)
                {
                    _warn($"Volund motion: the payment callback of {source} threw {faulted}; treated as refused.");
                    accepted = false;
                }
            }
            // A refused payment leaves the candidate uninstalled and lease null.
            if (!accepted) return Admission.PaymentRefused;
            // Decided while Active is still the previous lease, so the rank is checked against it.
            Admission couldInstall = stillAdmitted ? Admission.Admitted : WhyStopped(subject, source);

            lease = candidate;
            lease.IsActive = true;
            // Read again here because gate and payment callbacks may have changed Active.
            LeaseCore previous = Active;
            Active = lease;
            if (!stillAdmitted)
            {
                // A paid start that lost its admission during payment is installed and ended at once, with the reason it lost.
                string refusal = LastRefusal;
                // The authority is asked again; if it now answers null, the lease ends as Blocked.
                if (couldInstall == Admission.Invalid)
                    End(lease, Authority?.Invoke(subject) ?? MotionEnd.Blocked);
                else if (couldInstall == Admission.Closed)
                    End(lease, MotionEnd.Faulted, "Volund is unloading");
                else
                    End(lease, MotionEnd.Blocked, refusal);
            }
            else
            {
                try
                {
                    install?.Invoke(lease);
                }
                catch (Exception e)
                {
                    _warn($"Volund motion: installing the lease of {source} threw {e.GetType().Name}: {e.Message}; it ends (Faulted).");
                    End(lease, MotionEnd.Faulted);
                }
            }
            // Admitted is returned even when the new lease already ended; callers check
            // lease.IsActive. The previous lease gets a successor only if the new one survived.
            if (previous != null && previous.IsActive && !ReferenceEquals(previous, lease))
            {
                Finish(previous, MotionEnd.Preempted, lease.IsActive ? lease : null);
                if (lease.IsActive) Verify(lease);   // the teardown above ran callbacks; check the authority again.
            }
            return Admission.Admitted;
        }

        private static Admission RankAgainst(LeaseCore current, Source source)
        {
            if (current == null) return Admission.Admitted;
            if (current.Source.SameKey(source)) return Admission.Duplicate;
            // A source comparing above the active one is refused; an equal comparison admits and
            // preempts.
            if (Source.CompareRank(source, current.Source) > 0) return Admission.Outranked;
            return Admission.Admitted;
        }

        internal bool End(LeaseCore lease, MotionEnd reason, string detail = null)
        {
            // Ending twice returns false, so the first reason is the one recorded.
            if (lease == null || !lease.IsActive) return false;
            lease.EndDetail = detail;
            // Active is cleared only when it is this lease.
            if (ReferenceEquals(Active, lease)) Active = null;
            Finish(lease, reason, null);
            return true;
        }

        /// <summary>
        /// The claim gates' check before a player frame. A veto ends the lease through <see cref="End"/> as Blocked.
        /// </summary>
        internal bool CheckGates(LeaseCore lease)
        {
            if (lease == null || !lease.IsActive) return false;
            if (Gates.Count == 0) return true;
            switch (Gates.Veto(lease.Subject, lease.Source, Decision, lease, out string reason))
            {
                case GateVerdict.Allowed: return true;
                case GateVerdict.Vetoed: End(lease, MotionEnd.Blocked, reason); return false;
                // Stopped neither allows the frame nor ends the lease.
                default: return false;
            }

        }

        /// <summary>
        /// Before every player frame: a lost authority, or an unloading arbiter, ends the lease before that frame.
        /// </summary>
        internal bool Verify(LeaseCore lease)
        {
            // Only the current Active lease verifies; an ended or replaced one fails.
            if (lease == null || !lease.IsActive || !ReferenceEquals(Active, lease)) return false;
            bool closing = Closed;
            // While closing, the authority is not asked.
            MotionEnd? authority = closing ? MotionEnd.Faulted : Authority?.Invoke(lease.Subject);
            if (authority == null) return true;
            End(lease, authority.Value, closing ? "Volund is unloading" : null);
            return false;
        }

        /// <summary>
        /// Measures only a verified lease, and never from inside a callback.
        /// </summary>
        internal bool TryMeasure(LeaseCore lease, Func<LeaseCore, bool> measure)
        {
            // Checked before Verify, so the authority is never asked from inside a callback.
            if (lease == null || !lease.IsActive || Guard.InCallback) return false;
            if (!Verify(lease)) return false;
            return measure(lease);
        }

        internal void StepFaulted(LeaseCore lease, string error)
        {
            _warn($"Volund motion: the step of {lease.Source} threw {error}; its lease ends (Faulted) and the game moves the player again.");
            End(lease, MotionEnd.Faulted);
        }

        private void Finish(LeaseCore lease, MotionEnd reason, LeaseCore successor)
        {
            // Marked inactive first, so End calls made during teardown or notification return
            // false.
            lease.IsActive = false;
            lease.EndReason = reason;
            // A throwing teardown is caught so the Ended notification still runs.
            try { _teardown?.Invoke(lease, reason, successor); }
            catch (Exception e) { _warn($"Volund motion: teardown after {reason} for {lease.Source} threw {e.GetType().Name}: {e.Message}"); }
            if (lease.Ended == null) return;
            lease.Ended.Notify(Guard, reason, out string faulted);
            if (faulted != null) _warn($"Volund motion: the end notification of {lease.Source} ({reason}) threw {faulted}");
        }

        internal delegate void TeardownHandler(LeaseCore lease, MotionEnd reason, LeaseCore successor);
    }
}
