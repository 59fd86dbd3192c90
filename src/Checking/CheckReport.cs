/*
 * Collects the results of one compatibility check run and renders them as a one-line summary, a
 * per-service text listing, and a JSON document. The caller fills Results, Services,
 * ServiceDefinitions and the difference lists, plus the peer counters in runtime mode, then calls
 * ToText or ToJson. Both read the same fields and recompute counts, verdicts and exit codes on
 * every call rather than storing them. Mode decides what appears: offline output carries the
 * verdict, exit code, baseline and divergence counts, while runtime output carries the peer queue
 * counters. EntryOutcomes maps outcomes to kebab-case names and decides which count as failures,
 * and EntryResult holds one dependency's outcome plus an optional body comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Volund.Checking
{
    /// <summary>The whole result of one self-check run; serialized as both the human listing and the JSON payload, so the two cannot drift apart.</summary>
    sealed class CheckReport
    {
        /// <summary>
        /// Written first in the JSON as "schema", so readers of the payload can tell which layout
        /// they hold.
        /// </summary>
        internal const int SchemaVersion = 1;

        /// <summary>
        /// Process exit statuses; ExitCode below chooses only among ExitOk, ExitBroken and
        /// ExitBodyChanged.
        /// </summary>
        internal const int ExitOk = 0;
        internal const int ExitBroken = 1;
        internal const int ExitUsage = 2;
        internal const int ExitBodyChanged = 3;
        internal const int ExitPlaceholder = 4;

        /// <summary>
        /// Reported in the summary line and in the JSON "volund" object.
        /// </summary>
        internal string VolundVersion = "0.7.4";
        internal string PluginGuid = "fennetec.volund";

        internal string Mode;                 // "offline" (fresh process, exit status) or "runtime" (inside the server)
        internal string Role;                 // "server" or "client"
        /// <summary>
        /// When set, the text listing prints a Baseline line; offline JSON writes it under
        /// baseline.path whether or not it is set.
        /// </summary>
        internal string BaselinePath;
        /// <summary>
        /// Identity recorded in the baseline; null shows as "(absent)" in the text and as present
        /// false in the JSON.
        /// </summary>
        internal GameIdentity BaselineGame;
        /// <summary>
        /// When non-null, the text listing ends by pointing at this path.
        /// </summary>
        internal string ReportPath;

        /// <summary>
        /// Version may be null; the text and summary line then print "unknown".
        /// </summary>
        internal GameIdentity Game = new GameIdentity();
        /// <summary>
        /// Lookups into this list use the first result whose Entry is the very same dependency
        /// object.
        /// </summary>
        internal List<EntryResult> Results = new List<EntryResult>();
        /// <summary>
        /// Matched to ServiceDefinitions by Id; a definition with no status gets an empty state in
        /// text and a null state in JSON.
        /// </summary>
        internal List<ServiceStatus> Services = new List<ServiceStatus>();

        /// <summary>Every service with its bound state, rendered in declaration order.</summary>
        internal List<Registry.Service> ServiceDefinitions = new List<Registry.Service>();

        // Runtime-only peer queue counters; offline they stay zero.
        // The library/channel split says who the kept drops were for:
        // the channel figures are the totals minus the library ones.
        internal long PeerRateDrops;
        internal long RelayDrops;
        internal long SuppressedWarnings;
        internal long QueueRefusals;
        /// <summary>
        /// These totals include the library figures; for example KeptDrops 10 with LibraryKeptDrops
        /// 4 reports channels 6.
        /// </summary>
        internal long KeptDrops;
        internal long KeptSent;
        internal long LibraryKeptDrops;
        internal long LibraryKeptSent;

        // Counts
        internal int Count(EntryOutcome o) { return Results.Count(r => r.Outcome == o); }
        /// <summary>
        /// Only results with a comparison attached are counted; a result with no Body counts as
        /// neither changed nor without baseline.
        /// </summary>
        internal int BodyChangedCount => Results.Count(r => r.Body != null && r.Body.Status == BodyStatus.Changed);
        internal int NoBaselineCount => Results.Count(r => r.Body != null && r.Body.Status == BodyStatus.NoBaseline);
        internal bool AnyFailure => Results.Any(r => r.IsFailure);
        /// <summary>
        /// Obsolete differences are reported but never push the run into review; only body changes
        /// and unreviewed or vanished divergences do.
        /// </summary>
        private bool NeedsReview => BodyChangedCount > 0 || UnreviewedDifferences.Count > 0 || VanishedDifferences.Count > 0;

        /// <summary>
        /// Failure outranks review: one missing entry plus three changed bodies exits 1, not 3; no
        /// failures and one changed body exits 3.
        /// </summary>
        internal int ExitCode
        {
            get
            {
                if (AnyFailure) return ExitBroken;
                return NeedsReview ? ExitBodyChanged : ExitOk;
            }
        }

        /// <summary>
        /// Same precedence as ExitCode in words: broken pairs with 1, review with 3, ok with 0.
        /// </summary>
        internal string Verdict
        {
            get
            {
                if (AnyFailure) return "broken";
                return NeedsReview ? "review" : "ok";
            }
        }

        /// <summary>
        /// Filled by the caller; offline they add counts to the summary line and lists to the JSON,
        /// and the first two also feed NeedsReview.
        /// </summary>
        internal List<string> UnreviewedDifferences = new List<string>();
        internal List<string> VanishedDifferences = new List<string>();
        // Entries the expected list knows but this catalog no longer contains.
        internal List<string> ObsoleteDifferences = new List<string>();

        // Re-run instructions, so a changed body is never just a number to look at
        internal List<Recheck> Rechecks()
        {
            // Only assumption entries produce rechecks, and only when at least one entry they
            // watch has failed or has a changed body; the list is rebuilt on every call.
            List<Recheck> list = new List<Recheck>();
            foreach (EntryResult r in Results)
            {
                Registry.AssumptionDependency a = r.Entry as Registry.AssumptionDependency;
                if (a == null) continue;

                Recheck rc = new Recheck
                {
                    AssumptionId = a.Id,
                    Scenario = a.Scenario,
                    Statement = a.Statement
                };
                foreach (Registry.Dependency w in a.Watch)
                {
                    // Watched dependencies are matched to results by object identity, and one with
                    // no result is passed over.
                    EntryResult wr = Results.FirstOrDefault(x => x.Entry == w);
                    if (wr == null) continue;
                    // Failure is tested first, so a failed watched entry with a changed body is
                    // reported only by its outcome name, such as "missing", never also as "body
                    // changed".
                    if (wr.IsFailure) rc.Because.Add(w.Id + " " + EntryOutcomes.Name(wr.Outcome));
                    else if (wr.Body != null && wr.Body.Status == BodyStatus.Changed) rc.Because.Add(w.Id + " body changed");
                }
                if (rc.Because.Count > 0) list.Add(rc);
            }
            return list;
        }

        internal string SummaryLine()
        {
            // Builds one pipe-separated line; offline with three ok and one missing it reads
            // roughly "volund-check broken | role server | Volund … | game unknown | 4 entries: ok
            // 3, missing 1 | " followed by the service states.
            string game = Game.Version ?? "unknown";
            string services = string.Join(", ", Services.Select(s => s.Service + " " + s.State.ToString().ToLowerInvariant()));

            // The ok count always appears, even at zero; the other outcomes follow in this fixed
            // order and only when non-zero.
            List<string> bits = new List<string> { "ok " + Count(EntryOutcome.Ok) };
            foreach (EntryOutcome o in new[] { EntryOutcome.Missing, EntryOutcome.Changed, EntryOutcome.Error,
                                               EntryOutcome.Deferred, EntryOutcome.NotApplicable,
                                               EntryOutcome.AwaitingScenario, EntryOutcome.UnverifiableOffline })
            {
                if (Count(o) > 0) bits.Add(EntryOutcomes.Name(o) + " " + Count(o));
            }
            // Body and divergence counts appear only in offline mode.
            if (Mode == "offline")
            {
                if (BodyChangedCount > 0) bits.Add("body-changed " + BodyChangedCount);
                if (NoBaselineCount > 0) bits.Add("no-baseline " + NoBaselineCount);
                if (UnreviewedDifferences.Count > 0) bits.Add("unreviewed-divergence " + UnreviewedDifferences.Count);
                if (VanishedDifferences.Count > 0) bits.Add("vanished-divergence " + VanishedDifferences.Count);
            }

            // Offline, the head carries the verdict word; at runtime it is a fixed label.
            string head = Mode == "offline" ? "volund-check " + Verdict : "Volund self-check";
            if (Role != null) head += " | role " + Role;

            string s = head + " | Volund " + VolundVersion + " | game " + game + " | " + Results.Count + " entries: " +
                       string.Join(", ", bits) + " | " + services;

            // Channel figures are derived, not stored, so they stay non-negative only while each
            // library counter does not exceed its total.
            if (Mode == "runtime")
            {
                s += " | peerQueueRefusals " + QueueRefusals + ", peerKeptDrops " + KeptDrops
                   + " (library " + LibraryKeptDrops + ", channels " + (KeptDrops - LibraryKeptDrops) + "), "
                   + "peerKeptSent " + KeptSent + " (library " + LibraryKeptSent + ", channels " + (KeptSent - LibraryKeptSent) + ")";
            }
            return s;
        }

        /// <summary>
        /// Lays out the summary line, the game and assembly identities, the optional baseline, one
        /// block per service definition in declaration order, then the rechecks and the JSON path.
        /// </summary>
        internal string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(SummaryLine());
            sb.AppendLine("Game: " + (Game.Version ?? "unknown")
                          + (Game.Unity != null ? ", Unity " + Game.Unity : "")
                          + (Game.Source != null ? ", from " + Game.Source : ""));
            foreach (AssemblyIdentity a in Game.Assemblies)
            {
                // Only the first 16 characters of the hash are printed; the JSON carries the full
                // value.
                sb.AppendLine("  " + a.Name + ": mvid " + a.Mvid
                              + (a.Sha256 != null ? ", sha256 " + a.Sha256.Substring(0, 16) + "..." : ""));
            }
            if (BaselinePath != null)
            {
                sb.AppendLine("Baseline: " + BaselinePath
                              + (BaselineGame != null ? " (game " + (BaselineGame.Version ?? "unknown") + ")" : " (absent)"));
            }
            sb.AppendLine();

            foreach (Registry.Service svc in ServiceDefinitions)
            {
                ServiceStatus st = Services.FirstOrDefault(s => s.Service == svc.Id);
                // With no matching status the null state concatenates as empty, giving "[id] :
                // description".
                sb.AppendLine("[" + svc.Id + "] " + (st != null ? st.State.ToString().ToUpperInvariant() : null) + ": " + svc.Description);
                // An entry that needs several services is listed under each of them.
                foreach (EntryResult r in Results.Where(r => r.Entry.Needs.Any(n => n.Service == svc)))
                {
                    // Plain ok entries are hidden unless their body changed; ok entries without a
                    // baseline stay hidden and show only in the count line below.
                    if (r.Outcome == EntryOutcome.Ok && (r.Body == null || r.Body.Status != BodyStatus.Changed)) continue;
                    // Outcomes that cannot be judged in this run are left to the skipped count.
                    if (r.Outcome == EntryOutcome.UnverifiableOffline || r.Outcome == EntryOutcome.Deferred || r.Outcome == EntryOutcome.AwaitingScenario) continue;

                    AppendEntry(sb, r, svc);
                }
                // These counts mirror the two filters above, so listed, ok and skipped entries
                // together cover every entry of the service exactly once.
                int ok = Results.Count(r => r.Entry.Needs.Any(n => n.Service == svc) && r.Outcome == EntryOutcome.Ok && (r.Body == null || r.Body.Status != BodyStatus.Changed));
                int skipped = Results.Count(r => r.Entry.Needs.Any(n => n.Service == svc)
                                                 && (r.Outcome == EntryOutcome.UnverifiableOffline || r.Outcome == EntryOutcome.Deferred || r.Outcome == EntryOutcome.AwaitingScenario));
                int noBase = Results.Count(r => r.Entry.Needs.Any(n => n.Service == svc) && r.Body != null && r.Body.Status == BodyStatus.NoBaseline);
                // The wording for skipped entries depends on mode: offline they wait for the game,
                // at runtime for a later check.
                sb.AppendLine("  " + ok + " ok"
                              + (skipped > 0 ? ", " + skipped + " " + (Mode == "offline" ? "only checkable in game" : "checked later in game") : "")
                              + (noBase > 0 ? "; " + noBase + " method bodies have no baseline fingerprint (see the JSON; bless with " + UpdateCommand(Role) + ")" : ""));
            }

            List<Recheck> rechecks = Rechecks();
            if (rechecks.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Scenarios to re-run:");
                foreach (Recheck rc in rechecks) sb.AppendLine("  " + rc.Scenario + " (assumption " + rc.AssumptionId + "; because " + string.Join(", ", rc.Because) + ")");
            }
            if (ReportPath != null)
            {
                sb.AppendLine();
                sb.AppendLine("JSON report: " + ReportPath);
            }
            return sb.ToString();
        }

        private void AppendEntry(StringBuilder sb, EntryResult r, Registry.Service svc)
        {
            // Uses the first need pointing at this service to name the dependency kind; callers
            // only pass entries that have such a need, so First finds one.
            Registry.Need need = r.Entry.Needs.First(n => n.Service == svc);
            // Tag precedence: a failure shows its outcome name upper-cased (e.g. MISSING), then
            // body changed, then no baseline, otherwise the lower-case outcome name such as
            // not-applicable.
            string tag = r.IsFailure ? EntryOutcomes.Name(r.Outcome).ToUpperInvariant()
                : r.Body != null && r.Body.Status == BodyStatus.Changed ? "BODY CHANGED"
                : r.Body != null && r.Body.Status == BodyStatus.NoBaseline ? "NO BASELINE"
                : EntryOutcomes.Name(r.Outcome);

            sb.AppendLine("  " + tag + " " + r.Entry.Id + " (" + need.Kind.ToString().ToLowerInvariant() + ") " + r.Entry.Target);
            sb.AppendLine("      expected: " + r.Entry.Expected);
            // Found and detail lines print only for failures, and a null Found prints as
            // "nothing".
            if (r.IsFailure) sb.AppendLine("      found:    " + (r.Found ?? "nothing"));
            if (r.Detail != null && r.IsFailure) sb.AppendLine("      detail:   " + r.Detail);
            if (r.Body != null && r.Body.Status == BodyStatus.Changed)
            {
                // Either side of the comparison may be absent and then prints "no body", e.g. "42
                // -> no body instructions".
                sb.AppendLine("      body:     " + (r.Body.Baseline?.Instructions.ToString() ?? "no body") + " -> " + (r.Body.Current?.Instructions.ToString() ?? "no body") + " instructions");
                foreach (string a in r.Body.ReferencesAdded) sb.AppendLine("        + " + a);
                foreach (string g in r.Body.ReferencesRemoved) sb.AppendLine("        - " + g);
            }
            sb.AppendLine("      declared: " + r.Entry.DeclaredAt + " as " + r.Entry.Handle);
            sb.AppendLine("      why:      " + r.Entry.Why);

            string fix = FixHint(r);
            if (fix != null) sb.AppendLine("      fix:      " + fix);
        }

        /// <summary>
        /// Any role other than "server", including null, gets the command without the role flag.
        /// </summary>
        internal static string UpdateCommand(string role) =>
            role == "server" ? "scripts/volund-check.sh --role server --update-baseline" : "scripts/volund-check.sh --update-baseline";

        /// <summary>
        /// Picks a single hint: failures by dependency type (member, named key, anything else),
        /// then a changed body, then a missing baseline; otherwise null, which AppendEntry skips.
        /// </summary>
        private string FixHint(EntryResult r)
        {
            Registry.Dependency d = r.Entry;
            if (r.IsFailure)
            {
                if (d is Registry.MemberDependency m)
                {
                    return "Find where " + m.DeclaringType + "." + m.Name + " went in the new game (see candidates; "
                        + "search the decompiled source). If it was renamed or its signature changed, update the "
                        + "declaration at " + d.DeclaredAt + ", then every user of " + d.Handle + " (grep for it, "
                        + "including hook methods bound to it), rebuild and re-run the check. If the game dropped it, "
                        + "make the need optional or remove the feature that uses it, and note it in the changelog.";
                }
                if (d is Registry.NamedKeyDependency nk)
                {
                    // Without a landmark type the hint falls back to a generic place to look.
                    return "Find the name's replacement in " + (nk.LandmarkType ?? "the game's data")
                        + " and update the key at " + d.DeclaredAt + "; the in-game probe confirms it when a "
                        + "player spawns or a world loads.";
                }
                return "Inspect the declaration at " + d.DeclaredAt + ".";
            }
            if (r.Body != null && r.Body.Status == BodyStatus.Changed)
            {
                return "Signature unchanged but the code differs. Read the new body around the added/removed "
                     + "references, re-run the scenarios listed for the assumptions that watch this entry, "
                     + "and if behaviour still matches, bless it with '" + UpdateCommand(Role) + "'.";
            }
            if (r.Body != null && r.Body.Status == BodyStatus.NoBaseline)
            {
                return "No baseline fingerprint yet: run '" + UpdateCommand(Role) + "' once the entry is known good.";
            }
            return null;
        }

        /// <summary>
        /// Writes properties in a fixed order: schema, mode, role, verdict, exit code, plugin and
        /// game identity, mode-specific blocks, summary, services, rechecks and entries, then ends
        /// the payload with a newline.
        /// </summary>
        internal string ToJson()
        {
            JsonWriter w = new JsonWriter();
            w.BeginObject();
            w.Prop("schema", SchemaVersion);
            w.Prop("mode", Mode);
            // The role this check ran for, and the verdict that role actually gets.
            if (Role != null) w.Prop("role", Role);
            // Runtime output never says review or broken: any failure reads "degraded" and
            // everything else "ok".
            w.Prop("verdict", Mode == "offline" ? Verdict : (AnyFailure ? "degraded" : "ok"));
            if (Mode == "offline") w.Prop("exitCode", ExitCode);

            w.Name("volund").BeginObject();
            w.Prop("version", VolundVersion);
            w.Prop("pluginGuid", PluginGuid);
            w.EndObject();

            w.Name("game");
            WriteGame(w, Game);

            if (Mode == "runtime")
            {
                w.Prop("peerRateDrops", PeerRateDrops);
                w.Prop("peerRelayDrops", RelayDrops);
                w.Prop("peerWarningsSuppressed", SuppressedWarnings);
                w.Prop("peerQueueRefusals", QueueRefusals);
                w.Prop("peerKeptDrops", KeptDrops);
                w.Prop("peerKeptSent", KeptSent);
                // The totals and their split into the library lane and the channels.
                w.Prop("peerKeptDropsLibrary", LibraryKeptDrops);
                w.Prop("peerKeptDropsChannels", KeptDrops - LibraryKeptDrops);
                w.Prop("peerKeptSentLibrary", LibraryKeptSent);
                w.Prop("peerKeptSentChannels", KeptSent - LibraryKeptSent);
            }

            if (Mode == "offline")
            {
                // The baseline block is written even when no baseline was loaded, with present
                // false and no nested game.
                w.Name("baseline").BeginObject()
                    .Prop("path", BaselinePath)
                    .Prop("present", BaselineGame != null);
                if (BaselineGame != null) { w.Name("game"); WriteGame(w, BaselineGame); }
                w.EndObject();
            }

            w.Name("summary").BeginObject();
            w.Prop("summaryLine", SummaryLine());
            w.Prop("entries", Results.Count);
            // Unlike the summary line, every outcome gets a key even at zero, named by
            // camel-casing its kebab name, so "unverifiable-offline" becomes
            // "unverifiableOffline".
            foreach (EntryOutcome o in new[] { EntryOutcome.Ok, EntryOutcome.Missing, EntryOutcome.Changed, EntryOutcome.Error,
                                               EntryOutcome.UnverifiableOffline, EntryOutcome.Deferred, EntryOutcome.NotApplicable, EntryOutcome.AwaitingScenario })
            {
                w.Prop(Camel(EntryOutcomes.Name(o)), Count(o));
            }
            w.Prop("bodyChanged", BodyChangedCount);
            if (Mode == "offline")
            {
                w.Prop("unreviewedDifferences", UnreviewedDifferences);
                w.Prop("vanishedDifferences", VanishedDifferences);
                w.Prop("obsoleteDifferences", ObsoleteDifferences);
            }
            w.Prop("noBaseline", NoBaselineCount);
            // Service ids grouped by state, in the order of the Services list.
            w.Prop("disabledServices", Services.Where(s => s.State == ServiceState.Disabled).Select(s => s.Service));
            w.Prop("degradedServices", Services.Where(s => s.State == ServiceState.Degraded).Select(s => s.Service));
            w.Prop("servicesToReview", ServicesToReview());
            w.EndObject();

            w.Name("services").BeginArray();
            foreach (Registry.Service svc in ServiceDefinitions)
            {
                ServiceStatus st = Services.FirstOrDefault(s => s.Service == svc.Id);
                // state and summary are null when the definition has no matching status.
                w.BeginObject()
                    .Prop("id", svc.Id)
                    .Prop("state", st != null ? st.State.ToString().ToLowerInvariant() : null)
                    .Prop("summary", st?.Summary)
                    .Prop("failedRequired", st?.Failures.Where(f => f.Required).Select(f => f.EntryId))
                    .Prop("failedOptional", st?.Failures.Where(f => !f.Required).Select(f => f.EntryId))
                    .Prop("bodyChanged", Results.Where(r => r.Body?.Status == BodyStatus.Changed && r.Entry.Needs.Any(n => n.Service == svc)).Select(r => r.Entry.Id))
                    .Prop("entries", Results.Where(r => r.Entry.Needs.Any(n => n.Service == svc)).Select(r => r.Entry.Id))
                .EndObject();
            }
            w.EndArray();

            w.Name("rechecks").BeginArray();
            foreach (Recheck rc in Rechecks())
            {
                w.BeginObject().Prop("assumption", rc.AssumptionId).Prop("scenario", rc.Scenario)
                   .Prop("statement", rc.Statement).Prop("because", rc.Because).EndObject();
            }
            w.EndArray();

            w.Name("entries").BeginArray();
            foreach (EntryResult r in Results) WriteEntry(w, r);
            w.EndArray();

            w.EndObject();
            return w.ToString() + "\n";
        }

        /// <summary>
        /// Ids of defined services with at least one changed body among their entries, in
        /// declaration order.
        /// </summary>
        internal List<string> ServicesToReview() =>
            ServiceDefinitions.Where(svc => Results.Any(r => r.Body?.Status == BodyStatus.Changed && r.Entry.Needs.Any(n => n.Service == svc))).Select(s => s.Id).ToList();

        /// <summary>
        /// The version property is always written; unity, source, sha256 and fileVersion are left
        /// out when null.
        /// </summary>
        private static void WriteGame(JsonWriter w, GameIdentity g)
        {
            w.BeginObject().Prop("version", g.Version);
            if (g.Unity != null) w.Prop("unity", g.Unity);
            if (g.Source != null) w.Prop("source", g.Source);
            w.Name("assemblies").BeginArray();
            foreach (AssemblyIdentity a in g.Assemblies)
            {
                w.BeginObject().Prop("name", a.Name).Prop("mvid", a.Mvid);
                if (a.Sha256 != null) w.Prop("sha256", a.Sha256);
                if (a.FileVersion != null) w.Prop("fileVersion", a.FileVersion);
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();
        }

        /// <summary>
        /// Every entry is written whatever its outcome, unlike the text listing, which hides plain
        /// ok entries.
        /// </summary>
        private void WriteEntry(JsonWriter w, EntryResult r)
        {
            Registry.Dependency d = r.Entry;
            w.BeginObject();
            w.Prop("id", d.Id);
            w.Prop("kind", Kebab(d.Kind.ToString()));
            w.Prop("status", EntryOutcomes.Name(r.Outcome));
            w.Prop("requiredBy", d.RequiredBy.Select(s => s.Id));
            w.Prop("optionalFor", d.OptionalFor.Select(s => s.Id));
            w.Prop("target", d.Target);
            w.Prop("expected", d.Expected);
            w.Prop("found", r.Found);
            w.Prop("detail", r.Detail);
            w.Prop("candidates", r.Candidates);
            w.Prop("why", d.Why);
            w.Prop("declaredAt", d.DeclaredAt);
            w.Prop("handle", d.Handle);
            // Only assumptions carry a scenario and the ids they watch.
            if (d is Registry.AssumptionDependency a)
            {
                w.Prop("scenario", a.Scenario);
                w.Prop("watches", a.Watch.Select(x => x.Id));
            }
            if (r.Body != null)
            {
                // The body object appears only when a comparison was attached, and each side's
                // hash and instruction count only when that side exists.
                w.Name("body").BeginObject();
                w.Prop("status", r.Body.StatusName);
                if (r.Body.Baseline != null)
                {
                    w.Prop("baselineHash", r.Body.Baseline.Hash);
                    w.Prop("baselineInstructions", r.Body.Baseline.Instructions);
                }
                if (r.Body.Current != null)
                {
                    w.Prop("currentHash", r.Body.Current.Hash);
                    w.Prop("currentInstructions", r.Body.Current.Instructions);
                }
                w.Prop("referencesAdded", r.Body.ReferencesAdded);
                w.Prop("referencesRemoved", r.Body.ReferencesRemoved);
                w.EndObject();
            }
            // Null when the entry needs no action.
            w.Prop("fix", FixHint(r));
            w.EndObject();
        }

        /// <summary>
        /// Drops each hyphen and upper-cases the next character, so "not-applicable" gives
        /// "notApplicable".
        /// </summary>
        private static string Camel(string kebab)
        {
            StringBuilder sb = new StringBuilder();
            bool up = false;
            foreach (char c in kebab)
            {
                if (c == '-') up = true;
                else { sb.Append(up ? char.ToUpperInvariant(c) : c); up = false; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inserts a hyphen before every upper-case letter after the first and lowers everything,
        /// so "AwaitingScenario" gives "awaiting-scenario", while a run of capitals such as "ABC"
        /// splits per letter into "a-b-c".
        /// </summary>
        private static string Kebab(string pascal)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < pascal.Length; i++)
            {
                if (i > 0 && char.IsUpper(pascal[i])) sb.Append('-');
                sb.Append(char.ToLowerInvariant(pascal[i]));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// These names appear in both outputs and, camel-cased, as JSON summary keys, so renaming one
    /// also renames its key.
    /// </summary>
    static class EntryOutcomes
    {
        internal static string Name(EntryOutcome o)
        {
            switch (o)
            {
                case EntryOutcome.Ok: return "ok";
                case EntryOutcome.Missing: return "missing";
                case EntryOutcome.Changed: return "changed";
                case EntryOutcome.UnverifiableOffline: return "unverifiable-offline";
                case EntryOutcome.NotApplicable: return "not-applicable";
                case EntryOutcome.Deferred: return "deferred";
                case EntryOutcome.AwaitingScenario: return "awaiting-scenario";
                // Error and any value not listed above fall through to "error".
                default: return "error";
            }
        }

        /// <summary>
        /// Only missing, changed and error are failures; deferred, awaiting-scenario,
        /// unverifiable-offline and not-applicable never make a run broken.
        /// </summary>
        internal static bool IsFailure(EntryOutcome o) =>
            o == EntryOutcome.Missing || o == EntryOutcome.Changed || o == EntryOutcome.Error;
    }

    /// <summary>One dependency's verdict, checked either against a live game or offline from the binaries.</summary>
    sealed class EntryResult
    {
        /// <summary>
        /// Candidates default to an empty array so both renderers can write them without a null
        /// check; Body is not set here, and its setter lets a comparison be attached after
        /// construction.
        /// </summary>
        internal EntryResult(Registry.Dependency entry, EntryOutcome outcome, string found = null, string detail = null,
                             IReadOnlyList<string> candidates = null, object native = null)
        {
            Entry = entry;
            Outcome = outcome;
            Found = found;
            Detail = detail;
            Candidates = candidates ?? new string[0];
            Native = native;
        }

        internal Registry.Dependency Entry { get; }
        internal EntryOutcome Outcome { get; }
        internal string Found { get; }
        internal string Detail { get; }
        internal IReadOnlyList<string> Candidates { get; }
        /// <summary>The native game object (a FieldInfo, a Delegate) the dependency resolved to.</summary>
        internal object Native { get; }
        internal BodyComparison Body { get; set; }

        internal bool IsFailure => EntryOutcomes.IsFailure(Outcome);
    }
}

namespace Volund.Checking
{
/// <summary>
/// A method body's fingerprint: its hash, its instruction count and the references it makes.
/// </summary>
internal sealed class MethodFingerprint
{
    internal string Hash;
    internal int Instructions;
    internal List<string> References = new List<string>();
}

internal sealed class BodyComparison
{
    internal BodyStatus Status;
    internal MethodFingerprint Baseline;
    internal MethodFingerprint Current;
    internal List<string> ReferencesAdded = new List<string>();
    internal List<string> ReferencesRemoved = new List<string>();

    internal string StatusName => Status switch
    {
        BodyStatus.Unchanged => "unchanged",
        BodyStatus.Changed => "changed",
        BodyStatus.NoBaseline => "no-baseline",
        _ => "no-body",
    };
}

internal sealed class AssemblyIdentity
{
    internal string Name;
    /// <summary>The module's metadata id.</summary>
    internal string Mvid;
    /// <summary>The file hash.</summary>
    internal string Sha256;
    internal string FileVersion;
}

internal sealed class GameIdentity
{
    internal string Version;
    internal string Unity;
    /// <summary>Where this side's assemblies were read from.</summary>
    internal string Source;
    internal List<AssemblyIdentity> Assemblies = new List<AssemblyIdentity>();
}

/// <summary>One not-yet-run scenario, with the assumptions that send it back.</summary>
internal sealed class Recheck
{
    internal string AssumptionId;
    internal string Scenario;
    internal string Statement;
    internal List<string> Because = new List<string>();
}
}
