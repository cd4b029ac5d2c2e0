// Stand-in for the game engine (UnityEngine): an animator that keeps its parameters, layer weights and the state last played.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0,
        AnimatePhysics = 1,
        UnscaledTime = 2
    }

    public enum DurationUnit
    {
        Fixed = 0,
        Normalized = 1
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        internal float time;

        public int fullPathHash => hash;
        public float normalizedTime => time;
        public float length => 1f;
        public bool loop => false;
    }

    public struct AnimatorTransitionInfo
    {
        public float duration { get; }
        public DurationUnit durationUnit { get; }
        public float normalizedTime { get; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, AnimatorControllerParameter> parameterList = new Dictionary<int, AnimatorControllerParameter>();
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();

        public bool applyRootMotion { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool isInitialized => true;
        public int layerCount => 1;
        public AnimatorControllerParameter[] parameters => parameterList.Values.ToArray();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return (int)hash;
            }
        }

        public bool GetBool(int id) => Get(id) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetBool(int id, bool value) => Set(id, null, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(string name, bool value) => Set(StringToHash(name), name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetFloat(int id, float value) => Set(id, null, AnimatorControllerParameterType.Float, value);
        public void SetFloat(string name, float value) => Set(StringToHash(name), name, AnimatorControllerParameterType.Float, value);
        public void SetInteger(int id, int value) => Set(id, null, AnimatorControllerParameterType.Int, value);
        /// <summary>
        /// Triggers stay set here; Unity resets one when a transition consumes it.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), name, AnimatorControllerParameterType.Trigger, 1f);

        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out float weight) ? weight : layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => layerWeights[layerIndex] = weight;

        /// <summary>
        /// True for any state once a controller is set; Unity checks that the layer holds that
        /// state.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => states.TryGetValue(layerIndex, out AnimatorStateInfo state) ? state : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex) => default;

        /// <summary>
        /// The default time restarts the state at 0 here, where Unity keeps a state that is already
        /// playing at its current time; a layer of -1 always records into layer 0.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Record(stateNameHash, layer, normalizedTime);
        /// <summary>
        /// Crossfades switch at once with no blend, and the time offset becomes the state's time.
        /// </summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f) => Record(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) => Record(stateHashName, layer, fixedTimeOffset);

        public void Rebind()
        {
            states.Clear();
        }

        public void Update(float deltaTime)
        {
            foreach (int layer in states.Keys.ToArray())
            {
                AnimatorStateInfo state = states[layer];
                state.time += deltaTime * speed;
                states[layer] = state;
            }
        }

        private float Get(int id) => values.TryGetValue(id, out float value) ? value : 0f;

        /// <summary>
        /// Any parameter is stored, and named ones are added to parameters, whereas Unity only sets
        /// parameters the controller defines.
        /// </summary>
        private void Set(int id, string name, AnimatorControllerParameterType type, float value)
        {
            values[id] = value;
            if (!parameterList.ContainsKey(id) && name != null)
            {
                parameterList[id] = new AnimatorControllerParameter { name = name, type = type };
            }
        }

        private void Record(int hash, int layer, float time)
        {
            states[layer < 0 ? 0 : layer] = new AnimatorStateInfo { hash = hash, time = float.IsNegativeInfinity(time) ? 0f : time };
        }
    }
}
