/*
 * Each physics step, this samples the characters whose colliders overlap the player's capsule and
 * reports them through PlayerContacts. Only the probe PlayerContacts marks as current samples, and
 * only while listeners are active and an overlap mask is set. Otherwise its entry set is reset.
 * Collisions are forwarded to PlayerContacts without these checks.
 */
using UnityEngine;
using Volund.Registry;

namespace Volund.Game
{
    /// <summary>Collider overlaps with characters, detected by polling each physics step.</summary>
    internal sealed class PlayerContactProbe : MonoBehaviour
    {
        internal Player Player;
        /// <summary>
        /// Tracks the characters seen this step; Enter decides whether a character is reported.
        /// </summary>
        private readonly Volund.Control.ContactEntries<Character> _entries =
            new Volund.Control.ContactEntries<Character>();
        private CapsuleCollider _capsule;
        private Collider[] _nearby = new Collider[16];

        private void FixedUpdate()
        {
            if (PlayerContacts.OverlapMask == 0) return;
            if (!PlayerContacts.Listeners.Active || this != PlayerContacts.CurrentProbe)
            {
                // Clears tracked entries so a later activation starts from an empty set.
                _entries.Reset();
                return;
            }
            ServiceGate.TryRun("player-contacts", "sampling character overlaps", Sample);
        }

        private void Sample()
        {
            // The capsule is looked up lazily and again whenever it has been destroyed.
            if (!_capsule) _capsule = GetComponent<CapsuleCollider>();
            if (!_capsule || !_capsule.enabled) { _entries.Reset(); return; }
            Bounds box = _capsule.bounds;
            // Rebuilds a capsule from the bounds: extents (0.5, 1, 0.5) give radius 0.5 and a lift
            // of 0.5, so the segment ends lie 0.5 above and below the center.
            float radius = Mathf.Min(box.extents.x, box.extents.z);
            Vector3 lift = Vector3.up * Mathf.Max(0.0f, box.extents.y - radius);
            int count;
            // A full buffer may mean results were cut off, so the buffer doubles (16 to 32) and
            // the query runs again until it is not full.
            while ((count = LooseBindings.Nearby.Call(
                box.center - lift,
                box.center + lift,
                radius,
                _nearby,
                PlayerContacts.OverlapMask,
                QueryTriggerInteraction.Ignore))
                == _nearby.Length)
                System.Array.Resize(ref _nearby, _nearby.Length * 2);

            _entries.BeginStep();
            for (int i = 0; i < count; i++)
            {
                Collider collider = _nearby[i];
                global::UnityEngine.Rigidbody rb = collider.attachedRigidbody;
                // Drops the reference so the buffer holds no colliders between steps.
                _nearby[i] = null;
                // Skips colliders without a rigidbody or Character, the player itself, and any
                // character Enter rejects.
                if (!rb
                    || !rb.TryGetComponent(out Character other)
                    || other == (Character)Player
                    || !_entries.Enter(other))
                    continue;
                // The reported speed is the magnitude of the two velocities' difference.
                float speed = (PlayerContacts.Velocity.Call(Player) - PlayerContacts.Velocity.Call(other))
                    .magnitude;
                PlayerContacts.Overlap(Player, other, speed);
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            PlayerContacts.Enter(Player, collision);
        }
    }
}
