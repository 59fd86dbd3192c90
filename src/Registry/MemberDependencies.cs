/*
 * The concrete dependency entries that Declare builds besides TypeDependency: game methods, fields
 * and properties (member entries whose type names are canonicalised so they compare equal to what
 * ReflectionView reads), named keys that live in game data (animator parameters, prefabs,
 * environments), and behavioural assumptions verified by an in-game scenario. Expected is spelled
 * like the "found" text of the matching check, so a report line shows the two side by side.
 */
namespace Volund.Registry;

using System.Collections.Generic;
using System.Linq;

/// <summary>
///   A method or constructor (named ".ctor", returning void) of a game type.
/// </summary>
internal sealed class MethodDependency : MemberDependency
{
    internal MethodDependency(string id, string why, Need[] needs, string declaredAt,
        string assembly, string type, string name, Scope scope, string returns,
        string[] parameters)
        : base(DependencyKind.Method, id, why, needs, declaredAt, assembly, type, name, scope)
    {
        this.Returns = CanonicalReturn(returns);
        this.Parameters = (parameters ?? []).Select(ParamSig.Parse).ToArray();
    }

    /// <summary>The canonical return type; a by-ref return reads "ref T", as ReflectionView writes it.</summary>
    internal string Returns { get; }

    internal IReadOnlyList<ParamSig> Parameters { get; }

    internal override string Expected =>
        Signature(this.ScopeWord, this.Returns, this.Name, this.Parameters);

    /// <summary>
    /// For example "static void Apply(int, ref float)". MethodView.Signature uses the same form,
    /// so the expected and found texts line up.
    /// </summary>
    internal static string Signature(string scopeWord, string returnType, string name,
        IEnumerable<ParamSig> ps) =>
        $"{scopeWord} {returnType} {name}({string.Join(", ", ps)})";

    private static string CanonicalReturn(string returns)
    {
        var text = (returns ?? "").Trim();
        return text.StartsWith("ref ", System.StringComparison.Ordinal)
            ? "ref " + TypeNames.Canonicalize(text[4..])
            : TypeNames.Canonicalize(text);
    }
}

/// <summary>
///   A field of a game type, or with FingerprintConstant a const whose presence is checked.
/// </summary>
internal sealed class FieldDependency : MemberDependency
{
    internal FieldDependency(string id, string why, Need[] needs, string declaredAt,
        string assembly, string type, string name, Scope scope, string fieldType)
        : base(DependencyKind.Field, id, why, needs, declaredAt, assembly, type, name, scope)
    {
        this.FieldType = TypeNames.Canonicalize(fieldType);
    }

    internal string FieldType { get; }

    /// <summary>Set by Declare.Constant: the field must be a literal (const).</summary>
    internal bool FingerprintConstant { get; set; }

    /// <summary>Same form as FieldView.Describe, for example "static float m_speed".</summary>
    internal override string Expected =>
        $"{this.ScopeWord} {this.FieldType} {this.Name}" + (this.FingerprintConstant ? " (const)" : "");
}

/// <summary>
///   A property of a game type, with the accessors the code needs.
/// </summary>
internal sealed class PropertyDependency : MemberDependency
{
    internal PropertyDependency(string id, string why, Need[] needs, string declaredAt,
        string assembly, string type, string name, Scope scope, string propertyType,
        bool get, bool set)
        : base(DependencyKind.Property, id, why, needs, declaredAt, assembly, type, name, scope)
    {
        this.PropertyType = TypeNames.Canonicalize(propertyType);
        this.NeedsGetter = get;
        this.NeedsSetter = set;
    }

    internal string PropertyType { get; }

    internal bool NeedsGetter { get; }

    internal bool NeedsSetter { get; }

    internal override string Expected =>
        Describe(this.ScopeWord, this.PropertyType, this.Name, this.NeedsGetter, this.NeedsSetter);

    /// <summary>
    /// For example "instance bool IsCrouching { get; set; }"; PropertyView.Describe uses it too.
    /// </summary>
    internal static string Describe(string scopeWord, string type, string name, bool hasGetter,
        bool hasSetter) =>
        $"{scopeWord} {type} {name} {{ {(hasGetter ? "get; " : "")}{(hasSetter ? "set; " : "")}}}";
}

/// <summary>
///   A name that lives in game data rather than code: an animator parameter, a prefab or an
///   environment. Offline it can only be traced through a landmark type whose code uses the name.
/// </summary>
internal sealed class NamedKeyDependency : Dependency
{
    internal NamedKeyDependency(DependencyKind kind, string id, string why, Need[] needs,
        string declaredAt, string key, AnimatorParameterType? type, string landmarkAssembly,
        string landmarkType, bool creatureOnly)
        : base(kind, id, why, needs, declaredAt)
    {
        this.Key = key;
        this.AnimatorType = type;
        this.LandmarkAssembly = landmarkAssembly;
        this.LandmarkType = landmarkType == null ? null : TypeNames.Canonicalize(landmarkType);
        this.CreatureOnly = creatureOnly;
    }

    internal string Key { get; }

    /// <summary>The parameter's type for animator parameters; null for prefabs and environments.</summary>
    internal AnimatorParameterType? AnimatorType { get; }

    internal string LandmarkAssembly { get; }

    internal string LandmarkType { get; }

    /// <summary>Only creature controllers carry the parameter; its absence on a player is fine.</summary>
    internal bool CreatureOnly { get; }

    /// <summary>For example 'animator parameter "crouching"' or 'prefab "Wood"'.</summary>
    internal override string Target =>
        this.Kind switch
        {
            DependencyKind.AnimatorParameter =>
                $"animator parameter \"{this.Key}\"" + (this.CreatureOnly ? " (creature only)" : ""),
            DependencyKind.Prefab => $"prefab \"{this.Key}\"",
            DependencyKind.Environment => $"environment \"{this.Key}\"",
            _ => $"{this.Kind.ToString().ToLowerInvariant()} \"{this.Key}\"",
        };

    /// <summary>Spelled like the probes' Ok found text: 'bool parameter "crouching"' or '"Wood" exists'.</summary>
    internal override string Expected =>
        this.Kind == DependencyKind.AnimatorParameter && this.AnimatorType is { } t
            ? $"{t.ToString().ToLowerInvariant()} parameter \"{this.Key}\""
            : $"\"{this.Key}\" exists";
}

/// <summary>
///   A statement about the game's behaviour that metadata cannot prove, verified by re-running a
///   named scenario whenever an entry it watches fails or changes.
/// </summary>
internal sealed class AssumptionDependency : Dependency
{
    internal AssumptionDependency(string id, string why, Need[] needs, string declaredAt,
        string statement, string scenario, Dependency[] watch)
        : base(DependencyKind.Assumption, id, why, needs, declaredAt)
    {
        this.Statement = statement;
        this.Scenario = scenario;
        this.Watch = watch ?? [];
    }

    internal string Statement { get; }

    internal string Scenario { get; }

    /// <summary>The entries whose failure or body change calls for the scenario to be re-run.</summary>
    internal IReadOnlyList<Dependency> Watch { get; }

    internal override string Target => $"behaviour (scenario {this.Scenario})";

    internal override string Expected => this.Statement;
}
