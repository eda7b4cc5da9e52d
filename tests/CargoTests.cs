/*
 * Exercises the Moving Box cargo part of a wheelchair vehicle in a test world. A chair is made by
 * sitting on a prop, fitted through Garage.Request and then left parked, so the box trigger can be
 * aimed at and used. Helpers advance the world by frames or seconds and read back the hovered
 * prompt and the log, so each test checks both what the player sees and what is logged. The prompt
 * tests cover speed, another accessor and a seated player. The last two tests move box contents as
 * item-set JSON through Cargo.Serialize and Cargo.LoadLater, across the game-version switch in the
 * JSON format, and feed in a malformed payload.
 */
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using Rollin.Tuning;
using UnityEngine;
using WelteNia.Compat;
using Xunit;

namespace Rollin.Tests;

public class CargoTests
{
    // The local player sits on the prop named `prop` and gets into the chair spawned in its place.
    private static LandVehicle Sit(string prop)
    {
        GameWorld.LookAt(prop);
        GameWorld.Use();
        // Thirty frames pass before the vehicle is read back; VehicleOf gives the chair the local
        // player now occupies.
        World.Frames(30);
        return GameWorld.VehicleOf(GameWorld.LocalPlayer);
    }

    // A fresh world with a parked chair that has the Moving Box part (asked for as the menu asks), the player on foot.
    private static LandVehicle BoxChair()
    {
        World.Fresh();
        // Sixty frames let the fresh world settle before the prop is looked at.
        World.Frames(60);
        LandVehicle lv = Sit("Wheelchair");
        // The fitting goes through the same request path the menu uses, with "test" as the source;
        // a refused request fails the setup here.
        Assert.True(Garage.Request(lv, "part.cargo", "rollin_box", "test"));
        World.Frames(2);
        // Leaving the chair puts the player on foot, so the tests see the parked-chair prompt
        // rather than the seated one.
        GameWorld.Exit();
        World.Frames(2);
        return lv;
    }

    /// <summary>
    /// Single throws unless exactly one active box collider carries the trigger name, so a missing
    /// or duplicated trigger fails the test at this point.
    /// </summary>
    private static BoxCollider Trigger(LandVehicle lv) =>
        lv.GetComponentsInChildren<BoxCollider>(false).Single(c => c.name == Cargo.TriggerName);

    /// <summary>
    /// One frame after looking is enough for the hover to update before the prompt text is read.
    /// </summary>
    private static string Look(string name)
    {
        GameWorld.LookAt(name);
        World.Frames(1);
        return GameWorld.Prompt;
    }

    /// <summary>
    /// Two frames after pressing use let the open or enter action land before anything is asserted.
    /// </summary>
    private static void Use() { GameWorld.Use(); World.Frames(2); }

    [Fact]
    public void AParkedBoxChairOpensItsEmptyMovingBoxFromTheBoxPrompt()
    {
        LandVehicle lv = BoxChair();
        int net = lv.NetworkObject.ObjectId;
        StorageEntity st = lv.Storage;
        // The log reports 4 slots before and after the part, open to everyone; the tuple compares
        // five storage properties in one assert, so a failure prints all of them.
        Assert.True(World.Logged($"[Cargo] net {net}: trunk is the Moving Box, 4 -> 4 slot(s), open to everyone."));
        Assert.Equal((4, 4, "Moving Box", StorageEntity.EAccessSettings.Full, 3f),
            (st.ItemSlots.Count, st.SlotCount, st.StorageEntityName, st.AccessSettings, st.MaxAccessDistance));

        // The chair's own IntObj lies between the eye and the box: its prompt is drawn at the box.
        Assert.Equal("Open Moving Box", Look(Cargo.TriggerName));
        // The hovered object is the chair's own interactable, not the box's, yet its display
        // collider has been moved onto the box trigger.
        Assert.Same(lv.intObj, InteractionManager.Instance.HoveredObject);
        Assert.Same(Trigger(lv), lv.intObj.displayLocationCollider);

        Use();
        Assert.True(World.Logged($"[Cargo] E on net {net} aims at the Moving Box, opening it instead of getting in."));
        Assert.True(World.Logged($"[Cargo] opened the Moving Box of net {net} (0 item(s))."));
        Assert.Same(GameWorld.LocalPlayer, st.CurrentAccessor);
        // Use opened the box instead of seating the player, so the player is still on foot.
        Assert.Null(GameWorld.VehicleOf(GameWorld.LocalPlayer));
    }

    [Fact]
    public void TheBoxSaysWhyItCannotBeOpened()
    {
        LandVehicle lv = BoxChair();
        // Both forward and reverse speed refuse the box, and Use while refused must not open it,
        // which the later log check proves.
        foreach (float kmh in new[] { 3f, -1.5f })
        {
            GameWorld.SetSpeed(kmh);
            Assert.Equal("Stop to open (not now)", Look(Cargo.TriggerName));
            Use();
        }
        // 0.8 km/h already counts as stopped, so the stop threshold lies above 0.8 and at or below
        // 1.5 km/h in magnitude.
        GameWorld.SetSpeed(0.8f);
        Assert.Equal("Open Moving Box", Look(Cargo.TriggerName));
        GameWorld.SetSpeed(0f);
        // Use was never pressed at 0.8, so no open line may exist at all.
        Assert.False(World.Logged("[Cargo] opened"));

        // A remote accessor holding the storage turns the prompt into "In use"; the accessor is
        // cleared afterwards so the later steps start from a free box.
        lv.Storage.CurrentAccessor = GameWorld.RemotePlayer;
        Assert.Equal("In use (not now)", Look(Cargo.TriggerName));
        lv.Storage.CurrentAccessor = null;

        // Seated in the chair, E on the box is refused by the box itself.
        Assert.Equal("Get in", Look(lv.name));
        Use();
        Assert.Same(lv, GameWorld.VehicleOf(GameWorld.LocalPlayer));
        Look(Cargo.TriggerName);
        Use();
        // The refusal leaves the box with no accessor.
        Assert.True(World.Logged("[Cargo] box not opened: the local player is in a vehicle or not there."));
        Assert.Null(lv.Storage.CurrentAccessor);
    }

    [Fact]
    public void TheBoxTriggerItselfOpensTheBoxWhenAimedFromBelowTheSeat()
    {
        LandVehicle lv = BoxChair();
        BoxCollider box = Trigger(lv);
        Transform cam = Camera.main.transform;
        // The camera is put 1.2 units to the chair's right at the trigger's centre, looking back
        // along -right, so the ray hits the box's own interactable rather than the chair's.
        cam.position = box.bounds.center + lv.transform.right * 1.2f;
        cam.rotation = Quaternion.LookRotation(-lv.transform.right, Vector3.up);
        World.Frames(1);
        InteractableObject io = InteractionManager.Instance.HoveredObject;
        Assert.Same(box.GetComponent<InteractableObject>(), io);
        // The box interactable carries its own reach of 2.5.
        Assert.Equal(2.5f, io.MaxInteractionRange);
        Assert.Equal("Open Moving Box", GameWorld.Prompt);

        GameWorld.SetSpeed(3f);
        World.Frames(1);
        Assert.Equal("Stop to open (not now)", GameWorld.Prompt);
        GameWorld.SetSpeed(0f);
        World.Frames(1);

        Use();
        Assert.True(World.Logged($"[Cargo] opened the Moving Box of net {lv.NetworkObject.ObjectId} (0 item(s))."));
        // Used directly, the box opens without the redirect line that E on the chair produces.
        Assert.False(World.Logged("aims at the Moving Box"));
        Assert.Same(GameWorld.LocalPlayer, lv.Storage.CurrentAccessor);
    }

    [Fact]
    public void AimingElsewhereOnTheChairGivesItsOwnPromptBackAndEGetsIn()
    {
        LandVehicle lv = BoxChair();
        // The chair's original display collider is kept so the test can see it handed back after
        // looking away.
        Collider home = lv.intObj.displayLocationCollider;
        Look(Cargo.TriggerName);
        Assert.Same(Trigger(lv), lv.intObj.displayLocationCollider);

        Assert.Equal("Get in", Look(lv.name));
        // Looking back at the chair body returns the display collider to the chair's own.
        Assert.Same(home, lv.intObj.displayLocationCollider);
        Use();
        Assert.Same(lv, GameWorld.VehicleOf(GameWorld.LocalPlayer));
        // E on the chair body seats the player and writes no box redirect line.
        Assert.False(World.Logged("[Cargo] E on"));
        Assert.Null(lv.Storage.CurrentAccessor);
    }

    /// <summary>
    /// A private static cache in GameCompat, reached by reflection; the test sets it to null after
    /// each change of Application.version so the next serialisation checks the version again.
    /// </summary>
    private static readonly FieldInfo Is048Cache = typeof(GameCompat).GetField("_is048", BindingFlags.NonPublic | BindingFlags.Static);

    [Fact]
    public void BoxContentsGoAsItemSetJsonIntoAnotherChairOneSecondLater()
    {
        World.Fresh();
        World.Frames(60);
        LandVehicle from = Sit("Wheelchair");
        // The item goes into the first chair; the second chair comes from the prop named
        // "Wheelchair (1)".
        Assert.True(from.Storage.InsertItem(new ItemInstance("gasoline", 1)));
        GameWorld.Exit();
        World.Frames(2);
        LandVehicle to = Sit("Wheelchair (1)");
        Assert.NotSame(from, to);
        int net = to.NetworkObject.ObjectId;

        // 0.4.8 and later write GetJson(false) (one line); older games GetJSON() (indented).
        string version = Application.version;
        try
        {
            // 0.4.8f2 expects one-line JSON and 0.4.7 indented JSON; each pass empties the target
            // slot and clears the log, so the count of 1 refers to this pass only.
            foreach ((string game, bool indented) in new[] { ("0.4.8f2", false), ("0.4.7", true) })
            {
                Application.version = game;
                Is048Cache.SetValue(null, null);
                string json = Cargo.Serialize(from);
                Assert.Contains("\"gasoline\"", json);
                Assert.Equal(indented, json.Contains('\n'));

                to.Storage.ItemSlots[0].ItemInstance = null;
                MelonLoader.MelonLogger.Lines.Clear();
                Cargo.LoadLater(to, json);
                // LoadLater waits about a second: at 0.9 s nothing is in yet, and by 1.1 s the
                // item is back.
                World.Seconds(0.9f);
                Assert.Equal(0, to.Storage.ItemCount);
                World.Seconds(0.2f);
                Assert.Equal(1, World.Count($"[Cargo] net {net}: 1 item(s) back in the Moving Box."));
                Assert.Equal("gasoline", to.Storage.ItemSlots[0].ItemInstance.ID);
            }
        }
        finally { Application.version = version; Is048Cache.SetValue(null, null); }
    }

    [Fact]
    public void JsonThatIsNoItemSetIsLoggedAndNotLoaded()
    {
        World.Fresh();
        World.Frames(60);
        LandVehicle lv = Sit("Wheelchair");
        // Malformed JSON is logged as an error once the one-second delay has passed, and the
        // storage stays empty.
        Cargo.LoadLater(lv, "{ not an item set");
        World.Seconds(1.1f);
        Assert.True(World.Logged($"[Error] [Cargo] the saved box contents of net {lv.NetworkObject.ObjectId} do not read as an item set - not loaded."));
        Assert.Equal(0, lv.Storage.ItemCount);
        Assert.False(World.Logged("back in the Moving Box"));
    }
}
