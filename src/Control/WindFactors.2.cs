/*
 * Keeps per-player wind scaling factors in insertion order and multiplies together the ones that
 * match a player and a wind source. Every change builds a new array and swaps it in, so a loop
 * over the previous array, as in RemoveWhere or FactorFor, is not disturbed. The Removed flag can
 * withdraw an entry before or after it is in the array.
 */
using System;

namespace Volund.Control
{
    /// <summary>
    /// Row-state storage for the per (player, wind) factor.
    /// </summary>
    internal sealed class WindFactors
    {
        private Entry[] _entries = Array.Empty<Entry>();
        internal int Count => _entries.Length;

        internal Entry Add(Source owner, object subject, Source wind, float factor)
        {
            Entry entry = Create(owner, subject, wind, factor);
            Insert(entry);
            return entry;
        }

        internal static Entry Create(Source owner, object subject, Source wind, float factor)
        {
            if (!owner.IsValid || !wind.IsValid) throw new ArgumentException("invalid source");
            if (subject == null) throw new ArgumentNullException(nameof(subject));
            return new Entry { Owner = owner, Subject = subject, Wind = wind, Factor = factor };
        }

        internal void Insert(Entry e)
        {
            // An entry withdrawn before its deferred insert ran is never added.
            if (e.Removed) return;
            Entry[] v = _entries, next = new Entry[v.Length + 1];
            Array.Copy(v, next, v.Length);
            next[v.Length] = e;
            _entries = next;
        }

        internal bool Remove(Entry e)
        {
            if (e == null) return false;
            // The flag is set even when the entry is not in the array, so a later Insert of it
            // does nothing.
            e.Removed = true;
            Entry[] v = _entries;
            int i = Array.IndexOf(v, e);
            if (i < 0) return false;
            var next = new Entry[v.Length - 1];
            Array.Copy(v, 0, next, 0, i);
            Array.Copy(v, i + 1, next, i, v.Length - i - 1);
            _entries = next;
            return true;
        }

        internal int RemoveWhere(Func<object, bool> gone)
        {
            int removed = 0;
            foreach (Entry e in _entries)
                if (!e.Removed && gone(e.Subject) && Remove(e)) removed++;
            return removed;
        }

        internal void Clear()
        {
            // Holders of an entry see it as removed, and a later Insert of it does nothing.
            foreach (Entry e in _entries) e.Removed = true;
            _entries = Array.Empty<Entry>();
        }

        /// <summary>
        /// Product of every live entry for the same subject object and a wind with the same key:
        /// 0.5 and 2 for one player and wind give 1, and no match gives 1.
        /// </summary>
        internal float FactorFor(object subject, Source wind)
        {
            Entry[] v = _entries;
            if (v.Length == 0) return 1f;
            float factor = 1f;
            for (int i = 0; i < v.Length; i++)
            {
                Entry e = v[i];
                if (!e.Removed && ReferenceEquals(e.Subject, subject) && e.Wind.SameKey(wind))
                    factor *= e.Factor;
            }
            return factor;
        }

        internal sealed class Entry
        {
            internal Source Owner;
            internal object Subject;
            internal Source Wind;
            internal float Factor;
            internal bool Removed;
        }
    }
}
