using System;

namespace Volund.Control;

/// <summary>
/// One provider's walk answer per subject and time. Sample fills it from every source; Take
/// hands it over once when the subject and the time match. A fault clears the entry, so the
/// next ask samples again.
/// </summary>
internal sealed class WalkCache<TSubject, TSource, TValue> where TSubject : class where TValue : struct
{
    private TSubject _for;
    private double _time;
    private TSource[] _sources;
    private TValue[] _values;
    private TValue[] _scratch = Array.Empty<TValue>();

    internal void EnsureCapacity(int count)
    {
        if (_scratch.Length < count) _scratch = new TValue[count];
    }

    internal void Invalidate()
    {
        _for = null;
        _sources = null;
        _values = null;
    }

    internal bool Sample(TSubject subject, double time, TSource[] sources, SampleOne sample)
    {
        Invalidate();
        // The cache hands out this scratch array itself, so arrays returned by Take are
        // overwritten by the next Sample.
        TValue[] values = _scratch;
        // Too small a scratch is not a fault: true comes back with nothing cached, so the next
        // Take misses.
        if (values.Length < sources.Length) return true;
        for (int i = 0; i < sources.Length; i++)
            if (!sample(sources[i], out values[i]))
                return false; // _for stays null: the next Take finds nothing
        _sources = sources;
        _values = values;
        _time = time;
        // _for is set last; a non-null _for marks a complete entry.
        _for = subject;
        return true;
    }

    internal delegate bool SampleOne(TSource source, out TValue value);

    internal bool Take(TSubject subject, double time, out TSource[] sources, out TValue[] values)
    {
        sources = _sources;
        values = _values;
        // Times must match exactly. The outs are filled even on a miss and may hold another
        // subject's arrays, so ignore them when this returns false.
        if (_for == null || !ReferenceEquals(_for, subject) || _time != time || sources == null) return false;
        Invalidate(); // consumed: the next ask samples afresh
        return true;
    }

    internal bool AfterFault(Func<TSubject, bool> mayWalk, TSubject subject)
    {
        Invalidate();
        return mayWalk(subject);
    }
}
