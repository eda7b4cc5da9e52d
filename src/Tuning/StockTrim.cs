/*
 * Paints the chair's trim submeshes when the 'paint2' tuning changes, or restores them. A
 * TuningChanged event for a wheelchair leads to Apply. Apply finds the frame model and walks its
 * mesh renderers, skipping wheels and added parts. It moves each submesh's bounds into frame space
 * and classifies the submesh by position. The first material seen in each trim slot is cached in
 * _own, and that cache supplies the material when no trim paint is chosen. Reset clears the cache
 * and the once-only warning flag.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Chassis.Api;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;
using Rollin.Compat;
using Rollin.Chair;
using Rollin.Net;

namespace Rollin.Tuning
{
    /// <summary>
    /// Paints the chair model's own trim - grip, armrests and footrest - with the
    /// 'paint2' tune, and puts each slot's own material back when no trim paint
    /// is chosen. Every other submesh is left alone.
    /// </summary>
    internal static class StockTrim
    {
        /// <summary>One owned material per (renderer, submesh), so the default look
        /// puts back that slot's own material and not a neighbouring submesh's.</summary>
        private static readonly Dictionary<KeyValuePair<nint, int>, Material> _own = new();
        /// <summary>
        /// Makes sure the material-count warning is logged only once until Reset.
        /// </summary>
        private static bool _warnedSlots;

        /// <summary>
        /// Each call adds the handler again, so one change would run Apply once for every
        /// subscription.
        /// </summary>
        internal static void Init()
        {
            ChassisApi.TuningChanged += OnTuningChanged;
        }

        internal static void Reset()
        {
            _own.Clear();
            _warnedSlots = false;
        }

        private static void OnTuningChanged(LandVehicle lv, string key)
        {
            // Because && binds tighter than ||, this returns for any vehicle that is not a
            // wheelchair. For a wheelchair, it returns for any key other than "paint2" or "*".
            if (!WheelchairType.Is(lv) || key != "paint2" && key != "*")
                return;
            // The error is caught here, so a painting failure is logged instead of being thrown
            // back to whoever raised the event.
            try { Apply(lv); }
            catch (Exception e) { Core.Log.Error($"[StockTrim] painting the stock trim of net {Ids.Of(lv)} failed: {e}"); }
        }

        private enum Piece { None, Grip, Armrest, Footrest }

        /// <summary>Grip up and behind, armrest thin at y ~0.78, footrest below the
        /// seat; everything else is no trim.</summary>
        private static Piece Classify(Vector3 c, Vector3 size)
        {
            // The input is the submesh bounds in frame space. A center at (0, 1.1, -0.3) gives
            // Grip. A center with y = 0.78 and a height of 0.05 gives Armrest. A center with y =
            // 0.2 gives Footrest. A center at (0, 1.1, 0) gives None.
            if (c.y > 1.0f && c.z < -0.25f) return Piece.Grip;
            if (c.y > 0.7f && c.y < 0.85f && size.y < 0.12f) return Piece.Armrest;
            if (c.y < 0.3f) return Piece.Footrest;
            return Piece.None;
        }

        /// <summary>Paints, or puts back, the grip, both armrests and the footrest;
        /// every other submesh is never touched.</summary>
        internal static void Apply(LandVehicle lv)
        {
            Transform model = lv != null ? lv.transform.Find(WheelchairType.FrameName) : null;
            if (model == null)
            {
                Core.Log.Msg($"[StockTrim] net {Ids.Of(lv)} has no chair model yet - the trim follows when it is built.");
                return;
            }

            // When TrimPaint returns null, each slot below goes back to its cached own material.
            string paint = ChassisApi.GetTuning(lv, "paint2");
            Material tint = Models.TrimPaint(paint);

            int grips = 0, arms = 0, feet = 0;
            // Passing true includes renderers on inactive objects.
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (WheelchairModel.IsWheelMesh(r.name) || IsPart(r.transform, model))
                    continue;

                MeshFilter filter = r.GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                // a single-submesh mesh has no trim to split off
                if (mesh == null || mesh.subMeshCount < 2)
                    continue;
                // Changes to this array take effect only when it is assigned back to the renderer,
                // and that happens only when a slot actually changed.
                Il2CppReferenceArray<Material> mats = r.sharedMaterials;
                if (mats.Length < mesh.subMeshCount)
                {
                    if (!_warnedSlots)
                        Core.Log.Warning($"[StockTrim] {r.name} has {mats.Length} material(s) for {mesh.subMeshCount} submeshes - its trim stays stock.");
                    _warnedSlots = true;
                    continue;
                }

                bool changed = false;
                // submesh 0 is never painted
                for (int i = 1; i < mesh.subMeshCount; i++)
                {
                    Bounds b = ToFrame(mesh.GetSubMesh(i).bounds, r.transform, model);
                    Piece piece = Classify(b.center, b.size);
                    if (piece == Piece.None)
                        continue;

                    // The key is the renderer's native pointer plus the submesh index. The
                    // material in that slot when the key is first seen becomes its own material.
                    KeyValuePair<nint, int> key = new(r.Pointer, i);
                    if (!_own.ContainsKey(key))
                        _own[key] = mats[i];

                    Material wanted = tint ?? _own[key];
                    if (!Interop.Same(mats[i], wanted))
                    {
                        mats[i] = wanted;
                        changed = true;
                    }
                    // These counts include every trim slot that was found, whether or not its
                    // material changed.
                    if (piece == Piece.Grip) grips++; else if (piece == Piece.Armrest) arms++; else feet++;
                }
                if (changed)
                    r.sharedMaterials = mats;
            }

            Core.Log.Msg($"[StockTrim] net {Ids.Of(lv)}: " +
                         (tint != null ? $"trim '{paint}'" : "own look") +
                         $" on {grips} grip, {arms} armrest and {feet} footrest slot(s).");
        }

        /// <summary>
        /// Walks from the renderer up to the frame, without checking the frame itself. It returns
        /// true if any object along the way carries one of the two part-name prefixes.
        /// </summary>
        private static bool IsPart(Transform t, Transform frame)
        {
            while (t != null && t != frame)
            {
                if (t.name.StartsWith("rollin_part_", StringComparison.Ordinal) ||
                    t.name.StartsWith("Chassis_Tune_", StringComparison.Ordinal))
                    return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Moves all eight corners of the mesh-local box into frame space and wraps them in a new
        /// box. The result stays valid even when the mesh is rotated or scaled. For example, i = 5
        /// sets bits 1 and 4, which gives the corner signs (+1, -1, +1).
        /// </summary>
        private static Bounds ToFrame(Bounds b, Transform mesh, Transform frame)
        {
            Bounds o = new(frame.InverseTransformPoint(mesh.TransformPoint(b.center)), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                o.Encapsulate(frame.InverseTransformPoint(mesh.TransformPoint(p)));
            }
            return o;
        }
    }
}
