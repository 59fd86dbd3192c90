/*
 * Judges one catalogue entry against an IMetadataView and returns an EntryResult. Check picks a
 * handler by the entry's runtime type. Member handlers first resolve the declaring type through
 * FindType, then look the member up by name, then compare its shape. A missing name gives Missing,
 * with a hint when another member kind uses that name; a name whose shape differs gives Changed,
 * listing what the host declares as candidates. Named keys and behavioural assumptions are decided
 * partly or wholly by CheckMode, and any exception raised while checking becomes an Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Registry;

namespace Volund.Checking;

/// <summary>
/// Judges one catalogue entry against a host's metadata view. Pure: no game calls, no file I/O.
///
/// A changed member is a <see cref="EntryOutcome.Changed"/>, never a crash; where the host keeps the old
/// name but changes its shape, the result lists the new spellings as candidates.
/// </summary>
internal static class EntryChecker
{
    internal static EntryResult Check(Dependency entry, IMetadataView view, CheckMode mode)
    {
        // Every lookup on the view runs inside this try, so one faulty entry yields an Error
        // result and the remaining entries can still be checked.
        try
        {
            // In the type case FindType returns null on success and has already set its out
            // parameter, so the right side of ?? can read t to build the Ok result.
            return entry switch
            {
                TypeDependency d => FindType(d, view, out var t) ?? new EntryResult(d, EntryOutcome.Ok, t!.FullName, native: t.Native),
                MethodDependency d => CheckMethod(d, view),
                FieldDependency d => CheckField(d, view),
                PropertyDependency d => CheckProperty(d, view),
                NamedKeyDependency d => CheckNamedKey(d, view, mode),
                AssumptionDependency d => mode == CheckMode.Offline
                    ? new EntryResult(d, EntryOutcome.UnverifiableOffline,
                        detail: "Behavioural assumption; verified in game by scenario '" + d.Scenario + "'.")
                    : new EntryResult(d, EntryOutcome.AwaitingScenario,
                        detail: "Behavioural assumption; verified by scenario '" + d.Scenario + "', not at start-up."),
                _ => new EntryResult(entry, EntryOutcome.Error, detail: "Unknown dependency kind " + entry.GetType().Name + ".")
            };
        }
        catch (Exception ex)
        {
            // The message keeps only the exception's type name and message; the stack trace is not
            // kept.
            return new EntryResult(entry, EntryOutcome.Error, detail: "The check threw " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- shared parts

    private static EntryResult? FindType(AssemblyTypeTarget d, IMetadataView view, out TypeView? type)
    {
        // The out parameter is cleared first so callers see null on each failure path.
        type = null;
        // An absent assembly is reported before any type lookup, so its detail names the assembly
        // rather than the type.
        if (!view.HasAssembly(d.Assembly))
            return new EntryResult(d, EntryOutcome.Missing, detail: $"Assembly '{d.Assembly}' is not present.");

        // A non-null type means success, and this method signals success by returning null.
        type = view.FindType(d.Assembly, d.DeclaringType);
        if (type is not null) return null;

        // The exact name is gone; say whether a type with the same simple name is there, so the report can name the rename.
        var simple = d.DeclaringType;
        // The simple name is the text after the last '.' or '+': for "A.B+C" the separator is '+',
        // so the search is for "C".
        int sep = simple.LastIndexOfAny(new[] { '.', '+' });
        if (sep >= 0) simple = simple.Substring(sep + 1);
        // Assembly presence was checked above, and these names are the ones listed in the detail
        // and offered as candidates.
        var similar = view.FindTypesBySimpleName(d.Assembly, simple);
        string detail = $"Type '{d.DeclaringType}' is not in {d.Assembly}."
                        + (similar.Count > 0 ? " Types with that simple name exist: " + string.Join(", ", similar) + "." : "");
        // Each candidate carries a "type " prefix, which keeps it apart from member signatures in
        // the same report.
        return new EntryResult(d, EntryOutcome.Missing, detail: detail,
            candidates: similar.Select(t => "type " + t).ToList());
    }

    /// <summary>
    /// Builds the sentence that says which other member kinds use the name, leaving out the kind
    /// that was being checked. If a method "Foo" was expected and the type has a field and a
    /// property named Foo, the text is " A member with that name exists as a field and a
    /// property."; with no match it is empty.
    /// </summary>
    private static string OtherMemberHint(TypeView type, string name, string except)
    {
        var kinds = new List<string>();
        if (except != "method" && type.Methods.Any(m => m.Name == name)) kinds.Add("a method");
        if (except != "field" && type.Fields.Any(f => f.Name == name)) kinds.Add("a field");
        if (except != "property" && type.Properties.Any(p => p.Name == name)) kinds.Add("a property");
        return kinds.Count > 0 ? " A member with that name exists as " + string.Join(" and ", kinds) + "." : "";
    }

    // ---------------------------------------------------------------- methods

    private static EntryResult CheckMethod(MethodDependency d, IMetadataView view)
    {
        var missingType = FindType(d, view, out var type);
        if (missingType is not null) return missingType;

        // Overloads are chosen by name alone, so a method whose signature changed still counts as
        // present and ends up as Changed rather than Missing.
        var overloads = type!.Methods.Where(m => m.Name == d.Name).ToList();
        if (overloads.Count == 0)
            return new EntryResult(d, EntryOutcome.Missing,
                detail: $"No method named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "method"));

        bool wantStatic = d.Scope == Scope.Static;
        // A match needs the same staticness, the same return type string, and parameters equal one
        // by one in order.
        var match = overloads.FirstOrDefault(m =>
            m.IsStatic == wantStatic && m.ReturnType == d.Returns && m.Parameters.SequenceEqual(d.Parameters));

        if (match is not null)
            return new EntryResult(d, EntryOutcome.Ok, found: match.Signature, native: match.Native);

        // When nothing matches, every same-named overload is offered: joined with " | " in found
        // and listed one by one in candidates.
        var candidates = overloads.Select(m => m.Signature).ToList();
        return new EntryResult(d, EntryOutcome.Changed,
            found: string.Join(" | ", candidates),
            detail: $"{d.DeclaringType}.{d.Name} exists but no overload matches the declared signature ({overloads.Count} found).",
            candidates: candidates);
    }

    // ---------------------------------------------------------------- fields, properties

    private static EntryResult CheckField(FieldDependency d, IMetadataView view)
    {
        var missingType = FindType(d, view, out var type);
        if (missingType is not null) return missingType;

        var field = type!.Fields.FirstOrDefault(x => x.Name == d.Name);
        if (field is null)
            return new EntryResult(d, EntryOutcome.Missing,
                detail: $"No field named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "field"));

        // Both the type and the staticness must match for the field to be Ok.
        if (field.Type == d.FieldType && field.IsStatic == (d.Scope == Scope.Static))
            return new EntryResult(d, EntryOutcome.Ok, found: field.Describe, native: field.Native);

        // Only one cause is named: if both the type and the staticness differ, the detail says
        // "type".
        string what = field.Type != d.FieldType ? "type" : "staticness";
        return new EntryResult(d, EntryOutcome.Changed, found: field.Describe,
            detail: $"Field {d.DeclaringType}.{d.Name} changed {what}.", candidates: new[] { field.Describe });
    }

    private static EntryResult CheckProperty(PropertyDependency d, IMetadataView view)
    {
        var missingType = FindType(d, view, out var type);
        if (missingType is not null) return missingType;

        var prop = type!.Properties.FirstOrDefault(x => x.Name == d.Name);
        if (prop is null)
            return new EntryResult(d, EntryOutcome.Missing,
                detail: $"No property named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "property"));

        // Unlike fields, every mismatch is collected, so one Changed detail can list several
        // causes.
        var problems = new List<string>();
        if (prop.Type != d.PropertyType) problems.Add("type");
        if (prop.IsStatic != (d.Scope == Scope.Static)) problems.Add("staticness");
        // An accessor counts only when the entry needs it, so a property that gains a getter or
        // setter stays Ok.
        if (d.NeedsGetter && !prop.HasGetter) problems.Add("getter gone");
        if (d.NeedsSetter && !prop.HasSetter) problems.Add("setter gone");

        if (problems.Count == 0)
            return new EntryResult(d, EntryOutcome.Ok, found: prop.Describe, native: prop.Native);

        return new EntryResult(d, EntryOutcome.Changed, found: prop.Describe,
            detail: $"Property {d.DeclaringType}.{d.Name} changed: " + string.Join(", ", problems) + ".",
            candidates: new[] { prop.Describe });
    }

    // ---------------------------------------------------------------- named keys

    /// <summary>
    /// Only the code side of a named key is checked here: whether the landmark type still uses the key.
    /// The data side is checked in game, when a world loads or when the local player spawns.
    /// </summary>
    private static EntryResult CheckNamedKey(NamedKeyDependency d, IMetadataView view, CheckMode mode)
    {
        // Animator parameters are checked when the local player spawns; every other named key is
        // checked when a world loads.
        string where = d.Kind == DependencyKind.AnimatorParameter ? "when the local player spawns" : "when a world loads";

        // In Deferred mode no metadata is read at all.
        if (mode == CheckMode.Deferred)
            return new EntryResult(d, EntryOutcome.Deferred, detail: "Checked in game " + where + ".");

        // Without a landmark type there is no code side to look at, so the key can only be checked
        // in game.
        if (d.LandmarkType is null)
            return new EntryResult(d, EntryOutcome.UnverifiableOffline, detail: "Lives in game data; checked in game " + where + ".");

        if (!view.HasAssembly(d.LandmarkAssembly!))
            return new EntryResult(d, EntryOutcome.Missing, detail: $"Assembly '{d.LandmarkAssembly}' (landmark) is not present.");

        // Three answers are possible: true and false say whether the type uses the literal, and
        // null is treated here as a missing landmark type.
        bool? uses = view.TypeUsesString(d.LandmarkAssembly!, d.LandmarkType, d.Key);
        if (uses is null)
            return new EntryResult(d, EntryOutcome.Missing,
                detail: $"Landmark type '{d.LandmarkType}' is not in {d.LandmarkAssembly}.");

        return uses.Value
            ? new EntryResult(d, EntryOutcome.Ok, found: "\"" + d.Key + "\" referenced by " + d.LandmarkType,
                detail: "The game's code still uses the name; the data-side check runs in game " + where + ".")
            : new EntryResult(d, EntryOutcome.Missing,
                detail: $"{d.LandmarkType} no longer contains the string \"{d.Key}\": the name was probably renamed or dropped.");
    }
}
