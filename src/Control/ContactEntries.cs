/*
 * Tells first contacts from repeated ones with two sets, the bodies seen this step and those seen
 * last step, which swap roles at the start of each step.
 */
using System.Collections.Generic;

namespace Volund.Control;

/// <summary>
/// One observer's contact bookkeeping: a contact reports every physics step
/// while the bodies remain pressed, so only a body absent from the previous
/// step counts as entering.
/// </summary>
internal sealed class ContactEntries<T>
{
    private HashSet<T> _previous = new();
    private HashSet<T> _current = new();

    /// <summary>
    /// Before a physics step's contacts are notified.
    /// </summary>
    internal void BeginStep()
    {
        // Swap then clear, never clear-then-alias: all steps reuse the two
        // sets, and aliasing before clearing would wipe this step's table.
        var previous = _previous;
        var current = _current;
        _current = previous;
        _previous = current;
        _current.Clear();
    }

    /// <summary>
    /// Whether this body's contact entered rather than repeated; either way
    /// the body belongs to this step afterward.
    /// </summary>
    internal bool Enter(T body)
    {
        // Example: body A entering in step 1 gives true; A again in step 1, or in step 2, gives
        // false; after a step without A, it gives true again.
        var added = _current.Add(body);
        return added && !_previous.Contains(body);
    }

    /// <summary>
    /// Outside any step, to drop bookkeeping whose references are void.
    /// </summary>
    internal void Reset()
    {
        // Clearing both makes every body count as entering on its next contact.
        _previous.Clear();
        _current.Clear();
    }
}
