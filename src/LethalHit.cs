/*
 * Holds one lethal hit read from a single pipe-separated string with five fields: a GUID, a kind,
 * an attacker id, a tool tier and a marker. TryRead builds it from text and returns a default
 * value when the text fails to parse.
 */
using System;
using System.Globalization;

namespace Volund
{
    public readonly struct LethalHit
    {
        public Guid HitId { get; }
        public string Kind { get; }
        public string AttackerId { get; }
        public short ToolTier { get; }
        public string Marker { get; }
        internal LethalHit(Guid id, string kind, string attacker, short tier, string marker)
        { HitId = id; Kind = kind; AttackerId = attacker; ToolTier = tier; Marker = marker; }
        internal static bool TryRead(string value, out LethalHit hit)
        {
            // Set first so every false return hands back a default hit, whose strings are null.
            hit = default;
            if (string.IsNullOrEmpty(value)) { return false; }
            // Limit to five fields so the marker may itself contain pipes.
            var parts = value.Split(new[] { '|' }, 5);
            // The GUID must be 32 hex digits with no hyphens, and the tier must be an
            // invariant-culture integer within short range. For example, a tier of 40000 rejects
            // the whole string.
            if (parts.Length != 5 || !Guid.TryParseExact(parts[0], "N", out Guid id) || !short.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out short tier)) { return false; }
            hit = new LethalHit(id, parts[1], parts[2], tier, parts[4]);
            return true;
        }
    }
}
