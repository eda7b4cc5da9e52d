using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Rollin.Tests;

public class SwapTests
{
    private static Transform Root(string name) =>
        Object.FindObjectsOfType<Transform>().First(t => t.name == name && t.parent == null);

    private static LandVehicle Chair(string key) => Rollin.Chair.PropSwap.VehicleOf(key);

    // The local player aims at the prop's Sit trigger and presses interact.
    private static void SitOn(string prop)
    {
        GameWorld.LookAt(prop);
        GameWorld.Use();
        World.Frames(30);
    }

    // A Sit request arriving at the host from a client (the host's own Sit lands in the same place).
    private static void RequestSit(string key, int player) =>
        Wire.Deliver($"SendQuestState Inactive ROLL|req.sit|{key}|{player}");

    private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, $"{got} is not {want}");
    private static void Yaw(float want, Transform t) => Assert.True(Mathf.Abs(Mathf.DeltaAngle(want, t.eulerAngles.y)) < 0.1f, $"yaw {t.eulerAngles.y} is not {want}");

    [Fact]
    public void SittingOnAPropSpawnsTheChairInItsPlaceAndThePlayerDrivesIt()
    {
        World.Fresh();
        World.Frames(10);
        Transform prop = Root("Wheelchair");
        SitOn("Wheelchair");
        LandVehicle lv = GameWorld.VehicleOf(GameWorld.LocalPlayer);
        int n = Net.Ids.Of(lv);

        foreach (string line in new[]
        {
            "[Swap] Sit on Wheelchair#1 - asking the host.",
            $"[Wheelchair] spawned at (0.00, 0.05, 2.00) yaw 180 as net {n} (Sit on prop Wheelchair#1).",
            "[Cargo] net -1: trunk is the Moving Box, 8 -> 4 slot(s), open to everyone.",
            "[Wheelchair] copy of Wheelchair: 5/5 renderer(s) on, 5 state(s) from before the swap hid the prop.",
            $"[Wheelchair] look built from wheelchair for RollinWheelchair (net {n}), 4/4 wheels on pivots, 1 paintable mesh(es).",
            $"[Wheelchair] net {n} left the weather updates.",
            $"[Swap] prop Wheelchair#1 is vehicle net {n} now, entering.",
            $"[Swap] entering vehicle net {n}.",
        })
            Assert.True(World.Logged(line), line);
        Assert.False(World.Logged("[Error]"));
        Assert.Equal(1, World.Count("look built from")); // Start ran on the spawned copy only, not on the hull

        Assert.Same(Chair("Wheelchair#1"), lv);
        Assert.Same(lv.GetComponent<NetworkObject>(), GameWorld.LocalPlayer.CurrentVehicle);
        Assert.True(lv.LocalPlayerIsDriver && lv.IsOccupied && lv.IsSpawned && lv.IsPlayerOwned);
        Assert.False(EnvironmentHandler.IsRegistered(lv));

        // The prop is hidden and held still.
        Assert.All(prop.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.All(prop.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.True(prop.GetComponent<Rigidbody>().isKinematic);

        // On the ground where the prop stood, facing its way.
        Near(new Vector3(0f, 0.05f, 2f), lv.transform.position);
        Yaw(180f, lv.transform);

        // The prop's look, wheels on the pivots, the push trigger and a four-slot trunk.
        Transform model = lv.transform.Find("RollinModel");
        Assert.Equal(prop.Find("wheelchair").GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name).OrderBy(m => m),
                     lv.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled).Select(r => r.GetComponent<MeshFilter>().sharedMesh.name).OrderBy(m => m));
        Assert.Empty(model.Find("wheelchair").GetComponentsInChildren<Collider>(true));
        foreach (var (mesh, pivot) in new[] { ("Wheel", "RimPivot_R"), ("Wheel (1)", "RimPivot_L"), ("SmallWheel", "CasterPivot_R"), ("SmallWheel (1)", "CasterPivot_L") })
            Assert.Equal(pivot, Rollin.Chair.WheelchairType.Find(lv.transform, mesh).parent.name);
        Assert.NotNull(model.Find("RollinPushTrigger").GetComponent<InteractableObject>());
        Assert.Equal(4, lv.Storage.ItemSlots.Count);
        Assert.Equal(4, lv.Storage.SlotCount);
        Assert.Equal("Moving Box", lv.Storage.StorageEntityName);
    }

    [Fact]
    public void AnEmptyChairTurnsBackIntoThePropWhereItStoppedWithTheStatesItHad()
    {
        World.Fresh();
        World.Frames(10);
        Transform prop = Root("Wheelchair");
        Renderer caster = prop.Find("wheelchair/SmallWheel (1)").GetComponent<Renderer>();
        caster.enabled = false; // off before the swap: the copy and the restored prop keep it off
        SitOn("Wheelchair");
        LandVehicle lv = Chair("Wheelchair#1");
        int n = Net.Ids.Of(lv);
        Assert.True(World.Logged("[Wheelchair] copy of Wheelchair: 4/5 renderer(s) on, 5 state(s) from before the swap hid the prop."));
        Assert.False(Rollin.Chair.WheelchairType.Find(lv.transform, "SmallWheel (1)").GetComponent<Renderer>().enabled);

        // Sit on the other prop while seated.
        SitOn("Wheelchair (1)");
        Assert.True(World.Logged("[Swap] Sit pressed while already in a vehicle, ignored."));
        Assert.Equal(1, World.Count("[Wheelchair] spawned at"));
        Assert.Same(lv, GameWorld.VehicleOf(GameWorld.LocalPlayer));

        GameWorld.SetSpeed(7.2f); // 2 m/s along its heading (-z) for half a second
        World.Frames(30);
        GameWorld.SetSpeed(0f);
        Vector3 stop = lv.transform.position;
        Assert.True(stop.z < 1.5f);
        GameWorld.Exit();
        World.Seconds(5f);

        Assert.True(World.Logged($"[Swap] host: vehicle net {n} is empty, back to prop Wheelchair#1 at {stop.ToString("F2")}."));
        Assert.True(World.Logged($"[Wheelchair] despawned net {n} (empty, prop restored)."));
        Assert.True(lv == null);
        Near(stop, prop.position);
        Yaw(180f, prop);
        Assert.All(prop.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r != caster, r.enabled));
        Assert.All(prop.GetComponentsInChildren<Collider>(true), c => Assert.True(c.enabled));
        Assert.False(prop.GetComponent<Rigidbody>().isKinematic);

        // Sit is offered again, and takes a new chair.
        SitOn("Wheelchair");
        Assert.NotNull(GameWorld.VehicleOf(GameWorld.LocalPlayer));
        Assert.Equal(2, World.Count("[Wheelchair] spawned at"));
    }

    [Fact]
    public void ATunedOrFilledChairStaysParkedAndItsPropTakesThePlayerBackIntoIt()
    {
        World.Fresh();
        World.Frames(10);
        SitOn("Wheelchair");
        LandVehicle lv = Chair("Wheelchair#1");
        int n = Net.Ids.Of(lv);
        Wire.Deliver($"SendQuestState Inactive ROLL|req.tune|{n}|horn|rollin_duck");
        GameWorld.Exit();
        World.Seconds(6f);
        Assert.Equal(1, World.Count($"[Swap] host: vehicle net {n} is empty and tuned - it stays parked as a vehicle (prop Wheelchair#1)."));
        Assert.False(World.Logged("back to prop"));
        Assert.All(Root("Wheelchair").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));

        // The hidden prop's Sit trigger is off; aiming there and pressing E takes the chair standing in its place.
        SitOn("Wheelchair");
        Assert.Same(lv, GameWorld.VehicleOf(GameWorld.LocalPlayer));
        GameWorld.Exit();
        // A Sit on its prop (here the host's own player's) puts the player back into the same chair.
        RequestSit("Wheelchair#1", GameWorld.HostPlayerId);
        World.Frames(5);
        Assert.True(World.Logged($"[Swap] host: prop Wheelchair#1 is parked as net {n}, player 0 gets in."));
        Assert.Same(lv, GameWorld.VehicleOf(GameWorld.LocalPlayer));
        Assert.Equal(1, World.Count("[Wheelchair] spawned at"));

        // Taken: a second Sit on it is dropped; an unknown prop too.
        RequestSit("Wheelchair#1", 1);
        RequestSit("Nowhere#9", 1);
        Assert.True(World.Logged($"[Swap] host: prop Wheelchair#1 is already a vehicle (net {n}) with someone in it, Sit from player 1 dropped."));
        Assert.True(World.Logged("[Swap] host: no prop Nowhere#9, Sit from player 1 dropped."));

        // A chair holding something in its box stays too.
        GameWorld.Exit();
        SitOn("Wheelchair (1)");
        LandVehicle filled = Chair("Wheelchair (1)#2");
        Assert.True(filled.Storage.InsertItem(new ItemInstance("gasoline", 1)));
        GameWorld.Exit();
        World.Seconds(6f);
        Assert.True(World.Logged($"[Swap] host: vehicle net {Net.Ids.Of(filled)} is empty and tuned - it stays parked as a vehicle (prop Wheelchair (1)#2)."));
        Assert.True(filled != null);
    }

    [Fact]
    public void TheChairStandsOnTheTopmostGroundBelowAndFacesTheWayThePropDoes()
    {
        World.Fresh();
        World.Frames(10);
        // Lying on its back 1.5 m up: the ground within 2.2 m below, the heading from its up.
        Root("Wheelchair").SetPositionAndRotation(new Vector3(0f, 1.5f, 2f), Quaternion.Euler(-90f, 90f, 0f));
        // 5 m up: no ground within reach, its own place; upright, its own forward.
        Root("Wheelchair (1)").SetPositionAndRotation(new Vector3(2f, 5f, 2f), Quaternion.Euler(0f, 90f, 0f));
        RequestSit("Wheelchair#1", 1);
        RequestSit("Wheelchair (1)#2", 1);

        Near(new Vector3(0f, 0.05f, 2f), Chair("Wheelchair#1").transform.position);
        Yaw(270f, Chair("Wheelchair#1").transform);
        Near(new Vector3(2f, 5.05f, 2f), Chair("Wheelchair (1)#2").transform.position);
        Yaw(90f, Chair("Wheelchair (1)#2").transform);
    }

    [Fact]
    public void PropsAreKeyedByTheirPathOfNamesAndSiblingIndicesAndALateOneIsFoundOnRequest()
    {
        World.Fresh();
        World.Frames(10);
        // Two props with one name under one parent, made after the scan.
        Transform ward = new GameObject("Ward").transform;
        for (int i = 0; i < 2; i++)
        {
            var go = new GameObject("Wheelchair");
            go.transform.SetParent(ward, false);
            go.transform.localPosition = new Vector3(10f + 2f * i, 0f, 0f);
            go.AddComponent<Rigidbody>();
            go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
        }
        string key = $"Ward#{ward.GetSiblingIndex()}/Wheelchair#1";
        RequestSit(key, 1);

        Assert.True(World.Logged("[Swap] 2 wheelchair prop(s) got a Sit trigger, 4 known."));
        Assert.True(World.Logged($"[Wheelchair] spawned at (12.00, 0.05, 0.00) yaw 0 as net {Net.Ids.Of(Chair(key))} (Sit on prop {key})."));
        Assert.False(ward.GetChild(1).GetComponent<Collider>().enabled);
        Assert.True(ward.GetChild(0).GetComponent<Collider>().enabled);
    }
}
