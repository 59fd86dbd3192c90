/*
 * Holds per-player claims that change movement: multiplicative speed factors, crouch claims with
 * parked presses, and plain flag claims. It also holds helpers that choose which player a status
 * effect credits. SpeedFactors keeps a plain list and merges factors on demand. CrouchClaims and
 * PlayerFlags keep entries in a RankedSet, a copy-on-write array ordered by CompareRank that
 * refuses a second entry with the same source key. Entries end with a HoldEnd reason through End,
 * EndOthers when the player changes, or EndAll, and once ended an entry stays ended.
 */
using System;
using System.Collections.Generic;

namespace Volund.Control
{
    // Armour's speed factor: independent effects merge as one multiplicative
    // product, higher priorities earlier, with the player's ArmorFactor
    // (none in the run, so 1) first; an equal priority keeps its order. The
    // game reads the factor at the armour-weight calculation IL boundary.
    internal sealed class SpeedFactors
    {
        internal const float MaxProduct = 4f;

        internal static bool Valid(float factor)
        {
            // Zero is valid and forces a zero product; negatives, NaN and infinities are rejected.
            return !float.IsNaN(factor) && !float.IsInfinity(factor) && factor >= 0f;
        }

        internal sealed class Entry
        {
            internal object Player;
            // The second axis, scoping multiplication: entries under one key
            // for a player merge, while a null-keyed portrayal entry never
            // multiplies a gameplay claim's.
            internal object Key;
            internal Source Source;
            internal float Factor;
            internal HoldEnd? Ended;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        internal int Count { get { return _entries.Count; } }

        internal Entry Add(object player, Source source, float factor, object key = null)
        {
            // Invalid input returns null rather than throwing. Unlike the ranked claims, one
            // source may add several entries here.
            if (player == null || !source.IsValid || !Valid(factor)) return null;
            Entry entry = new Entry { Player = player, Key = key, Source = source, Factor = factor };
            _entries.Add(entry);
            return entry;
        }

        internal bool Set(Entry e, float factor)
        {
            // An ended entry or an invalid factor keeps the old factor and returns false.
            if (e == null || e.Ended != null || !Valid(factor)) return false;
            e.Factor = factor;
            return true;
        }

        internal void End(Entry e, HoldEnd reason)
        {
            // Ending twice does nothing. Ended is set before removal, so a handle the caller still
            // holds reports the reason.
            if (e == null || e.Ended != null) return;
            e.Ended = reason;
            _entries.Remove(e);
        }

        // Whether this player's key has at least one entry.
        internal bool Holds(object player, object key)
        {
            // Player and key are compared as plain object references.
            foreach (Entry e in _entries) if (e.Player == player && e.Key == key) return true;
            return false;
        }

        internal void EndOthers(object current)
        {
            // Walks backwards because End removes from the very list being indexed.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (_entries[i].Player != current) End(_entries[i], HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            for (int i = _entries.Count - 1; i >= 0; i--) End(_entries[i], reason);
        }

        // The value the game uses this tick. The merge runs in the log
        // domain, so the 4x cap is a threshold on an accumulated sum, never
        // a loop over entries; a zero factor zeroes the product. The claim's
        // suspension is its own, independent of the other areas'.
        internal float Product(object player, bool suspended)
        {
            return Product(player, suspended, null);
        }

        // Merges only the entries under `key` — a gameplay claim's product
        // never includes a portrayal entry, and the reverse.
        internal float Product(object player, bool suspended, object key)
        {
            // Suspension returns the neutral 1 without reading any entry.
            if (suspended) return 1f;
            double sum = 0.0;
            bool any = false;
            foreach (Entry e in _entries)
            {
                if (e.Player != player || e.Key != key) continue;
                if (e.Factor == 0f) return 0f;
                sum += Math.Log(e.Factor);
                any = true;
            }
            // No matching entry gives the neutral 1.
            if (!any) return 1f;
            // Example: factors 2 and 3 sum to ln 6, about 1.79, which is above ln 4, so the result
            // is 4. Factors 0.5 and 2 sum to 0 and give 1.
            return sum >= Math.Log(MaxProduct) ? MaxProduct : (float)Math.Exp(sum);
        }
    }

    // Crouch claims, and the presses appended while the player's motion
    // claim cannot yet grant acceptance — in order, each one shot, grounded
    // state sampled at the press and aged while parked. Capacity covers one
    // claimed tick of ordinary repeat-driver traffic, so ordinary play never
    // reaches the bounds.
    internal sealed class CrouchClaims
    {
        internal const int PressCapacity = 8;

        internal sealed class Entry
        {
            internal object Player;
            internal Source Source;
            // The latch observed at admission, restored on the last end.
            internal bool WasLatched;
            internal HoldEnd? Ended;
            internal readonly Queue<bool> Presses = new Queue<bool>();
        }

        private readonly RankedSet<Entry> _entries = new RankedSet<Entry>();

        internal int Count { get { return _entries.Count; } }

        internal Entry Add(object player, Source source, bool latched)
        {
            // A null player or invalid source returns null, and so does a source key already
            // present.
            if (player == null || !source.IsValid) return null;
            Entry entry = new Entry { Player = player, Source = source, WasLatched = latched };
            if (!_entries.Add(source, entry)) return null;
            return entry;
        }

        internal bool Any(object player)
        {
            RankedSet<Entry>.Entry[] snapshot = _entries.Snapshot;
            for (int i = 0; i < snapshot.Length; i++) if (snapshot[i].Value.Player == player) return true;
            return false;
        }

        internal bool Press(object player, bool grounded)
        {
            foreach (RankedSet<Entry>.Entry slot in _entries.Snapshot)
            {
                if (slot.Value.Player != player) continue;
                // Only the first matching entry in set order takes the press. At capacity the
                // oldest parked press is dropped, so the queue keeps the newest 8. False means
                // this player has no claim.
                if (slot.Value.Presses.Count >= PressCapacity) slot.Value.Presses.Dequeue();
                slot.Value.Presses.Enqueue(grounded);
                return true;
            }
            return false;
        }

        internal bool TryTake(Entry e, out bool grounded)
        {
            grounded = false;
            // Presses come out oldest first. An ended entry yields nothing, even if presses are
            // still queued.
            if (e == null || e.Ended != null || e.Presses.Count == 0) return false;
            grounded = e.Presses.Dequeue();
            return true;
        }

        internal void End(Entry e, HoldEnd reason)
        {
            if (e == null || e.Ended != null) return;
            e.Ended = reason;
            _entries.Remove(e);
        }

        internal void EndOthers(object current)
        {
            // Iterating a snapshot is unaffected by End removing entries, since the set installs a
            // new array rather than editing the old one.
            foreach (RankedSet<Entry>.Entry slot in _entries.Snapshot)
                if (slot.Value.Player != current) End(slot.Value, HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            foreach (RankedSet<Entry>.Entry slot in _entries.Snapshot) End(slot.Value, reason);
        }
    }

    /// <summary>
    /// Claims that only record that a source holds a flag for a player, with one entry per source
    /// key as in CrouchClaims.
    /// </summary>
    internal sealed class PlayerFlags
    {
        internal sealed class Entry
        {
            internal object Player;
            internal Source Source;
            internal HoldEnd? Ended;
        }

        private readonly RankedSet<Entry> _entries = new RankedSet<Entry>();

        internal int Count { get { return _entries.Count; } }

        internal Entry Add(object player, Source source)
        {
            if (player == null || !source.IsValid) return null;
            Entry entry = new Entry { Player = player, Source = source };
            if (!_entries.Add(source, entry)) return null;
            return entry;
        }

        internal bool Any(object player)
        {
            RankedSet<Entry>.Entry[] snapshot = _entries.Snapshot;
            for (int i = 0; i < snapshot.Length; i++) if (snapshot[i].Value.Player == player) return true;
            return false;
        }

        internal void End(Entry e, HoldEnd reason)
        {
            if (e == null || e.Ended != null) return;
            e.Ended = reason;
            _entries.Remove(e);
        }

        internal void EndOthers(object current)
        {
            foreach (RankedSet<Entry>.Entry slot in _entries.Snapshot)
                if (slot.Value.Player != current) End(slot.Value, HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            foreach (RankedSet<Entry>.Entry slot in _entries.Snapshot) End(slot.Value, reason);
        }
    }

    // Sorted by descending source; equal keys ended, never parked.
    internal sealed class RankedSet<T> where T : class
    {
        internal struct Entry
        {
            internal Source Source;
            internal T Value;
        }

        private Entry[] _entries = Array.Empty<Entry>();

        /// <summary>
        /// Hands out the current array. Add, Remove and Clear all install a new array, so a
        /// snapshot already fetched keeps showing the entries as they were.
        /// </summary>
        internal Entry[] Snapshot { get { return _entries; } }

        internal int Count { get { return _entries.Length; } }

        internal bool Add(Source source, T value)
        {
            Entry[] current = _entries;
            foreach (Entry existing in current)
                if (existing.Source.SameKey(source)) return false;
            Entry[] next = new Entry[current.Length + 1];
            // The new entry goes before the first existing entry whose CompareRank against it is
            // not negative. So with one existing entry of equal rank, the newcomer lands in front
            // of it.
            int home = 0;
            while (home < current.Length && Source.CompareRank(current[home].Source, source) < 0) home++;
            Array.Copy(current, 0, next, 0, home);
            next[home] = new Entry { Source = source, Value = value };
            Array.Copy(current, home, next, home + 1, current.Length - home);
            _entries = next;
            return true;
        }

        internal bool Remove(T value)
        {
            Entry[] current = _entries;
            // Values are matched by reference, and a value not present returns false.
            int index = Array.FindIndex(current, e => ReferenceEquals(e.Value, value));
            if (index < 0) return false;
            Entry[] next = new Entry[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, current.Length - index - 1);
            _entries = next;
            return true;
        }

        internal void Clear() { _entries = Array.Empty<Entry>(); }
    }

    internal static class StatusCredit
    {
        // The player id a change credits its pushed effect to; null when the
        // change credits nothing. dose is this push's own instance-growth
        // amount, distinct from the instance-remaining level.
        internal static long? Applier(CreditEffectChange change, bool present, long player, float dose = 0f, float remaining = 0f)
        {
            // With no effect present, nothing is credited.
            if (!present) return null;
            switch (change)
            {
                case CreditEffectChange.FreshInstance: return 0; // environment by the tag
                case CreditEffectChange.HitAdd:
                case CreditEffectChange.HitReset: return player;
                case CreditEffectChange.Fire:
                // Fire and Spirit credit the player only when this push added a positive dose.
                case CreditEffectChange.Spirit: return dose > 0f ? player : (long?)null;
                // Poison credits only a positive dose equal to the remaining level. Example: dose
                // 5 with remaining 5 credits the player, while dose 5 with remaining 12 credits
                // nothing.
                case CreditEffectChange.Poison: return dose > 0f && dose == remaining ? player : (long?)null;
                default: return null;
            }
        }

        internal static ContributionKind Kind(bool tick, bool fall, bool attacker, bool tagged)
        {
            // A status tick wins over a fall, and a fall over a hit. A hit needs an attacker or a
            // tag; otherwise the damage counts as Environment.
            if (tick) return ContributionKind.StatusTick;
            if (fall) return ContributionKind.Fall;
            return attacker || tagged ? ContributionKind.Hit : ContributionKind.Environment;
        }
    }
}
