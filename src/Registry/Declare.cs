/*
 * Provides one factory per kind of dependency, each forwarding its arguments to the entry
 * constructor together with a file:line location that Where builds from the compiler-supplied
 * caller path and line. The variants fix details the caller does not choose. Constant forces
 * static scope and the fingerprint flag, the two animator-parameter factories differ only in the
 * final creature flag, and Prefab and Environment pass no type or landmark. WatchOnly flags an
 * existing entry and returns it so it can be chained onto a factory call.
 */
namespace Volund.Registry;

using System;
using System.Runtime.CompilerServices;

/// <summary>
///   The one way to make a dependency entry.  The call site is included
///   automatically, so the file and line in a declaring class cannot
///   disagree with where they stand.
/// </summary>
internal static class Declare
{
    /// <summary>
    /// Callers pass only the leading arguments; file and line must be left to the compiler so that
    /// the location matches the call.
    /// </summary>
    internal static TypeDependency Type(string id, string why,
        string assembly, string type, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), assembly, type);

    internal static MethodDependency Method(string id, string why,
        string assembly, string type, string name, Scope scope, string returns,
        string[] parameters, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), assembly, type, name, scope, returns,
            parameters);

    internal static FieldDependency Field(string id, string why,
        string assembly, string type, string name, Scope scope, string fieldType,
        Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), assembly, type, name, scope, fieldType);

    /// <summary>
    /// Scope is always static, and FingerprintConstant is set through the initializer after
    /// construction.
    /// </summary>
    internal static FieldDependency Constant(string id, string why, string assembly,
        string type, string name, string fieldType, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), assembly, type, name, Scope.Static, fieldType)
        {
            FingerprintConstant = true,
        };

    internal static PropertyDependency Property(string id, string why,
        string assembly, string type, string name, Scope scope, string propertyType,
        bool get, bool set, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), assembly, type, name, scope, propertyType,
            get, set);

    internal static NamedKeyDependency AnimatorParameter(string id, string why,
        string name, AnimatorParameterType type, string landmarkAssembly,
        string landmarkType, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(DependencyKind.AnimatorParameter, id, why, needs, Where(file, line),
            name, type, landmarkAssembly, landmarkType, false);

    /// <summary>
    /// This is the same as AnimatorParameter except that the trailing flag is true.
    /// </summary>
    internal static NamedKeyDependency CreatureAnimatorParameter(string id, string why,
        string name, AnimatorParameterType type, string landmarkAssembly,
        string landmarkType, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(DependencyKind.AnimatorParameter, id, why, needs, Where(file, line),
            name, type, landmarkAssembly, landmarkType, true);

    internal static NamedKeyDependency Prefab(string id, string why, string name,
        Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(DependencyKind.Prefab, id, why, needs, Where(file, line), name,
            null, null, null, false);

    internal static NamedKeyDependency Environment(string id, string why, string name,
        Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(DependencyKind.Environment, id, why, needs, Where(file, line), name,
            null, null, null, false);

    internal static AssumptionDependency Assumption(string id, string why,
        string statement, string scenario, Dependency[] watch, Need[] needs,
        [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) =>
        new(id, why, needs, Where(file, line), statement, scenario, watch);

    /// <summary>
    ///   Marks a dependency that is kept to be watched rather than
    ///   relied on.
    /// </summary>
    internal static T WatchOnly<T>(this T entry) where T : Dependency
    {
        // Mutates the entry in place and returns the same object, so Declare.X(...).WatchOnly()
        // can stand as a field initializer.
        entry.IsWatchOnly = true;
        return entry;
    }

    /// <summary>
    /// Turns a compiler path into a repository-relative one: C:\work\src\Volund\Registry\Catalog.cs
    /// with 42 becomes "src/Volund/Registry/Catalog.cs:42". Markers are tried in list order, not by
    /// position, so "/tools/gen/src/x.cs" yields "src/x.cs". A path with no marker is kept whole,
    /// and a null file gives ":42".
    /// </summary>
    internal static string Where(string file, int line)
    {
        var path = (file ?? "").Replace('\\', '/');
        foreach (var marker in new[] { "/src/", "/tests/", "/tools/" })
        {
            var i = path.LastIndexOf(marker, StringComparison.Ordinal);
            if (i >= 0)
            {
                // Starting one past the slash keeps the marker word, such as "src/", without a
                // leading slash.
                path = path[(i + 1)..];
                break;
            }
        }

        return path + ":" + line;
    }
}
