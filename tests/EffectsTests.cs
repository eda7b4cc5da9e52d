/*
 * Checks the per-frame effects of fitted wheelchair parts: rims that follow their pivots, the hat
 * on the rider's head, exhaust smoke, the red and blue lightbar, the pulsing radio, neon strips,
 * tyre squeal logs and paint on the frame's material slots. Each test sits the local player in a
 * chair, fits parts through ChassisApi.SetTuning and advances frames. It then reads transforms,
 * renderers, lights and particle systems that are found by name under the chair or the player.
 * Occupancy decides what runs: effects are expected while someone sits and rest when the chair is
 * empty. The last test patches the rims step with Harmony so one chair throws, and checks that
 * only that chair stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chassis.Api;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Rollin.Tests;

public class EffectsTests
{
    // A fresh world with the local player sitting in the chair taken from the prop named `prop`.
    private static LandVehicle Sit(string prop = "Wheelchair", bool fresh = true)
    {
        // fresh false keeps the current world, so a second chair can be sat in after leaving the
        // first.
        if (fresh) { World.Fresh(); World.Frames(60); }
        GameWorld.LookAt(prop);
        GameWorld.Use();
        World.Frames(30);
        return GameWorld.VehicleOf(GameWorld.LocalPlayer);
    }

    private static int Net(LandVehicle lv) => lv.GetComponent<NetworkObject>().ObjectId;

    private static void Fit(LandVehicle lv, params string[] kv)
    {
        // kv alternates keys and values; every SetTuning must succeed, and two frames let the
        // fitted parts build.
        for (int i = 0; i < kv.Length; i += 2) Assert.True(ChassisApi.SetTuning(lv, kv[i], kv[i + 1]));
        World.Frames(2);
    }

    private static Transform Find(Component under, string name) =>
        under.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    private static bool Lit(LandVehicle lv, string lamp)
    {
        Transform t = Find(lv, lamp);
        // A lamp counts as lit when its light has positive intensity, and the 'rollin_on' renderer
        // must agree, so the light and the mesh are checked together.
        bool on = t.GetComponentInChildren<Light>(true).intensity > 0f;
        Assert.Equal(on, t.Find("rollin_on").GetComponent<Renderer>().enabled);
        return on;
    }

    private static void OnPivot(LandVehicle lv, string spin, string pivot, bool follows = true)
    {
        Transform s = Find(lv, spin), p = Find(lv, pivot);
        // Turning the pivot 40 degrees and waiting a frame checks that the spin transform copies
        // position within 1e-4 and rotation within 0.01 degrees; with follows false it must not.
        p.localRotation *= Quaternion.Euler(40f, 0f, 0f); // the wheel turns
        World.Frames(1);
        Assert.Equal(follows, Vector3.Distance(s.position, p.position) < 1e-4f && Quaternion.Angle(s.rotation, p.rotation) < 0.01f);
    }

    [Fact]
    public void AFittedOccupiedChairAnimatesItsParts()
    {
        LandVehicle lv = Sit();
        Fit(lv, "part.rims", "rollin_rims_sport", "part.hat", "rollin_hat_gnome", "part.exhaust", "rollin_exhaust_twin",
            "part.lights", "rollin_lightbar", "part.audio", "rollin_radio");

        OnPivot(lv, "rollin_spin_L", "RimPivot_L");
        OnPivot(lv, "rollin_spin_R", "RimPivot_R");
        // The gnome hat sits 0.16 m above the head bone, measured from the Hair object.
        Assert.Equal($"[Rollin] [Effects] chair net {Net(lv)}: hat on LocalPlayer's head, 0.16 m above the head bone (Hair).", World.Line("hat on"));
        Assert.Equal("Head", Find(GameWorld.LocalPlayer, "rollin_hat").parent.name);
        // The twin exhaust gives two tailpipes, each with its own copy of the 'Exhaust' smoke.
        Assert.Equal(2, World.Count($"[Effects] chair net {Net(lv)}: exhaust smoke 'Exhaust' on a tailpipe."));

        var red = new List<bool>(); var blue = new List<bool>(); float scale = 1f;
        // Sixty frames sample both lamps and keep the largest pulse scale, which must peak between
        // 1.07 and 1.08.
        for (int i = 0; i < 60; i++)
        {
            World.Frames(1);
            red.Add(Lit(lv, "rollin_blink_red"));
            blue.Add(Lit(lv, "rollin_blink_blue"));
            scale = Math.Max(scale, Find(lv, "rollin_pulse").localScale.x);
        }
        Assert.Contains(true, red);
        Assert.Contains(true, blue);
        Assert.InRange(scale, 1.07f, 1.08f);
    }

    [Fact]
    public void TheLightbarTakesTurnsWhileOccupiedAndTheRadioRestsWhenEmpty()
    {
        LandVehicle lv = Sit();
        Fit(lv, "part.lights", "rollin_lightbar", "part.audio", "rollin_radio");
        string seen = "";
        for (int i = 0; i < 60; i++)
        {
            World.Frames(1);
            bool r = Lit(lv, "rollin_blink_red"), b = Lit(lv, "rollin_blink_blue");
            // Red and blue are never lit in the same frame.
            Assert.False(r && b);
            seen += r ? "R" : b ? "B" : ".";
        }
        // 3.2 red/blue windows a second, each colour flashing in its half: the colour changes
        // about six times a second, each colour lit in short bursts.
        string lit = seen.Replace(".", "");
        // Dark frames are removed so only red-to-blue and blue-to-red switches are counted; a run
        // of four same-colour frames would mean a burst that is too long.
        int turns = Enumerable.Range(1, lit.Length - 1).Count(i => lit[i] != lit[i - 1]);
        Assert.InRange(turns, 5, 7);
        Assert.DoesNotContain("RRRR", seen);
        Assert.DoesNotContain("BBBB", seen);

        // Once the rider has left, both lamps stay dark and the pulse rests at scale one for
        // thirty frames.
        GameWorld.Exit();
        for (int i = 0; i < 30; i++)
        {
            World.Frames(1);
            Assert.False(Lit(lv, "rollin_blink_red") || Lit(lv, "rollin_blink_blue"));
            Assert.Equal(Vector3.one, Find(lv, "rollin_pulse").localScale);
        }
    }

    [Fact]
    public void TheHatLiftsOverTheHairWithinItsLimitsHidesInFirstPersonAndGoesBackToTheSeat()
    {
        LandVehicle lv = Sit();
        Transform hair = Find(GameWorld.LocalPlayer, "Hair");
        hair.localPosition = new Vector3(0f, 0.22f, 0f); // a tall hairdo: its top 0.26 m above the head bone
        Fit(lv, "part.hat", "rollin_hat_gnome");
        // The lift is capped at 0.24 m: the hair top at 0.26 m exceeds the cap, so the log gives
        // both the capped value and the raw one.
        Assert.EndsWith("hat on LocalPlayer's head, 0.24 m above the head bone (Hair, capped from 0.26).", World.Line("hat on"));
        Transform hat = Find(GameWorld.LocalPlayer, "rollin_hat"), head = hat.parent;
        Assert.Equal(0.24f, hat.position.y - head.position.y, 3);
        Renderer[] shown = hat.GetComponentsInChildren<Renderer>(true);
        Assert.All(shown, r => Assert.False(r.enabled)); // the camera is at the rider's eyes

        Camera.main.transform.position = head.position + new Vector3(0f, 0.3f, -0.4f); // 0.5 m away
        World.Frames(1);
        Assert.All(shown, r => Assert.True(r.enabled));

        GameWorld.Exit();
        World.Frames(1);
        // Getting up puts the hat back under its part transform, at the seat's local position.
        Assert.EndsWith($"chair net {Net(lv)}: the rider got up, the hat is back on the seat.", World.Line("got up"));
        Assert.Equal("rollin_part_rollin_hat_gnome", hat.parent.name);
        Assert.Equal(Tuning.Models.HatSeat, hat.localPosition);

        // The remote rider's hair is hidden: the hat sits the least lift above the skull.
        Find(GameWorld.RemotePlayer, "Hair").GetComponent<Renderer>().enabled = false;
        // RemoteEnter returns the chair for that net id, so the same chair now carries the remote
        // rider.
        Assert.Equal(lv, GameWorld.RemoteEnter(Net(lv)));
        World.Frames(1);
        Assert.EndsWith("hat on RemotePlayer's head, 0.14 m above the head bone (skull).", World.Line("hat on"));
    }

    [Fact]
    public void TheNeonGoesUnderTheSeatWithStripsOnlyOnTheNamedSides()
    {
        LandVehicle lv = Sit();
        // The value is a colour followed by sides: 'lr' puts strips at x = -0.21 and 0.21 and
        // hides the stock neon mesh, and both neon lights sit at y = 0.419.
        Fit(lv, "neon", "FF2EC4,lr");
        Assert.Equal($"[Rollin] [Models] neon on net {Net(lv)} moved under the seat (lr), 2 light(s), strips along the seat.", World.Line("neon on"));
        Transform neon = Find(lv, "Chassis_Tune_neon");
        Assert.False(neon.GetComponent<Renderer>().enabled);
        Assert.Equal(new[] { -0.21f, 0.21f }, Find(neon, "rollin_neon").GetComponentsInChildren<Renderer>(true).Select(r => r.transform.localPosition.x));
        Assert.All(new[] { "Chassis_Tune_neon_light_0", "Chassis_Tune_neon_light_1" }, n => Assert.Equal(0.419f, Find(neon, n).localPosition.y));

        // Refitting with side 'b' replaces them with a single strip at the back, z = -0.195.
        Fit(lv, "neon", "2EF2FF,b");
        Assert.EndsWith("moved under the seat (b), 2 light(s), strips along the seat.", World.Line("neon on"));
        Vector3 back = Find(Find(lv, "Chassis_Tune_neon"), "rollin_neon").GetComponentsInChildren<Renderer>(true).Single().transform.localPosition;
        Assert.Equal(-0.195f, back.z);
    }

    [Fact]
    public void TheSmokePlaysWhileSomebodySitsAndAChairWithNoExhaustWarnsOncePerPipe()
    {
        LandVehicle lv = Sit();
        Fit(lv, "part.exhaust", "rollin_exhaust_twin");
        // Two smoke systems come with the twin exhaust; they emit while a local or remote rider
        // sits and stop when the chair is empty.
        ParticleSystem[] smoke = lv.GetComponentsInChildren<ParticleSystem>(true).Where(p => p.name == "rollin_smoke_fx").ToArray();
        Assert.Equal(2, smoke.Length);
        Assert.All(smoke, p => Assert.True(p.isEmitting));
        GameWorld.Exit();
        World.Frames(1);
        Assert.All(smoke, p => Assert.False(p.isEmitting));
        GameWorld.RemoteEnter(Net(lv));
        World.Frames(1);
        Assert.All(smoke, p => Assert.True(p.isEmitting));

        // Emptying exhaustFX leaves no smoke to copy; refitting the exhaust then warns once per
        // pipe, so two warnings after three seconds rather than one every frame.
        lv.GetComponentInChildren<VehicleFX>(true).exhaustFX = new Il2CppReferenceArray<ParticleSystem>(new ParticleSystem[0]);
        // Clearing the part with an empty value and fitting it again makes the pipes rebuild
        // against the empty source.
        Fit(lv, "part.exhaust", "", "part.exhaust", "rollin_exhaust_twin");
        World.Seconds(3f);
        Assert.Equal(2, World.Count($"[Warning] [Effects] chair net {Net(lv)} has no exhaust smoke to copy - the tailpipes stay clean."));
    }

    [Fact]
    public void TyresLogWhenTheirDriftAudioStartsAndStops()
    {
        LandVehicle lv = Sit();
        // After two seconds at 18 the logged speed must read 17.x or 18.x km/h, because the
        // measured speed can sit just under the target.
        GameWorld.SetSpeed(18f);
        World.Seconds(2f);
        AudioSource drift = lv.GetComponentInChildren<WheelDriftAudio>(true).GetComponentInChildren<AudioSource>(true);
        // Playing and stopping the drift audio by hand must give exactly one squeal line and one
        // quiet line.
        drift.Play();
        World.Frames(1);
        Assert.Matches($@"\[Effects\] chair net {Net(lv)}: tyres squeal at 1[78]\.\d km/h\.$", World.Line("tyres"));
        drift.Stop();
        World.Frames(1);
        Assert.Matches($@"chair net {Net(lv)}: tyres quiet at 1[78]\.\d km/h\.$", World.Line("tyres"));
        Assert.Equal(2, World.Count($"chair net {Net(lv)}: tyres"));
    }

    private static Renderer Frame(LandVehicle lv) => Find(lv, "Frame").GetComponent<Renderer>();

    [Fact]
    public void TrimPaintTakesOnlyTheTrimSlotsAndStockGivesEachSlotItsOwn()
    {
        LandVehicle lv = Sit();
        // The stock materials are copied first so each slot can be checked: slot 0 keeps its own,
        // and the others take the trim material.
        Material[] own = Frame(lv).sharedMaterials.ToArray();
        Fit(lv, "paint2", "FF3EA5,metallic");
        Assert.EndsWith($"[StockTrim] net {Net(lv)}: trim 'FF3EA5,metallic' on 1 grip, 2 armrest and 1 footrest slot(s).", World.Line("[StockTrim]"));
        Material[] now = Frame(lv).sharedMaterials.ToArray();
        Assert.Same(own[0], now[0]);
        // TrimPaint is expected to hand back the same shared material for a given value, so Same
        // compares references.
        Assert.All(now.Skip(1), m => Assert.Same(Tuning.Models.TrimPaint("FF3EA5,metallic"), m));

        // Empty trim paint gives each slot its original material back, in the original order.
        Fit(lv, "paint2", "");
        Assert.EndsWith($"[StockTrim] net {Net(lv)}: own look on 1 grip, 2 armrest and 1 footrest slot(s).", World.Line("[StockTrim]"));
        Assert.Equal(own, Frame(lv).sharedMaterials.ToArray());
    }

    [Fact]
    public void AVanillaRepaintGivesTheFrameItsOwnLookUnlessItWearsTheChassisPaint()
    {
        LandVehicle lv = Sit();
        Material own = Frame(lv).sharedMaterials[0];
        VehicleColor vc = lv.GetComponentInChildren<VehicleColor>(true);
        // A vanilla repaint of the frame is undone back to the chair's own material.
        vc.ApplyColor();
        Assert.EndsWith($"[Wheelchair] net {Net(lv)}: vanilla tinted the frame, 1 mesh(es) back to the chair's own look.", World.Line("vanilla tinted"));
        Assert.Same(own, Frame(lv).sharedMaterials[0]);

        // With Chassis paint fitted, the repaint leaves the frame on the Chassis material.
        Fit(lv, "paint", "C8102E,metallic");
        vc.ApplyColor();
        Assert.EndsWith($"net {Net(lv)}: vanilla tinted the frame, 0 mesh(es) back to the chair's own look, 1 keep the Chassis paint.", World.Line("vanilla tinted"));
        Assert.Equal("Chassis_Paint", Frame(lv).sharedMaterials[0].name);
    }

    /// <summary>
    /// A one-shot switch: the prefix throws once and clears the flag, so only the first chair
    /// ticked fails.
    /// </summary>
    private static bool _boom;
    private static void Boom() { if (_boom) { _boom = false; throw new InvalidOperationException("broken rim"); } }

    [Fact]
    public void AFailingChairStopsItsEffectsAndTheOthersGoOn()
    {
        LandVehicle first = Sit();
        Fit(first, "part.rims", "rollin_rims_sport");
        GameWorld.Exit();
        LandVehicle second = Sit("Wheelchair (1)", fresh: false);
        Fit(second, "part.rims", "rollin_rims_muscle");
        var h = new Harmony("rollin.tests.effects");
        // The prefix runs before Effects.Rims for every chair; unpatching in finally keeps the
        // patch from reaching later tests.
        h.Patch(AccessTools.Method(typeof(Tuning.Effects), "Rims"), prefix: new HarmonyMethod(typeof(EffectsTests), nameof(Boom)));
        try
        {
            _boom = true; // the chair ticked first fails once
            World.Frames(1);
        }
        finally { h.UnpatchAll("rollin.tests.effects"); }
        // The first chair logs a single error and stops: its rims no longer follow, the second
        // chair's still do, and a second later there is still only one error line.
        Assert.Equal(1, World.Count($"[Error] [Effects] chair net {Net(first)} failed and stops moving its parts: System.InvalidOperationException: broken rim"));
        OnPivot(first, "rollin_spin_L", "RimPivot_L", follows: false);
        OnPivot(second, "rollin_spin_L", "RimPivot_L");
        World.Seconds(1f);
        Assert.Equal(1, World.Count($"[Effects] chair net {Net(first)} failed"));
    }
}
