using System;
using System.Collections.Generic;

namespace Volund.Control
{
    /// <summary>
    /// Composable locomotion-speed multipliers per player.
    /// </summary>
    internal sealed class SpeedFactors
    {
        /// <summary>The highest product the factors may reach.</summary>
        internal const float MaxProduct = 4f;

        private readonly List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// NaN, infinities and negatives are refused; zero is allowed and stops the player.
        /// </summary>
        internal static bool Valid(float factor) => !float.IsNaN(factor) && !float.IsInfinity(factor) && factor >= 0f;

        internal int Count => _entries.Count;

        internal Entry Add(object player, Source source, float factor)
        {
            // Invalid input returns null instead of throwing.
            if (player == null || !source.IsValid || !Valid(factor)) return null;
            var e = new Entry { Player = player, Source = source, Factor = factor };
            _entries.Add(e);
            return e;
        }

        /// <summary>Any valid factor is set, however small the change.</summary>
        internal bool Set(Entry e, float factor)
        {
            if (e == null || e.Ended != null || !Valid(factor)) return false;
            e.Factor = factor;
            return true;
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
            // Walked backwards because End removes from the list.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(_entries[i].Player, current)) End(_entries[i], HoldEnd.PlayerChanged);
        }

        internal void EndAll(HoldEnd reason)
        {
            for (int i = _entries.Count - 1; i >= 0; i--) End(_entries[i], reason);
        }

        /// <summary>
        /// The effective factor: suspended gives 1.0; any zero factor gives 0.
        /// The product is summed in log space and capped at the ceiling:
        /// a composition that multiplies to the ceiling or beyond reads at the ceiling.
        /// </summary>
        internal float Product(object player, bool suspended)
        {
            if (suspended) return 1f;
            double sum = 0;
            var any = false;
            foreach (var e in _entries)
            {
                if (!ReferenceEquals(e.Player, player)) continue;
                // Checked before the logarithm, since the log of zero is negative infinity.
                if (e.Factor == 0f) return 0f;
                sum += Math.Log(e.Factor);
                any = true;
            }
            if (!any) return 1f;
            // Example: factors 2 and 3 sum to about 1.79, at least log 4 (about 1.39), so 4 is
            // returned; 0.5 and 3 give 1.5. Summing logs keeps many large factors from
            // overflowing.
            if (sum >= Math.Log(MaxProduct)) return MaxProduct;
            return (float)Math.Exp(sum);
        }

        internal sealed class Entry
        {
            internal object Player;
            internal Source Source;
            internal float Factor;
            internal HoldEnd? Ended;
        }
    }
}
