// Stand-in for UnityEngine's Transform and RectTransform (Unity is not available here): the real hierarchy with
// local and world position, rotation and scale; a RectTransform keeps its layout values as plain state.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        /// <summary>
        /// A root object always reports 0 here, while Unity returns its position among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Root objects are not reordered in this stub, while Unity moves them within the
            // scene's root order.
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Max(0, Math.Min(index, parentValue.children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentValue) if (t == other) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentValue) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool was = gameObject.activeInHierarchy;
            var go = gameObject;
            if (parentValue == null) go.sceneData?.roots.Remove(go);
            SetParentRaw(p);
            if (p == null)
            {
                go.SetSceneDeep(go.sceneData ?? SceneManagement.SceneManager.ActiveData);
                go.sceneData?.roots.Add(go);
            }
            else go.SetSceneDeep(p.gameObject.sceneData);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool now = go.activeInHierarchy;
            if (now && !was) PlayerLoop.Activate(go);
            else if (was && !now) PlayerLoop.Deactivate(go);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        internal void SetParentRaw(Transform p)
        {
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
        }

        internal virtual void CopyLocal(Transform from)
        {
            localPos = from.localPos; localRot = from.localRot; localScl = from.localScl;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentValue == null ? localPos : parentValue.TransformPoint(localPos);
            set => localPos = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRot : parentValue.rotation * localRot;
            set => localRot = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue == null ? localScl : Vector3.Scale(parentValue.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = rotation * Vector3.Scale(lossyScale, p);
            return position + local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var d = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Rotate(Vector3 euler, Space space)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRot = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space space) => Rotate(new Vector3(x, y, z), space);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir, worldUp);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        /// <summary>
        /// In this stub, anchoredPosition is read and written directly as the x and y of
        /// localPosition, ignoring anchors and the parent's rect. In Unity it is measured from the
        /// anchor reference point, so the two differ unless the anchors sit at the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        public Rect rect
        {
            get
            {
                var ps = ParentSize;
                var size = new Vector2((anchorMax.x - anchorMin.x) * ps.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ps.y + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLocal(Transform from)
        {
            base.CopyLocal(from);
            if (from is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta;
            }
        }
    }
}
