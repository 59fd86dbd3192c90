using System;
using Volund.Contracts;

namespace Volund.Control
{
    /// <summary>The stock heal admission: the amount a heal may apply, and its optional payment.</summary>
    internal static class HealAdmission
    {
        /// <summary>
        /// With AllowDiversion the unscaled request is used.
        /// </summary>
        internal static float BeforeDiversion(HealScaling mode, float request, float scaled) =>
            mode == HealScaling.AllowDiversion ? request : scaled;

        /// <summary>
        /// Every mode other than the two named gives the remaining amount.
        /// </summary>
        internal static float Amount(HealScaling mode, float request, float remaining) => mode switch
        {
            HealScaling.AllowDiversion => Math.Min(request, remaining),
            HealScaling.Exact => request,
            _ => remaining,
        };

        internal static float Admit(float before, float max, float amount, ConsumerFunc<float, Source, bool> payment,
            Source cause, CallbackGuard guard, Func<object, bool> valid, object subject, Action<string> warn)
        {
            // Clamped to max. Example: before 90, max 100, amount 25 applies 10; before above max
            // gives a negative result and returns 0.
            float applied = Math.Min(max, before + amount) - before;
            // NaN fails the comparison and applies nothing.
            if (!(applied > 0) || float.IsInfinity(applied)) return 0;
            if (payment == null) return applied;
            // When the call did not complete, the heal applies only if it was accepted during
            // shutdown and the subject is still valid.
            if (!payment.Call(guard, applied, cause, valid, subject, out bool accepted, out string error))
                return accepted && guard.ShutdownPending && valid(subject) ? applied : 0;
            if (error != null) warn($"{cause}: {error}");
            return accepted ? applied : 0;
        }
    }

    /// <summary>One owned damage delivery's content arithmetic, independent of Damage.</summary>
    internal static class HealthAnchors
    {
        /// <summary>
        /// The index of the one call that reads the total and is directly followed by a store of the loss;
        /// -1 when there is none or more than one.
        /// </summary>
        internal static int ScaledTotal(int count, Func<int, bool> callsTotal, Func<int, bool> storesLoss)
        {
            int total = -1;
            // The last index is not checked, since it has no following instruction.
            for (int i = 0; i + 1 < count; i++)
            {
                if (!callsTotal(i) || !storesLoss(i + 1)) continue;
                // Example: matches at 3 and 7 give -1.
                if (total >= 0) return -1;
                total = i;
            }
            return total;
        }
    }
}
