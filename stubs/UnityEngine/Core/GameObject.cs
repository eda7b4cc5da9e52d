// Stand-in for UnityEngine.GameObject (the engine is not available here): a named node with
// components, a Transform, an active flag, a layer and a tag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Cylinder = 2, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        // Meaningful on roots: the scene the object belongs to (see SceneManager).
        internal int _sceneHandle;
        // A Resources asset (not in a scene): never active in the hierarchy, not found by FindObjectsOfType.
        internal bool _asset;

        public GameObject(string name) : this(name, typeof(Transform)) { }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            _sceneHandle = SceneManagement.SceneManager.ActiveHandle;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t._go = this;
            _components.Add(t);
            Transform.Roots.Add(t);
        }

        public Transform transform => (Transform)_components[0];

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf) return false;
                Transform p = transform._parent;
                return p is null ? !_asset : p._go.activeInHierarchy;
            }
        }

        internal GameObject Root
        {
            get
            {
                Transform t = transform;
                while (t._parent is not null) t = t._parent;
                return t._go;
            }
        }

        internal int SceneHandle => Root._sceneHandle;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) EngineLoop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a component of the given type; Awake runs at once when the object is active.</summary>
        internal Component AddComponent(Type type)
        {
            Component c = AddComponentQuiet(type);
            if (activeInHierarchy) EngineLoop.Awake(c);
            return c;
        }

        // Adds without running Awake (Instantiate runs it once the whole copy is built).
        internal Component AddComponentQuiet(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                // Like Unity: a RectTransform replaces the plain Transform in place.
                var t = (Transform)Activator.CreateInstance(type, true);
                t._go = this;
                t.TakeOver(transform);
                _components[0] = t;
                return t;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c._go = this;
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (!c._destroyed && c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>This object's and its descendants' components of type T, depth first in
        /// sibling order; inactive objects are skipped unless includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components.ToArray())
                if (!c._destroyed && c is T t) found.Add(t);
            foreach (Transform child in go.transform._children.ToArray())
                Collect(child._go, includeInactive, found);
        }

        /// <summary>The first component of type T on this object or its parents, nearest first.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t._parent)
            {
                T found = t._go.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

        // Destroys this object, its descendants and their components at once.
        internal void DestroyTree()
        {
            var all = new List<GameObject>();
            Gather(this, all);
            foreach (GameObject go in all)
                foreach (Component c in go._components.ToArray()) EngineLoop.SendDestroy(c);
            Transform t = transform;
            if (t._parent is not null) t._parent._children.Remove(t);
            else Transform.Roots.Remove(t);
            foreach (GameObject go in all)
            {
                foreach (Component c in go._components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        private static void Gather(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.transform._children) Gather(child._go, all);
        }
    }
}
