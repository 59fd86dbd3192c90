using System;

namespace Volund.Control
{
    /// <summary>
    /// One Damage delivery. Its identity distinguishes independent deliveries; it records which stages
    /// it entered, whether a payment was accepted and whether the delivery was applied, and holds the
    /// receipts to notify when it settles.
    /// </summary>
    internal sealed class DamageDelivery
    {
        /// <summary>
        /// Each delivery gets its own identity, even with equal content.
        /// </summary>
        internal readonly Guid Id = Guid.NewGuid();
        internal string Marker;
        internal bool StatusTick;
        private int _stages;
        internal bool Applied;
        private bool _beganApply;
        internal bool PaymentAccepted;
        private System.Collections.Generic.List<ConsumerAction<bool>> _receipts;

        // True only the first time.
        internal bool BeginApply()
        {
            // A second attempt to begin applying returns false.
            if (_beganApply) return false;
            _beganApply = true;
            return true;
        }
        // Each receipt is notified once, when the delivery settles.
        internal void Accepted(ConsumerAction<bool> receipt)
        {
            PaymentAccepted = true;
            if (receipt != null) (_receipts ??= new System.Collections.Generic.List<ConsumerAction<bool>>()).Add(receipt);
        }
        // After an accepted payment, a remaining amount of at most 0.1 marks the delivery applied.
        internal void Scaled(float amount)
        {
            // Example: after an accepted payment, a remaining 0.05 marks the delivery applied; 0.2
            // does not.
            if (PaymentAccepted && amount <= 0.1f) Applied = true;
        }
        internal void Settle(CallbackGuard guard, Action<string> warn)
        {
            // Cleared before notifying, so a Settle made during a notification finds nothing to
            // send.
            var receipts = _receipts;
            _receipts = null;
            if (receipts == null) return;
            foreach (var receipt in receipts)
            {
                receipt.Notify(guard, Applied, out string faulted);
                if (faulted != null) warn($"Damage settlement: {faulted}");
            }
        }
        internal bool Enter(DamageStage stage)
        {
            // Stage values must stay below 32; C# masks the shift count, so 32 would reuse bit 0.
            int bit = 1 << (int)stage;
            if ((_stages & bit) != 0) return false;
            _stages |= bit;
            return true;
        }
    }

    /// <summary>Ranked damage rules per stage, with their equipment and payment participants.</summary>
    internal sealed class DamageRules
    {
        private readonly RankedSet<Rule> _early = new RankedSet<Rule>();
        private readonly RankedSet<Rule> _final = new RankedSet<Rule>();
        private readonly RankedSet<Rule> _fall = new RankedSet<Rule>();
        private readonly CallbackGuard _guard;
        private readonly Action<string> _warn;

        internal DamageRules(CallbackGuard guard, Action<string> warn) { _guard = guard; _warn = warn; }

        internal IDisposable Add(Source source, DamageStage stage, Func<DamageCause, float, DamageChange> callback)
        {
            if (!source.IsValid) throw new ArgumentException("A damage rule needs a source.", nameof(source));
            var set = Set(stage); var rule = new Rule { Set = set, Guard = _guard, Callback = new ConsumerFunc<DamageCause, float, DamageChange>(callback) };
            // Registration is deferred by the guard; a duplicate is only warned about, and
            // disposing its handle removes nothing.
            _guard.DeferRegistration(() => { if (!set.Add(source, rule)) _warn($"Duplicate damage rule {source}"); });
            return rule;
        }

        private RankedSet<Rule> Set(DamageStage stage) => stage switch
        {
            DamageStage.BeforeResistance => _early, DamageStage.Final => _final, DamageStage.FallBeforeShields => _fall,
            _ => throw new ArgumentOutOfRangeException(nameof(stage)),
        };

        /// Runs one stage of a Damage delivery through its rules and applies their declared decreases in turn.
        /// A delivery enters each stage once.
        internal float Run(DamageStage stage, DamageCause cause, float amount, Func<object, bool> owned, DamageDelivery delivery = null)
        {
            // A victim that is not owned takes no damage here.
            if (!owned(cause.Victim)) return 0;
            if (delivery == null) delivery = new DamageDelivery();
            // One entry per stage per delivery.
            if (!delivery.Enter(stage)) return 0;
            // Inside a callback or during shutdown the amount passes unchanged.
            if (_guard.InCallback || _guard.ShutdownPending) return amount;
            // Iterating a snapshot, so deferred adds and removals take effect on later runs.
            foreach (var entry in Set(stage).Snapshot)
            {
                // Stops once nothing remains; a NaN amount also stops here.
                if (!(amount > 0)) break;
                if (!entry.Value.Callback.Call(_guard, cause, amount, owned, cause.Victim, out DamageChange change, out string error))
                {
                    // The rule's call did not complete: the amount passes only during shutdown
                    // with the victim still owned.
                    return _guard.ShutdownPending && owned(cause.Victim) ? amount : 0;
                }
                // Changes with a negative, infinite or NaN remaining amount are ignored.
                if (error != null) _warn($"{entry.Source}: {error}");
                else if (change.Changes && change.Remaining >= 0 && !float.IsInfinity(change.Remaining))
                {
                    // A skipped override also skips this rule's payment and amount change.
                    if (change.Equipment != null)
                    {
                        // A pre-resistance rule's equipment override is dropped; otherwise it needs a decrease and a successful commit.
                        if (stage == DamageStage.BeforeResistance || change.Remaining >= amount || change.Equipment.Commit() != CommitResult.Succeeded) continue;
                        delivery.Accepted(null);
                        // The commit can change who owns the victim, so ownership is checked
                        // again.
                        if (!owned(cause.Victim)) return 0;
                    }
                    if (change.Payment != null)
                    {
                        // A payment is taken only for a decrease, and never in the pre-resistance stage.
                        if (stage == DamageStage.BeforeResistance || change.Remaining >= amount) continue;
                        bool taken = change.Payment.Call(_guard, owned, cause.Victim, out bool paid, out error);
                        if (paid) delivery.Accepted(change.Settlement);
                        if (!taken)
                        {
                            // A failed payment call outside shutdown drops the whole delivery.
                            if (!_guard.ShutdownPending || !owned(cause.Victim)) return 0;
                            // The call did not complete during shutdown: a paid decrease still applies.
                            return paid ? change.Remaining : amount;
                        }
                        if (error != null) _warn($"{entry.Source}: {error}");
                        if (!paid) continue;
                    }
                    // Once any payment is accepted, later rules can only lower the amount.
                    // Example: amount 10, a rule returns 15: 10 with an accepted payment, 15
                    // without.
                    amount = delivery.PaymentAccepted ? Math.Min(amount, change.Remaining) : change.Remaining;
                }
            }
            return amount;
        }

        // True when any fall rule is registered.
        internal bool HasFallRules => _fall.Count != 0;

        internal void Clear() { _early.Clear(); _final.Clear(); _fall.Clear(); }

        private sealed class Rule : IDisposable
        {
            internal ConsumerFunc<DamageCause, float, DamageChange> Callback;
            internal RankedSet<Rule> Set;
            internal CallbackGuard Guard;
            /// <summary>
            /// Removal is deferred through the guard, like registration.
            /// </summary>
            public void Dispose() => Guard.Defer(() => Set.Remove(this));
        }
    }
}
