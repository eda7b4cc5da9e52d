// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour (the engine is not available
// here). A component lives on one GameObject; its name is the GameObject's name.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _go;
        // Lifecycle state kept by EngineLoop.
        internal bool _awoken, _started;

        public Transform transform => _go?.transform;

        public GameObject gameObject => _go;

        public override string name
        {
            get => _go is null ? base.name : _go.name;
            set { if (_go is null) base.name = value; else _go.name = value; }
        }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
