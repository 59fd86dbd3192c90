/*
 * Constants naming the plugin, its identifier and version, and a string prefix.
 */
namespace Volund;

internal static class PluginIdentity
{
    internal const string Guid = "fennetec.volund";
    internal const string PlaceholderPrefix = "placeholder.";
    internal const string Name = "Volund";
    internal const string Version = "0.7.4";
}
