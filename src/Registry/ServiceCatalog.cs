/*
 * Lists the plugin's services and builds, once, the registry of native dependencies they rely
 * upon. Catalog.Main builds lazily from ServiceCatalog.All and the declaration classes. It reads
 * each class's static Dependency fields, names each one after its type and field, then validates
 * the whole set before returning. Validation gathers every problem and throws a single exception
 * listing them all, so a bad declaration fails on the first access to Main rather than at some
 * later lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Volund.Registry;

internal static class ServiceCatalog
{
    internal static readonly Service Growth = new(
        "growth", "Persistent credit on native maturity clocks.");
    internal static readonly Service Health = new(
        "health",
        "Damage, healing and lethal-hit attribution on the character owner.");
    internal static readonly Service SurfaceFootprints = new(
        "surface-footprints",
        "Support and clearance for upright and oriented player volumes.");
    internal static readonly Service OrientedPresentation = new(
        "oriented-presentation",
        "Lease-scoped visual orientation, replication and local camera pivot.");
    internal static readonly Service TraversalInput = new(
        "traversal-input",
        "Lease-scoped traversal controls and action gates.");
    internal static readonly Service PlayerContacts = new(
        "player-contacts", "Character collisions on the local player.");
    internal static readonly Service PlayerSpeed = new(
        "player-speed", "Speed factors on the local player's native jog and sprint speed.");
    internal static readonly Service PlayerPose = new(
        "player-pose",
        "The low-slide pose (crouched, not sneaking), the crouch-key claim and the "
        + "native crouch latch of the local player.");
    internal static readonly Service Motion = new(
        "motion",
        "Owned-player motion: replacing or adjusting the local player's walking and "
        + "swimming movement.");
    internal static readonly Service LooseBodies = new(
        "loose-bodies",
        "Experimental owned loose-body movement and path queries.");
    internal static readonly Service Bodies = new(
        "bodies",
        "Experimental locomotion claims on owned dynamic creatures.");
    internal static readonly Service Wind = new(
        "wind",
        "Additive wind: pushing the local player while vanilla walking or airborne "
        + "movement runs.");
    internal static readonly Service TestInput = new(
        "test-input",
        "Test input: replacing the local player's movement direction from an "
        + "automated scenario.");
    internal static readonly Service Diagnostics = new(
        "diagnostics",
        "Diagnostics: game version for reports and the in-game probes that check "
        + "data-side dependencies.");
    internal static readonly Service Items = new(
        "items", "Experimental owner-checked inventory edits.");
    internal static readonly Service EquipCompletion = new(
        "equip-completion", "Native timed equip completion.");
    /// <summary>
    /// Validate checks each dependency's services against this list, so a service declared above
    /// but left out here makes its dependencies fail as unknown.
    /// </summary>
    internal static IReadOnlyList<Service> All { get; } =
    [
        Motion, Wind, TestInput, Diagnostics, Health, Items, Bodies, LooseBodies,
        EquipCompletion, PlayerContacts, PlayerSpeed, PlayerPose,
        SurfaceFootprints, OrientedPresentation, TraversalInput, Growth];
}
/// <summary>
/// The reviewed inventory of undocumented native contracts the plugin relies upon.
/// </summary>
/// <remarks>
/// Each dependency is declared as a static field of one of the declaration classes; the
/// fields are collected by reflection, named <c>Type.FieldName</c> and validated when the
/// catalog is built.
/// </remarks>
internal sealed class Catalog
{
    /// <summary>
    /// This order, together with field order within each class, sets the order of Entries and of
    /// any validation messages.
    /// </summary>
    internal static readonly Type[] DeclarationClasses =
    [
        typeof(Dependencies.GrowthDependencies),
        typeof(Dependencies.MotionDependencies),
        typeof(Dependencies.HealthDependencies),
        typeof(Dependencies.BodyDependencies),
        typeof(Dependencies.LocationComponents),
        typeof(Dependencies.LooseDependencies),
        typeof(Dependencies.WindDependencies),
        typeof(Dependencies.TestInputDependencies),
        typeof(Dependencies.DiagnosticsDependencies),
        typeof(Dependencies.ItemDependencies),
        typeof(Dependencies.PlayerDependencies),
        typeof(Dependencies.SurfaceDependencies),
        typeof(Dependencies.PresentationDependencies),
        typeof(Dependencies.TraversalDependencies),
    ];
    private static Catalog? s_main;
    /// <summary>
    /// Main is assigned only after Build returns, so if validation throws, s_main stays null and
    /// the next access rebuilds and throws again.
    /// </summary>
    internal static Catalog Main => s_main ??= Build(ServiceCatalog.All, DeclarationClasses);
    private Catalog(
        IReadOnlyList<Service> services,
        IReadOnlyList<Dependency> entries)
    {
        Services = services;
        Entries = entries;
    }
    internal IReadOnlyList<Service> Services { get; }
    internal IReadOnlyList<Dependency> Entries { get; }
    /// <summary>
    /// For example "motion.contact-matrix" matches, while "Motion", "a..b" or a trailing "-" do
    /// not.
    /// </summary>
    private static readonly Regex s_idPattern =
        new("^[a-z0-9]+([.-][a-z0-9]+)*$");
    /// <summary>
    /// Linear scan over every entry; returns null when no id matches.
    /// </summary>
    internal Dependency? Find(string id) => Entries.FirstOrDefault(e => e.Id == id);
    internal static Catalog Build(
        IReadOnlyList<Service> services, params Type[] declarationClasses)
    {
        var entries = new List<Dependency>();
        foreach (Type type in declarationClasses)
        {
            // Fields typed as Dependency or any subclass, public or not, are sorted by metadata
            // token, because GetFields returns them in no guaranteed order.
            FieldInfo[] fields = type
                .GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => typeof(Dependency).IsAssignableFrom(f.FieldType))
                .OrderBy(f => f.MetadataToken)
                .ToArray();
            foreach (FieldInfo field in fields)
            {
                // A null field stops the build at once, before Validate runs.
                if (field.GetValue(null) is not Dependency entry)
                    throw new InvalidOperationException(
                        $"{type.Name}.{field.Name} is null.");
                // If one Dependency object sits in two fields, Handle keeps the later name and the
                // object is added twice, which Validate then reports as a duplicate id.
                entry.Handle = $"{type.Name}.{field.Name}";
                entries.Add(entry);
            }
        }
        Validate(services, entries);
        return new(services, entries);
    }
    private static void Validate(
        IReadOnlyList<Service> services, List<Dependency> entries)
    {
        var errors = new List<string>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (Dependency entry in entries)
        {
            string where = $"{entry.Handle} ({entry.DeclaredAt})";
            // The duplicate check runs only for well-formed ids, so a malformed id is reported
            // once and never enters the set.
            if (entry.Id is null || !s_idPattern.IsMatch(entry.Id))
                errors.Add($"{where}: id '{entry.Id}' must be lower case words joined " +
                    "by '.' or '-'.");
            else if (!ids.Add(entry.Id))
                errors.Add($"{where}: duplicate id '{entry.Id}'.");
            if (string.IsNullOrWhiteSpace(entry.Why)) errors.Add($"{where}: missing 'why'.");
            if (entry.Needs.Count == 0) errors.Add($"{where}: belongs to no service.");
            foreach (Need need in entry.Needs)
                if (!services.Contains(need.Service))
                    errors.Add($"{where}: unknown service '{need.Service?.Id}'.");
            // Needs [Motion, Wind, Motion] gives 2 distinct services against a count of 3, so the
            // entry is rejected.
            if (entry.Needs.Select(n => n.Service).Distinct().Count() != entry.Needs.Count)
                errors.Add($"{where}: a service is listed twice.");
            // Every entry of this kind needs both an assembly and a declaring type name.
            if (entry is AssemblyTypeTarget type
                && (string.IsNullOrEmpty(type.Assembly)
                    || string.IsNullOrEmpty(type.DeclaringType)))
                errors.Add($"{where}: assembly and type are required.");
            if (entry is MemberDependency member && string.IsNullOrEmpty(member.Name))
                errors.Add($"{where}: member name is required.");
            // Each assumption must name the scenario that checks it, and may watch only entries
            // collected in this same build.
            if (entry is AssumptionDependency assumption)
            {
                if (string.IsNullOrWhiteSpace(assumption.Scenario))
                    errors.Add($"{where}: an assumption must name the scenario that "
                        + "verifies it.");
                foreach (Dependency watched in assumption.Watch)
                    if (watched is null || !entries.Contains(watched))
                        errors.Add($"{where}: watches an entry that is not in the "
                            + "registry.");
            }
        }
        // All messages are joined into one exception, one indented line each, so every fault shows
        // up in a single failed build.
        if (errors.Count > 0)
            throw new InvalidOperationException(
                "Invalid dependency registry:\n  " + string.Join("\n  ", errors));
    }
}
