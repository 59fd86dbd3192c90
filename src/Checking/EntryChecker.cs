/*
 * Turns one dependency entry into an EntryResult by looking it up in an IMetadataView. Check
 * dispatches on the entry's kind. The type, method, field and property checks all start with
 * FindType, which either returns a ready Missing result or returns null with the type view set;
 * only on null do they go on to compare the member. Named keys and behavioural assumptions are
 * decided mostly by the CheckMode, because their proof is not in the metadata. Each result carries
 * an outcome, the text of what was found, a detail message, an optional list of near matches and,
 * when found, the view's native object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volund.Registry;

namespace Volund.Checking
{
    /// <summary>Checks one dependency entry against the metadata view. No Unity types here.</summary>
    internal static class EntryChecker
    {
        /// <summary>
        /// No exception leaves this method. Any exception from a view or a check becomes an Error
        /// result for that entry, and an entry kind with no case here also gets Error rather than a
        /// default outcome.
        /// </summary>
        internal static EntryResult Check(Dependency entry, IMetadataView view, CheckMode mode)
        {
            try
            {
                switch (entry)
                {
                    // FindType returns null exactly when the type was found, so the ?? builds the
                    // Ok result from the out variable t, which is then non-null.
                    case TypeDependency d: return FindType(d, view, out var t) ?? new EntryResult(d, EntryOutcome.Ok, t.FullName, null, null, t.Native);
                    case MethodDependency d: return CheckMethod(d, view);
                    case FieldDependency d: return CheckField(d, view);
                    case PropertyDependency d: return CheckProperty(d, view);
                    case NamedKeyDependency d: return CheckNamedKey(d, view, mode);
                    // Assumptions are never checked against metadata. Offline they are reported as
                    // unverifiable, and in game as waiting for their named scenario.
                    case AssumptionDependency d:
                        return mode == CheckMode.Offline
                            ? new EntryResult(d, EntryOutcome.UnverifiableOffline, null,
                                $"Behavioural assumption; verified in game by scenario '{d.Scenario}'.", null, null)
                            : new EntryResult(d, EntryOutcome.AwaitingScenario, null,
                                $"Behavioural assumption; verified by scenario '{d.Scenario}', not at start-up.", null, null);
                    default:
                        return new EntryResult(entry, EntryOutcome.Error, null,
                            $"Unknown dependency kind {entry.GetType().Name}.", null, null);
                }
            }
            catch (Exception ex)
            {
                return new EntryResult(entry, EntryOutcome.Error, null, $"The check threw {ex.GetType().Name}: {ex.Message}", null, null);
            }
        }

        /// <summary>
        /// This is the shared first step of the type and member checks. It returns a Missing result
        /// when the assembly or type is absent, or null with type set when the type exists. Callers
        /// must test for null before using type, which stays null on every Missing path.
        /// </summary>
        private static EntryResult FindType(AssemblyTypeTarget d, IMetadataView view, out TypeView type)
        {
            type = null;
            if (!view.HasAssembly(d.Assembly))
                return new EntryResult(d, EntryOutcome.Missing, null, $"Assembly '{d.Assembly}' is not present.", null, null);

            type = view.FindType(d.Assembly, d.DeclaringType);
            if (type != null) return null;

            // Same simple name, different place: the commonest rearrangement, and worth saying so.
            var simple = d.DeclaringType;
            // Cuts the name after the last '.' or '+', so 'Game.Player+Inventory' becomes
            // 'Inventory'. A type moved to another namespace or parent can then still be
            // suggested.
            var dot = simple.LastIndexOfAny(new[] { '.', '+' });
            if (dot >= 0) simple = simple.Substring(dot + 1);

            var found = view.FindTypesBySimpleName(d.Assembly, simple);
            var detail = found.Count == 0
                ? $"Type '{d.DeclaringType}' is not in {d.Assembly}."
                : $"Type '{d.DeclaringType}' is not in {d.Assembly}. Types with that simple name exist: {string.Join(", ", found)}.";
            // Near matches are prefixed with 'type ' in the list; when there are none, the list is
            // empty rather than null.
            return new EntryResult(d, EntryOutcome.Missing, null, detail, found.Select(t => "type " + t).ToList(), null);
        }

        /// <summary>When a named member is gone, say what the type does have under that name.</summary>
        private static string OtherMemberHint(TypeView type, string name, string except)
        {
            // except names the member kind the caller already searched, so only the other two
            // kinds are tested. For example, a missing method 'Health' alongside a field 'Health'
            // yields ' A member with that name exists as a field.'; with no other kinds the result
            // is an empty string to append.
            var hits = new List<string>();
            if (except != "method" && type.Methods.Any(m => m.Name == name)) hits.Add("a method");
            if (except != "field" && type.Fields.Any(f => f.Name == name)) hits.Add("a field");
            if (except != "property" && type.Properties.Any(p => p.Name == name)) hits.Add("a property");
            return hits.Count == 0 ? "" : $" A member with that name exists as {string.Join(" and ", hits)}.";
        }

        private static EntryResult CheckMethod(MethodDependency d, IMetadataView view)
        {
            var missing = FindType(d, view, out var type);
            if (missing != null) return missing;

            // All overloads with the name are collected. An empty list means the name is gone
            // entirely; a non-empty list with no match means the signature changed.
            var candidates = type.Methods.Where(m => m.Name == d.Name).ToList();
            if (candidates.Count == 0)
                return new EntryResult(d, EntryOutcome.Missing, null,
                    $"No method named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "method"), null, null);

            var wantStatic = d.Scope == Scope.Static;
            // A match needs the same staticness, the same return-type spelling and a parameter
            // list equal element by element in order. The first such overload wins.
            var match = candidates.FirstOrDefault(m =>
                m.IsStatic == wantStatic && m.ReturnType == d.Returns && m.Parameters.SequenceEqual(d.Parameters));
            if (match != null)
                return new EntryResult(d, EntryOutcome.Ok, match.Signature, null, null, match.Native);

            // Every overload's signature is reported, joined by ' | ' in the found text and also
            // listed separately.
            var seen = candidates.Select(m => m.Signature).ToList();
            return new EntryResult(d, EntryOutcome.Changed, string.Join(" | ", seen),
                $"{d.DeclaringType}.{d.Name} exists but no overload matches the declared signature ({candidates.Count} found).", seen, null);
        }

        private static EntryResult CheckField(FieldDependency d, IMetadataView view)
        {
            var missing = FindType(d, view, out var type);
            if (missing != null) return missing;

            var field = type.Fields.FirstOrDefault(f => f.Name == d.Name);
            if (field == null)
                return new EntryResult(d, EntryOutcome.Missing, null,
                    $"No field named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "field"), null, null);

            // A fingerprinted constant must still be a literal (const) field. This is tested
            // before type and staticness, so a non-literal field gets this message even if its
            // type also changed.
            if (d.FingerprintConstant && !field.Literal)
                return new EntryResult(d, EntryOutcome.Changed, null, "Expected a literal field.", null, null);

            if (field.Type == d.FieldType && field.IsStatic == (d.Scope == Scope.Static))
                return new EntryResult(d, EntryOutcome.Ok, field.Describe, null, null, field.Native);

            // When both type and staticness differ, only 'type' is named in the message.
            var changed = field.Type != d.FieldType ? "type" : "staticness";
            return new EntryResult(d, EntryOutcome.Changed, field.Describe,
                $"Field {d.DeclaringType}.{d.Name} changed {changed}.", new[] { field.Describe }, null);
        }

        private static EntryResult CheckProperty(PropertyDependency d, IMetadataView view)
        {
            var missing = FindType(d, view, out var type);
            if (missing != null) return missing;

            var prop = type.Properties.FirstOrDefault(p => p.Name == d.Name);
            if (prop == null)
                return new EntryResult(d, EntryOutcome.Missing, null,
                    $"No property named '{d.Name}' is declared on {d.DeclaringType}." + OtherMemberHint(type, d.Name, "property"), null, null);

            // Unlike the field check, this gathers every problem. For example, a type change plus
            // a removed setter gives 'changed: type, setter gone.'. An accessor that exists but is
            // not needed is never a problem.
            var problems = new List<string>();
            if (prop.Type != d.PropertyType) problems.Add("type");
            if (prop.IsStatic != (d.Scope == Scope.Static)) problems.Add("staticness");
            if (d.NeedsGetter && !prop.HasGetter) problems.Add("getter gone");
            if (d.NeedsSetter && !prop.HasSetter) problems.Add("setter gone");

            if (problems.Count == 0)
                return new EntryResult(d, EntryOutcome.Ok, prop.Describe, null, null, prop.Native);
            return new EntryResult(d, EntryOutcome.Changed, prop.Describe,
                $"Property {d.DeclaringType}.{d.Name} changed: {string.Join(", ", problems)}.", new[] { prop.Describe }, null);
        }

        private static EntryResult CheckNamedKey(NamedKeyDependency d, IMetadataView view, CheckMode mode)
        {
            // Animator parameters are tied to the local player spawning and every other key to a
            // world loading; this wording is only used in messages.
            var timing = d.Kind == DependencyKind.AnimatorParameter ? "when the local player spawns" : "when a world loads";

            // In game the entry is marked Deferred without consulting the view at all.
            if (mode == CheckMode.Runtime)
                return new EntryResult(d, EntryOutcome.Deferred, null, $"Checked in game {timing}.", null, null);

            // Offline, a key can only be checked indirectly, through a landmark type whose code
            // should contain the key string; with no landmark the entry is unverifiable.
            if (d.LandmarkType == null)
                return new EntryResult(d, EntryOutcome.UnverifiableOffline, null,
                    $"Lives in game data; checked in game {timing}.", null, null);

            if (!view.HasAssembly(d.LandmarkAssembly))
                return new EntryResult(d, EntryOutcome.Missing, null, $"Assembly '{d.LandmarkAssembly}' (landmark) is not present.", null, null);

            // TypeUsesString is tri-state: null means the landmark type was not found, true that
            // the string is present, false that it is absent. The branches below map these to
            // Missing, Ok and Missing.
            var used = view.TypeUsesString(d.LandmarkAssembly, d.LandmarkType, d.Key);
            if (used is null)
                return new EntryResult(d, EntryOutcome.Missing, null, $"Landmark type '{d.LandmarkType}' is not in {d.LandmarkAssembly}.", null, null);
            // Ok here only shows that the code still mentions the name; the detail states that the
            // data-side check still runs in game.
            if (used == true)
                return new EntryResult(d, EntryOutcome.Ok, $"\"{d.Key}\" referenced by {d.LandmarkType}",
                    $"The game's code still uses the name; the data-side check runs in game {timing}.", null, null);
            return new EntryResult(d, EntryOutcome.Missing, null,
                $"{d.LandmarkType} no longer contains the string \"{d.Key}\": the name was probably renamed or dropped.", null, null);
        }
    }
}
