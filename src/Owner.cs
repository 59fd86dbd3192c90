/*
 * Defines the objects that pass through owner requests. A requester holds an OwnerRequestTicket
 * while waiting; the owner's channel handler sees an OwnerRequest and answers with an
 * OwnerVerdict; outcomes take the form of OwnerAnswer values, which the ticket's Answered and
 * Ended callbacks accept. CreditRequest pairs a request with a hit object and a credit tag, and
 * HoldObservation is an immutable snapshot of a game-clock hold. The correlation token, router,
 * return connection and session live in internal fields, so mods can read a request or ticket but
 * cannot change its routing.
 */
using System;
using System.Runtime.CompilerServices;
using Volund.Contracts;
using Volund.Control;
using Volund.Net;

namespace Volund;

/// <summary>
/// An owner request paired with the hit it concerns and its credit tag.
/// </summary>
public sealed class CreditRequest
{
    /// <summary>
    /// Values are stored as given; nothing here checks them for null.
    /// </summary>
    internal CreditRequest(OwnerRequest request, object hit, CreditTag credit)
    {
        Request = request;
        Hit = hit;
        Credit = credit;
    }

    public OwnerRequest Request { get; }
    public object Hit { get; }
    public CreditTag Credit { get; }
}

/// <summary>A game-clock hold, expressed on the game's own clock.</summary>
public readonly struct HoldObservation : IEquatable<HoldObservation>
{
    /// <summary>
    /// Start and Deadline are on the game clock, so their difference is the hold's length in game
    /// seconds: Start 100 and Deadline 130 give a 30-second hold.
    /// </summary>
    internal HoldObservation(ObjectKey target, Guid id, long player,
        double start, double deadline, long revision)
    {
        Target = target;
        HoldId = id;
        PayerPlayerId = player;
        Start = start;
        Deadline = deadline;
        Revision = revision;
    }

    /// <summary>The held record.</summary>
    public ObjectKey Target { get; }

    /// <summary>The hold payer's own opaque handle.</summary>
    public Guid HoldId { get; }

    /// <summary>The payer's player id.</summary>
    public long PayerPlayerId { get; }

    /// <summary>Game time at which the hold was accepted.</summary>
    public double Start { get; }

    /// <summary>Game time at which the hold lapses.</summary>
    public double Deadline { get; }

    /// <summary>The revision at the time this answer was returned.</summary>
    public long Revision { get; }

    /// <summary>Value equality over target, handle, payer, times, and revision.</summary>
    public bool Equals(HoldObservation other) =>
        Target == other.Target && HoldId == other.HoldId &&
        PayerPlayerId == other.PayerPlayerId && Start.Equals(other.Start) &&
        Deadline.Equals(other.Deadline) && Revision == other.Revision;
    /// <summary>
    /// Equals compares Start and Deadline with double.Equals rather than ==, so two NaN times count
    /// as equal, and GetHashCode combines the same six members, keeping hashes consistent with that
    /// equality.
    /// </summary>
    public override bool Equals(object value) => value is HoldObservation o && Equals(o);
    public override int GetHashCode() =>
        HashCode.Combine(Target, HoldId, PayerPlayerId, Start, Deadline, Revision);
    public static bool operator ==(HoldObservation a, HoldObservation b) => a.Equals(b);
    public static bool operator !=(HoldObservation a, HoldObservation b) => !a.Equals(b);
}

/// <summary>
/// What a canonical owner decided about one request: an answered reply, or an ending
/// carrying an optional reason.
/// </summary>
public readonly struct OwnerAnswer
{
    /// <summary>
    /// Reason defaults to empty and a null reply becomes Array.Empty, so a constructed answer never
    /// exposes a null Reply; default(OwnerAnswer) skips this constructor and still has a null Reply
    /// and Reason.
    /// </summary>
    internal OwnerAnswer(Guid id, OwnerAnswerKind kind, long seen = 0, string reason = "",
        byte[] reply = null, PeerConnection connection = default)
    {
        RequestId = id;
        Kind = kind;
        OwnerSeen = seen;
        Reason = reason;
        Reply = reply ?? Array.Empty<byte>();
        Connection = connection;
    }

    public Guid RequestId { get; }
    public OwnerAnswerKind Kind { get; }

    public long OwnerSeen { get; }

    /// <summary>The connection this answer is attributed to, or default when none.</summary>
    public PeerConnection Connection { get; }

    /// <summary>
    /// Returns a copy with every member kept except Connection, which is replaced; the original
    /// answer is left unchanged.
    /// </summary>
    internal OwnerAnswer From(PeerConnection connection) =>
        new OwnerAnswer(RequestId, Kind, OwnerSeen, Reason, Reply, connection);

    /// <summary>The ending's reason; empty otherwise.</summary>
    public string Reason { get; }

    /// <summary>The reply's own payload bytes; empty when none was given.</summary>
    public byte[] Reply { get; }
}

/// <summary>
/// The verdict on an arriving owner request: admit it with an optional reply, or refuse
/// it with a reason.
/// </summary>
public readonly struct OwnerVerdict
{
    /// <summary>
    /// default(OwnerVerdict) has Accepted false and a null Reason, so an unset verdict reads as a
    /// refusal with no reason. Admit never sets a reason and Refuse never sets a reply.
    /// </summary>
    internal readonly bool Accepted;
    internal readonly byte[] Reply;
    internal readonly string Reason;

    private OwnerVerdict(bool accept, byte[] reply, string reason)
    {
        Accepted = accept;
        Reply = reply;
        Reason = reason;
    }

    /// <summary>Admit the request.</summary>
    public static OwnerVerdict Admit(byte[] reply = null) => new OwnerVerdict(true, reply, null);

    /// <summary>
    /// Refuse the request with a short reason the requester sees as
    /// <see cref="OwnerAnswerKind.Refused"/>.
    /// </summary>
    public static OwnerVerdict Refuse(string reason) => new OwnerVerdict(false, null, reason);
}

/// <summary>
/// An owner request as seen by a holder's channel handler. The correlation token is the
/// library's and is not exposed.
/// </summary>
public sealed class OwnerRequest
{
    /// <summary>
    /// These four are not set by the constructor and stay mutable; only library code can assign
    /// them after the request is built.
    /// </summary>
    internal Guid Token;
    internal OwnerRouter Router;
    internal PeerConnection ReturnTo;
    internal long Session;

    /// <summary>
    /// connection defaults to default(PeerConnection), which compares equal to every other default
    /// handle.
    /// </summary>
    internal OwnerRequest(Guid id, PeerIdentity from, ObjectKey target,
        object body, byte[] payload, PeerConnection connection = default)
    {
        Id = id;
        From = from;
        Target = target;
        Body = body;
        Payload = payload;
        Connection = connection;
    }

    public Guid Id { get; }

    /// <summary>The requester's identity.</summary>
    public PeerIdentity From { get; }

    /// <summary>The arrival connection.</summary>
    public PeerConnection Connection { get; }
    public ObjectKey Target { get; }
    public object Body { get; }
    public byte[] Payload { get; }
}

/// <summary>
/// The receipt of an owner query: its only method stops a still-waiting continuation.
/// </summary>
public sealed class OwnerRequestTicket
{
    /// <summary>Still waiting for an answer or a cancellation.</summary>
    public bool Pending { get; internal set; } = true;

    /// <summary>
    /// Router is fixed at construction; the other routing fields are mutable and assigned after the
    /// ticket is made, and Pending starts true.
    /// </summary>
    internal readonly OwnerRouter Router;
    internal ConsumerAction<OwnerAnswer> Answered;
    internal ConsumerAction<OwnerAnswer> Ended;
    internal Guid Token;
    internal PeerConnection Owner;
    internal long OwnerPeer;
    internal double Deadline;
    internal double ListenerUntil;
    internal bool Local;

    /// <summary>
    /// Keyed by connection and request id together; since PeerConnection equality includes
    /// generation and scope, the same id arriving on a reconnection gets its own entry instead of
    /// overwriting one.
    /// </summary>
    internal readonly System.Collections.Generic.Dictionary<(PeerConnection connection, Guid id), OwnerAnswer> EarlyEnds
        = new System.Collections.Generic.Dictionary<(PeerConnection connection, Guid id), OwnerAnswer>();

    internal OwnerRequestTicket(Guid id, OwnerRouter router, Action<OwnerAnswer> answered,
        Action<OwnerAnswer> ended)
    {
        Id = id;
        Router = router;
        Answered = new ConsumerAction<OwnerAnswer>(answered);
        // Answered is always wrapped, but Ended stays null when no ended callback was given, so
        // anything invoking it has to check for null.
        Ended = ended == null ? null : new ConsumerAction<OwnerAnswer>(ended);
    }

    public Guid Id { get; }

    /// <summary>End the continuation now.</summary>
    public void Cancel() => Router?.Cancel(this);
}
