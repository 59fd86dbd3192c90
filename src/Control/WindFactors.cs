/*
 * Stores wind multipliers per subject and wind source in an insertion-ordered array that is
 * replaced on each change, so FactorFor can read while entries are added or removed. A subject's
 * factor is the product of all live entries for that exact subject object whose wind key matches,
 * or 1 when none match.
 */
namespace Volund.Control;

/// <summary>
/// Per-subject wind factors registered by owners; a subject's factor for a
/// wind source is the product of its matching entries.
/// </summary>
internal sealed class WindFactors
{
    internal sealed class Entry
    {
        internal Source Owner;
        internal object Subject;
        internal Source Wind;
        internal float Factor;
        internal bool Removed;
    }

    /// <summary>
    /// Registered factor entries.
    /// </summary>
    internal int Count => _entries.Length;

    internal Entry Add(Source owner, object subject, Source wind, float factor)
    {
        var e = Create(owner, subject, wind, factor);
        Insert(e);
        return e;
    }

    internal static Entry Create(Source owner, object subject, Source wind, float factor)
    {
        // Owner and wind must both be valid; the factor value itself is not checked.
        if (!owner.IsValid || !wind.IsValid) throw new System.ArgumentException("invalid source");
        if (subject == null) throw new System.ArgumentNullException(nameof(subject));
        return new Entry { Owner = owner, Subject = subject, Wind = wind, Factor = factor };
    }

    internal void Insert(Entry e)
    {
        if (e.Removed) return;
        var old = _entries;
        var grown = new Entry[old.Length + 1];
        // Appended at the end; order does not affect a product.
        System.Array.Copy(old, grown, old.Length);
        grown[old.Length] = e;
        _entries = grown;
    }

    internal bool Remove(Entry e)
    {
        if (e == null) return false;
        // Flagged before the swap so a reader still holding the old array ignores it; returns
        // false when the entry was never installed.
        e.Removed = true;
        var old = _entries;
        int i = System.Array.IndexOf(old, e);
        if (i < 0) return false;
        var shrunk = new Entry[old.Length - 1];
        System.Array.Copy(old, 0, shrunk, 0, i);
        System.Array.Copy(old, i + 1, shrunk, i, old.Length - i - 1);
        _entries = shrunk;
        return true;
    }

    internal int RemoveWhere(System.Func<object, bool> gone)
    {
        int removed = 0;
        foreach (var entry in _entries)
            if (!entry.Removed && gone(entry.Subject) && Remove(entry)) removed++;
        return removed;
    }

    /// <summary>Removes every entry, for teardown.</summary>
    internal void Clear()
    {
        // Flagging every entry makes readers of the old array skip them.
        foreach (var entry in _entries)
            entry.Removed = true;
        _entries = System.Array.Empty<Entry>();
    }

    /// <summary>Product of registered factors, 1 by default.</summary>
    internal float FactorFor(object subject, Source wind)
    {
        var s = _entries;
        if (s.Length == 0) return 1f;
        float f = 1f;
        for (int i = 0; i < s.Length; i++)
        {
            var e = s[i];
            // Example: entries 0.5 and 3 for the same subject and wind give 1.5; any factor of 0
            // makes the result 0.
            if (!e.Removed && e.Subject == subject && e.Wind.SameKey(wind))
                f *= e.Factor;
        }
        return f;
    }

    /// <summary>Copy-on-write: registration remains safe while a read is in flight.</summary>
    private Entry[] _entries = System.Array.Empty<Entry>();
}
