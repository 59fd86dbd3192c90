/*
 * Admits contact listeners keyed by their source and passes each contact to them in the set's
 * order. Adding and disposing go through the shared guard, so neither changes the set while a
 * consumer callback runs. Delivery stops at the first callback after which the contact fails the
 * validity check or shutdown is pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Volund.Control
{
    /// <summary>Row-state storage for contact listener admission.</summary>
    internal sealed class ContactListeners
    {
        private readonly CallbackGuard _guard;
        private readonly Action<string> _warn;
        private readonly RankedSet<Listener> _listeners = new RankedSet<Listener>();
        internal ContactListeners(CallbackGuard guard, Action<string> warn)
        {
            _guard = guard;
            _warn = warn;
        }
        /// <summary>
        /// Turns false once shutdown is pending, even while listeners are still stored.
        /// </summary>
        internal bool Active => _listeners.Count > 0 && !_guard.ShutdownPending;

        internal void Clear() => _listeners.Clear();

        /// <summary>Admits at the source's serialized key before any contact delivery.</summary>
        internal IDisposable Add(Source source, Action<PlayerBodyContact> callback)
        {
            if (!source.IsValid) throw new ArgumentException("A contact listener needs a source.", nameof(source));
            var listener = new Listener { List = this, Callback = new ConsumerAction<PlayerBodyContact>(callback) };
            // The handle is returned at once, before the deferred add runs; under a pending
            // shutdown the add is dropped silently.
            _guard.DeferRegistration(() =>
            {
                if (!_listeners.Add(source, listener))
                    _warn("Duplicate contact listener " + source);
            });
            return listener;
        }

        private sealed class Listener : IDisposable
        {
            internal ContactListeners List; internal ConsumerAction<PlayerBodyContact> Callback;
            public void Dispose() => List._guard.Defer(() => List._listeners.Remove(this));
        }
        internal void Enter(PlayerBodyContact contact, Func<PlayerBodyContact, bool> valid)
        {
            // !(speed >= 0f) rejects negative speeds and NaN alike, since any comparison with NaN
            // is false; contacts raised inside a callback are not delivered.
            if (!Active || _guard.InCallback || !valid(contact)
                || !(contact.RelativeSpeed >= 0f) || float.IsInfinity(contact.RelativeSpeed)) return;
            foreach (RankedSet<Listener>.Entry entry in _listeners.Snapshot)
            {
                // valid also serves as the decide step, so the contact is checked again after each
                // listener; a throwing listener is only warned about.
                bool decision = entry.Value.Callback.Call(_guard, contact, valid, contact, out string error);
                if (error != null) _warn(entry.Source + ": " + error);
                if (!decision) return;
            }
        }
    }
}
