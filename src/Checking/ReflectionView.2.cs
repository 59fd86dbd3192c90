/*
 * Reads host metadata through System.Reflection for the entry checks. ReflectionView indexes
 * assemblies by simple name when it is built, then describes a type only on first request and
 * caches the result under an "assembly|type" key, including the fact that it was not found.
 * Describe fills the plain TypeView, MethodView, FieldView and PropertyView records, and Format
 * writes every type as the canonical string that the checks compare with the catalogue's strings.
 * TypeUsesString always answers null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Volund.Registry;

namespace Volund.Checking;

/// <summary>
/// What one type declares: its methods, fields and properties, with the parts of each declaration that
/// the checks compare (parameters, staticness, types).
/// </summary>
internal sealed class TypeView
{
    internal string FullName = null!;
    internal List<MethodView> Methods = new();
    internal List<FieldView> Fields = new();
    internal List<PropertyView> Properties = new();
    /// <summary>
    /// Holds the reflected Type, which is passed into EntryResult.Native when the type check
    /// succeeds.
    /// </summary>
    internal object? Native;
}

internal sealed class MethodView
{
    internal string Name = null!;
    internal bool IsStatic;
    internal string ReturnType = null!;
    internal List<ParamSig> Parameters = new();
    internal object? Native;

    /// <summary>
    /// The signature is built by the same helper as the catalogue's, so text from both sides can be
    /// compared and shown side by side.
    /// </summary>
    internal string Signature => MethodDependency.Signature(IsStatic ? "static" : "instance", ReturnType, Name, Parameters);
}

internal sealed class FieldView
{
    internal string Name = null!;
    internal bool IsStatic;
    internal string Type = null!;
    internal object? Native;
    internal string Describe => (IsStatic ? "static " : "instance ") + Type + " " + Name;
}

internal sealed class PropertyView
{
    internal string Name = null!;
    internal bool IsStatic;
    internal string Type = null!;
    internal bool HasGetter, HasSetter;
    internal object? Native;
    internal string Describe => PropertyDependency.Describe(IsStatic ? "static" : "instance", Type, Name, HasGetter, HasSetter);
}

/// <summary>
/// Metadata read through <see cref="System.Reflection"/> from a set of assemblies.
/// </summary>
/// <remarks>
/// Types are described on first use, not at construction, and the description is remembered.
/// Assemblies themselves are a cheap name lookup and stay eager.
/// </remarks>
internal sealed class ReflectionView : IMetadataView
{
    /// <summary>
    /// DeclaredOnly leaves out inherited members, so a member that was moved to a base type appears
    /// as missing on the declaring type.
    /// </summary>
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                                   | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    private readonly Dictionary<string, Assembly> _assemblies = new(StringComparer.Ordinal);
    /// <summary>
    /// A null value records a type that was looked for and not found, so the lookup is not
    /// repeated.
    /// </summary>
    private readonly Dictionary<string, TypeView?> _types = new(StringComparer.Ordinal);

    internal ReflectionView(IEnumerable<Assembly> assemblies)
    {
        foreach (var a in assemblies)
        {
            string name;
            // Assemblies whose name cannot be read are skipped rather than failing the whole view.
            try { name = a.GetName().Name!; }
            catch { continue; }
            // When two assemblies share a simple name, the first one seen is kept.
            if (name is not null && !_assemblies.ContainsKey(name)) _assemblies[name] = a;
        }
    }

    /// <summary>
    /// In-game view: the already-loaded assemblies, plus the ones that type entries name but that are not
    /// loaded yet. An assembly that cannot be loaded is simply absent, which the caller reports like any
    /// other removed dependency.
    /// </summary>
    internal static ReflectionView OfCurrentDomain(IEnumerable<TypeDependency> typeEntries)
    {
        var view = new ReflectionView(AppDomain.CurrentDomain.GetAssemblies());
        // Only assembly names taken from type entries are loaded here; names already present in
        // the domain are not loaded again.
        foreach (var wanted in typeEntries.Select(t => t.Assembly).Distinct(StringComparer.Ordinal))
        {
            if (view.HasAssembly(wanted)) continue;
            // If loading fails with one of the listed exceptions, the assembly is left out; any
            // other exception propagates to the caller.
            try { view._assemblies[wanted] = Assembly.Load(new AssemblyName(wanted)); }
            catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException
                                           or TypeLoadException or System.Security.SecurityException) { }
        }
        return view;
    }

    internal Assembly? GetAssembly(string name) => _assemblies.TryGetValue(name, out var a) ? a : null;

    public bool HasAssembly(string assembly) => _assemblies.ContainsKey(assembly);

    public TypeView? FindType(string assembly, string canonicalName)
    {
        var key = assembly + "|" + canonicalName;
        if (_types.TryGetValue(key, out var cached)) return cached;

        // Several entries can ask for the same type, so the description is remembered, including its absence.
        var a = GetAssembly(assembly);
        // With throwOnError false, a missing type gives null, and that null is cached below.
        var type = a?.GetType(canonicalName, throwOnError: false);
        var view = type is null ? null : Describe(type);
        _types[key] = view;
        return view;
    }

    public IReadOnlyList<string> FindTypesBySimpleName(string assembly, string simpleName)
    {
        var a = GetAssembly(assembly);
        if (a is null) return Array.Empty<string>();
        // Names are compared after arity is stripped, so "List`1" matches "List"; the full
        // formatted names come back sorted.
        return LoadableTypes(a)
            .Where(t => TypeNames.StripArity(t.Name) == simpleName)
            .Select(Format)
            .OrderBy(x => x)
            .ToList();
    }

    // Reflection cannot see string literals in method bodies, so this view cannot answer.
    public bool? TypeUsesString(string assembly, string canonicalType, string literal) => null;

    private static IEnumerable<Type> LoadableTypes(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t is not null)!; }
        catch { return Array.Empty<Type>(); }
    }

    private static TypeView Describe(Type t)
    {
        var view = new TypeView { FullName = Format(t), Native = t };

        foreach (var m in t.GetMethods(All))
        {
            var mv = new MethodView
            {
                Name = m.Name,
                IsStatic = m.IsStatic,
                ReturnType = FormatReturn(m.ReturnType),
                Native = m
            };
            foreach (var p in m.GetParameters()) mv.Parameters.Add(Param(p));
            view.Methods.Add(mv);
        }

        foreach (var f in t.GetFields(All))
        {
            view.Fields.Add(new FieldView
            {
                Name = f.Name, IsStatic = f.IsStatic, Type = Format(f.FieldType), Native = f
            });
        }

        foreach (var p in t.GetProperties(All))
        {
            // Passing true includes non-public accessors, so a private setter still counts for
            // HasSetter.
            var get = p.GetGetMethod(true);
            var set = p.GetSetMethod(true);
            view.Properties.Add(new PropertyView
            {
                Name = p.Name,
                IsStatic = (get ?? set)?.IsStatic == true,
                Type = Format(p.PropertyType),
                HasGetter = get is not null, HasSetter = set is not null,
                Native = p
            });
        }

        return view;
    }

    private static ParamSig Param(ParameterInfo p)
    {
        var t = p.ParameterType;
        if (!t.IsByRef) return new ParamSig(Format(t), ParamMode.Value);
        // Out is tested before In; a by-ref parameter that is neither is Ref, and the element type
        // is formatted without the by-ref marker.
        var mode = p.IsOut ? ParamMode.Out : p.IsIn ? ParamMode.In : ParamMode.Ref;
        return new ParamSig(Format(t.GetElementType()!), mode);
    }

    private static string FormatReturn(Type t)
        => t.IsByRef ? "ref " + Format(t.GetElementType()!) : Format(t);

    internal static string Format(Type t)
    {
        if (t.IsByRef) return Format(t.GetElementType()!);
        // The brackets hold rank minus one commas: a two-dimensional array gets "[,]" after its
        // element type.
        if (t.IsArray) return Format(t.GetElementType()!) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        if (t.IsPointer) return Format(t.GetElementType()!) + "*";
        if (t.IsGenericParameter) return t.Name;
        // A closed generic type is written as its definition plus its formatted arguments; open
        // definitions fall through to the plain name below.
        if (t.IsGenericType && !t.IsGenericTypeDefinition)
            return TypeNames.Generic(Format(t.GetGenericTypeDefinition()), t.GetGenericArguments().Select(Format));

        string name = TypeNames.StripArity(t.Name);
        // Nested types are written as the formatted declaring type, then "+", then the nested
        // name, recursively.
        if (t.IsNested && t.DeclaringType is not null)
            return Format(t.DeclaringType) + "+" + name;
        // Alias is applied only to the final namespace-qualified name, and a type with no
        // namespace uses its bare name.
        return TypeNames.Alias(string.IsNullOrEmpty(t.Namespace) ? name : t.Namespace + "." + name);
    }
}
