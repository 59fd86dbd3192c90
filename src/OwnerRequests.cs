/*
 * Routes requests about one object to whichever peer owns it. Handle registers an owner-side
 * handler on the running owner network, and Send dispatches through the live one. NotifyEnded lets
 * a handler report that the work for an admitted request has finished; it does nothing when the
 * request or its router is null.
 */
using System;
using Volund.Contracts;
using Volund.Control;
using Volund.Net;

namespace Volund;

/// Replicated-field-bound request/response. The server requester is the object owner
/// at send time; handlers run only on that owner.
public static class OwnerRequests
{
    /// Handle requests of <paramref name="key"/> (owner side).
    public static IDisposable Handle(Source key, Func<OwnerRequest, OwnerVerdict> handler)
        => Game.OwnerNetwork.Running().Handle(key, handler);

    /// Send a request to <paramref name="target"/>'s current owner. When owner requests
    /// are unavailable, the returned ticket is queued as a rejection.
    public static OwnerRequestTicket Send(
        Source key, ObjectKey target, byte[] payload, float timeoutSeconds,
        Action<OwnerAnswer> answered, Action<OwnerAnswer> ended = null)
    {
        var owner = Game.OwnerNetwork.Live;
        // Send does not throw when there is no live owner network or owner-requests is unusable.
        // Instead it builds a ticket with a fresh Guid and no router, already marked not pending,
        // and queues it for rejection.
        if (owner != null && Api.IsUsable("owner-requests"))
            return owner.Send(key, target, payload, timeoutSeconds, answered, ended);
        var t = new OwnerRequestTicket(Guid.NewGuid(), null, answered, null) { Pending = false };
        Game.OwnerRequestRejections.Enqueue(t); // main thread drains and signals
        return t;
    }

    /// Owner handler calls this when work for an admitted request has ended.
    public static void NotifyEnded(OwnerRequest admitted, string reason)
        => admitted?.Router?.NotifyEnded(admitted, reason);
}
