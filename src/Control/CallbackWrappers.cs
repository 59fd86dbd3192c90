using System;

namespace Volund.Control
{
    /// <summary>
    /// A one-result consumer notification.
    /// </summary>
    [CallbackWrapper]
    internal sealed class ConsumerFunc<TResult>
    {
        private readonly Func<TResult> _fn;

        internal ConsumerFunc(Func<TResult> fn)
        {
            _fn = fn ?? throw new ArgumentNullException(nameof(fn));
        }

        /// <summary>
        /// Runs the consumer once; a throw becomes <paramref name="error"/>. The result is whether
        /// the round may go on.
        /// </summary>
        internal bool Call<TState>(CallbackGuard guard,
            Func<TState, bool> decide, TState state, out TResult result, out string error)
        {
            // A consumer that throws leaves result at its default.
            result = default;
            error = null;
            // Exit runs in finally so the depth stays balanced when the consumer throws; the
            // outermost Exit drains queued changes before Decide is asked.
            guard.Enter();
            try
            {
                result = _fn();
            }
            catch (Exception e) { error = CallbackGuard.Describe(e); }
            finally { guard.Exit(); }
            // Asked even after an error: a consumer's throw alone does not stop the round.
            return guard.Decide(decide, state);
        }
    }

    /// <summary>
    /// A two-argument, one-result consumer notification.
    ///
    /// <para><see cref="Narrowed"/> wraps a handler that takes only the subject; the first argument
    /// is cast to it.</para>
    /// </summary>
    [CallbackWrapper]
    internal sealed class ConsumerFunc<T1, T2, TResult>
    {
        private readonly Func<T1, T2, TResult> _fn;

        internal ConsumerFunc(Func<T1, T2, TResult> fn)
        {
            _fn = fn ?? throw new ArgumentNullException(nameof(fn));
        }

        internal static ConsumerFunc<T1, T2, TResult> Narrowed<TSubject>(Func<TSubject, TResult> fn)
            where TSubject : T1
        {
            if (fn == null) throw new ArgumentNullException(nameof(fn));
            // A first argument that isn't a TSubject fails the cast inside the call, so it comes
            // back as that call's error.
            return new ConsumerFunc<T1, T2, TResult>((a, b) => fn((TSubject)(object)a));
        }

        internal bool Call<TState>(CallbackGuard guard, T1 a, T2 b,
            Func<TState, bool> decide, TState state, out TResult result, out string error)
        {
            result = default;
            error = null;
            guard.Enter();
            try
            {
                result = _fn(a, b);
            }
            catch (Exception e) { error = CallbackGuard.Describe(e); }
            finally { guard.Exit(); }
            return guard.Decide(decide, state);
        }
    }

    /// <summary>
    /// A one-argument notification that returns nothing.
    ///
    /// <para>The whole point of the wrapper is that it keeps a handle on the caller's own delegate:
    /// a subscriber removes what it added, and the host must find that increment inside the stored
    /// invocation list again. <see cref="Wraps"/> is that comparison, and <see cref="Describe"/>
    /// names a handler in the error lines the host writes about it.</para>
    /// </summary>
    [CallbackWrapper]
    internal sealed class ConsumerAction<T>
    {
        private readonly Action<T> _fn;

        internal ConsumerAction(Action<T> fn)
        {
            _fn = fn ?? throw new ArgumentNullException(nameof(fn));
        }

        /// <summary>
        /// Delegate equality compares target and method, so an equal delegate the subscriber built
        /// again still matches.
        /// </summary>
        internal bool Wraps(Action<T> fn) { return Equals(_fn, fn); }

        internal string Describe()
        {
            // With no declaring type the name starts with a bare dot.
            return _fn.Method.DeclaringType?.FullName + "." + _fn.Method.Name;
        }

        /// <summary>
        /// No decide: a notification can't stop a round; only the error comes back.
        /// </summary>
        internal void Notify(CallbackGuard guard, T arg, out string error)
        {
            error = null;
            guard.Enter();
            try { _fn(arg); }
            catch (Exception e) { error = CallbackGuard.Describe(e); }
            finally { guard.Exit(); }
        }

        internal bool Call<TState>(CallbackGuard guard, T arg,
            Func<TState, bool> decide, TState state, out string error)
        {
            error = null;
            guard.Enter();
            try
            {
                _fn(arg);
            }
            catch (Exception e) { error = CallbackGuard.Describe(e); }
            finally { guard.Exit(); }
            return guard.Decide(decide, state);
        }
    }
}
