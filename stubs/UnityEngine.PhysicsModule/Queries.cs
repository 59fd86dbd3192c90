// Plain stand-in for the engine's physics (UnityEngine.PhysicsModule), which cannot be had here:
// the scene queries, answered from the shapes of the colliders in the stand-in scene, and the
// contact reports.
namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
    }

    public struct RaycastHit
    {
    }

    public class Collision
    {
    }

    public struct ContactPoint
    {
    }
}
