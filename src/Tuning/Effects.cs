using System;
using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using Rollin.Chair;
using Rollin.Compat;
using Rollin.Net;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Rollin.Tuning;

// Everything the applied tuning looks like: rims that follow their wheel pivots, the hat
// clipped onto the rider's head (taken off the moment they get out), the smoke on the pipes
// while the chair is occupied, a log line when the tyres start or stop squealing, the
// red/blue lightbar while the chair is occupied, and the breathing speaker.
//
// The pieces are created by Rollin.Tuning.Models; this animates what is already in place,
// fits the chair's neon halo, and builds the one thing a mesh cannot - a real particle
// system on each tailpipe, copied from the chair's own exhaust FX.
internal static class Effects
{
    private sealed class State
    {
        internal LandVehicle Lv;
        internal float NextScan;

        // rims: the rim node rigidly follows its suspension pivot
        internal Transform PivotL, PivotR;
        internal Transform SpinL, SpinR;

        // the hat: its seat is the node its model spawned under; while someone rides,
        // it is re-mounted on their head bone and lifted so the brim clears the hair
        internal Transform Hat, HatHome;
        internal readonly List<Renderer> HatRenderers = new();
        internal bool Squealing;

        // lightbar
        internal Transform Red, Blue;

        // speed, from how far the chair actually moved last frame
        internal Vector3 LastPos;
        internal bool HasPos;
        internal float Speed;
        internal float Accel; // km/h per second, signed

        internal readonly List<ParticleSystem> Smokes = new();
        internal readonly List<Wheel> Tyres = new();
        internal readonly List<Transform> Pulses = new();

        // the rider the hat is clipped to, and their head bone while fitted
        internal Player HeadOf;
        internal Transform Head;
    }

    /// <summary>
    /// Chairs are keyed by their native pointer, so the same chair seen through different wrappers
    /// shares one entry.
    /// </summary>
    private static readonly Dictionary<nint, State> _chairs = new();
    private static readonly List<nint> _gone = new();

    private const float HatLift = 0.14f; // metres the hat is lifted above the head bone
    private const float MaxLift = 0.24f; // never above this whatever the mesh's numbers say

    internal static void Init()
    {
        WheelchairSpawn.Started += lv =>
        {
            // A chair spawned again under the same native pointer gets a fresh State, replacing
            // the old one.
            if (lv != null) _chairs[lv.Pointer] = new State { Lv = lv };
        };
        // A tune applied after spawn adds its parts after the scan ran - look again soon.
        ChassisApi.TuningChanged += (lv, _) =>
        {
            if (lv != null && _chairs.TryGetValue(lv.Pointer, out var s)) s.NextScan = 0f;
        };
    }

    internal static void Reset() => _chairs.Clear();

    internal static int Count => _chairs.Count;

    // -- the per-frame tick ------------------------------------------------------------------

    internal static void LateTick()
    {
        if (_chairs.Count == 0) return;

        _gone.Clear();
        foreach (var kv in _chairs)
        {
            var s = kv.Value;
            if (s.Lv == null)
            {
                _gone.Add(kv.Key);
                continue;
            }
            try { Tick(s); }
            catch (Exception e)
            {
                // This is cosmetics, and it runs in LateUpdate on every chair - it must not
                // be allowed to throw every frame and spam the log. Once it has failed for a
                // chair, that chair simply stops moving its parts.
                Core.Log.Error($"[Effects] chair net {Ids.Of(s.Lv)} failed and stops moving its parts: {e}");
                _gone.Add(kv.Key);
            }
        }
        // Entries are removed only after the loop, because a Dictionary cannot be changed while it
        // is being enumerated; _gone is reused so the tick allocates nothing.
        foreach (var gone in _gone) _chairs.Remove(gone);
    }

    private static void Tick(State s)
    {
        var lv = s.Lv;
        if (Time.time >= s.NextScan) Scan(s);

        // measured speed: displacement of the chair per frame, low-passed
        var dt = Mathf.Max(Time.deltaTime, 0.0001f);
        var pos = lv.transform.position;
        if (s.HasPos)
        {
            // Metres per second times 3.6 gives km/h. For example, moving 0.05 m in a 1/60 s frame
            // is 3 m/s, which is 10.8 km/h.
            var raw = Vector3.Distance(pos, s.LastPos) / dt * 3.6f;
            // Anything above 300 km/h is treated as a teleport and keeps the previous speed, so
            // one snap cannot spike the reading or the acceleration.
            if (raw > 300f) raw = s.Speed; // a position snap (respawn, pickup), not a speed
            // The exponential blend factor keeps smoothing independent of frame rate. At 60 fps it
            // is 1 - e^(-8/60), about 0.125, so the speed closes roughly 12% of the gap each
            // frame.
            var smooth = Mathf.Lerp(s.Speed, raw, 1f - Mathf.Exp(-dt * 8f));
            // Acceleration is taken from the smoothed speed before it is stored, so this
            // difference is this frame's change. It is then smoothed again at rate 6.
            s.Accel = Mathf.Lerp(s.Accel, (smooth - s.Speed) / dt, 1f - Mathf.Exp(-dt * 6f));
            s.Speed = smooth;
        }
        s.LastPos = pos;
        s.HasPos = true;

        Rims(s);
        Hat(s);
        Smoke(s);
        Squeal(s);
        Lightbar(s);
        Pulse(s);
    }

    // -- discovery: find the parts the tune added, once ---------------------------------------

    private static void Scan(State s)
    {
        // The chair is rescanned every 0.5 s. A tuning change sets NextScan to 0, which forces a
        // scan on the next tick.
        s.NextScan = Time.time + 0.5f;
        var root = s.Lv.transform;

        // An old hat is remembered only while it sits on a head bone. A reapply can spawn a new
        // rollin_hat, and the worn one must then be kept, re-homed or destroyed below.
        Transform oldHat = null, oldHome = null; // a reapply's hat is re-homed when its part goes
        if (s.Hat != null && s.Head != null && s.Hat.parent == s.Head)
        {
            oldHat = s.Hat;
            oldHome = s.HatHome;
        }

        s.PivotL ??= WheelchairType.Find(root, WheelchairType.RimLeft);
        s.PivotR ??= WheelchairType.Find(root, WheelchairType.RimRight);
        // Part references are cleared on every scan so that removed parts drop out. The pivots
        // persist because ??= finds them once and keeps them.
        s.SpinL = s.SpinR = s.Hat = s.HatHome = s.Red = s.Blue = null;
        s.HatRenderers.Clear();
        s.Smokes.Clear();
        s.Pulses.Clear();

        // Tyres are collected only while the list is empty. Only wheels with drift audio are kept,
        // since those are the only ones Squeal can hear.
        if (s.Tyres.Count == 0) // a reapply reuses the wheels it found the first time
            foreach (var w in root.GetComponentsInChildren<Wheel>(true))
                if (w != null && w.DriftAudioEnabled) s.Tyres.Add(w);

        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            var n = t.name;
            // The neon is fitted only when it is a direct child of the root and has no rollin_neon
            // yet, so later scans skip it.
            if (n == Models.ChassisNeon && t.parent == root && t.Find(Models.SeatNeon) == null)
            {
                Models.FitNeon(s.Lv, t); // the chair's neon halo, fitted once when the host lands
                continue;
            }
            if (!n.StartsWith("rollin_", StringComparison.Ordinal)) continue;
            switch (n)
            {
                case Models.SpinLeft: s.SpinL = t; break;
                case Models.SpinRight: s.SpinR = t; break;
                case Models.Hat:
                    // The worn hat is still in the hierarchy under the head. It must not be taken
                    // as a fresh part, or it would become its own home.
                    if (oldHat != null && Interop.Same(t, oldHat)) break; // the old one, already being re-homed
                    s.Hat = t;
                    s.HatHome = t.parent;
                    foreach (var r in t.GetComponentsInChildren<Renderer>(true)) s.HatRenderers.Add(r);
                    break;
                case Models.BlinkRed: s.Red = t; break;
                case Models.BlinkBlue: s.Blue = t; break;
                case Models.SmokePoint:
                    var fx = SmokeAt(s.Lv, t);
                    if (fx != null) s.Smokes.Add(fx);
                    break;
                case Models.Pulse: s.Pulses.Add(t); break;
            }
        }

        if (oldHat == null) return;
        // If no new hat was found and the old seat still belongs to this chair, the worn hat
        // simply stays in use.
        if (s.Hat == null && oldHome != null && oldHome.IsChildOf(root))
        {
            s.Hat = oldHat;
            s.HatHome = oldHome;
            foreach (var r in oldHat.GetComponentsInChildren<Renderer>(true)) s.HatRenderers.Add(r);
        }
        else if (oldHome != null)
        {
            // If a new hat replaced it or its seat left the chair, the old one goes back to its
            // seat, at the seat's pose and shown again.
            oldHat.SetParent(oldHome, true);
            oldHat.localPosition = Models.HatSeat;
            oldHat.localRotation = Quaternion.identity;
            foreach (var r in oldHat.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            Core.Log.Msg($"[Effects] chair net {Ids.Of(s.Lv)}: hat part replaced or removed, the old hat is taken off.");
        }
        else
        {
            // With no seat to return to, the hat is destroyed rather than left on the rider.
            UnityEngine.Object.Destroy(oldHat.gameObject);
            Core.Log.Msg($"[Effects] chair net {Ids.Of(s.Lv)}: hat part gone, the hat is taken off the rider's head.");
        }
    }

    // -- rims: rigid follow of the suspension pivot -------------------------------------------

    private static void Rims(State s)
    {
        if (s.SpinL != null && s.PivotL != null)
        {
            s.SpinL.position = s.PivotL.position;
            s.SpinL.rotation = s.PivotL.rotation;
        }
        if (s.SpinR != null && s.PivotR != null)
        {
            s.SpinR.position = s.PivotR.position;
            s.SpinR.rotation = s.PivotR.rotation;
        }
    }

    // -- hat: on the rider's head, back on the seat the moment the rider is out ---------------

    private static void Hat(State s)
    {
        if (s.Hat == null) return;
        var lv = s.Lv;

        Player rider = null;
        var seats = lv.Seats;
        // Only the first seat's occupant gets the hat.
        if (seats != null && seats.Length > 0 && seats[0] != null) rider = seats[0].Occupant;

        if (rider == null)
        {
            // Nobody is in the chair: the hat is back on the seat, whatever a camera says.
            if (s.Head != null && s.Hat.parent == s.Head)
                Core.Log.Msg($"[Effects] chair net {Ids.Of(lv)}: the rider got up, the hat is back on the seat.");
            HatHome(s);
            ShowHat(s, true);
            s.HeadOf = null;
            s.Head = null;
            return;
        }

        // A new face (or the first one): forget the old head bone and look for the new one.
        if (s.HeadOf == null || !Interop.Same(s.HeadOf, rider))
        {
            HatHome(s);
            s.HeadOf = rider;
            s.Head = HeadOf(rider);
            if (s.Head == null)
                Core.Log.Warning($"[Effects] chair net {Ids.Of(lv)}: {rider.name} has no head bone - the hat stays on the seat.");
        }
        if (s.Head == null) return;

        // The hat is re-clipped whenever something else has moved it off the head.
        if (s.Hat.parent != s.Head) PutOn(s, rider);

        // Do not draw the hat on top of the camera's own eyes in first person.
        var cam = Camera.main;
        // Within 0.45 m of the head bone the camera counts as first person, and the hat is hidden.
        ShowHat(s, cam == null || Vector3.Distance(cam.transform.position, s.Head.position) > 0.45f);
    }

    // Clip the hat onto the head: lifted above the highest visible body part (the hair cap),
    // rotated to the chair's heading, and put back on whenever it has come off the head.
    private static void PutOn(State s, Player rider)
    {
        var lv = s.Lv;
        var lift = LiftOver(rider, s.Head, out var by);
        var up = lv.transform.up;
        // The parent is set with the world pose kept, and then the world position and rotation are
        // set. The hat then rides the head bone with that offset.
        s.Hat.SetParent(s.Head, true);
        s.Hat.position = s.Head.position + up * lift;
        s.Hat.rotation = Quaternion.LookRotation(lv.transform.forward, up);
        Core.Log.Msg($"[Effects] chair net {Ids.Of(lv)}: hat on {rider.name}'s head, " +
                     $"{lift.ToString("F2", CultureInfo.InvariantCulture)} m above the head bone ({by}).");
    }

    // Back onto the chair, exactly where the mesh put it.
    private static void HatHome(State s)
    {
        if (s.Hat == null || s.HatHome == null || s.Hat.parent == s.HatHome) return;
        s.Hat.SetParent(s.HatHome, true);
        // Back on the seat, the local position is reset to Models.HatSeat rather than keeping
        // wherever the head left it.
        s.Hat.localPosition = Models.HatSeat;
        s.Hat.localRotation = Quaternion.identity;
    }

    private static void ShowHat(State s, bool on)
    {
        foreach (var r in s.HatRenderers)
            if (r != null && r.enabled != on) r.enabled = on;
    }

    // How far the hat has to sit above the head bone: the top of the highest visible body
    // part that is small enough to be a cap and sits about the head bone, minus the bone's
    // height; never less than HatLift, never more than MaxLift. What decided it lands in `by`.
    private static float LiftOver(Player p, Transform head, out string by)
    {
        // Starting from HatLift above the bone makes HatLift the minimum result. For example, with
        // the head at 1.60 m and the hair top at 1.78 m the lift is 0.18. A hair top at 1.90 m
        // gives 0.30, which is capped to 0.24.
        float lift = head.position.y + HatLift;
        by = "skull";
        foreach (var r in p.Avatar.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            var b = r.bounds;            // world space
            // Renderers taller than 0.45 m, such as the whole body, are ignored. So are bounds
            // centred more than 0.25 m from the head.
            if (b.size.y > 0.45f) continue;                              // too big for a cap
            if (Vector3.Distance(b.center, head.position) > 0.25f) continue; // not about the head
            if (b.max.y <= lift) continue;
            lift = b.max.y;
            by = r.name;
        }
        float above = lift - head.position.y;
        if (above > MaxLift)
        {
            by += $", capped from {above.ToString("F2", CultureInfo.InvariantCulture)}";
            above = MaxLift;
        }
        return above;
    }

    private static Transform HeadOf(Player p)
    {
        var avatar = p != null ? p.Avatar : null;
        if (avatar == null) return null;
        Animator anim = avatar.Animation != null ? avatar.Animation._animator : null;
        if (anim == null) anim = avatar.GetComponentInChildren<Animator>(true);
        // GetBoneTransform works only on humanoid rigs, so non-humanoid animators yield no head.
        return anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
    }

    // -- smoke: a particle system on each tailpipe, copied from the real exhaust --------------

    // The chair's own exhaust system is copied onto each tailpipe. If the chair has none,
    // the tailpipe is renamed so it is not tried again.
    private static ParticleSystem SmokeAt(LandVehicle lv, Transform point)
    {
        var have = point.Find(Models.SmokeFx);
        // On a rescan the copy already made under this tailpipe is reused instead of stacking
        // duplicates.
        if (have != null) return have.GetComponent<ParticleSystem>();

        var fx = lv.GetComponentInChildren<VehicleFX>(true);
        var src = fx != null && fx.exhaustFX != null && fx.exhaustFX.Length > 0 ? fx.exhaustFX[0] : null;
        if (src == null)
        {
            Core.Log.Warning($"[Effects] chair net {Ids.Of(lv)} has no exhaust smoke to copy - the tailpipes stay clean.");
            // After the rename the name no longer matches "rollin_smoke", so later scans skip this
            // pipe instead of warning every half second.
            point.gameObject.name = "rollin_smoke_none"; // one scan each, not one per half-second
            return null;
        }

        var go = UnityEngine.Object.Instantiate(src.gameObject, point, false);
        go.name = Models.SmokeFx;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        // Every renderer of the copy draws.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        var ps = go.GetComponent<ParticleSystem>();
        // The copy starts stopped and cleared, so it emits only once Smoke sees the chair
        // occupied.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        Core.Log.Msg($"[Effects] chair net {Ids.Of(lv)}: exhaust smoke '{src.name}' on a tailpipe.");
        return ps;
    }

    private static void Smoke(State s)
    {
        if (s.Smokes.Count == 0) return;
        var driving = s.Lv.IsOccupied;
        foreach (var ps in s.Smokes)
        {
            if (ps == null) continue;
            if (driving)
            {
                // Play runs only when the system is not emitting, so an already running plume is
                // not restarted, and a plume still dying out from the last stop emits again.
                if (!ps.isEmitting) ps.Play(true);
            }
            else if (ps.isEmitting)
                // Stop emitting but keep the plume rising for a beat - a hard stop vanishing
                // dead is obviously a toggle to anyone watching.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    // -- tyre squeal: any tyre whose drift audio is playing -----------------------------------

    private static void Squeal(State s)
    {
        var any = false;
        foreach (var w in s.Tyres)
            if (w != null && w.DriftAudioSource != null && w.DriftAudioSource.IsPlaying) { any = true; break; }
        // A message is logged only when the squeal state flips, not every frame.
        if (any == s.Squealing) return;
        s.Squealing = any;
        Core.Log.Msg($"[Effects] chair net {Ids.Of(s.Lv)}: tyres {(any ? "squeal" : "quiet")} at {s.Speed.ToString("F1")} km/h.");
    }

    // -- lightbar, only while the chair is occupied -------------------------------------------

    private static void Lightbar(State s)
    {
        if (s.Red == null && s.Blue == null) return;
        var on = s.Lv.IsOccupied;
        var t = Time.time;
        // Red strobes in the first half of each window (3.2 windows a second), blue in the
        // second half, both flashing at ~14 Hz inside their half.
        var window = t * 3.2f;
        // This is the fractional part of the window. At 3.2 windows a second each window lasts
        // 0.3125 s, so each colour owns about 0.156 s.
        var burst = window - Mathf.Floor(window) < 0.5f;
        var saw = t * 14f % 1f;            // ~14 Hz strobe
        // Lamps are lit 60% of each 1/14 s cycle. That gives roughly two flashes per colour half.
        var flash = saw < 0.6f;
        var sideR = on && burst && flash;  // red: first half of the window
        var sideB = on && !burst && flash; // blue: second half of the window
        Blink(s.Red, sideR);
        Blink(s.Blue, sideB);
    }

    // A lamp is lit by its light and by its "on" lens renderer.
    private static void Blink(Transform t, bool on)
    {
        if (t == null) return;
        var light = t.GetComponentInChildren<Light>(true);
        // Only the light's intensity is switched; the light component stays enabled.
        if (light != null) light.intensity = on ? 1.2f : 0f;
        var lens = t.Find(Models.BlinkOn);
        var r = lens != null ? lens.GetComponent<Renderer>() : null;
        // Renderer.enabled is written only when it differs.
        if (r != null && r.enabled != on) r.enabled = on;
    }

    // -- speaker: breathing beat while the chair is occupied ----------------------------------

    private static void Pulse(State s)
    {
        if (s.Pulses.Count == 0) return;
        var driving = s.Lv.IsOccupied;

        // Clipping the sine at zero and raising it to the 6th power gives a short sharp beat 2.1
        // times a second, with silence between beats. When the chair is unoccupied the value is 0,
        // so the scale returns to 1.
        float pulse = driving ? Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Time.time * Mathf.PI * 2f * 2.1f)), 6f) : 0f;
        // The peak scale is 1.08, an 8% swell.
        var scale = Vector3.one * (1f + 0.08f * pulse);
        foreach (var p in s.Pulses)
            if (p != null) p.localScale = scale;
    }

    // -- for the console ----------------------------------------------------------------------

    private static string SmokeInfo(ParticleSystem ps)
    {
        if (ps == null) return "(gone)";
        var r = ps.GetComponent<ParticleSystemRenderer>();
        return $"({(ps.isPlaying ? "playing" : "stopped")}, {ps.particleCount} particles, " +
               $"renderer {(r == null ? "none" : (r.enabled ? "on" : "off") + ", bounds " + r.bounds.size.ToString("F2"))})";
    }

    internal static string Describe()
    {
        var parts = new List<string>();
        foreach (var s in _chairs.Values)
        {
            if (s.Lv == null) continue;
            parts.Add($"net {Ids.Of(s.Lv)} {s.Speed.ToString("F1")} km/h" +
                      (s.SpinL != null ? ", rims" : "") +
                      (s.Hat != null ? ", hat" + (s.Head != null && s.Hat.parent == s.Head ? " on head" : " on seat") : "") +
                      (s.Smokes.Count > 0 ? $", {s.Smokes.Count} smoking pipe(s) {SmokeInfo(s.Smokes[0])}" : "") +
                      (s.Red != null ? ", lightbar" : "") +
                      (s.Pulses.Count > 0 ? ", speaker" : ""));
        }
        // Only chairs whose vehicle still exists are listed.
        return "effects: " + (parts.Count == 0 ? "no chairs" : string.Join("; ", parts));
    }
}
