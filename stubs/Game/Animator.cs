// Stand-in for the Unity engine's animation system (namespace UnityEngine): a controller whose layer-0
// states are named after its clips, parameters kept by name, and cross-fades that switch state at once.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public class AnimationClip : Object { }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips;
        // Laid out by the host: the layer-0 state names, the first being the default, and the parameters.
        public string[] states;
        public AnimatorControllerParameter[] parameters;
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public bool IsName(string name) => name == state;
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        Dictionary<string, float> values = new Dictionary<string, float>();
        string state;

        internal override void Cloned() => values = new Dictionary<string, float>(values);

        string Current => state ?? runtimeAnimatorController.states[0];

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController.parameters;

        public static int StringToHash(string name) => name.GetHashCode();

        public bool HasState(int layer, int stateID) =>
            layer == 0 && runtimeAnimatorController.states.Any(s => StringToHash(s) == stateID);

        public void SetBool(string name, bool value) => values[name] = value ? 1f : 0f;
        public bool GetBool(string name) => Get(name) != 0f;
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get(name);
        public int GetInteger(string name) => (int)Get(name);

        float Get(string name)
        {
            float v;
            values.TryGetValue(name, out v);
            return v;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { state = Current };

        // Cross-fades complete at once, so no transition is ever underway.
        public bool IsInTransition(int layerIndex) => false;

        public void CrossFade(string stateName, float normalizedTransitionDuration)
        {
            if (runtimeAnimatorController.states.Contains(stateName))
                state = stateName;
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            runtimeAnimatorController.animationClips.Where(c => c.name == Current)
                .Select(c => new AnimatorClipInfo { clip = c }).ToArray();
    }
}
