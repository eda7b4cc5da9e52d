// Stand-in for UnityEngine.Object (the engine is not available here). Holds the name and hide
// flags, treats a destroyed object as null, and offers Instantiate, Destroy, DontDestroyOnLoad and
// FindObjectsOfType over the objects this process made.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
    }

    public class Object : Il2CppSystem.Object
    {
        // Every live object in the order made; destroyed ones are swept out now and then.
        internal static readonly List<Object> All = new List<Object>();
        private static int _deadInAll;

        internal bool _destroyed;
        private string _name = "";

        public Object() { All.Add(this); }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        internal static bool Alive(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x), yNull = !Alive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y) || x.Pointer == y.Pointer;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        // Identity, so that objects stay usable as dictionary keys after they are destroyed.
        public override bool Equals(object other) => other is Object o && (ReferenceEquals(this, o) || Pointer == o.Pointer);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Copies original's whole hierarchy (original is a GameObject or Component) under parent,
        /// keeping its local values (every caller passes instantiateInWorldSpace = false).</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => (T)Cloner.Clone(original, parent, null, null);

        /// <summary>Copies original as a scene root placed at position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, position, rotation);

        /// <summary>Destroys obj at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.PendingDestroy.Add(obj);
        }

        /// <summary>Destroys obj at once; a GameObject takes its children and components with it.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) { go.DestroyTree(); return; }
            if (obj is Component c)
            {
                if (c is Transform) return; // a Transform goes only with its GameObject
                EngineLoop.SendDestroy(c);
                c.gameObject?._components.Remove(c);
            }
            obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (_destroyed) return;
            _destroyed = true;
            if (++_deadInAll > 256 && _deadInAll > All.Count / 2)
            {
                All.RemoveAll(o => o._destroyed);
                _deadInAll = 0;
            }
        }

        /// <summary>Keeps a root GameObject (or the GameObject of a component) alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            if (go.transform.parent != null)
            {
                Console.WriteLine("[Unity] DontDestroyOnLoad only works for root GameObjects: " + go.name);
                return;
            }
            go._sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        /// <summary>Every live object of type T in the loaded scenes that is active in the hierarchy
        /// (components and GameObjects), or every live object of type T for other kinds.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in All.ToArray())
            {
                if (o._destroyed || o is not T t) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go is not null && !go.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }
    }
}
