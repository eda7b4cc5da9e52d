/*
 * Drives the in-vehicle tuning menu with simulated key presses and reads it back from the visible
 * TextMeshPro text. A test enters the chair and presses R to open the menu, then moves between
 * rows with W/S and changes values with A/D. It checks the log, the tuning stored by ChassisApi
 * and the parts built under the chair. Rows keep their position between closes, so Select steps
 * down until the wanted row is marked. Other tests cover horn clip lengths, wrapping and unknown
 * values, a refused part, when R is ignored, a missing game mesh, and how trim paint sets a
 * material's colour, metallic and smoothness.
 */
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using Rollin.Tuning;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Rollin.Tests;

public class MenuTests
{
    private static LandVehicle Drive()
    {
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        // Past the two seconds a value chosen in an earlier world is shown as pending.
        World.Seconds(2.1f);
        return GameWorld.VehicleOf(Player.Local);
    }

    // The menu keeps its row across closes, so a row is found as a player finds it: on screen.
    private static void Select(string row)
    {
        // At most 20 presses of S, one for each of the menu's 20 rows; the assert after the loop
        // fails if the row never comes up.
        for (int i = 0; i < 20 && !Screen().Contains("> " + row + "</color>"); i++) Key(KeyCode.S);
        Assert.Contains("> " + row + "</color>", Screen());
    }

    private static void Key(KeyCode k, int times = 1)
    {
        // One frame per press, so each press is seen on its own.
        for (int i = 0; i < times; i++) { Input.Press(k); World.Frames(1); }
    }

    /// <summary>
    /// Every enabled text on screen is joined, so a searched string may match any label.
    /// </summary>
    private static string Screen() => string.Join("\n", Object.FindObjectsOfType<TextMeshProUGUI>().Where(t => t.enabled).Select(t => t.text));

    private static string ValueOf(string row) =>
        Screen().Split('\n').First(l => l.Contains(row + "</color><pos")).Split("<pos=46%>")[1];

    /// <summary>
    /// The orbit camera counts as on while the secondary click is held down.
    /// </summary>
    private static bool Orbit => GameInput.Instance.buttonsDown.Contains(GameInput.ButtonCode.SecondaryClick);

    private static Transform Under(LandVehicle lv, string name) =>
        lv.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    [Fact]
    public void TheMenuOpensSetsPaintThroughGarageAndChassisAndCloses()
    {
        World.Fresh();
        Assert.DoesNotContain("Tuning [R]", ChassisApi.ActiveHints());
        LandVehicle lv = Drive();
        Assert.Contains("Tuning [R]", ChassisApi.ActiveHints());

        Key(KeyCode.R);
        Assert.True(World.Logged("[Menu] opened for net " + Net.Ids.Of(lv) + " (R pressed), 20 rows."));
        Assert.True(World.Logged("stands still while the menu is open (R pressed)."));
        string screen = Screen();
        foreach (string s in new[] { "ROLLIN GARAGE", "W/S row   A/D change   R close", "Paint", "Trim Paint", "Neon", "Horn", "Spoiler", "Cargo", "Engine", "Weight", "No stat changes" })
            Assert.Contains(s, screen);
        // Full drive input while the menu is open must leave the throttle at zero; after closing,
        // the throttle reaches one.
        GameInput.VehicleDriveAxis = 1f;
        World.Frames(2);
        Assert.Equal(0f, lv.currentThrottle);
        Assert.True(Orbit);

        Select("Paint");
        // D steps to the first option, Hot Pink, and A from there goes back to stock, which clears
        // the key.
        Key(KeyCode.D);
        Assert.True(World.Logged("[Menu] Paint -> Hot Pink (paint = 'FF3EA5,metallic')."));
        Assert.Equal("FF3EA5,metallic", ChassisApi.GetTuning(lv, "paint"));
        var body = lv.GetComponentInChildren<VehicleColor>(true).BodyMeshes[0];
        // The body mesh's material at its own index is the Chassis paint.
        Assert.Equal("Chassis_Paint", body.Renderer.sharedMaterials[body.MaterialIndex].name);
        Assert.Contains("< Hot Pink >", ValueOf("Paint"));
        Key(KeyCode.A);
        Assert.Null(ChassisApi.GetTuning(lv, "paint"));

        Key(KeyCode.R);
        Assert.True(World.Logged("[Menu] closed (R pressed)."));
        World.Frames(1);
        Assert.Equal(1f, lv.currentThrottle);
        Assert.False(Orbit);
        Assert.DoesNotContain("ROLLIN GARAGE", Screen());
    }

    [Fact]
    public void EachPartRowBuildsItsPartUnderTheChairFromTheWorldsSources()
    {
        World.Fresh();
        LandVehicle lv = Drive();
        Key(KeyCode.R);
        foreach (string row in new[] { "Spoiler", "Booster", "Exhaust", "Rims", "Hat", "Mascot", "Roof", "Lights", "Audio", "Cargo" })
        {
            Select(row);
            Key(KeyCode.D);
        }

        foreach (string part in new[] { "wing", "jerrycan", "exhaust_twin", "rims_sport", "hat_gnome", "gnome", "umbrella", "lightbar", "radio", "box" })
            Assert.NotNull(Under(lv, "rollin_part_rollin_" + part));
        // Each game mesh is looked up once, even 'gnome', which both the hat and the mascot use.
        foreach (string key in new[] { "rim_sport", "tailpipe", "lightbar", "jerrycan", "box", "umbrella", "radio", "gnome" })
            Assert.Equal(1, World.Count("[GameMeshes] '" + key + "' from "));

        Assert.True(Vector3.Distance(new Vector3(0f, 0.52f, 0.16f), Under(lv, "rollin_gnome").localPosition) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(0f, 0.5f, -0.236f), Under(lv, "rollin_rack").localPosition) < 1e-4f);
        Assert.NotNull(Under(lv, Models.SpinRight).GetComponentInChildren<MeshRenderer>(true));
        Assert.NotNull(Under(lv, Models.SpinLeft).GetComponentInChildren<MeshRenderer>(true));
        // Fitted rims hide the renderers of both stock wheels.
        Assert.All(lv.GetComponentsInChildren<Transform>(true).Where(t => t.name == "Wheel" || t.name == "Wheel (1)"),
            t => Assert.All(t.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled)));
        // The twin parts give two tailpipes, two smoke points and two nitro points.
        foreach (string twin in new[] { "rollin_tailpipe", Models.SmokePoint, Models.NitroPoint })
            Assert.Equal(2, lv.GetComponentsInChildren<Transform>(true).Count(t => t.name == twin));
        Assert.True(Under(lv, Cargo.TriggerName).GetComponent<BoxCollider>().isTrigger);
        Assert.NotNull(Under(lv, "rollin_rack").Find("rollin_jerrycan"));
        Assert.NotNull(Under(lv, "blade"));
        Assert.NotNull(Under(lv, Models.BlinkRed).Find(Models.BlinkOn));
        Assert.NotNull(Under(lv, Models.BlinkBlue).GetComponentInChildren<Light>(true));
        Assert.NotNull(Under(lv, "rollin_umbrella").parent.Find("pole"));
        Assert.NotNull(Under(lv, Models.Pulse));
        // The hat is built on the chair's hat seat; the tuning effects then wear it on the driver's head.
        Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == Models.Hat && t.GetComponentInChildren<MeshRenderer>(true) != null);

        // Stock takes the rims off and shows the stock wheels again; a stage part changes the stats.
        Select("Rims");
        Key(KeyCode.A);
        Assert.Null(Under(lv, "rollin_part_rollin_rims_sport"));
        Assert.True(Under(lv, "Wheel").GetComponentInChildren<Renderer>(true).enabled);
        Assert.DoesNotContain("Torque", Screen());
        Select("Engine");
        Key(KeyCode.D);
        Assert.Contains("Torque x1.6", Screen());
    }

    [Fact]
    public void TheHornRowOffersStockTheMadeHornsAndTheBicycleHorn()
    {
        World.Fresh();
        LandVehicle lv = Drive();
        Key(KeyCode.R);
        Select("Horn");
        // Each D press steps to the next horn, and after the bicycle horn it wraps to stock, which
        // reads back as null.
        foreach (string horn in new[] { "rollin_clown", "rollin_duck", "rollin_train", "rollin_charge", "rollin_cucaracha", "rollin_bicycle", null })
        {
            Key(KeyCode.D);
            Assert.Equal(horn, ChassisApi.GetTuning(lv, "horn"));
        }
        Assert.True(World.Logged("[Menu] Horn -> Charge! (horn = 'rollin_charge')."));
        Assert.True(World.Logged("[Menu] Horn -> Bicycle Horn (horn = 'rollin_bicycle')."));
        Assert.True(World.Logged("[Menu] Horn -> Stock (horn = '')."));
    }

    [Fact]
    public void TheHornClipsLastAsLongAsTheirNotes()
    {
        World.Fresh();
        string log = string.Join("\n", World.LoadLog);
        // Melodies: beats x beat length + 50 ms; the others are fixed buffers; the bicycle horn is the .pcm at 22050 Hz.
        foreach (var (name, s) in new[] { ("rollin_clown", 0.75f), ("rollin_duck", 0.5f), ("rollin_train", 1.4f),
                     ("rollin_charge", 10 * 0.13f + 0.05f), ("rollin_cucaracha", 29 * 0.11f + 0.05f) })
            Assert.Contains("[Horns] '" + name + "' made, " + s.ToString("F2") + " s.", log);
        Assert.Contains("[Sounds] 'rollin_bicycle' registered with Chassis, 0.25 s.", log);
    }

    [Fact]
    public void RowsWrapAndAnUnknownValueCountsAsTheFirstOption()
    {
        World.Fresh();
        LandVehicle lv = Drive();
        Key(KeyCode.R);
        Select("Paint");
        // W on the first row wraps to the last row, Weight, and S wraps back.
        Key(KeyCode.W);
        Assert.Contains("> Weight", Screen());
        Key(KeyCode.S);
        Assert.Contains("> Paint", Screen());

        // An unknown value counts as the first option, so A wraps to the last paint, 8FBFA5,matte,
        // and D goes to Hot Pink.
        Assert.True(ChassisApi.SetTuning(lv, "paint", "123456,matte"));
        World.Frames(1);
        Assert.Contains("123456,matte", ValueOf("Paint"));
        Key(KeyCode.A);
        Assert.Equal("8FBFA5,matte", ChassisApi.GetTuning(lv, "paint"));
        // The test waits past the two-second window before setting the unknown value again.
        World.Seconds(2.1f);
        ChassisApi.SetTuning(lv, "paint", "123456,matte");
        Key(KeyCode.D);
        Assert.Equal("FF3EA5,metallic", ChassisApi.GetTuning(lv, "paint"));
    }

    [Fact]
    public void ARefusedValueIsLoggedAndNotShown()
    {
        World.Fresh();
        LandVehicle lv = Drive();
        TuningPart wing = Parts.All.First(p => p.Id == "rollin_wing");
        // The wing is registered again with only its id, slot and label, so it fits no vehicle
        // code; finally puts the full part back.
        ChassisApi.RegisterTuningPart(new TuningPart { Id = wing.Id, Slot = wing.Slot, Label = wing.Label });
        try
        {
            Key(KeyCode.R);
            Select("Spoiler");
            Key(KeyCode.D);
            Assert.True(World.Logged("does not fit vehicle code 'rollin_wheelchair'"));
            Assert.True(World.Logged("[Menu] Spoiler -> Handle Wing was refused (reason above)."));
            // The refused value is not shown, and the row stays on Stock.
            Assert.Contains("Stock", ValueOf("Spoiler"));
            Assert.Null(ChassisApi.GetTuning(lv, "part.spoiler"));
        }
        finally { ChassisApi.RegisterTuningPart(wing); }
    }

    [Fact]
    public void TheKeyDoesNothingOnFootInAnotherVehicleOrWhileTypingAndLeavingCloses()
    {
        World.Fresh();
        Key(KeyCode.R);
        // R on foot and inside another vehicle, here a spawned car, must not open the menu.
        LandVehicle car = Object.Instantiate(NetworkSingleton<VehicleManager>.Instance.GetVehiclePrefab("shitbox"), new Vector3(8f, 0f, 0f), Quaternion.identity);
        car.gameObject.SetActive(true);
        Assert.True(car.Sit(Player.Local));
        Key(KeyCode.R);
        car.Leave(Player.Local);
        Assert.False(World.Logged("[Menu] opened"));

        LandVehicle lv = Drive();
        // While the player is typing, R neither opens the menu nor closes it.
        GameInput.IsTyping = true;
        try { Key(KeyCode.R); }
        finally { GameInput.IsTyping = false; }
        Assert.False(Menu.IsOpen);
        Key(KeyCode.R);
        GameInput.IsTyping = true;
        try { Key(KeyCode.R); }
        finally { GameInput.IsTyping = false; }
        Assert.True(Menu.IsOpen);

        // Leaving the chair closes the menu, lets the chair drive again and turns the orbit off.
        GameWorld.Exit();
        World.Frames(1);
        Assert.False(Menu.IsOpen);
        Assert.True(World.Logged("[Menu] net " + Net.Ids.Of(lv) + " drives again (left the wheelchair)."));
        Assert.True(World.Logged("[Menu] closed (left the wheelchair)."));
        Assert.False(Orbit);
    }

    [Fact]
    public void AMissingGameMeshIsLoggedOnceAndThePartStillFits()
    {
        World.Fresh();
        // The gnome source mesh is removed from the shelf before the chair is entered; the hat and
        // the mascot both still fit but show nothing, with one log line between them.
        Object.DestroyImmediate(Object.FindObjectsOfType<Transform>().First(t => t.name == "Shelf").Find("gnome").gameObject);
        LandVehicle lv = Drive();
        Key(KeyCode.R);
        Select("Hat");
        Key(KeyCode.D);
        Select("Mascot");
        Key(KeyCode.D);
        Assert.Equal(1, World.Count("[GameMeshes] no game mesh for 'gnome' - the part shows nothing."));
        Assert.Equal("rollin_hat_gnome", ChassisApi.GetTuning(lv, "part.hat"));
        Assert.Equal("rollin_gnome", ChassisApi.GetTuning(lv, "part.mascot"));
        Assert.NotNull(Under(lv, "rollin_part_rollin_gnome"));
        Assert.Empty(Under(lv, "rollin_part_rollin_gnome").GetComponentsInChildren<MeshRenderer>(true));
    }

    [Fact]
    public void TheTrimPaintIsParsedIntoTheColourAndFinishOfTheBuiltParts()
    {
        World.Fresh();
        LandVehicle lv = Drive();
        Key(KeyCode.R);
        Select("Spoiler");
        Key(KeyCode.D);
        Select("Trim Paint");
        Material Blade() => Under(lv, "blade").GetComponent<Renderer>().sharedMaterial;
        // Before any trim paint the blade has a smoothness of 0.15.
        Assert.Equal(0.15f, Blade().GetFloat("_Smoothness"));

        // The first trim option, FF3EA5, gives metallic 0.6 and smoothness 0.75; the next, 7CFF2E,
        // gives 0.1 and 0.6.
        Key(KeyCode.D);
        Assert.Equal("FF3EA5", ColorUtility.ToHtmlStringRGB(Blade().GetColor("_BaseColor")));
        Assert.Equal(0.6f, Blade().GetFloat("_Metallic"));
        Assert.Equal(0.75f, Blade().GetFloat("_Smoothness"));
        Key(KeyCode.D);
        Assert.Equal("7CFF2E", ColorUtility.ToHtmlStringRGB(Blade().GetColor("_BaseColor")));
        Assert.Equal(0.1f, Blade().GetFloat("_Metallic"));
        Assert.Equal(0.6f, Blade().GetFloat("_Smoothness"));
    }
}
