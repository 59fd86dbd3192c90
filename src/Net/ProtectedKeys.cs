/*
 * Tracks whether incoming replicated data is being handled, and which key prefixes incoming data
 * may not write. Enter and Restore bracket incoming handling. During it, AllowRoute lets every
 * candidate through; otherwise it defers to the local filter. Protect adds a prefix registration
 * that the returned handle removes, and Allows refuses an incoming key that starts with any
 * registered prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Volund.Net
{
    internal sealed class ProtectedKeys
    {
        internal bool Incoming { get; private set; }

        internal bool AllowRoute<T>(T candidate, Func<T, bool> filterLocal)
        {
            return Incoming || filterLocal(candidate);
        }

        // Returns what was current so the caller can restore exactly that on exit, rather than assuming false.
        internal bool Enter(bool incoming)
        {
            bool previous = Incoming;
            Incoming = incoming;
            return previous;
        }

        internal void Restore(bool previous)
        {
            Incoming = previous;
        }

        private readonly List<Registration> registrations = new List<Registration>();

        // A key is protected while any registration covers it.
        internal IDisposable Protect(Source owner, string prefix)
        {
            if (!owner.IsValid || string.IsNullOrWhiteSpace(prefix) || prefix.Contains(" "))
            {
                throw new ArgumentException("Expected a valid source and a nonempty key prefix without spaces.");
            }
            // Stored lowercased and compared with the lowercased key, so case does not matter:
            // prefix "Mod.X" blocks the incoming key "MOD.x.hp".
            Registration registration = new Registration { Owner = this, Prefix = prefix.ToLower() };
            registrations.Add(registration);
            return registration;
        }

        internal bool Allows(string key, bool incoming)
        {
            // Outgoing writes and null keys always pass; only incoming keys are tested against the
            // prefixes.
            return !incoming || key == null || !registrations.Any(r => key.ToLower().StartsWith(r.Prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Each Protect call gets its own registration, so disposing one leaves equal prefixes from
        /// other calls in force.
        /// </summary>
        private sealed class Registration : IDisposable
        {
            internal ProtectedKeys Owner;
            internal string Prefix;
            public void Dispose()
            {
                Owner.registrations.Remove(this);
            }
        }
    }
}
