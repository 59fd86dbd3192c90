/*
 * Gives mods their view of shared records. RecordSubject names either a player's record or the
 * world record, with player id zero as the world sentinel; RecordView is an immutable snapshot
 * holding its own copy of the bytes. RecordOptions holds one mod's record settings, and
 * LatchAnswer reports a latch with its remaining game-clock time clamped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Volund.Contracts;
using Volund.Control;
using Volund.Net;

namespace Volund;

/// <summary>
/// Which record a call names: a player's own record, or the world-owned record.
/// </summary>
public readonly struct RecordSubject : IEquatable<RecordSubject>
{
    /// <summary>
    /// Public code reaches this only through World, which is default and so has PlayerId 0, and
    /// Character, which refuses 0; From takes any id, including 0.
    /// </summary>
    private RecordSubject(long player) => PlayerId = player;

    /// <summary>The player this names, or zero for the world record.</summary>
    public long PlayerId { get; }

    /// <summary>True for the world-owned record.</summary>
    public bool IsWorld => PlayerId == 0;

    /// <summary>The world-owned record.</summary>
    public static RecordSubject World => default;

    /// <summary>A player's own record, identified by <paramref name="playerId"/>; <c>0</c>
    /// (the world sentinel) is refused so a handle value can never name both at once.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="playerId"/> is zero.</exception>
    public static RecordSubject Character(long playerId)
    {
        // Zero is the world sentinel, so Character(0) would be indistinguishable from World;
        // negative ids pass.
        if (playerId == 0) { throw new ArgumentOutOfRangeException(nameof(playerId)); }
        return new RecordSubject(playerId);
    }

    /// <summary>
    /// From(0) returns a subject equal to World, so internal ids map straight onto subjects without
    /// the zero check.
    /// </summary>
    internal static RecordSubject From(long id) => new RecordSubject(id);

    public bool Equals(RecordSubject other) => PlayerId == other.PlayerId;
    public override bool Equals(object value) =>
        value is RecordSubject other && Equals(other);
    public override int GetHashCode() => PlayerId.GetHashCode();
    public static bool operator ==(RecordSubject a, RecordSubject b) => a.Equals(b);
    public static bool operator !=(RecordSubject a, RecordSubject b) => !a.Equals(b);
}

/// <summary>
/// One record as seen by a mod: which subject it is about, its revision (zero when
/// nothing is stored), and a private copy of its bytes.
/// </summary>
public readonly struct RecordView
{
    internal RecordView(long player, long revision, byte[] bytes, long world, long session)
    {
        // Player 0 yields the world subject through From.
        Subject = RecordSubject.From(player);
        Revision = revision;
        // The clone is made once here, so later changes to the caller's array do not reach the
        // view; Bytes returns that same copy on every read, and a null bytes argument throws
        // NullReferenceException.
        Bytes = (byte[])bytes.Clone();
        WorldUid = world;
        Session = session;
    }

    /// <summary>Which record this is about.</summary>
    public RecordSubject Subject { get; }

    /// <summary>The record's revision; zero while nothing is stored.</summary>
    public long Revision { get; }

    /// <summary>True when a revision is stored.</summary>
    public bool Exists => Revision > 0;

    /// <summary>A private copy of the record's bytes.</summary>
    public byte[] Bytes { get; }

    /// <summary>The world this record's state belongs to.</summary>
    public long WorldUid { get; }

    /// <summary>The authority session for this view's <see cref="WorldUid"/>.</summary>
    public long Session { get; }
}

/// <summary>
/// How one mod opts into the library's records.
/// </summary>
public sealed class RecordOptions
{
    /// <summary>
    /// Whether peers that do not host this world may read this mod's world record.
    /// </summary>
    public bool WorldRecordPublic { get; set; }

    /// <summary>The largest record size in bytes.</summary>
    public int MaxBytes { get; set; } = 16384;

    /// <summary>Configuration keys whose values gate client operations.</summary>
    public IReadOnlyList<string> ClientLatchKeys { get; set; } =
        Array.Empty<string>();

    /// <summary>Configuration key prefixes whose values gate client operations.</summary>
    public IReadOnlyList<string> ClientLatchPrefixes { get; set; } =
        Array.Empty<string>();
}

/// <summary>
/// One latch observation, with the game-clock hold remaining.
/// </summary>
public readonly struct LatchAnswer
{
    /// <summary>
    /// Holder, remaining and expires default to zero, matching a latch with no holder and no hold.
    /// </summary>
    internal LatchAnswer(LatchState state, long holder = 0L,
        double remaining = 0d, double expires = 0d)
    {
        State = state;
        Holder = holder;
        // Expires is stored unclamped. RemainingAt uses it when positive: with Expires 150 and now
        // 120 it gives 30, and once now passes 150 it gives 0. Without an expiry it falls back to
        // RemainingSeconds.
        Expires = expires;
        // Clamping examples: 75 becomes 60 and 12.5 stays 12.5, while a negative, zero, infinite
        // or NaN value becomes 0, because NaN > 0 is false.
        RemainingSeconds = remaining > 0d && !double.IsInfinity(remaining)
            ? Math.Min(remaining, RecordScope.MaxClaimSeconds) : 0d;
    }

    /// <summary>The latch's current state.</summary>
    public LatchState State { get; }

    /// <summary>
    /// The holder's player id during <see cref="LatchState.Held"/>; zero otherwise. Never
    /// an authenticity identity.
    /// </summary>
    public long Holder { get; }

    /// <summary>
    /// Game-clock time remaining, clamped to [0, 60] seconds.
    /// </summary>
    public double RemainingSeconds { get; }

    /// <summary>
    /// The game-clock instant at which this hold lapses, so <see cref="RemainingAt"/> can
    /// recompute remaining time as game time advances.
    /// </summary>
    internal double Expires { get; }

    /// <summary>
    /// This observation's remaining time as of game time <paramref name="now"/>: with an
    /// expiry, recomputed against now; otherwise the observation's own remaining time.
    /// </summary>
    internal double RemainingAt(double now) =>
        Expires > 0 ? Math.Min(Math.Max(0, Expires - now), RecordScope.MaxClaimSeconds) : RemainingSeconds;
}
