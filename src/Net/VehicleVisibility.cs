/*
 * Keeps a set of hidden vehicle ids and strips them from replication work. Pending destroys for
 * hidden ids are carried out locally instead, and Filter removes hidden objects and ids from the
 * candidate, invalid and forced collections.
 */
using System;
using System.Collections.Generic;

namespace Volund.Net
{
    internal sealed class VehicleVisibility<TId, TObject>
    {
        private readonly Predicate<TId> hidden;
        private readonly Predicate<TObject> hiddenObject;
        internal readonly HashSet<TId> Ids = new HashSet<TId>();

        internal VehicleVisibility(Func<TObject, TId> identity)
        {
            // Both predicates are built once, so Filter passes cached delegates instead of
            // allocating new ones per call.
            hidden = Ids.Contains;
            hiddenObject = candidate => Ids.Contains(identity(candidate));
        }

        internal void ConsumePrivateDestroys(List<TId> pending, Action<TId> destroyLocally)
        {
            // Walks backward so RemoveAt does not shift unvisited entries; ids that are not hidden
            // stay pending.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                TId id = pending[i];
                if (!Ids.Contains(id)) { continue; }
                pending.RemoveAt(i);
                destroyLocally(id);
            }
        }

        internal void Filter(List<TObject> candidates, HashSet<TId> invalid, HashSet<TId> forced)
        {
            // With nothing hidden, all three collections are left untouched.
            if (Ids.Count == 0) { return; }
            candidates.RemoveAll(hiddenObject);
            if (invalid.Count > 0) { invalid.RemoveWhere(hidden); }
            if (forced.Count > 0) { forced.RemoveWhere(hidden); }
        }
    }
}
