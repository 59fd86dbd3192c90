using System.Collections.Generic;

namespace Volund.Control
{
    /// <summary>
    /// Per-player switches held by ranked sources. Ownership only: the consumer
    /// reads the holders each frame and applies or releases the flag, so two sources never fight the game over it.
    /// </summary>
    internal sealed class PlayerFlags
    {
        private readonly RankedSet<Entry> _entries = new RankedSet<Entry>();

        internal int Count => _entries.Count;

        internal Entry Add(object player, Source source)
        {
            if (player == null || !source.IsValid) return null;
            var e = new Entry { Player = player, Source = source };
            // Only one claim per source key; a duplicate returns null.
            if (!_entries.Add(source, e)) return null;
            return e;
        }

        internal bool Any(object player)
        {
            foreach (var entry in _entries.Snapshot)
                if (ReferenceEquals(entry.Value.Player, player)) return true;
            return false;
        }

        internal void End(Entry e, HoldEnd reason)
        {
            // Ended is set first, so a second End does nothing.
            if (e == null || e.Ended != null) return;
            e.Ended = reason;
            _entries.Remove(e);
        }

        internal void EndOthers(object current)
        {
            // The snapshot stays intact while End removes entries.
            foreach (var entry in _entries.Snapshot)
                if (!ReferenceEquals(entry.Value.Player, current)) End(entry.Value, HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            // The snapshot stays intact while End removes entries.
            foreach (var entry in _entries.Snapshot) End(entry.Value, reason);
        }

        internal sealed class Entry
        {
            internal object Player;
            internal Source Source;
            internal HoldEnd? Ended;
        }
    }
}
