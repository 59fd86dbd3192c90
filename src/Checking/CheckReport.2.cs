/*
 * Builds one run's report from a list of entry results, the per-service states and the service
 * definitions, and renders it as text (ToText) or JSON (ToJson). The caller fills the public
 * fields first, and every rendering recomputes from them: SummaryLine, Rechecks, FixHint and the
 * counts are shared by both outputs. The verdict and exit code come from the results, with
 * failures outranking changed method bodies. Rechecks ties each assumption to the watched entries
 * that failed or changed. Entries are matched to services and dependencies by reference, not by
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Volund.Registry;

namespace Volund.Checking;

/// <summary>
/// The whole run's report, as text and JSON.
///
/// Mode <c>"offline"</c> adds the exit code, the verdict and the baseline section; any other
/// mode reports "degraded" or "ok".
/// </summary>
internal sealed class CheckReport
{
    /// <summary>
    /// Written as the "schema" property at the head of the JSON.
    /// </summary>
    internal const int SchemaVersion = 1;
    /// <summary>
    /// ExitCode chooses among ExitOk, ExitBroken and ExitBodyChanged.
    /// </summary>
    internal const int ExitOk = 0;
    internal const int ExitBroken = 1;
    internal const int ExitUsage = 2;
    internal const int ExitBodyChanged = 3;
    internal const int ExitPlaceholder = 4;

    /// <summary>
    /// Compared exactly with "offline"; any other value, null included, gets the in-game wording
    /// and verdict.
    /// </summary>
    internal string Mode;
    internal string VolundVersion = "0.6.0";
    internal string PluginGuid = "fennetec.volund";
    /// <summary>
    /// Starts as an empty identity, so an unset Version renders as "unknown" rather than failing.
    /// </summary>
    internal GameIdentity Game = new GameIdentity();
    internal string BaselinePath;
    /// <summary>
    /// Null means no baseline was loaded: the text prints "(absent)" and the JSON writes present
    /// false.
    /// </summary>
    internal GameIdentity BaselineGame;
    internal string ReportPath;
    internal List<EntryResult> Results = new List<EntryResult>();
    internal List<ServiceStatus> Services = new List<ServiceStatus>();
    /// <summary>
    /// Sets the order of service sections in the text and of the JSON services array; Services is
    /// looked up by matching Id.
    /// </summary>
    internal List<Service> ServiceDefinitions = new List<Service>();

    internal int Count(EntryOutcome o) => Results.Count(r => r.Outcome == o);
    /// <summary>
    /// Counts changed bodies whatever the outcome, so a failing entry whose body also changed is
    /// counted here as well.
    /// </summary>
    internal int BodyChangedCount => Results.Count(r => r.Body != null && r.Body.Status == BodyStatus.Changed);
    internal int NoBaselineCount => Results.Count(r => r.Body != null && r.Body.Status == BodyStatus.NoBaseline);
    internal bool AnyFailure => Results.Any(r => r.IsFailure);

    // Failures outrank body review: a broken registry is the louder answer.
    internal int ExitCode => AnyFailure ? ExitBroken : BodyChangedCount > 0 ? ExitBodyChanged : ExitOk;

    /// <summary>
    /// Follows the same order as ExitCode: with no failures and two changed bodies, this gives
    /// "review" and the exit code is 3.
    /// </summary>
    internal string Verdict => AnyFailure ? "broken" : BodyChangedCount > 0 ? "review" : "ok";

    /// <summary>
    /// For each assumption, gathers the reasons to re-run its scenario. A watched dependency that
    /// has no result is skipped, and an assumption with no reasons is left out.
    /// </summary>
    internal List<Recheck> Rechecks()
    {
        var list = new List<Recheck>();
        foreach (EntryResult r in Results.Where(r => r.Entry is AssumptionDependency))
        {
            var a = (AssumptionDependency)r.Entry;
            var because = new Recheck { AssumptionId = a.Id, Scenario = a.Scenario, Statement = a.Statement };
            foreach (Dependency w in a.Watch)
            {
                // Matches by reference, so a watched dependency only counts if the same object
                // appears in Results; if there are duplicates, the first one wins.
                EntryResult wr = Results.FirstOrDefault(x => ReferenceEquals(x.Entry, w));
                if (wr == null) continue;
                // A failure takes precedence over a body change: a watched entry that failed is
                // reported only by its outcome name.
                if (wr.IsFailure) because.Because.Add($"{w.Id} {EntryOutcomes.Name(wr.Outcome)}");
                else if (wr.Body != null && wr.Body.Status == BodyStatus.Changed) because.Because.Add($"{w.Id} body changed");
            }
            if (because.Because.Count > 0) list.Add(because);
        }
        return list;
    }

    /// <summary>
    /// The one-line summary: the verdict, a count per outcome and the per-service state.
    /// </summary>
    /// <remarks>
    /// The summary line is rebuilt per call, never cached.
    /// </remarks>
    internal string SummaryLine()
    {
        // Rebuilt from the current fields on every call; ToJson embeds the same line.
        string version = Game.Version ?? "unknown";
        string services = string.Join(", ", Services.Select(s => $"{s.Service} {s.State.ToString().ToLowerInvariant()}"));
        // "ok" is always listed, even at zero. The other outcomes follow in this fixed order and
        // appear only when nonzero, e.g. 10 ok and 2 missing reads "ok 10" followed by the Missing
        // name and 2.
        var counts = new List<string> { $"ok {Count(EntryOutcome.Ok)}" };
        foreach (EntryOutcome o in new[] { EntryOutcome.Missing, EntryOutcome.Changed, EntryOutcome.Error, EntryOutcome.Deferred, EntryOutcome.AwaitingScenario, EntryOutcome.UnverifiableOffline })
        {
            if (Count(o) > 0) counts.Add($"{EntryOutcomes.Name(o)} {Count(o)}");
        }
        // Body counts only mean something against a baseline, so they appear only in offline mode.
        if (Mode == "offline")
        {
            if (BodyChangedCount > 0) counts.Add($"body-changed {BodyChangedCount}");
            if (NoBaselineCount > 0) counts.Add($"no-baseline {NoBaselineCount}");
        }
        // The in-game line has no verdict word; its outcome shows only through the counts.
        string verdict = Mode == "offline"
            ? $"volund-check {Verdict}"
            : "Volund self-check";
        return $"{verdict} | Volund {VolundVersion} | " +
               $"game {version} | {Results.Count} entries: {string.Join(", ", counts)} | {services}";
    }

    internal string ToText()
    {
        var sb = new StringBuilder();
        sb.AppendLine(SummaryLine());
        sb.AppendLine("Game: " + (Game.Version ?? "unknown") + (Game.Unity != null ? ", Unity " + Game.Unity : "") + (Game.Source != null ? ", from " + Game.Source : ""));
        // Prints only the first 16 hex characters of the hash. Substring needs a hash of at least
        // that length.
        foreach (AssemblyIdentity a in Game.Assemblies)
            sb.AppendLine($"  {a.Name}: mvid {a.Mvid}" + (a.Sha256 != null ? $", sha256 {a.Sha256.Substring(0, 16)}..." : ""));
        if (BaselinePath != null)
            sb.AppendLine("Baseline: " + BaselinePath + (BaselineGame != null ? " (game " + (BaselineGame.Version ?? "unknown") + ")" : " (absent)"));
        sb.AppendLine();
        foreach (var svc in ServiceDefinitions)
        {
            // A definition with no matching status prints an empty state between the brackets and
            // the colon.
            ServiceStatus st = Services.FirstOrDefault(s => s.Service == svc.Id);
            sb.AppendLine($"[{svc.Id}] {st?.State.ToString().ToUpperInvariant()}: {svc.Description}");
            // An entry with needs on several services is listed under each of them.
            foreach (EntryResult r in Results.Where(r => r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc))))
            {
                // Lists entries that are not ok, or ok but with a changed body. Outcomes that wait
                // for the game are skipped and tallied below as "later".
                bool show = r.Outcome != EntryOutcome.Ok || (r.Body != null && r.Body.Status == BodyStatus.Changed);
                if (!show) continue;
                if (r.Outcome == EntryOutcome.UnverifiableOffline || r.Outcome == EntryOutcome.Deferred || r.Outcome == EntryOutcome.AwaitingScenario) continue;
                AppendEntry(sb, r, svc);
            }
            // Ok entries with a changed body are left out of the ok tally because they are listed
            // above. An ok entry with no baseline counts both here and in noBaseline.
            int ok = Results.Count(r => r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc)) && r.Outcome == EntryOutcome.Ok && (r.Body == null || r.Body.Status != BodyStatus.Changed));
            int noBaseline = Results.Count(r => r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc)) && r.Body?.Status == BodyStatus.NoBaseline);
            int later = Results.Count(r => r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc)) && (r.Outcome == EntryOutcome.UnverifiableOffline || r.Outcome == EntryOutcome.Deferred || r.Outcome == EntryOutcome.AwaitingScenario));
            // Phrase the line for the run that produced it.
            sb.AppendLine($"  {ok} ok" + (later > 0 ? $", {later} {(Mode == "offline" ? "only checkable in game" : "checked later in game")}" : "") + (noBaseline > 0 ? $"; {noBaseline} method bodies have no baseline fingerprint (see the JSON; bless with --update-baseline)" : ""));
        }
        // Computed again here; ToJson computes it separately.
        List<Recheck> recheck = Rechecks();
        if (recheck.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Scenarios to re-run:");
            foreach (Recheck r in recheck)
                sb.AppendLine($"  {r.Scenario} (assumption {r.AssumptionId}; because {string.Join(", ", r.Because)})");
        }
        if (ReportPath != null)
        {
            sb.AppendLine();
            sb.AppendLine("JSON report: " + ReportPath);
        }
        return sb.ToString();
    }

    private static void AppendEntry(StringBuilder sb, EntryResult r, Service svc)
    {
        // First throws if no need matches, so the entry must come from the per-service filter in
        // ToText.
        Need need = r.Entry.Needs.First(n => ReferenceEquals(n.Service, svc));
        // Failures show their outcome name in upper case; otherwise the body status chooses the
        // label, and the plain outcome name is the last case.
        string label = r.IsFailure ? EntryOutcomes.Name(r.Outcome).ToUpperInvariant()
            : r.Body?.Status == BodyStatus.Changed ? "BODY CHANGED"
            : r.Body?.Status == BodyStatus.NoBaseline ? "NO BASELINE"
            : EntryOutcomes.Name(r.Outcome);
        sb.AppendLine($"  {label} {r.Entry.Id} ({need.Kind.ToString().ToLowerInvariant()}) {r.Entry.Target}");
        sb.AppendLine($"      expected: {r.Entry.Expected}");
        // Found and detail are shown only for failures; a null found reads "nothing".
        if (r.IsFailure) sb.AppendLine($"      found:    {r.Found ?? "nothing"}");
        if (r.Detail != null && r.IsFailure) sb.AppendLine($"      detail:   {r.Detail}");
        if (r.Body != null && r.Body.Status == BodyStatus.Changed)
        {
            // Baseline and Current are both read here, so a Changed body is expected to carry both
            // fingerprints.
            sb.AppendLine($"      body:     {r.Body.Baseline.Instructions} -> {r.Body.Current.Instructions} instructions");
            foreach (string a in r.Body.ReferencesAdded) sb.AppendLine("        + " + a);
            foreach (string a in r.Body.ReferencesRemoved) sb.AppendLine("        - " + a);
        }
        sb.AppendLine($"      declared: {r.Entry.DeclaredAt} as {r.Entry.Handle}");
        sb.AppendLine($"      why:      {r.Entry.Why}");
        string fix = FixHint(r);
        if (fix != null) sb.AppendLine($"      fix:      {fix}");
    }

    /// <summary>What to do, per outcome.</summary>
    internal static string FixHint(EntryResult r)
    {
        // Failure hints depend on the dependency type: member, named key, or a generic pointer to
        // the declaration. Non-failures get a body hint or null, and null means the text omits the
        // fix line.
        Dependency d = r.Entry;
        if (r.IsFailure)
        {
            if (d is MemberDependency m)
                return $"Find where {m.DeclaringType}.{m.Name} went in the new game (see candidates; search the decompiled source). If it was renamed or its signature changed, update the declaration at {d.DeclaredAt}, then every user of {d.Handle} (grep for it, including hook methods bound to it), rebuild and re-run the check. If the game dropped it, make the need optional or remove the feature that uses it, and note it in the changelog.";
            if (d is NamedKeyDependency k)
                return $"Find the name's replacement in {k.LandmarkType ?? "the game's data"} and update the key at {d.DeclaredAt}; the in-game probe confirms it when a player spawns or a world loads.";
            return $"Inspect the declaration at {d.DeclaredAt}.";
        }
        if (r.Body != null && r.Body.Status == BodyStatus.Changed)
            return "Signature unchanged but the code differs. Read the new body around the added/removed references, re-run the scenarios listed for the assumptions that watch this entry, and if behaviour still matches, bless it with 'scripts/volund-check.sh --update-baseline'.";
        if (r.Body != null && r.Body.Status == BodyStatus.NoBaseline)
            return "No baseline fingerprint yet: run 'scripts/volund-check.sh --update-baseline' once the entry is known good.";
        return null;
    }

    /// <summary>
    /// The report's JSON: schema 1, camelCase names, kebab-case spellings.
    /// </summary>
    internal string ToJson()
    {
        // Property order is fixed: header, game, baseline (offline only), summary, services,
        // rechecks, entries.
        var w = new JsonWriter();
        w.BeginObject();
        w.Prop("schema", (long)SchemaVersion);
        w.Prop("mode", Mode);
        // In-game runs never report "broken" or "review"; any failure gives "degraded".
        w.Prop("verdict", Mode == "offline" ? Verdict : (AnyFailure ? "degraded" : "ok"));
        if (Mode == "offline") w.Prop("exitCode", (long)ExitCode);
        w.Name("volund").BeginObject().Prop("version", VolundVersion).Prop("pluginGuid", PluginGuid).EndObject();

        w.Name("game");
        WriteGame(w, Game);
        if (Mode == "offline")
        {
            // Written only offline. The path can be null while present is still written.
            w.Name("baseline").BeginObject().Prop("path", BaselinePath).Prop("present", BaselineGame != null);
            if (BaselineGame != null) { w.Name("game"); WriteGame(w, BaselineGame); }
            w.EndObject();
        }

        w.Name("summary").BeginObject();
        w.Prop("summaryLine", SummaryLine());
        w.Prop("entries", (long)Results.Count);
        // Writes every outcome count, including zeros, unlike the summary line. Keys are the
        // camelCase form of each outcome's name.
        foreach (EntryOutcome o in new[] { EntryOutcome.Ok, EntryOutcome.Missing, EntryOutcome.Changed, EntryOutcome.Error, EntryOutcome.UnverifiableOffline, EntryOutcome.Deferred, EntryOutcome.AwaitingScenario })
            w.Prop(Camel(EntryOutcomes.Name(o)), (long)Count(o));
        w.Prop("bodyChanged", (long)BodyChangedCount);
        w.Prop("noBaseline", (long)NoBaselineCount);
        w.Prop("disabledServices", Services.Where(s => s.State == ServiceState.Disabled).Select(s => s.Service));
        w.Prop("degradedServices", Services.Where(s => s.State == ServiceState.Degraded).Select(s => s.Service));
        w.Prop("servicesToReview", ServicesToReview());
        w.EndObject();

        w.Name("services").BeginArray();
        foreach (Service svc in ServiceDefinitions)
        {
            ServiceStatus s = Services.FirstOrDefault(x => x.Service == svc.Id);
            w.BeginObject();
            w.Prop("id", svc.Id);
            w.Prop("state", s?.State.ToString().ToLowerInvariant());
            w.Prop("summary", s?.Summary);
            // When the service has no status, s is null and these lists are passed as null.
            w.Prop("failedRequired", s?.Failures.Where(f => f.Required).Select(f => f.EntryId));
            w.Prop("failedOptional", s?.Failures.Where(f => !f.Required).Select(f => f.EntryId));
            // Uses the same service match as ToText, so an entry with needs on two services
            // appears in both arrays.
            w.Prop("bodyChanged", Results.Where(r => r.Body?.Status == BodyStatus.Changed && r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc))).Select(r => r.Entry.Id));
            w.Prop("entries", Results.Where(r => r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc))).Select(r => r.Entry.Id));
            w.EndObject();
        }
        w.EndArray();

        w.Name("rechecks").BeginArray();
        foreach (Recheck r in Rechecks())
            w.BeginObject().Prop("assumption", r.AssumptionId).Prop("scenario", r.Scenario).Prop("statement", r.Statement).Prop("because", r.Because).EndObject();
        w.EndArray();

        w.Name("entries").BeginArray();
        foreach (EntryResult r in Results) WriteEntry(w, r);
        w.EndArray();

        w.EndObject();
        // Adds a trailing newline to the writer's rendered text.
        return w + "\n";
    }

    /// <summary>
    /// Keeps definition order and lists each service that has at least one body-changed entry among
    /// its needs.
    /// </summary>
    internal List<string> ServicesToReview() =>
        ServiceDefinitions
            .Where(svc => Results.Any(r => r.Body?.Status == BodyStatus.Changed && r.Entry.Needs.Any(n => ReferenceEquals(n.Service, svc))))
            .Select(s => s.Id)
            .ToList();

    private static void WriteGame(JsonWriter w, GameIdentity g)
    {
        w.BeginObject();
        w.Prop("version", g.Version);
        // Unity and source are omitted when null, but version is always written, possibly as null.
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

    private static void WriteEntry(JsonWriter w, EntryResult r)
    {
        Dependency d = r.Entry;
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
        // Only assumptions carry a scenario and the ids of the dependencies they watch.
        if (d is AssumptionDependency ad)
        {
            w.Prop("scenario", ad.Scenario);
            w.Prop("watches", ad.Watch.Select(x => x.Id));
        }
        if (r.Body != null)
        {
            w.Name("body").BeginObject();
            // Hash and instruction pairs appear only for whichever fingerprints exist; a
            // NoBaseline body has no baseline pair.
            w.Prop("status", r.Body.StatusName);
            if (r.Body.Baseline != null) w.Prop("baselineHash", r.Body.Baseline.Hash).Prop("baselineInstructions", (long)r.Body.Baseline.Instructions);
            if (r.Body.Current != null) w.Prop("currentHash", r.Body.Current.Hash).Prop("currentInstructions", (long)r.Body.Current.Instructions);
            w.Prop("referencesAdded", r.Body.ReferencesAdded);
            w.Prop("referencesRemoved", r.Body.ReferencesRemoved);
            w.EndObject();
        }
        w.Prop("fix", FixHint(r));
        w.EndObject();
    }

    /// <summary>
    /// Drops each hyphen and upper-cases the next character, e.g. "awaiting-scenario" becomes
    /// "awaitingScenario". A trailing hyphen vanishes, and repeated hyphens act as one.
    /// </summary>
    private static string Camel(string kebab)
    {
        var sb = new StringBuilder();
        bool up = false;
        foreach (char c in kebab)
        {
            if (c == '-') { up = true; continue; }
            sb.Append(up ? char.ToUpperInvariant(c) : c);
            up = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Adds a hyphen before every capital except the first, then lower-cases: "NamedKey" becomes
    /// "named-key", and "IOKey" becomes "i-o-key".
    /// </summary>
    private static string Kebab(string pascal)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < pascal.Length; i++)
        {
            if (i > 0 && char.IsUpper(pascal[i])) sb.Append('-');
            sb.Append(char.ToLowerInvariant(pascal[i]));
        }
        return sb.ToString();
    }
}
