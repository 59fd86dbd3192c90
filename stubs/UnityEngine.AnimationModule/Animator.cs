// Plain stand-in for the engine's animation (UnityEngine.AnimationModule), which cannot be had
// here: an animator that holds named parameters and the tags of its current and next states, and
// the legacy Animation component.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; }
    }

    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

        /// <summary>Adds a parameter, as the animator controller asset would declare it.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type) =>
            m_Parameters.Add(new AnimatorControllerParameter { name = name, type = type });

        public AnimatorStateInfo currentState { get; set; }
        public AnimatorStateInfo? nextState { get; set; }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => currentState;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => nextState ?? default;
        public bool IsInTransition(int layerIndex) => nextState.HasValue;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
    }

    public class Animation : Behaviour
    {
    }
}
