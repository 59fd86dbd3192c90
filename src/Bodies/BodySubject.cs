using System;
using Volund;
using Volund.Control;
namespace Volund.Bodies
{
    /// <summary>
    /// A body subject: the object one claim at a time may drive. It holds the adapter and the arbiter
    /// that decides the owner; a claimant wins when no claim is active or it does not rank below the
    /// active one. The fixed step measures the body, runs the active lease's solve callback and writes
    /// the velocity it returns.
    /// </summary>
    public sealed class BodySubject
    {
        internal readonly IBodyAdapter Adapter;
        private readonly MotionArbiter _claims;

        internal BodySubject(IBodyAdapter adapter, CallbackGuard guard, Action<string> warn)
        {
            Adapter = adapter;
            // On teardown the adapter ends the claim's control, told whether a successor takes over.
            _claims = new MotionArbiter((lease, reason, successor) =>
                adapter.End(successor != null), warn, guard) { Authority = subject => adapter.Authority };
        }

        /// <summary>
        /// Claim the body as source. Delegates the whole transaction to MotionArbiter.TryStart, which
        /// fills the lease in before returning; null when the start fails or the claim does not verify.
        /// </summary>
        internal BodyLease Claim(Source source, Func<BodyFrame, float, System.Numerics.Vector3> step, Action<MotionEnd> ended)
        {
            // A null step is rejected at claim time rather than on the first fixed step.
            if (step == null) throw new ArgumentNullException(nameof(step));
            var wrapped = new ConsumerFunc<BodyFrame, float, System.Numerics.Vector3>(step);
            LeaseCore core;
            // The payload is set inside TryStart's callback, so the lease exists before TryStart
            // returns. A started claim that then fails Verify still yields null.
            if (_claims.TryStart(this, source, ended, null, null,
                core => core.Payload = new BodyLease(_claims, core, wrapped), out core) != Admission.Admitted
                || !_claims.Verify(core)) return null;
            return (BodyLease)core.Payload;
        }

        public IDisposable Gate(Source owner, Source[] claimants, Func<BodySubject, string> refusal)
        {
            // The claimants array is cloned, so the caller changing it afterwards does not alter
            // the gate.
            ClaimGates.Gate gate = ClaimGates.Create(owner, this, claimants == null ? null : (Source[])claimants.Clone(),
                ConsumerFunc<object, Source, string>.Narrowed<BodySubject>(refusal));
            _claims.Guard.DeferRegistration(() => _claims.Gates.Insert(gate));
            return new GateRegistration(_claims, gate);
        }

        public bool IsClaimedBy(Source source)
        {
            LeaseCore core = _claims.Active;
            // While the adapter reports an authority value, no source counts as claiming, even the
            // active owner.
            return core != null && core.IsActive && core.Source.SameKey(source) && !Adapter.Authority.HasValue;
        }

        /// <summary>Whether the source could claim now; mutation stays in the claim transaction.</summary>
        internal bool CanClaim(Source source) =>
            !_claims.Closed && !_claims.Admitting && (_claims.Active == null || Source.CompareRank(source, _claims.Active.Source) <= 0);
        /// <summary>
        /// True while an active claim suppresses the adapter's own decision: the claim no longer verifies,
        /// its lease is enabled, or it holds no passive reservation.
        /// </summary>
        internal bool SuppressDecision()
        {
            LeaseCore core = _claims.Active;
            if (core == null) return false;
            // A claim that no longer verifies still keeps the adapter from deciding.
            if (!_claims.Verify(core)) return true;
            BodyLease lease = (BodyLease)core.Payload;
            // Only an unactivated lease holding a passive reservation leaves the decision to the
            // adapter.
            return lease.Enabled || !lease.PassiveReservation;
        }

        /// <summary>
        /// Runs one fixed step of the active lease: measure, solve, write. False when there is no claim or
        /// its lease is not enabled.
        /// </summary>
        internal bool FixedStep(float dt)
        {
            LeaseCore core = _claims.Active;
            if (core == null) return false;
            // True means the step was handled, even when nothing is written. False only when there
            // is no claim or its lease is not enabled.
            if (!_claims.Verify(core)) return true;
            BodyLease lease = (BodyLease)core.Payload;
            if (!lease.Enabled) return false;
            if (!_claims.CheckGates(core)) return true;
            BodyFrame frame = Adapter.Measure();
            // If the callback is not called, the step is skipped with no write and no fault
            // recorded.
            if (!lease.Step.Call(_claims.Guard, frame, dt, _claims.Decision, core, out System.Numerics.Vector3 velocity, out string fault))
                return true;
            // LengthSquared is NaN or infinite for any NaN or infinite component, and it also
            // overflows for huge finite ones. A component of 2e19 squares to 4e38, above the float
            // maximum of about 3.4e38.
            if (fault != null || !float.IsFinite(velocity.LengthSquared()))
            {
                _claims.StepFaulted(core, fault ?? "invalid velocity");
                return true;
            }
            if (lease.StopSpin && Adapter is IBodySpin spin) spin.StopSpin();
            Adapter.Write(velocity);
            // Counts only velocities actually written.
            lease.CommandsApplied++;
            return true;
        }

        /// <summary>Post-FixedUpdate coherence check of the active claim.</summary>
        internal void Check()
        {
            if (_claims.Active != null) _claims.Verify(_claims.Active);
        }

        /// <summary>Closes the subject and ends the active claim as the world is left.</summary>
        internal void Close()
        {
            // Closing first makes CanClaim refuse new claimants before the deferred end runs.
            _claims.Close();
            // Active is read when the deferred action runs, not when Close is called.
            _claims.Guard.Defer(() => _claims.End(_claims.Active, MotionEnd.WorldLeft, null));
        }

        private sealed class GateRegistration : IDisposable
        {
            private readonly MotionArbiter _claims;
            private readonly ClaimGates.Gate _gate;
            internal GateRegistration(MotionArbiter claims, ClaimGates.Gate gate)
            {
                _claims = claims;
                _gate = gate;
            }
            public void Dispose()
            {
                // Removal is deferred, just as insertion is deferred through DeferRegistration.
                _claims.Guard.Defer(() => _claims.Gates.Remove(_gate));
            }
        }
    }
}
