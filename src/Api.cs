/*
 * Keeps the current verdict for each Volund service and lets features query it, demand it or watch
 * it change. ServiceStates is the one store behind the public Api facade. It holds a dictionary of
 * ServiceStatus keyed by service name, guarded by one lock and seeded as Pending for every catalog
 * entry the first time the class is touched. Publish replaces entries and raises StatusChanged at
 * once for those whose state or summary differ. Fault builds a Disabled status and only queues it,
 * so Deliver must run later to raise it. Handlers live in an array that is swapped rather than
 * edited, so raising can walk it without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Volund
{
    // One failed condition behind a state. Faults add to the list rather than
    // replacing it.
    public sealed class DependencyFailure
    {
        internal DependencyFailure(string entryId, bool required, string expected,
            string found, string detail, string outcome, string declaredAt)
        {
            EntryId = entryId;
            Required = required;
            Expected = expected;
            Found = found;
            Detail = detail;
            Outcome = outcome;
            DeclaredAt = declaredAt;
        }

        public string EntryId { get; }
        public bool Required { get; }
        public string Expected { get; }
        public string Found { get; }
        public string Detail { get; }
        public string Outcome { get; }
        public string DeclaredAt { get; }

        public override string ToString()
        {
            return EntryId + " " + Outcome + ": " + Detail;
        }
    }

    // The whole verdict for one service.
    public sealed class ServiceStatus
    {
        internal ServiceStatus(string service, ServiceState state,
            IReadOnlyList<DependencyFailure> failures, string summary)
        {
            Service = service;
            State = state;
            // A null list becomes an empty array, so callers can enumerate or copy Failures, as
            // Fault does, without a null check.
            Failures = failures ?? Array.Empty<DependencyFailure>();
            Summary = summary;
        }

        public string Service { get; }
        public ServiceState State { get; }

        // Only Available and Degraded may be used; Unknown is not a yes.
        public bool IsUsable
        {
            get { return State == ServiceState.Available || State == ServiceState.Degraded; }
        }

        public IReadOnlyList<DependencyFailure> Failures { get; }
        public string Summary { get; }

        public override string ToString()
        {
            return Summary;
        }
    }

    // Thrown by Volund.Api.Require when a feature asked for a service that is not usable.
    public sealed class ServiceUnavailableException : InvalidOperationException
    {
        internal ServiceUnavailableException(ServiceStatus status)
            : base(string.Format("Volund service '{0}' is not usable ({1}). {2}",
                status.Service, status.State, status.Summary))
        {
            Status = status;
        }

        public string Service { get { return Status.Service; } }
        public ServiceStatus Status { get; }
    }

    public static class Api
    {
        public const string PluginGuid = "fennetec.volund";
        public const string PluginVersion = "0.6.0";

        /// <summary>
        /// Read from the assembly metadata on each call; it is separate from the PluginVersion
        /// constant.
        /// </summary>
        public static Version Version { get { return typeof(Api).Assembly.GetName().Version; } }

        /// <summary>
        /// Each read is a fresh copy taken under the lock, so a later Reset or Publish, which may
        /// add names, does not alter a list a caller already holds.
        /// </summary>
        public static IReadOnlyList<string> Services { get { return ServiceStates.Names; } }

        // Unknown reads as the answer for a service this build has never heard of,
        // so one copied from a newer Volund can never look usable here.
        public static ServiceState GetState(string service)
        {
            return ServiceStates.Get(service).State;
        }

        public static ServiceStatus GetStatus(string service)
        {
            return ServiceStates.Get(service);
        }

        public static bool IsUsable(string service)
        {
            return ServiceStates.Get(service).IsUsable;
        }

        public static void Require(string service)
        {
            var status = ServiceStates.Get(service);
            // Every state other than Available and Degraded throws, including Pending before the
            // self-check ends and Unknown for unregistered names.
            if (!status.IsUsable) { throw new ServiceUnavailableException(status); }
        }

        // Raised when a service's state or summary changes.
        public static event Action<ServiceStatus> StatusChanged
        {
            // Subscriptions go straight to ServiceStates.Changed, where each delegate is wrapped
            // and run in subscription order.
            add { ServiceStates.Changed += value; }
            remove { ServiceStates.Changed -= value; }
        }

        public static string ReportPath { get { return ServiceStates.ReportPath; } }
    }

    internal static class ServiceStates
    {
        /// <summary>
        /// Only services placed here by Reset or Publish are known; any other name gets a fresh
        /// Unknown status that is never stored.
        /// </summary>
        static readonly Dictionary<string, ServiceStatus> s_states =
            new Dictionary<string, ServiceStatus>();

        static readonly object s_lock = new object();

        // Immutable once published; the empty array keeps every unsubscribed path cheap.
        static Control.ConsumerAction<ServiceStatus>[] s_handlers =
            new Control.ConsumerAction<ServiceStatus>[0];

        // Statuses published for later delivery; Deliver raises them.
        static readonly Queue<ServiceStatus> s_pending = new Queue<ServiceStatus>();

        // How a violation inside a handler is reported.
        internal static Action<string> HandlerError;

        internal static event Action<ServiceStatus> Changed
        {
            add
            {
                // A null subscription is ignored instead of adding an empty entry.
                if (value == null) { return; }
                lock (s_lock)
                {
                    // GetInvocationList is paid once here, not on every status change.
                    var added = value.GetInvocationList();
                    // Copy-on-write: a Raise already walking the old array finishes with it, and
                    // the new handlers only see later statuses.
                    var grown = new Control.ConsumerAction<ServiceStatus>[
                        s_handlers.Length + added.Length];
                    Array.Copy(s_handlers, grown, s_handlers.Length);
                    for (var i = 0; i < added.Length; i++)
                    {
                        grown[s_handlers.Length + i] = new Control.ConsumerAction<ServiceStatus>(
                            (Action<ServiceStatus>)added[i]);
                    }
                    s_handlers = grown;
                }
            }

            remove
            {
                if (value == null) { return; }
                lock (s_lock)
                {
                    // For each removed delegate, the last matching handler goes.
                    foreach (var removed in value.GetInvocationList())
                    {
                        // Walking backward removes the most recent match. E.g. with handlers A, B,
                        // A, removing A leaves A, B; a delegate with no match changes nothing.
                        for (var i = s_handlers.Length - 1; i >= 0; i--)
                        {
                            if (!s_handlers[i].Wraps((Action<ServiceStatus>)removed)) { continue; }
                            var shrunk = new Control.ConsumerAction<ServiceStatus>[s_handlers.Length - 1];
                            // The two copies close the gap at i: entries before i keep their
                            // places and entries after it shift down by one.
                            Array.Copy(s_handlers, 0, shrunk, 0, i);
                            Array.Copy(s_handlers, i + 1, shrunk, i, s_handlers.Length - i - 1);
                            s_handlers = shrunk;
                            break;
                        }
                    }
                }
            }
        }

        internal static string ReportPath { get; set; }

        static ServiceStates()
        {
            // The static constructor seeds every catalog id as Pending before any lookup can run.
            Reset(Registry.ServiceCatalog.All.Select(s => s.Id));
        }

        internal static IReadOnlyList<string> Names
        {
            get
            {
                lock (s_lock) { return s_states.Keys.ToList(); }
            }
        }

        internal static void Reset(IEnumerable<string> services)
        {
            lock (s_lock)
            {
                // Queued statuses are dropped too, so a fault raised before a reset is never
                // delivered afterward.
                s_pending.Clear();
                s_states.Clear();
                foreach (var s in services)
                {
                    s_states[s] = new ServiceStatus(s, ServiceState.Pending, null,
                        s + ": pending; the self-check has not finished.");
                }
            }
        }

        internal static ServiceStatus Get(string service)
        {
            lock (s_lock)
            {
                ServiceStatus status;
                if (service != null && s_states.TryGetValue(service, out status)) { return status; }
            }
            // Not cached. A null name is reported as "(null)" so Service is never null.
            return new ServiceStatus(service ?? "(null)", ServiceState.Unknown, null,
                "'" + service + "' is not a Volund service.");
        }

        internal static void Publish(IEnumerable<ServiceStatus> statuses)
        {
            Publish(statuses, queue: false);
        }

        static void Publish(IEnumerable<ServiceStatus> statuses, bool queue)
        {
            // Changes are collected under the lock but raised after it is released, so handlers
            // never run while holding s_lock.
            var changed = new List<ServiceStatus>();
            lock (s_lock)
            {
                foreach (var status in statuses)
                {
                    ServiceStatus previous;
                    s_states.TryGetValue(status.Service, out previous);
                    // The new object is stored even when nothing differs; only the raise is
                    // skipped.
                    s_states[status.Service] = status;
                    // A status counts as changed if it is new, or if its state or summary differs.
                    // Disabled with the same summary as before, e.g., raises nothing.
                    if (previous == null || previous.State != status.State ||
                        previous.Summary != status.Summary)
                    {
                        changed.Add(status);
                    }
                }
            }

            if (queue)
            {
                // On the queued path nothing is raised here; the statuses wait in s_pending for
                // Deliver.
                lock (s_lock) { foreach (var status in changed) { s_pending.Enqueue(status); } }
                return;
            }

            foreach (var status in changed)
            {
                // When Raise reports not to proceed, the remaining changed statuses are stored but
                // not raised.
                if (!Raise(status)) { break; }
            }
        }

        internal static void Deliver()
        {
            // Stops at an empty queue, on a pending shutdown, or when Raise reports not to
            // proceed. Whatever is left stays queued for the next call.
            while (!Control.Callbacks.Guard.ShutdownPending)
            {
                ServiceStatus status;
                lock (s_lock)
                {
                    if (s_pending.Count == 0) { return; }
                    status = s_pending.Dequeue();
                }
                if (!Raise(status)) { return; }
            }
        }

        // A fault in a feature's own code disables that service only, not the others.
        internal static void Fault(string service, string what, Exception e)
        {
            // The read, append and publish happen under one lock, so two concurrent faults both
            // keep their entries.
            lock (s_lock)
            {
                var current = Get(service);
                // A name that was never registered is not created by a fault.
                if (current.State == ServiceState.Unknown) { return; }

                // The previous status's list is copied, not appended to, so anyone holding the old
                // status still sees the old failures.
                var failures = new List<DependencyFailure>(current.Failures);
                failures.Add(new DependencyFailure(
                    "fault", required: true, expected: "no exception",
                    found: e == null ? null : e.GetType().Name,
                    detail: what + " threw " + (e == null ? null : e.GetType().Name) +
                        ": " + (e == null ? null : e.Message),
                    outcome: "faulted", declaredAt: null));

                // Queued rather than raised: this runs inside the lock, and handlers must not run
                // there.
                Publish(new[] { new ServiceStatus(service, ServiceState.Disabled, failures,
                    service + ": disabled after a fault in " + what + " (" +
                    (e == null ? null : e.GetType().Name) + ": " +
                    (e == null ? null : e.Message) + ").") }, queue: true);
            }
        }

        static bool Raise(ServiceStatus status)
        {
            // foreach reads the field once, so an add or remove during the loop replaces the array
            // without affecting this pass.
            foreach (var handler in s_handlers)
            {
                bool proceed;
                string error;
                // The wrapper returns whether delivery may go on, and it hands back any failure as
                // a string instead of letting it escape.
                proceed = handler.Call<object>(Control.Callbacks.Guard, status, null, null, out error);

                if (error != null)
                {
                    // Report through the plugin's logger, never directly.
                    try { if (HandlerError != null) { HandlerError("A StatusChanged handler (" + handler.Describe() + ") threw " + error); } }
                    catch { }
                }
                if (!proceed) { return false; }
            }
            return true;
        }
    }
}
