// Plain stand-in for the engine's physics (UnityEngine.PhysicsModule), which cannot be had here:
// colliders, rigid bodies and their settings.
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class Collider : Component
    {
    }

    public class CapsuleCollider : Collider
    {
    }

    public class MeshCollider : Collider
    {
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Rigidbody : Component
    {
    }
}
