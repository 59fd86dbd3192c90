using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Volund.Registry;
namespace Volund.Checking
{
    /// <summary>
    /// The deferred self-check state for the host engine: a short pass after Valheim startup
    /// classifies every registry entry, evaluates each provided service by its dependency net rather
    /// than by any mod reference, publishes the results through the service status API, and writes
    /// one UTF-8 JSON report. The report includes entries that fail to check, so a failing entry is an
    /// entry in the report, never an exception out of here. The metadata view is handed in by the
    /// caller.
    /// </summary>
    internal sealed class SelfCheck
    {
        private readonly Catalog _catalog;
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Dictionary<Dependency, EntryResult> _results = new();

        internal SelfCheck(Catalog catalog, Action<string> info, Action<string> warn)
        {
            _catalog = catalog;
            // A null callback becomes a no-op, so logging never has to test for null.
            _info = info ?? (_ => { });
            // Same no-op fallback as above for warnings.
            _warn = warn ?? (_ => { });
        }

        /// <summary>The latest report, null while the deferred pass has not run yet.</summary>
        internal CheckReport Report { get; private set; }

        /// <summary>
        /// Where the report is written; set by the host once the plugin configuration exists. The
        /// runtime pass needs no file system, so it runs before this is set, and a later write (the
        /// in-game probe) publishes the path with the rewritten report.
        /// </summary>
        internal string ReportPath { get; set; }

        /// <summary>
        /// The whole runtime pass, deferred to after Valheim startup. Never throws; the run produces
        /// whatever it can, and what it could not say is stated.
        /// </summary>
        internal CheckReport Run(IMetadataView view, GameIdentity game)
        {
            try
            {
                // A rerun starts from an empty map, so only this pass's results remain.
                _results.Clear();
                foreach (Dependency d in _catalog.Entries)
                {
                    var r = EntryChecker.Check(d, view, CheckMode.Runtime);
                    // Only a Loaded outcome keeps the native member; any other outcome clears a
                    // resolution left from an earlier pass.
                    d.Resolved = r.Outcome == EntryOutcome.Loaded ? r.Native : null;
                    _results[d] = r;
                }
                // The report is built after every entry is checked, and Republish needs it to be
                // non-null.
                Report = new CheckReport { Mode = "runtime", Game = game ?? new GameIdentity() };
                Republish();
            }
            catch (Exception ex)
            {
                // Any throw disables every service instead of escaping. Report may still be null
                // here, so FailEverything creates it.
                FailEverything("the self-check itself threw " + ex.GetType().Name + ": " + ex.Message);
            }
            return Report;
        }

        /// <summary>
        /// Apply in-game probe results to the standing report: each known entry is replaced, every
        /// service is re-evaluated with its faults kept, the status plane republished and the report
        /// rewritten. A result for an unknown entry is ignored. Never throws.
        /// </summary>
        internal void ApplyProbe(IEnumerable<EntryResult> probed)
        {
            try
            {
                // A probe arriving before the first pass finds an empty map and changes nothing,
                // so Republish never runs with a null Report.
                bool changed = false;
                foreach (var r in probed)
                {
                    if (_results.ContainsKey(r.Entry))
                    {
                        _results[r.Entry] = r;
                        changed = true;
                    }
                }
                // Only a known entry was replaced, so every catalog entry still has a result for
                // Republish to index.
                if (changed) Republish(true);
            }
            catch (Exception ex)
            {
                _warn("Volund: applying an in-game probe failed: " + ex);
            }
        }

        /// <summary>
        /// The entries of one kind whose check was deferred. Empty until a pass has run.
        /// </summary>
        internal List<NamedKeyDependency> Deferred(DependencyKind kind)
        {
            // Every deferred entry of the requested kind must be a NamedKeyDependency, or the cast
            // throws.
            return _results.Values
                .Where(r => r.Outcome == EntryOutcome.Deferred && r.Entry.Kind == kind)
                .Select(r => (NamedKeyDependency)r.Entry).ToList();
        }

        /// <summary>
        /// Null for an entry that has no result yet, such as before the first pass.
        /// </summary>
        internal EntryResult ResultFor(Dependency d) => _results.TryGetValue(d, out EntryResult r) ? r : null;

        private void Republish(bool preserveFaults = false)
        {
            // Results follow catalog order, not dictionary order. A catalog entry without a result
            // makes the indexer throw.
            var results = _catalog.Entries.Select(d => _results[d]).ToList();
            Report.Results = results;
            Report.ServiceDefinitions = _catalog.Services.ToList();
            Report.Services = ServiceStatusRules.EvaluateAll(_catalog.Services, results);
            if (preserveFaults)
            {
                // A service already faulted keeps its published status.
                for (int i = 0; i < Report.Services.Count; i++)
                {
                    ServiceStatus standing = ServiceStates.Get(Report.Services[i].Service);
                    // A faulted standing status replaces the fresh evaluation, so a probe cannot
                    // revive a service that faulted.
                    if (standing.Failures.Any(f => f.Outcome == "faulted")) Report.Services[i] = standing;
                }
            }
            // Publishing comes before the write, so the status plane updates even when the file
            // cannot be written.
            ServiceStates.Publish(Report.Services);
            Write();
        }

        private void FailEverything(string reason)
        {
            // Run may have thrown before it created the report.
            Report ??= new CheckReport { Mode = "runtime" };
            // With no catalog the report carries no services, and none is published.
            Report.ServiceDefinitions = _catalog?.Services.ToList() ?? new List<Service>();
            // A single required failure is shared by every service and names the self-check as its
            // source.
            var failure = new DependencyFailure("self-check", true, "a completed self-check", null,
                reason, "error", null);
            Report.Services = Report.ServiceDefinitions.Select(s => new ServiceStatus(
                s.Id, ServiceState.Disabled, new[] { failure },
                s.Id + ": disabled because " + reason)).ToList();
            ServiceStates.Publish(Report.Services);
            _warn("Volund: " + reason);
            Write();
        }

        internal void Write()
        {
            // The report always carries the current path, even a null one, before the null path
            // skips the write.
            Report.ReportPath = ReportPath;
            if (ReportPath == null) return;
            try
            {
                string folder = Path.GetDirectoryName(ReportPath);
                // A bare file name has no directory part, so nothing is created and the write
                // lands relative to the working directory.
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(ReportPath, Report.ToJson());
                // The path is published only after a successful write.
                ServiceStates.ReportPath = ReportPath;
            }
            catch (Exception ex)
            {
                // A write failure only warns. The status plane is already published.
                _warn("Volund: could not write the self-check report to " + ReportPath + ": " + ex.Message);
            }
        }

        /// <summary>Log the summary, one WARN line per failed entry, and the service statement.</summary>
        internal void Log()
        {
            try
            {
                // If this runs before any pass, Report is null, and the exception is caught below
                // and logged as a warning.
                _info(Report.SummaryLine() + (ReportPath != null ? " | report " + ReportPath : ""));
                foreach (var r in Report.Results.Where(r => r.IsFailure))
                {
                    // Each service that needs the entry is listed with its lower-cased need kind,
                    // for example "x (required)".
                    string needs = string.Join(", ", r.Entry.Needs.Select(n =>
                        n.Service.Id + " (" + n.Kind.ToString().ToLowerInvariant() + ")"));
                    _warn("Volund: " + r.Entry.Id + " " + EntryOutcomes.Name(r.Outcome) + " in game " +
                          (Report.Game.Version ?? "unknown") + ": " + r.Entry.Target +
                          "; expected " + r.Entry.Expected + "; found " + (r.Found ?? "nothing") + ". " + r.Detail +
                          " Needed by " + needs + ". Declared at " + r.Entry.DeclaredAt + ".");
                }
                // State every service that is not available.
                foreach (var status in Report.Services.Where(s => s.State != ServiceState.Available))
                {
                    _warn("Volund: " + status.Summary);
                }
            }
            catch (Exception ex) { _warn("Volund: logging the self-check failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// How the checker's results bear on the user-visible services. Service availability is a function
    /// of the service's dependency net only (which entries prove it and whether each is required),
    /// never of any named mod: a service is available while no needed entry failed, degraded when only
    /// optional entries failed, and disabled when a required one failed.
    /// </summary>
    internal static class ServiceStatusRules
    {
        internal static ServiceStatus Evaluate(Service service, IEnumerable<EntryResult> results)
        {
            var failures = new List<DependencyFailure>();
            foreach (EntryResult r in results)
            {
                if (!r.IsFailure) continue;
                foreach (Need n in r.Entry.Needs)
                {
                    // Services are matched by instance, not by Id. Two Service objects with equal
                    // ids are counted separately.
                    if (!ReferenceEquals(n.Service, service)) continue;
                    // One failure is recorded per matching need, so an entry needed twice by one
                    // service appears twice.
                    failures.Add(new DependencyFailure(r.Entry.Id, n.Kind == NeedKind.Required, r.Entry.Expected,
                        r.Found, r.Detail, EntryOutcomes.Name(r.Outcome), r.Entry.DeclaredAt));
                }
            }
            // A single required failure disables the service, whatever else failed. One required
            // and two optional failures give Disabled, and only optional failures give Degraded.
            ServiceState state = failures.Any(f => f.Required) ? ServiceState.Disabled
                : failures.Count > 0 ? ServiceState.Degraded : ServiceState.Available;
            return new ServiceStatus(service.Id, state, failures, Explain(service.Id, state, failures));
        }

        internal static List<ServiceStatus> EvaluateAll(IEnumerable<Service> services,
            IReadOnlyList<EntryResult> results) =>
            services.Select(s => Evaluate(s, results)).ToList();

        private static string Explain(string id, ServiceState state, List<DependencyFailure> failures)
        {
            switch (state)
            {
                case ServiceState.Available:
                    return id + ": available.";
                case ServiceState.Degraded:
                    return id + ": degraded; optional dependencies failed: " +
                        string.Join(", ", failures.Select(f => f.EntryId)) + ".";
                // Disabled lists the required failures first and any optional ones in parentheses,
                // for example "x: disabled; required dependencies failed: a (optional also failed:
                // b)."
                default:
                    return id + ": disabled; required dependencies failed: " +
                        string.Join(", ", failures.Where(f => f.Required).Select(f => f.EntryId)) +
                        (failures.Any(f => !f.Required) ? " (optional also failed: " +
                            string.Join(", ", failures.Where(f => !f.Required).Select(f => f.EntryId)) + ")" : "") + ".";
            }
        }
    }
}
