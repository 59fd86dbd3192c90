/*
 * Splits a pickup of count units across candidates in order, and gives each accepting candidate up
 * to its free space. Next then hands the planned targets out one unit at a time and returns null
 * once all are used. Fits reports whether the units no candidate took can go into emptyRoom.
 */
using System;
using System.Collections.Generic;

namespace Volund
{
    // Plans where the units of a pickup go: candidates with room first, the rest must fit into empty room.
    internal sealed class PickupPlan<T> where T : class
    {
        private readonly Queue<(T Target, int Amount)> _allocations = new Queue<(T, int)>();
        private T _current;
        private int _left;
        internal bool Fits { get; private set; }
        internal PickupPlan(int count, IEnumerable<T> candidates, Func<T, int> space, Func<T, bool> accepts, int emptyRoom)
        {
            foreach (var candidate in candidates)
            {
                // space runs before accepts, even for a candidate that is refused. With count 10
                // and spaces 4 and 8, the first candidate gets 4 and the second gets 6.
                int amount = Math.Min(count, space(candidate));
                if (amount > 0 && accepts(candidate))
                {
                    _allocations.Enqueue((candidate, amount));
                    count -= amount;
                    if (0 == count) { break; }
                }
            }
            // Leftover units are never queued. With 3 left and emptyRoom 2, Fits is false.
            Fits = count <= emptyRoom;
        }
        internal T Next()
        {
            if (0 == _left)
            {
                if (0 == _allocations.Count) { return null; }
                var next = _allocations.Dequeue(); _current = next.Target; _left = next.Amount;
            }
            // Each call uses up one unit, so an allocation of 3 returns the same target three
            // times.
            --_left; return _current;
        }
    }
}
