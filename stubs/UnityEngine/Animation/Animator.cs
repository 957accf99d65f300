// Stand-in for UnityEngine's Animator and its controller types (Unity is not available here): plain state, nothing is animated.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; } = AnimatorControllerParameterType.Float;
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int fullHash, shortHash;
        internal float normalized, stateLength, stateSpeed;
        internal bool looping;

        public int fullPathHash => fullHash;
        public int shortNameHash => shortHash;
        public int nameHash => fullHash;
        public float normalizedTime => normalized;
        public float length => stateLength;
        public float speed => stateSpeed;
        public float speedMultiplier => 1f;
        public bool loop => looping;
        public int tagHash => 0;
        public bool IsName(string name) => Animator.StringToHash(name) == shortHash || Animator.StringToHash(name) == fullHash;
        public bool IsTag(string tag) => false;
    }

    public class AnimationClip : Object
    {
        public AnimationClip() { name = ""; }
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public bool isLooping { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        protected RuntimeAnimatorController() { name = ""; }
        internal readonly List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips => new AnimationClip[0];
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateMove(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateIK(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class Avatar : Object
    {
        internal Avatar() { name = ""; }
        public bool isHuman => false;
        public bool isValid => true;
    }

    public class Animator : Behaviour
    {
        RuntimeAnimatorController controller;
        [NonSerialized] Dictionary<int, float> floats = new Dictionary<int, float>();
        [NonSerialized] Dictionary<int, int> ints = new Dictionary<int, int>();
        [NonSerialized] Dictionary<int, bool> bools = new Dictionary<int, bool>();
        [NonSerialized] HashSet<int> triggers = new HashSet<int>();
        [NonSerialized] int stateHash;
        [NonSerialized] float stateTime;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
        public float speed { get; set; } = 1f;
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasBoundPlayables => controller != null;
        public bool isInitialized => controller != null && isActiveAndEnabled;
        public int layerCount => controller != null ? 1 : 0;
        public bool keepAnimatorStateOnDisable { get; set; }

        public AnimatorControllerParameter[] parameters => controller != null ? controller.declared.ToArray() : new AnimatorControllerParameter[0];
        public int parameterCount => controller != null ? controller.declared.Count : 0;
        public AnimatorControllerParameter GetParameter(int index) => parameters[index];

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
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public bool IsParameterControlledByCurve(string name) => false;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            stateHash = stateNameHash;
            stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration) => Play(stateHashName);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer) => Play(stateHashName, layer);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => Play(stateHashName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => Play(stateHashName);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
            => new AnimatorStateInfo { fullHash = stateHash, shortHash = stateHash, normalized = stateTime, stateSpeed = speed, stateLength = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public int GetLayerIndex(string layerName) => layerName == "Base Layer" && controller != null ? 0 : -1;
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }

        // Bones exist only for a humanoid avatar.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // Back to the controller's defaults: parameters reset, default state.
        public void Rebind()
        {
            floats.Clear(); ints.Clear(); bools.Clear(); triggers.Clear();
            stateHash = 0; stateTime = 0f;
            if (controller == null) return;
            foreach (var p in controller.declared)
            {
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: floats[p.nameHash] = p.defaultFloat; break;
                    case AnimatorControllerParameterType.Int: ints[p.nameHash] = p.defaultInt; break;
                    case AnimatorControllerParameterType.Bool: bools[p.nameHash] = p.defaultBool; break;
                }
            }
        }

        // Advancing by hand: the state's time moves on; triggers are consumed as a transition would.
        public void Update(float deltaTime)
        {
            if (controller == null) return;
            stateTime += deltaTime * speed;
            triggers.Clear();
        }
    }
}

namespace UnityEditor.Animations
{
    using UnityEngine;

    // The editor's controller asset, so a host or test can give an Animator the parameters a controller declares.
    public sealed class AnimatorController : RuntimeAnimatorController
    {
        public AnimatorController() { }
        public AnimatorControllerParameter[] parameters
        {
            get => declared.ToArray();
            set { declared.Clear(); if (value != null) declared.AddRange(value); }
        }
        public void AddParameter(string name, AnimatorControllerParameterType type)
            => declared.Add(new AnimatorControllerParameter { name = name, type = type });
        public void AddParameter(AnimatorControllerParameter paramater) => declared.Add(paramater);
        public void RemoveParameter(int index) => declared.RemoveAt(index);
    }
}
