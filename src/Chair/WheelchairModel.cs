using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Vehicles;
using HarmonyLib;
using Rollin.Compat;
using Rollin.Net;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Rollin.Chair;

/*
 * A copy of a placed wheelchair prop, hung off the vehicle, so the chair looks like a
 * wheelchair.
 *
 * The copy is only for looks: its colliders and scripts are removed. The two big wheels
 * and the two casters hang from pivots on the vehicle so they can spin.
 *
 * The copy's meshes become the chair's paintable body, and after a vanilla repaint the
 * frame gets its own material back unless it wears the Chassis paint.
 */
internal static class WheelchairModel
{
    /// <summary>
    /// A frame material with exactly this name is left as it is by KeepFrameColour.
    /// </summary>
    private const string ChassisPaint = "Chassis_Paint";

    private static readonly string[] WheelMeshes = { "Wheel", "Wheel (1)", "SmallWheel", "SmallWheel (1)" };

    /*
     * The frame's own material, per renderer, keyed by the renderer's native pointer.
     */
    private static readonly Dictionary<IntPtr, Material> _frameMaterials = new Dictionary<IntPtr, Material>();

    internal static void Reset()
    {
        _frameMaterials.Clear();
    }

    internal static void Build(LandVehicle lv)
    {
        var frame = lv.transform;
        // Push.AddHandles and Push.LateTick look for this same RollinModel name.
        if (frame.Find(WheelchairType.FrameName) != null) return;

        var template = FindTemplate();
        // No holder is made before this check, so a later Build can still try again.
        if (template == null)
        {
            Core.Log.Error("[Wheelchair] no placed wheelchair prop to copy the look from - this wheelchair stays invisible.");
            return;
        }

        var holder = new GameObject(WheelchairType.FrameName).transform;
        holder.SetParent(frame, false);

        // Not keeping the world pose and then resetting the local pose puts the copy exactly on
        // the vehicle.
        var copy = Object.Instantiate(template.gameObject, holder, false);
        copy.name = "wheelchair";
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;

        // The copy is only for looks, so it neither collides nor runs the prop's scripts.
        foreach (var collider in copy.GetComponentsInChildren<Collider>(true))
            Object.Destroy(collider);
        foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            Object.Destroy(mb);

        var original = template.GetComponentsInChildren<Renderer>(true);
        var renderers = copy.GetComponentsInChildren<Renderer>(true);
        // Renderers are paired by index, which only holds while both lists have the same length.
        if (original.Length != renderers.Length)
            Core.Log.Warning("[Wheelchair] template has " + original.Length + " renderer(s), the copy "
                + renderers.Length + " - every renderer of the copy is shown.");

        int show = 0, restored = 0;
        for (var i = 0; i < renderers.Length; i++)
        {
            // The state recorded before the prop swap hid the template wins; without one, the
            // template's current state is used, and with mismatched counts everything is shown.
            var before = original.Length == renderers.Length ? PropSwap.EnabledBeforeHide(original[i]) : null;
            var on = before ?? (original.Length == renderers.Length ? original[i].enabled : true);
            if (before.HasValue) restored++;
            renderers[i].enabled = on;
            if (on) show++;
        }

        Core.Log.Msg("[Wheelchair] copy of " + template.parent.name + ": " + show + "/" + renderers.Length
            + " renderer(s) on, " + restored + " state(s) from before the swap hid the prop.");

        // Each Hang returns 1 or 0, so this counts 0 to 4 wheels on pivots.
        var wheels = 0;
        wheels += Hang(lv, holder, copy.transform, "Wheel", WheelchairType.RimRight);
        wheels += Hang(lv, holder, copy.transform, "Wheel (1)", WheelchairType.RimLeft);
        wheels += Hang(lv, holder, copy.transform, "SmallWheel", WheelchairType.CasterRight);
        wheels += Hang(lv, holder, copy.transform, "SmallWheel (1)", WheelchairType.CasterLeft);

        var paintable = PaintTargets(lv, copy.transform);

        Core.Log.Msg("[Wheelchair] look built from " + template.name + " for " + lv.name + " (net " + Ids.Of(lv)
            + "), " + wheels + "/4 wheels on pivots, " + paintable + " paintable mesh(es).");
    }

    /*
     * The first wheelchair prop body in the scene: a rigidbody named like a wheelchair,
     * not a vehicle itself, with a "wheelchair" child to copy.
     */
    internal static Transform FindTemplate()
    {
        foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
        {
            // The first rigidbody found whose name holds "wheelchair" in any case is used.
            if (rb == null || rb.name.IndexOf("wheelchair", StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (rb.GetComponent<LandVehicle>() != null) continue;   // the vehicle itself is no template
            var body = rb.transform.Find("wheelchair");
            if (body != null) return body;
        }
        return null;
    }

    /*
     * Moves the wheel's pivot onto the wheel mesh and parents the mesh to it, keeping the
     * mesh's world pose, so the wheel spins about its own centre.
     */
    private static int Hang(LandVehicle lv, Transform frame, Transform model, string meshName, string pivotName)
    {
        var mesh = model.Find(meshName);
        var pivot = WheelchairType.Find(lv.transform, pivotName);
        if (mesh == null || pivot == null)
        {
            Core.Log.Warning("[Wheelchair] '" + meshName + "' or pivot '" + pivotName + "' missing; that wheel stays fixed to the frame.");
            return 0;
        }

        // The pivot takes the frame's rotation, so the wheel spins about an axis that turns with
        // the chair.
        pivot.position = mesh.position;
        pivot.rotation = frame.rotation;
        // Keeping the world pose means the wheel stays where the prop had it.
        mesh.SetParent(pivot, true);
        return 1;
    }

    private static int PaintTargets(LandVehicle lv, Transform model)
    {
        var vc = lv.GetComponent<VehicleColor>() ?? lv.GetComponentInChildren<VehicleColor>(true);
        if (vc == null)
        {
            Core.Log.Warning("[Wheelchair] the hull has no VehicleColor - paint and neon have no body on this chair.");
            return 0;
        }

        var mine = new List<VehicleColor.BodyMesh>();
        foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Wheels are left out of the body, so the repaint never touches them.
            if (Array.IndexOf(WheelMeshes, mr.name) >= 0) continue;

            // VehicleColor paints sharedMaterials[MaterialIndex] of each body mesh.
            mine.Add(new VehicleColor.BodyMesh
            {
                Renderer = mr,
                MaterialIndex = 0,
            });

            // The frame's own material, so a vanilla repaint can be undone.
            var materials = mr.sharedMaterials;
            // Keyed by native pointer; a renderer with no first material records nothing and is
            // skipped after a repaint.
            if (materials.Length > 0 && materials[0] != null) _frameMaterials[mr.Pointer] = materials[0];
        }

        // This replaces the hull's body meshes entirely with the copy's frame meshes.
        vc.BodyMeshes = new Il2CppReferenceArray<VehicleColor.BodyMesh>(mine.ToArray());
        return mine.Count;
    }

    /*
     * Vanilla ApplyColor paints every body mesh with the chair's colour. On a wheelchair
     * each frame mesh gets its own material back afterwards.
     */
    internal static void KeepFrameColour(VehicleColor vc)
    {
        if (vc == null || vc.BodyMeshes == null) return;

        var lv = vc.GetComponentInParent<LandVehicle>();
        // Any vehicle that is not a wheelchair keeps vanilla's colour.
        if (!WheelchairType.Is(lv)) return;

        int fixedCount = 0, wears = 0;
        foreach (var bm in vc.BodyMeshes)
        {
            if (bm == null || bm.Renderer == null) continue;
            // Only meshes recorded in PaintTargets are put back.
            if (!_frameMaterials.TryGetValue(bm.Renderer.Pointer, out var was) || was == null) continue;

            var materials = bm.Renderer.sharedMaterials;
            if (bm.MaterialIndex < 0 || bm.MaterialIndex >= materials.Length) continue;

            // A frame wearing the Chassis paint keeps it.
            var current = materials[bm.MaterialIndex];
            if (current != null && current.name == ChassisPaint) { wears++; continue; }

            // Already the frame's own material: nothing is written and nothing is counted.
            if (Interop.Same(current, was)) continue;

            // sharedMaterials hands out a copy of the array, so the change only takes effect once
            // it is assigned back.
            materials[bm.MaterialIndex] = was;
            bm.Renderer.sharedMaterials = materials;
            fixedCount++;
        }

        Core.Log.Msg("[Wheelchair] net " + Ids.Of(lv) + ": vanilla tinted the frame, " + fixedCount
            + " mesh(es) back to the chair's own look" + (wears > 0 ? ", " + wears + " keep the Chassis paint." : "."));
    }

    internal static bool IsWheelMesh(string name)
    {
        return Array.IndexOf(WheelMeshes, name) >= 0;
    }

    /*
     * Runs after vanilla ApplyColor to put the frame's own look back.
     */
    [HarmonyPatch(typeof(VehicleColor), nameof(VehicleColor.ApplyColor))]
    internal static class FrameColourPatch
    {
        private static void Postfix(VehicleColor __instance)
        {
            // The error is logged here instead of escaping into vanilla ApplyColor.
            try { KeepFrameColour(__instance); }
            catch (Exception ex) { Core.Log.Error("[Wheelchair] putting the frame's own look back after a vanilla repaint failed: " + ex); }
        }
    }
}
