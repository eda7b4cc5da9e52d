// Stand-in for what the Chassis mod shows for a vehicle's tuning (parts, neon, body paint) and for its
// JSON reading of vectors: the mod is not available here, so this is a small working replacement.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Chassis.Api
{
    /// <summary>One vehicle's tuning values and the objects built for them.</summary>
    internal sealed class VehicleTune
    {
        public readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, GameObject> Built = new(StringComparer.OrdinalIgnoreCase);   // slot -> part object
        public readonly Dictionary<string, List<KeyValuePair<Renderer, bool>>> Hidden = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(Renderer R, int Index, Material Was)> Painted = new();
        public Material Paint;
        public string PaintValue;   // the value Paint was made for
        public GameObject Neon;
    }

    internal static class TuneLooks
    {
        internal const string PaintName = "Chassis_Paint";
        internal const string NeonName = "Chassis_Tune_neon";

        /// <summary>Builds what one changed key shows on the vehicle.</summary>
        internal static void Apply(LandVehicle lv, VehicleTune tune, string key)
        {
            if (key == "paint") Paint(lv, tune);
            else if (key == "neon") Neon(lv, tune);
            else if (key.StartsWith("part.", StringComparison.Ordinal)) Part(lv, tune, key.Substring(5));
            else if (key == "paint2")
                // Parts read the trim paint while they are built, so they are built again to wear it.
                foreach (var slot in new List<string>(tune.Built.Keys)) Part(lv, tune, slot);
            if (lv.gameObject.GetComponent<ChassisTuneWatch>() == null) lv.gameObject.AddComponent<ChassisTuneWatch>();
        }

        /// <summary>Puts on again what needs the vehicle's rig (hidden objects, body paint) once the rig exists.</summary>
        internal static void Refresh(LandVehicle lv, VehicleTune tune)
        {
            foreach (var slot in tune.Built.Keys)
            {
                var id = ChassisApi.GetTuning(lv, "part." + slot);
                if (id != null && ChassisApi.Parts.TryGetValue(id, out var part)) Hide(lv, tune, slot, part);
            }
            if (tune.Paint != null) Paint(lv, tune);
        }

        // ---- parts ----------------------------------------------------------------------------

        private static void Part(LandVehicle lv, VehicleTune tune, string slot)
        {
            if (tune.Built.TryGetValue(slot, out var old))
            {
                tune.Built.Remove(slot);
                if (old != null) Object.DestroyImmediate(old);
            }
            if (tune.Hidden.TryGetValue(slot, out var hidden))
            {
                tune.Hidden.Remove(slot);
                foreach (var kv in hidden) if (kv.Key != null) kv.Key.enabled = kv.Value;
            }
            var id = ChassisApi.GetTuning(lv, "part." + slot);
            if (id == null || !ChassisApi.Parts.TryGetValue(id, out var part)) return;
            if (part.Build != null)
            {
                GameObject obj = null;
                try { obj = part.Build(lv); }
                catch (Exception e) { ChassisApi.Log.Error("part '" + id + "' could not be built on " + lv.name + ": " + e); }
                if (obj != null)
                {
                    // In the vehicle's own space at its origin, as the builders measure from there.
                    obj.transform.SetParent(lv.transform, false);
                    obj.transform.localPosition = Vector3.zero;
                    obj.transform.localRotation = Quaternion.identity;
                    tune.Built[slot] = obj;
                }
            }
            // A part with nothing to show still takes a place, so the rig refresh re-hides for it.
            if (!tune.Built.ContainsKey(slot)) tune.Built[slot] = null;
            Hide(lv, tune, slot, part);
        }

        /// <summary>Turns off the renderers of the vehicle's objects named in the part's fit, anywhere under
        /// the vehicle but outside built parts; their earlier state is kept to put back.</summary>
        private static void Hide(LandVehicle lv, VehicleTune tune, string slot, TuningPart part)
        {
            if (!part.Fits.TryGetValue(lv.vehicleCode ?? "", out var fit) || fit.Hide.Count == 0) return;
            if (!tune.Hidden.TryGetValue(slot, out var hidden)) tune.Hidden[slot] = hidden = new List<KeyValuePair<Renderer, bool>>();
            foreach (var t in lv.GetComponentsInChildren<Transform>(true))
            {
                if (!fit.Hide.Contains(t.name) || InBuilt(t, lv.transform)) continue;
                foreach (var r in t.GetComponentsInChildren<Renderer>(true))
                {
                    if (InBuilt(r.transform, lv.transform) || hidden.Exists(kv => kv.Key == r)) continue;
                    hidden.Add(new KeyValuePair<Renderer, bool>(r, r.enabled));
                    r.enabled = false;
                }
            }
        }

        private static bool InBuilt(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("rollin_part_", StringComparison.Ordinal) || t.name.StartsWith("Chassis_Tune_", StringComparison.Ordinal))
                    return true;
            return false;
        }

        // ---- paint ----------------------------------------------------------------------------

        /// <summary>Parses "RRGGBB,finish" into a colour with the finish's metallic and smoothness.</summary>
        internal static bool TryColour(string value, out Color c, out float metallic, out float smoothness)
        {
            var bits = (value ?? "").Split(',');
            metallic = 0.1f; smoothness = 0.6f;
            if (!ColorUtility.TryParseHtmlString("#" + bits[0].Trim(), out c)) return false;
            switch (bits.Length > 1 ? bits[1].Trim().ToLowerInvariant() : "")
            {
                case "metallic": metallic = 0.6f; smoothness = 0.75f; break;
                case "matte": metallic = 0f; smoothness = 0.15f; break;
                case "metal": metallic = 0.9f; smoothness = 0.45f; break;
                case "chrome": metallic = 1f; smoothness = 0.95f; break;
            }
            return true;
        }

        private static Material NewMaterial(string name, Color c)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            var mat = new Material(shader) { name = name };
            mat.SetColor("_BaseColor", c);
            return mat;
        }

        private static VehicleColor ColourOf(LandVehicle lv)
        {
            var vc = lv.GetComponent<VehicleColor>();
            return vc != null ? vc : lv.GetComponentInChildren<VehicleColor>(true);
        }

        /// <summary>Puts the paint material on slot MaterialIndex of every body mesh, or, with no paint,
        /// gives every painted slot back the material it had.</summary>
        private static void Paint(LandVehicle lv, VehicleTune tune)
        {
            var value = ChassisApi.GetTuning(lv, "paint");
            if (value == null)
            {
                foreach (var p in tune.Painted)
                {
                    if (p.R == null) continue;
                    var mats = p.R.sharedMaterials;
                    if (p.Index < mats.Length && mats[p.Index] != null && mats[p.Index].name == PaintName)
                    {
                        mats[p.Index] = p.Was;
                        p.R.sharedMaterials = mats;
                    }
                }
                tune.Painted.Clear();
                tune.Paint = null;
                return;
            }
            TryColour(value, out var c, out var metallic, out var smoothness);
            KeepThroughRepaint();
            if (tune.Paint == null || tune.PaintValue != value)
            {
                tune.Paint = NewMaterial(PaintName, c);
                tune.Paint.SetFloat("_Metallic", metallic);
                tune.Paint.SetFloat("_Smoothness", smoothness);
                tune.PaintValue = value;
            }
            var vc = ColourOf(lv);
            if (vc == null || vc.BodyMeshes == null) return;
            foreach (var bm in vc.BodyMeshes)
            {
                if (bm == null || bm.Renderer == null) continue;
                var mats = bm.Renderer.sharedMaterials;
                var i = bm.MaterialIndex;
                if (i < 0 || i >= mats.Length || mats[i] == tune.Paint) continue;
                var r = (Renderer)bm.Renderer;
                // The material a slot had before any Chassis paint is the one given back later.
                if (!tune.Painted.Exists(p => p.R == r && p.Index == i)) tune.Painted.Add((r, i, mats[i]));
                mats[i] = tune.Paint;
                bm.Renderer.sharedMaterials = mats;
            }
        }

        private static HarmonyLib.Harmony _repaint;

        /// <summary>The paint survives vanilla's repaint: a postfix on VehicleColor.ApplyColor, ahead of other
        /// mods' postfixes, puts it back on a painted vehicle's body.</summary>
        private static void KeepThroughRepaint()
        {
            if (_repaint != null) return;
            _repaint = new HarmonyLib.Harmony("chassis.paint");
            _repaint.Patch(HarmonyLib.AccessTools.Method(typeof(VehicleColor), nameof(VehicleColor.ApplyColor)),
                postfix: new HarmonyLib.HarmonyMethod(typeof(TuneLooks), nameof(AfterRepaint)) { priority = HarmonyLib.Priority.High });
        }

        private static void AfterRepaint(VehicleColor __instance)
        {
            var lv = __instance.GetComponentInParent<LandVehicle>();
            var tune = lv != null ? ChassisApi.TuneOf(lv, false) : null;
            if (tune != null && tune.Paint != null) Paint(lv, tune);
        }

        // ---- neon -----------------------------------------------------------------------------

        /// <summary>Makes the neon afresh: "Chassis_Tune_neon" at the vehicle's origin with a renderer in the
        /// neon colour under the body and two lights "Chassis_Tune_neon_light_0/1"; none for an empty value.</summary>
        private static void Neon(LandVehicle lv, VehicleTune tune)
        {
            if (tune.Neon != null) Object.DestroyImmediate(tune.Neon);
            tune.Neon = null;
            var value = ChassisApi.GetTuning(lv, "neon");
            if (value == null || !TryColour(value, out var c, out _, out _)) return;

            var body = BodyBox(lv);
            var neon = new GameObject(NeonName);
            neon.transform.SetParent(lv.transform, false);
            neon.transform.localPosition = Vector3.zero;
            neon.transform.localRotation = Quaternion.identity;
            var bottom = new Vector3(body.center.x, body.center.y - body.size.y * 0.5f, body.center.z);
            neon.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = NeonName, bounds = new Bounds(bottom, new Vector3(body.size.x, 0.02f, body.size.z)),
            };
            var mat = NewMaterial("Chassis_Neon", c);
            mat.SetColor("_EmissionColor", c);
            neon.AddComponent<MeshRenderer>().sharedMaterial = mat;
            for (int n = 0; n < 2; n++)
            {
                var go = new GameObject("Chassis_Tune_neon_light_" + n);
                go.transform.SetParent(neon.transform, false);
                go.transform.localPosition = bottom + new Vector3(0f, 0f, (n == 0 ? 0.25f : -0.25f) * body.size.z);
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = c;
                light.range = 1.5f;
                light.intensity = 2f;
            }
            tune.Neon = neon;
        }

        /// <summary>The body meshes' box in the vehicle's space (sizes taken as they are), or a small default.</summary>
        private static Bounds BodyBox(LandVehicle lv)
        {
            var vc = ColourOf(lv);
            var box = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(0.6f, 0.4f, 0.8f));
            var first = true;
            if (vc == null || vc.BodyMeshes == null) return box;
            foreach (var bm in vc.BodyMeshes)
            {
                if (bm == null || bm.Renderer == null) continue;
                var w = bm.Renderer.bounds;
                var local = new Bounds(lv.transform.InverseTransformPoint(w.center), w.size);
                if (first) box = local; else box.Encapsulate(local);
                first = false;
            }
            return box;
        }
    }

    /// <summary>Sits on a tuned vehicle: when the profile's Frame appears (it is built after the tuning may
    /// already be set), puts on again what needs it.</summary>
    internal sealed class ChassisTuneWatch : MonoBehaviour
    {
        [NonSerialized] private Transform _frame;

        private void LateUpdate()
        {
            var lv = GetComponent<LandVehicle>();
            var name = lv != null ? ChassisApi.For(lv)?.Frame : null;
            var frame = string.IsNullOrEmpty(name) ? null : lv.transform.Find(name);
            if (frame == null || frame == _frame) return;
            _frame = frame;
            var tune = ChassisApi.TuneOf(lv, false);
            if (tune != null) TuneLooks.Refresh(lv, tune);
        }
    }

    /// <summary>Reads a Vector3 from JSON as {"x":..,"y":..,"z":..} or [x, y, z].</summary>
    internal sealed class Vector3Json : JsonConverter<Vector3>
    {
        public override Vector3 Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var v = new float[3];
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                for (int i = 0; reader.Read() && reader.TokenType != JsonTokenType.EndArray; i++)
                    if (i < 3) v[i] = reader.GetSingle();
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    var at = Array.IndexOf(new[] { "x", "y", "z" }, reader.GetString()?.ToLowerInvariant());
                    reader.Read();
                    if (at >= 0) v[at] = reader.GetSingle(); else reader.Skip();
                }
            }
            else throw new JsonException("a vector is [x, y, z] or {\"x\":..,\"y\":..,\"z\":..}");
            return new Vector3(v[0], v[1], v[2]);
        }

        // Profiles are only read, never written.
        public override void Write(Utf8JsonWriter writer, Vector3 value, JsonSerializerOptions options)
            => throw new NotSupportedException();
    }
}
