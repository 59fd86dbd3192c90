/*
 * Holds each service's status in a set of dictionaries behind one lock and derives the published
 * status from them. A service's own status starts from its self-check result, then adds any
 * recorded faults and, unless excluded, any test outage. ServiceStatusRules.Follow applies the
 * service links to those own statuses, and Recompute stores each verdict that differs from the
 * last published one. Publish, Fault, Degrade, Inject and RestoreInjected all feed that recompute.
 * Changes are either raised at once or queued for Deliver, and both paths run consumer handlers
 * outside the lock; Reset clears every dictionary and puts each given service back to Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Checking;
using Volund.Control;
using Volund.Registry;

namespace Volund;

internal static class ServiceStates
{
    /// <summary>
    /// Latest self-check status per service, set by Reset and Publish; its keys decide which names
    /// Own, Fault, Degrade and Recompute treat as services.
    /// </summary>
    static readonly Dictionary<string, ServiceStatus> s_checked = new();
    /// <summary>
    /// Accumulated faults per service, merged by RecordFault; only Reset clears them.
    /// </summary>
    static readonly Dictionary<string, ServiceStatus> s_faults = new();
    /// <summary>
    /// At most one active test outage per service, added by Inject and removed only by
    /// RestoreInjected with the same failure object, or by Reset.
    /// </summary>
    static readonly Dictionary<string, DependencyFailure> s_outages = new();
    static readonly Dictionary<string, long> s_interruptions = new();
    /// <summary>
    /// Counts how often Recompute saw a service go from usable to not usable; 0 for null or unknown
    /// names.
    /// </summary>
    internal static long Interruptions(string service) { lock (s_lock) return service != null && s_interruptions.TryGetValue(service, out var c) ? c : 0; }
    internal static string ReportPath { get; set; }
    /// <summary>
    /// Published statuses after the link rules have run; Get returns these and Recompute compares
    /// against them.
    /// </summary>
    static readonly Dictionary<string, ServiceStatus> s_states = new();
    static IReadOnlyList<ServiceLink> s_links = ServiceCatalog.Links;
    /// <summary>
    /// Keys already written by Log, so each is logged once until Reset.
    /// </summary>
    static readonly HashSet<string> s_logged = new();
    static readonly object s_lock = new();
    /// <summary>
    /// Receives warning lines; null drops them, and WarnSafely swallows any exception it throws.
    /// </summary>
    internal static Action<string> Warn = null;

    /// <summary>
    /// Replaced, never mutated, on add and remove, so Raise can read a snapshot without the lock.
    /// </summary>
    static ConsumerAction<ServiceStatus>[] s_handlers = new ConsumerAction<ServiceStatus>[0];
    /// <summary>
    /// Changes waiting for Deliver, filled by a queued Publish and by Fault, Degrade, Inject and
    /// RestoreInjected.
    /// </summary>
    static readonly Queue<ServiceStatus> s_pending = new();

    /// <summary>Reports a consumer fault raised while delivering a status
    /// change.</summary>
    internal static Action<string> HandlerError = null;

    /// <summary>
    /// Starts every catalog service at Pending with the catalog links.
    /// </summary>
    static ServiceStates() => Reset(ServiceCatalog.All.Select(s => s.Id));

    internal static event Action<ServiceStatus> Changed
    {
        add
        {
            if (value == null) return;
            lock (s_lock)
            {
                // Each target is wrapped on its own, so a faulting handler is
                // reported and skipped instead of reaching the caller.
                var invocations = value.GetInvocationList();
                // Copy-on-write: the new array holds the old handlers followed by one wrapper per
                // target, in invocation order.
                var wrapped = new ConsumerAction<ServiceStatus>[s_handlers.Length + invocations.Length];
                Array.Copy(s_handlers, wrapped, s_handlers.Length);
                for (var i = 0; i < invocations.Length; i++)
                    wrapped[s_handlers.Length + i] = new ConsumerAction<ServiceStatus>((Action<ServiceStatus>)invocations[i]);
                s_handlers = wrapped;
            }
        }
        remove
        {
            if (value == null) return;
            // For each target, the last matching wrapper is removed, one per target, so a handler
            // added twice must be removed twice; a target with no wrapper is ignored.
            lock (s_lock)
                foreach (var invocation in value.GetInvocationList())
                    for (var i = s_handlers.Length - 1; i >= 0; i--)
                        if (s_handlers[i].Wraps((Action<ServiceStatus>)invocation))
                        {
                            var rest = new ConsumerAction<ServiceStatus>[s_handlers.Length - 1];
                            Array.Copy(s_handlers, 0, rest, 0, i);
                            Array.Copy(s_handlers, i + 1, rest, i, s_handlers.Length - i - 1);
                            s_handlers = rest;
                            break;
                        }
        }
    }

    internal static IReadOnlyList<string> Names
    {
        // Returns a copy, so the list does not follow later resets.
        get { lock (s_lock) return s_states.Keys.ToList(); }
    }

    /// <summary>Clears every service to Pending.</summary>
    internal static void Reset(IEnumerable<string> services, IReadOnlyList<ServiceLink> links = null)
    {
        // Handlers, FaultCount and Warn survive a reset, and no change is raised or queued for the
        // reset itself.
        lock (s_lock)
        {
            s_pending.Clear();
            s_states.Clear();
            s_checked.Clear();
            s_faults.Clear();
            s_outages.Clear();
            s_interruptions.Clear();
            s_logged.Clear();
            // Null links fall back to the catalog's links.
            s_links = links ?? ServiceCatalog.Links;
            foreach (var id in services)
                s_checked[id] = s_states[id] = new ServiceStatus(id, ServiceState.Pending, null,
                    id + ": pending; the self-check has not finished.");
        }
    }

    /// <summary>
    /// Reads the published status; a null or unknown name gets a fresh Unknown status (Service
    /// "(null)" for null) that is never stored.
    /// </summary>
    internal static ServiceStatus Get(string service)
    {
        lock (s_lock)
            if (service != null && s_states.TryGetValue(service, out var s)) return s;
        return new ServiceStatus(service ?? "(null)", ServiceState.Unknown, null,
            "'" + service + "' is not a Volund service.");
    }

    /// <summary>
    /// GetOwn includes test outages and GetChecked leaves them out; both include faults and ignore
    /// the links.
    /// </summary>
    internal static ServiceStatus GetOwn(string service) => Own(service, true);
    internal static ServiceStatus GetChecked(string service) => Own(service, false);
    /// <summary>
    /// Runs the link rules over the outage-free own statuses, so it tells whether the service would
    /// be usable once test outages end; faults still count, and unknown names give false.
    /// </summary>
    internal static bool UsableWithoutTestOutages(string service)
    {
        lock (s_lock)
        {
            var own = s_checked.Keys.Select(GetChecked).ToList();
            return ServiceStatusRules.Follow(own, s_links).Any(s => s.Service == service && s.IsUsable);
        }
    }

    /// <summary>
    /// Layers the fault record onto the self-check status first, then the outage, each through
    /// AddFailures. Names without a self-check status fall back to Get.
    /// </summary>
    static ServiceStatus Own(string service, bool outages)
    {
        lock (s_lock)
        {
            if (service != null && s_checked.TryGetValue(service, out var status))
            {
                if (s_faults.TryGetValue(service, out var faulted))
                    status = AddFailures(status, faulted.State, faulted.Failures, faulted.Summary);
                if (outages && s_outages.TryGetValue(service, out var outage))
                    status = AddFailures(status, ServiceState.Disabled, new[] { outage },
                        service + ": disabled by an " + outage.Detail + ".");
                return status;
            }
        }
        return Get(service);
    }

    /// <summary>
    /// Overwrites the self-check status of each given service, adding new names as services, and
    /// recomputes. With queue set, changes are queued and logged for Deliver. Otherwise each change
    /// is raised at once outside the lock and nothing is logged; the first Raise that returns false
    /// leaves the rest of the batch unraised.
    /// </summary>
    internal static void Publish(IEnumerable<ServiceStatus> statuses, bool queue = false)
    {
        List<ServiceStatus> changed;
        lock (s_lock)
        {
            foreach (var s in statuses) s_checked[s.Service] = s;
            changed = Recompute();
            if (queue) { EnqueueAndLog(changed); return; }
        }
        foreach (var s in changed)
            if (!Raise(s)) break;
    }

    /// <summary>
    /// The state with the higher enum value wins along with its summary, and ties take the new
    /// summary; failures are appended in order. Example: Available plus a Disabled fault gives
    /// Disabled, the fault's summary, and the checked failures followed by the fault.
    /// </summary>
    static ServiceStatus AddFailures(ServiceStatus status, ServiceState state,
        IEnumerable<DependencyFailure> failures, string summary)
    {
        return new ServiceStatus(status.Service, state >= status.State ? state : status.State,
            status.Failures.Concat(failures).ToList(), state >= status.State ? summary : status.Summary);
    }

    /// <summary>
    /// Caller must hold s_lock. A verdict counts as changed when it is new or differs in state,
    /// summary or failures. A usable status turning unusable also increments the service's
    /// interruption count.
    /// </summary>
    static List<ServiceStatus> Recompute()
    {
        var own = s_checked.Keys.Select(GetOwn).ToList();
        var changed = new List<ServiceStatus>();
        var verdicts = ServiceStatusRules.Follow(own, s_links);
        foreach (var s in verdicts)
        {
            s_states.TryGetValue(s.Service, out var old);
            if (old == null || old.State != s.State || old.Summary != s.Summary || !SameFailures(old, s))
            {
                if (old != null && old.IsUsable && !s.IsUsable) s_interruptions[s.Service] = (s_interruptions.TryGetValue(s.Service, out var count) ? count : 0) + 1;
                s_states[s.Service] = s; changed.Add(s);
            }
        }
        return changed;
    }
    /// <summary>
    /// Compares pairwise by position, so the same failures in another order count as a change.
    /// </summary>
    static bool SameFailures(ServiceStatus old, ServiceStatus current)
    {
        return old.Failures.Count == current.Failures.Count &&
            old.Failures.Zip(current.Failures, (a, b) => a.EntryId == b.EntryId && a.Required == b.Required &&
                a.Expected == b.Expected && a.Found == b.Found && a.Detail == b.Detail &&
                a.Outcome == b.Outcome && a.DeclaredAt == b.DeclaredAt).All(equal => equal);
    }

    /// <summary>
    /// Caller holds s_lock; queued items wait for Deliver.
    /// </summary>
    static void EnqueueAndLog(List<ServiceStatus> changed)
    {
        foreach (var s in changed) s_pending.Enqueue(s);
        LogChanges(changed);
    }

    /// <summary>
    /// Skips Available and Pending and logs any other state only when a failure has Outcome
    /// "dependency". The key is service plus state, so each service logs each such state once until
    /// Reset.
    /// </summary>
    static void LogChanges(List<ServiceStatus> changed)
    {
        foreach (var s in changed)
        {
            if (s.State == ServiceState.Available || s.State == ServiceState.Pending) continue;
            if (s.Failures.Any(f => f.Outcome == "dependency"))
                Log(s.Service + ":" + s.State, "Volund: " + s.Summary);
        }
    }

    // Each key is logged once, so a repeated fault does not flood the log.
    static void Log(string key, string line)
    {
        if (!s_logged.Add(key)) return;
        WarnSafely(line);
    }

    static void WarnSafely(string line)
    {
        // Exceptions from the warning sink are swallowed so logging cannot interrupt the state
        // update that called it.
        try { Warn?.Invoke(line); } catch { }
    }

    /// <summary>
    /// Ignores null and unknown services. A DependencyUnavailableException supplies the failure's
    /// entry id and declaration site; any other exception, or null, records entry id "fault". The
    /// service becomes Disabled, and its fault log line appears once per service until Reset,
    /// however many faults follow.
    /// </summary>
    internal static void Fault(string service, string what, Exception e)
    {
        lock (s_lock)
        {
            if (service == null || !s_checked.ContainsKey(service)) return;
            var entry = (e as DependencyUnavailableException)?.Entry;
            var failure = new DependencyFailure(entry?.Id ?? "fault", true, "no exception",
                e?.GetType().Name, what + " threw " + e?.GetType().Name + ": " + e?.Message,
                "faulted", entry?.DeclaredAt);
            RecordFault(service, ServiceState.Disabled, failure,
                service + ": disabled after a fault in " + what + " (" + e?.GetType().Name + ": " + e?.Message + ").");
            Log(service + ":fault",
                "Volund: " + service + " disabled after a fault in " + what
                + (entry != null ? "; the game dependency " + entry.Id + " (" + entry.Target + ") is unavailable" : "")
                + " (" + e?.GetType().Name + ": " + e?.Message + "). It stays disabled for this session.");
        }
    }

    /// <summary>Disables a service for one test. The failure carries the
    /// injected reason instead of an exception type; only the same failure
    /// removes it again. Throws if the service already has one.</summary>
    internal static DependencyFailure Inject(string service, string reason)
    {
        lock (s_lock)
        {
            // A second Inject for the same service throws before anything changes.
            if (s_outages.ContainsKey(service)) throw new InvalidOperationException(
                "'" + service + "' already has an active test outage.");
            var failure = new DependencyFailure("test-outage", true, "no injected outage",
                "injected", "injected test outage (" + reason + ")", "faulted", null);
            s_outages.Add(service, failure);
            EnqueueAndLog(Recompute());
            WarnSafely("Volund: " + service + " disabled by an " + failure.Detail + ".");
            // The returned object is the token RestoreInjected needs.
            return failure;
        }
    }

    internal static void RestoreInjected(string service, DependencyFailure outage)
    {
        lock (s_lock)
        {
            // A token from an outage already restored, or from another service, does not match by
            // reference and is ignored.
            if (!s_outages.TryGetValue(service, out var active) || !ReferenceEquals(active, outage)) return;
            s_outages.Remove(service);
            EnqueueAndLog(Recompute());
            WarnSafely("Volund: the " + outage.Detail + " for " + service + " ended.");
        }
    }

    // A failed sub-feature switches off, and the service says so; the caller then
    // carries on with what still stands. Unlike a Fault, the service is not taken
    // with it.
    internal static void Degrade(string service, string part, string what, Exception e)
    {
        lock (s_lock)
        {
            if (service == null || !s_checked.ContainsKey(service)) return;
            // Each part degrades a service once: a later fault of the same part, found among the
            // recorded fault failures, changes nothing and is not added to FaultCount.
            if (s_faults.TryGetValue(service, out var prior) && prior.Failures.Any(f => f.EntryId == part)) return;
            // Required is false for a part failure, unlike Fault's.
            var failure = new DependencyFailure(part, false, "no exception", e?.GetType().Name,
                what + " threw " + e?.GetType().Name + ": " + e?.Message,
                "faulted", ((e as DependencyUnavailableException)?.Entry)?.DeclaredAt);
            // Degraded cannot lower a service already Disabled by a fault, since AddFailures keeps
            // the higher state.
            RecordFault(service, ServiceState.Degraded, failure,
                service + ": degraded; " + part + " faulted in " + what + " (" + e?.GetType().Name + ": " + e?.Message + ").");
            Log(service + ":" + part,
                "Volund: " + part + " switched off after a fault in " + what
                + " (" + e?.GetType().Name + ": " + e?.Message + "); the rest of " + service + " carries on.");
        }
    }

    /// <summary>
    /// Counts recorded faults and degradations; Reset does not clear it.
    /// </summary>
    internal static int FaultCount { get; private set; }
    /// <summary>
    /// Caller holds s_lock. A further fault for a service is merged into the earlier record, so
    /// failures accumulate and the more severe state stands.
    /// </summary>
    static void RecordFault(string service, ServiceState state, DependencyFailure failure, string summary)
    {
        FaultCount++;
        var failures = new[] { failure };
        var current = s_faults.TryGetValue(service, out var prior)
            ? AddFailures(prior, state, failures, summary)
            : new ServiceStatus(service, state, failures, summary);
        s_faults[service] = current;
        EnqueueAndLog(Recompute());
    }

    /// <summary>Delivers the queued status changes until a shutdown is pending.</summary>
    internal static void Deliver()
    {
        // Takes one status at a time under the lock and raises it outside, so handlers may publish
        // or fault meanwhile. It stops when the queue is empty, a shutdown is pending, or a
        // delivery is stopped. In the last case the dequeued status skips the remaining handlers,
        // and the rest of the queue waits for the next Deliver.
        while (!Callbacks.Guard.ShutdownPending)
        {
            ServiceStatus s;
            lock (s_lock) { if (s_pending.Count == 0) return; s = s_pending.Dequeue(); }
            if (!Raise(s)) return;
        }
    }

    // A handler that throws must not cost the remaining handlers, the statuses
    // already queued, or the caller; a stopped call ends delivery at once.
    static bool Raise(ServiceStatus s)
    {
        // Snapshot, run outside the lock: a handler may call Log, Fault
        // or Inject, which take the lock themselves.
        var handlers = s_handlers;
        foreach (var handler in handlers)
        {
            // A non-null fault is reported and the loop moves on to the next handler; a false
            // result ends delivery.
            var done = handler.Call<object>(Callbacks.Guard, s, null, null, out var fault);
            if (fault != null)
                try { HandlerError?.Invoke("A StatusChanged handler (" + handler.Describe() + ") threw " + fault); } catch { }
            if (!done) return false;
        }
        return true;
    }
}
