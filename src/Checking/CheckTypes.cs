/*
 * Outcome enums for a checker: body status, a runtime or offline mode, and per-entry results.
 */
namespace Volund.Checking;

internal enum BodyStatus { Unchanged, Changed, NoBaseline, NoBody }

/// <summary>Explicit runtime/offline split.</summary>
internal enum CheckMode { Runtime, Offline }

internal enum EntryOutcome { Ok, Missing, Changed, UnverifiableOffline, Deferred, AwaitingScenario, Error, NotApplicable }
