using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Volund.Control;

namespace Volund
{
    /// <summary>
    /// Holds one game session's registered item records, fixed stats and item identities. Every
    /// public entry refuses work off the creating thread, while disabled, after a health fault,
    /// during shutdown, or from inside a plugin callback.
    /// </summary>
    public sealed class ItemSession
    {
        internal interface IHealth { bool Usable { get; } void Fault(Exception error); }
        // ConditionalWeakTable needs a class for its values.
        private sealed class Identity { internal Guid Id = Guid.NewGuid(); }
        internal int RegistrationRevision;
        internal readonly CallbackGuard Guard;
        internal IHealth Health;
        internal bool Enabled;
        internal bool FixedStatsEnabled;
        internal readonly Dictionary<string, ItemRecord> Records = new Dictionary<string, ItemRecord>();
        /// <summary>
        /// Captured at construction; Ready compares against it, so only the constructing thread can
        /// use the session.
        /// </summary>
        private readonly int _thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Operation ids are added only once every check has passed. A failed attempt can be
        /// retried with the same id, but a committed id returns AlreadyCommitted.
        /// </summary>
        private readonly HashSet<Guid> _done = new HashSet<Guid>();
        /// <summary>
        /// Weak keys attach a GUID to an item object without keeping the item alive.
        /// </summary>
        private readonly ConditionalWeakTable<object, Identity> _identities = new ConditionalWeakTable<object, Identity>();
        /// <summary>
        /// Ordinal keys with one owner per prefab; ReleaseFixedStats removes an owner's entries.
        /// </summary>
        private readonly Dictionary<string, (ItemRecord Owner, float Weight, float Armour)> _fixedStats = new Dictionary<string, (ItemRecord Owner, float Weight, float Armour)>(StringComparer.Ordinal);

        internal ItemSession(CallbackGuard guard) { Guard = guard; }
        internal bool Ready
        {
            get { return Thread.CurrentThread.ManagedThreadId == _thread && Enabled && (null == Health || Health.Usable) && !Guard.ShutdownPending; }
        }

        public ItemResult Register(Source source, int version, out ItemRecord schema,
            Func<string, string, bool> merge, Func<string, int, bool> split,
            Func<string, string, bool> equip, Action<ItemEvent> events)
        { return Register(source, version, out schema, merge, split, equip, events, null, UpgradePolicy.Carry); }
        public ItemResult Register(Source source, int version, out ItemRecord schema,
            Func<string, string, bool> merge = null, Func<string, int, bool> split = null,
            Func<string, string, bool> equip = null, Action<ItemEvent> events = null,
            string[] ownedKeys = null, UpgradePolicy upgrade = UpgradePolicy.Carry)
        {
            schema = null;
            if (!Ready) { return ItemResult.Unusable; }
            if (Guard.InCallback) { return ItemResult.Busy; }
            if (!source.IsValid || version < 1 || !Enum.IsDefined(typeof(UpgradePolicy), upgrade)) { return ItemResult.Invalid; }
            // EscapeDataString also escapes '/', so the two parts cannot shift into each other.
            // ("a/b","c") gives volund.item/a%2Fb/c and ("a","b/c") gives volund.item/a/b%2Fc.
            string key = "volund.item/" + Uri.EscapeDataString(source.PluginGuid) + "/" + Uri.EscapeDataString(source.Name);
            // A second registration of the same source is rejected, and schema stays null.
            if (Records.ContainsKey(key)) { return ItemResult.Invalid; }
            schema = new ItemRecord(this, key, version, merge, split, equip, events);
            schema.Upgrade = upgrade;
            if (null != ownedKeys)
            {
                foreach (string owned in ownedKeys)
                {
                    // Owned keys must be non-empty, outside the managed namespace, and not already
                    // owned by another registered record. One bad key rejects the whole
                    // registration and nothing is added to Records.
                    if (string.IsNullOrEmpty(owned) || owned.StartsWith("volund.item/", StringComparison.Ordinal)
                        || Records.Values.Any(r => r.OwnedKeys.Contains(owned))) { schema = null; return ItemResult.Invalid; }
                    schema.OwnedKeys.Add(owned);
                }
            }
            Records.Add(key, schema);
            ++RegistrationRevision;
            return ItemResult.Ok;
        }
        internal bool HasFixedStats
        {
            // The count test comes first so sessions without fixed stats skip the thread and
            // health checks.
            get { return 0 != _fixedStats.Count && Ready && FixedStatsEnabled; }
        }
        internal void ReleaseFixedStats(ItemRecord owner)
        {
            foreach (string prefab in _fixedStats.Where(p => p.Value.Owner == owner).Select(p => p.Key).ToArray())
            { _fixedStats.Remove(prefab); }
        }
        public ItemResult SetFixedStats(ItemRecord schema, string prefab, float weight, float armour)
        {
            if (!FixedStatsEnabled || !Ready || null == schema || schema.Session != this || !schema.Active) { return ItemResult.Unusable; }
            if (Guard.InCallback) { return ItemResult.Busy; }
            if (string.IsNullOrEmpty(prefab) || !float.IsFinite(weight) || !float.IsFinite(armour) || weight < 0f || armour < 0f) { return ItemResult.Invalid; }
            (ItemRecord Owner, float Weight, float Armour) existing;
            // Only an active different owner blocks the prefab. An inactive owner's entry is
            // overwritten, and a record may replace its own values.
            if (_fixedStats.TryGetValue(prefab, out existing) && existing.Owner.Active && existing.Owner != schema) { return ItemResult.Refused; }
            _fixedStats[prefab] = (schema, weight, armour);
            return ItemResult.Ok;
        }
        internal bool TryFixedStats(string prefab, out float weight, out float armour)
        {
            weight = armour = 0f;
            (ItemRecord Owner, float Weight, float Armour) stats;
            // Entries whose owner went inactive are ignored even before they are released.
            if (!HasFixedStats || null == prefab || !_fixedStats.TryGetValue(prefab, out stats) || !stats.Owner.Active) { return false; }
            weight = stats.Weight;
            armour = stats.Armour;
            return true;
        }
        internal Guid Identify(object item) { return _identities.GetOrCreateValue(item).Id; }
        /// <summary>
        /// Gives the replacement object the identity of the old one, so both report the same GUID.
        /// </summary>
        internal void Follow(object from, object to) { _identities.GetOrCreateValue(to).Id = Identify(from); }
        internal ItemResult Capture(ItemBag bag, object item, ItemRecord schema, out ItemRef snapshot)
        {
            snapshot = null;
            if (!Ready || null == schema || schema.Session != this || !schema.Active) { return ItemResult.Unusable; }
            if (null == item || null == bag || !bag.Contains(item)) { return ItemResult.Stale; }
            // Copied so Check can later compare the live data against this snapshot.
            var data = new Dictionary<string, string>(bag.Data(item));
            string value;
            var result = schema.Decode(data, out value);
            // The snapshot is filled even when decoding fails; callers must look at the returned
            // result.
            snapshot = new ItemRef { Bag = bag, Item = item, Schema = schema, Data = data, Revision = bag.Revision(item),
                WasEquipped = bag.Equipped(item), Identity = Identify(item), Count = bag.Count(item), Value = value };
            return result;
        }
        internal ItemResult Prepare(ItemRecord schema, object detached, Dictionary<string, string> data, string value, out ReturnedItem output)
        {
            output = null;
            if (!Ready || null == schema || schema.Session != this || !schema.Active) { return ItemResult.Unusable; }
            string original;
            if (schema.Decode(data, out original) == ItemResult.UnknownVersion) { return ItemResult.UnknownVersion; }
            // Edits the caller's dictionary in place; a null value removes the record.
            if (null == value) { data.Remove(schema.Key); } else { data[schema.Key] = schema.Prefix + value; }
            output = new ReturnedItem { Template = detached, Schema = schema };
            return ItemResult.Ok;
        }
        /// <summary>
        /// A snapshot is current only if the bag is owned and the item is present with the same
        /// count, revision and exactly equal data and equipped state. Equipped items pass only with
        /// allowEquipped.
        /// </summary>
        private ItemResult Check(ItemRef item, bool allowEquipped = false)
        {
            if (!Ready || null == item || item.Schema.Session != this || !item.Schema.Active) { return ItemResult.Unusable; }
            var bag = item.Bag;
            if (!bag.Owned) { return ItemResult.ForeignOwner; }
            if (!bag.Contains(item.Item) || bag.Count(item.Item) != item.Count || !object.Equals(bag.Revision(item.Item), item.Revision) || !Equal(bag.Data(item.Item), item.Data)) { return ItemResult.Stale; }
            bool equipped = bag.Equipped(item.Item);
            if (equipped && !allowEquipped) { return ItemResult.Equipped; }
            if (equipped != item.WasEquipped) { return ItemResult.Stale; }
            string value; var decoded = item.Schema.Decode(item.Data, out value);
            return decoded == ItemResult.UnknownVersion ? ItemResult.UnknownVersion : ItemResult.Ok;
        }
        internal static bool Equal(Dictionary<string, string> a, Dictionary<string, string> b)
        { return a.Count == b.Count && a.All(p => { string v; return b.TryGetValue(p.Key, out v) && p.Value == v; }); }
        public ItemResult Commit(Guid operation, ItemRef first, string value, ItemRef second, string secondValue, int consume, ReturnedItem returnTemplate, bool allowEquippedDestination)
        { return Commit(operation, first, value, second, secondValue, consume, returnTemplate, allowEquippedDestination, null, null); }
        public ItemResult Commit(Guid operation, ItemRef first, string value,
            ItemRef second = null, string secondValue = null, int consume = 0,
            ReturnedItem returnTemplate = null, bool allowEquippedDestination = false,
            Dictionary<string, string> firstKeys = null, Dictionary<string, string> secondKeys = null)
        {
            if (!Ready) { return ItemResult.Unusable; }
            // Any exception, including checked overflow while growing data, is reported to Health
            // and returned as Unusable.
            try { return CommitCore(operation, first, value, second, secondValue, consume, returnTemplate, allowEquippedDestination, firstKeys, secondKeys); }
            catch (Exception error) { if (null != Health) { Health.Fault(error); } return ItemResult.Unusable; }
        }
        private ItemResult CommitCore(Guid operation, ItemRef first, string value,
            ItemRef second, string secondValue, int consume, ReturnedItem returnTemplate, bool allowEquippedDestination,
            Dictionary<string, string> firstKeys, Dictionary<string, string> secondKeys)
        {
            if (Guard.InCallback) { return ItemResult.Busy; }
            if (operation == Guid.Empty || null == first) { return ItemResult.Invalid; }
            if (_done.Contains(operation)) { return ItemResult.AlreadyCommitted; }
            var validation = Check(first, allowEquippedDestination);
            if (validation != ItemResult.Ok) { return validation; }
            // Without a second item consume must be 0. Otherwise it must be in 0..second.Count.
            if (consume < 0 || consume > (null == second ? 0 : second.Count)) { return ItemResult.InvalidCount; }
            if (null != second)
            {
                if (first.Bag.Identity != second.Bag.Identity) { return ItemResult.DifferentInventory; }
                if (first.Item == second.Item) { return ItemResult.Invalid; }
                validation = Check(second);
                if (validation != ItemResult.Ok) { return validation; }
            }
            // Only reached with a second item, because consume > 0 passed the range check.
            // Consuming is refused if the second item carries keys its schema neither uses nor
            // owns.
            if (consume > 0 && second.Data.Keys.Any(key => key != second.Schema.Key && !second.Schema.OwnedKeys.Contains(key))) { return ItemResult.Refused; }
            // A partial consume is a split and needs consent. The split callbacks may change the
            // inventory, so both snapshots are checked again.
            if (null != second && consume > 0 && consume < second.Count)
            {
                if (!Allow(second.Data, null, consume)) { return ItemResult.Refused; }
                validation = Check(first, allowEquippedDestination);
                if (validation != ItemResult.Ok) { return validation; }
                validation = Check(second);
                if (validation != ItemResult.Ok) { return validation; }
            }
            // Copied so callbacks run later cannot alter what gets published.
            var preparedFirst = null == firstKeys ? null : firstKeys.ToArray();
            var preparedSecond = null == secondKeys ? null : secondKeys.ToArray();
            // Extra keys must be owned by their item's schema, and second keys without a second
            // item are refused.
            if ((null != preparedFirst && preparedFirst.Any(p => !first.Schema.OwnedKeys.Contains(p.Key)))
                || (null != preparedSecond && (null == second || preparedSecond.Any(p => !second.Schema.OwnedKeys.Contains(p.Key))))) { return ItemResult.Refused; }
            object detached = null, recipient = null; int recipientCount = 0;
            Dictionary<string, string> recipientData = null; object recipientRevision = null;
            if (null != returnTemplate)
            {
                if (returnTemplate.Schema.Session != this || !returnTemplate.Schema.Active) { return ItemResult.Unusable; }
                // The projected data is a copy; nothing is published while searching for a recipient.
                foreach (var candidate in returnTemplate.RequireOwnSlot ? Enumerable.Empty<object>() : first.Bag.Candidates(returnTemplate.Template))
                {
                    // A fully consumed second item disappears and cannot receive the returned
                    // unit.
                    bool isSecond = candidate == second?.Item;
                    if (isSecond && consume == second.Count) { continue; }
                    // Room on the second item includes the units this commit consumes from it.
                    if (first.Bag.Room(candidate) + (isSecond ? consume : 0) < 1) { continue; }
                    var oldData = new Dictionary<string, string>(first.Bag.Data(candidate));
                    int oldCount = first.Bag.Count(candidate);
                    object oldRevision = first.Bag.Revision(candidate);
                    var projected = oldData;
                    // The candidate is judged on its data after this commit, not on its current
                    // data.
                    if (isSecond || candidate == first.Item)
                    {
                        projected = new Dictionary<string, string>(oldData);
                        var source = isSecond ? second : first;
                        var sourceValue = isSecond ? secondValue : value;
                        Publish(projected, source.Schema.Key, null == sourceValue ? null : source.Schema.Prefix + sourceValue);
                        var sourceKeys = isSecond ? preparedSecond : preparedFirst;
                        if (null != sourceKeys) { foreach (var pair in sourceKeys) { Publish(projected, pair.Key, pair.Value); } }
                    }
                    // Merge consent is asked for exactly one returned unit.
                    if (Allow(first.Bag.Data(returnTemplate.Template), projected, 1))
                    { recipientData = oldData; recipientRevision = oldRevision; recipient = candidate; recipientCount = oldCount; break; }
                }
                // No stack accepted the unit, so a separate slot is prepared. A fully consumed
                // second item is passed along.
                if (null == recipient) { detached = first.Bag.PrepareReturn(returnTemplate.Template, null != second && consume == second.Count ? second.Item : null); }
                if (null == detached && null == recipient) { return ItemResult.Full; }
            }
            var firstData = first.Bag.Data(first.Item); var secondData = null == second ? null : first.Bag.Data(second.Item);
            // The +1 covers the schema key that Encode may add; checked turns an overflow into an
            // exception.
            if (null != preparedFirst) { firstData.EnsureCapacity(checked(firstData.Count + preparedFirst.Length + 1)); }
            if (null != preparedSecond) { secondData.EnsureCapacity(checked(secondData.Count + preparedSecond.Length + 1)); }
            // Grow the dictionaries before the last check so the publish phase below does not need to allocate.
            var firstWire = Encode(first, firstData, value);
            var secondWire = null == second ? null : Encode(second, secondData, secondValue);
            // This foreign call runs before the final checks so any change it makes is caught
            // below.
            first.Bag.PrepareCommit(null != detached);
            // The last validation after every callback and foreign call. Once past it, only the
            // publish steps follow.
            validation = Check(first, allowEquippedDestination);
            if (validation != ItemResult.Ok) { return validation; }
            if (null != second && (validation = Check(second)) != ItemResult.Ok) { return validation; }
            if (null != recipient && (!first.Bag.Contains(recipient)
                || first.Bag.Room(recipient) + (recipient == second?.Item ? consume : 0) < 1
                || first.Bag.Count(recipient) != recipientCount
                || !object.Equals(first.Bag.Revision(recipient), recipientRevision)
                || !Equal(first.Bag.Data(recipient), recipientData))) { return ItemResult.Stale; }
            // Everything variable and every foreign call that commits to a side occurred before this boundary.
            _done.Add(operation);
            // Published in order: record keys first, then counts, prepared keys, the recipient
            // count and the inserted item.
            Publish(firstData, first.Schema.Key, firstWire);
            if (null != second)
            {
                Publish(secondData, second.Schema.Key, secondWire);
                // Consuming all units sets the count to 0.
                if (consume > 0) { first.Bag.SetCount(second.Item, second.Count - consume); }
            }
            if (null != preparedFirst) { foreach (var pair in preparedFirst) { Publish(firstData, pair.Key, pair.Value); } }
            if (null != preparedSecond) { foreach (var pair in preparedSecond) { Publish(secondData, pair.Key, pair.Value); } }
            if (null != recipient) { first.Bag.SetCount(recipient, recipientCount + 1 - (recipient == second?.Item ? consume : 0)); }
            if (null != detached) { first.Bag.Insert(detached); }
            // A failing change notice is reported but the commit stays Ok, because the data is
            // already published.
            try { first.Bag.Changed(); } catch (Exception error) { if (null != Health) { Health.Fault(error); } }
            return ItemResult.Ok;
        }
        /// <summary>
        /// Publishes new values for several equipped items of one bag at once; every item is
        /// validated before any is written.
        /// </summary>
        internal ItemResult CommitEquipment(EquipmentEdit edit)
        {
            if (!Ready) { return ItemResult.Unusable; }
            if (Guard.InCallback) { return ItemResult.Busy; }
            if (edit.Published) { return ItemResult.AlreadyCommitted; }
            try
            {
                // An empty edit throws here and is returned as Unusable by the outer catch.
                var bag = edit.Items[0].Bag;
                var originals = new Dictionary<string, string>[edit.Items.Length];
                var wires = new string[edit.Items.Length];
                for (int i = 0; i < originals.Length; ++i)
                {
                    var item = edit.Items[i];
                    if (null == item || item.Schema.Session != this || !item.WasEquipped) { return ItemResult.Invalid; }
                    if (item.Bag.Identity != bag.Identity) { return ItemResult.DifferentInventory; }
                    // The same item twice in one edit is rejected.
                    for (int p = 0; p < i; ++p) { if (edit.Items[p].Item == item.Item) { return ItemResult.Invalid; } }
                    var validation = Check(item, true);
                    if (validation != ItemResult.Ok) { return validation; }
                    // Publish later writes into these dictionaries.
                    originals[i] = bag.Data(item.Item);
                    wires[i] = Encode(item, originals[i], edit.Values[i]);
                }
                // Everything is checked again after PrepareCommit, which may change the bag.
                bag.PrepareCommit(false);
                foreach (var item in edit.Items)
                { var result = Check(item, true); if (result != ItemResult.Ok) { return result; } }
                for (int i = 0; i < originals.Length; ++i)
                {
                    var item = edit.Items[i];
                    Publish(originals[i], item.Schema.Key, wires[i]);
                }
                // Set only after publishing, so a rejected edit can be committed again.
                edit.Published = true;
                try { bag.Changed(); } catch (Exception error) { if (null != Health) { Health.Fault(error); } }
                return ItemResult.Ok;
            }
            catch (Exception error) { if (null != Health) { Health.Fault(error); } return ItemResult.Unusable; }
        }
        /// <summary>
        /// A null value means the key will be removed. A new key grows the dictionary now so
        /// publishing does not allocate.
        /// </summary>
        private static string Encode(ItemRef item, Dictionary<string, string> data, string value)
        { if (null == value) { return null; } if (!data.ContainsKey(item.Schema.Key)) { data.EnsureCapacity(checked(data.Count + 1)); } return item.Schema.Prefix + value; }
        private static void Publish(Dictionary<string, string> data, string key, string wire)
        { if (null == wire) { data.Remove(key); } else { data[key] = wire; } }
        /// <summary>
        /// Every schema with an equip callback whose record decodes must agree. A callback error, a
        /// refusal, or the schema going inactive during the call vetoes.
        /// </summary>
        internal bool MayEquip(Dictionary<string, string> data, string slot, Func<ItemRecord, bool> stillOwned)
        {
            if (!Ready) { return false; }
            // Iterates a copy so changes to Records during a callback cannot break the loop.
            foreach (var schema in Records.Values.ToArray())
            {
                string value;
                if (null == schema.Equip || schema.Decode(data, out value) != ItemResult.Ok) { continue; }
                // Checked per schema, so a nested call from inside a callback denies the equip.
                if (Guard.InCallback) { return false; }
                var result = schema.Equip.Call(Guard, value, slot, stillOwned, schema, out bool answer, out string error);
                if (schema.Failed("equip", error)) { return false; }
                if (!result || !schema.Active || !answer) { return false; }
            }
            return true;
        }
        internal void Notify(ItemEventKind kind, object item, Dictionary<string, string> data, string slot)
        {
            if (!Ready || Guard.InCallback) { return; }
            foreach (var schema in Records.Values.ToArray())
            {
                string value;
                if (null == schema.Events || schema.Decode(data, out value) != ItemResult.Ok) { continue; }
                var call = new ItemEvent(kind, Identify(item), value, slot);
                // Delivery stops at the first schema whose callback did not run.
                bool delivered = schema.Events.Call(Guard, call, _ => _.Active && _.Session.Ready, schema, out string error);
                schema.Failed("event", error);
                if (!delivered) { return; }
            }
        }
        // Copies the managed records to carry over, together with the keys their schemas own; a refusing schema stops the upgrade.
        internal bool UpgradeData(Dictionary<string, string> source, out Dictionary<string, string> carried)
        {
            carried = new Dictionary<string, string>();
            foreach (var pair in source)
            {
                // Unmanaged keys are never carried over.
                if (!pair.Key.StartsWith("volund.item/", StringComparison.Ordinal)) { continue; }
                ItemRecord schema;
                if (Records.TryGetValue(pair.Key, out schema))
                {
                    if (schema.Upgrade == UpgradePolicy.Refuse) { return false; }
                    // Drop discards only records that decode; records with an unknown version are
                    // still carried.
                    if (schema.Upgrade == UpgradePolicy.Drop && schema.Decode(source, out _) == ItemResult.Ok) { continue; }
                    foreach (string owned in schema.OwnedKeys)
                    { string value; if (source.TryGetValue(owned, out value)) { carried[owned] = value; } }
                }
                // Managed keys with no registered schema are carried unchanged.
                carried[pair.Key] = pair.Value;
            }
            return true;
        }
        // Items merge freely unless either side carries a managed record; then both sides must match exactly.
        internal static bool WorldMerge(Dictionary<string, string> from, Dictionary<string, string> to)
        { return !(from.Keys.Any(ManagedKey) || to.Keys.Any(ManagedKey)) || Equal(from, to); }
        private static bool ManagedKey(string key) { return key.StartsWith("volund.item/", StringComparison.Ordinal); }
        /// <summary>
        /// With to null this asks for a split of count units, otherwise for a merge of from into
        /// to.
        /// </summary>
        internal bool Allow(Dictionary<string, string> from, Dictionary<string, string> to, int count)
        {
            if (!Ready) { return false; }
            var keys = from.Keys.Concat(to?.Keys ?? Enumerable.Empty<string>()).Distinct().ToArray();
            if (!keys.Any(ManagedKey)) { return true; }
            // Unmanaged keys must be identical on both sides before any schema is asked.
            if (null != to && keys.Any(k => !ManagedKey(k) && (!(from.TryGetValue(k, out string a) && to.TryGetValue(k, out string b)) || a != b))) { return false; }
            foreach (var key in keys.Where(ManagedKey))
            {
                if (Guard.InCallback) { return false; }
                from.TryGetValue(key, out string oldWire); string newWire = null; to?.TryGetValue(key, out newWire);
                Records.TryGetValue(key, out var schema);
                // Equal records with no merge callback need no consent.
                if (null != to && oldWire == newWire && schema?.Merge == null) { continue; }
                string value;
                // Unregistered or undecodable records may merge only when identical; on a split
                // they pass.
                if (null == schema || schema.Decode(from, out value) == ItemResult.UnknownVersion)
                { if (null != to && oldWire != newWire) { return false; } continue; }
                bool result; bool answer; string error;
                if (null == to)
                {
                    // A schema without a split callback consents to splitting.
                    if (null == schema.Split) { continue; }
                    result = schema.Split.Call(Guard, value, count, _ => _.Active, schema, out answer, out error);
                }
                else if (schema.Decode(to, out string otherValue) == ItemResult.UnknownVersion || schema.Merge == null)
                { return false; }
                else { result = schema.Merge.Call(Guard, value, otherValue, _ => _.Active, schema, out answer, out error); }
                if (schema.Failed(null == to ? "split" : "merge", error) || !result || !answer) { return false; }
            }
            return true;
        }
    }
}
