/*
 * Arbitrates which single claim, a LeaseCore, moves the player at any moment. TryStart refuses
 * re-entry and hands off to Admit. Admit consults the admission check, ranks the claim against the
 * active lease, runs the gates and takes payment. It then installs the candidate as Active and
 * finishes the displaced lease as Preempted. Afterwards CheckGates, Verify and TryMeasure
 * revalidate the active lease, while End and StepFaulted both go through Finish, which runs the
 * teardown handler and then the lease's end notification.
 */
using System;
using System.Collections.Generic;
using Volund.Contracts;

namespace Volund.Control
{
    internal static class StartOutcome
    {
        /// <summary>
        /// Invalid is refined by the authority verdict: OwnershipLost or WorldLeft become
        /// WorldUnavailable, Blocked stays Blocked, and anything else, null included, stays
        /// Invalid. An unlisted Admission value throws.
        /// </summary>
        internal static Refusal Reason(this Admission decision, MotionEnd? authority)
        {
            switch (decision)
            {
                case Admission.Vetoed: return Refusal.Vetoed;
                case Admission.Blocked: return Refusal.Blocked;
                case Admission.Closed: return Refusal.Closed;
                case Admission.Duplicate: return Refusal.AlreadyOwned;
                case Admission.Outranked: return Refusal.OutrankedNow;
                case Admission.PaymentRefused: return Refusal.PaymentRefused;
                case Admission.Busy: return Refusal.Busy;
                case Admission.Invalid:
                    if (authority == MotionEnd.OwnershipLost || authority == MotionEnd.WorldLeft) return Refusal.WorldUnavailable;
                    if (authority == MotionEnd.Blocked) return Refusal.Blocked;
                    return Refusal.Invalid;
                default: throw new ArgumentOutOfRangeException("decision");
            }
        }
    }

    /// <summary>
    /// One claim's record. A fresh one is built for each admission that reaches payment, and the
    /// arbiter sets IsActive, EndReason and EndDetail on it.
    /// </summary>
    internal sealed class LeaseCore
    {
        internal LeaseCore(object subject, Source source, Action<MotionEnd> ended)
        {
            Subject = subject;
            Source = source;
            // A null callback leaves Ended null, which Finish treats as nothing to notify.
            Ended = ended == null ? null : new ConsumerAction<MotionEnd>(ended);
        }
        internal object Subject { get; private set; }
        internal Source Source { get; private set; }
        internal ConsumerAction<MotionEnd> Ended { get; private set; }
        // The rule's own per-lease state; the core never reads it.
        internal object Payload { get; set; }
        internal bool IsActive { get; set; }
        internal MotionEnd? EndReason { get; set; }
        internal string EndDetail { get; set; }
    }

    internal sealed class MotionArbiter
    {
        // Revokes an ended lease's side effects. Runs after the outcome,
        // when the successor has installed, so the same instant can charge
        // both leases in handoff order; a throwing handler is contained.
        internal delegate void TeardownHandler(LeaseCore lease, MotionEnd reason, LeaseCore successor);

        /// <summary>
        /// A static delegate, so re-deciding needs no per-call closure. It reads the subject and
        /// source that Admit stores in fields just before running the gates and the payment.
        /// </summary>
        private static readonly Func<MotionArbiter, bool> s_redecide =
            arbiter => arbiter.Decide(arbiter._admitSubject, arbiter._admitSource) == Admission.Admitted;

        private readonly TeardownHandler _teardown;
        private readonly Action<string> _warn;
        private bool _closed;
        private bool _admitting;
        // The subject and source of the admission in progress (gate decision).
        private object _admitSubject;
        private Source _admitSource;

        internal MotionArbiter(TeardownHandler teardown, Action<string> warn, CallbackGuard guard = null)
        {
            _teardown = teardown;
            // A null warn sink becomes a no-op, so no later _warn call needs a null check.
            _warn = warn ?? delegate { };
            Guard = guard ?? new CallbackGuard(_warn);
            Gates = new ClaimGates(_warn, Guard);
            Decision = Verify;
        }

        internal CallbackGuard Guard { get; private set; }
        internal ClaimGates Gates { get; private set; }
        // Bound once: the same instance lets gates coalesce re-decisions.
        internal Func<LeaseCore, bool> Decision { get; private set; }
        // Why the most recent refusal was a refusal — set by re-evaluation
        // paths too, so teardown bridges can explain a self-ended lease.
        internal string LastRefusal { get; private set; }
        internal LeaseCore Active { get; private set; }
        // True while a player-chosen admission is evaluating: a move
        // command issued from inside a callback refuses (Busy) instead of
        // finding the active lease and ending it from under that callback.
        internal bool Admitting { get { return _admitting || Guard.InCallback; } }
        internal Func<object, MotionEnd?> Authority { get; set; }
        internal Func<object, string> AdmissionCheck { get; set; }
        /// <summary>
        /// A shutdown pending on the guard counts as closed even if Close was never called. Reopen
        /// clears both.
        /// </summary>
        internal bool Closed { get { return _closed || Guard.ShutdownPending; } }
        internal void Close() { _closed = true; }
        internal void Reopen() { _closed = false; Guard.Reopen(); }

        internal Admission TryStart(object subject, Source source, Action<MotionEnd> ended, Func<bool> tryPay, out LeaseCore lease)
        {
            // Starts a claim with no prepare or install step.
            return TryStart(subject, source, ended, tryPay, null, null, out lease);
        }

        // Preparation runs inside the outcome slot after every callback and
        // before installation. Its parent may therefore preserve an
        // unmanaged publication without naming Motion core types.
        internal Admission TryStart(object subject, Source source, Action<MotionEnd> ended,
                                    Func<bool> tryPay, Action<LeaseCore> prepare,
                                    Action<LeaseCore> install, out LeaseCore lease)
        {
            lease = null;
            if (subject == null || !source.IsValid) return Admission.Invalid;
            if (Closed) return Admission.Closed;
            // A move command issued from inside a motion callback is
            // refused before the non-negligible work below; the player
            // retries once the admission in progress has resolved.
            if (Admitting) return Admission.Busy;
            _admitting = true;
            try
            {
                return Admit(subject, source, ended, tryPay == null ? null : new ConsumerFunc<bool>(tryPay), prepare, install, out lease);
            }
            finally
            {
                // Cleared in finally, so a throw from Admit does not leave every later start
                // refused as Busy.
                _admitting = false;
                _admitSubject = null;
            }
        }

        // Admit or refuse a claim right now; the AdmissionCheck consults
        // the mods, so a started lease re-checks it where allocation-free.
        private Admission WhyStopped(object subject, Source source)
        {
            // Maps a re-decision to a stopping reason. A re-decision that admits is still reported
            // as Invalid, so this never returns Admitted.
            Admission answer = Decide(subject, source);
            return answer == Admission.Admitted ? Admission.Invalid : answer;
        }

        // The most recent authority verdict, for callers that must tell
        // who stops a motion apart (a clean landing against a fault); null
        // while the subject stays acceptable.
        internal MotionEnd? LastAuthority { get; private set; }

        private Admission Decide(object subject, Source source)
        {
            // The order is Closed, then the admission check, then ranking, then authority.
            // LastAuthority is written only once ranking admits; otherwise it keeps its earlier
            // verdict.
            LastRefusal = null;
            if (Closed) return Admission.Closed;
            LastRefusal = AdmissionCheck == null ? null : AdmissionCheck(subject);
            if (LastRefusal != null) return Admission.Blocked;
            Admission rank = RankAgainst(Active, source);
            if (rank != Admission.Admitted) return rank;
            LastAuthority = Authority == null ? (MotionEnd?)null : Authority(subject);
            // Any non-null authority verdict refuses the claim as Invalid, and StartOutcome reads
            // that verdict to choose the refusal.
            return LastAuthority == null ? Admission.Admitted : Admission.Invalid;
        }

        private Admission Admit(object subject, Source source, Action<MotionEnd> ended,
                                ConsumerFunc<bool> pay, Action<LeaseCore> prepare,
                                Action<LeaseCore> install, out LeaseCore lease)
        {
            lease = null;
            // Every refusal, gates included, reports into LastRefusal.
            LastRefusal = AdmissionCheck == null ? null : AdmissionCheck(subject);
            if (LastRefusal != null) return Admission.Blocked;
            // An authority change for the same subject is the game
            // replacing that object; anyone else outranked it by tick.
            LeaseCore current = Active;
            // A lease for a different subject ends as OwnershipLost before ranking, so the new
            // claim ranks against no holder. A lease for the same subject stays and is ranked
            // against.
            if (current != null && current.Subject != subject)
                End(current, MotionEnd.OwnershipLost);
            Admission rank = Decide(subject, source);
            if (rank != Admission.Admitted) return rank;

            _admitSubject = subject;
            _admitSource = source;
            string reason;
            // Gates may call s_redecide with this arbiter. A Stopped verdict becomes the current
            // refusal through WhyStopped.
            switch (Gates.Veto(subject, source, s_redecide, this, out reason))
            {
                case GateVerdict.Vetoed:
                    LastRefusal = reason;
                    return Admission.Vetoed;
                case GateVerdict.Stopped:
                    return WhyStopped(subject, source);
            }

            // The candidate exists before payment so prepare can attach state to it. A refused
            // payment drops it before it ever becomes Active.
            LeaseCore candidate = new LeaseCore(subject, source, ended);
            if (prepare != null) prepare(candidate);
            bool moved = true;
            bool resolved = true;
            if (pay != null)
            {
                string warning;
                // resolved reports whether the re-decision after payment still admits, and moved
                // whether the payment went through. A throwing payment counts as not moved.
                resolved = pay.Call(Guard, s_redecide, this, out moved, out warning);
                if (warning != null)
                {
                    _warn("Volund motion: the payment callback of " + source + " threw " + warning + "; treated as refused.");
                    moved = false;
                }
            }
            // A payment that did not move refuses the start and leaves the current Active lease
            // untouched.
            if (!moved) return Admission.PaymentRefused;
            // A refused re-decision is permanent refusal, but a payment
            // callback that withdrew priority resolves as Busy, not refusal.
            Admission admission = resolved ? Admission.Admitted : WhyStopped(subject, source);
            // From here the candidate becomes Active even when the re-decision failed, so it can
            // end through End with a reason.
            lease = candidate;
            candidate.IsActive = true;
            LeaseCore displaced = Active;
            Active = candidate;
            if (!resolved)
            {
                // Same ruling as Admit's entry: keep the gate's own reason.
                string gateReason = LastRefusal;
                // Example: the re-decision fails while authority reports WorldLeft, so admission
                // is Invalid and the candidate ends as WorldLeft. A Closed result ends it Faulted,
                // and any other refusal ends it Blocked with the gate's reason.
                if (admission == Admission.Invalid)
                    End(candidate, Authority == null ? MotionEnd.Blocked : Authority(subject).GetValueOrDefault(MotionEnd.Blocked));
                else if (admission == Admission.Closed)
                    End(candidate, MotionEnd.Faulted, "Volund is unloading");
                else End(candidate, MotionEnd.Blocked, gateReason);
            }
            else if (install != null)
            {
                // A throwing install is reported, not rethrown, and the candidate ends as Faulted.
                try { install(candidate); }
                catch (Exception exception)
                {
                    _warn("Volund motion: installing the lease of " + source + " threw " + exception.GetType().Name + ": " + exception.Message + "; it ends (Faulted).");
                    End(candidate, MotionEnd.Faulted);
                }
            }
            // The displaced lease finishes only after the candidate's fate is settled, so its
            // teardown sees a live successor or null. Finish is called directly because End would
            // clear Active, which now holds the candidate.
            if (displaced != null && displaced.IsActive && !ReferenceEquals(displaced, candidate))
            {
                Finish(displaced, MotionEnd.Preempted, candidate.IsActive ? candidate : null);
                // The surviving candidate is checked against Authority again after the displaced
                // lease's teardown and notification have run.
                if (candidate.IsActive) Verify(candidate);
            }
            // Admitted is returned once payment moved, whether or not the candidate survived;
            // lease.IsActive tells which.
            return Admission.Admitted;
        }

        // Same source: a second start is a duplicate, never cumulative,
        // whatever it offers to pay. A higher source outranks the holder;
        // equal priorities fall to Source's ordinal order. The floor is the
        // highest source without UI: an arriving interface motion is
        // outranked by an in-flight remote one.
        private static Admission RankAgainst(LeaseCore current, Source source)
        {
            // With no active lease, any source is admitted. A source with the holder's key is a
            // Duplicate, and a positive CompareRank of the newcomer against the holder refuses it
            // as Outranked.
            if (current == null) return Admission.Admitted;
            if (current.Source.SameKey(source)) return Admission.Duplicate;
            if (Source.CompareRank(source, current.Source) > 0) return Admission.Outranked;
            return Admission.Admitted;
        }

        // The normal end of a lease; the game's own motion routine restores
        // vanilla movement from the game's state. True when the lease was
        // still active here, so callers release at most once.
        internal bool End(LeaseCore lease, MotionEnd reason, string detail = null)
        {
            // A null or inactive lease returns false and does nothing. Active is cleared only when
            // it is this lease, so ending a displaced lease leaves the current one in place.
            if (lease == null || !lease.IsActive) return false;
            lease.EndDetail = detail;
            if (ReferenceEquals(Active, lease)) Active = null;
            Finish(lease, reason, null);
            return true;
        }

        // Gates veto outside any callback (progress never runs inside one).
        internal bool CheckGates(LeaseCore lease)
        {
            // With no gates registered, an active lease passes without calling Veto. A Stopped
            // verdict returns false but leaves the lease running; only Vetoed ends it as Blocked
            // with the gate's reason.
            if (lease == null || !lease.IsActive) return false;
            if (Gates.Count == 0) return true;
            string reason;
            GateVerdict verdict = Gates.Veto(lease.Subject, lease.Source, Decision, lease, out reason);
            if (verdict == GateVerdict.Allowed) return true;
            if (verdict == GateVerdict.Vetoed) End(lease, MotionEnd.Blocked, reason);
            return false;
        }

        // Closing re-reads authority once more at its boundary; a lease that
        // ended already makes this false.
        internal bool Verify(LeaseCore lease)
        {
            // Only the current active lease verifies. While closed it ends Faulted with the
            // unloading detail; otherwise any authority verdict ends it with that reason.
            if (lease == null || !lease.IsActive || !ReferenceEquals(Active, lease)) return false;
            bool quitting = Closed;
            MotionEnd? replacement = quitting ? MotionEnd.Faulted : (Authority == null ? (MotionEnd?)null : Authority(lease.Subject));
            if (replacement == null) return true;
            End(lease, replacement.GetValueOrDefault(), quitting ? "Volund is unloading" : null);
            return false;
        }

        // Samples read parent state a callback can change; they run only
        // outside a callback and under a revalidated lease. False means the
        // sample could not be taken (the claim was withdrawn), and the
        // caller keeps its previous measurement.
        internal bool TryMeasure(LeaseCore lease, Func<LeaseCore, bool> measure)
        {
            // Refuses inside a callback and re-verifies first, so measure runs only against the
            // current active lease.
            if (lease == null || !lease.IsActive || Guard.InCallback) return false;
            if (!Verify(lease)) return false;
            return measure(lease);
        }

        // A step that failed this tick only: its lease ends with no reason,
        // and the game moves the player again (detection re-reads progress).
        internal void StepFaulted(LeaseCore lease, string error)
        {
            // The error text is only reported; the lease then ends as Faulted through End.
            _warn("Volund motion: the step of " + lease.Source + " threw " + error + "; its lease ends (Faulted) and the game moves the player again.");
            End(lease, MotionEnd.Faulted);
        }

        private void Finish(LeaseCore lease, MotionEnd reason, LeaseCore successor)
        {
            // IsActive drops before teardown, so a teardown that calls End on this lease gets
            // false and cannot finish it twice.
            lease.IsActive = false;
            lease.EndReason = reason;
            // Teardown runs before the lease's own notification. Its exceptions are caught and
            // reported, so the notification still runs.
            try { if (_teardown != null) _teardown(lease, reason, successor); }
            catch (Exception exception) { _warn("Volund motion: teardown after " + reason + " for " + lease.Source + " threw " + exception.GetType().Name + ": " + exception.Message); }
            if (lease.Ended == null) return;
            // The notification is one-shot: it does not re-run for this lease.
            string warning;
            lease.Ended.Notify(Guard, reason, out warning);
            if (warning != null) _warn("Volund motion: the end notification of " + lease.Source + " (" + reason + ") threw " + warning);
        }
    }
}
