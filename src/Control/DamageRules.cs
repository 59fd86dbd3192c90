/*
 * Runs registered damage-reduction callbacks over one damage amount per stage. A DamageDelivery
 * carries per-hit state from one stage to the next. DamageRules keeps four ranked rule sets, one
 * per DamageStage. Run walks a stage's snapshot in rank order and lets each callback propose a
 * remaining amount; when an equipment commit or a payment is attached to a change, that commit or
 * payment must go through before the reduction counts. DamageDelivery records the stages a hit has
 * entered, whether a payment was accepted, and the receipts that Settle later notifies with the
 * Applied outcome. Registration and disposal both go through the CallbackGuard's deferral.
 */
using System;
using System.Collections.Generic;

namespace Volund.Control
{
    
    
    /// <summary>
    /// State for one hit as it passes through the stages. Passing the same instance to every Run
    /// call is what lets each stage run at most once for that hit.
    /// </summary>
    internal sealed class DamageDelivery
    {
        internal readonly Guid Id = Guid.NewGuid();
        internal string Marker;
        internal bool StatusTick;
        // The consequence category credits the delivery to (campaign)
        // reputation consequences; null — the default — exempts it.
        internal CreditTag? Credit;
        // The resolved attacker player id, local-only and never a credit:
        internal long TickPlayer;
        internal float Floor;
        internal DamageDelivery SplitPayment;
        // Bitmask of rule-chain stages this delivery has entered.
        private int _stages;
        // True when at least one damage-reducing stage applied a change.
        internal bool Applied;
        // One body apply drives the whole chain; a second entry is the
        // recursion a listening rule's own Damage() creates.
        private bool _beganApply;
        // True once any rule has accepted its payment: the remaining
        // rules still run, bounded by the hard floor.
        internal bool PaymentAccepted;
        // Held receipts; the host settles them with the atomic move.
        private List<ConsumerAction<bool>> _receipts;
        /// <summary>
        /// Returns true only on the first call. The caller that gets true drives the chain, and
        /// every later entry gets false.
        /// </summary>
        internal bool BeginApply()
        {
            if (_beganApply) return false;
            _beganApply = true;
            return true;
        }
        /// <summary>
        /// A null receipt still marks the payment accepted. The receipt list is only created on the
        /// first non-null receipt.
        /// </summary>
        internal void Accepted(ConsumerAction<bool> receipt)
        {
            PaymentAccepted = true;
            if (receipt != null) (_receipts ?? (_receipts = new List<ConsumerAction<bool>>())).Add(receipt);
        }
        /// <summary>
        /// Sets Applied only when a payment was already accepted and the amount is at most 0.1.
        /// Otherwise Applied stays as it was, so this never clears it.
        /// </summary>
        internal void Scaled(float amount)
        {
            if (PaymentAccepted && amount <= 0.1f) Applied = true;
        }
        /// <summary>
        /// The held list is detached before any receipt is notified, so a second Settle, even one
        /// made from inside a receipt, finds nothing and no receipt is told twice. Each receipt
        /// gets the current Applied value, and a warning string from a receipt is reported rather
        /// than thrown.
        /// </summary>
        internal void Settle(CallbackGuard guard, Action<string> warn)
        {
            List<ConsumerAction<bool>> held = _receipts;
            _receipts = null;
            if (held == null) return;
            foreach (ConsumerAction<bool> r in held)
            {
                string s;
                r.Notify(guard, Applied, out s);
                if (s != null) warn("Damage settlement: " + s);
            }
        }
        // True exactly once per delivery per stage.
        internal bool Enter(DamageStage stage)
        {
            // An int shift count is masked to five bits, so this bitmask tells apart stage values
            // 0 to 31.
            int bit = 1 << (int)stage;
            if ((_stages & bit) != 0) return false;
            _stages |= bit;
            return true;
        }
    }

    // Reduction rules tried against any mod-eligible player damage. The
    // hook is the last stage before the resistance modifiers and shields,
    // the landing boundary is the stage before dedicated shield absorb.
    internal sealed class DamageRules
    {
        private sealed class Rule : IDisposable
        {
            internal ConsumerFunc<DamageCause, float, DamageChange> Callback;
            internal RankedSet<Rule> Set;
            internal CallbackGuard Guard;
            /// <summary>
            /// Removal is queued through the guard rather than done here. Disposing a rule that was
            /// never registered makes Remove return false.
            /// </summary>
            public void Dispose() { Guard.Defer(() => Set.Remove(this)); }
        }

        private readonly CallbackGuard _guard;
        private readonly Action<string> _warn;
        private readonly RankedSet<Rule> _early = new RankedSet<Rule>();
        private readonly RankedSet<Rule> _final = new RankedSet<Rule>();
        private readonly RankedSet<Rule> _fall = new RankedSet<Rule>();
        private readonly RankedSet<Rule> _split = new RankedSet<Rule>();

        internal DamageRules(CallbackGuard guard, Action<string> warn)
        {
            _guard = guard;
            _warn = warn;
        }

        internal IDisposable Add(Source source, DamageStage stage, Func<DamageCause, float, DamageChange> callback)
        {
            // An invalid source is rejected at once. A duplicate source is only detected when the
            // deferred registration runs: it is warned about there, and the returned handle then
            // matches nothing to remove.
            if (!source.IsValid) throw new ArgumentException("A damage rule needs a source.", "source");
            RankedSet<Rule> set = Set(stage);
            Rule rule = new Rule { Set = set, Guard = _guard, Callback = new ConsumerFunc<DamageCause, float, DamageChange>(callback) };
            _guard.DeferRegistration(() => { if (!set.Add(source, rule)) _warn("Duplicate damage rule " + source); });
            return rule;
        }

        /// <summary>
        /// Each stage maps to its own set, and a stage outside these four throws.
        /// </summary>
        private RankedSet<Rule> Set(DamageStage stage)
        {
            switch (stage)
            {
                case DamageStage.Final: return _final;
                case DamageStage.FallBeforeShields: return _fall;
                case DamageStage.BeforeResistance: return _early;
                case DamageStage.BeforeStatusDamage: return _split;
                default: throw new ArgumentOutOfRangeException("stage");
            }
        }

        // The split seams exist for every delivery — a direct halving
        // fraction reaches them too — so no rule set short-circuits them.
        internal DamageSplit RunSplit(DamageCause cause, DamageSplit offered, Func<object, bool> owned, DamageDelivery delivery = null)
        {
            // Example: an offered total of 10 that the rules bring to 6 returns offered.Scaled(6,
            // 10). A total the rules leave at exactly 10 returns offered unchanged.
            float before = offered.Total;
            float scale = RunSplitTotal(cause, offered, owned, delivery);
            if (scale == before) return offered;
            return offered.Scaled(scale, before);
        }

        internal float RunSplitTotal(DamageCause cause, DamageSplit offered, Func<object, bool> owned, DamageDelivery delivery)
        {
            return Run(DamageStage.BeforeStatusDamage, cause, offered.Total, owned, delivery, offered);
        }

        internal float Run(DamageStage stage, DamageCause cause, float amount, Func<object, bool> owned,
                           DamageDelivery delivery = null, DamageSplit? offered = null)
        {
            float original = amount;
            // A victim not owned here yields 0 before any rule is asked.
            if (!owned(cause.Victim)) return 0f;
            if (delivery == null) delivery = new DamageDelivery();
            // A repeated entry by the same delivery into the same stage returns 0 rather than the
            // amount.
            if (!delivery.Enter(stage)) return 0f;
            // Inside a callback, or while shutdown is pending, the amount passes through without
            // running any rule.
            if (_guard.InCallback || _guard.ShutdownPending) return amount;
            foreach (RankedSet<Rule>.Entry entry in Set(stage).Snapshot)
            {
                // The negated comparison also stops on NaN, and once the amount reaches 0 no later
                // rule is asked.
                if (!(amount > 0f)) break;
                // In split runs each rule sees the offered split rescaled to the current amount,
                // and the sampled value is that rescaled split's total.
                DamageCause rule = offered != null ? cause.WithSplit(amount == original ? offered.Value : offered.Value.Scaled(amount, original)) : cause;
                float sampled = offered != null ? rule.Split.Total : amount;
                DamageChange change;
                string warning;
                // A callback that fails to complete ends the run with 0. The exception is a
                // pending shutdown with the victim still owned, where the current amount is kept.
                if (!entry.Value.Callback.Call(_guard, rule, sampled, owned, cause.Victim, out change, out warning))
                    return _guard.ShutdownPending && owned(cause.Victim) ? amount : 0f;
                if (warning != null) { _warn(entry.Source + ": " + warning); continue; }
                // A change is ignored when it reports no change, or when its remaining is
                // negative, NaN, infinite or equal to what the rule was shown.
                if (!change.Changes || !(change.Remaining >= 0f) || float.IsInfinity(change.Remaining) || change.Remaining == sampled) continue;
                // One payment backs the change applied: completing it
                // alone, or — only with an accepted split — the partial
                // mitigation it permits, the hard floor bounding the rest.
                // A later rule may mitigate instead, or be vetoed by the
                // hard floor; committing the payment does not oblige either.
                if (change.Equipment != null)
                {
                    // Backed changes never apply at the Final stage, and they apply only when they
                    // lower the amount.
                    if (stage == DamageStage.Final || change.Remaining >= sampled) continue;
                    if (change.Equipment.Commit() != ItemResult.Ok) continue;
                    // The commit staled this delivery; a surviving victim
                    // sends its owner another, so the rules run again.
                    delivery.Accepted(null);
                    if (!owned(cause.Victim)) return 0f;
                }
                if (change.Payment != null)
                {
                    if (stage == DamageStage.Final || change.Remaining >= sampled) continue;
                    bool moved;
                    bool paid = change.Payment.Call(_guard, owned, cause.Victim, out moved, out warning);
                    // A payment that moved registers its settlement receipt even when the call
                    // reports it unpaid.
                    if (moved) delivery.Accepted(change.Settlement);
                    if (!paid)
                    {
                        // An unpaid result ends the run with 0. With shutdown pending and the
                        // victim still owned, it instead returns the rule's remaining if the
                        // payment moved, or the amount before it if not.
                        if (!_guard.ShutdownPending || !owned(cause.Victim)) return 0f;
                        return moved ? change.Remaining : amount;
                    }
                    if (warning != null) _warn(entry.Source + ": " + warning);
                    if (!moved) continue;
                }
                // Before any payment is accepted, the rule's remaining replaces the amount and may
                // raise it; after that, the amount can only fall. Example: starting at 10, a paid
                // rule proposing 4 gives 4, and a later rule proposing 6 keeps 4.
                amount = delivery.PaymentAccepted ? Math.Min(amount, change.Remaining) : change.Remaining;
            }
            return amount;
        }

        /// <summary>
        /// Registration is deferred, so a rule just added counts here only after the guard has run
        /// its registration.
        /// </summary>
        internal bool HasFallRules { get { return _fall.Count != 0; } }

        internal bool HasSplitRules { get { return _split.Count != 0; } }

        internal void Clear()
        {
            // Empties all four sets directly, without going through the guard's deferral.
            _early.Clear();
            _final.Clear();
            _fall.Clear();
            _split.Clear();
        }
    }
}
