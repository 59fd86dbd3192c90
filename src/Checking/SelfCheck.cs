/*
 * Checks every catalog dependency against what the game has loaded, turns the per-entry results
 * into per-service states, publishes those states to ServiceStates and writes them as a JSON
 * report. Run sets up the report, records one result per catalog entry in _results and calls
 * Republish. Republish evaluates each service, publishes it, then follows the service links over
 * the published checked states. ApplyProbe and CompleteWorldTypes later replace some results and
 * republish, while PeerCounters and WriteStatusChanges update the same report and write it either
 * throttled or only on change. ReportHost, Republish and Log read Report directly, so they rely on
 * Run (or FailEverything) having set it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Volund.Registry;
using Dependencies = Volund.Registry.Dependencies;

namespace Volund.Checking
{
    /// <summary>
    /// The runtime self-check. It checks the catalog's dependencies against what the game has loaded and
    /// turns the results into service states. It publishes those states and writes the report.
    /// </summary>
    internal sealed class SelfCheck
    {
        /// <summary>
        /// Sinks for log output; the constructor swaps a null sink for a no-op delegate, so no call
        /// site needs a null check.
        /// </summary>
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Catalog _catalog;
        /// <summary>
        /// Keyed by the catalog's Dependency objects. After Run, every catalog entry has a result
        /// here, which Republish needs because it indexes _results for each entry.
        /// </summary>
        private readonly Dictionary<Dependency, EntryResult> _results = new Dictionary<Dependency, EntryResult>();
        /// <summary>
        /// Keys already warned about by WarnOnce; Run clears it, so a repeated run warns again.
        /// </summary>
        private readonly HashSet<string> _warnedIds = new HashSet<string>();
        /// <summary>
        /// World-geometry types whose check is postponed until CompleteWorldTypes runs against a
        /// view with their assembly.
        /// </summary>
        private readonly List<TypeDependency> _pendingTypes = new List<TypeDependency>();

        internal SelfCheck(Catalog catalog, Action<string> info, Action<string> warn)
        {
            _catalog = catalog;
            // An anonymous method with no parameter list converts to Action<string> and ignores
            // its argument.
            _info = info ?? delegate { };
            _warn = warn ?? delegate { };
        }

        internal CheckReport Report { get; private set; }

        /// <summary>
        /// Where the report is written. When null, nothing is written to disk.
        /// </summary>
        internal string ReportPath { get; set; }

        /// <summary>
        /// How many times the report has been written this session.
        /// </summary>
        internal int Writes { get; private set; }

        /// <summary>The world-geometry types whose assembly was not loaded when the check ran.</summary>
        internal IReadOnlyList<TypeDependency> PendingTypes => _pendingTypes;

        /// <summary>
        /// Run the check against everything that is loaded. Returns the report. Never
        /// throws: a failed self-check must not fail to warn about that failure.
        /// </summary>
        internal CheckReport Run(IMetadataView view, GameIdentity game, bool dedicated = false)
        {
            try
            {
                // Role starts as dedicated server or client, and only ReportHost changes it later.
                // A missing identity becomes an empty GameIdentity, so Log can read
                // Report.Game.Version.
                Report = new CheckReport { Mode = "runtime", Role = dedicated ? "dedicated server" : "client", Game = game ?? new GameIdentity() };

                // All three collections start empty, so a second Run carries over no results,
                // warnings or pending types.
                _results.Clear();
                _warnedIds.Clear();
                _pendingTypes.Clear();
                foreach (var entry in _catalog.Entries)
                {
                    EntryResult result;
                    // On a dedicated server, animator-parameter entries get NotApplicable and are
                    // never handed to EntryChecker.
                    if (dedicated && entry.Kind == DependencyKind.AnimatorParameter)
                    {
                        result = new EntryResult(entry, EntryOutcome.NotApplicable, null, "not-applicable (dedicated server)");
                    }
                    else if (entry is TypeDependency td
                        && (ReferenceEquals(td, Dependencies.LocationComponents.LodFade) || ReferenceEquals(td, Dependencies.LocationComponents.AssetHolder))
                        && !view.HasAssembly(td.Assembly))
                    {
                        // The world-geometry markers are checked once the game has loaded their assembly.
                        _pendingTypes.Add(td);
                        // Only the two marker types, and only while their assembly is missing, get
                        // Deferred. CompleteWorldTypes replaces this result later.
                        result = new EntryResult(td, EntryOutcome.Deferred, null,
                            "Waiting for the game to load " + td.Assembly + " before checking world geometry.");
                    }
                    else
                    {
                        result = EntryChecker.Check(entry, view, CheckMode.Runtime);
                    }

                    // Only an Ok result exposes its native value through Resolved; every other
                    // outcome resets it to null, so a stale value from an earlier run never
                    // remains.
                    entry.Resolved = result.Outcome == EntryOutcome.Ok ? result.Native : null;
                    _results[entry] = result;
                }

                // Called only after the loop, because Republish looks up a result for every
                // catalog entry.
                Republish();
            }
            catch (Exception e)
            {
                // Types pending from a run that did not finish are dropped, so CompleteWorldTypes
                // has nothing to complete.
                _pendingTypes.Clear();
                FailEverything("the self-check itself threw " + e.GetType().Name + ": " + e.Message);
            }
            // Never null here, because FailEverything creates a report when one is missing.
            return Report;
        }

        /// <summary>
        /// Fold in-game probe results into the report and republish. Only results for entries that are
        /// already known are taken.
        ///
        /// `deferWrite` defers the file write, never the decision. The new verdicts are published into
        /// `ServiceStates` immediately, and the file is written by `FlushPendingWrite`.
        /// </summary>
        internal void ApplyProbe(IEnumerable<EntryResult> probed, bool deferWrite = false)
        {
            try
            {
                // A non-deferred call first writes any report an earlier deferred call queued,
                // even if this probe changes nothing.
                if (!deferWrite)
                {
                    FlushPendingWrite();
                }
                bool changed = false;
                foreach (var r in probed)
                {
                    // A result for an unknown entry is ignored, so a probe can never add entries
                    // outside the catalog.
                    if (_results.ContainsKey(r.Entry))
                    {
                        _results[r.Entry] = r;
                        // Any accepted result counts as a change, even one equal to the stored
                        // result.
                        changed = true;
                    }
                }
                if (changed)
                {
                    Republish(fromProbe: true, deferWrite: deferWrite);
                }
            }
            catch (Exception e)
            {
                _warn("Volund: applying an in-game probe failed: " + e);
            }
        }

        /// <summary>
        /// Check the pending world-geometry types against a view that now has their assembly. The results
        /// are applied as a probe and logged. During a location inspection the file write is deferred.
        /// </summary>
        internal void CompleteWorldTypes(IMetadataView view, bool inspectingLocation)
        {
            if (_pendingTypes.Count == 0)
            {
                // After the first completion the list is empty, so later calls do nothing.
                return;
            }

            var probed = new List<EntryResult>();
            foreach (var td in _pendingTypes)
            {
                // Runs the same runtime check Run would have done, and updates Resolved by the
                // same Ok-only rule.
                var result = EntryChecker.Check(td, view, CheckMode.Runtime);
                td.Resolved = result.Outcome == EntryOutcome.Ok ? result.Native : null;
                probed.Add(result);
            }
            // Cleared before the probe is applied, so each pending type is checked only once.
            _pendingTypes.Clear();
            ApplyProbe(probed, deferWrite: inspectingLocation);
            // Passing the probed results limits the resolved-at lines in Log to these types rather
            // than every result.
            Log(typeCheckPoint: inspectingLocation ? "first location inspection" : "first world probe", checkedEntries: probed);
        }

        /// <summary>
        /// The deferred entries of one kind.
        /// </summary>
        internal List<NamedKeyDependency> Deferred(DependencyKind kind)
        {
            // Filters by Deferred outcome and by kind, then keeps only entries that are
            // NamedKeyDependency; entries of any other class are left out.
            return _results.Values
                .Where(r => r.Outcome == EntryOutcome.Deferred && r.Entry.Kind == kind)
                .Select(r => r.Entry).OfType<NamedKeyDependency>().ToList();
        }

        /// <summary>The finished result for an entry, or null if none exists.</summary>
        internal EntryResult ResultFor(Dependency d)
        {
            // Returns the most recent result, including any that a probe replaced.
            return _results.TryGetValue(d, out var r) ? r : null;
        }

        /// <summary>
        /// Recompute services and publish them into `ServiceStates` before the links are followed. The
        /// follow then reads the published, checked states. The report is written unless the write is
        /// deferred.
        /// </summary>
        private void Republish(bool fromProbe = false, bool deferWrite = false)
        {
            // Results are listed in catalog order, not in the order they were stored.
            var results = _catalog.Entries.Select(d => _results[d]).ToList();
            Report.Results = results;
            Report.ServiceDefinitions = _catalog.Services.ToList();
            var own = ServiceStatusRules.EvaluateAll(_catalog.Services, results);
            // Each service's own state is published before the follow, so Follow sees the checked
            // state it reads back through GetChecked.
            ServiceStates.Publish(own, fromProbe);
            Report.Services = ServiceStatusRules.Follow(own.Select(s => ServiceStates.GetChecked(s.Service)).ToList(), _catalog.Links);
            if (deferWrite)
            {
                // Only a flag is queued; the next Write from any path, or FlushPendingWrite,
                // clears it.
                _writePending = true;
                return;
            }
            Write();
        }

        /// <summary>
        /// Record this session's role once it is known. A dedicated server keeps its role.
        /// </summary>
        internal void ReportHost(bool host)
        {
            var role = host ? "host" : "client";
            // For example, a client told host=true becomes host, then writes and logs. The same
            // client told host=false returns at once, and a dedicated server never changes.
            if (Report.Role == "dedicated server" || Report.Role == role)
            {
                return;
            }
            Report.Role = role;
            Write();
            // Log repeats the summary line, but WarnOnce keeps earlier warnings from repeating.
            Log();
        }

        /// <summary>
        /// The whole check failed. Everything this suite offers is off, and the record says so. Never let
        /// a failed check look like a passing one.
        /// </summary>
        private void FailEverything(string reason)
        {
            // Report can still be null if the exception came before Run created it.
            Report = Report ?? new CheckReport { Mode = "runtime" };
            // A null catalog gives an empty list, and so an empty service list.
            Report.ServiceDefinitions = _catalog?.Services.ToList() ?? new List<Service>();
            // Every service gets Disabled with a single required failure named self-check, so no
            // service can look available after a failed check.
            Report.Services = Report.ServiceDefinitions.Select(s => new ServiceStatus(s.Id, ServiceState.Disabled, new[]
            {
                new DependencyFailure("self-check", true, "a completed self-check", null, reason, "error", null)
            }, s.Id + ": disabled because " + reason)).ToList();
            // Published so the rest of the suite sees the disabled states, not only the report
            // file.
            ServiceStates.Publish(Report.Services);
            _warn("Volund: " + reason);
            Write();
        }

        /// <summary>
        /// Write a deferred report now, if one is queued.
        /// </summary>
        internal void FlushPendingWrite()
        {
            if (_writePending)
            {
                Write();
            }
        }

        /// <summary>
        /// Fold the peer channel counters into the report. A change is written at most once every
        /// `CounterWriteSeconds`. `final` writes any unwritten change at once.
        /// </summary>
        internal void PeerCounters(PeerChannelCounters counters, double now, bool final)
        {
            if (Report == null)
            {
                return;
            }
            // Builds a counters value from the report's fields, passing the kept totals minus
            // their library parts as the last two values. This value is compared with the incoming
            // counters.
            var current = new PeerChannelCounters(Report.PeerRateDrops, Report.RelayDrops,
                Report.SuppressedWarnings, Report.QueueRefusals, Report.LibraryKeptSent,
                Report.LibraryKeptDrops,
                Report.KeptSent - Report.LibraryKeptSent, Report.KeptDrops - Report.LibraryKeptDrops);
            // Only a difference copies the counters in and marks them unwritten. Equal counters
            // leave the flag as it was.
            if (counters != current)
            {
                Report.PeerRateDrops = counters.RateDrops;
                Report.RelayDrops = counters.RelayDrops;
                Report.SuppressedWarnings = counters.WarningsSuppressed;
                Report.QueueRefusals = counters.QueueRefusals;
                Report.KeptDrops = counters.KeptDrops;
                Report.KeptSent = counters.KeptSent;
                Report.LibraryKeptDrops = counters.LibraryKeptDrops;
                Report.LibraryKeptSent = counters.LibraryKeptSent;
                _countersUnwritten = true;
            }
            // Throttle: _nextCounterWrite starts at negative infinity, so the first change writes
            // at once. A write at now=100 sets the next to 160, and a change at 130 waits for a
            // call at 160 or later, or one with final.
            if (!_countersUnwritten || (!final && now < _nextCounterWrite))
            {
                return;
            }
            Write();
            // The interval restarts only after a counter-driven write; other writes clear
            // _countersUnwritten without moving it.
            _nextCounterWrite = now + CounterWriteSeconds;
        }

        /// <summary>
        /// Seconds between counter-driven writes.
        /// </summary>
        internal const double CounterWriteSeconds = 60;
        private double _nextCounterWrite = double.NegativeInfinity;
        /// <summary>
        /// -1 marks that no fault count has been seen yet.
        /// </summary>
        private int _seenFaults = -1;
        /// <summary>
        /// Set when counters changed since the last Write; every Write clears it, because the
        /// report it writes already holds them.
        /// </summary>
        private bool _countersUnwritten;
        /// <summary>
        /// Set by a deferred Republish; every Write clears it.
        /// </summary>
        private bool _writePending;

        /// <summary>
        /// When the fault count has changed since the last call, follow the links over the current checked
        /// states. The report is rewritten only if the service statuses differ.
        /// </summary>
        internal void WriteStatusChanges()
        {
            int faults = ServiceStates.FaultCount;
            // Returns unless the fault count changed since the last call, and a report and catalog
            // exist.
            if (faults == _seenFaults || Report == null || _catalog == null)
            {
                return;
            }
            bool first = _seenFaults < 0;
            _seenFaults = faults;
            // The first call only records the count when it is zero.
            if (first && faults == 0)
            {
                return; // the initial healthy state matches the checked report as written
            }
            try
            {
                var checkedStates = _catalog.Services.Select(s => ServiceStates.GetChecked(s.Id)).ToList();
                // Rebuilt from the current checked states of every catalog service, with the links
                // followed again.
                var states = ServiceStatusRules.Follow(checkedStates, _catalog.Links);
                // Rewritten only if a status changed, so a fault count change that leaves every
                // status the same writes nothing.
                if (SameStatuses(Report.Services, states))
                {
                    return;
                }
                Report.Services = states;
                Write();
            }
            catch (Exception e)
            {
                _warn("Volund: recording a service status change in the self-check report failed: " + e.Message);
            }
        }

        private static bool SameStatuses(List<ServiceStatus> a, List<ServiceStatus> b)
        {
            // Compared by position: service, state, summary and failure count. Failure contents
            // are not compared, and a null old list never matches.
            return a != null && a.Count == b.Count && a.Zip(b, (x, y) => x.Service == y.Service && x.State == y.State
                && x.Summary == y.Summary && x.Failures.Count == y.Failures.Count).All(same => same);
        }

        internal void Write()
        {
            // Flags are cleared and Writes is counted before the path test, so a report without a
            // path still counts as written.
            _writePending = false;
            _countersUnwritten = false;
            Writes++;
            Report.ReportPath = ReportPath; // captured at write time: the record names where it lived
            if (ReportPath is null)
            {
                return; // no path to write to
            }
            try
            {
                // A bare file name yields no directory part, so no directory is created.
                var dir = Path.GetDirectoryName(ReportPath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ReportPath, Report.ToJson());
                // Published only after a successful write, so ServiceStates names only a file that
                // was written.
                ServiceStates.ReportPath = ReportPath;
            }
            catch (Exception e)
            {
                // Write failures are warned on every attempt, not through WarnOnce.
                _warn("Volund: could not write the self-check report to " + ReportPath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Log a warning only once per session for each key.
        /// </summary>
        private void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present, so each key warns at most once
            // until Run clears the set.
            if (_warnedIds.Add(key))
            {
                _warn(message);
            }
        }

        internal void Log(string typeCheckPoint = null, IEnumerable<EntryResult> checkedEntries = null)
        {
            try
            {
                // The summary line is logged on every call and is never deduplicated.
                _info(Report.SummaryLine() + (ReportPath != null ? " | report " + ReportPath : ""));

                if (typeCheckPoint != null)
                {
                    // Without explicit entries, every result in the report is considered.
                    foreach (var r in checkedEntries ?? Report.Results)
                    {
                        if (r.Entry is TypeDependency td && r.Outcome == EntryOutcome.Ok)
                        {
                            _info("Volund: " + td.Id + " resolved at " + typeCheckPoint + " (" + td.DeclaringType + ").");
                        }
                    }
                }

                foreach (var r in Report.Results.Where(r => r.IsFailure))
                {
                    // Lists the services that need the entry and how, such as a service id
                    // followed by its lowercased need kind in parentheses.
                    var needs = string.Join(", ", r.Entry.Needs.Select(n => n.Service.Id + " (" + n.Kind.ToString().ToLowerInvariant() + ")"));
                    // Keyed by entry id, so each failing entry warns once per run even if Log runs
                    // again.
                    WarnOnce("entry:" + r.Entry.Id, "Volund: " + r.Entry.Id + " " + EntryOutcomes.Name(r.Outcome) + " in game " + (Report.Game.Version ?? "unknown")
                        + ": " + r.Entry.Target + "; expected " + r.Entry.Expected
                        + "; found " + (r.Found ?? "nothing") + ". " + r.Detail + " Needed by " + needs + ". Declared at " + r.Entry.DeclaredAt + ".");
                }

                foreach (var s in Report.Services.Where(s => s.State != ServiceState.Available))
                {
                    // The key includes the state, so a service that goes from degraded to disabled
                    // warns again for the new state.
                    WarnOnce("service:" + s.Service + ":" + s.State, "Volund: " + s.Summary);
                }
            }
            catch (Exception e)
            {
                _warn("Volund: logging the self-check failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// The rules that turn per-dependency results into per-service states. They are kept apart from the
    /// writing.
    /// </summary>
    internal static class ServiceStatusRules
    {
        /// <summary>
        /// Decide one service from the results of the entries that declared it.
        ///
        /// A failed required entry disables the service. A failed optional entry degrades it. Otherwise
        /// the service is Available.
        /// </summary>
        internal static ServiceStatus Evaluate(Service service, IEnumerable<EntryResult> results)
        {
            var failures = new List<DependencyFailure>();
            foreach (var r in results)
            {
                if (!r.IsFailure)
                {
                    continue;
                }
                // One failed entry adds one failure for each of its needs that names this service.
                foreach (var need in r.Entry.Needs)
                {
                    // Matched by reference, so only the exact Service object from the catalog
                    // counts.
                    if (ReferenceEquals(need.Service, service))
                    {
                        failures.Add(new DependencyFailure(r.Entry.Id, need.Kind == NeedKind.Required, r.Entry.Expected, r.Found,
                            r.Detail, EntryOutcomes.Name(r.Outcome), r.Entry.DeclaredAt));
                    }
                }
            }
            // For example, one optional failure gives Degraded, and any required failure gives
            // Disabled whatever else failed. Evaluate never returns Pending.
            var state = failures.Any(f => f.Required) ? ServiceState.Disabled
                : failures.Count > 0 ? ServiceState.Degraded
                : ServiceState.Available;
            return new ServiceStatus(service.Id, state, failures, Explain(service.Id, state, failures));
        }

        internal static List<ServiceStatus> EvaluateAll(IEnumerable<Service> services, IReadOnlyList<EntryResult> results)
        {
            return services.Select(s => Evaluate(s, results)).ToList();
        }

        /// <summary>
        /// Carry unusable dependencies along the service links. Each service is combined with the
        /// dependencies it links to that are not usable. Results are memoized, and the depth is bounded
        /// by the number of links.
        /// </summary>
        internal static List<ServiceStatus> Follow(IReadOnlyList<ServiceStatus> own, IReadOnlyList<ServiceLink> links)
        {
            if (links is null || links.Count == 0)
            {
                // Without links the own states are returned as a new list.
                return own.ToList();
            }
            var byName = new Dictionary<string, ServiceStatus>();
            foreach (var s in own)
            {
                // If a service id appears twice, the later status wins.
                byName[s.Service] = s;
            }
            var done = new Dictionary<string, ServiceStatus>();
            // The output keeps the order of own, and the done cache resolves each service only
            // once.
            return own.Select(s => Resolve(s.Service, 0)).ToList();

            ServiceStatus Resolve(string name, int depth)
            {
                if (done.TryGetValue(name, out var cached))
                {
                    return cached;
                }
                var mine = byName[name];
                var unusable = new List<(ServiceLink, ServiceStatus)>();
                foreach (var link in links)
                {
                    // Skips links from other services and links to services not in own. The depth
                    // test stops a cycle such as A to B to A once depth passes the link count.
                    if (link.Dependent.Id != name || !byName.ContainsKey(link.Dependency.Id) || depth > links.Count)
                    {
                        continue;
                    }
                    // The dependency is resolved first, so its followed state is tested. For
                    // example, if C disables B through a connector link, then A, which links to B,
                    // also sees B as unusable.
                    var blocker = Resolve(link.Dependency.Id, depth + 1);
                    if (!blocker.IsUsable)
                    {
                        unusable.Add((link, blocker));
                    }
                }
                // Caches the combined status so later links to this service reuse it.
                return done[name] = Combine(mine, unusable);
            }
        }

        /// <summary>Whether the service is one of the two body providers.</summary>
        internal static bool IsBodyProvider(string service)
        {
            // Compares exact, case-sensitive ids.
            return service == "bodies" || service == "loose-bodies";
        }

        private static ServiceStatus Combine(ServiceStatus own, List<(ServiceLink Link, ServiceStatus Status)> unusable)
        {
            if (unusable.Count == 0)
            {
                // With nothing unusable, the own status comes back unchanged.
                return own;
            }
            // True when any unusable link target is still Pending.
            bool pending = unusable.Any(u => u.Status.State == ServiceState.Pending);
            bool noBodyProvider = own.Service == "body-holds"
                && unusable.Count(u => IsBodyProvider(u.Status.Service) && u.Status.State != ServiceState.Pending) == 2;
            var failures = new List<DependencyFailure>(own.Failures);
            foreach (var (link, status) in unusable)
            {
                // A connector link is required. For `body-holds`, a body provider link is required only
                // when neither provider is usable.
                bool required = link.Kind == NeedKind.Required || (noBodyProvider && IsBodyProvider(status.Service));
                var usability = noBodyProvider && IsBodyProvider(status.Service) ? "bodies or loose-bodies usable" : $"service {status.Service} usable";
                failures.Add(new DependencyFailure(status.Service, required, usability, status.State.ToString().ToLowerInvariant(),
                    Capital(link.Loses) + ". " + status.Summary, "dependency", link.DeclaredAt));
            }
            // Pending targets never block, so a pending connector leads to Pending rather than
            // Disabled.
            var blockingLinks = unusable.Where(u => (u.Link.Kind == NeedKind.Required || (noBodyProvider && IsBodyProvider(u.Status.Service))) && u.Status.State != ServiceState.Pending).ToList();
            var blocking = string.Join(", ", unusable.Select(u => u.Status.Service + " (" + u.Status.State.ToString().ToLowerInvariant() + ")"));
            // An own Available or Degraded status becomes Disabled, Pending or Degraded in that
            // order of priority. Disabled stays Disabled with a longer summary, and any other own
            // state is returned unchanged, without the link failures.
            switch (own.State)
            {
                case ServiceState.Available:
                case ServiceState.Degraded:
                    // A blocking link that is checked and unusable disables the service.
                    if (blockingLinks.Count != 0)
                    {
                        // With no body provider, the message names that need; otherwise it names
                        // the blocking services, joined with and.
                        var reason = noBodyProvider ? "it needs a usable body provider (bodies or loose-bodies)" : "it builds on " + Join(blockingLinks) + ", which is not usable";
                        return new ServiceStatus(own.Service, ServiceState.Disabled, failures, own.Service + ": disabled; " + reason + ": " + string.Join(" ", blockingLinks.Select(u => u.Status.Summary)));
                    }
                    if (pending)
                    {
                        return new ServiceStatus(own.Service, ServiceState.Pending, failures, own.Service + ": pending until " + blocking + " is checked.");
                    }
                    // Yields text such as service: degraded; some loss while y is disabled. If the
                    // service was already Degraded, its own summary follows.
                    return new ServiceStatus(own.Service, ServiceState.Degraded, failures, own.Service + ": degraded; " + string.Join("; ", unusable.Select(u => u.Link.Loses + " while " + u.Status.Service + " is " + u.Status.State.ToString().ToLowerInvariant())) + (own.State == ServiceState.Degraded ? ". " + own.Summary : "."));
                case ServiceState.Disabled:
                    return new ServiceStatus(own.Service, ServiceState.Disabled, failures, own.Summary + " It also builds on " + blocking + ", which is not usable.");
                default:
                    return own;
            }
        }

        private static string Join(IEnumerable<(ServiceLink Link, ServiceStatus Status)> links)
        {
            // Joins the target service ids, for example "bodies and loose-bodies".
            return string.Join(" and ", links.Select(l => l.Status.Service));
        }

        private static string Capital(string text)
        {
            // Uppercases only the first character; a null or empty text comes back as it is.
            return !string.IsNullOrEmpty(text) ? char.ToUpperInvariant(text[0]) + text.Substring(1) : text;
        }

        private static string Explain(string id, ServiceState state, List<DependencyFailure> failures)
        {
            switch (state)
            {
                case ServiceState.Available:
                    return id + ": available.";
                case ServiceState.Degraded:
                    return id + ": degraded; optional dependencies failed: " + string.Join(", ", failures.Select(f => f.EntryId)) + ".";
                // Covers Disabled and any other state. Required failures are listed first, and
                // optional ones follow in parentheses if there are any.
                default:
                    return id + ": disabled; required dependencies failed: " + string.Join(", ", failures.Where(f => f.Required).Select(f => f.EntryId))
                        + (failures.Any(f => !f.Required) ? " (optional also failed: " + string.Join(", ", failures.Where(f => !f.Required).Select(f => f.EntryId)) + ")" : "") + ".";
            }
        }
    }
}
