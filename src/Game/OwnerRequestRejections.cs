/*
 * Answers owner request tickets with Unavailable one frame after they are parked. Enqueue creates
 * a host GameObject on demand that survives scene loads, marks the ticket pending and queues it.
 * Update drains the queue, notifies each ticket's Answered callback and logs any failure. Once the
 * queue is empty, the host and the static instance are cleared, so the next Enqueue builds a new
 * host.
 */
using System.Collections.Generic;
using UnityEngine;
using Volund.Control;
using Volund.Net;

namespace Volund.Game;

/// <summary>A host object that outlives every world. On its next frame it answers parked owner requests with
/// Unavailable, and it destroys itself again when its queue is empty.</summary>
internal sealed class OwnerRequestRejections : MonoBehaviour
{
    private static OwnerRequestRejections instance;
    private readonly Queue<OwnerRequestTicket> tickets = new();

    /// <summary>Parks a ticket so that it is answered with Unavailable on the next frame.</summary>
    internal static void Enqueue(OwnerRequestTicket t)
    {
        // Unity's bool test also treats a destroyed host as missing, so a new one is made in that
        // case.
        if (!instance)
        {
            var host = new GameObject("Volund owner request answers");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<OwnerRequestRejections>();
        }

        t.Pending = true;
        instance.tickets.Enqueue(t);
    }

    private void Update()
    {
        // The count is read once, so a ticket queued during a notification waits for the next
        // frame. Because the queue is then not empty, the host is kept alive for it.
        for (var n = tickets.Count; n > 0; n--)
        {
            var ticket = tickets.Dequeue();
            ticket.Pending = false;
            ticket.Answered.Notify(Callbacks.Guard,
                new OwnerAnswer(ticket.Id, OwnerAnswerKind.Unavailable, 0L, "", null, default), out var failure);
            // Drops the callback once it has given its single answer.
            ticket.Answered = null;
            if (failure != null) VolundPlugin.Warn(failure);
        }

        if (tickets.Count == 0)
        {
            instance = null;
            Destroy(gameObject);
        }
    }
}
