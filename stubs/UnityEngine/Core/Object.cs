// Stand-in for UnityEngine's Object and its attributes (Unity is not available here): a destroyed object
// compares equal to null, Destroy waits for the end of the frame (DestroyImmediate does not), Instantiate
// clones a GameObject with its children and its components' fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string ownName;

        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            PlayerLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) PlayerLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // This stub moves the root of any object's hierarchy to the kept scene. Unity acts
            // only on root GameObjects, or on components attached to them, and warns otherwise.
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object
            => PlayerLoop.FindAll(typeof(T), inactive == FindObjectsInactive.Include).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => PlayerLoop.FindAll(typeof(T), inactive == FindObjectsInactive.Include).OfType<T>().ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original is ScriptableObject so) return (T)(Object)so.CloneAsset();
            var srcGo = original as GameObject ?? (original as Component).gameObject;
            var clone = GameObject.CloneTree(srcGo, parent, instantiateInWorldSpace);
            return original is GameObject ? (T)(Object)clone : (T)(Object)clone.Counterpart(original as Component);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var srcGo = original as GameObject ?? (original as Component).gameObject;
            var clone = GameObject.CloneTree(srcGo, parent, true, position, rotation);
            return original is GameObject ? (T)(Object)clone : (T)(Object)clone.Counterpart(original as Component);
        }

        internal virtual void OnEngineDestroy() { destroyed = true; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// These stubs discard their arguments. Unity's own attributes keep them as readonly fields
    /// (header, tooltip, min and max).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Field)] public class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity also offers a three-type constructor and stores the types in separate fields, not
        /// a Types array.
        /// </summary>
        public RequireComponent(Type t) { Types = new[] { t }; }
        public RequireComponent(Type t, Type t2) { Types = new[] { t, t2 }; }
        public Type[] Types { get; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
