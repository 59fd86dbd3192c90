/*
 * Turns the bound player's physics contacts into MotionContact entries for MotionDriver on every
 * collision enter and stay callback. Nothing is recorded until Bind has set the player, or while
 * MotionDriver is not recording this object. Each contact gets a normal turned toward the player's
 * center, the other body's velocity at that point, a mass ratio and a floor flag. Any exception
 * goes to MotionDriver.Fault instead of escaping the physics callback.
 */
using Volund.Registry.Dependencies;
using UnityEngine;

namespace Volund.Game;

/// <summary>One probe per local Player. It records the contacts of the player's body for the motion driver.</summary>
internal sealed class MotionContactProbe : MonoBehaviour
{
    /// <summary>
    /// Shared by all probes and reused on every callback, so no array is allocated. At most 16
    /// contacts per collision are read, and any beyond that are not recorded.
    /// </summary>
    private static readonly ContactPoint[] s_buffer = new ContactPoint[16];
    private Player _player;
    private Rigidbody _body;
    private CapsuleCollider _capsule;

    internal void Bind(Player player, Rigidbody body, CapsuleCollider capsule)
    {
        _player = player;
        _body = body;
        _capsule = capsule;
    }

    private void OnCollisionEnter(Collision collision) => Record(collision);
    private void OnCollisionStay(Collision collision) => Record(collision);

    private void Record(Collision collision)
    {
        // Before Bind runs, _player is null and every callback returns here.
        if (_player == null || !MotionDriver.Recording(gameObject)) return;
        try
        {
            var n = collision.GetContacts(s_buffer);
            var rb = collision.rigidbody;
            var center = MotionDriver.CenterOf(_player);
            var foot = transform.position;
            // Falls back to a radius of 0.5 when no capsule was bound.
            var radius = _capsule != null ? _capsule.radius : 0.5f;
            // The height of the capsule's center in world space. A floor contact lies below it.
            var centerY = _capsule != null ? _capsule.transform.position.y + _capsule.center.y : center.y;
            for (var i = 0; i < n && i < s_buffer.Length; i++)
            {
                var normal = s_buffer[i].normal;
                // A near-zero normal has no usable direction to normalize, so that contact is
                // skipped.
                if (normal.sqrMagnitude < 1e-6f) continue;
                normal.Normalize();
                // Unity may report either orientation depending on the pair, so turn the normal toward the body's center.
                if (Vector3.Dot(normal, center - s_buffer[i].point) < 0f) normal = -normal;
                // Floor example: foot y 10, radius 0.5, centerY 11. A point at y 10.3 with normal y
                // 0.9 is a floor. A point at y 10.6 fails the radius test. A wall normal with y
                // 0.05 fails the first test.
                MotionDriver.AddContact(new MotionContact(normal,
                    rb != null ? rb.GetPointVelocity(s_buffer[i].point) : Vector3.zero,
                    // 0 against a static or kinematic body, and the mass ratio against a dynamic one.
                    rb != null && !rb.isKinematic && rb.mass > 0f && _body != null ? _body.mass / rb.mass : 0f,
                    // A floor needs a normal that is not horizontal and a point that is below both the foot plus the
                    // radius and the capsule's center.
                    Mathf.Abs(normal.y) > 0.1f && s_buffer[i].point.y - foot.y < radius
                        && s_buffer[i].point.y < centerY));
            }
        }
        catch (System.Exception e) { MotionDriver.Fault("recording contacts", e); }
    }
}
