// Stand-in for UnityEngine's Animator and its controller types (Unity is not available here): plain state, nothing is animated.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullCompletely = 2 }

    public enum HumanBodyBones { LeftFoot, RightFoot, LeftToes, RightToes }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int shortHash;
        public int shortNameHash => shortHash;
    }

    public class RuntimeAnimatorController : Object
    {
        protected RuntimeAnimatorController() { name = ""; }
        internal readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        /// <summary>
        /// The Animator here never calls this. Unity calls it when a state machine enters a state.
        /// </summary>
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }
    public class Avatar : Object
    {
        internal Avatar() { name = ""; }
        /// <summary>
        /// Always false, so isHuman is false and GetBoneTransform gives null even for a humanoid
        /// rig. In Unity, an avatar built from a humanoid model reports true.
        /// </summary>
        public bool isHuman => false;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        [NonSerialized] Dictionary<int, float> floats = new Dictionary<int, float>();
        [NonSerialized] Dictionary<int, bool> bools = new Dictionary<int, bool>();
        [NonSerialized] HashSet<int> triggers = new HashSet<int>();
        [NonSerialized] int stateHash;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;

        public AnimatorControllerParameter[] parameters => controller != null ? controller.declared.ToArray() : new AnimatorControllerParameter[0];

        // Unity's hash of a name: the CRC-32 of its UTF-8 bytes.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(int id, bool value) => bools[id] = value;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// Layer and normalizedTime are ignored, and only the hash is kept for
        /// GetCurrentAnimatorStateInfo.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime) => stateHash = stateNameHash;
        /// <summary>
        /// Switches to the state at once and ignores the transition duration, which Unity blends
        /// over.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { shortHash = stateHash };

        // Bones exist only for a humanoid avatar.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // Back to the controller's defaults: parameters reset, default state.
        public void Rebind()
        {
            floats.Clear(); bools.Clear(); triggers.Clear();
            stateHash = 0;
            if (controller == null) return;
            foreach (var p in controller.declared)
                if (p.type == AnimatorControllerParameterType.Float) floats[p.nameHash] = p.defaultFloat;
        }

        // Advancing by hand: triggers are consumed as a transition would.
        public void Update(float deltaTime) => triggers.Clear();
    }
}

namespace UnityEditor.Animations
{
    using UnityEngine;

    // The editor's controller asset, so a host or test can give an Animator the parameters a controller declares.
    public sealed class AnimatorController : RuntimeAnimatorController
    {
        public AnimatorController() { }
        public void AddParameter(string name, AnimatorControllerParameterType type)
            => declared.Add(new AnimatorControllerParameter { name = name, type = type });
    }
}
