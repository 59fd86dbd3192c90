/*
 * Wraps service work so nothing runs while the service is unusable, and a thrown exception marks
 * the service faulted instead of escaping. Call is the exception: it requires the service up front
 * and rethrows as a ServiceUnavailableException.
 */
namespace Volund;

using System;

/// <summary>
///   Runs code on behalf of a service only while the service is usable,
///   and faults the service when that code throws.
/// </summary>
internal static class ServiceGate
{
    internal delegate void GameHook<T>(T value);

    /// <summary>
    /// Returns true only when the action ran to completion; false covers both an unusable service
    /// and a thrown exception.
    /// </summary>
    internal static bool TryRun(string service, string what, Action action)
    {
        if (!Api.IsUsable(service))
        {
            return false;
        }

        try
        {
            action();
            return true;
        }
        catch (Exception e)
        {
            ServiceStates.Fault(service, what, e);
            return false;
        }
    }

    internal static void TryRun<T>(string service, string what, GameHook<T> action, T value)
    {
        if (!Api.IsUsable(service))
        {
            return;
        }

        try
        {
            action(value);
        }
        catch (Exception e)
        {
            ServiceStates.Fault(service, what, e);
        }
    }

    /// <summary>
    /// Builds a callback that degrades the service, tagged with the given part, instead of faulting
    /// it, for code that reports partial failures itself.
    /// </summary>
    internal static Action<string, Exception> Degrader(string service, string part) =>
        (what, e) => ServiceStates.Degrade(service, part, what, e);

    internal static T Run<T>(string service, string what, Func<T> func, T fallback)
    {
        if (!Api.IsUsable(service))
        {
            return fallback;
        }

        try
        {
            return func();
        }
        catch (Exception e)
        {
            ServiceStates.Fault(service, what, e);
            return fallback;
        }
    }

    internal static T Call<T>(string service, string what, Func<T> func)
    {
        Api.Require(service);
        try
        {
            return func();
        }
        catch (Exception e)
        {
            // The status is read only after Fault has recorded the failure.
            ServiceStates.Fault(service, what, e);
            throw new ServiceUnavailableException(Api.GetStatus(service));
        }
    }
}
