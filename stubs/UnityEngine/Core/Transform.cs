// Stand-in for UnityEngine's Transform and RectTransform (the engine is not available here).
// Keeps the local pose and the parent tree; world values are worked out through the parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        // Scene roots in the order they became roots (the sibling order of roots).
        internal static readonly List<Transform> Roots = new List<Transform>();

        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Transform parent => _parent;

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>The direct child with this name (inactive ones too); a slash path walks one level
        /// per part. Null when a level is missing.</summary>
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur._children)
                    if (!c._destroyed && c._go.name == part) { next = c; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        /// <summary>worldPositionStays keeps the world pose (the local values are recomputed);
        /// otherwise the local values are kept. A null parent makes the object a scene root.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && (parent._destroyed || parent.IsChildOf(this))) return;
            if (ReferenceEquals(parent, _parent)) return;

            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if (_parent is not null)
            {
                if (parent is null) _go._sceneHandle = _go.SceneHandle;
                _parent._children.Remove(this);
            }
            else Roots.Remove(this);

            _parent = parent;
            if (parent is not null) parent._children.Add(this);
            else Roots.Add(this);

            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                _localScale = parent is null ? ws : Divide(ws, parent.lossyScale);
            }
            if (_go.activeInHierarchy) EngineLoop.AwakeTree(_go);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>A point in this transform's local space, in world space.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return _parent is null ? v : _parent.TransformPoint(v);
        }

        /// <summary>A world point, in this transform's local space.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 v = _parent is null ? position : _parent.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(_localRotation) * (v - _localPosition), _localScale);
        }

        /// <summary>True for this transform itself and for any descendant of parent.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; t is not null; t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>The index among the parent's children, or among the roots of the scene.</summary>
        public int GetSiblingIndex()
        {
            if (_parent is not null) return _parent._children.IndexOf(this);
            int scene = _go._sceneHandle, i = 0;
            foreach (Transform r in Roots)
            {
                if (ReferenceEquals(r, this)) return i;
                if (r._go._sceneHandle == scene) i++;
            }
            return -1;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
            => new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        // Takes the place of the GameObject's previous transform (AddComponent<RectTransform>).
        internal void TakeOver(Transform old)
        {
            _parent = old._parent;
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _children.AddRange(old._children);
            foreach (Transform c in _children) c._parent = this;
            List<Transform> siblings = _parent is null ? Roots : _parent._children;
            int i = siblings.IndexOf(old);
            if (i >= 0) siblings[i] = this; else siblings.Add(this);
            old._children.Clear();
            old.MarkDestroyed();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
