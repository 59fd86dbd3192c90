/*
 * Reads and writes custom item data for the game's items through ItemRecord schemas and an
 * ItemSession, and patches game methods so that the session's rules apply to equipping, splitting,
 * stacking, adding to inventories and upgrading. The public Read overloads turn drops, saved ZDO
 * data, item stands and armor stands into an ItemData and then decode it. Capture and
 * PrepareReturn hand inventory access to the session through the Bag adapter. Install must run
 * first: it rebuilds Session, adds Harmony prefixes, postfixes, finalizers and transpilers, and
 * only then sets Session.Enabled. The hooks share static state (_craft, _addition, Completing,
 * Moves, _dirty). Observe compares snapshots of the player's bag to raise Entered, Left, Equipped
 * and Unequipped events.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Volund.Control;
using Volund.Game;
using Volund.Registry;
using Volund.Registry.Dependencies;
using ItemData = ItemDrop.ItemData;

namespace Volund
{
    /// <summary>
    /// Every member is static, so all hooks read and write the same craft, addition,
    /// equip-completion and snapshot state; nested game calls are handled by saving and restoring
    /// that state in paired hooks.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// Set by Begin just before FinishQueuedEquip calls the real equip method and reset by End
        /// in its finally block, so TakeEquipCompletion can only match while that call is running.
        /// </summary>
        private static readonly QueuedEquip Completing = new();
        /// <summary>
        /// These two values let Observe skip a rescan when nothing is dirty, the local player is
        /// the same and no records were registered or removed since the last scan.
        /// </summary>
        private static Player _observedPlayer;
        private static int _observedRevision;
        /// <summary>
        /// The local player is read afresh from the bound static field on each access, so it can
        /// become null or change between two reads.
        /// </summary>
        private static Player Player => Local.Get();
        private static readonly GameStaticField<Player> Local = Bind.StaticField<Player>(
            MotionDependencies.LocalPlayer);
        /// <summary>
        /// When a whole stack is moved onto another item in the same bag, the emptied item is
        /// mapped here to the item that absorbed it. The keys are weak, so an entry does not keep a
        /// discarded item alive. Resolve walks these links.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemData, Follow> Moves = new();
        /// <summary>
        /// The hidden hand fields reuse the names "right" and "left", so Slot gives the same name
        /// whether an item sits in the visible or the hidden hand. Slot returns the first field
        /// that matches, in this order.
        /// </summary>
        private static readonly (string, GameField<Humanoid, ItemData>)[] Slots = {
            ("right", ItemBindings.Right),
            ("left", ItemBindings.Left),
            ("right", ItemBindings.HiddenRight),
            ("left", ItemBindings.HiddenLeft),
            ("chest", ItemBindings.Chest),
            ("legs", ItemBindings.Leg),
            ("helmet", ItemBindings.Helmet),
            ("shoulder", ItemBindings.Shoulder),
            ("utility", ItemBindings.Utility),
            ("ammo", ItemBindings.Ammo),
            ("trinket", ItemBindings.Trinket)
        };
        /// <summary>
        /// Caches each prefab's name against the weak GameObject key, so the weight and armour
        /// postfixes do not read the name on every call.
        /// </summary>
        private static readonly ConditionalWeakTable<GameObject, string> PrefabNames = new();
        private static readonly GameMethod<Func<Humanoid, ItemData, bool, bool>> Equip =
            Bind.Method<Func<Humanoid, ItemData, bool, bool>>(ItemDependencies.Equip);
        private static Dictionary<Guid, Observed> _previous = new();
        /// <summary>
        /// Install replaces this instance. ReadCore compares schema.Session by reference, so a
        /// schema created for an earlier session reads as Unusable after a reinstall.
        /// </summary>
        public static ItemSession Session { get; private set; } =
            new(Callbacks.Guard);
        /// <summary>
        /// Every public entry point catches exceptions and routes them here, so a failure is
        /// recorded against the "items" service and returned as Unusable instead of reaching the
        /// game method that called in.
        /// </summary>
        private static ItemResult Fault(string operation, Exception error)
        {
            ServiceStates.Fault("items", operation, error);
            return ItemResult.Unusable;
        }
        public static ItemResult Read(ItemRecord schema, ItemData item, out string value)
        {
            try { return ReadCore(schema, item, out value); }
            catch (Exception error) { value = null; return Fault("Read", error); }
        }

        /// <summary>
        /// All Read overloads finish here, and this is the only place that checks the schema
        /// belongs to the current Session. A null schema gives a null Session, which fails the
        /// check and returns Unusable.
        /// </summary>
        private static ItemResult ReadCore(ItemRecord schema, ItemData item, out string value)
        {
            value = null;
            if (!Session.Ready || !ReferenceEquals(schema?.Session, Session)) {
                return ItemResult.Unusable;
            }

            if (item != null) {
                // The value is decoded from the item's live custom-data dictionary. Any result
                // other than a thrown exception comes straight from schema.Decode.
                return schema.Decode(ItemBindings.Custom.Get(item), out value);
            }

            return ItemResult.Absent;
        }

        public static ItemResult Read(ItemRecord schema, ItemDrop drop, out string value)
        {
            try { return ReadCore(schema, drop, out value); }
            catch (Exception error) { value = null; return Fault("Read", error); }
        }

        private static ItemResult ReadCore(ItemRecord schema, ItemDrop drop, out string value)
        {
            value = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            // Unity's overloaded bool test treats a destroyed drop the same as a null one, so both
            // give Absent.
            if (!drop) {
                return ItemResult.Absent;
            }

            return Read(schema, ItemBindings.Drop.Get(drop), out value);
        }

        public static ItemResult Read(
            ItemRecord schema,
            ZDO zdo,
            ItemData template,
            int slot,
            out string value)
        {
            try { return ReadCore(schema, zdo, template, slot, out value); }
            catch (Exception error) { value = null; return Fault("Read", error); }
        }

        /// <summary>
        /// Rebuilds a stored item by cloning the template and loading the saved fields from the ZDO
        /// at the given slot. EndOfStreamException means the stored data ended early and gives
        /// Invalid. Any other exception reaches the public wrapper and is recorded as a fault.
        /// </summary>
        private static ItemResult ReadCore(
            ItemRecord schema,
            ZDO zdo,
            ItemData template,
            int slot,
            out string value)
        {
            value = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            if (zdo == null || template == null) {
                return ItemResult.Absent;
            }

            ItemData item = ItemBindings.Clone.Call(template);
            // The clone's custom data is emptied so the decoded value comes only from what Load
            // writes from the ZDO. Without this, the template's own entries would remain wherever
            // the saved data has none.
            ItemBindings.Custom.Get(item).Clear();
            try {
                ItemBindings.Load.Call(item, zdo, slot);
            } catch (EndOfStreamException) {
                return ItemResult.Invalid;
            }

            return Read(schema, item, out value);
        }

        public static ItemResult Read(
            ItemRecord schema,
            ItemStand stand,
            ItemData template,
            out string value)
        {
            try { return ReadCore(schema, stand, template, out value); }
            catch (Exception error) { value = null; return Fault("Read", error); }
        }

        /// <summary>
        /// An item stand holds a single item, so its ZDO is read with slot -1. The view must exist
        /// and the stand must report itself as occupied, otherwise the result is Absent.
        /// </summary>
        private static ItemResult ReadCore(
            ItemRecord schema,
            ItemStand stand,
            ItemData template,
            out string value)
        {
            value = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            if (!stand || !ItemBindings.StandView.Get(stand) ||
                !ItemBindings.StandOccupied.Call(stand)) {
                return ItemResult.Absent;
            }

            return Read(
                schema,
                ItemBindings.Zdo.Call(ItemBindings.StandView.Get(stand)),
                template,
                -1,
                out value);
        }

        public static ItemResult Read(
            ItemRecord schema,
            ArmorStand stand,
            int slot,
            ItemData template,
            out string value)
        {
            try { return ReadCore(schema, stand, slot, template, out value); }
            catch (Exception error) { value = null; return Fault("Read", error); }
        }

        private static ItemResult ReadCore(
            ItemRecord schema,
            ArmorStand stand,
            int slot,
            ItemData template,
            out string value)
        {
            value = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            // A slot is valid from 0 up to one less than the length of ArmorKeys. With 4 keys,
            // slots 0 to 3 pass and slot 4 gives Invalid. If ArmorKeys is null the length counts
            // as 0, so every slot is Invalid.
            if (slot < 0 || slot >= (ItemBindings.ArmorKeys.Get()?.Length ?? 0)) {
                return ItemResult.Invalid;
            }

            if (!stand || !ItemBindings.ArmorView.Get(stand) ||
                !ItemBindings.ArmorOccupied.Call(stand, slot)) {
                return ItemResult.Absent;
            }

            return Read(
                schema,
                ItemBindings.Zdo.Call(ItemBindings.ArmorView.Get(stand)),
                template,
                slot,
                out value);
        }

        /// <summary>
        /// Follows Moves until the item has no further link. For example, if A merged into B and B
        /// later merged into C, Resolve(A) returns C. A null input gives Absent and leaves current
        /// null.
        /// </summary>
        public static ItemResult Resolve(ItemData item, out ItemData current)
        {
            current = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            while (item != null && Moves.TryGetValue(item, out Follow next)) {
                item = next.Next;
            }
            current = item;
            return item == null ? ItemResult.Absent : ItemResult.Ok;
        }

        public static ItemResult Capture(
            ItemRecord schema,
            ItemData item,
            out ItemRef snapshot,
            Container container = null)
        {
            try { return CaptureCore(schema, item, out snapshot, container); }
            catch (Exception error) { snapshot = null; return Fault("Capture", error); }
        }

        private static ItemResult CaptureCore(
            ItemRecord schema,
            ItemData item,
            out ItemRef snapshot,
            Container container)
        {
            snapshot = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            Player player = Player;
            // The "is not null" check separates a container reference that was passed but has
            // since been destroyed (Stale) from no container at all, which falls back to the local
            // player's bag.
            if (container is not null && !container) {
                return ItemResult.Stale;
            }
            // Unity's bool test is also false for a null container, so this line reaches Absent
            // only when there is no container and no live local player.
            if (!container && !player) {
                return ItemResult.Absent;
            }

            // Bag picks the container's inventory when the container is alive and the player's
            // inventory otherwise. Session.Capture then works only through that adapter.
            ItemBag bag = new Bag(player, container);
            return Session.Capture(bag, item, schema, out snapshot);
        }

        public static ItemResult PrepareReturn(
            ItemRecord schema,
            ItemData template,
            string value,
            out ReturnedItem output)
        {
            try { return PrepareReturnCore(schema, template, value, out output); }
            catch (Exception error) { output = null; return Fault("PrepareReturn", error); }
        }

        /// <summary>
        /// Session.Ready is checked before the try block, so a session that is not ready gives
        /// Unusable without recording a fault.
        /// </summary>
        public static ItemResult PrepareReturn(
            ItemRecord schema,
            ItemDrop prefab,
            string value,
            out ReturnedItem output)
        {
            output = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            if (!prefab) {
                return ItemResult.Invalid;
            }

            try {
                // The drop's item data is cloned and its Prefab set to the prefab's GameObject, so
                // the Prefab check in PrepareReturnCore passes for items built from a drop prefab.
                ItemData item = ItemBindings.Clone.Call(ItemBindings.Drop.Get(prefab));
                ItemBindings.Prefab.Set(item, prefab.gameObject);
                return PrepareReturnCore(
                    schema,
                    item,
                    value,
                    out output);
            } catch (Exception error) {
                return Fault("PrepareReturn", error);
            }
        }

        private static ItemResult PrepareReturnCore(
            ItemRecord schema,
            ItemData template,
            string value,
            out ReturnedItem output)
        {
            output = null;
            if (!Session.Ready) {
                return ItemResult.Unusable;
            }

            // A template without a live prefab is Invalid, because every returned item must be
            // linked to a prefab.
            if (template == null || !ItemBindings.Prefab.Get(template)) {
                return ItemResult.Invalid;
            }

            // Cloning leaves the caller's template unchanged, and clearing Equipped stops the
            // returned copy from being marked as equipped. Session.Prepare then writes the value
            // into the clone's own custom data.
            ItemData item = ItemBindings.Clone.Call(template);
            ItemBindings.Equipped.Set(item, false);
            return Session.Prepare(
                schema,
                item,
                ItemBindings.Custom.Get(item),
                value,
                out output);
        }
        /// <summary>
        /// Returns true only when the session supplies fixed stats for this prefab's name. It
        /// returns false with zero outputs when fixed stats are off, the item is null, or its
        /// prefab is missing or destroyed.
        /// </summary>
        private static bool Fixed(ItemData item, out float weight, out float armour)
        {
            weight = armour = 0;
            if (!Session.HasFixedStats || item is null) {
                return false;
            }

            if (ItemBindings.Prefab.Get(item) is not { } prefab || !prefab) {
                return false;
            }

            return Session.TryFixedStats(
                PrefabNames.GetValue(prefab, p => p.name),
                out weight,
                out armour);
        }
        /// <summary>
        /// Postfix on the armour getter: it overrides the game's value only for prefabs that have
        /// fixed stats.
        /// </summary>
        private static void Armour(ItemData __instance, ref float __result)
        {
            if (Fixed(__instance, out _, out float a)) {
                __result = a;
            }
        }
        /// <summary>
        /// Postfix on total weight. A negative stackOverride means the current stack size is used.
        /// With a fixed weight of 2.5 and a stack of 4, override -1 gives 10 and override 3 gives
        /// 7.5.
        /// </summary>
        private static void Weight(ItemData __instance, int stackOverride, ref float __result)
        {
            if (Fixed(__instance, out float w, out _)) {
                __result = w * (stackOverride < 0 ? ItemBindings.Stack.Get(__instance) : stackOverride);
            }
        }
        private static void UnitWeight(ItemData __instance, ref float __result)
        {
            if (Fixed(__instance, out float w, out _)) {
                __result = w;
            }
        }
        /// <summary>
        /// Reads the x and y fields of the Vector2i through reflected FieldInfos and joins them as
        /// "x,y", for example "3,1". Events use this form for inventory positions.
        /// </summary>
        private static string GridSlot(ItemData item)
        {
            Vector2i value = ItemBindings.Position.Get(item);
            return Bind.Resolved<FieldInfo>(ItemDependencies.GridX).GetValue(value)?.ToString() + "," +
                Bind.Resolved<FieldInfo>(ItemDependencies.GridY).GetValue(value)?.ToString();
        }
        /// <summary>
        /// Compares by reference against each equipment field of the player and returns the first
        /// slot name found, or null when the item is not equipped.
        /// </summary>
        private static string Slot(Player player, ItemData item)
        {
            foreach ((string name, GameField<Humanoid, ItemData> field) in Slots) {
                if (ReferenceEquals(field.Get(player), item)) return name;
            }

            return null;
        }
        /// <summary>
        /// Rebuilds Session with a Health reporter. It returns early, leaving Enabled unset, when
        /// the items service is not usable. The fixed-stat hooks are optional. Every later hook is
        /// required: a failure throws before Enabled is set, so the session only becomes enabled
        /// once all required patches are in place.
        /// </summary>
        internal static void Install()
        {
            Session = new(Callbacks.Guard) { Health = new Health() };
            if (!Api.IsUsable("items")) return;
            var fixedHooks = new[] {
                Hooks.Postfix(ServiceCatalog.Items, ItemDependencies.Weight, PatchMethod("Weight"), 400),
                Hooks.Postfix(ServiceCatalog.Items, ItemDependencies.UnitWeight, PatchMethod("UnitWeight"), 400),
                Hooks.Postfix(ServiceCatalog.Items, ItemDependencies.Armour, PatchMethod("Armour"), 400)
            };
            // The three stat postfixes are used all together or not at all, so weight, unit weight
            // and armour never disagree about fixed stats.
            Session.FixedStatsEnabled = fixedHooks.All(h => h != null);
            if (!Session.FixedStatsEnabled) {
                // Hooks that did install are disposed when any of the three failed, so no partial
                // set of stat patches stays active.
                foreach (Hook hook in fixedHooks) hook?.Dispose();
                VolundPlugin.Warn(
                    "Volund: fixed item stats unavailable. Item records remain active.");
            }
            // For each pair below, a prefix runs before the game method and a postfix after it, so
            // the prefix can veto the call or pass state to the postfix.
            InstallHook(ItemDependencies.Equip, "OnEquip", true);
            InstallHook(ItemDependencies.Equip, "AfterEquipment", false);
            InstallHook(ItemDependencies.Unequip, "AfterEquipment", false);
            InstallHook(ItemDependencies.Changed, "AfterInventory", false);
            InstallHook(ItemDependencies.Place, "OnPlace", true);
            InstallHook(ItemDependencies.Place, "AfterPlace", false);
            InstallHook(ItemDependencies.Move, "BeforeMove", true);
            InstallHook(ItemDependencies.Move, "AfterMove", false);
            // The stacking of world drops is changed at the IL level because the capacity test
            // sits inside the game method. WorldStack throws if it cannot find that test.
            var world = Hooks.Transpiler(
                ServiceCatalog.Items,
                ItemDependencies.AutoStack,
                typeof(Items).GetMethod(
                    nameof(WorldStack),
                    BindingFlags.Static | BindingFlags.NonPublic));
            if (world == null) throw new InvalidOperationException("World merge hook failed");
            InstallHook(ItemDependencies.CanAdd, "CanAdd", false);
            InstallHook(ItemDependencies.GroundSplit, "GroundSplit", true);
            var upgrade = Hooks.Transpiler(
                ServiceCatalog.Items,
                ItemDependencies.Craft,
                typeof(Items).GetMethod(
                    nameof(CraftEdges),
                    BindingFlags.Static | BindingFlags.NonPublic));
            if (upgrade == null) throw new InvalidOperationException("Upgrade hook failed");
            InstallHook(ItemDependencies.Slot, "FactoryCell", true);
            InstallHook(ItemDependencies.Craft, "BeginCraft", true);
            // EndCraft and EndAdd are finalizers, so the saved _craft and _addition values are
            // restored even when the patched method throws.
            InstallHook(ItemDependencies.Craft, "EndCraft", false, true);
            InstallHook(ItemDependencies.Add, "BeginAdd", true);
            InstallHook(ItemDependencies.Add, "EndAdd", false, true);
            InstallHook(ItemDependencies.AddAt, "BeginAddAt", true);
            InstallHook(ItemDependencies.AddAt, "EndAdd", false, true);
            // Both inventory add methods get the same call replacements, which send target and
            // cell lookups to the current Addition plan.
            foreach (var dependency in new[]{ItemDependencies.Add, ItemDependencies.AddAt}) {
                if (Hooks.Transpiler(
                    ServiceCatalog.Items,
                    dependency,
                    PatchMethod("AddEdges")) == null) {
                    throw new InvalidOperationException(
                        "Inventory allocation hook failed");
                }
            }
            Session.Enabled = true;
        }

        /// <summary>
        /// Installed under its own service entry and kept apart from Install, so equip completion
        /// is patched on its own. A failure throws.
        /// </summary>
        internal static void InstallEquipCompletion()
        {
            if (Hooks.Transpiler(
                ServiceCatalog.EquipCompletion,
                ItemDependencies.AdvanceQueue,
                PatchMethod("QueueEquipEdge")) == null) {
                throw new InvalidOperationException("Equip completion hook failed");
            }
        }

        /// <summary>
        /// Finds the one equip call inside the queue-advance method. It checks that the three
        /// preceding instructions load a local, load the action's item field and push true, then
        /// pushes that local again and sends the call to FinishQueuedEquip, which also receives the
        /// action object. Anything other than exactly one match throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> QueueEquipEdge(
            IEnumerable<CodeInstruction> instructions)
        {
            var body = instructions.ToList();
            var count = 0;
            for (var i = 0; i < body.Count; i++) {
                var code = body[i];
                if (code.Calls((MethodInfo)ItemDependencies.Equip.Resolved)) {
                    // When fewer than three instructions come before the call, source is empty, so
                    // the test below throws before body[i - 2] is read.
                    var source = i >= 3 ? body[i - 3].opcode.Name : "";
                    if ((source != "ldloc" &&
                        !source.StartsWith("ldloc.", StringComparison.Ordinal)) ||
                        !body[i - 2].LoadsField((FieldInfo)ItemDependencies.ActionItem.Resolved, false) ||
                        body[i - 1].opcode != OpCodes.Ldc_I4_1) {
                        throw new InvalidOperationException(
                            "Queued equip item source changed.");
                    }
                    // The labels move to the inserted load, so a branch that targeted the call
                    // still pushes the action before the call runs.
                    yield return new CodeInstruction(body[i - 3].opcode, body[i - 3].operand)
                        .MoveLabelsFrom(code);
                    code.opcode = OpCodes.Call;
                    code.operand = PatchMethod("FinishQueuedEquip");
                    count++;
                }
                yield return code;
            }
            if (count != 1) throw new InvalidOperationException(
                "Expected one queued EquipItem call.");
        }

        /// <summary>
        /// Its parameters match the stack after rewriting: owner, item and the effects flag from
        /// the original call, then the action. Completing is reset in finally, so an equip that
        /// throws does not leave a matchable completion behind.
        /// </summary>
        private static bool FinishQueuedEquip(
            Humanoid owner,
            ItemData item,
            bool effects,
            object action)
        {
            Completing.Begin(owner, item, action);
            try { return Equip.Call(owner, item, effects); }
            finally { Completing.End(); }
        }

        /// <summary>
        /// Succeeds only during FinishQueuedEquip, for the same owner, item and action, while
        /// equip completion is usable, and at most once, because a successful take clears the item.
        /// </summary>
        public static bool TakeEquipCompletion(Humanoid owner, ItemData item, object action) =>
            Completing.Take(owner, item, action);

        /// <summary>
        /// Only equipment changes of the local player mark the snapshot dirty; the rescan happens
        /// in Observe.
        /// </summary>
        private static void AfterEquipment(Humanoid __instance)
        {
            if (Session.Ready && __instance == Player) _dirty = true;
        }

        /// <summary>
        /// Inventory changes matter only when they happen in the local player's own bag.
        /// </summary>
        private static void AfterInventory(Inventory __instance)
        {
            if (Session.Ready && Player &&
                ReferenceEquals(ItemBindings.PlayerBag.Call(Player), __instance)) {
                _dirty = true;
            }
        }

        /// <summary>
        /// Returning true lets the game equip. Only equips by the local, owner-controlled player
        /// are sent to the session. The predicate records this player and bag, so the session can
        /// check later that the player is still local and owner-controlled and that the item is
        /// still in the bag.
        /// </summary>
        private static bool OnEquip(Humanoid __instance, ItemData item)
        {
            if (!Session.Ready || item == null || !Player || __instance != Player ||
                !ItemBindings.PlayerOwner.Call(Player)) return true;
            Player player = Player;
            Inventory bag = ItemBindings.PlayerBag.Call(player);
            return Session.MayEquip(ItemBindings.Custom.Get(item), "equip", schema => schema.Active &&
                player && player == Player && ItemBindings.PlayerOwner.Call(player) &&
                ItemBindings.List.Call(bag).Contains(item));
        }

        /// <summary>
        /// Passes the occupant of the target cell and the source stack size from OnPlace to
        /// AfterPlace.
        /// </summary>
        private sealed class Placement
        {
            internal ItemData Target;
            internal int Count;
        }

        /// <summary>
        /// Moving the whole stack into an empty cell needs no check and leaves the state null. A
        /// split or a drop onto an occupied cell goes to Session.Allow. For example, moving 2 of a
        /// stack of 5 into an empty cell calls Allow(source data, null, 2).
        /// </summary>
        private static bool OnPlace(Inventory __instance, ItemData item, int amount, int x, int y, out Placement __state)
        {
            __state = null;
            if (!Session.Ready || item == null) return true;
            ItemData target = ItemBindings.At.Call(__instance, x, y);
            int stack = ItemBindings.Stack.Get(item);
            if ((target == null && amount >= stack)) return true;
            __state = new Placement { Target = target, Count = stack };
            return Session.Allow(
                ItemBindings.Custom.Get(item),
                target == null ? null : ItemBindings.Custom.Get(target),
                amount);
        }

        private static void AfterPlace(Inventory __instance, ItemData item, int x, int y, Placement __state)
        {
            // Events fire only when the source stack actually shrank, and only for the local
            // player's owned bag.
            if (!Session.Ready || __state == null ||
                ItemBindings.Stack.Get(item) >= __state.Count) return;
            if (!Player || !ItemBindings.PlayerOwner.Call(Player) ||
                !ReferenceEquals(ItemBindings.PlayerBag.Call(Player), __instance)) return;
            // An empty target cell means a new stack was created, so the event reports whatever
            // item now sits at x,y. Otherwise the existing target is reported as Merged.
            Emit(
                __state.Target == null ? ItemEventKind.Entered : ItemEventKind.Merged,
                __state.Target ?? ItemBindings.At.Call(__instance, x, y),
                "inventory");
        }

        /// <summary>
        /// Finds the single bgt whose operands come from a local drop's item data and its stack
        /// field. After it, inserts a call to WorldPair with this and that local, plus a brfalse to
        /// the same target, so a refused pair takes the same branch as a comparison that failed for
        /// capacity. Starting at i = 4 keeps i - 4 in range.
        /// </summary>
        private static IEnumerable<CodeInstruction> WorldStack(
            IEnumerable<CodeInstruction> original)
        {
            List<CodeInstruction> instructions = original.ToList();
            var count = 0;
            for (var i = 4; i < instructions.Count; i++) {
                if (instructions[i].opcode != OpCodes.Bgt &&
                    instructions[i].opcode != OpCodes.Bgt_S) continue;
                if (!instructions[i - 2].LoadsField(
                        (FieldInfo)ItemDependencies.Stack.Resolved, false) ||
                    !instructions[i - 3].LoadsField(
                        (FieldInfo)ItemDependencies.Drop.Resolved, false) ||
                    !instructions[i - 4].opcode.Name.StartsWith(
                        "ldloc", StringComparison.Ordinal)) continue;
                instructions.InsertRange(i + 1, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(
                        instructions[i - 4].opcode,
                        instructions[i - 4].operand),
                    new CodeInstruction(
                        OpCodes.Call,
                        typeof(Items).GetMethod(
                            nameof(WorldPair),
                            BindingFlags.Static | BindingFlags.NonPublic)),
                    new CodeInstruction(OpCodes.Brfalse, instructions[i].operand)
                });
                count++;
            }
            if (count != 1) throw new InvalidOperationException(
                "Expected one whole-drop capacity comparison");
            return instructions;
        }

        /// <summary>
        /// Returning true lets the merge go ahead. When the session is not ready, merges are never
        /// blocked. Otherwise the static WorldMerge decides from the custom data of the two items.
        /// </summary>
        private static bool WorldPair(ItemDrop destination, ItemDrop source)
        {
            return !Session.Ready ||
                ItemSession.WorldMerge(
                    ItemBindings.Custom.Get(ItemBindings.Drop.Get(source)),
                    ItemBindings.Custom.Get(ItemBindings.Drop.Get(destination)));
        }

        /// <summary>
        /// Ground-split prefix: the check applies only to the local player dropping part of a
        /// stack. With a stack of 10, dropping 3 calls Allow(data, null, 3), while dropping all 10
        /// goes through without a check.
        /// </summary>
        private static bool GroundSplit(
            Humanoid __instance,
            ItemData item,
            int amount)
        {
            return !Session.Ready || item == null || __instance != Player ||
                amount >= ItemBindings.Stack.Get(item) ||
                Session.Allow(ItemBindings.Custom.Get(item), null, amount);
        }

        /// <summary>
        /// Holds an upgrade in progress: the original item and its cell, the data to copy onto the
        /// replacement, a copy of the original's custom data for change detection, and the Reserved
        /// and Creating phase flags.
        /// </summary>
        private sealed class Craft
        {
            internal Inventory Bag;
            internal ItemData Original;
            internal Dictionary<string, string> Data;
            internal Player Owner;
            internal bool Reserved;
            internal bool Creating;
            internal Vector2i Position;
            internal Dictionary<string, string> Expected;
        }

        /// <summary>
        /// Hands the outer _craft to __state for EndCraft to restore, then clears it. Unmanaged or
        /// missing originals go through unchanged. For a managed original, every condition must
        /// hold or the craft is skipped. The final assignment runs only after all checks pass and
        /// always tests true.
        /// </summary>
        private static bool BeginCraft(InventoryGui __instance, Player player, out Craft __state)
        {
            __state = _craft;
            _craft = null;
            if (!Session.Ready) return true;
            ItemData original = ItemBindings.Upgrade.Get(__instance);
            return original is null || !Managed(original) ? true :
                player && player == Player &&
                    ItemBindings.PlayerOwner.Call(player) &&
                    ItemBindings.Stack.Get(original) == 1 &&
                    ValidCell(
                        ItemBindings.PlayerBag.Call(player),
                        ItemBindings.Position.Get(original),
                        original) &&
                    Session.UpgradeData(
                        ItemBindings.Custom.Get(original),
                        out Dictionary<string, string> data) &&
                    (_craft = new() {
                        Bag = ItemBindings.PlayerBag.Call(player),
                        Owner = player,
                        Original = original,
                        Data = data,
                        Position = ItemBindings.Position.Get(original),
                        Expected = new(ItemBindings.Custom.Get(original))
                    }) is not null;
        }

        /// <summary>
        /// Runs as a finalizer, so the outer craft state comes back even after an exception,
        /// dropping whatever this call left in _craft.
        /// </summary>
        private static void EndCraft(Craft __state) => _craft = __state;

        /// <summary>
        /// Replaces the one Remove call with ReserveOld and all four factory calls with
        /// CreateReplacement, and inserts CompleteBreak before the first of the two BreakRefund
        /// loads. The static replacements take the instance as their first parameter, so the stack
        /// layout is unchanged. Any other count throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> CraftEdges(IEnumerable<CodeInstruction> instructions)
        {
            var removes = 0;
            var factories = 0;
            var breaks = 0;
            foreach (CodeInstruction code in instructions) {
                if (code.Calls((MethodInfo)ItemDependencies.Remove.Resolved)) {
                    code.opcode = OpCodes.Call;
                    code.operand = PatchMethod("ReserveOld");
                    removes++;
                } else if (code.Calls((MethodInfo)ItemDependencies.Factory.Resolved)) {
                    code.opcode = OpCodes.Call;
                    code.operand = PatchMethod("CreateReplacement");
                    factories++;
                } else if (code.LoadsField((FieldInfo)ItemDependencies.BreakRefund.Resolved, false)) {
                    breaks++;
                    if (breaks == 1) yield return new CodeInstruction(
                        OpCodes.Call,
                        PatchMethod("CompleteBreak"));
                }
                yield return code;
            }
            if (removes != 1 || factories != 4 || breaks != 2) {
                throw new InvalidOperationException("Unrecognized crafting replacement paths");
            }
        }

        /// <summary>
        /// GetMethod returns null for a name that does not match a private static method of Items,
        /// so every hook name string must match a method name exactly.
        /// </summary>
        private static MethodInfo PatchMethod(string name) => typeof(Items).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);

        /// <summary>
        /// Checks the whole craft again before each step: the session is ready, the owner is alive,
        /// local and owner-controlled, the bag is the same, the original is still in its cell with
        /// a stack of 1, and its custom data still equals the copy made at the start.
        /// </summary>
        private static bool Current(Craft craft) => Session.Ready && craft.Owner &&
            craft.Owner == Player && ItemBindings.PlayerOwner.Call(craft.Owner) &&
            ReferenceEquals(ItemBindings.PlayerBag.Call(craft.Owner), craft.Bag) &&
            ValidCell(craft.Bag, craft.Position, craft.Original) &&
            ItemBindings.Stack.Get(craft.Original) == 1 &&
            ItemSession.Equal(craft.Expected, ItemBindings.Custom.Get(craft.Original));

        /// <summary>
        /// Other removals pass through to the real Remove. For the tracked upgrade, the original is
        /// kept in its cell and marked Reserved, so BeginAddAt can later swap the new item into the
        /// same list entry. The return value reports whether the craft is still current.
        /// </summary>
        private static bool ReserveOld(Inventory bag, ItemData original)
        {
            if (_craft is null || !ReferenceEquals(_craft.Bag, bag) ||
                !ReferenceEquals(_craft.Original, original)) {
                return ItemBindings.Remove.Call(bag, original);
            }
            _craft.Reserved = true;
            return Current(_craft);
        }

        /// <summary>
        /// On the path that reaches BreakRefund, the removal that ReserveOld put off is done here,
        /// but only if the craft is still current. _craft is cleared first, so no later step sees
        /// this craft.
        /// </summary>
        private static void CompleteBreak()
        {
            Craft craft = _craft;
            if (craft is not { Reserved: true }) return;
            _craft = null;
            if (Current(craft)) {
                ItemBindings.Remove.Call(craft.Bag, craft.Original);
            }
        }

        /// <summary>
        /// Calls that are unrelated, or that come before Reserved is set, use the real factory. For
        /// the reserved craft it returns null unless the craft is current, the position is the
        /// original's cell and the count is 1. During the factory call Creating is set and
        /// dropIfFull is forced to false.
        /// </summary>
        private static ItemData CreateReplacement(
            Inventory bag,
            string name,
            int count,
            int quality,
            int variant,
            long crafter,
            string crafterName,
            Vector2i pos,
            bool cheated,
            bool pickedUp,
            bool dropIfFull)
        {
            Craft craft = _craft;
            if (craft is not { Reserved: true } ||
                !ReferenceEquals(bag, craft.Bag)) {
                return ItemBindings.Factory.Call(bag, name, count, quality, variant, crafter, crafterName, pos, cheated, pickedUp, dropIfFull);
            }
            if (!Current(craft) || !Equals(pos, craft.Position) || count != 1)
                return null;
            craft.Creating = true;
            try {
                return ItemBindings.Factory.Call(bag, name, count, quality, variant, crafter,
                    crafterName, pos, cheated, pickedUp, false);
            } finally { craft.Creating = false; }
        }

        /// <summary>
        /// While the replacement is being created, the game's free-slot lookup for this bag returns
        /// the original's cell and the original method is skipped.
        /// </summary>
        private static bool FactoryCell(Inventory __instance, ref Vector2i __result)
        {
            if (_craft?.Creating != true ||
                !ReferenceEquals(_craft.Bag, __instance)) return true;
            __result = _craft.Position;
            return false;
        }

        /// <summary>
        /// True when x,y lies inside the bag's width and height and the item there is the expected
        /// reference. Passing null for expected therefore tests for an empty cell.
        /// </summary>
        private static bool ValidCell(Inventory bag, Vector2i pos, ItemData expected)
        {
            var x = (int)Bind.Resolved<FieldInfo>(ItemDependencies.GridX).GetValue(pos);
            var y = (int)Bind.Resolved<FieldInfo>(ItemDependencies.GridY).GetValue(pos);
            return ItemBag.InBounds(x, y,
                ItemBindings.Width.Call(bag),
                ItemBindings.Height.Call(bag)) &&
                ReferenceEquals(ItemBindings.At.Call(bag, x, y), expected);
        }

        /// <summary>
        /// The room left on a stack is the shared max stack minus the current stack. With a max of
        /// 50 and a stack of 32, this gives 18.
        /// </summary>
        private static int Space(ItemData item) => ItemBindings.Max.Get(ItemBindings.Shared.Get(item)) - ItemBindings.Stack.Get(item);

        /// <summary>
        /// An item counts as managed when any custom-data key starts with the "volund.item/"
        /// prefix.
        /// </summary>
        private static bool Managed(ItemData item) => ItemBindings.Custom.Get(item).Keys.Any(key => key.StartsWith("volund.item/", StringComparison.Ordinal));

        /// <summary>
        /// Stacking candidates are the other items with the same quality, world level and shared
        /// name that SameType also accepts. The source item itself is excluded.
        /// </summary>
        private static IEnumerable<ItemData> Matches(Inventory bag, ItemData source)
        {
            var name = ItemBindings.Name.Get(ItemBindings.Shared.Get(source));
            return ItemBindings.List.Call(bag).Where(i =>
                !ReferenceEquals(i, source) &&
                ItemBindings.Quality.Get(i) == ItemBindings.Quality.Get(source) &&
                ItemBindings.World.Get(i) == ItemBindings.World.Get(source) &&
                ItemBindings.Name.Get(ItemBindings.Shared.Get(i)) == name &&
                ItemBindings.SameType.Call(i, source));
        }

        /// <summary>
        /// True when any Harmony patch owner is registered on the free-stack lookup. In that case
        /// the candidate list is narrowed to the item Find returns.
        /// </summary>
        private static bool CustomFinder() => Harmony.GetPatchInfo(
            (MethodInfo)ItemDependencies.FreeStack.Resolved)?.Owners.Count > 0;

        /// <summary>
        /// Keeps only the item Find returns, and only if it is already one of the candidates, so
        /// the result has either one item or none.
        /// </summary>
        private static ItemData[] Confirmed(Inventory bag, ItemData source, ItemData[] candidates)
        {
            var target = ItemBindings.Find.Call(
                bag,
                ItemBindings.Name.Get(ItemBindings.Shared.Get(source)),
                ItemBindings.Quality.Get(source),
                ItemBindings.World.Get(source));
            return target is { } found && Array.IndexOf(candidates, found) >= 0
                ? new[] { found }
                : Array.Empty<ItemData>();
        }

        /// <summary>
        /// Returns null to leave the addition to the game: when the session is not ready, or when
        /// neither the source nor any same-name item in the bag is managed. Otherwise it builds a
        /// PickupPlan over the eligible stacks. Each target must allow a one-unit merge. The free
        /// cell adds a full max stack of room only if it is empty and in bounds.
        /// </summary>
        private static PickupPlan<ItemData> Plan(
            Inventory bag,
            ItemData source,
            int count,
            Vector2i? requested,
            out Vector2i cell)
        {
            cell = default;
            if (!Session.Ready) return null;
            if (!Managed(source)) {
                string name = ItemBindings.Name.Get(ItemBindings.Shared.Get(source));
                if (!ItemBindings.List.Call(bag).Any(
                    target => ItemBindings.Name.Get(ItemBindings.Shared.Get(target)) == name &&
                        Managed(target))) {
                    return null;
                }
            }
            ItemData[] eligible = Matches(bag, source).ToArray();
            if (CustomFinder()) eligible = Confirmed(bag, source, eligible);
            // A requested position wins. Otherwise the cell comes from the game's slot lookup with
            // the source's top-first preference.
            cell = requested ?? ItemBindings.Slot.Call(
                bag,
                ItemBindings.TopFirst.Call(bag, source));
            var free = ValidCell(bag, cell, null)
                ? ItemBindings.Max.Get(ItemBindings.Shared.Get(source)) : 0;
            return new PickupPlan<ItemData>(
                count,
                eligible,
                Space,
                target => Session.Allow(
                    ItemBindings.Custom.Get(source),
                    ItemBindings.Custom.Get(target),
                    1),
                free);
        }

        /// <summary>
        /// Only ever turns a true result into false. A stack of 0 or less means the item's whole
        /// current stack, and a null plan keeps the game's true.
        /// </summary>
        private static void CanAdd(
            Inventory __instance,
            ItemData item,
            int stack,
            ref bool __result)
        {
            if (!__result || item is null) return;
            __result = Plan(
                __instance,
                item,
                stack <= 0 ? ItemBindings.Stack.Get(item) : stack,
                null,
                out _)?.Fits ?? true;
        }

        /// <summary>
        /// Records whether this is a move of the full stack inside one inventory to a cell that was
        /// empty before the move. Only that case is examined afterwards.
        /// </summary>
        private static void BeforeMove(
            Inventory __instance,
            Inventory fromInventory,
            ItemData item,
            int amount,
            int x,
            int y,
            out bool __state)
        {
            __state = Session.Ready && ReferenceEquals(__instance, fromInventory) && item != null &&
                amount == ItemBindings.Stack.Get(item) &&
                ItemBindings.At.Call(__instance, x, y) == null;
        }

        private static void AfterMove(
            Inventory __instance,
            Inventory fromInventory,
            ItemData item,
            int x,
            int y,
            bool __result,
            bool __state)
        {
            // Continues only if the move succeeded in the same inventory and left the moved item
            // with a stack of 0.
            if (!__state || !Session.Ready || !__result ||
                !ReferenceEquals(fromInventory, __instance) ||
                ItemBindings.Stack.Get(item) != 0) {
                return;
            }

            ItemData combined = ItemBindings.At.Call(__instance, x, y);
            if (combined != null && !ReferenceEquals(combined, item)) {
                // The session and Moves both learn that the emptied item now lives on in the item
                // at the target cell, so Resolve on old references leads to it.
                Session.Follow(item, combined);
                Moves.GetOrCreateValue(item).Next = combined;
            }
            _dirty = true;
        }

        /// <summary>
        /// One entry per active Add or AddAt call. Previous links the entries into a stack for
        /// nested calls, and Counts keeps each chosen target's stack size from before its first
        /// use, so EndAdd can tell which ones grew.
        /// </summary>
        private sealed class Addition
        {
            internal Addition Previous;
            internal Inventory Bag;
            internal ItemData Source;
            internal readonly Dictionary<ItemData, int> Counts = new();
            internal PickupPlan<ItemData> Plan;
            internal Vector2i Cell;
        }

        private static Addition _addition;

        private static bool BeginAdd(Inventory __instance, ItemData item, out Addition __state) => BeginAddition(__instance, item, null, out __state);

        private static Craft _craft;

        /// <summary>
        /// Outside an upgrade replacement this is an ordinary addition. During one, the game's
        /// method is always skipped. The new item is committed only if it goes to the original's
        /// cell, shares its prefab and the craft is still current. It then receives the stored data
        /// and takes the original's place in the list.
        /// </summary>
        private static bool BeginAddAt(Inventory __instance, ItemData item, Vector2i pos, ref bool __result, out Addition __state)
        {
            if (_craft is not { Creating: true } craft ||
                !ReferenceEquals(craft.Bag, __instance)) {
                return BeginAddition(__instance, item, pos, out __state);
            }
            __state = null;
            __result = false;
            if (!Equals(pos, craft.Position) ||
                ItemBindings.Prefab.Get(item) !=
                    ItemBindings.Prefab.Get(craft.Original) ||
                !Current(craft)) {
                return false;
            }
            var items = ItemBindings.List.Call(__instance);
            var i = items.IndexOf(craft.Original);
            if (i < 0) return false;
            foreach (var field in craft.Data)
                ItemBindings.Custom.Get(item)[field.Key] = field.Value;
            ItemBindings.Position.Set(item, pos);
            // The notify delegate is fetched before the list is changed, so a failure to get it
            // happens before the swap.
            var changed = ItemBindings.Changed.Call;
            items[i] = item;
            craft.Creating = false;
            _craft = null;
            __result = true;
            // At this point the swap has been made and __result is true, so a failed notification
            // is only recorded as a fault.
            try { changed(__instance, true, false); } catch (Exception error) {
                Fault("notifying the committed upgrade", error);
            }
            return false;
        }

        /// <summary>
        /// The state is pushed before planning, so the EndAdd finalizer always pops exactly this
        /// entry. A null plan lets the game run. Otherwise the game method runs only if the plan
        /// fits.
        /// </summary>
        private static bool BeginAddition(
            Inventory bag,
            ItemData item,
            Vector2i? pos,
            out Addition state)
        {
            state = new() { Bag = bag, Source = item, Previous = _addition };
            _addition = state;
            state.Plan = Plan(
                bag,
                item,
                ItemBindings.Stack.Get(item),
                pos,
                out state.Cell);
            return state.Plan is null || (Session.Ready && state.Plan.Fits);
        }

        /// <summary>
        /// Restores the outer addition and raises Merged for each chosen target whose stack is now
        /// larger than recorded, but only when the bag is the local player's own inventory.
        /// </summary>
        private static void EndAdd(Addition __state)
        {
            if (__state is null) return;
            _addition = __state.Previous;
            if (!Session.Ready || __state.Counts.Count == 0 || !Player ||
                !ItemBindings.PlayerOwner.Call(Player) ||
                !ReferenceEquals(ItemBindings.PlayerBag.Call(Player), __state.Bag)) return;
            foreach (KeyValuePair<ItemData, int> final in __state.Counts) {
                if (ItemBindings.Stack.Get(final.Key) > final.Value)
                    Emit(ItemEventKind.Merged, final.Key, "inventory");
            }
        }

        /// <summary>
        /// Sends the single free-stack lookup to PickTarget and every slot lookup to PickCell, so
        /// the game's add loop uses the current plan. More or fewer than one free-stack call
        /// throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> AddEdges(IEnumerable<CodeInstruction> instructions)
        {
            var finds = 0;
            foreach (CodeInstruction code in instructions) {
                if (code.Calls((MethodInfo)ItemDependencies.FreeStack.Resolved)) {
                    code.opcode = OpCodes.Call;
                    code.operand = PatchMethod("PickTarget");
                    finds++;
                } else if (code.Calls((MethodInfo)ItemDependencies.Slot.Resolved)) {
                    code.opcode = OpCodes.Call;
                    code.operand = PatchMethod("PickCell");
                }
                yield return code;
            }
            if (finds != 1) throw new InvalidOperationException("Expected a single automatic stack lookup");
        }

        /// <summary>
        /// Inside a planned addition to this bag, each call returns the plan's next target, or null
        /// when none is left. A target's stack is recorded the first time it is picked. For
        /// example, 30 recorded and 50 at the end makes EndAdd raise Merged.
        /// </summary>
        private static ItemData PickTarget(Inventory bag, string name, int quality, float level)
        {
            if (_addition is not { } current || !ReferenceEquals(current.Bag, bag) || current.Plan is null) {
                return ItemBindings.Find.Call(bag, name, quality, level);
            }
            var chosen = current.Plan.Next();
            if (chosen != null && !current.Counts.ContainsKey(chosen))
                current.Counts[chosen] = ItemBindings.Stack.Get(chosen);
            return chosen;
        }

        /// <summary>
        /// Inside a planned addition to this bag, the cell chosen by Plan is returned instead of a
        /// fresh lookup.
        /// </summary>
        private static Vector2i PickCell(Inventory bag, bool topFirst) =>
            _addition is { } current && ReferenceEquals(current.Bag, bag) && current.Plan is not null
                ? current.Cell
                : ItemBindings.Slot.Call(bag, topFirst);

        private static void Emit(ItemEventKind kind, ItemData item, string slot)
        {
            // No events are raised while a session callback is running, which stops a callback
            // from setting off further events.
            if (item == null || Session.Guard.InCallback) return;
            Session.Notify(
                kind,
                item,
                ItemBindings.Custom.Get(item),
                slot == "inventory" ? GridSlot(item) : slot);
        }
        private sealed class Observed
        {
            internal ItemData Item;
            internal string Slot;
            internal string Grid;
            internal Dictionary<string, string> Data;
        }
        private static bool _dirty = true;

        /// <summary>
        /// Takes a snapshot of the local player's items that carry any registered record key and
        /// compares it with the previous snapshot. Missing items raise Left, new ones Entered. Slot
        /// changes raise Unequipped for the old slot before Equipped for the new one, for example
        /// "right" and then "left". Nothing runs unless some record has Events.
        /// </summary>
        internal static void Observe()
        {
            if (!Session.Ready || Session.Guard.InCallback ||
                !Session.Records.Values.Any(r => r.Events != null)) return;
            if (!_dirty && _observedPlayer == Player &&
                _observedRevision == Session.RegistrationRevision) return;
            _observedRevision = Session.RegistrationRevision;
            _dirty = false;
            _observedPlayer = Player;
            Dictionary<Guid, Observed> now = new();
            Player player = Player;
            // Without a live, owner-controlled player the new snapshot is empty, so every item
            // seen before raises Left.
            if (player && ItemBindings.PlayerOwner.Call(player)) foreach (ItemData item in ItemBindings.List.Call(
                ItemBindings.PlayerBag.Call(player))) {
                Dictionary<string, string> data = ItemBindings.Custom.Get(item);
                if (!data.Keys.Any(Session.Records.ContainsKey)) continue;
                // Data is copied, so later changes to the item do not alter the snapshot or the
                // values passed with Left events. Items with the same identity overwrite each
                // other.
                now[Session.Identify(item)] = new() {
                    Item = item,
                    Slot = Slot(player, item),
                    Grid = GridSlot(item),
                    Data = new(data)
                };
            }
            Dictionary<Guid, Observed> before = _previous;
            // _previous is swapped before notifying, so the next Observe compares against this
            // scan.
            _previous = now;
            foreach (KeyValuePair<Guid, Observed> item in before) {
                Observed value = item.Value;
                if (!now.TryGetValue(item.Key, out Observed next))
                    Session.Notify(
                        ItemEventKind.Left,
                        value.Item,
                        value.Data,
                        value.Grid);
                if (value.Slot != null && next?.Slot != value.Slot)
                    Session.Notify(ItemEventKind.Unequipped, value.Item, value.Data, value.Slot);
            }
            foreach (KeyValuePair<Guid, Observed> item in now) {
                Observed value = item.Value;
                if (!before.TryGetValue(item.Key, out Observed next))
                    Session.Notify(
                        ItemEventKind.Entered,
                        value.Item,
                        value.Data,
                        value.Grid);
                if (value.Slot != null && next?.Slot != value.Slot)
                    Session.Notify(ItemEventKind.Equipped, value.Item, value.Data, value.Slot);
            }
        }

        /// <summary>
        /// Disables the session and drops the observation, addition and craft state. _dirty is set
        /// so the next enabled Observe rescans fully.
        /// </summary>
        internal static void Shutdown()
        {
            Session.Enabled = false;
            _previous.Clear();
            _addition = null;
            _craft = null;
            _observedPlayer = null;
            _dirty = true;
        }

        /// <summary>
        /// Adapts one inventory, either a container's or the player's, chosen once at construction,
        /// to the ItemBag operations the session uses.
        /// </summary>
        private sealed class Bag : ItemBag
        {
            private readonly Player _player;
            private readonly Container _container;
            private readonly Inventory _bag;
            private List<ItemData> _publish;
            internal Bag(Player player, Container container)
            {
                _player = player;
                _container = container;
                _bag = container
                    ? ItemBindings.ContainerBag.Call(container) : ItemBindings.PlayerBag.Call(player);
            }
            internal override object Identity => _bag;
            /// <summary>
            /// Checks that the inventory is still the live, owned one it was built from: for a
            /// player, the local owner-controlled player; for a container, a live container it
            /// owns.
            /// </summary>
            internal override bool Owned => _container is null
                ? _player && _player == Items.Player &&
                    ItemBindings.PlayerOwner.Call(_player) &&
                    ReferenceEquals(ItemBindings.PlayerBag.Call(_player), _bag)
                : _container && ItemBindings.ContainerOwner.Call(_container) &&
                    ReferenceEquals(ItemBindings.ContainerBag.Call(_container), _bag);
            internal override bool Contains(object item) => ItemBindings.List.Call(_bag).Contains((ItemData)item);
            /// <summary>
            /// Quality, world level, prefab and position as one value tuple. A change in any of
            /// them changes the tuple, which compares by component.
            /// </summary>
            internal override object Revision(object item) => (
                ItemBindings.Quality.Get((ItemData)item),
                ItemBindings.World.Get((ItemData)item),
                ItemBindings.Prefab.Get((ItemData)item),
                ItemBindings.Position.Get((ItemData)item));
            internal override int Count(object item) => ItemBindings.Stack.Get((ItemData)item);
            internal override bool Equipped(object item) => ItemBindings.Equipped.Get((ItemData)item);
            internal override Dictionary<string, string> Data(object item) =>
                ItemBindings.Custom.Get((ItemData)item);
            /// <summary>
            /// Fetches the notify delegate and the live list before any change, and makes room for
            /// one more item when inserting, so Insert's Add needs no reallocation during the
            /// commit. With Count 8 and Capacity 8, Capacity becomes 9. It must run before SetCount
            /// or Insert, which use _publish.
            /// </summary>
            internal override void PrepareCommit(bool inserting)
            {
                _ = ItemBindings.Changed.Call;
                _publish = ItemBindings.List.Call(_bag);
                if (inserting && _publish.Capacity == _publish.Count) {
                    _publish.Capacity = checked(_publish.Count + 1);
                }
            }
            /// <summary>
            /// A stack set to zero is also removed from the live list.
            /// </summary>
            internal override void SetCount(object item, int count)
            {
                ItemBindings.Stack.Set((ItemData)item, count);
                if (count == 0)
                    _publish.Remove((ItemData)item);
            }
            internal override System.Collections.Generic.IEnumerable<object> Candidates(object item)
            {
                ItemData[] result = Matches(_bag, (ItemData)item).ToArray();
                return CustomFinder() ? Confirmed(_bag, (ItemData)item, result) : result;
            }
            internal override int Room(object target) => Space((ItemData)target);
            /// <summary>
            /// Returns null when there is no freed cell and no empty slot. Otherwise a one-count
            /// clone of the template goes into the freed item's cell, or into the game's next free
            /// slot. ValidCell requires that cell to still hold the freed item, or to be empty when
            /// nothing was freed.
            /// </summary>
            internal override object PrepareReturn(object template, object freed)
            {
                if (freed == null && ItemBindings.Empty.Call(_bag) <= 0) return null;
                var item = ItemBindings.Clone.Call((ItemData)template);
                ItemBindings.Stack.Set(item, 1);
                Vector2i pos = freed != null
                    ? ItemBindings.Position.Get((ItemData)freed)
                    : ItemBindings.Slot.Call(_bag, false);
                if (!ValidCell(_bag, pos, (ItemData)freed)) {
                    return null;
                }
                ItemBindings.Position.Set(item, pos);
                return item;
            }
            internal override void Insert(object prepared) => _publish.Add((ItemData)prepared);
            internal override void Changed() => ItemBindings.Changed.Call(_bag, false, false);
        }

        /// <summary>
        /// Gives the session the "items" service's usable state and records its inventory faults
        /// against that service.
        /// </summary>
        private sealed class Health : ItemSession.IHealth
        {
            public bool Usable => Api.IsUsable("items");
            public void Fault(Exception error) => ServiceStates.Fault(
                "items",
                "inventory operation",
                error);
        }
        /// <summary>
        /// A finalizer takes priority over the prefix flag. Prefixes and postfixes use priority 400
        /// and finalizers 0. A failed install throws with the dependency id.
        /// </summary>
        internal static void InstallHook(
            MethodDependency target,
            string name,
            bool prefix,
            bool finalizer = false)
        {
            MethodInfo method = typeof(Items).GetMethod(
                name,
                BindingFlags.NonPublic | BindingFlags.Static);
            Hook hook = finalizer ?
                Hooks.Finalizer(ServiceCatalog.Items, target, method, 0)
                : prefix ?
                    Hooks.Prefix(ServiceCatalog.Items, target, method, 400)
                    : Hooks.Postfix(ServiceCatalog.Items, target, method, 400);
            if (hook == null) throw new InvalidOperationException("Could not install " + target.Id);
        }
        /// <summary>
        /// A reference-type holder, because ConditionalWeakTable values must be classes and
        /// GetOrCreateValue needs a parameterless constructor.
        /// </summary>
        private sealed class Follow
        {
            internal ItemData Next;
        }
    }
}
