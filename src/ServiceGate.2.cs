using System;
using Volund.Game;
using Volund.Registry;

namespace Volund;

/// <summary>
/// Each health hook goes through Run, so a throw never reaches the game. BeforeResistance falls
/// back to true. Final returns the incoming damage unchanged, so 40 in gives 40 out. AdmitHeal
/// returns the scaled amount.
/// </summary>
internal static class HealthBoundary
{
    internal static bool BeforeResistance(Func<bool> apply)
        => ServiceGate.Run("health", "before resistance", apply, true);
    internal static float Final(float incoming, Func<float> apply)
        => ServiceGate.Run("health", "final damage", apply, incoming);
    internal static float AdmitHeal(float scaled, Func<float> apply)
        => ServiceGate.Run("health", "admitting heal payment", apply, scaled);
}
/// <summary>
/// The null-conditional reads let the message be built even without an entry.
/// </summary>
internal sealed class DependencyUnavailableException(Dependency entry, string reason)
    : Exception(
        $"Game dependency '{entry?.Id}' ({entry?.Target}) is unavailable: {reason} "
        + $"Declared at {entry?.DeclaredAt}.")
{
    internal Dependency? Entry { get; } = entry;
}
/// <summary>
/// Runs service work, turning a throw into a fault of that service.
/// </summary>
internal static class ServiceGate
{
    /// <summary>Runs a host-driven handler; a throw becomes the service's fault.</summary>
    internal static bool TryRun(string service, string what, Action action)
    {
        // An unusable service neither runs the action nor records a fault.
        if (!Api.IsUsable(service)) return false;
        try
        {
            action();
            return true;
        }
        catch (Exception error)
        {
            // The error is recorded as the service's fault and not rethrown.
            ServiceStates.Fault(service, what, error);
            return false;
        }
    }
    /// <summary>
    /// The same boundary where the host cannot be refused: a throw is a fault, the caller
    /// gets the fallback.
    /// </summary>
    internal static T Run<T>(
        string service, string what, Func<T> func, T fallback)
    {
        if (!Api.IsUsable(service)) return fallback;
        try { return func(); }
        catch (Exception error)
        {
            ServiceStates.Fault(service, what, error);
            return fallback;
        }
    }
    /// <summary>
    /// The caller's boundary: an unusable or failing service leaves as one typed refusal.
    /// </summary>
    /// <exception cref="ServiceUnavailableException"/>
    internal static T Call<T>(string service, string what, Func<T> func)
    {
        // Api.Require runs before the work, so an unusable service is refused without running it.
        Api.Require(service);
        try { return func(); }
        catch (Exception error)
        {
            ServiceStates.Fault(service, what, error);
            // The caller receives the service status after the fault is recorded, not the original
            // exception.
            throw new ServiceUnavailableException(Api.GetStatus(service));
        }
    }
}
