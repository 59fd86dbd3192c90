/*
 * Holds the two guards around a health IL rewrite. CallIndex counts the instructions a predicate
 * accepts and throws unless that count is exact. Apply runs the rewrite only when the health
 * component is usable; any exception from it is turned into a recorded fault and the untouched
 * original list.
 */
using System;
using System.Collections.Generic;
using Volund.Registry;

namespace Volund.Checking
{
    /// <summary>
    /// A health rewrite finds the code it changes by the calls that used to be there. If it did
    /// not find exactly the places the vocabulary says, it must not rewrite: that is the rule
    /// that keeps an optional component optional. The decision is in the method, where it can be
    /// tested; the transpilers around it only supply the list they have in hand.
    /// </summary>
    internal static class HealthRewrite
    {
        /// <returns>The index of the last matching call.</returns>
        internal static int CallIndex<T>(IReadOnlyList<T> code, Predicate<T> calls, MethodDependency method, int count)
        {
            // Scans the whole list rather than stopping early, so extra calls are caught too. For
            // example, count 2 with matches at 5 and 12 returns 12, while three matches throw.
            // With count 0 and no matches it returns -1.
            var hits = 0;
            var at = -1;
            for (var i = 0; i < code.Count; i++)
            {
                if (!calls(code[i])) continue;
                hits++;
                at = i;
            }
            if (hits != count)
                throw new InvalidOperationException($"Expected {count} calls to {method.Id}, found {hits}.");
            return at;
        }

        /// <summary>Returns the rewritten instructions, or the original as it stands when none of it is safely there.</summary>
        internal static List<T> Apply<T>(MethodDependency target, List<T> original, Func<List<T>> rewrite)
        {
            if (!Api.IsUsable("health")) return original;
            try
            {
                return rewrite();
            }
            catch (Exception ex)
            {
                // The exception, including a count mismatch thrown by CallIndex inside rewrite, is
                // passed to ServiceStates.Fault under 'health', and the original list is returned
                // unchanged.
                ServiceStates.Fault("health", $"matching {target.Id} IL", ex);
                return original;
            }
        }
    }
}
