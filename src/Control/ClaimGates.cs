/*
 * Keeps gates in an array sorted by owner rank that is replaced wholesale on every change. A Veto
 * loop already iterating keeps its own array and uses the Removed flag to skip gates taken out
 * meanwhile. Veto walks gates for the same subject object whose key list matches the claimant. It
 * runs each check through a guarded wrapper that catches exceptions and reports whether the run
 * may continue.
 */
namespace Volund.Control;

/// <summary>
/// Claim gates: owner-ranked predicates that may veto a claim on a subject,
/// optionally keyed to the claimant. A gate that throws refuses that claim,
/// is removed, and emits a warning.
/// </summary>
internal sealed class ClaimGates
{
    private readonly System.Action<string> _warn;
    private readonly CallbackGuard _guard;
    private Gate[] _gates = System.Array.Empty<Gate>();

    internal ClaimGates(System.Action<string> warn, CallbackGuard guard = null)
    {
        _warn = warn ?? (_ => { });
        // Without a guard a private one is made, whose shutdown flag is not shared with any other
        // component.
        _guard = guard ?? new CallbackGuard(_warn);
    }

    /// <summary>Installed gates, for teardown reporting.</summary>
    internal int Count => _gates.Length;

    internal Gate Add(Source owner, object subject, Source[] appliesTo,
                      System.Func<object, Source, string> check)
    {
        var gate = Create(owner, subject, appliesTo,
                          check == null ? null : new ConsumerFunc<object, Source, string>(check));
        Insert(gate);
        return gate;
    }

    internal static Gate Create(Source owner, object subject, Source[] appliesTo,
                                ConsumerFunc<object, Source, string> check)
    {
        if (!owner.IsValid) throw new System.ArgumentException("invalid source", nameof(owner));
        if (subject == null) throw new System.ArgumentNullException(nameof(subject));
        if (check == null) throw new System.ArgumentNullException(nameof(check));
        // A null key list becomes empty, which Applies treats as matching every claimant.
        return new Gate
        {
            Owner = owner,
            Subject = subject,
            AppliesTo = appliesTo ?? System.Array.Empty<Source>(),
            Check = check
        };
    }

    internal void Insert(Gate g)
    {
        // A gate already removed is never reinserted.
        if (g.Removed) return;
        var source = g.Owner;
        var old = _gates;
        var grown = new Gate[old.Length + 1];
        int i = 0;
        // Steps past every gate whose owner ranks equal or earlier, so equal ranks keep insertion
        // order: with ranks 1, 2, 2, 3 a new rank-2 gate lands at index 3.
        while (i < old.Length && Source.CompareRank(old[i].Owner, source) <= 0)
            i++;
        System.Array.Copy(old, 0, grown, 0, i);
        grown[i] = g;
        System.Array.Copy(old, i, grown, i + 1, old.Length - i);
        _gates = grown;
    }

    internal bool Remove(Gate g)
    {
        if (g == null) return false;
        // Flagged first so an in-flight Veto over the old array skips it; returns false when the
        // gate was not installed.
        g.Removed = true;
        var old = _gates;
        int i = System.Array.IndexOf(old, g);
        if (i < 0) return false;
        var shrunk = new Gate[old.Length - 1];
        System.Array.Copy(old, 0, shrunk, 0, i);
        System.Array.Copy(old, i + 1, shrunk, i, old.Length - i - 1);
        _gates = shrunk;
        return true;
    }

    internal int RemoveWhere(System.Func<object, bool> gone)
    {
        int removed = 0;
        // Iterates the array captured at loop start while Remove swaps in new ones.
        foreach (var g in _gates)
            if (!g.Removed && gone(g.Subject) && Remove(g)) removed++;
        return removed;
    }

    /// <summary>Removes every gate, for teardown.</summary>
    internal void Clear()
    {
        // Flagging each gate stops Veto loops still holding the old array from running it.
        foreach (var g in _gates)
            g.Removed = true;
        _gates = System.Array.Empty<Gate>();
    }

    /// <summary>
    /// Every gate for the subject whose claimant key is among the gate's
    /// declared keys (or whose declaration is empty) may refuse a claim. A
    /// gate with a veto reason makes the result Vetoed; a decision that
    /// stops the run makes it Stopped. A gate that throws is removed, warned
    /// about and counts as a veto.
    /// Copy-on-write — replacing a gate mid-Veto is safe.
    /// </summary>
    internal GateVerdict Veto<TState>(object subject, Source claimant,
        System.Func<TState, bool> decide, TState state, out string reason)
    {
        reason = null;
        foreach (var g in _gates)
        {
            if (g.Removed) continue;
            // Subjects match by reference, not by Equals.
            if (g.Subject != subject) continue;
            if (!Applies(g, claimant)) continue;
            bool running =
                g.Check.Call(_guard, subject, claimant, decide, state,
                             out var gateReason, out var error);
            // A throwing check counts as a veto with a composed reason and is removed for later
            // calls.
            if (error != null)
            {
                gateReason = $"{g.Owner} gate failed ({error})";
                _warn($"Volund motion: the gate of {g.Owner} threw {error}; refused this time and removed.");
                Remove(g);
            }
            // Stopped takes precedence over Vetoed, so a caller can get Stopped with reason set; a
            // null reason lets the next gate run.
            if (gateReason != null) reason = gateReason;
            if (!running) return GateVerdict.Stopped;
            if (gateReason != null) return GateVerdict.Vetoed;
        }
        return GateVerdict.Allowed;
    }

    private static bool Applies(Gate g, Source claimant)
    {
        var applies = g.AppliesTo;
        // An empty key list applies to every claimant.
        if (applies.Length == 0) return true;
        for (int i = 0; i < applies.Length; i++)
            if (applies[i].SameKey(claimant)) return true;
        return false;
    }

    internal sealed class Gate
    {
        internal Source Owner;
        internal object Subject;
        internal Source[] AppliesTo;
        internal ConsumerFunc<object, Source, string> Check;
        internal bool Removed;
    }
}
