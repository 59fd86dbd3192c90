// Plain stand-in for the engine's animation (UnityEngine.AnimationModule), which cannot be had
// here: an animator that holds named parameters and their values.
namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
    }

    public class Animator : Behaviour
    {
    }
}
