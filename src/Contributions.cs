/*
 * Immutable value records for kill credit: a contact between a player's body and another object, a
 * credit tag naming a player, a source and a marker, one contributor's totals in a credit class,
 * and the kill report that bundles the victim's facts, the lethal hit and all contributions. Most
 * behaviour lives in CreditTag, whose equality treats a null marker as empty and whose Key and
 * Fits give an escaped text form of its source and check its lengths.
 */
using System;
using System.Collections.Generic;
using Volund.Control;

namespace Volund;

/// <summary>A player's body touching another object, with their relative speed.</summary>
public readonly struct PlayerBodyContact
{
    internal PlayerBodyContact(object player, object other, float speed)
        => (Player, Other, RelativeSpeed) = (player, other, speed);

    public object Player { get; }
    public object Other { get; }
    public float RelativeSpeed { get; }
}

/// <summary>
/// Identifies a player's credit from one source, with an optional marker.
/// </summary>
public readonly struct CreditTag : IEquatable<CreditTag>
{
    /// <summary>
    /// A null marker is stored as empty, so tags made with null and "" compare equal.
    /// </summary>
    public CreditTag(long playerId, Source source, string marker = null)
        => (PlayerId, Source, Marker) = (playerId, source, marker ?? string.Empty);

    public long PlayerId { get; }
    public Source Source { get; }
    public string Marker { get; }

    /// <summary>
    /// Escapes % before /, so the "/" joining guid and name stays unambiguous. Example: guid "a/b"
    /// and name "c%" give "a%2Fb/c%25".
    /// </summary>
    internal string Key => Source.PluginGuid.Replace("%", "%25").Replace("/", "%2F") + "/" + Source.Name.Replace("%", "%25").Replace("/", "%2F");
    /// <summary>
    /// Compares the marker ordinally with null read as empty, which covers default(CreditTag),
    /// whose Marker is null.
    /// </summary>
    public bool Equals(CreditTag other) => PlayerId == other.PlayerId && Source.Equals(other.Source) &&
        string.Equals(Marker ?? "", other.Marker ?? "", StringComparison.Ordinal);
    public override bool Equals(object value) => value is CreditTag other && Equals(other);
    /// <summary>
    /// Hashes the same fields as Equals, with the same null-to-empty rule, so equal tags hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PlayerId, Source, Marker ?? "");
    public static bool operator ==(CreditTag a, CreditTag b) => a.Equals(b);
    public static bool operator !=(CreditTag a, CreditTag b) => !a.Equals(b);
    /// <summary>
    /// Requires a valid source, a guid and a name each under 64 characters, and both the escaped
    /// key and the marker to pass CreditLedger.Fits with a limit of 64.
    /// </summary>
    internal bool Fits => Source.IsValid && Source.PluginGuid.Length < 64 && Source.Name.Length < 64 &&
        CreditLedger.Fits(Key, 64) && CreditLedger.Fits(Marker, 64);
}

/// <summary>
/// One actor's result in one credit class.
/// </summary>
public readonly struct Contribution
{
    /// <summary>
    /// Internal, so only the library builds contributions; summaryOnly defaults to false.
    /// </summary>
    internal Contribution(long player, Volund.Contracts.ObjectKey key, ContributionKind kind, string source, string marker,
        string skill, double first, double last, float damage, int count, bool summaryOnly = false)
        => (PlayerId, Contributor, Kind, SourceKey, Marker, Skill, FirstAt, LastAt, Damage, Count,
            SummaryOnly) = (player, key, kind, source, marker, skill, first, last, damage, count, summaryOnly);

    public long PlayerId { get; }
    public Volund.Contracts.ObjectKey Contributor { get; }
    public ContributionKind Kind { get; }
    public string SourceKey { get; }
    public string Marker { get; }
    public string Skill { get; }
    public double FirstAt { get; }
    public double LastAt { get; }
    public float Damage { get; }
    public int Count { get; }
    public bool SummaryOnly { get; }
}

/// <summary>
/// A recorded kill with its lethal hit and contributions.
/// </summary>
public sealed class KillReport
{
    /// <summary>
    /// An omitted facts tuple gives level 0, max health 0 and not tamed, and markerComplete
    /// defaults to true. Array.AsReadOnly wraps the contributions without copying, so the list
    /// follows the passed array.
    /// </summary>
    internal KillReport(Volund.Contracts.ObjectKey victim, int prefab, long player, double at,
        System.Numerics.Vector3 position, LethalHit lethal, Contribution[] contributions, bool markerComplete = true, PeerConnection reporter = default, (int Level, float MaxHealth, bool Tamed) facts = default)
        => (Victim, VictimPrefab, VictimPlayerId, VictimLevel, VictimMaxHealth, VictimTamed, At,
            Position, Lethal, LethalMarkerComplete, ReportingConnection, Contributions) =
            (victim, prefab, player, facts.Level, facts.MaxHealth, facts.Tamed, at, position, lethal,
                markerComplete, reporter, Array.AsReadOnly(contributions));

    /// <summary>The id of the <see cref="Lethal"/> hit.</summary>
    public Guid KillId => Lethal.HitId;

    public Volund.Contracts.ObjectKey Victim { get; }
    public int VictimPrefab { get; }
    public long VictimPlayerId { get; }
    /// <summary>The victim's level.</summary>
    public int VictimLevel { get; }
    /// <summary>The victim's maximum health.</summary>
    public float VictimMaxHealth { get; }
    /// <summary>Whether the victim was tamed when it died.</summary>
    public bool VictimTamed { get; }
    public double At { get; }
    public System.Numerics.Vector3 Position { get; }
    public LethalHit Lethal { get; }

    /// <summary>Whether the lethal hit's markers were fully known.</summary>
    public bool LethalMarkerComplete { get; }

    public PeerConnection ReportingConnection { get; }
    public IReadOnlyList<Contribution> Contributions { get; }
}
