/*
 * Defines the data the registry is built from: services and how strongly something needs them, the
 * links that say one service is built on another, parameter signatures for matching game methods,
 * and the dependency entry hierarchy. Entries carry their id, reason, needs and declaration site
 * from construction. Handle, IsWatchOnly and Resolved are set later by the catalog,
 * Declare.WatchOnly and the startup check. Assembly-backed entries canonicalise their type names
 * on construction so later comparisons see one spelling.
 */
namespace Volund.Registry;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

/// <summary>
///   A feature of Volund: a named group of declared needs.
/// </summary>
internal sealed class Service
{
    /// <summary>
    /// Service does not override equality, so two instances with the same id are different services
    /// to every Contains and equality check in the registry.
    /// </summary>
    internal Service(string id, string description)
    {
        this.Id = id;
        this.Description = description;
    }

    internal string Id { get; }

    internal string Description { get; }

    public override string ToString() => this.Id;
}

/// <summary>
///   How badly something is needed.
/// </summary>
internal enum NeedKind
{
    /// <summary>Without it the service is not offered.</summary>
    Required,

    /// <summary>Without it the dependent loses only part of what it does.</summary>
    Optional,
}

/// <summary>
///   One need: a service, and how badly it is needed.
/// </summary>
internal readonly struct Need
{
    /// <summary>
    /// The private constructor leaves Required and Optional as the ways to build a Need. A default
    /// Need still exists, with a null service and Required kind (the enum's zero value), and
    /// Validate reports it as an unknown service.
    /// </summary>
    private Need(Service service, NeedKind kind)
    {
        this.Service = service;
        this.Kind = kind;
    }

    internal Service Service { get; }

    internal NeedKind Kind { get; }

    internal static Need Required(Service service) => new(service, NeedKind.Required);

    internal static Need Optional(Service service) => new(service, NeedKind.Optional);
}

/// <summary>
///   What one capability is built on.  The dependent is broken while
///   the dependency is broken; the reverse is not implied.
/// </summary>
internal sealed class ServiceLink
{
    internal ServiceLink(Service dependent, Service dependency, NeedKind kind,
        string loses, string declaredAt)
    {
        this.Dependent = dependent;
        this.Dependency = dependency;
        this.Kind = kind;
        this.Loses = loses;
        this.DeclaredAt = declaredAt;
    }

    internal Service Dependent { get; }

    internal Service Dependency { get; }

    internal NeedKind Kind { get; }

    /// <summary>
    ///   What the dependent itself stops doing when this is broken.
    /// </summary>
    internal string Loses { get; }

    internal string DeclaredAt { get; }

    /// <summary>
    /// Requires and Uses fix the kind and stamp the caller's file and line through Declare.Where,
    /// the same format that entries use.
    /// </summary>
    internal static ServiceLink Requires(Service dependent, Service dependency,
        string loses, [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        new(dependent, dependency, NeedKind.Required, loses, Declare.Where(file, line));

    internal static ServiceLink Uses(Service dependent, Service dependency,
        string loses, [System.Runtime.CompilerServices.CallerFilePath] string file = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int line = 0) =>
        new(dependent, dependency, NeedKind.Optional, loses, Declare.Where(file, line));

    /// <summary>
    /// For example "owner-requests -&gt; peer-channel (required)".
    /// </summary>
    public override string ToString() =>
        $"{this.Dependent.Id} -> {this.Dependency.Id} ({this.Kind.ToString().ToLowerInvariant()})";
}

/// <summary>
///   A method or constructor parameter, including its Harmony/IL form.
/// </summary>
internal readonly struct ParamSig : IEquatable<ParamSig>
{
    /// <summary>
    /// The type is canonicalised here, so equality compares canonical spellings rather than how a
    /// declaration wrote them.
    /// </summary>
    internal ParamSig(string type, ParamMode mode)
    {
        this.Type = TypeNames.Canonicalize(type);
        this.Mode = mode;
    }

    internal string Type { get; }

    internal ParamMode Mode { get; }

    /// <summary>
    /// Trims, then strips one leading, case-sensitive "ref ", "out " or "in ". For example "  out
    /// int " becomes type int (canonicalised) with Mode Out, while "Ref int" is taken as a by-value
    /// type.
    /// </summary>
    internal static ParamSig Parse(string text)
    {
        text = text.Trim();
        if (text.StartsWith("ref ", StringComparison.Ordinal))
        {
            return new(text[4..], ParamMode.Ref);
        }

        if (text.StartsWith("out ", StringComparison.Ordinal))
        {
            return new(text[4..], ParamMode.Out);
        }

        if (text.StartsWith("in ", StringComparison.Ordinal))
        {
            return new(text[3..], ParamMode.In);
        }

        return new(text, ParamMode.Value);
    }

    public bool Equals(ParamSig other) =>
        this.Type == other.Type && this.Mode == other.Mode;

    public override bool Equals(object obj) =>
        obj is ParamSig other && this.Equals(other);

    /// <summary>
    /// A null type hashes like the empty string, which keeps the hash consistent with Equals.
    /// </summary>
    public override int GetHashCode() =>
        (this.Type ?? "").GetHashCode() * 31 + (int)this.Mode;

    /// <summary>
    /// Produces the same prefix form that Parse accepts, so a parsed value prints back as its
    /// canonical text.
    /// </summary>
    public override string ToString() =>
        this.Mode switch
        {
            ParamMode.Ref => "ref " + this.Type,
            ParamMode.Out => "out " + this.Type,
            ParamMode.In => "in " + this.Type,
            _ => this.Type,
        };
}

/// <summary>
///   One declared dependency: what my code needs to be true of the
///   game, why, by which services, and whether it is proven yet.
/// </summary>
internal abstract class Dependency
{
    /// <param name="kind">The kind.</param>
    /// <param name="id">Stable identifier, also the support.&lt;id&gt; marker.</param>
    /// <param name="why">One plain line.</param>
    /// <param name="needs">The services it serves, with how badly each needs it.</param>
    /// <param name="declaredAt">File:line of the declaration.</param>
    protected Dependency(DependencyKind kind, string id, string why, Need[] needs,
        string declaredAt)
    {
        this.Kind = kind;
        this.Id = id;
        this.Why = why;
        // A null needs array becomes empty, so Needs is never null, and Validate then reports the
        // entry as belonging to no service.
        this.Needs = needs ?? [];
        this.DeclaredAt = declaredAt;
    }

    internal DependencyKind Kind { get; }

    internal string Id { get; }

    internal string Why { get; }

    internal IReadOnlyList<Need> Needs { get; }

    internal string DeclaredAt { get; }

    /// <summary>
    ///   Marks an entry that is declared to be watched, not depended upon.
    /// </summary>
    internal bool IsWatchOnly { get; set; }

    /// <summary>The name this entry is declared under in its registry class.</summary>
    internal string Handle { get; set; }

    /// <summary>
    ///   The services one of whose required needs this is.
    /// </summary>
    internal IEnumerable<Service> RequiredBy =>
        this.Needs.Where(n => n.Kind == NeedKind.Required).Select(n => n.Service);

    /// <summary>
    /// Like RequiredBy, this is lazy: each enumeration filters Needs afresh and yields the services
    /// that lose only part of what they do without this entry.
    /// </summary>
    internal IEnumerable<Service> OptionalFor =>
        this.Needs.Where(n => n.Kind == NeedKind.Optional).Select(n => n.Service);

    /// <summary>
    ///   What the check found, filled in by the startup check.
    /// </summary>
    internal object Resolved { get; set; }

    /// <summary>Who it is for and what its target is, for the report.</summary>
    internal abstract string Target { get; }

    /// <summary>One line for the report: what is expected.</summary>
    internal abstract string Expected { get; }

    /// <summary>
    /// Entries print as their id, which Validate has made unique within a catalog.
    /// </summary>
    public override string ToString() => this.Id;
}

/// <summary>
///   Something that must exist in the game's assemblies: a type, a member,
///   or a constant.
/// </summary>
internal abstract class AssemblyTypeTarget : Dependency
{
    protected AssemblyTypeTarget(DependencyKind kind, string id, string why,
        Need[] needs, string declaredAt, string assembly, string type)
        : base(kind, id, why, needs, declaredAt)
    {
        this.Assembly = assembly;
        // The type name is canonicalised once here, so Target, Expected and validation all see the
        // same form.
        this.DeclaringType = TypeNames.Canonicalize(type);
    }

    /// <summary>The game assembly the type lives in.</summary>
    internal string Assembly { get; }

    /// <summary>My name for the type, canonicalised.</summary>
    internal string DeclaringType { get; }
}

/// <summary>
///   A type that must exist in a game assembly.
/// </summary>
internal sealed class TypeDependency : AssemblyTypeTarget
{
    internal TypeDependency(string id, string why, Need[] needs,
        string declaredAt, string assembly, string type)
        : base(DependencyKind.Type, id, why, needs, declaredAt, assembly, type)
    {
    }

    /// <summary>
    /// Reads as the assembly, a colon, then the canonical type name; Expected adds only the word
    /// type.
    /// </summary>
    internal override string Target => $"{this.Assembly}: {this.DeclaringType}";

    internal override string Expected => $"type {this.DeclaringType}";
}

/// <summary>
///   A named member of a game type: a method, field or property.
/// </summary>
internal abstract class MemberDependency : AssemblyTypeTarget
{
    /// <summary>
    /// Name and Scope are stored as given; Validate checks only that Name is non-empty.
    /// </summary>
    protected MemberDependency(DependencyKind kind, string id, string why, Need[] needs,
        string declaredAt, string assembly, string type, string name, Scope scope)
        : base(kind, id, why, needs, declaredAt, assembly, type)
    {
        this.Name = name;
        this.Scope = scope;
    }

    internal string Name { get; }

    internal Scope Scope { get; }

    /// <summary>
    /// Extends the type target with the member name, as in "Asm: Ns.Type.Member".
    /// </summary>
    internal override string Target => $"{this.Assembly}: {this.DeclaringType}.{this.Name}";

    /// <summary>
    /// Any scope other than Static reads as instance.
    /// </summary>
    protected string ScopeWord => this.Scope == Scope.Static ? "static" : "instance";
}
