/*
 * Describes one registered item data key and the handles used to read and change item data.
 * ItemRecord holds the key, a version prefix and optional consumer callbacks. Decode checks an
 * item's raw data dictionary against it, and Dispose unregisters it through its ItemSession.
 * ItemRef and ReturnedItem carry snapshots that tie an item to its bag and schema, ItemBag is the
 * abstract storage behind them, and EquipmentEdit pairs snapshots with replacement payloads that
 * are committed through the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Volund
{
    public sealed class ItemRecord : IDisposable
    {
        internal readonly Control.ConsumerFunc<string, string, bool> Merge;
        internal readonly Control.ConsumerFunc<string, int, bool> Split;
        internal readonly Control.ConsumerFunc<string, string, bool> Equip;
        internal readonly Control.ConsumerAction<ItemEvent> Events;

        internal readonly ItemSession Session;
        internal readonly string Key;
        internal readonly string Prefix;
        internal UpgradePolicy Upgrade;
        internal bool Active = true;
        internal readonly HashSet<string> OwnedKeys = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> _warnings = new HashSet<string>();

        /// <summary>
        /// Returns true whenever a callback reported an error, so callers can branch on one call.
        /// </summary>
        internal bool Failed(string callback, string error)
        {
            if (error == null) { return false; }
            // Warns only the first time each callback name fails, so a repeatedly failing callback
            // logs once per record.
            if (_warnings.Add(callback)) { Control.Callbacks.Warn?.Invoke(Key + " " + callback + ": " + error); }
            return true;
        }

        internal ItemRecord(ItemSession session, string key, int version,
            Func<string, string, bool> merge, Func<string, int, bool> split,
            Func<string, string, bool> equip, Action<ItemEvent> events)
        {
            Session = session;
            Key = key;
            // Invariant culture keeps the prefix stable across locales; version 3 gives "3:".
            Prefix = version.ToString(CultureInfo.InvariantCulture) + ":";
            if (merge != null) { Merge = new Control.ConsumerFunc<string, string, bool>(merge); }
            if (split != null) { Split = new Control.ConsumerFunc<string, int, bool>(split); }
            if (equip != null) { Equip = new Control.ConsumerFunc<string, string, bool>(equip); }
            if (events != null) { Events = new Control.ConsumerAction<ItemEvent>(events); }
        }

        internal ItemResult Decode(Dictionary<string, string> data, out string value)
        {
            value = null;
            // Checked first, so a record that is not ready or is disposed reports Unusable even
            // when the key is present.
            if (!Session.Ready || !Active) { return ItemResult.Unusable; }
            string raw;
            if (!data.TryGetValue(Key, out raw)) { return ItemResult.Absent; }
            // With prefix "3:", raw "3:red" decodes to "red", while "2:red" or a null value is
            // UnknownVersion.
            if (raw == null || !raw.StartsWith(Prefix, StringComparison.Ordinal))
                { return ItemResult.UnknownVersion; }
            value = raw.Substring(Prefix.Length);
            return ItemResult.Ok;
        }

        public void Dispose()
        {
            // Teardown is handed to Session.Guard.Defer. The Active check makes a second Dispose a
            // no-op once the first has run.
            Session.Guard.Defer(() =>
            {
                if (!Active) { return; }
                Active = false;
                Session.ReleaseFixedStats(this);
                Session.Records.Remove(Key);
                // Bumping the revision marks that the set of registered records changed.
                Session.RegistrationRevision++;
            });
        }
    }

    public readonly struct ItemEvent
    {
        internal ItemEvent(ItemEventKind kind, Guid identity, string value, string slot)
        {
            Kind = kind;
            Identity = identity;
            Value = value;
            Slot = slot;
        }

        public Guid Identity { get; }
        public ItemEventKind Kind { get; }
        public string Value { get; }
        public string Slot { get; }
    }

    public sealed class ItemRef
    {
        internal ItemBag Bag;
        internal object Item;
        internal object Revision;
        internal bool WasEquipped;
        internal Dictionary<string, string> Data;
        internal ItemRecord Schema;

        public System.Guid Identity { get; internal set; }
        public int Count { get; internal set; }
        public string Value { get; internal set; }

        internal ItemRef()
        {
        }
    }

    public sealed class ReturnedItem
    {
        internal ItemRecord Schema;
        internal object Template;
        public bool RequireOwnSlot { get; set; }
        internal ReturnedItem()
        {
        }
    }

    internal abstract class ItemBag
    {
        internal abstract bool Owned { get; }
        internal virtual object Revision(object item) { return null; }
        internal abstract object Identity { get; }
        internal abstract bool Contains(object item);
        internal abstract int Count(object item);
        internal abstract bool Equipped(object item);
        internal abstract Dictionary<string, string> Data(object item);
        internal abstract void SetCount(object item, int count);
        internal abstract void Changed();
        internal abstract System.Collections.Generic.IEnumerable<object> Candidates(object source);
        internal abstract int Room(object target);
        internal abstract object PrepareReturn(object template, object freed);
        internal abstract void Insert(object prepared);
        internal virtual void PrepareCommit(bool inserting) { }
        /// <summary>
        /// Half-open ranges: with width 4, x may be 0 through 3, and negatives are rejected.
        /// </summary>
        internal static bool InBounds(int x, int y, int width, int height)
        {
            return x >= 0 && x < width && y >= 0 && y < height;
        }
    }

    public sealed class EquipmentEdit
    {
        internal readonly ItemRef[] Items;
        internal readonly string[] Values;
        internal bool Published;
        public EquipmentEdit(ItemRef[] items, string[] values)
        {
            // Items and payloads pair by index, so both must be non-null, non-empty and equal in
            // length.
            if (items == null || values == null || items.Length == 0 || items.Length != values.Length)
                { throw new ArgumentException("Each equipment snapshot needs one replacement payload."); }
            // Both arrays are cloned, so later changes to the caller's arrays do not alter this
            // edit.
            Items = (ItemRef[])items.Clone();
            Values = (string[])values.Clone();
        }

        public ItemResult Commit()
        {
            // The first snapshot's schema supplies the session; a null first item yields Invalid.
            return Items[0]?.Schema.Session.CommitEquipment(this) ?? ItemResult.Invalid;
        }
    }
}
