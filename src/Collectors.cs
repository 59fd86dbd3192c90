/*
 * Defines the small value types that pass into and out of damage and contact hooks.
 * PlayerBodyContact and DamageCause describe an event and are read-only. DamageChange is a hook's
 * answer: built only through Keep, Replace, Paid or PaidByEquipment, its internal fields carry the
 * new remaining damage and any callbacks wrapped as ConsumerFunc or ConsumerAction.
 */
using System;

namespace Volund
{
    public readonly struct PlayerBodyContact
    {
        public object Player { get; }
        public object Other { get; }
        public float RelativeSpeed { get; }

        internal PlayerBodyContact(object player, object other, float speed)
        {
            Player = player;
            Other = other;
            RelativeSpeed = speed;
        }
    }

    // Everything a damage-result hook is allowed to know about one hit.
    public readonly struct DamageCause
    {
        public readonly object Victim;

        public readonly object Attacker;

        public readonly string Kind;

        public readonly short ToolTier;

        public readonly bool HasAttacker;

        public readonly Guid HitId;

        public readonly string Marker;

        // Damage paid out for holding a status effect rather than for being hit.
        public readonly bool IsStatusTick;

        /// <summary>
        /// An ordinal, case-sensitive match, so "fall" or a null Kind is not a fall.
        /// </summary>
        public bool IsFall { get { return Kind == "Fall"; } }

        // No attacker, and not a status tick.
        public bool IsEnvironmental { get { return !HasAttacker && !IsStatusTick; } }

        /// <summary>
        /// Optional arguments default to an empty HitId, no marker and a normal hit rather than a
        /// status tick.
        /// </summary>
        public DamageCause(object victim, object attacker, string kind, short toolTier, bool hasAttacker, Guid hitId = default(Guid), string marker = null, bool statusTick = false)
        {
            Victim = victim;
            Attacker = attacker;
            Kind = kind;
            ToolTier = toolTier;
            HasAttacker = hasAttacker;
            HitId = hitId;
            Marker = marker;
            IsStatusTick = statusTick;
        }
    }

    // Keep, the default, passes the hit through untouched. Replace sets the
    // remaining damage; Paid and PaidByEquipment also carry what has to be spent.
    public readonly struct DamageChange
    {
        private DamageChange(float remaining, Func<bool> pay, Action<bool> settled = null, EquipmentEdit equipment = null)
        {
            Settlement = settled == null ? null : new Control.ConsumerAction<bool>(settled);
            Equipment = equipment;
            Remaining = remaining;
            // Every factory-built change sets this; only Keep, the default value, leaves it false
            // with a Remaining of 0.
            Changes = true;
            Payment = pay == null ? null : new Control.ConsumerFunc<bool>(pay);
        }

        internal readonly float Remaining;
        internal readonly bool Changes;
        internal readonly Control.ConsumerFunc<bool> Payment;
        internal readonly Control.ConsumerAction<bool> Settlement;
        internal readonly EquipmentEdit Equipment;

        public static DamageChange PaidByEquipment(float remaining, EquipmentEdit edit)
        {
            // An equipment-paid change must name its edit; it carries no pay or settled callbacks.
            return new DamageChange(remaining, null, null, edit ?? throw new ArgumentNullException(nameof(edit)));
        }

        public static DamageChange Keep { get { return default(DamageChange); } }

        public static DamageChange Replace(float amount) { return new DamageChange(amount, null); }

        public static DamageChange Paid(float remaining, Func<bool> pay, Action<bool> settled = null)
        {
            // The pay callback is required, while settled may be omitted and then stays null.
            return new DamageChange(remaining, pay ?? throw new ArgumentNullException(nameof(pay)), settled);
        }
    }
}
