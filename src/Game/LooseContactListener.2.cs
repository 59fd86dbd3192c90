using System.Collections.Generic;
using UnityEngine;

namespace Volund.Game
{
    // Records the characters whose colliders the body touches (OnCollisionEnter)
    // while tracking is on, for the owner to drain between physics steps.
    internal sealed class LooseContactListener : MonoBehaviour
    {
        internal readonly Queue<Character> Contacts = new Queue<Character>();
        internal bool Tracking;

        void OnCollisionEnter(Collision collision)
        {
            if (!Tracking) return;
            Record(collision.collider.GetComponentInParent<Character>());
        }

        internal void Record(Character character)
        {
            // Colliders with no Character above them give null and are skipped; once 16 are
            // queued, later contacts are dropped until the owner drains the queue.
            if (character != null && Contacts.Count < MaxRecorded)
            {
                Contacts.Enqueue(character);
            }
        }

        // Bounded so a missed drain cannot grow without limit between two steps.
        const int MaxRecorded = 16;
    }
}
