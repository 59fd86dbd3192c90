/*
 * Tracks whether consumer callbacks are running and holds work until they finish. Wrappers bracket
 * each callback with Enter and Exit, and when the outermost Exit brings the depth to zero, Drain
 * runs every deferred operation and then any idle work. Shutdown is a flag set once by
 * RequestShutdown. While it is set, Decide stops runs, deferred registrations are dropped and idle
 * work is discarded until Reopen.
 */
using System;
using System.Collections.Generic;

namespace Volund.Control;

/// <summary>
/// Mutation made by consumers during harness callbacks is scheduled instead
/// of reentering; RequestShutdown makes teardown wait until deferred work.
/// </summary>
internal sealed class CallbackGuard
{
    private readonly System.Action<string> _warn;
    /// <summary>
    /// Nesting depth of Enter calls.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Set while Drain runs, so InCallback stays true and operations deferred by drained work join
    /// the same queue.
    /// </summary>
    private bool _draining;
    /// <summary>
    /// Stops RunIdle from re-entering through work it runs.
    /// </summary>
    private bool _runningIdle;

    /// <summary>
    /// A null warn becomes a no-op, so later calls need no check.
    /// </summary>
    internal CallbackGuard(System.Action<string>? warn) =>
        _warn = warn ?? (_ => { });

    internal bool InCallback => _depth > 0 || _draining;
    internal bool ShutdownPending { get; private set; }

    /// <summary>
    /// Run when no callback is active — once the current one completes,
    /// immediately otherwise.
    /// </summary>
    internal void WhenIdle(System.Action action) { _idle.Enqueue(action); RunIdle(); }

    /// <summary>Entry and exit only.</summary>
    internal void Enter() => _depth++;
    internal void Exit()
    {
        _depth--;
        // Only the outermost exit drains; inner exits just unwind the depth.
        if (_depth == 0) Drain();
    }

    private readonly Queue<System.Action> _deferred = new();
    private readonly Queue<System.Action> _idle = new();

    private void RunIdle()
    {
        // Idle work waits while a callback or drain is active; Drain calls back here once both
        // have ended.
        if (InCallback || _runningIdle || _idle.Count == 0)
            return;
        _runningIdle = true;
        try
        {
            while (_idle.Count > 0)
            {
                var work = _idle.Dequeue();
                // Work queued before shutdown is still dequeued but discarded.
                if (!ShutdownPending)
                    work();
            }
        }
        finally { _runningIdle = false; }
    }

    /// <summary>
    /// A callback's result, honoring shutdown.
    /// </summary>
    internal bool Decide<TState>(Func<TState, bool>? decide, TState state) =>
        !ShutdownPending && (decide == null || decide(state));

    /// <summary>
    /// Reading Message can itself throw; then only the type name is reported.
    /// </summary>
    internal static string Describe(System.Exception e)
    {
        var type = e.GetType().Name;
        try { return type + ": " + e.Message; }
        catch { return type; }
    }

    /// <summary>
    /// Run now, or queue until the outermost callback exits.
    /// </summary>
    internal void Defer(System.Action operation)
    {
        if (!InCallback) { operation(); return; }
        _deferred.Enqueue(operation);
    }

    /// <summary>
    /// A registration that executes at pump time and re-checks shutdown —
    /// pending registrations must not slip through between RequestShutdown
    /// and the flushing Exit. The optional dropped callback is for
    /// registrations that completed a handshake and added a reference.
    /// </summary>
    internal void DeferRegistration(System.Action register, System.Action? dropped = null)
    {
        // Checked now and again at run time, since shutdown may be requested between queueing and
        // draining.
        if (ShutdownPending) { dropped?.Invoke(); return; }
        Defer(() =>
        {
            if (ShutdownPending) { dropped?.Invoke(); return; }
            register();
        });
    }

    /// <summary>
    /// Stop new-call admission and run <paramref name="shutdown"/> only
    /// after the current callback returns.
    /// </summary>
    internal void RequestShutdown(System.Action shutdown)
    {
        // Only the first request counts; later shutdown actions are ignored.
        if (ShutdownPending)
            return;
        ShutdownPending = true;
        // Deferred, so it runs after the outermost callback exits, or at once outside any
        // callback.
        Defer(shutdown);
    }

    /// <summary>
    /// Admit registrations again.
    /// </summary>
    internal void Reopen()
    {
        // Clears only the flag; nothing dropped while it was set is replayed.
        ShutdownPending = false;
    }

    private void Drain()
    {
        if (_draining)
            return;
        _draining = true;
        try
        {
            while (_deferred.Count > 0)
            {
                var operation = _deferred.Dequeue();
                // A throwing operation is warned about and the queue keeps draining.
                try { operation(); }
                catch (System.Exception e)
                {
                    _warn("Volund: a deferred operation threw " + Describe(e));
                }
            }
        }
        finally { _draining = false; }
        // Runs after _draining is cleared; otherwise RunIdle would still see InCallback and wait.
        RunIdle();
    }
}

/// <summary>
/// The process-lifetime instance over Volund's logger.
/// </summary>
internal static class Callbacks
{
    internal static System.Action<string>? Warn;
    /// <summary>
    /// The lambda reads Warn each time a message is sent, so Warn can be assigned after the guard
    /// exists; while it is null, warnings are dropped.
    /// </summary>
    internal static readonly CallbackGuard Guard = new(m => Warn?.Invoke(m));
}
