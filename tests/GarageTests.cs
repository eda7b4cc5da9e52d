/*
 * Covers the save file that keeps wheelchair tuning between sessions. Each kept prop gets a line
 * 'prop|key=value;...', a '$prop|' line holding base64 box JSON and an '@prop|x;y;z;yaw' parking
 * line. Tests sit in a chair, tune it through Garage.Request, save and reload the Main scene. They
 * then check the log, the file lines and the restored chair's position, yaw, tuning and items.
 * Other cases cover stock tuning dropping an entry, a console-spawned chair that is not kept, a
 * file with broken lines that loads what it can, a file locked by another process, and a world
 * with no save folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using Rollin.Tuning;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Rollin.Tests;

public class GarageTests
{
    private const string Prop = "Wheelchair#1";
    /// <summary>
    /// The tuning file sits next to the save data, under the Garage's own file name.
    /// </summary>
    private static string TuningFile => Path.Combine(World.SaveFolder, Garage.FileName);

    // The local player sits on the prop "Wheelchair" and drives the chair made from it.
    private static LandVehicle Sit()
    {
        World.Frames(10);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        LandVehicle lv = GameWorld.VehicleOf(GameWorld.LocalPlayer);
        Assert.NotNull(lv);
        return lv;
    }

    private static void Reload()
    {
        // Unloading and loading Main again makes the garage read its file as it does on world
        // load.
        SceneManager.UnloadScene("Main");
        SceneManager.LoadScene("Main");
        World.Frames(2);
    }

    private static LandVehicle ChairAt(Vector3 at) =>
        UnityEngine.Object.FindObjectsOfType<LandVehicle>()
            .FirstOrDefault(v => v.vehicleCode == "rollin_wheelchair" && v.IsSpawned && Vector3.Distance(v.transform.position, at) < 0.01f);

    [Fact]
    public void SaveThenLoadBringsTheChairBackWithItsTuningSpotAndBox()
    {
        World.Fresh();
        LandVehicle lv = Sit();
        Assert.True(Garage.Request(lv, "paint", "FF3EA5,metallic", "test"));
        Assert.True(Garage.Request(lv, "part.spoiler", "rollin_wing", "test"));
        GameWorld.Exit();
        // Driven to another spot and turned, then an item put in its box.
        var spot = new Vector3(3f, 0.05f, -2f);
        // The yaw of 90 and the spot set here are what the parking line records.
        lv.transform.SetPositionAndRotation(spot, Quaternion.Euler(0f, 90f, 0f));
        lv.GetComponent<Rigidbody>().position = spot;
        Assert.True(lv.Storage.InsertItem(new ItemInstance("gasoline", 1)));
        GameWorld.Save();

        Assert.Equal("[Rollin] [Garage] saved the tuning of 1 wheelchair(s), 1 parking spot(s), 1 filled box(es), to " + TuningFile + ".",
            World.Line("[Garage] saved the tuning"));
        Assert.True(SaveManager.Instance.ApprovedBaseLevelPaths.Contains(Garage.FileName));
        string[] lines = File.ReadAllLines(TuningFile);
        // There are three lines: tuning, then box, then parking.
        Assert.Equal(3, lines.Length);
        Assert.Equal(Prop + "|paint=FF3EA5,metallic;part.spoiler=rollin_wing", lines[0]);
        Assert.StartsWith("$" + Prop + "|", lines[1]);
        // The box line's payload after the first '|' is base64 of UTF-8 text that names the item.
        Assert.Contains("gasoline", Encoding.UTF8.GetString(Convert.FromBase64String(lines[1].Substring(lines[1].IndexOf('|') + 1))));
        // Parking fields are x;y;z;yaw separated by semicolons.
        Assert.Equal("@" + Prop + "|3;0.05;-2;90", lines[2]);

        Reload();
        Assert.True(World.Logged("[Garage] loaded the tuning of 1 wheelchair(s), 1 parking spot(s), 1 filled box(es), from " + TuningFile + "."));
        // Three seconds after the local player is there, not before.
        World.Seconds(2.9f);
        Assert.False(World.Logged("parked again"));
        World.Seconds(0.2f);
        Assert.True(World.Logged("[Garage] 1/1 tuned wheelchair(s) parked again as vehicles."));
        // Six more seconds let the chair spawn and its box contents load.
        World.Seconds(6f);
        LandVehicle back = ChairAt(spot);
        Assert.NotNull(back);
        Assert.Equal(90f, back.transform.eulerAngles.y, 2);
        // 2/2 means both saved keys were applied to the new net.
        Assert.Matches(@"\[Garage\] prop Wheelchair#1 is net \d+ again with 2/2 tuning key\(s\)\.", World.Line("again with"));
        Assert.Equal("rollin_wing", ChassisApi.GetTuning(back, "part.spoiler"));
        Assert.Equal("FF3EA5,metallic", ChassisApi.GetTuning(back, "paint"));
        Assert.True(World.Logged("[Garage] prop " + Prop + ": its box contents go back into net "));
        Assert.True(World.Logged(": 1 item(s) back in the Moving Box."));
        Assert.Equal(1, back.Storage.ItemCount);
        Assert.Equal("gasoline", back.Storage.ItemSlots[0].ItemInstance.ID);
        // Still a vehicle after the empty grace; its prop stays hidden.
        Assert.True(World.Logged("is empty and tuned - it stays parked as a vehicle (prop " + Prop + ")"));
        // The prop is the Rigidbody named Wheelchair with no LandVehicle above it, and every
        // renderer under it stays off while the chair is out.
        Transform prop = UnityEngine.Object.FindObjectsOfType<Rigidbody>().First(r => r.name == "Wheelchair" && r.GetComponentInParent<LandVehicle>() == null).transform;
        Assert.All(prop.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
    }

    [Fact]
    public void StockDropsTheKeptTuningAndAConsoleChairKeepsNothing()
    {
        World.Fresh();
        LandVehicle lv = Sit();
        Garage.Request(lv, "paint", "FF3EA5,metallic", "test");
        GameWorld.Save();
        Assert.Contains("@" + Prop + "|", File.ReadAllText(TuningFile));

        // Empty paint takes the chair back to stock, so the prop keeps no keys and no lines are
        // written for it on the next save.
        Garage.Request(lv, "paint", "", "test");
        Assert.Equal("[Rollin] [Garage] prop " + Prop + " keeps 0 tuning key(s).", World.Line("keeps"));
        // A chair spawned with source "console" has no prop behind it, and the garage logs that
        // its tuning is not kept.
        LandVehicle console = Chair.WheelchairSpawn.Spawn(new Vector3(8f, 0.05f, 0f), Quaternion.identity, "console");
        World.Frames(2);
        Garage.Request(console, "paint", "00FF00,matte", "test");
        Assert.Matches(@"\[Garage\] net \d+ is no swapped prop \(console spawn\) - its tuning is not kept\.", World.Line("no swapped prop"));
        GameWorld.Save();
        Assert.True(World.Logged("[Garage] saved the tuning of 0 wheelchair(s), 0 parking spot(s), 0 filled box(es)"));
        // With nothing to keep, the save writes an empty file rather than leaving the old one.
        Assert.Equal("", File.ReadAllText(TuningFile));
        // Untuned and empty, the chair turns back into its prop once nobody sits in it.
        GameWorld.Exit();
        World.Seconds(6f);
        Assert.True(World.Logged("back to prop " + Prop));
    }

    [Fact]
    public void TheFileLoadsWhatItCanReadAndLogsWhatItSkips()
    {
        World.Fresh();
        File.WriteAllLines(TuningFile, new[]
        {
            Prop + "|paint=FF3EA5,metallic;broken;=x;part.spoiler=rollin_wing",
            "Gone#9|horn=a=b",
            "@" + Prop + "|1;0;north;90",
            "$" + Prop + "|not*base64",
            "|no key",
            "no bar",
        });
        Reload();
        Assert.True(World.Logged("[Garage] unreadable entry 'broken' skipped."));
        Assert.True(World.Logged("[Garage] unreadable entry '=x' skipped."));
        Assert.True(World.Logged("[Garage] unreadable parking line '@" + Prop + "|1;0;north;90' - that chair comes back at its prop."));
        Assert.True(World.Logged("[Garage] unreadable box line for " + Prop + " - those items are lost."));
        // Two wheelchairs are counted, the good prop and Gone#9; the empty-key line and the line
        // without a bar count for none.
        Assert.True(World.Logged("[Garage] loaded the tuning of 2 wheelchair(s), 0 parking spot(s), 0 filled box(es)"));

        World.Seconds(3.5f);
        // Gone#9 has no prop in this world, so only 1 of 2 chairs is parked again.
        Assert.True(World.Logged("[Swap] host: no prop Gone#9 in this world - its parked chair is not restored."));
        Assert.True(World.Logged("[Garage] 1/2 tuned wheelchair(s) parked again as vehicles."));
        Assert.True(World.Logged("[Garage] prop " + Prop + " is net"));
        // Saved again: the readable entries stay, a value may hold '='.
        GameWorld.Save();
        string[] lines = File.ReadAllLines(TuningFile);
        Assert.Contains(Prop + "|paint=FF3EA5,metallic;part.spoiler=rollin_wing", lines);
        Assert.Contains("Gone#9|horn=a=b", lines);

        // Held by another program while the world loads, the file is read again before the next save
        // rather than overwritten.
        using (new FileStream(TuningFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            Reload();
            Assert.True(World.Logged("[Garage] could not read " + TuningFile + ", the wheelchairs stay stock"));
        }
        GameWorld.Save();
        Assert.Contains(Prop + "|paint=FF3EA5,metallic;part.spoiler=rollin_wing", File.ReadAllLines(TuningFile));
    }

    [Fact]
    public void WithoutASaveFolderNothingIsWrittenAndAnotherFolderSeesNoneOfIt()
    {
        World.Fresh();
        Garage.Request(Sit(), "paint", "FF3EA5,metallic", "test");
        string other = Path.Combine(World.Dir, "SaveGame_2");
        var load = LoadManager.Instance;
        // An empty loaded path means no save folder, so Save writes no tuning file, not even into
        // the folder it is given.
        load.LoadedGameFolderPath = "";
        SaveManager.Instance.Save(other);
        World.Frames(1);
        Assert.True(World.Logged("[Garage] no save folder - the wheelchair tuning stays in memory."));
        Assert.False(File.Exists(Path.Combine(other, Garage.FileName)));

        load.LoadedGameFolderPath = World.SaveFolder;
        GameWorld.Save();
        Assert.True(File.Exists(TuningFile));
        try
        {
            // The other folder becomes the current save; it has no tuning file, so nothing is
            // parked and the next save writes an empty file there.
            GameWorld.Install(other);
            Reload();
            Assert.True(World.Logged("[Garage] no Rollin.tuning in this save yet."));
            World.Seconds(3.5f);
            Assert.True(World.Logged("[Garage] 0/0 tuned wheelchair(s) parked again as vehicles."));
            GameWorld.Save();
            Assert.Equal("", File.ReadAllText(Path.Combine(other, Garage.FileName)));
        }
        finally
        {
            // The normal save folder is installed again and the extra folder deleted, even when an
            // assert failed.
            GameWorld.Install(World.SaveFolder);
            if (Directory.Exists(other)) Directory.Delete(other, true);
        }
    }
}
