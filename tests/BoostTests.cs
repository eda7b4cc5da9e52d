/*
 * xUnit tests seat the local player in the prop wheelchair of a fresh simulated world and check
 * the Boost code through what it leaves behind: log lines, ROLL|nitro messages in Wire.Sent,
 * active hints, stamina and the motorTorque of the first drive wheel, compared with Stock times a
 * speed factor. Each test gets its vehicle from Drive, then holds or releases inputs and advances
 * simulated time with World.Frames or World.Seconds before asserting. Held keys and the stick are
 * static input state, so every test releases them in finally, even when an assertion fails.
 */
using System.IO;
using System.Linq;
using Chassis.Api;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using Rollin.Chair;
using UnityEngine;
using Xunit;

namespace Rollin.Tests;

public class BoostTests
{
    // Stock torque of the chair at rest with the stick fully forward: curve(0) 100 x diffGearing 1 / 2.
    private const float Stock = 50f;

    /// <summary>A fresh world; the player sits in the prop wheelchair and pushes the stick as given.</summary>
    private static LandVehicle Drive(float stick = 1f, bool booster = false)
    {
        // The world is reset and settled for 120 frames before the player aims at and uses the
        // chair; 30 more frames pass before the seated vehicle is read.
        World.Fresh();
        World.Frames(120);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        LandVehicle lv = GameWorld.VehicleOf(Player.Local);
        Assert.NotNull(lv);
        // The booster is fitted through the tuning key "part.booster", and the call must report
        // success; the stick is pushed only afterwards, with 30 frames for the torque to follow.
        if (booster) Assert.True(ChassisApi.SetTuning(lv, "part.booster", Boost.BoosterPart));
        Stick(stick);
        World.Frames(30);
        return lv;
    }

    private static void Stick(float y)
    {
        // Both forward axes get the same value with x at 0; Stick(0f) in each finally puts both
        // back to rest.
        GameInput.MotionAxis = new Vector2(0f, y);
        GameInput.VehicleDriveAxis = y;
    }

    /// <summary>
    /// Only the first drive wheel is read, so every torque check rests on that wheel.
    /// </summary>
    private static float Torque(LandVehicle lv) => lv.driveWheels[0].motorTorque;
    /// <summary>
    /// The hint must end in " [LeftControl]", so this helper only matches the default nitro key;
    /// the preferences test checks "[LeftShift]" directly.
    /// </summary>
    private static bool Hint(string text) => ChassisApi.ActiveHints().Contains(text + " [LeftControl]");
    private static float Stamina => PlayerSingleton<PlayerMovement>.Instance.CurrentStaminaReserve;

    [Fact]
    public void SprintAndNitroScaleTheDriveTorqueThroughThePatch()
    {
        try
        {
            LandVehicle lv = Drive();
            int id = lv.GetComponent<Il2CppFishNet.Object.NetworkObject>().ObjectId;
            Assert.True(World.Logged($"[Boost] driving net {id}: normal x1.2, sprint x1.7, nitro x2.2, no booster - no nitro."));
            // Normal factor at full stick: 50 × 1.2 = 60, checked to three decimals.
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);

            GameInput.Hold(GameInput.ButtonCode.Sprint);
            World.Seconds(1f);
            Assert.True(World.Logged($"[Boost] net {id} sprint on, stamina 100."));
            // Stamina starts at 100 (see the log above) and falls to 87.5 after one second and 75
            // after two, 12.5 per second, while the torque is 50 × 1.7 = 85.
            Assert.Equal(87.5f, Stamina, 3);
            Assert.Equal(Stock * 1.7f, Torque(lv), 3);
            World.Seconds(1f);
            Assert.Equal(75f, Stamina, 3);
            GameInput.Release(GameInput.ButtonCode.Sprint);
            // The sprint-off log reports the stamina left at release, 75, and the torque falls
            // back to 60.
            World.Seconds(1.2f);
            Assert.True(World.Logged($"[Boost] net {id} sprint off, stamina 75."));
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);

            // Fitting the booster mid-drive is enough for nitro: 50 × 2.2 = 110, and after one
            // second the hint shows 90%, a tenth of the tank per second.
            Assert.True(ChassisApi.SetTuning(lv, "part.booster", Boost.BoosterPart));
            Input.Hold(KeyCode.LeftControl);
            World.Seconds(1f);
            Assert.True(World.Logged($"[Boost] net {id} nitro on, tank 100%."));
            Assert.Equal(Stock * 2.2f, Torque(lv), 3);
            Assert.True(Hint("Nitro 90%"));
            Assert.Contains(Wire.Sent, s => s.EndsWith($"ROLL|nitro|{id}|1"));
            // The peer's side must accept the nitro message, so no "unknown request" may be
            // logged.
            Assert.False(World.Logged("unknown request"));
            Input.Release(KeyCode.LeftControl);
            World.Frames(60);
            Assert.True(World.Logged($"[Boost] net {id} nitro off, tank 90%."));
            Assert.Contains(Wire.Sent, s => s.EndsWith($"ROLL|nitro|{id}|0"));
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);
        }
        finally { GameInput.Release(GameInput.ButtonCode.Sprint); Input.Release(KeyCode.LeftControl); Stick(0f); }
    }

    [Fact]
    public void WithoutEnoughStaminaTheSprintEnds()
    {
        try
        {
            LandVehicle lv = Drive();
            // From the full 100 this leaves 20; one second of sprint takes 12.5, leaving 7.5, and
            // the 1.5 s wait shows no further drain once the sprint has ended.
            PlayerSingleton<PlayerMovement>.Instance.ChangeStamina(-80f, true);
            GameInput.Hold(GameInput.ButtonCode.Sprint);
            World.Seconds(1.5f);
            Assert.Equal(7.5f, Stamina, 3);
            Assert.True(World.Logged("[Boost] out of stamina (7.5) - the sprint ends."));
            Assert.True(World.Logged("sprint off, stamina 7.5."));
            World.Seconds(1f);
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);
        }
        finally { GameInput.Release(GameInput.ButtonCode.Sprint); Stick(0f); }
    }

    [Fact]
    public void TheTankDrainsInTenSecondsAndRefillsOverThirtyAfterTwo()
    {
        try
        {
            Drive(booster: true);
            Input.Hold(KeyCode.LeftControl);
            // Five of the ten seconds empty half the tank, so the hint reads 50% and no empty log
            // exists yet; 5.1 s more drains it completely.
            World.Seconds(5f);
            Assert.True(Hint("Nitro 50%"));
            Assert.False(World.Logged("(empty)"));
            World.Seconds(5.1f);
            Assert.True(World.Logged("nitro off, tank 0% (empty)."));
            Input.Release(KeyCode.LeftControl);
            // 1.8 s after release the tank still shows 0%, inside the two-second wait before
            // refilling; then 15.5 s reach half and 15 s more reach full, a 30-second refill.
            World.Seconds(1.8f);
            Assert.True(Hint("Nitro 0%"));
            World.Seconds(15.5f);
            Assert.True(Hint("Nitro 50%"));
            World.Seconds(15f);
            Assert.True(Hint("Nitro 100%"));
        }
        finally { Input.Release(KeyCode.LeftControl); Stick(0f); }
    }

    [Fact]
    public void ReversingStaysAtNormalAndGettingOutEndsNitro()
    {
        try
        {
            LandVehicle lv = Drive(booster: true);
            Input.Hold(KeyCode.LeftControl);
            World.Seconds(1f);
            Assert.Equal(Stock * 2.2f, Torque(lv), 3);
            // The factor is still 2.2 in the first frame of reversing; the torque is capped at normal.
            Stick(-1f);
            World.Frames(1);
            // Reversing at full stick gives -50 × 1.2 = -60 even while nitro is held.
            Assert.Equal(-Stock * 1.2f, Torque(lv), 3);

            Stick(1f);
            World.Seconds(1f);
            int id = lv.GetComponent<Il2CppFishNet.Object.NetworkObject>().ObjectId;
            // Clearing the sent list first makes the |0 message found after the exit come from
            // leaving the chair rather than from earlier nitro use.
            Wire.Sent.Clear();
            GameWorld.Exit();
            World.Frames(2);
            Assert.True(World.Logged($"[Boost] no longer driving net {id}."));
            Assert.Contains(Wire.Sent, s => s.EndsWith($"ROLL|nitro|{id}|0"));
            Input.Release(KeyCode.LeftControl);

            // Back in, the factor starts again at normal.
            GameWorld.LookAt("Wheelchair");
            GameWorld.Use();
            World.Frames(10);
            // The player sits in the same vehicle again, and its torque is 60 even though nitro
            // was held when leaving.
            Assert.Same(lv, GameWorld.VehicleOf(Player.Local));
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);
        }
        finally { Input.Release(KeyCode.LeftControl); Stick(0f); }
    }

    [Fact]
    public void WithoutTheBoosterTheNitroKeyDoesNothing()
    {
        try
        {
            // No booster is fitted here, so holding the key must leave no nitro log, no nitro
            // message, no Nitro hint and the torque at 60.
            LandVehicle lv = Drive();
            Input.Hold(KeyCode.LeftControl);
            World.Seconds(1f);
            Assert.False(World.Logged("nitro on"));
            Assert.DoesNotContain(Wire.Sent, s => s.Contains("|nitro|"));
            Assert.DoesNotContain(ChassisApi.ActiveHints(), h => h.StartsWith("Nitro"));
            Assert.Equal(Stock * 1.2f, Torque(lv), 3);
        }
        finally { Input.Release(KeyCode.LeftControl); Stick(0f); }
    }

    [Fact]
    public void TheRollinPreferencesInMelonPreferencesCfgTakeEffect()
    {
        string cfg = Path.Combine(World.Dir, "UserData", "MelonPreferences.cfg");
        World.Fresh();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // Every Rollin setting is overridden: factors 1.5, 2 and 3, LeftShift as nitro key, a
            // 5 s tank and a 20 s refill; Boost.Init runs after the write so it reads them, and
            // its log prints 2.0 as x2.
            File.WriteAllText(cfg, "[Rollin]\nSpeedNormal = 1.5\nSpeedSprint = 2.0\nSpeedNitro = 3.0\nNitroKey = \"LeftShift\"\nNitroSeconds = 5.0\nNitroRechargeSeconds = 20.0\n");
            Boost.Init();
            Assert.True(World.Logged("[Boost] speeds normal x1.5, sprint x2, nitro x3; nitro key LeftShift, 5 s per tank, 20 s to refill."));
            // Drive's World.Fresh keeps the settings Init read: the torque is 50 × 1.5 = 75.
            LandVehicle lv = Drive(booster: true);
            Assert.Equal(Stock * 1.5f, Torque(lv), 3);
            Input.Hold(KeyCode.LeftControl);
            World.Seconds(1f);
            Assert.False(World.Logged("nitro on"));
            Input.Release(KeyCode.LeftControl);
            Input.Hold(KeyCode.LeftShift);
            World.Seconds(1f);
            // Nitro now gives 50 × 3 = 150, and one second of a 5 s tank leaves 80%.
            Assert.Equal(Stock * 3f, Torque(lv), 3);
            Assert.Contains("Nitro 80% [LeftShift]", ChassisApi.ActiveHints());
        }
        finally
        {
            Input.Release(KeyCode.LeftControl); Input.Release(KeyCode.LeftShift); Stick(0f);
            // Init runs again once the file is gone, so later tests do not keep these settings.
            File.Delete(cfg);
            Boost.Init();
        }
    }
}
