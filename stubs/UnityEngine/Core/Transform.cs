// Stand-in for the game engine (UnityEngine): Transform hierarchy with local/world pose, and RectTransform holding its layout values.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (!(t.parentValue is null)) t = t.parentValue; return t; } }
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentValue is null ? p : parentValue.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (!(parentValue is null)) position = parentValue.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotation) * (position - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Vector3.Scale(localScale, vector);
            return parentValue is null ? v : parentValue.TransformVector(v);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 direction = worldPosition - position;
            if (direction.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(direction, worldUp);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is object && parent.destroyed) parent = null;
            if (ReferenceEquals(parent, parentValue) || (parent is object && parent.IsChildOf(this))) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent is null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            EngineLoop.RefreshTree(gameObject);
        }

        internal void SetParentRaw(Transform parent)
        {
            int sceneHandle = gameObject.scene.handle;
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
            gameObject.sceneHandle = sceneHandle;
        }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t is null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.parentValue)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        public int GetSiblingIndex() => parentValue is null ? gameObject.scene.GetRootGameObjects().ToList().IndexOf(gameObject) : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // Does nothing for a root object here, whereas Unity reorders root objects within
            // their scene.
            if (parentValue is null) return;
            List<Transform> list = parentValue.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal RectTransform ReplaceWithRect()
        {
            var rect = (RectTransform)EngineLoop.CreateComponent(gameObject, typeof(RectTransform));
            gameObject.components.Remove(rect);
            gameObject.components[gameObject.components.IndexOf(this)] = rect;
            rect.localPosition = localPosition;
            rect.localRotation = localRotation;
            rect.localScale = localScale;
            rect.parentValue = parentValue;
            if (parentValue is object) parentValue.children[parentValue.children.IndexOf(this)] = rect;
            foreach (Transform child in children)
            {
                child.parentValue = rect;
                rect.children.Add(child);
            }
            children.Clear();
            parentValue = null;
            Unregister();
            return rect;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Stored apart from localPosition and never moves the Transform, whereas in Unity setting
        /// either one changes the other.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = ParentSize();
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.y, 0f));
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            Vector2 delta = sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }

        /// <summary>
        /// Empty here: rect and the corners are worked out from the fields on every read, so there
        /// is no cached layout to refresh as in Unity.
        /// </summary>
        public void ForceUpdateRectTransforms() { }

        private Vector2 ParentSize()
        {
            if (!(parentValue is RectTransform p)) return Vector2.zero;
            Rect r = p.rect;
            return new Vector2(r.width, r.height);
        }
    }
}
