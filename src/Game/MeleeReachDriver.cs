/*
 * Lets other code hold reach factors for the local player and a weapon's shared data, and
 * multiplies a horizontal or vertical swing's range by their product once the game's attack start
 * has succeeded. Hold, Set and End manage entries in one shared SpeedFactors store. Install must
 * run first, to subscribe to status changes and place the postfix. Faults, an unusable status and
 * Shutdown call EndAll on the store, and Observe ends the factors held for other players.
 */
using System;
using HarmonyLib;
using Contracts = Volund.Contracts;
using Inventories = Volund.Registry.Dependencies.ItemDependencies;
using Motions = Volund.Registry.Dependencies.MotionDependencies;
using Players = Volund.Registry.Dependencies.PlayerDependencies;

namespace Volund.Game
{
    // Scales a melee swing's reach by the factors held for the local player, in a postfix on the
    // attack's start. Only horizontal and vertical swings scale.
    internal static class MeleeReachDriver
    {
        private static readonly GameStaticField<Player> s_local = Bind.StaticField<Player>(
            Motions.LocalPlayer);

        /// <summary>
        /// Factors are stored and looked up by the weapon's shared data rather than by the item
        /// instance.
        /// </summary>
        private static readonly GameField<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> s_kind =
            Bind.Field<ItemDrop.ItemData, ItemDrop.ItemData.SharedData>(Inventories.Shared);

        private static readonly GameField<Attack, float> s_range =
            Bind.Field<Attack, float>(Players.AttackRange);

        private static readonly GameField<Attack, Attack.AttackType> s_type =
            Bind.Field<Attack, Attack.AttackType>(Players.AttackType);

        /// <summary>
        /// Volatile, so a value written by OnStatus or Fault is seen by the next read on any
        /// thread; the other two flags are plain fields.
        /// </summary>
        private static volatile bool s_usable;
        private static bool s_hooked;
        private static bool s_closed;

        /// <summary>
        /// Hold and Product need all three flags, while the postfix and Observe check only
        /// s_usable.
        /// </summary>
        private static bool On => s_usable && s_hooked && !s_closed;

        // Hooks the attack start when the service is usable and the client is real; a headless
        // server hooks nothing. ServiceStates.Changed keeps the usable state current afterwards.
        internal static void Install(bool headless)
        {
            // Resets both flags, so an Install after Shutdown starts open again.
            s_closed = s_hooked = false;
            // Removing before adding keeps a single subscription however many times Install runs.
            ServiceStates.Changed -= OnStatus;
            ServiceStates.Changed += OnStatus;
            s_usable = Api.IsUsable("melee-reach");
            if (headless || !s_usable) return;
            try
            {
                // s_hooked is true only when Hooks.Postfix returns non-null; while it stays false,
                // On stays false and Hold refuses every factor.
                s_hooked = Hooks.Postfix(Registry.ServiceCatalog.MeleeReach, Players.AttackStart,
                    AccessTools.Method(typeof(MeleeReachDriver), nameof(StartPostfix))) != null;
            }
            catch (Exception e)
            {
                Fault("installing the melee reach hook", e);
            }
        }

        // An unusable transition ends the held factors and turns the hook silent at once.
        private static void OnStatus(ServiceStatus s)
        {
            if (s.Service != "melee-reach") return;
            if (!s.IsUsable) s_reaches.EndAll(HoldEnd.ServiceFault);
            s_usable = s.IsUsable;
        }

        // A binding error ends the held factors and reports the service as faulted.
        private static void Fault(string what, Exception e)
        {
            // Cleared first so that On turns false and Hold refuses new factors while EndAll runs.
            s_usable = false;
            s_reaches.EndAll(HoldEnd.ServiceFault);
            ServiceStates.Fault("melee-reach", what, e);
        }

        // The melee hook answers only the local player.
        private static bool IsLocal(Player p) => p != null && ReferenceEquals(p, s_local.Get());

        internal static ReachHandle Hold(Player player, ItemDrop.ItemData weapon, Source source,
            float factor)
        {
            if (!On) return null;
            try
            {
                if (player == null || weapon == null || Volund.Control.Callbacks.Guard.InCallback
                    || !IsLocal(player)) return null;
                var kind = s_kind.Get(weapon);
                if (kind == null) return null;
                var entry = s_reaches.Add(player, source, factor, kind);
                // Each refusal, a null entry from Add, and each fault return null instead of a
                // handle.
                return entry == null ? null : new ReachHandle(entry);
            }
            catch (Exception e)
            {
                Fault("holding a reach factor", e);
                return null;
            }
        }

        /// <summary>
        /// A null handle passes a null entry through to the store.
        /// </summary>
        internal static void Set(ReachHandle h, float factor) => s_reaches.Set(h?.Entry, factor);

        internal static void End(ReachHandle h) => s_reaches.End(h?.Entry, HoldEnd.Released);

        // The held product for a player and a weapon; 1 when the feature is off or nothing applies.
        internal static float Product(Player player, ItemDrop.ItemData weapon)
        {
            if (!On || player == null || weapon == null) return 1f;
            // Uses the same false argument as StartPostfix, so this read agrees with the factor
            // applied to the swing.
            try { return s_reaches.Product(player, false, s_kind.Get(weapon)); }
            catch (Exception e) { Fault("reading a reach factor", e); return 1f; }
        }

        private static void StartPostfix(Attack __instance, bool __result, Humanoid character,
            ItemDrop.ItemData weapon)
        {
            // __result is the original method's return value, so a failed start is left alone; an
            // empty store skips all work.
            if (!__result || s_reaches.Count == 0 || !s_usable) return;
            try
            {
                if (!ReferenceEquals(character, s_local.Get()) || weapon == null) return;
                var kind = s_kind.Get(weapon);
                if (!s_reaches.Holds(character, kind)) return;
                var type = s_type.Get(__instance);
                // Other attack types keep their range even when factors are held.
                if (type != Attack.AttackType.Horizontal && type != Attack.AttackType.Vertical) return;
                ref float range = ref s_range.Ref(__instance);
                // Scales the range in place through the ref; for example, a range of 2 with a
                // product of 1.5 becomes 3.
                range *= s_reaches.Product(character, false, kind);
            }
            catch (Exception e)
            {
                Fault("scaling a swing's reach", e);
            }
        }

        // Ends the factors held for any player other than the local one.
        internal static void Observe()
        {
            if (!s_usable || s_reaches.Count == 0) return;
            Player local;
            try { local = s_local.Get(); }
            catch (Exception e) { Fault("reading the local player", e); return; }
            // Player is a Unity object, so its bool test is false once destroyed, and a destroyed
            // local player is passed as a real null.
            s_reaches.EndOthers(local ? local : null);
        }

        internal static void Shutdown()
        {
            // Set before the store is cleared, so Hold returns null for any late request.
            s_closed = true;
            ServiceStates.Changed -= OnStatus;
            s_reaches.EndAll(HoldEnd.Shutdown);
        }

        /// <summary>
        /// Initialised last in text order, but no earlier initializer uses it, so it exists before
        /// any method runs.
        /// </summary>
        private static readonly Control.SpeedFactors s_reaches = new Control.SpeedFactors();
    }
}
