/*
 * Defines the ownership message codes, an operation contract that turns a request into a verdict,
 * and the world queries ownership exchanges rely on.
 */
using System;
using Volund.Bodies;
using Volund.Control;
using Volund.Contracts;
using Volund.Registry;

namespace Volund.Net;

/// <summary>
/// Byte values follow declaration order from zero, so reordering shifts every later code.
/// </summary>
internal enum OwnerOp : byte
{
    Start = 0,
    Probe,
    Permit,
    Offer,
    Check,
    Execute,
    Verdict,
    Final,
    End,
    Identity,
    IdentityAck
}

internal interface IOwnerOperation
{
    OwnerVerdict Apply(OwnerRequest request);
}

internal interface IOwnerWorld
{
    double Now { get; }

    bool Available { get; }

    Guid NewId();

    long Owner(ObjectKey key);

    object Loaded(ObjectKey key);

    PeerIdentity Identity(long peer);

    void Warn(string text);
}
