/*
 * Defines the status records the service registry produces and the public Api that reads them.
 * DependencyFailure and ServiceStatus are immutable and have internal constructors, so only the
 * library builds them. Api's queries all go through ServiceStates.Get, which returns the published
 * status after the links are applied, and StatusChanged forwards subscriptions to
 * ServiceStates.Changed.
 */
using System;
using System.Collections.Generic;

namespace Volund;

/// <summary>
/// One dependency failure as the self-check records it.
/// </summary>
public sealed class DependencyFailure
{
    internal DependencyFailure(string entryId, bool required, string expected, string found,
        string detail, string outcome, string declaredAt)
    {
        EntryId = entryId; Required = required; Expected = expected; Found = found;
        Detail = detail; Outcome = outcome; DeclaredAt = declaredAt;
    }

    /// <summary>The dependency's id, the faulted part, "fault", or "test-outage".</summary>
    public string EntryId { get; }
    public bool Required { get; }
    public string Expected { get; }
    public string Found { get; }
    public string Detail { get; }
    /// <summary>What came of it, such as "dependency" or "faulted".</summary>
    public string Outcome { get; }
    /// <summary>Where the dependency was declared; null when unknown.</summary>
    public string DeclaredAt { get; }
    /// <summary>
    /// Example: entry "fault" with outcome "faulted" prints as "fault faulted: " followed by the
    /// detail.
    /// </summary>
    public override string ToString() => EntryId + " " + Outcome + ": " + Detail;
}

/// <summary>One service's current status.</summary>
public sealed class ServiceStatus
{
    internal ServiceStatus(string service, ServiceState state,
        IReadOnlyList<DependencyFailure> failures, string summary)
    {
        // Null failures become an empty array, so Failures is never null.
        Service = service; State = state; Failures = failures ?? Array.Empty<DependencyFailure>(); Summary = summary;
    }

    public string Service { get; }
    public ServiceState State { get; }

    /// <summary>Available and Degraded both keep the service callable.</summary>
    public bool IsUsable => State == ServiceState.Available || State == ServiceState.Degraded;

    /// <summary>Each failure that has reached this service: its own verdict,
    /// and anything later switched off because it faulted.</summary>
    public IReadOnlyList<DependencyFailure> Failures { get; }

    public string Summary { get; }
    public override string ToString() => Summary;
}

/// <summary>
/// Raised by the service APIs when the service is not usable.
/// </summary>
public sealed class ServiceUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The message carries the service, its state and its summary, all taken from the status that
    /// failed the check.
    /// </summary>
    internal ServiceUnavailableException(ServiceStatus status)
        : base("Volund service '" + status.Service + "' is not usable (" + status.State + "). " + status.Summary)
        => Status = status;

    public string Service => Status.Service;
    public ServiceStatus Status { get; }
}

/// <summary>Service entry point.</summary>
public static class Api
{
    public const string PluginGuid = "fennetec.volund";
    public const string PluginVersion = "0.7.4";

    /// <summary>
    /// Read from the assembly's metadata, separately from the PluginVersion constant.
    /// </summary>
    public static System.Version Version => typeof(Api).Assembly.GetName().Version;

    /// <summary>
    /// Each read returns a new copy of the registered names.
    /// </summary>
    public static IReadOnlyList<string> Services => ServiceStates.Names;

    /// <summary>Unknown for a name that is not a Volund service.</summary>
    public static ServiceState GetState(string service) => ServiceStates.Get(service).State;

    /// <summary>
    /// Unknown names get an Unknown status rather than null.
    /// </summary>
    public static ServiceStatus GetStatus(string service) => ServiceStates.Get(service);

    /// <summary>Available and Degraded are the only usable states.</summary>
    public static bool IsUsable(string service) => ServiceStates.Get(service).IsUsable;

    /// <summary>The guard API for service consumers: throws unless the service is usable.</summary>
    public static void Require(string service)
    {
        // Reads the status once, so the exception carries the same status that failed the check.
        var s = ServiceStates.Get(service);
        if (!s.IsUsable) throw new ServiceUnavailableException(s);
    }

    /// <summary>Raised when a service's status changes. A faulting handler is
    /// reported and skipped.</summary>
    public static event System.Action<ServiceStatus> StatusChanged
    {
        // ServiceStates wraps each handler and runs it outside the registry lock, either when
        // statuses are published directly or when Deliver drains the queue.
        add => ServiceStates.Changed += value;
        remove => ServiceStates.Changed -= value;
    }

    /// <summary>The latest report's path, if any.</summary>
    public static string ReportPath => ServiceStates.ReportPath;
}
