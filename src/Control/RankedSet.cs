using System;

namespace Volund.Control
{
    /// <summary>
    /// Claims ordered by source rank, one claim per source per set. Shared by every claim set in the mod.
    /// Every mutation replaces the array, so a snapshot a reader holds stays intact.
    /// </summary>
    internal sealed class RankedSet<T> where T : class
    {
        internal struct Entry
        {
            internal Source Source;
            internal T Value;
        }

        private Entry[] _entries = Array.Empty<Entry>();
        internal Entry[] Snapshot => _entries;
        internal int Count => _entries.Length;

        internal bool Add(Source source, T value)
        {
            var cur = _entries;
            // One claim per source key; a duplicate leaves the array untouched.
            foreach (var e in cur)
                if (e.Source.SameKey(source)) return false;
            var next = new Entry[cur.Length + 1];
            // Inserted before the first entry not ranking below it. Example: ranks [1,3] plus 2
            // give [1,2,3]; plus another 3 give [1,new 3,old 3].
            int at = 0;
            while (at < cur.Length && Source.CompareRank(cur[at].Source, source) < 0) at++;
            Array.Copy(cur, 0, next, 0, at);
            next[at] = new Entry { Source = source, Value = value };
            Array.Copy(cur, at, next, at + 1, cur.Length - at);
            _entries = next;
            return true;
        }

        internal bool Remove(T value)
        {
            var cur = _entries;
            // Matched by reference.
            int at = Array.FindIndex(cur, e => ReferenceEquals(e.Value, value));
            if (at < 0) return false;
            var next = new Entry[cur.Length - 1];
            Array.Copy(cur, 0, next, 0, at);
            Array.Copy(cur, at + 1, next, at, cur.Length - at - 1);
            _entries = next;
            return true;
        }

        /// <summary>
        /// Clearing sets no Ended on the values.
        /// </summary>
        internal void Clear() => _entries = Array.Empty<Entry>();
    }
}
