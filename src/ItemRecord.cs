/*
 * Manages per-item custom data registrations and the handles used to edit items. An ItemRecord
 * ties a data key and a versioned prefix to its session and optional consumer callbacks, decodes
 * stored values, and leaves the session through a deferred Dispose. ItemRef and ReturnedItem carry
 * item snapshots whose constructors are internal, so only the library creates them. ItemBag
 * abstracts a container the library reads and writes, and EquipmentEdit pairs snapshots with
 * replacement payloads for one commit through the first item's session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Volund.Checking;
using Volund.Control;
using Volund.Contracts;
using Volund.Registry;

namespace Volund;

public sealed class ItemRecord : IDisposable
{
    internal readonly ItemSession Session;
    internal readonly string Key, Prefix;
    internal UpgradePolicy Upgrade;
    internal readonly ConsumerFunc<string, string, bool> Merge;
    internal readonly ConsumerFunc<string, int, bool> Split;
    internal readonly ConsumerFunc<string, string, bool> Equip;
    internal readonly ConsumerAction<ItemEvent> Events;
    internal bool Active = true;
    internal readonly HashSet<string> OwnedKeys = new(StringComparer.Ordinal);
    readonly HashSet<string> _warnings = new();
    internal ItemRecord(ItemSession session, string key, int version, Func<string, string, bool> merge,
        Func<string, int, bool> split, Func<string, string, bool> equip, Action<ItemEvent> events)
    {
        // The prefix is the version in invariant digits plus a colon; version 3 gives "3:".
        Session = session; Key = key; Prefix = version.ToString(CultureInfo.InvariantCulture) + ":";
        // Callbacks are wrapped only when given; a missing one leaves its field null.
        if (merge != null) Merge = new(merge);
        if (split != null) Split = new(split);
        if (equip != null) Equip = new(equip);
        if (events != null) Events = new(events);
    }
    /// <summary>
    /// Checks in order: a session that is not ready or an inactive record gives Unusable, a missing
    /// key gives Absent, and null or a value without this version's prefix gives UnknownVersion.
    /// Example: with prefix "3:", "3:red" yields "red" and "2:red" yields UnknownVersion.
    /// </summary>
    internal ItemResult Decode(Dictionary<string, string> data, out string value)
    {
        value = null;
        if (!Session.Ready || !Active) return ItemResult.Unusable;
        if (!data.TryGetValue(Key, out var raw)) return ItemResult.Absent;
        if (raw == null || !raw.StartsWith(Prefix, StringComparison.Ordinal)) return ItemResult.UnknownVersion;
        value = raw.Substring(Prefix.Length);
        return ItemResult.Ok;
    }
    /// <summary>
    /// Returns whether an error was given. The warning for a callback name appears once per record,
    /// while later errors still return true.
    /// </summary>
    internal bool Failed(string callback, string error)
    {
        if (error == null) return false;
        if (_warnings.Add(callback)) Callbacks.Warn?.Invoke(Key + " " + callback + ": " + error);
        return true;
    }
    /// <summary>
    /// Runs deferred through the session guard, and the Active check makes a second Dispose do
    /// nothing. It releases the record's fixed stats, removes the record by key, and bumps the
    /// registration revision.
    /// </summary>
    public void Dispose() => Session.Guard.Defer(() =>
    {
        if (!Active) return;
        Active = false; Session.ReleaseFixedStats(this); Session.Records.Remove(Key); Session.RegistrationRevision++;
    });
}
public readonly struct ItemEvent
{
    internal ItemEvent(ItemEventKind kind, Guid identity, string value, string slot) { Kind = kind; Identity = identity; Value = value; Slot = slot; }
    public Guid Identity { get; } public ItemEventKind Kind { get; } public string Value { get; } public string Slot { get; }
}
public sealed class ItemRef
{
    internal ItemRef() { }
    internal ItemBag Bag;
    internal object Item;
    internal object Revision;
    internal bool WasEquipped;
    internal Dictionary<string, string> Data;
    internal ItemRecord Schema;
    public Guid Identity { get; internal set; }
    public int Count { get; internal set; }
    public string Value { get; internal set; }
}
public sealed class ReturnedItem
{
    internal ReturnedItem() { }
    internal ItemRecord Schema;
    internal object Template;
    public bool RequireOwnSlot { get; set; }
}
abstract class ItemBag
{
    internal abstract bool Owned { get; }
    internal virtual object Revision(object item) => null;
    internal abstract object Identity { get; }
    internal abstract bool Contains(object item);
    internal abstract int Count(object item);
    internal abstract bool Equipped(object item);
    internal abstract Dictionary<string, string> Data(object item);
    internal abstract void SetCount(object item, int count);
    internal abstract void Changed();
    internal abstract IEnumerable<object> Candidates(object source);
    internal abstract int Room(object target);
    internal abstract object PrepareReturn(object template, object freed);
    internal virtual void PrepareCommit(bool inserting) { }
    internal abstract void Insert(object prepared);
    /// <summary>
    /// Half-open bounds: for width 8, x runs from 0 to 7.
    /// </summary>
    internal static bool InBounds(int x, int y, int width, int height) => x >= 0 && x < width && y >= 0 && y < height;
}

public sealed class EquipmentEdit
{
    internal readonly ItemRef[] Items;
    internal readonly string[] Values;
    internal bool Published;
    public EquipmentEdit(ItemRef[] items, string[] values)
    {
        // Each snapshot needs exactly one payload at the same index, and an empty edit is refused.
        if (items == null || values == null || items.Length == 0 || items.Length != values.Length) throw new ArgumentException("Each equipment snapshot needs one replacement payload.");
        // Clones the arrays, so later changes to the caller's arrays do not affect the edit; the
        // ItemRef objects themselves are shared.
        Items = (ItemRef[])items.Clone(); Values = (string[])values.Clone();
    }
    /// <summary>
    /// The first item's record supplies the session; a null first item gives Invalid.
    /// </summary>
    public ItemResult Commit() => Items[0]?.Schema.Session.CommitEquipment(this) ?? ItemResult.Invalid;
}
