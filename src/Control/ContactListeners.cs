/*
 * Listeners are added and removed through the guard's deferred queue, and Enter runs them in rank
 * order over a snapshot. Every callback runs guarded. An error is warned with its source and the
 * next listener still runs, while an invalid contact or a pending shutdown stops the rest.
 */
namespace Volund.Control;

/// <summary>
/// Contact listeners registered by sources, notified in rank order when a
/// player body enters a contact.
/// </summary>
internal sealed class ContactListeners
{
    private readonly CallbackGuard _guard;
    private readonly System.Action<string> _warn;
    private readonly RankedSet<Listener> _listeners = new();

    internal ContactListeners(CallbackGuard guard, System.Action<string> warn)
    {
        _guard = guard;
        _warn = warn;
    }

    /// <summary>
    /// Whether any listener is registered and no shutdown is pending.
    /// </summary>
    internal bool Active => _listeners.Count > 0 && !_guard.ShutdownPending;

    /// <summary>
    /// Forget every listener.
    /// </summary>
    internal void Clear() => _listeners.Clear();

    internal System.IDisposable Add(Source source, System.Action<PlayerBodyContact> callback)
    {
        if (!source.IsValid) throw new System.ArgumentException(
            "A contact listener needs a source.", nameof(source));
        var listener = new Listener { List = this, Callback = new ConsumerAction<PlayerBodyContact>(callback) };
        // Registration is deferred and dropped if shutdown is pending; the returned handle is
        // returned either way, and a duplicate source is only warned about.
        _guard.DeferRegistration(() =>
        {
            if (!_listeners.Add(source, listener))
                _warn("Duplicate contact listener " + source);
        });
        return listener;
    }

    /// <summary>
    /// Called from a player's OnCollisionEnter after idempotent membership.
    /// </summary>
    internal void Enter(PlayerBodyContact contact,
        System.Func<PlayerBodyContact, bool> valid)
    {
        // Skipped during any callback, so a listener cannot trigger nested notifications; the
        // negated >= test also rejects NaN speeds.
        if (!Active || _guard.InCallback ||
            !valid(contact) ||
            !(contact.RelativeSpeed >= 0f) ||
            float.IsInfinity(contact.RelativeSpeed)) return;
        // The snapshot in RankedSet is the re-entrancy answer.
        foreach (var entry in _listeners.Snapshot)
        {
            // valid doubles as the decide predicate, so the contact is checked again after every
            // listener and the loop stops once it is no longer valid.
            bool running = entry.Value.Callback.Call(
                _guard,
                contact,
                valid,
                contact,
                out var error);
            if (error != null) _warn($"{entry.Source}: {error}");
            if (!running) return;
        }
    }

    private sealed class Listener : System.IDisposable
    {
        internal ContactListeners List;
        internal ConsumerAction<PlayerBodyContact> Callback;
        /// <summary>
        /// Removal is deferred like registration, so disposing inside a callback takes effect after
        /// it returns.
        /// </summary>
        public void Dispose() => List._guard.Defer(() => List._listeners.Remove(this));
    }
}
