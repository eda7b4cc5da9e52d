using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Rollin.Tuning;

/// <summary>
/// Meshes borrowed from the game's own prefabs.
///
/// Find the object a vanilla vehicle or item already carries and copy it. Nothing is vendored,
/// nothing dumped from an asset bundle, nothing ripped.
///
/// A source is found once. A key that does not resolve is logged and remembered as missing until
/// <see cref="Reset"/>.
/// </summary>
internal static class GameMeshes
{
    internal const string RimSport = "rim_sport";
    internal const string RimMuscle = "rim_muscle";
    internal const string Tailpipe  = "tailpipe";
    internal const string Lightbar  = "lightbar";
    internal const string JerryCan  = "jerrycan";
    internal const string Box       = "box";
    internal const string Umbrella  = "umbrella";
    internal const string Radio     = "radio";
    internal const string Gnome     = "gnome";

    internal static readonly string[] All =
    {
        RimSport, RimMuscle, Tailpipe, Lightbar, JerryCan, Box, Umbrella, Radio, Gnome,
    };

    private static readonly Dictionary<string, Transform> _found
        = new Dictionary<string, Transform>(StringComparer.Ordinal);
    private static readonly HashSet<string> _missing = new HashSet<string>(StringComparer.Ordinal);

    // Levels of detail, impostors and collision - none of them the object.
    private static readonly Regex Skip = new Regex(@"LOD\s*_?[1-9]|Impostor|Convex|Collider",
                                                   RegexOptions.IgnoreCase);

    /// <summary>The vanilla object under <paramref name="key"/>, or null. Never a copy - do not set a parent on it.</summary>
    internal static Transform Source(string key)
    {
        // A cached entry can be a destroyed Unity object, which compares equal to null; it then
        // falls through and is looked up again.
        if (_found.TryGetValue(key, out Transform t) && t != null) return t;
        // A key that failed once stays missing until Reset, so the lookup and its error are not
        // repeated on every call.
        if (_missing.Contains(key))                                return null;

        // An exception while searching counts the same as not finding the object: the key is
        // marked missing and null is returned.
        try { t = Find(key); }
        catch (Exception e)
        {
            Core.Log.Error($"[GameMeshes] looking up '{key}' failed: {e}");
            t = null;
        }

        if (t == null)
        {
            // An unknown key also ends up here, so a typo is logged once and then stays quiet
            // until Reset.
            _missing.Add(key);
            // No source means the part shows nothing, and that has to be visible.
            Core.Log.Error($"[GameMeshes] no game mesh for '{key}' - the part shows nothing.");
            return null;
        }

        _found[key] = t;
        Core.Log.Msg($"[GameMeshes] '{key}' from {PathOf(t)}.");
        return t;
    }

    /// <summary>Try again next time - for a source that was not loaded when first asked for, a vehicle being the example.</summary>
    internal static void Reset()
    {
        // Both sets are cleared together, so a key is never in both at once.
        _found.Clear();
        _missing.Clear();
    }

    private static Transform Find(string key)
    {
        switch (key)
        {
            case RimSport:  return Vehicle("cheetah",  "SportsCarWheel_FL/ModelContainer/Model/Sports car wheel/sports car wheel");
            case RimMuscle: return Vehicle("hounddog", "MuscleCarWheel_FR/ModelContainer/Model/Muscle Car Wheel/muscle car wheel");
            case Tailpipe:  return Vehicle("bruiser",  "SUV/suv/TailPipe");
            case Lightbar:  return Vehicle("bruiser_police", "SUV/Lightbar/lightbar");

            case JerryCan:
                return Item("gasoline", "jerry can");

            case Box:
                // Several loaded objects are named "smallbox"; the one with a child "Box" is
                // taken.
                return Named("smallbox", null, "Box");

            case Umbrella:
                return Resource("equippables/umbrella/Umbrella_TP", "Umbrella (Static)");

            case Radio:
                // A decoration mesh, chosen by its mesh name.
                return Named("SM_Item_Radio_01", "SM_Item_Radio_01", null);

            case Gnome:
                // The key's own value is the object name searched for, so changing the constant
                // changes the lookup.
                return Named(Gnome, null, "Beard");

            default:
                Core.Log.Error($"[GameMeshes] unknown source '{key}'.");
                return null;
        }
    }

    // ---- light materials --------------------------------------------------------------------

    /// <summary>
    /// The game's own red/blue lens materials, taken from the PoliceLight beside the lightbar.
    /// Returns false when there is none or it has no on materials.
    /// </summary>
    internal static bool LightbarMaterials(out Material redOn, out Material redOff,
                                           out Material blueOn, out Material blueOff)
    {
        // The out values must be set on every path, including the early return.
        redOn = redOff = blueOn = blueOff = null;

        Transform bar      = Source(Lightbar);
        // The PoliceLight is looked for on the lightbar's direct parent, so a source found by the
        // fallback search at a different depth has no PoliceLight and returns false.
        Transform parent   = bar != null ? bar.parent : null;
        PoliceLight police = parent != null ? parent.GetComponent<PoliceLight>() : null;
        if (police == null)
        {
            Core.Log.Warning("[GameMeshes] no PoliceLight beside the lightbar - the lenses keep their off colour.");
            return false;
        }

        redOn = police.RedOnMat; redOff = police.RedOffMat;
        blueOn = police.BlueOnMat; blueOff = police.BlueOffMat;
        // The off materials may be null even when this returns true; only the on materials are
        // required.
        bool ok = redOn != null && blueOn != null;
        if (!ok) Core.Log.Warning("[GameMeshes] the PoliceLight has no on materials - the lenses keep their off colour.");
        return ok;
    }

    // ---- finders ------------------------------------------------------------------------------

    private static Transform Vehicle(string code, string path)
    {
        VehicleManager vm = NetworkSingleton<VehicleManager>.Instance;
        if (vm == null) { Core.Log.Warning($"[GameMeshes] no VehicleManager yet for '{code}'."); return null; }

        LandVehicle v = vm.GetVehiclePrefab(code);
        if (v == null) { Core.Log.Warning($"[GameMeshes] the game has no vehicle '{code}'."); return null; }

        // Transform.Find with a slash path walks exact child names level by level, and one renamed
        // level makes it fail.
        Transform t = v.transform.Find(path);
        if (t != null) return t;

        // The scene name wins where it resolves, and where it does not the mesh is still out there
        // somewhere - take it by name rather than leave the part blank. Only ever inside the
        // vehicle, so this cannot reach anything else.
        string leaf = path.Substring(path.LastIndexOf('/') + 1);
        // Descendant returns the first match in depth-first order, so if two children share the
        // leaf name the earlier one wins.
        t = Descendant(v.transform, leaf);
        Core.Log.Warning($"[GameMeshes] '{code}' has no '{path}'" +
                         (t != null ? $", took {PathOf(t)} instead." : "."));
        return t;
    }

    private static Transform Item(string id, string child)
    {
        ItemDefinition item = Registry.GetItem(id);
        if (item == null) { Core.Log.Warning($"[GameMeshes] the game has no item '{id}'."); return null; }

        StorableItemDefinition si = item.TryCast<StorableItemDefinition>();
        StoredItem model = si != null ? si.StoredItem : null;
        if (model == null) { Core.Log.Warning($"[GameMeshes] item '{id}' has no stored model."); return null; }

        // Searches the whole stored model, inactive children included.
        Transform t = Descendant(model.transform, child);
        if (t == null) Core.Log.Warning($"[GameMeshes] item '{id}' has no '{child}' under {model.name}.");
        return t;
    }

    // ---- Resources, for objects with no prefab object of their own ----

    /// <summary>
    /// Load a packed model and take one descendant. Returns null with a warning when the path or
    /// the object is not there.
    /// </summary>
    private static Transform Resource(string path, string child)
    {
        // Resources.Load returns the prefab asset itself, not an instance; Copy never changes it.
        GameObject prefab = Resources.Load<GameObject>(path);
        if (prefab == null) { Core.Log.Warning($"[GameMeshes] no Resources prefab '{path}'."); return null; }
        Transform t = Descendant(prefab.transform, child);
        if (t == null) Core.Log.Warning($"[GameMeshes] '{path}' has no '{child}'.");
        return t;
    }

    /// <summary>First loaded object with the given name that has the child <paramref name="child"/> (when not null),
    /// the mesh <paramref name="mesh"/> (when not null) and no batched mesh. Several objects can share
    /// a name; this is how the right one is chosen.</summary>
    private static Transform Named(string name, string mesh, string child)
    {
        int seen = 0;
        // FindObjectsOfTypeAll also returns inactive objects and prefab assets that are not in a
        // scene, so the result can depend on what has been loaded so far.
        foreach (Transform t in Resources.FindObjectsOfTypeAll<Transform>())
        {
            if (t == null || t.name != name) continue;
            // Counts only name matches, so the warning can tell "no such name" (0) apart from
            // "name found but no usable object".
            seen++;
            // Only direct children are checked here, not deeper descendants.
            if (child != null && t.Find(child) == null) continue;
            if (mesh != null)
            {
                MeshFilter f = t.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null || f.sharedMesh.name != mesh) continue;
            }
            // A batched combined mesh holds every object that shared a material in one asset.
            if (Batched(t)) continue;
            return t;
        }
        Core.Log.Warning($"[GameMeshes] {seen} object(s) named '{name}', none with {mesh ?? child} and its own mesh.");
        return null;
    }

    /// <summary>Whether any mesh under this transform is a combined one other objects also draw.</summary>
    private static bool Batched(Transform t)
    {
        foreach (MeshFilter f in t.GetComponentsInChildren<MeshFilter>(true))
            if (f.sharedMesh != null && f.sharedMesh.name.StartsWith("Combined Mesh", StringComparison.Ordinal)) return true;
        return false;
    }

    private static Transform Descendant(Transform root, string name)
    {
        // Includes root itself and inactive objects; root matches first when its own name equals
        // the one searched for.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    private static string PathOf(Transform t)
    {
        string s = t.name;
        // Builds the path from the leaf upward, e.g. parent "SUV" and child "TailPipe" give
        // "SUV/TailPipe".
        for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }

    // ---- copy ---------------------------------------------------------------------------------

    /// <summary>
    /// Copy the source's meshes under <paramref name="parent"/>, at its origin with the source's
    /// world rotation and scale. <paramref name="fallback"/> fills any material slot the source
    /// leaves empty.
    /// Returns null when the source is missing.
    /// </summary>
    internal static Transform Copy(string key, Transform parent, Material fallback = null)
    {
        Transform src = Source(key);
        if (src == null) return null;

        // The source is never reparented or changed; only new GameObjects are made.
        Transform t = CopyNode(src, parent, fallback);
        t.localPosition = Vector3.zero;
        // The world rotation and lossy scale become the copy's local values, so the copy looks the
        // same relative to the new parent as the source did in the world. Its world position is
        // dropped.
        t.localRotation = src.rotation;
        t.localScale    = src.lossyScale;
        return t;
    }

    private static Transform CopyNode(Transform src, Transform parent, Material fallback)
    {
        GameObject go = new GameObject(src.name);
        Transform t   = go.transform;
        // worldPositionStays false, so the local values set next are taken as they are.
        t.SetParent(parent, false);
        t.localPosition = src.localPosition;
        t.localRotation = src.localRotation;
        t.localScale    = src.localScale;

        MeshFilter    f = src.GetComponent<MeshFilter>();
        MeshRenderer  r = src.GetComponent<MeshRenderer>();

        // A node without both a mesh and a renderer is still copied as an empty transform, so its
        // children keep their offsets.
        if (f != null && f.sharedMesh != null && r != null)
        {
            go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
            MeshRenderer dst = go.AddComponent<MeshRenderer>();

            Il2CppReferenceArray<Material> mats = r.sharedMaterials;
            bool any = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // A null slot takes the fallback. When the fallback is null too, the slot stays
                // null and the submesh is not drawn.
                if (mats[i] != null) { any = true; continue; }
                // Keep the slot filled with the fallback.
                mats[i] = fallback;
            }
            // Warns only when every slot was null and there is nothing to fill them.
            if (!any && fallback == null)
                Core.Log.Warning($"[GameMeshes] {src.name} has no material and no fallback.");
            dst.sharedMaterials = mats;
        }

        for (int i = 0; i < src.childCount; i++)
        {
            Transform child = src.GetChild(i);
            // Level-of-detail, impostor and collider children are left out, together with
            // everything under them.
            if (Skip.IsMatch(child.name))                                 continue;
            // Only a light with no mesh and no children is skipped; a light on a node with a mesh
            // or children is copied without its Light component, because CopyNode copies only mesh
            // components.
            if (child.GetComponent<Light>() != null && child.GetComponent<MeshFilter>() == null && child.childCount == 0)
                continue; // a leaf spot only; an empty parent part keeps its spots
            CopyNode(child, t, fallback);
        }
        return t;
    }

    /// <summary>
    /// The bounding box of every mesh under <paramref name="root"/>, in <paramref name="space"/>'s
    /// local space.
    /// </summary>
    internal static Bounds Measure(Transform space, Transform root)
    {
        // With no mesh under root this returns zero-sized bounds at the origin.
        Bounds b = new Bounds();
        bool first = true;
        foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) continue;
            Bounds m = f.sharedMesh.bounds;
            // The bits of i pick min or max on each axis. For example, i = 5 (binary 101) gives
            // (max.x, min.y, max.z). Together the eight values cover every corner, so rotated
            // meshes are measured correctly.
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) == 0 ? m.min.x : m.max.x,
                                        (i & 2) == 0 ? m.min.y : m.max.y,
                                        (i & 4) == 0 ? m.min.z : m.max.z);
                Vector3 p = space.InverseTransformPoint(f.transform.TransformPoint(c));
                // The first corner seeds the box. Encapsulating into a default Bounds would always
                // include the origin.
                if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                else        b.Encapsulate(p);
            }
        }
        return b;
    }

    /// <summary>What a source is, for the console: where it comes from and what a copied spawn holds.</summary>
    internal static string Describe(string key)
    {
        Transform src = Source(key);
        if (src == null) return $"{key}: missing";

        // A temporary parent, so the copy can be measured in its own local space.
        GameObject holder = new GameObject("rollin_probe");
        try
        {
            // Source hits the cache here, because the key was resolved just above.
            Transform t = Copy(key, holder.transform, null);
            Bounds b    = Measure(holder.transform, t);
            // This counts renderers, not distinct materials.
            int renderers = t.GetComponentsInChildren<MeshRenderer>(true).Length;
            HashSet<string> names = new HashSet<string>();
            foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in r.sharedMaterials)
                    names.Add(m == null ? "null" : m.name + " (" + (m.shader != null ? m.shader.name : "no shader") + ")");
            return $"{key}: {PathOf(src)}, {renderers} renderer(s), size {b.size.ToString("F2")}, {string.Join(", ", names)}";
        }
        finally
        {
            // Destroy is deferred to the end of the frame, so the probe exists until then, but the
            // returned string is already built.
            UnityEngine.Object.Destroy(holder);
        }
    }
}
