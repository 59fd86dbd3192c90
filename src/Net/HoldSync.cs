/*
 * Defines the hold message codes and the world operations a hold exchange depends on, layered on
 * top of the ownership world contract.
 */
using System;
using System.Numerics;
using Volund.Bodies;
using Volund.Contracts;
using Volund.Registry;

namespace Volund.Net;

/// <summary>
/// Values number upward from Request at zero in declaration order, so inserting or reordering
/// members changes every later byte code.
/// </summary>
internal enum HoldOp : byte
{
    Request = 0,
    Offer,
    Ready,
    Decline,
    Confirm,
    Paid,
    Unpaid,
    Live,
    Empty,
    Started,
    Rejected,
    Release,
    Committed,
    Aborted,
    Ended,
    Probe,
    Query,
    Seen,
    Settled,
    Missing,
    Refresh,
    Revoke,
    Revoked
}

internal interface IHoldWorld : IOwnerWorld
{
    long WorldUid { get; }

    double WorldTime { get; }

    BodyLease Claim(object body, Source source, Func<BodyFrame, float, Vector3> step);

    byte[] Read(ObjectKey key, string name);

    void Write(object body, string name, byte[] bytes);

    /// <summary>
    /// confirmAbsence is optional and defaults to false.
    /// </summary>
    void Remove(ObjectKey target, Guid id, bool publish, bool confirmAbsence = false);

    void Paid(Guid id);

    void Observed(Guid id, double deadline);
}
