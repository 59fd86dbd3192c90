using System;
using System.Collections.Generic;

namespace Volund.Control
{
    /// <summary>
    /// Tracks which character bodies were already in contact on the previous physics step, so
    /// downstream code can tell a fresh contact apart from one that is merely being re-reported.
    /// <para>It is generic over the body type so it can be unit-tested without the engine. It
    /// remembers what it was shown and nothing more.</para>
    /// </summary>
    internal sealed class ContactEntries<T>
    {
        private HashSet<T> _previous = new HashSet<T>();
        private HashSet<T> _current = new HashSet<T>();

        /// <summary>
        /// Called once per physics step, before any collision in it is dispatched: the current
        /// record becomes the previous one and the older one is cleared and reused, so steady state
        /// allocates nothing.
        /// </summary>
        internal void BeginStep()
        {
            HashSet<T> recycled = _previous;
            _previous = _current;
            _current = recycled;
            _current.Clear();
        }

        /// <summary>
        /// A valid collision involving this body. Returns true when it opens the contact -- the body
        /// was absent from the previous step and not yet seen in this one -- and false on repeats
        /// within the step or when the body was already in contact on the previous step. Adds the
        /// body to this step's record either way.
        /// </summary>
        internal bool Enter(T body)
        {
            // Add comes first so a body seen on the previous step is still recorded for the next
            // one; in the other order a steady contact would look fresh every other step. Example:
            // A seen on steps 1 and 2 opens only on step 1, and opens again after a step without
            // it.
            return _current.Add(body) && !_previous.Contains(body);
        }

        /// <summary>
        /// Forgets everything. Used when the last listener unsubscribes: after that nothing reads
        /// the record, and a frame that disabled then re-enabled must not see the moment before it
        /// as the immediately preceding step.
        /// </summary>
        internal void Reset()
        {
            _previous.Clear();
            _current.Clear();
        }
    }
}
