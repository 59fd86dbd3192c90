using System;
using System.Collections.Generic;

namespace Volund.Control
{
    /// <summary>
    /// What one consumer notification costs while Volund's code is still inside one.
    ///
    /// A consumer may call back into Volund while its own callback is running: a transition handler
    /// that asks a question.
    ///
    /// This guard counts the depth, decides whether the current answer may still be used, and queues
    /// structural changes until the outermost notification has returned. A queued registration checks
    /// for shutdown again when it finally runs.
    /// </summary>
    internal sealed class CallbackGuard
    {
        private readonly Action<string> _warn;
        private int _depth;
        // After the last callback: still draining. A structural change a callback of this very drain
        // requested is queued behind it, not run in between.
        private bool _draining;
        private readonly Queue<Action> _deferred = new Queue<Action>();

        internal CallbackGuard(Action<string> warn)
        {
            // A null warn becomes a no-op.
            _warn = warn ?? (_ => { });
        }

        /// <summary>
        /// True while board code is running one consumer's answer, and while the queue the last
        /// answer left behind is being worked off.
        /// </summary>
        internal bool InCallback => _depth > 0 || _draining;

        /// <summary>True from the moment registrations stop being admitted, until <see cref="Reopen"/>.</summary>
        internal bool ShutdownPending { get; private set; }

        internal void Enter() => _depth++;

        internal void Exit()
        {
            _depth--;
            // Only the outermost Exit drains the queue.
            if (_depth == 0) Drain();
        }

        /// <summary>
        /// Whether a round may go on after a consumer callback: not once shutdown is pending, and not
        /// when <paramref name="decide"/> says no.
        /// </summary>
        internal bool Decide<TState>(Func<TState, bool> decide, TState state)
        {
            // A null decide leaves shutdown as the only thing that stops the round.
            return !ShutdownPending && (decide == null || decide(state));
        }

        /// <summary>One line for a consumer error. <see cref="Exception.Message"/> may itself throw.</summary>
        internal static string Describe(Exception e)
        {
            string kind = e.GetType().Name;
            try { return kind + ": " + e.Message; }
            catch { return kind; }
        }

        internal void Defer(Action operation)
        {
            // Outside callbacks and draining, the change runs at once.
            if (!InCallback) { operation(); return; }
            _deferred.Enqueue(operation);
        }

        /// <summary>
        /// Queues a registration that is dropped when shutdown is pending now or when it finally runs.
        /// </summary>
        internal void DeferRegistration(Action register, Action dropped = null)
        {
            // Checked now and again when the queued registration runs, since shutdown may be
            // requested in between.
            if (ShutdownPending) { dropped?.Invoke(); return; }
            Defer(() =>
            {
                if (ShutdownPending) { dropped?.Invoke(); return; }
                register();
            });
        }

        /// <summary>
        /// Closes registration admission at once and runs the shutdown behind any callback still
        /// running.
        /// </summary>
        internal void RequestShutdown(Action shutdown)
        {
            // A second request is ignored; only the first shutdown action is queued.
            if (ShutdownPending) return;
            ShutdownPending = true;
            Defer(shutdown);
        }

        /// <summary>
        /// Admits registrations again after a previous shutdown.
        /// </summary>
        internal void Reopen()
        {
            ShutdownPending = false;
        }

        private void Drain()
        {
            // A drain reached from inside a deferred operation returns here; the outer loop runs
            // whatever that operation queued.
            if (_draining) return;
            _draining = true;
            try
            {
                while (_deferred.Count > 0)
                {
                    Action operation = _deferred.Dequeue();
                    // A throwing operation is reported and the rest of the queue still runs.
                    try { operation(); }
                    catch (Exception e)
                    {
                        _warn("Volund: a deferred operation threw " + Describe(e));
                    }
                }
            }
            finally { _draining = false; }
        }
    }
}
