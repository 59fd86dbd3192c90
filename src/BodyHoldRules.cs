/*
 * Defines the author-facing hold contract and the values that pass through it. An author
 * subclasses BodyHoldRules to admit requests on the server, prepare and restore the held body on
 * its owner, and compute each frame's velocity from the active snapshots, with timing and count
 * limits as settable properties. HoldRequest, HoldSnapshot, HoldOutcome and HoldEnding are each
 * built from an internal HoldFrame. HoldPrepare carries the author's ready-or-refuse answer, and
 * HoldTicket bundles a frame with pay, refund and outcome callbacks plus progress state.
 */
namespace Volund;

using System;
using System.Collections.Generic;
using System.Numerics;
using Volund.Contracts;

using Net;
using Control;

/// <summary>
/// Author-owned authority over a body hold: one class for the whole
/// contract. Primaries: <see cref="ServerAdmit"/>, <see cref="OwnerPrepare"/>,
/// <see cref="OwnerRestore"/> and <see cref="Step"/>.
/// </summary>
public abstract class BodyHoldRules {
    /// <summary>
    /// Server receives a client's request. Return null to admit, or the
    /// refusal reason.
    /// </summary>
    public abstract string ServerAdmit(HoldRequest request);

    /// <summary>
    /// Owner only: prepare the body for the hold. Return a refusal when the
    /// body can't be held.
    /// </summary>
    public abstract HoldPrepare OwnerPrepare(HoldRequest request, object body);

    /// <summary>
    /// Owner only: undo OwnerPrepare at end of hold. False means the
    /// restore failed.
    /// </summary>
    public abstract bool OwnerRestore(HoldSnapshot snapshot, object body);

    /// <summary>
    /// The shared body motion as a pure transform: (frame, dt, holds) →
    /// velocity to move by this frame.
    /// </summary>
    public abstract Vector3 Step(Bodies.BodyFrame frame, float dt,
        IReadOnlyList<HoldSnapshot> holds);

    /// <summary>
    /// Pause the body's own locomotion while holds are active. Default
    /// false.
    /// </summary>
    public bool PauseLocomotion { get; set; }

    /// <summary>
    /// Suppress the celebration spin while a hold actively drives the
    /// body.
    /// </summary>
    public bool SuppressSpinWhileDriven { get; set; }

    /// <summary>How often an unanswered offer is re-sent.</summary>
    public double ResendSeconds { get; set; } = 0.5;

    /// <summary>
    /// How long ownership may sit unconfirmed.
    /// </summary>
    public double ConfirmSeconds { get; set; } = 2;

    /// <summary>
    /// Ceiling on any single hold.
    /// </summary>
    public double MaxSeconds { get; set; } = 60;

    /// <summary>
    /// Seconds an owner's prepare-or-restore call may take.
    /// </summary>
    public double PrepareSeconds { get; set; } = 1;

    /// <summary>Server-wide active-hold ceiling before new offers refuse.</summary>
    public int MaxLiveHolds { get; set; } = 512;

    /// <summary>
    /// Per-payer active-hold ceiling. Independent of MaxLiveHolds.
    /// </summary>
    public int MaxPerPayer { get; set; } = 4;
}

/// <summary>
/// A client's hold request as seen by the author.
/// </summary>
public sealed class HoldRequest {
    /// <summary>
    /// Takes id, target and duration from the frame and the sender from the peer, and clones the
    /// payload so the request owns its own array; the Payload property then hands out that same
    /// array on every read.
    /// </summary>
    internal HoldRequest(HoldFrame f, PeerIdentity who) {
        HoldId = f.Id;
        Target = f.Target;
        Seconds = f.Seconds;
        Payload = (byte[])f.Payload.Clone();
        From = who;
    }

    public Guid HoldId { get; }

    /// <summary>The body's stable key.</summary>
    public ObjectKey Target { get; }

    /// <summary>Who asked.</summary>
    public PeerIdentity From { get; }

    /// <summary>Requested duration in seconds.</summary>
    public double Seconds { get; }

    /// <summary>Request metadata bytes the author may inspect or reject.</summary>
    public byte[] Payload { get; }
}

/// <summary>A prepare decision: ready (with optional owner-only data) or refuse.</summary>
public readonly struct HoldPrepare {
    /// <summary>
    /// Ready always leaves Reason null and Data non-null, for example Ready() stores an empty
    /// array; Refuse leaves Data null and stores the reason it is given.
    /// </summary>
    internal readonly byte[] Data;
    internal readonly string Reason;
    private HoldPrepare(byte[] data, string reason) {
        Data = data;
        Reason = reason;
    }

    /// <summary>Ready; optional owner-only bytes travel with the hold.</summary>
    public static HoldPrepare Ready(byte[] data = null) =>
        new HoldPrepare(data ?? Array.Empty<byte>(), null);
    /// <summary>Refuse with a reason.</summary>
    public static HoldPrepare Refuse(string reason) => new HoldPrepare(null, reason);
}

/// <summary>
/// A read-only view of a hold built from its frame. The payload and owner-data arrays are kept by
/// reference rather than copied at construction, but each Payload or OwnerData read returns a fresh
/// copy, so callers can't change the stored bytes through the snapshot.
/// </summary>
public sealed class HoldSnapshot {
    private readonly byte[] payload, data;

    internal HoldSnapshot(HoldFrame f) {
        HoldId = f.Id;
        Target = f.Target;
        PayerPlayerId = f.Player;
        Start = f.Start;
        Deadline = f.Deadline;
        Revision = f.Revision;
        payload = f.Payload;
        data = f.Data;
    }

    public Guid HoldId { get; }
    public ObjectKey Target { get; }
    public long PayerPlayerId { get; }
    public double Start { get; }
    public double Deadline { get; }
    public long Revision { get; }
    public byte[] Payload => (byte[])payload.Clone();

    /// <summary>
    /// Owner-private bytes returned by prepare.
    /// </summary>
    public byte[] OwnerData => (byte[])data.Clone();
}

/// <summary>
/// A result report for one hold: id, reason and deadline are read from the frame at construction,
/// while the kind is supplied separately by whoever creates it.
/// </summary>
public readonly struct HoldOutcome {
    /// <summary>
    /// Reason reported when the locomotion pause was refused.
    /// </summary>
    public const string PauseRefused = "Locomotion pause refused";

    internal HoldOutcome(HoldFrame f, HoldOutcomeKind kind) {
        HoldId = f.Id;
        Kind = kind;
        Reason = f.Reason;
        Deadline = f.Deadline;
    }

    public Guid HoldId { get; }
    public HoldOutcomeKind Kind { get; }
    public string Reason { get; }
    public double Deadline { get; }
}

/// <summary>
/// A released hold as sent, with the payment outcome the host knows.
/// </summary>
public readonly struct HoldEnding {
    /// <summary>
    /// Copies id and target from the frame, runs the given reason through HoldFrame.ReplyReason,
    /// and stores the three payment flags exactly as passed.
    /// </summary>
    internal HoldEnding(HoldFrame frame, string reason, bool paymentConfirmed, bool driveGrantSent, bool payerCharged) {
        HoldId = frame.Id;
        Target = frame.Target;
        Reason = HoldFrame.ReplyReason(reason);
        PaymentConfirmed = paymentConfirmed;
        DriveGrantSent = driveGrantSent;
        PayerCharged = payerCharged;
    }

    public Guid HoldId { get; }
    public ObjectKey Target { get; }

    /// <summary>
    /// The reason the host reported.
    /// </summary>
    public string Reason { get; }
    public bool PaymentConfirmed { get; }

    /// <summary>
    /// Whether a drive grant was sent to the payer.
    /// </summary>
    public bool DriveGrantSent { get; }

    /// <summary>
    /// Whether the payer was charged.
    /// </summary>
    public bool PayerCharged { get; }
}

/// <summary>
/// A one-shot pending offer. Pay charges the fee and returns whether it
/// succeeded; Refund returns a charged fee; Outcome receives the result.
/// </summary>
public sealed class HoldTicket {
    internal readonly HoldFrame Frame;
    internal PeerConnection RequestConnection;
    /// <summary>
    /// The pay, refund and outcome delegates are wrapped in ConsumerFunc and ConsumerAction at
    /// construction, and only the wrappers are kept; refund and outcome share one wrapper type
    /// because both take a HoldOutcome.
    /// </summary>
    internal readonly ConsumerFunc<bool> Pay;
    internal readonly ConsumerAction<HoldOutcome> Refund, Outcome;
    /// <summary>
    /// The constructor sets none of these, so every flag starts false and every time mark starts at
    /// zero.
    /// </summary>
    internal bool Attempted, Paying, Paid, Committed, Releasing;
    internal double Next, ConfirmBy, EndBy;

    /// <summary>
    /// Only Pending starts true, so a new ticket reads as pending until code with internal access
    /// clears it.
    /// </summary>
    public bool Pending { get; internal set; } = true;

    internal HoldTicket(HoldFrame f, Func<bool> pay, Action<HoldOutcome> refund, Action<HoldOutcome> outcome) {
        Frame = f;
        Pay = new ConsumerFunc<bool>(pay);
        Refund = new ConsumerAction<HoldOutcome>(refund);
        Outcome = new ConsumerAction<HoldOutcome>(outcome);
    }

    /// <summary>
    /// Reads through to the frame, so it matches the HoldId of any request, snapshot or outcome
    /// built from that same frame.
    /// </summary>
    public Guid Id => Frame.Id;
}
