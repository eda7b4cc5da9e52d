// Stand-in for UnityEngine's rendering classes (Renderer, MeshRenderer, MeshFilter, Mesh, Material, Shader,
// Light, Camera, Canvas) and UnityEngine.Rendering (the engine is not available here). They hold what is set
// on them; Renderer.bounds is the world box of its mesh.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public struct SubMeshDescriptor
    {
        // In mesh space.
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Point = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        // Returns a copy: changes reach the renderer only when the array is assigned back.
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>((Material[])_materials.Clone());
            set
            {
                var list = new Material[value == null ? 0 : value.Length];
                for (int i = 0; i < list.Length; i++) list[i] = value[i];
                _materials = list;
            }
        }

        // Slot 0 of sharedMaterials.
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        // World-space axis-aligned box around the mesh's bounds; a point at the transform without a mesh.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = MeshForBounds();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform, mesh.bounds);
            }
        }

        protected virtual Mesh MeshForBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f == null ? null : f.sharedMesh;
        }

        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var box = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                box.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return box;
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        // Shared, not copied: two filters given the same mesh draw the same mesh.
        public Mesh sharedMesh { get; set; }
    }

    // Meshes are built by code: new Mesh { name = .., bounds = .. }, subMeshCount, SetSubMesh.
    public class Mesh : Object
    {
        private SubMeshDescriptor[] _subMeshes = new SubMeshDescriptor[1];

        public Mesh() { }

        // In mesh space.
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _subMeshes.Length;
            set => System.Array.Resize(ref _subMeshes, System.Math.Max(0, value));
        }

        public SubMeshDescriptor GetSubMesh(int index) => _subMeshes[index];
        public void SetSubMesh(int index, SubMeshDescriptor desc) => _subMeshes[index] = desc;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        // The main colour: "_BaseColor" (URP) or "_Color"; white when neither is set.
        public Color color
        {
            get => _colors.TryGetValue("_BaseColor", out var c) || _colors.TryGetValue("_Color", out c) ? c : Color.white;
            set { _colors["_Color"] = value; _colors["_BaseColor"] = value; }
        }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public float GetFloat(string name) => _floats.TryGetValue(name, out var f) ? f : 0f;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        // Every shader name is available here; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out var s) || s == null) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public class Camera : Behaviour
    {
        // The first enabled camera active in the hierarchy tagged "MainCamera", else the first enabled active one.
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    first ??= c;
                }
                return first;
            }
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}
