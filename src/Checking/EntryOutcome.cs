using System;
using System.Collections.Generic;

namespace Volund.Checking;

/// <summary>
/// How one catalogue entry was judged. <see cref="Missing"/>, <see cref="Changed"/> and <see cref="Error"/>
/// are findings; the rest are not.
/// </summary>
internal enum EntryOutcome
{
    /// <summary>The host still has what the entry declares.</summary>
    Ok,

    /// <summary>The name is gone entirely.</summary>
    Missing,

    /// <summary>The name survived but its shape moved; <see cref="EntryResult.Candidates"/> are the new spellings.</summary>
    Changed,

    /// <summary>The data side of a named-key check, which runs in game when a world loads or the local player spawns.</summary>
    Deferred,

    /// <summary>Something the offline check cannot reach; it is verified in game.</summary>
    UnverifiableOffline,

    /// <summary>A behavioural assumption; this is what the scenarios, not the start-up check, are for.</summary>
    AwaitingScenario,

    /// <summary>The check threw. Counted as a finding, so a broken checker cannot hide behind a passing count.</summary>
    Error
}

/// <summary>
/// Any value not listed, including Error itself, is named "error", so an out-of-range outcome still
/// reads as a finding in the report.
/// </summary>
internal static class EntryOutcomes
{
    /// <summary>The token used in the report and the failure messages.</summary>
    internal static string Name(EntryOutcome o) => o switch
    {
        EntryOutcome.Ok => "ok",
        EntryOutcome.Missing => "missing",
        EntryOutcome.Changed => "changed",
        EntryOutcome.UnverifiableOffline => "unverifiable-offline",
        EntryOutcome.Deferred => "deferred",
        EntryOutcome.AwaitingScenario => "awaiting-scenario",
        _ => "error"
    };

    /// <summary>
    /// Only these three fail. Deferred, UnverifiableOffline and AwaitingScenario pass the start-up
    /// count even though nothing was confirmed.
    /// </summary>
    internal static bool IsFailure(EntryOutcome o) => o == EntryOutcome.Missing || o == EntryOutcome.Changed || o == EntryOutcome.Error;
}

internal sealed class EntryResult
{
    internal EntryResult(Registry.Dependency entry, EntryOutcome outcome, string? found = null, string? detail = null,
                         IReadOnlyList<string>? candidates = null, object? native = null)
    {
        // Candidates is never null: without candidates it is an empty array, so callers can
        // enumerate it without a check.
        Entry = entry; Outcome = outcome; Found = found; Detail = detail; Candidates = candidates ?? Array.Empty<string>();
        Native = native;
    }

    internal Registry.Dependency Entry { get; }
    internal EntryOutcome Outcome { get; }

    /// <summary>The signature that was actually found, for the report.</summary>
    internal string? Found { get; }
    internal string? Detail { get; }
    internal IReadOnlyList<string> Candidates { get; }

    /// <summary>The host's own member object, where the metadata view supplies one.</summary>
    internal object? Native { get; }

    /// <summary>The content comparison, filled in by the caller when there is a copied body to compare.</summary>
    internal BodyComparison? Body { get; set; }

    internal bool IsFailure => EntryOutcomes.IsFailure(Outcome);
}
