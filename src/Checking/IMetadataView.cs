/*
 * Read-only lookup of assemblies and types, declared in Volund.Checking; TypeUsesString gives a
 * nullable answer.
 */
using System.Collections.Generic;

namespace Volund.Checking;

/// <summary>
/// The read-only metadata surface the checker queries: membership and absence questions only.
/// </summary>
internal interface IMetadataView
{
    bool HasAssembly(string assembly);
    TypeView FindType(string assembly, string canonicalName);
    IReadOnlyList<string> FindTypesBySimpleName(string assembly, string simpleName);
    bool? TypeUsesString(string assembly, string canonicalType, string literal);
}
