/*
 * Tests of the Rollin messages that ride on the game's quest-state RPCs. A client's request goes
 * out as a SendQuestState string and the host's answer as a ReceiveQuestState string, each
 * carrying a "ROLL|" payload after "Inactive". The tests push such strings in with Wire.Deliver,
 * then check Wire.Sent, the log and the world. Each test starts with World.Fresh, as host unless
 * client: true is passed, and runs frames so the props load before anyone aims at them. Strings
 * without the exact "ROLL|" prefix go on to QuestManager as ordinary quest states.
 */
using System.Linq;
using Chassis.Api;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Rollin.Chair;
using Rollin.Net;
using UnityEngine;
using Xunit;

namespace Rollin.Tests;

public class NetTests
{
    /// <summary>
    /// Key of the first wheelchair prop, as the sit, swap and unswap messages carry it.
    /// </summary>
    private const string Key = "Wheelchair#1";
    private static int Me => GameWorld.HostPlayerId;
    private static int Them => GameWorld.ClientPlayerId;

    /// <summary>
    /// Matched by exact name, so the second prop, "Wheelchair (1)", is never picked; First throws
    /// if the prop is gone.
    /// </summary>
    private static Transform Prop => Object.FindObjectsOfType<Rigidbody>().First(r => r.name == "Wheelchair").transform;
    /// <summary>
    /// Shown and Hidden are not opposites: with some renderers on and some off, both are false.
    /// </summary>
    private static bool Shown(Transform t) => t.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
    private static bool Hidden(Transform t) => t.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled);
    /// <summary>
    /// Single throws on zero or on two chairs, so each use also checks that exactly one chair was
    /// spawned.
    /// </summary>
    private static LandVehicle Chair => Object.FindObjectsOfType<LandVehicle>().Single(v => v.vehicleCode == "rollin_wheelchair");
    /// <summary>
    /// The FishNet object id that the messages and the log call "net N".
    /// </summary>
    private static int Net(Component c) => c.GetComponent<NetworkObject>().ObjectId;
    private static QuestManager Quests => NetworkSingleton<QuestManager>.Instance;

    // What a client sends to the host, and what the host sends to the clients, as the wire carries it.
    private static void FromClient(string roll) => Assert.True(Wire.Deliver("SendQuestState Inactive " + roll));
    private static void FromHost(string roll) => Assert.True(Wire.Deliver("ReceiveQuestState Inactive " + roll));

    [Fact]
    public void AClientAsksToSitThenHidesThePropEntersTheChairOnceItSpawnsAndGetsThePropBack()
    {
        // As a client, nothing spawns here until the host sends a Spawn.
        World.Fresh(client: true);
        World.Frames(120);
        Assert.Equal("RollinSitTrigger of Wheelchair", GameWorld.LookAt("Wheelchair"));
        GameWorld.Use();
        World.Frames(30);
        // On joining, the client asks for a sync first, then sends its Sit request with its own
        // player id.
        Assert.Equal(new[] { $"SendQuestState Inactive ROLL|req.sync|{Them}", $"SendQuestState Inactive ROLL|req.sit|{Key}|{Them}" }, Wire.Sent);
        Assert.False(World.Logged("is vehicle net"));
        Assert.True(Shown(Prop));

        // The host's swap may come before its spawn: the client waits for the chair, then gets in.
        FromHost($"ROLL|swap|{Key}|77|{Them}");
        // The prop hides as soon as the swap arrives, but net 77 does not exist yet, so nobody is
        // seated.
        World.Frames(10);
        Assert.True(Hidden(Prop));
        Assert.Null(GameWorld.VehicleOf(Player.Local));
        // Once the spawn for net 77 arrives, the entry the client was waiting on completes within
        // the following frames.
        Assert.True(Wire.Deliver("Spawn 77 0 0 0.05 2 0 180 0"));
        World.Frames(30);
        var lv = GameWorld.VehicleOf(Player.Local);
        Assert.NotNull(lv);
        Assert.True(World.Logged("[Swap] entering vehicle net 77."));

        FromHost($"ROLL|push|77|{Me}");
        FromHost("ROLL|pushin|77|1|-1");
        Assert.True(World.Logged($"[Push] player {Me} pushes net 77."));
        Assert.True(World.Logged("[Push] pusher input on net 77: forward 1, steer -1."));

        // The unswap carries key, x, y, z and yaw, so the prop comes back at (1.5, 0, 3) facing 90
        // degrees.
        FromHost($"ROLL|unswap|{Key}|1.5|0|3|90");
        World.Frames(2);
        // The chair object still exists on the client, but none of its colliders can catch anyone.
        Assert.All(lv.GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
        Assert.True(Shown(Prop));
        Assert.Equal(new Vector3(1.5f, 0f, 3f), Prop.position);
        Assert.Equal(90f, Prop.eulerAngles.y, 2);
        Assert.False(World.Logged("[Error]"));
        // Across the whole sequence the client asked for a sync only once.
        Assert.Single(Wire.Sent, s => s.Contains("req.sync"));
    }

    [Fact]
    public void TheHostSpawnsTheChairForARemoteSitterAndTunesItOnRequest()
    {
        World.Fresh();
        World.Frames(120);
        FromClient($"ROLL|req.sit|{Key}|{Them}");
        World.Frames(30);
        int n = Net(Chair);
        // The host sends the spawn before the swap. Its yaw prints as 180.00002 through float
        // rounding.
        Assert.Equal(new[] { $"Spawn {n} 0 0 0.05 2 0 180.00002 0", $"ReceiveQuestState Inactive ROLL|swap|{Key}|{n}|{Them}" }, Wire.Sent);
        Assert.True(Hidden(Prop));
        // The sitter is the remote player, so the host's own player stays on foot.
        Assert.Null(GameWorld.VehicleOf(Player.Local));
        Assert.True(World.Logged($"[Swap] prop {Key} is vehicle net {n} now (player {Them})."));

        // A tuning request names the net, the part and the value; it is applied through Chassis
        // and never handed to QuestManager.
        FromClient($"ROLL|req.tune|{n}|paint|FF3EA5,metallic");
        Assert.Equal("FF3EA5,metallic", ChassisApi.GetTuning(Chair, "paint"));
        Assert.Empty(Quests.AppliedQuestStates);
    }

    [Fact]
    public void ALateJoinerGetsEverySwappedPropWithNobodyToEnterItAndEveryPusher()
    {
        World.Fresh();
        World.Frames(120);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        Assert.NotNull(GameWorld.VehicleOf(Player.Local));
        int n = Net(Chair);
        // The trailing 1 grabs the chair; 0 releases it.
        FromClient($"ROLL|req.push|{n}|{Them}|1");
        Assert.True(World.Logged($"[Push] player {Them} pushes net {n}."));
        // Cleared so only the reply to the sync is compared.
        Wire.Sent.Clear();

        FromClient($"ROLL|req.sync|{Them}");
        // A replayed swap names player -1, so nobody gets in on the joiner's side; each pusher
        // follows as a push state.
        Assert.Equal(new[] { $"ReceiveQuestState Inactive ROLL|swap|{Key}|{n}|-1", $"ReceiveQuestState Inactive ROLL|push|{n}|{Them}" }, Wire.Sent);
        Assert.True(World.Logged($"[Net] player {Them} asked for the current wheelchairs."));
        Assert.True(World.Logged("[Swap] replayed 1 swapped prop(s)."));
        Assert.True(World.Logged("[Push] replayed 1 pusher(s)."));
        Assert.False(World.Logged("[Error]"));
        // The host's own copy is unchanged: its player still sits, the client still pushes.
        World.Frames(5);
        Assert.NotNull(GameWorld.VehicleOf(Player.Local));
        Assert.True(Push.HasPusher(n));
    }

    [Fact]
    public void TheHostIgnoresUnknownRequestsAndStatesFromClientsAndHandlesItsOwnStatesOnce()
    {
        World.Fresh();
        World.Frames(120);
        FromClient("ROLL|req.bogus|1");
        // The request name and its arguments are echoed in the log.
        Assert.True(World.Logged("[Net] unknown request req.bogus(1) - ignored."));
        // A state is the host's to send; a client's is swallowed, not applied.
        FromClient($"ROLL|swap|{Key}|90|{Them}");
        Assert.True(Shown(Prop));
        Assert.Empty(Wire.Sent);
        Assert.Empty(Quests.AppliedQuestStates);

        // The host's broadcast comes back through its own receive body, where it is dropped.
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        Assert.Contains($"ReceiveQuestState Inactive ROLL|swap|{Key}|{Net(Chair)}|{Me}", Wire.Sent);
        // The swap is logged once, so the looped-back copy of the host's broadcast is not handled
        // again.
        Assert.Equal(1, World.Count($"[Swap] prop {Key} is vehicle net"));
        Assert.Empty(Quests.AppliedQuestStates);
    }

    [Fact]
    public void StringsThatAreNotRollReachTheGameOnBothSides()
    {
        World.Fresh();
        FromClient("quest-7");
        // The game receives the plain string with " Inactive" appended, and the host relays it to
        // the clients.
        Assert.Equal(new[] { "quest-7 Inactive" }, Quests.AppliedQuestStates);
        Assert.Equal(new[] { "ReceiveQuestState Inactive quest-7" }, Wire.Sent);

        World.Fresh(client: true);
        // "ROLLING|" does not match "ROLL|", so this string reaches the game as well.
        FromHost("ROLLING|x");
        Assert.Equal(new[] { "ROLLING|x Inactive" }, Quests.AppliedQuestStates);
    }

    [Fact]
    public void MissingArgumentsReadEmptyNonNumbersReadMinusOneAndAPipeIsRefused()
    {
        World.Fresh();
        World.Frames(120);
        FromClient("ROLL|req.sit");
        // With no arguments, the key reads as empty and the player as -1.
        Assert.True(World.Logged("[Swap] host: no prop , Sit from player -1 dropped."));
        FromClient("ROLL|req.tune|two||");
        Assert.True(World.Logged("[Garage] tuning request for net -1, which is no wheelchair here - dropped."));
        // "me" reads as -1, so the chair spawns with nobody to enter it.
        FromClient($"ROLL|req.sit|{Key}|me");
        Assert.Contains($"ReceiveQuestState Inactive ROLL|swap|{Key}|{Net(Chair)}|-1", Wire.Sent);
        Assert.Null(GameWorld.VehicleOf(Player.Local));

        World.Fresh(client: true);
        // The pipe separates arguments, so the send is refused and logged instead.
        RollinNet.ToHost("req.sit", "Wheel|chair", "1");
        Assert.True(World.Logged("[Net] sending req.sit(Wheel|chair, 1) to the host failed: a Rollin message argument may not contain '|': Wheel|chair"));
        FromHost("ROLL|bogus|2");
        Assert.True(World.Logged("[Net] unknown state bogus(2) - ignored."));
        // A request arriving from the host is not acted on: the client sends nothing beyond its
        // first sync.
        FromHost($"ROLL|req.sit|{Key}|{Them}");
        Assert.Equal(new[] { $"SendQuestState Inactive ROLL|req.sync|{Them}" }, Wire.Sent);
        // Only one line in the log counts as an error.
        Assert.Equal(1, World.Count("[Error]"));
    }
}
