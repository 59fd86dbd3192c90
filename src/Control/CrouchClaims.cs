using System.Collections.Generic;

namespace Volund.Control
{
    /// <summary>
    /// Crouch claims per player, ranked by source. Each claim keeps a bounded queue of presses
    /// that one game-thread consumer takes in order.
    /// </summary>
    internal sealed class CrouchClaims
    {
        internal const int PressCapacity = 8;

        private readonly RankedSet<Entry> _entries = new RankedSet<Entry>();

        internal int Count => _entries.Count;

        internal Entry Add(object player, Source source, bool latched)
        {
            if (player == null || !source.IsValid) return null;
            var e = new Entry { Player = player, Source = source, WasLatched = latched };
            // A second claim with the same source key is refused with null.
            if (!_entries.Add(source, e)) return null;
            return e;
        }

        internal bool Any(object player)
        {
            // The snapshot array stays unchanged when an End runs during the loop.
            foreach (var entry in _entries.Snapshot)
                if (ReferenceEquals(entry.Value.Player, player)) return true;
            return false;
        }

        /// <summary>Queues the press on the player's first claim; with no claim it writes nothing and returns false.</summary>
        internal bool Press(object player, bool grounded)
        {
            // Snapshot order is rank order, so only the player's highest-ordered claim gets the
            // press.
            foreach (var entry in _entries.Snapshot)
            {
                var e = entry.Value;
                // Example: nine presses with no take leave the last eight; the first is lost.
                if (!ReferenceEquals(e.Player, player)) continue;
                // Bounded: once the queue is full, the oldest press is dropped.
                if (e.Presses.Count >= PressCapacity) e.Presses.Dequeue();
                e.Presses.Enqueue(grounded);
                return true;
            }
            return false;
        }

        /// <summary>The consumer's turn: one queued press per call.</summary>
        internal bool TryTake(Entry e, out bool grounded)
        {
            grounded = false;
            // An ended claim yields nothing, even with presses still queued.
            if (e == null || e.Ended != null || e.Presses.Count == 0) return false;
            grounded = e.Presses.Dequeue();
            return true;
        }

        internal void End(Entry e, HoldEnd reason)
        {
            if (e == null || e.Ended != null) return;
            e.Ended = reason;
            // Queued presses stay in the ended claim's queue.
            _entries.Remove(e);
        }

        internal void EndOthers(object current)
        {
            foreach (var entry in _entries.Snapshot)
                if (!ReferenceEquals(entry.Value.Player, current)) End(entry.Value, HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            // Snapshot: ending removes entries from the set.
            foreach (var entry in _entries.Snapshot) End(entry.Value, reason);
        }

        internal sealed class Entry
        {
            internal object Player;
            internal Source Source;
            internal bool WasLatched;
            internal HoldEnd? Ended;
            internal readonly Queue<bool> Presses = new Queue<bool>();
        }
    }
}
