/*
 * Translates an admission outcome into the refusal reason a rejected motion start reports;
 * Admitted has no refusal and throws, so only refused starts may be mapped.
 */
using System;
using Volund.Contracts;

namespace Volund.Control
{
    /// <summary>The one mapping from a motion start's outcome to the contract's single rejected-motion reason.</summary>
    internal static class StartOutcome
    {
        /// <summary>
        /// Invalid splits by the authority result: ownership lost or world left means the wrong
        /// subject, Blocked a session block, and anything else, including null, no control.
        /// </summary>
        internal static Refusal Reason(this Admission decision, MotionEnd? authority) => decision switch
        {
            Admission.Vetoed => Refusal.Vetoed,
            Admission.Blocked => Refusal.SessionBlocked,
            Admission.Closed => Refusal.Closed,
            Admission.Duplicate => Refusal.Active,
            Admission.Outranked => Refusal.OutrankedByActive,
            Admission.PaymentRefused => Refusal.PaymentRefused,
            Admission.Busy => Refusal.Busy,
            Admission.Invalid => authority == MotionEnd.OwnershipLost || authority == MotionEnd.WorldLeft ? Refusal.WrongSubject
                : authority == MotionEnd.Blocked ? Refusal.SessionBlocked : Refusal.NoControl,
            _ => throw new ArgumentOutOfRangeException(nameof(decision)),
        };
    }
}
