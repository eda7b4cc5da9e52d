// Stand-in for the engine's built-in primitives behind GameObject.CreatePrimitive (the engine is
// not available here): a placeholder mesh with the primitive's bounds, the default material and
// the primitive's collider.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material _default;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!Meshes.TryGetValue(type, out Mesh mesh) || mesh == null)
                Meshes[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, Size(type)) };
            if (_default == null) _default = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = _default;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        // Cube 1 unit a side; Cylinder 2 units tall along +Y with a diameter of 1.
        private static Vector3 Size(PrimitiveType type) => type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
    }
}
