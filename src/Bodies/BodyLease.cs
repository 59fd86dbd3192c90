using System;
using System.Numerics;
using Volund.Control;
namespace Volund.Bodies
{
    /// <summary>
    /// The lease one body claim holds for its lifetime: the per-fixed-step solve callback (called only
    /// while Enabled), the one-way activation that arms it, spin suppression, the passive reservation,
    /// and the end that disposing defers.
    /// </summary>
    public sealed class BodyLease : IDisposable
    {
        private readonly MotionArbiter _claims;
        private readonly LeaseCore _core;
        internal readonly ConsumerFunc<BodyFrame, float, Vector3> Step;
        /// <summary>One-way: set by Activate; the fixed step runs the callback only while it is set.</summary>
        internal bool Enabled;
        /// <summary>
        /// Read by BodySubject.SuppressDecision: without it, and before activation, the adapter's
        /// own decision is suppressed.
        /// </summary>
        internal bool PassiveReservation;
        /// <summary>
        /// Read on each fixed step, and the adapter's spin is stopped just before every velocity
        /// write.
        /// </summary>
        internal bool StopSpin;
        private bool _locomotionPaused;

        /// <summary>Per-body, idempotent suppression of the adapter's spin while this lease's command applies.</summary>
        public void SuppressSpinWhileDriven() { StopSpin = true; }

        /// <summary>Leaves the adapter's own control in place until this lease is activated.</summary>
        public void DeferControlUntilActivation() { PassiveReservation = true; }

        /// <summary>
        /// Stops the adapter's own locomotion for this claim before activation; idempotent, and it clears
        /// the passive reservation. False inside a callback, once activated, when the adapter has no
        /// locomotion, or when the claim no longer verifies or passes its gates.
        /// </summary>
        public bool PauseLocomotion()
        {
            // Verify runs again after the gate check, so a claim that stops verifying while its
            // gates are checked is refused.
            if (_claims.Guard.InCallback || Enabled || !(Subject.Adapter is IBodyLocomotion locomotion) || !_claims.Verify(_core)
                || !_claims.CheckGates(_core) || !_claims.Verify(_core)) return false;
            // StopLocomotion runs at most once per lease. A repeat call returns true without
            // calling it again.
            if (!_locomotionPaused) locomotion.StopLocomotion();
            _locomotionPaused = true;
            // Clearing the reservation makes SuppressDecision report true for this claim.
            PassiveReservation = false;
            return true;
        }

        internal BodyLease(MotionArbiter claims, LeaseCore core, ConsumerFunc<BodyFrame, float, Vector3> step)
        {
            _claims = claims;
            _core = core;
            Step = step;
        }

        /// <summary>
        /// The one-way activation. Refused inside a callback or when the claim no longer verifies.
        /// </summary>
        public bool Activate()
        {
            if (_claims.Guard.InCallback || !_claims.Verify(_core)) return false;
            // Gates are not checked here. FixedStep checks them on every step before solving.
            Enabled = true;
            return true;
        }

        /// <summary>The subject this claim holds.</summary>
        public BodySubject Subject => (BodySubject)_core.Subject;

        /// <summary>True while this claim is the body's owner.</summary>
        public bool IsActive => _core.IsActive;

        /// <summary>The commands applied to the body so far.</summary>
        public long CommandsApplied { get; internal set; }

        public void Dispose()
        {
            // The end runs through Guard.Defer rather than inline, with MotionEnd.Released and no
            // successor.
            _claims.Guard.Defer(() => _claims.End(_core, MotionEnd.Released, null));
        }
    }
}
