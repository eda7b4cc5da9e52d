using System;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Rollin.Tests;

public class EffectsTests
{
    private readonly ITestOutputHelper _out;
    public EffectsTests(ITestOutputHelper o) { _out = o; }

    // A fresh world with the local player in a chair taken from a prop.
    private static LandVehicle Seated()
    {
        World.Fresh();
        World.Frames(60);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        return GameWorld.VehicleOf(GameWorld.LocalPlayer);
    }

    private static Transform Find(LandVehicle lv, string name) =>
        lv.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    [Fact]
    public void Explore()
    {
        var lv = Seated();
        Assert.NotNull(lv);
        foreach (var (k, v) in new[] { ("part.rims", "rollin_rims_sport"), ("part.hat", "rollin_hat_gnome"), ("part.exhaust", "rollin_exhaust_twin"),
                                       ("part.lights", "rollin_lightbar"), ("part.audio", "rollin_radio"), ("neon", "FF2EC4,lr") })
            Assert.True(ChassisApi.SetTuning(lv, k, v));
        for (int i = 0; i < 40; i++)
        {
            World.Frames(1);
            var red = Find(lv, "rollin_blink_red"); var blue = Find(lv, "rollin_blink_blue");
            _out.WriteLine($"t={Time.time:F3} red {red.GetComponentInChildren<Light>(true).intensity} {red.Find("rollin_on").GetComponent<Renderer>().enabled} blue {blue.GetComponentInChildren<Light>(true).intensity} {blue.Find("rollin_on").GetComponent<Renderer>().enabled} pulse {Find(lv, "rollin_pulse").localScale.x:F3}");
        }
        var spin = Find(lv, "rollin_spin_L"); var piv = Find(lv, "RimPivot_L");
        _out.WriteLine($"spin {spin.position} {spin.rotation} pivot {piv.position} {piv.rotation}");
        var hat = GameWorld.LocalPlayer.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "rollin_hat");
        _out.WriteLine($"hat parent {hat?.parent?.name} renderers {string.Join(",", hat.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled))} cam {Camera.main.transform.position}");
        foreach (var fx in lv.GetComponentsInChildren<ParticleSystem>(true)) _out.WriteLine($"ps {fx.name} parent {fx.transform.parent.name} playing {fx.isPlaying} emitting {fx.isEmitting}");
        foreach (var w in lv.GetComponentsInChildren<Wheel>(true)) _out.WriteLine($"wheel {w.name} drift {w.DriftAudioEnabled} src {w.DriftAudioSource?.name} {w.DriftAudioSource?.GetComponentInChildren<AudioSource>(true)?.name}");
        foreach (var r in Find(lv, "rollin_neon").GetComponentsInChildren<Renderer>(true)) _out.WriteLine($"strip {r.name} {r.transform.localPosition}");
        GameWorld.Exit(); World.Frames(3);
        _out.WriteLine($"after exit hat parent {Find(lv, "rollin_hat")?.parent?.name} {Find(lv, "rollin_hat")?.localPosition} renderers {string.Join(",", Find(lv, "rollin_hat").GetComponentsInChildren<Renderer>(true).Select(r => r.enabled))}");
        foreach (var fx in lv.GetComponentsInChildren<ParticleSystem>(true)) _out.WriteLine($"ps {fx.name} parent {fx.transform.parent.name} playing {fx.isPlaying} emitting {fx.isEmitting}");
        _out.WriteLine($"red {Find(lv, "rollin_blink_red").GetComponentInChildren<Light>(true).intensity} pulse {Find(lv, "rollin_pulse").localScale.x:F3}");
        foreach (var l in MelonLogger.Lines) _out.WriteLine(l);
    }
}
