/*
 * Defines the fixed set of services and the links between them, then gathers every static
 * Dependency field from the declaration classes into a Catalog. Main builds that catalog once on
 * first access. Build reads the fields by reflection, names each entry after its class and field,
 * and hands the list to Validate. Validate collects every problem it finds across services, links
 * and entries and throws one exception listing them all. Service identity throughout is by
 * reference, so only the exact Service instances here count as known.
 */
namespace Volund.Registry;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Volund.Registry.Dependencies;

/// <summary>
///   The services and the two declaration stores they are built from.
/// </summary>
internal static class ServiceCatalog
{
    /// <summary>
    /// Ids are the names callers use: TestOutages.Inject accepts a service string only when it
    /// equals the Id of some member of All, and a service left out of All fails every link and need
    /// check in Validate.
    /// </summary>
    internal static readonly Service ServerRecords = new("server-records",
        "World-backed character progress and latches.");

    internal static readonly Service BodyHolds = new("body-holds",
        "Replicated timed body holds.");

    internal static readonly Service OwnerRequests = new("owner-requests",
        "Requests to a loaded body owner.");

    internal static readonly Service AdminListGuard = new("admin-list-guard",
        "Protect the server admin list.");

    internal static readonly Service PeerChannel = new("peer-channel",
        "Direct connection channels and admin checks.");

    internal static readonly Service Growth = new("growth",
        "Persistent credit on native maturity clocks.");

    internal static readonly Service DamageCredit = new("damage-credit",
        "Owner-side hit contributions and kill reports.");

    internal static readonly Service Health = new("health",
        "Damage, healing and lethal-hit attribution on the character owner.");

    internal static readonly Service SurfaceFootprints = new("surface-footprints",
        "Support and clearance for upright and oriented player volumes.");

    internal static readonly Service OrientedPresentation = new("oriented-presentation",
        "Lease-scoped visual orientation, replication and local camera pivot.");

    internal static readonly Service TraversalInput = new("traversal-input",
        "Lease-scoped traversal controls and action gates.");

    internal static readonly Service PlayerContacts = new("player-contacts",
        "Character collisions on the local player.");

    internal static readonly Service PlayerSpeed = new("player-speed",
        "Speed factors on the local player's native jog and sprint speed.");

    internal static readonly Service PlayerKnockback = new("player-knockback",
        "Knockback factors on the pushback the local player receives.");

    internal static readonly Service MeleeReach = new("melee-reach",
        "Reach factors on the local player's melee swings, per kind of weapon.");

    internal static readonly Service PlayerPose = new("player-pose",
        "The low-slide pose (crouched, not sneaking), the crouch-key claim and the native crouch latch of the local player.");

    internal static readonly Service Motion = new("motion",
        "Owned-player motion: replacing or adjusting the local player's walking and swimming movement.");

    internal static readonly Service LooseBodies = new("loose-bodies",
        "Experimental owned loose-body movement and path queries.");

    internal static readonly Service Bodies = new("bodies",
        "Experimental locomotion claims on owned dynamic creatures.");

    internal static readonly Service Wind = new("wind",
        "Additive wind: pushing the local player while vanilla walking or airborne movement runs.");

    internal static readonly Service TestInput = new("test-input",
        "Test input: replacing the local player's movement direction from an automated scenario.");

    internal static readonly Service Diagnostics = new("diagnostics",
        "Diagnostics: game version for reports and the in-game probes that check data-side dependencies.");

    internal static readonly Service Items = new("items",
        "Experimental owner-checked inventory edits.");

    internal static readonly Service EquipCompletion = new("equip-completion",
        "Native timed equip completion.");

    internal static readonly Service WorldClock = new("world-clock",
        "World time, schedule inputs and server sleep limits.");

    /// <summary>
    ///   The services, in their fixed order.
    /// </summary>
    internal static IReadOnlyList<Service> All { get; } =
    [
        Motion,
        Wind,
        TestInput,
        Diagnostics,
        Health,
        Items,
        Bodies,
        LooseBodies,
        EquipCompletion,
        PlayerContacts,
        PlayerSpeed,
        PlayerKnockback,
        MeleeReach,
        PlayerPose,
        SurfaceFootprints,
        OrientedPresentation,
        TraversalInput,
        Growth,
        PeerChannel,
        AdminListGuard,
        OwnerRequests,
        WorldClock,
        DamageCredit,
        ServerRecords,
        BodyHolds,
    ];

    /// <summary>
    ///   What one capability is built on. Edges from a dependent into
    ///   its dependency.
    /// </summary>
    /// <remarks>
    ///   The structure is explicit rather than derived from dependency
    ///   entries: features also share entries in a flat way that says
    ///   nothing about which capability rests on which.
    /// </remarks>
    internal static IReadOnlyList<ServiceLink> Links { get; } =
    [
        ServiceLink.Requires(OwnerRequests, PeerChannel,
            "requests and answers travel on the peer channel"),
        ServiceLink.Requires(ServerRecords, PeerChannel,
            "record reads, pushes and latches travel on the peer channel"),
        ServiceLink.Requires(BodyHolds, PeerChannel,
            "hold requests, renewals and releases travel on the peer channel"),
        ServiceLink.Uses(BodyHolds, Bodies,
            "holds on creatures are refused"),
        ServiceLink.Uses(BodyHolds, LooseBodies,
            "holds on dropped items are refused"),
        ServiceLink.Requires(DamageCredit, Health,
            "contributions are observed in health's damage path"),
        ServiceLink.Uses(DamageCredit, PeerChannel,
            "kill reports are not delivered"),
        ServiceLink.Uses(DamageCredit, OwnerRequests,
            "requested hits are unavailable"),
    ];
}

/// <summary>
///   The declared dependencies of this assembly, collected once from its
///   declaration classes and checked when the mod brings itself up.
/// </summary>
internal sealed class Catalog
{
    /// <summary>
    ///   Every class that declares dependencies.
    /// </summary>
    internal static readonly Type[] DeclarationClasses =
    [
        typeof(GrowthDependencies),
        typeof(NetDependencies),
        typeof(RecordDependencies),
        typeof(OwnerDependencies),
        typeof(MotionDependencies),
        typeof(HealthDependencies),
        typeof(BodyDependencies),
        typeof(LocationComponents),
        typeof(LooseDependencies),
        typeof(WindDependencies),
        typeof(TestInputDependencies),
        typeof(DiagnosticsDependencies),
        typeof(ItemDependencies),
        typeof(PlayerDependencies),
        typeof(SurfaceDependencies),
        typeof(PresentationDependencies),
        typeof(TraversalDependencies),
        typeof(ClockDependencies),
        typeof(CreditDependencies),
        typeof(HoldDependencies),
    ];

    /// <summary>
    /// Accepts lower-case letters and digits in runs joined by a single '.' or '-', so
    /// "equip-completion" or "net.peer" pass while "Equip", "a..b", "-a" and the empty string fail.
    /// </summary>
    private static readonly Regex s_idPattern = new(@"^[a-z0-9]+([.-][a-z0-9]+)*$");

    private static Catalog s_main;
    /// <summary>
    /// Built on first read; if validation throws, s_main stays null, so every later read rebuilds
    /// and throws again rather than caching a broken catalog.
    /// </summary>
    internal static Catalog Main => s_main ??= Build(ServiceCatalog.All, ServiceCatalog.Links,
        DeclarationClasses);

    private Catalog(IReadOnlyList<Service> services,
        IReadOnlyList<ServiceLink> links, IReadOnlyList<Dependency> entries)
    {
        this.Services = services;
        this.Links = links;
        this.Entries = entries;
    }

    internal IReadOnlyList<Service> Services { get; }

    internal IReadOnlyList<ServiceLink> Links { get; }

    internal IReadOnlyList<Dependency> Entries { get; }

    /// <summary>
    /// An ordinal id match that returns the first entry or null; validation has already made ids
    /// unique within a catalog.
    /// </summary>
    internal Dependency Find(string id) =>
        this.Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>
    ///   Builds a catalog from the declaration classes' static fields,
    ///   in metadata order, and checks it.  Fields that are not
    ///   dependencies are not my business and are left alone.
    /// </summary>
    internal static Catalog Build(IReadOnlyList<Service> services,
        params Type[] declarationClasses) =>
        Build(services, [], declarationClasses);

    /// <summary>
    /// A null field is rejected at once with its own exception, before Validate runs, since an
    /// entry with no object can be neither named nor checked.
    /// </summary>
    internal static Catalog Build(IReadOnlyList<Service> services,
        IReadOnlyList<ServiceLink> links, params Type[] declarationClasses)
    {
        var entries = new List<Dependency>();
        foreach (var type in declarationClasses)
        {
            // Takes static fields of any visibility whose declared type is Dependency or a
            // subclass, sorted by metadata token so entries follow the order their fields appear
            // in metadata.
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.Static)
                .Where(f => typeof(Dependency).IsAssignableFrom(f.FieldType))
                .OrderBy(f => f.MetadataToken);
            foreach (var field in fields)
            {
                if (field.GetValue(null) is not Dependency entry)
                {
                    throw new InvalidOperationException(
                        $"{type.Name}.{field.Name} is null.");
                }

                // Handle is written onto the shared entry object, so if two fields hold the same
                // object it is added twice, the later name wins, and Validate reports a duplicate
                // id.
                entry.Handle = $"{type.Name}.{field.Name}";
                entries.Add(entry);
            }
        }

        // Validation runs before the catalog object exists, so an invalid set never becomes a
        // Catalog.
        Validate(services, links, entries);
        return new Catalog(services, links, entries);
    }

    private static void Validate(IReadOnlyList<Service> services,
        IReadOnlyList<ServiceLink> links, List<Dependency> entries)
    {
        // Problems accumulate across all checks so that one failure lists every mistake at once.
        var problems = new List<string>();

        foreach (var link in links)
        {
            // Both ends are checked against the given service list by reference; a link into a
            // service left out of that list is reported as unknown.
            if (!services.Contains(link.Dependent) || !services.Contains(link.Dependency))
            {
                problems.Add($"link {link} ({link.DeclaredAt}): unknown service.");
            }

            // The cycle walk below would also catch a self link; this check gives it its own
            // message as well.
            if (ReferenceEquals(link.Dependent, link.Dependency))
            {
                problems.Add($"link {link} ({link.DeclaredAt}): a service cannot build on itself.");
            }

            // Loses is required for Requires and Uses links alike, since every link states what
            // the dependent stops doing.
            if (string.IsNullOrWhiteSpace(link.Loses))
            {
                problems.Add($"link {link} ({link.DeclaredAt}): missing what the dependent loses.");
            }
        }

        // One need per pair: the weaker of two claims must never be
        // the one that gets read.
        if (links.GroupBy(l => (l.Dependent, l.Dependency)).Any(g => g.Count() > 1))
        {
            // The grouping key leaves out the kind, so a Requires and a Uses on the same pair also
            // count as declared twice.
            problems.Add("a service link is declared twice.");
        }

        // For each start service, walks outward along its links and reports a cycle when any path
        // returns to the start. With A -> B and B -> A, the walk from A pops (A,0), pushes (B,1),
        // then finds B -> A and reports A; the walk from B then reports B, so a two-service cycle
        // gives two problems.
        foreach (var service in services)
        {
            var pending = new Stack<(Service at, int depth)>();
            pending.Push((service, 0));
            while (pending.Count > 0)
            {
                var (at, depth) = pending.Pop();
                foreach (var link in links.Where(l => l.Dependent == at))
                {
                    if (ReferenceEquals(link.Dependency, service))
                    {
                        problems.Add($"service {service.Id}: its links form a cycle.");
                        // Clearing the stack ends the while loop, whereas break alone leaves only
                        // the inner foreach, so each start service reports its cycle once.
                        pending.Clear();
                        break;
                    }

                    // The depth bound ends a walk that would otherwise go
                    // round a cycle that does not pass through the start.
                    if (depth < services.Count)
                    {
                        // A path through n services with no repeat is at most n - 1 links long, so
                        // stopping at depth n never cuts off a walk that could still reach the
                        // start.
                        pending.Push((link.Dependency, depth + 1));
                    }
                }
            }
        }

        // Only ids that match the pattern are checked for duplicates, so a malformed id is
        // reported once, not twice.
        var ids = new HashSet<string>();
        foreach (var entry in entries)
        {
            var where = $"{entry.Handle} ({entry.DeclaredAt})";
            // A null id is reported under the pattern message instead of being passed to IsMatch.
            if (entry.Id is null || !s_idPattern.IsMatch(entry.Id))
            {
                problems.Add($"{where}: id '{entry.Id}' must be lower case words joined by '.' or '-'.");
            }
            else if (!ids.Add(entry.Id))
            {
                problems.Add($"{where}: duplicate id '{entry.Id}'.");
            }

            if (string.IsNullOrWhiteSpace(entry.Why))
            {
                problems.Add($"{where}: missing 'why'.");
            }

            // Needs is never null here, because the Dependency constructor replaces a null array
            // with an empty one.
            if (entry.Needs.Count == 0)
            {
                problems.Add($"{where}: belongs to no service.");
            }

            foreach (var need in entry.Needs)
            {
                // Contains uses reference equality on Service, so a Service built outside the list
                // is unknown even when its id matches.
                if (!services.Contains(need.Service))
                {
                    problems.Add($"{where}: unknown service '{need.Service?.Id}'.");
                }
            }

            // Services are counted regardless of kind, so listing one service as both required and
            // optional is also a duplicate.
            if (entry.Needs.Select(n => n.Service).Distinct().Count() != entry.Needs.Count)
            {
                problems.Add($"{where}: a service is listed twice.");
            }

            if (entry is AssemblyTypeTarget typed)
            {
                if (string.IsNullOrEmpty(typed.Assembly) || string.IsNullOrEmpty(typed.DeclaringType))
                {
                    problems.Add($"{where}: assembly and type are required.");
                }
            }

            // This applies to methods, fields and properties alike through their shared base.
            if (entry is MemberDependency member && string.IsNullOrEmpty(member.Name))
            {
                problems.Add($"{where}: member name is required.");
            }

            if (entry is AssumptionDependency assumption)
            {
                if (string.IsNullOrWhiteSpace(assumption.Scenario))
                {
                    problems.Add($"{where}: an assumption must name the scenario that verifies it.");
                }

                foreach (var watched in assumption.Watch)
                {
                    // A watched entry must be one of the objects collected here; a null slot or an
                    // entry from another catalog is reported.
                    if (watched is null || !entries.Contains(watched))
                    {
                        problems.Add($"{where}: watches an entry that is not in the registry.");
                    }
                }
            }
        }

        // Throws once, with every problem on its own indented line.
        if (problems.Count > 0)
        {
            throw new InvalidOperationException(
                "Invalid dependency registry:\n  " + string.Join("\n  ", problems));
        }
    }
}
