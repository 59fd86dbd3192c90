/*
 * On each physics step, it samples the colliders inside a capsule matching the player's
 * CapsuleCollider. It reports each other character it accepts to PlayerContacts, with the speed
 * between the two characters. This happens only while an overlap mask is set, listeners are active
 * and this is the current probe. When listeners are inactive or this is not the current probe, the
 * entries are reset; with no overlap mask, the step returns without touching them. Collision
 * enters are forwarded unchanged.
 */
using UnityEngine;
using Volund.Control;
using Volund.Registry.Dependencies;

namespace Volund.Game;

/// <summary>On each physics step, samples the characters that overlap the player's capsule while this is the current
/// probe. It also forwards the player's collisions.</summary>
internal sealed class PlayerContactProbe : MonoBehaviour
{
    /// <summary>
    /// Grows by doubling whenever a query fills it, and never shrinks.
    /// </summary>
    private Collider[] _nearby = new Collider[16];
    private readonly ContactEntries<Character> _entries = new();
    private CapsuleCollider _capsule;

    internal Player Player;

    private void FixedUpdate()
    {
        if (PlayerContacts.OverlapMask == 0) return;
        if (!PlayerContacts.Listeners.Active || this != PlayerContacts.CurrentProbe)
        {
            _entries.Reset();
            return;
        }
        ServiceGate.TryRun("player-contacts", "sampling character overlaps", Sample);
    }

    private void Sample()
    {
        if (!_capsule) _capsule = GetComponent<CapsuleCollider>();
        if (!_capsule || !_capsule.enabled) { _entries.Reset(); return; }
        var bounds = _capsule.bounds;
        // Example: extents (0.5, 1, 0.5) give radius 0.5 and offset 0.5. The capsule ends sit at
        // center ±0.5, so it spans the full height of 2.
        var radius = Mathf.Min(bounds.extents.x, bounds.extents.z);
        var offset = Vector3.up * Mathf.Max(0f, bounds.extents.y - radius);
        int n;
        // A full buffer may have cut off results, so it doubles (16 to 32) and the query repeats
        // until fewer are returned.
        while ((n = LooseBindings.Nearby.Call(bounds.center - offset, bounds.center + offset, radius, _nearby,
            PlayerContacts.OverlapMask, QueryTriggerInteraction.Collide)) == _nearby.Length) // full buffer: grow it and query again
            System.Array.Resize(ref _nearby, _nearby.Length * 2);
        _entries.BeginStep();
        for (var i = 0; i < n; i++)
        {
            var body = _nearby[i].attachedRigidbody;
            // Cleared so the buffer keeps no collider references after the step.
            _nearby[i] = null;
            // Skips colliders without a rigidbody, bodies without a Character, the player itself,
            // and characters that _entries.Enter does not accept.
            if (!body || !body.TryGetComponent(out Character c) || c == Player || !_entries.Enter(c)) continue;
            // The magnitude of the velocity difference between the player and the other character.
            var speed = (PlayerContacts.Velocity.Call(Player) - PlayerContacts.Velocity.Call(c)).magnitude;
            PlayerContacts.Overlap(Player, c, speed);
        }
    }

    private void OnCollisionEnter(Collision collision) => PlayerContacts.Enter(Player, collision);
}
