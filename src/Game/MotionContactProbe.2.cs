/*
 * Records each physics contact on the player's capsule as a MotionContact for MotionDriver.
 * Unity's enter and stay callbacks both feed Record, but only after Bind has supplied the player
 * and only while MotionDriver is recording this object. Each contact point becomes one contact
 * carrying an inward normal, the other body's velocity at that point, a mass ratio and a
 * low-contact flag.
 */
using UnityEngine;

namespace Volund.Game
{
    /// <summary>The capsule's own contacts, recorded from Unity's step.</summary>
    internal sealed class MotionContactProbe : MonoBehaviour
    {
        /// <summary>
        /// Shared by every probe instance, so at most 16 contacts per collision are read.
        /// </summary>
        private readonly static ContactPoint[] s_buffer = new ContactPoint[16];
        private Player _player;
        private global::UnityEngine.Rigidbody _body;
        private CapsuleCollider _capsule;

        internal void Bind(Player player, global::UnityEngine.Rigidbody body, CapsuleCollider capsule)
        {
            _player = player;
            _body = body;
            _capsule = capsule;
        }

        private void OnCollisionEnter(Collision collision) { Record(collision); }
        private void OnCollisionStay(Collision collision) { Record(collision); }

        private void Record(Collision collision)
        {
            // Nothing is recorded until Bind has run.
            if (_player == null || !MotionDriver.Recording(gameObject)) return;
            try
            {
                int count = collision.GetContacts(s_buffer);
                global::UnityEngine.Rigidbody body = collision.rigidbody;
                Vector3 center = MotionDriver.CenterOf(_player);
                Vector3 floor = transform.position;
                float radius = _capsule != null ? _capsule.radius : 0.5f;
                float top = _capsule != null
                    ? _capsule.transform.position.y + _capsule.center.y
                    : center.y;
                for (int i = 0; i < count && i < s_buffer.Length; i++)
                {
                    ContactPoint p = s_buffer[i];
                    Vector3 normal = p.normal;
                    // Near-zero normals are skipped because they have no usable direction to
                    // normalize.
                    if (normal.sqrMagnitude < 1e-6f) continue;
                    normal.Normalize();
                    // Flips the normal to point toward the player's center: a point below a center
                    // 1 unit up with normal (0,-1,0) gives dot -1, so the normal becomes up.
                    if (Vector3.Dot(normal, center - p.point) < 0.0f) normal = -normal;
                    MotionContact contact = new MotionContact(
                        normal,
                        body != null ? body.GetPointVelocity(p.point) : Vector3.zero,
                        body != null && !body.isKinematic && body.mass > 0.0f && _body != null
                            ? _body.mass / body.mass : 0.0f,
                        Mathf.Abs(normal.y) > 0.1f
                            && p.point.y - floor.y < radius
                            && p.point.y < top);
                    MotionDriver.AddContact(in contact);
                }
            }
            catch (System.Exception e) { MotionDriver.Fault("recording contacts", e); }
        }
    }
}
