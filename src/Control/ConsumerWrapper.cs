/*
 * Each wrapper runs one consumer delegate between the guard's Enter and Exit and turns any
 * exception into an error string through CallbackGuard.Describe. All but Notify then return the
 * guard's decision on whether the caller should keep running. Because Exit sits in a finally, the
 * depth stays balanced even when the consumer throws. Work the consumer deferred is drained at
 * that Exit, before the decision is taken.
 */
using System;

namespace Volund.Control;

/// <summary>
/// Marks the wrappers that run consumer callbacks under a
/// <see cref="CallbackGuard"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class CallbackWrapperAttribute : Attribute { }

/// <summary>
/// Wrapped consumer function; an exception is caught and reported through
/// the error output, and the guard decides whether the run continues.
/// </summary>
[CallbackWrapper]
internal sealed class ConsumerFunc<TResult>
{
    private readonly System.Func<TResult> _fn;

    internal ConsumerFunc(System.Func<TResult> fn) =>
        _fn = fn ?? throw new ArgumentNullException(nameof(fn));

    /// <summary>
    /// Returns false when decide rejects the state or shutdown is pending, including a shutdown the
    /// consumer itself requested that was drained at Exit; result stays default if the consumer
    /// threw.
    /// </summary>
    internal bool Call<TState>(CallbackGuard guard,
        Func<TState, bool> decide, TState state, out TResult result, out string error)
    {
        result = default;
        error = null;
        guard.Enter();
        try { result = _fn(); }
        catch (Exception e) { error = CallbackGuard.Describe(e); }
        finally { guard.Exit(); }
        return guard.Decide(decide, state);
    }
}

/// <summary>
/// Wrapped consumer function of one argument; an exception is caught and
/// reported through the error output.
/// </summary>
[CallbackWrapper]
internal sealed class ConsumerFunc<T, TResult>
{
    private readonly Func<T, TResult> fn;

    internal ConsumerFunc(Func<T, TResult> fn) =>
        this.fn = fn ?? throw new ArgumentNullException(nameof(fn));

    /// <summary>
    /// There is no decide predicate, so only a pending shutdown stops the caller.
    /// </summary>
    internal bool Call(CallbackGuard guard, T arg, out TResult result, out string error)
    {
        result = default;
        error = null;
        guard.Enter();
        try { result = fn(arg); }
        catch (Exception e) { error = CallbackGuard.Describe(e); }
        finally { guard.Exit(); }
        return guard.Decide<object>(null, null);
    }
}

/// <summary>
/// Wrapped consumer function of two arguments; an exception is caught and
/// reported through the error output.
/// </summary>
[CallbackWrapper]
internal sealed class ConsumerFunc<T1, T2, TResult>
{
    private readonly Func<T1, T2, TResult> _fn;

    /// <summary>
    /// A consumer that decides on the subject alone and ignores the second
    /// argument.
    /// </summary>
    internal static ConsumerFunc<object, float, bool> ForFloor(System.Predicate<object> applies)
    {
        // Static on the generic type, but returns the fixed object, float, bool form whatever the
        // type arguments are.
        if (applies == null) throw new System.ArgumentNullException(nameof(applies));
        return new ConsumerFunc<object, float, bool>((subject, _) => applies(subject));
    }

    internal ConsumerFunc(Func<T1, T2, TResult> fn) =>
        _fn = fn ?? throw new ArgumentNullException(nameof(fn));

    /// <summary>
    /// Adapt a method typed to a narrower subject; the cast runs inside the
    /// wrapper, where a failure is caught like any other consumer exception.
    /// </summary>
    internal static ConsumerFunc<T1, T2, TResult> Narrowed<TSubject>(Func<TSubject, TResult> fn)
        where TSubject : T1
    {
        if (fn == null) throw new ArgumentNullException(nameof(fn));
        // A subject of the wrong type throws InvalidCastException inside the wrapper, so Call
        // reports it as the consumer's own error.
        return new ConsumerFunc<T1, T2, TResult>((a, b) => fn((TSubject)a));
    }

    internal bool Call<TState>(CallbackGuard guard, T1 a, T2 b,
        Func<TState, bool> decide, TState state, out TResult result, out string error)
    {
        result = default;
        error = null;
        guard.Enter();
        try { result = _fn(a, b); }
        catch (Exception e) { error = CallbackGuard.Describe(e); }
        finally { guard.Exit(); }
        return guard.Decide(decide, state);
    }
}

/// <summary>
/// Wrapped consumer action; <c>Notify</c> only reports an exception,
/// <c>Call</c> also returns the guard's decision.
/// </summary>
[CallbackWrapper]
internal sealed class ConsumerAction<T>
{
    private readonly Action<T> _fn;

    internal ConsumerAction(Action<T> fn) =>
        _fn = fn ?? throw new ArgumentNullException(nameof(fn));

    /// <summary>For callers that re-subscribe across a recompose.</summary>
    internal Action<T> Delegate => _fn;
    /// <summary>
    /// Delegate equality: the same method on the same target compares equal, so a re-created
    /// delegate is still recognised.
    /// </summary>
    internal bool Wraps(Action<T> fn) => object.Equals(_fn, fn);

    /// <summary>
    /// Names the consumer by declaring type and method; with no declaring type only the method name
    /// follows the dot.
    /// </summary>
    internal string Describe() => _fn.Method.DeclaringType?.FullName + "." + _fn.Method.Name;

    /// <summary>
    /// Reports an error but returns no decision, so the caller does not stop here on shutdown.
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
        try { _fn(arg); }
        catch (Exception e) { error = CallbackGuard.Describe(e); }
        finally { guard.Exit(); }
        // Unlike Notify, the caller learns whether to continue.
        return guard.Decide(decide, state);
    }
}

/// <summary>
/// Wrapped consumer action of two arguments; <c>Call</c> reports an
/// exception and returns the guard's decision.
/// </summary>
[CallbackWrapper]
internal sealed class ConsumerAction<T1, T2>
{
    private readonly Action<T1, T2> fn;

    internal ConsumerAction(Action<T1, T2> fn) =>
        this.fn = fn ?? throw new ArgumentNullException(nameof(fn));

    internal bool Wraps(Action<T1, T2> other) => object.Equals(fn, other);

    /// <summary>
    /// Only a pending shutdown stops the caller; there is no state predicate.
    /// </summary>
    internal bool Call(CallbackGuard guard, T1 a, T2 b, out string error)
    {
        error = null;
        guard.Enter();
        try { fn(a, b); }
        catch (Exception e) { error = CallbackGuard.Describe(e); }
        finally { guard.Exit(); }
        return guard.Decide<object>(null, null);
    }
}
