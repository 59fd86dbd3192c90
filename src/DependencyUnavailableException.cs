/*
 * Carries the failing entry and builds its message from the entry's id, target and declaration
 * site; with a null entry those parts are left blank.
 */
namespace Volund;

using System;
using Volund.Registry;

/// <summary>
///   Thrown when a declared game dependency cannot be used.
/// </summary>
internal sealed class DependencyUnavailableException : Exception
{
    internal DependencyUnavailableException(Dependency entry, string reason)
        : base($"Game dependency '{entry?.Id}' ({entry?.Target}) is unavailable: {reason} Declared at {entry?.DeclaredAt}.")
    {
        this.Entry = entry;
    }

    internal Dependency Entry { get; }
}
