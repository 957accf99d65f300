// Stand-in for UnityEngine's GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject (Unity is not
// available here): the real object model — components, hierarchy, active state, the lifecycle calls, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachRaw(rect ? new RectTransform() : new Transform());
            sceneData = SceneManager.ActiveData;
            sceneData?.roots.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal static GameObject NewAsset(string name)
        {
            var go = new GameObject(name);
            go.MoveToScene(null);
            return go;
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag is set that is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new Scene(sceneData);
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && sceneData != null
            && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) PlayerLoop.Activate(this);
            else PlayerLoop.Deactivate(this);
        }

        internal void AttachRaw(Component c)
        {
            c.attachedTo = this;
            components.Add(c);
        }

        internal void MoveToScene(SceneData data)
        {
            if (transform.parent != null) transform.SetParent(null, true);
            sceneData?.roots.Remove(this);
            SetSceneDeep(data);
            data?.roots.Add(this);
        }

        internal void SetSceneDeep(SceneData data)
        {
            sceneData = data;
            foreach (Transform child in transform) child.gameObject.SetSceneDeep(data);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in req.Types)
                    if (t == typeof(RectTransform) && !(transform is RectTransform)) UseRectTransform();
                    else if (t != null && GetComponent(t) == null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            var c = (Component)Activator.CreateInstance(type, true);
            AttachRaw(c);
            if (activeInHierarchy) PlayerLoop.Added(c);
            return c;
        }

        // A UI component turns the plain Transform into a RectTransform, keeping its place in the hierarchy.
        void UseRectTransform()
        {
            var old = transform;
            var rect = new RectTransform();
            rect.attachedTo = this;
            rect.CopyLocal(old);
            var parent = old.parent;
            int index = old.GetSiblingIndex();
            if (parent != null) { old.SetParentRaw(null); rect.SetParentRaw(parent); rect.SetSiblingIndex(index); }
            foreach (Transform child in old) child.SetParentRaw(rect);
            components[0] = rect;
            old.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeSelf) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && t.gameObject.sceneData != null) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var root in SceneManager.LoadedData.SelectMany(s => s.roots).ToArray())
            {
                if (!root.activeInHierarchy) continue;
                if (!name.Contains('/'))
                {
                    var hit = root.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);
                    if (hit != null) return hit.gameObject;
                }
                else
                {
                    var path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (root.name == path.Substring(0, slash))
                    {
                        var hit = root.transform.Find(path.Substring(slash + 1));
                        if (hit != null && hit.gameObject.activeInHierarchy) return hit.gameObject;
                    }
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is empty apart from its name, and no material is assigned. Unity gives
            // primitives its built-in meshes and the default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // A Quad gets a BoxCollider here, where Unity gives a Quad a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal readonly Dictionary<Object, Object> cloneMap = new Dictionary<Object, Object>();
        internal Component Counterpart(Component original) => cloneMap.TryGetValue(original, out var c) ? (Component)c : null;

        internal static GameObject CloneTree(GameObject src, Transform parent, bool worldSpace, Vector3? pos = null, Quaternion? rot = null)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneNode(src, map);
            clone.name = src.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Key is Transform ft) ((Transform)pair.Value).CopyLocal(ft);
            clone.sceneData?.roots.Remove(clone);
            clone.SetSceneDeep(parent != null ? parent.gameObject.sceneData : SceneManager.ActiveData);
            if (parent == null) clone.sceneData?.roots.Add(clone);
            else
            {
                clone.transform.SetParentRaw(parent);
                if (worldSpace && pos == null)
                {
                    clone.transform.position = src.transform.position;
                    clone.transform.rotation = src.transform.rotation;
                }
            }
            if (pos != null) { clone.transform.position = pos.Value; clone.transform.rotation = rot.Value; }
            foreach (var pair in map) clone.cloneMap[pair.Key] = pair.Value;
            if (clone.activeInHierarchy) PlayerLoop.Activate(clone);
            return clone;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name);
            go.sceneData?.roots.Remove(go);
            go.sceneData = null;
            if (src.transform is RectTransform) { go.components.Clear(); go.AttachRaw(new RectTransform()); }
            go.activeSelfValue = src.activeSelfValue;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.components.Skip(1))
            {
                if (c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachRaw(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform)
            {
                var cc = CloneNode(child.gameObject, map);
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || t.Namespace != null && t.Namespace.StartsWith("UnityEngine") || t.Namespace != null && t.Namespace.StartsWith("Unity.");
                    if (!serialized || f.Name == "attachedTo") continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType) return v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) list.Add(CopyValue(e, map));
                return list;
            }
            if (type.IsSerializable && type.GetConstructor(Type.EmptyTypes) != null && !(v is Delegate))
            {
                var copy = Activator.CreateInstance(type);
                CopyFields(v, copy, map);
                return copy;
            }
            return v;
        }

        internal override void OnEngineDestroy()
        {
            base.OnEngineDestroy();
            foreach (var c in components) c.destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject attachedTo;
        public GameObject gameObject => attachedTo;
        public Transform transform => attachedTo?.transform;
        public override string name { get => attachedTo?.name; set { if (attachedTo != null) attachedTo.name = value; } }
        public string tag { get => attachedTo.tag; set => attachedTo.tag = value; }
        public bool CompareTag(string t) => attachedTo.CompareTag(t);
        public T GetComponent<T>() => attachedTo.GetComponent<T>();
        public T[] GetComponents<T>() => attachedTo.GetComponents<T>();
        public T GetComponentInChildren<T>() => attachedTo.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => attachedTo.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => attachedTo.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => attachedTo.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => attachedTo.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        [NonSerialized] internal bool awoken, enabledCalled, started;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (attachedTo == null || !attachedTo.activeInHierarchy || destroyed) return;
                if (value) PlayerLoop.Enable(this);
                else PlayerLoop.Disable(this);
            }
        }
        public bool isActiveAndEnabled => enabledValue && !destroyed && attachedTo != null && attachedTo.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine");
            if (!isActiveAndEnabled && !(attachedTo != null && attachedTo.activeInHierarchy))
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopAllCoroutines() => PlayerLoop.StopCoroutines(this, null);

        public void Invoke(string methodName, float time) => PlayerLoop.Invoke(this, methodName, time, -1f);
        public void CancelInvoke() => PlayerLoop.CancelInvoke(this, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            PlayerLoop.CallMagic(so, "Awake");
            PlayerLoop.CallMagic(so, "OnEnable");
            return so;
        }
        internal ScriptableObject CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            GameObject.CopyFields(this, copy, new Dictionary<Object, Object>());
            copy.name = name + "(Clone)";
            return copy;
        }
    }
}
