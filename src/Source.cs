/*
 * Defines a source key made of a non-empty plugin GUID and a local name, plus a priority used for
 * ranking. SameKey compares only the two strings, while Equals and GetHashCode also include
 * priority.
 */
using System;

namespace Volund
{
    // Identifies a registering plugin and a local name; priority orders sources before their identity.
    public readonly struct Source : IEquatable<Source>
    {
        public Source(string pluginGuid, string name, int priority = 0)
        {
            if (string.IsNullOrEmpty(pluginGuid)) { throw new ArgumentException("A source needs the registering plugin's GUID.", nameof(pluginGuid)); }
            if (string.IsNullOrEmpty(name)) { throw new ArgumentException("A source needs a local name.", nameof(name)); }
            PluginGuid = pluginGuid;
            Name = name;
            Priority = priority;
        }
        public string PluginGuid { get; }
        public string Name { get; }
        public int Priority { get; }
        /// <summary>
        /// False only for default(Source), since the constructor rejects null or empty strings.
        /// </summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(PluginGuid) && !string.IsNullOrEmpty(Name); } }
        // Returns negative when a is stronger. Higher priority wins; ties are a total ordinal order, never last-call order.
        public static int CompareRank(Source a, Source b)
        {
            // A matching key ranks 0 even when the priorities differ.
            if (a.SameKey(b)) { return 0; }
            if (a.Priority != b.Priority) { return a.Priority > b.Priority ? -1 : 1; }
            int plugin = string.CompareOrdinal(a.PluginGuid, b.PluginGuid);
            // When priorities tie, plugin GUIDs decide, and names decide only when the GUIDs
            // match. Ordinal comparison keeps this order independent of culture.
            return 0 != plugin ? plugin : string.CompareOrdinal(a.Name, b.Name);
        }
        public bool SameKey(Source other)
        { return string.Equals(PluginGuid, other.PluginGuid, StringComparison.Ordinal) && string.Equals(Name, other.Name, StringComparison.Ordinal); }
        public bool Equals(Source other) { return SameKey(other) && Priority == other.Priority; }
        public override bool Equals(object obj) { return obj is Source other && Equals(other); }
        public override int GetHashCode()
        { unchecked { return (PluginGuid?.GetHashCode() ?? 0) * 397 ^ (Name?.GetHashCode() ?? 0) ^ Priority; } }
        public override string ToString() { return $"{PluginGuid}/{Name} (priority {Priority})"; }
    }
}
