/*
 * Collision enters become queued characters by looking up a Character on the touched collider or
 * its parents. Record drops nulls, and nothing is queued while Tracking is off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Volund.Game;

/// <summary>
///     Turns a loose body's collision enters into the queue that becomes the next frame's
///     contact evidence.
/// </summary>
/// <remarks>
///     Contacts are recorded only while tracking is on.
/// </remarks>
internal sealed class LooseContactListener : MonoBehaviour
{
    internal readonly Queue<Character> Contacts = new Queue<Character>();

    internal bool Tracking;

    private void OnCollisionEnter(Collision collision)
    {
        if (!Tracking)
        {
            return;
        }

        Record(collision.collider.GetComponentInParent<Character>());
    }

    /// <summary>
    ///     Queues another character as a surface-velocity contact.
    /// </summary>
    internal void Record(Character? character)
    {
        // Once 16 entries are queued, later contacts are silently dropped until the queue is
        // dequeued, so a burst of hits cannot grow it without bound.
        if (character != null && Contacts.Count < 16)
        {
            Contacts.Enqueue(character);
        }
    }
}
