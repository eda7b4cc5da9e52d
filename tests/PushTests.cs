/*
 * Tests of pushing a chair. One player stands behind an occupied wheelchair, and the host allows
 * one pusher per chair. The pusher is held at a point behind the chair and cannot walk, and their
 * stick is relayed as "pushin" forward and steer values, which the driver's machine adds to its
 * own input. RemoteSitsInAChair sets up the host so the remote player sits in a chair, and
 * PressPush aims at the push trigger and presses interact. The remaining tests cover Escape, a
 * second pusher, a release from a non-pusher, and the host letting go when the seat empties, the
 * chair is destroyed or the pusher leaves.
 */
using System.Linq;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Xunit;

namespace Rollin.Tests;

public class PushTests
{
    // Host: the local player sits on a prop, which becomes chair net N, gets out again, and the remote
    // player takes the seat. Returns the chair.
    private static LandVehicle RemoteSitsInAChair()
    {
        World.Frames(120);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        // Getting out frees the seat for the remote player.
        GameWorld.Exit();
        World.Frames(10);
        var lv = GameWorld.RemoteEnter();
        Assert.NotNull(lv);
        World.Frames(5);
        return lv;
    }

    private static int Net(Component c) => c.GetComponent<NetworkObject>().ObjectId;
    /// <summary>
    /// False while pushing, because the pusher's own movement is locked.
    /// </summary>
    private static bool CanMove => PlayerSingleton<PlayerMovement>.Instance.CanMove;

    private static void PressPush()
    {
        // The prompt confirms the crosshair is on the push trigger before interact is pressed.
        Assert.Equal("RollinPushTrigger of RollinPushTrigger", GameWorld.LookAt("RollinPushTrigger"));
        GameWorld.Use();
        // One frame lets the host's grant come back and take hold.
        World.Frames(1);
    }

    /// <summary>
    /// The point 0.95 m behind the model along its local -z, at the model's height, raised by half
    /// the controller height. For example, a model at the origin facing +z with a 2 m controller
    /// gives (0, 1, -0.95).
    /// </summary>
    private static Vector3 StandPoint(LandVehicle lv)
    {
        var model = lv.transform.Find("RollinModel");
        var stand = model.TransformPoint(new Vector3(0f, 0f, -0.95f));
        stand.y = model.position.y;
        return stand + Vector3.up * (PlayerSingleton<PlayerMovement>.Instance.Controller.height * 0.5f);
    }

    [Fact]
    public void ThePusherIsGrantedTheChairStandsBehindItSendsTheStickAndLetsGoWithEscape()
    {
        World.Fresh();
        var lv = RemoteSitsInAChair();
        int n = Net(lv), me = Net(Player.Local);
        PressPush();
        Assert.True(World.Logged($"[Push] Push on net {n} - asking the host."));
        Assert.True(World.Logged($"[Push] player {me} pushes net {n}."));
        Assert.True(World.Logged($"[Push] local player pushes net {n}."));
        Assert.Contains($"ReceiveQuestState Inactive ROLL|push|{n}|{me}", Wire.Sent);
        // Pushing locks the pusher's movement.
        Assert.False(CanMove);

        // Frame after frame behind the chair, turning with it; the stick does not walk the pusher.
        GameInput.MotionAxis = new Vector2(0f, 1f);
        float yaw = Player.Local.transform.eulerAngles.y;
        for (int i = 1; i <= 3; i++)
        {
            // Each pass turns the chair 30 degrees and moves it. After one frame, the pusher must
            // be at the new stand point and turned by 30 times i, which is 90 degrees on the third
            // pass.
            lv.transform.rotation = Quaternion.Euler(0f, lv.transform.eulerAngles.y + 30f, 0f);
            lv.transform.position += new Vector3(0.5f, 0f, 0.2f);
            World.Frames(1);
            Assert.True(Vector3.Distance(StandPoint(lv), Player.Local.transform.position) < 0.001f);
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw + 30f * i, Player.Local.transform.eulerAngles.y)) < 0.01f);
        }
        // The stick's y is sent as forward and its x as steer, as the next three lines show.
        Assert.True(World.Logged($"[Push] pusher input on net {n}: forward 1, steer 0."));
        Assert.Contains($"ReceiveQuestState Inactive ROLL|pushin|{n}|1|0", Wire.Sent);
        GameInput.MotionAxis = new Vector2(1f, 0f);
        World.Frames(1);
        Assert.True(World.Logged($"[Push] pusher input on net {n}: forward 0, steer 1."));
        GameInput.MotionAxis = default;

        // Escape releases the chair, and the host is told that the chair has no pusher.
        GameInput.Press(GameInput.ButtonCode.Escape);
        World.Frames(1);
        Assert.True(World.Logged($"[Push] local player stops pushing net {n} (released)"));
        Assert.True(World.Logged($"[Push] net {n} has no pusher now."));
        Assert.True(CanMove);
    }

    [Fact]
    public void EscapeInTheFrameThePushBeginsDoesNotLetGo()
    {
        World.Fresh();
        RemoteSitsInAChair();
        GameWorld.LookAt("RollinPushTrigger");
        GameWorld.Use();
        // Escape pressed in the same frame the push starts is not taken as a release.
        GameInput.Press(GameInput.ButtonCode.Escape);
        World.Frames(3);
        Assert.True(World.Logged("[Push] local player pushes net"));
        Assert.False(World.Logged("stops pushing"));
        Assert.False(CanMove);
    }

    [Fact]
    public void OnTheDriversMachineThePushersInputAddsToThrottleAndSteersUnlessTheRiderDoes()
    {
        World.Fresh(client: true);
        World.Frames(120);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(5);
        int me = Net(Player.Local);
        // The spawn, then a swap naming this player, puts the client in the driver's seat of net
        // 7.
        Wire.Deliver("Spawn 7 0 0 0.05 2 0 180 0");
        Wire.Deliver($"ReceiveQuestState Inactive ROLL|swap|Wheelchair#1|7|{me}");
        World.Frames(30);
        var lv = GameWorld.VehicleOf(Player.Local);
        Assert.True(lv.LocalPlayerIsDriver);

        Wire.Deliver("ReceiveQuestState Inactive ROLL|pushin|7|1|0");
        World.Frames(1);
        Assert.True(World.Logged("[Push] pusher input on net 7: forward 1, steer 0."));
        // With no rider input, the throttle is the pusher's forward alone.
        Assert.Equal(1f, lv.currentThrottle);
        GameInput.VehicleDriveAxis = 1f;
        World.Frames(1);
        // The rider's 1 adds to the pusher's 1.
        Assert.Equal(2f, lv.currentThrottle);

        // Steer -1 eases toward full left lock at steerRate a second; the rider's own steer wins.
        Wire.Deliver("ReceiveQuestState Inactive ROLL|pushin|7|0|-1");
        World.Frames(1);
        // The pusher's forward is now 0, so the throttle is the rider's 1 alone.
        Assert.Equal(1f, lv.currentThrottle);
        // One frame of full steer moves the angle by one step of steerRate times the frame time.
        float step = lv.steerRate * Time.deltaTime;
        Assert.Equal(-step, lv.CurrentSteerAngle, 3);
        // Two seconds are enough to reach full left lock.
        World.Seconds(2f);
        Assert.Equal(-lv.ActualMaxSteeringAngle, lv.CurrentSteerAngle, 3);
        GameInput.MotionAxis = new Vector2(0.5f, 0f);
        World.Frames(1);
        // The rider steering right overrides the pusher, so the angle moves one step back from
        // full lock.
        Assert.Equal(-lv.ActualMaxSteeringAngle + step, lv.CurrentSteerAngle, 3);
    }

    [Fact]
    public void PushOnAnEmptyChairIsIgnored()
    {
        World.Fresh();
        RemoteSitsInAChair();
        // With the seat empty, the push prompt is switched off.
        GameWorld.RemoteExit();
        World.Frames(1);
        // The prompt is off, so the interact key does nothing.
        GameWorld.LookAt("RollinPushTrigger");
        GameWorld.Use();
        World.Frames(1);
        Assert.Null(GameWorld.Prompt);
        // Interact reaching the trigger anyway (the seat emptied after the hover) asks nobody.
        Object.FindObjectsOfType<InteractableObject>().First(io => io.name == "RollinPushTrigger").StartInteract();
        Assert.True(World.Logged("[Push] Push pressed on an empty wheelchair, ignored."));
        Assert.False(World.Logged("[Push] Push on net"));
        Assert.False(World.Logged("pushes net"));
    }

    [Fact]
    public void TheHostDropsASecondPusherAndAReleaseFromSomeoneElse()
    {
        World.Fresh();
        var lv = RemoteSitsInAChair();
        // other is the remote player, who tries to push while the local player holds the chair.
        int n = Net(lv), me = Net(Player.Local), other = Net(GameWorld.RemotePlayer);
        PressPush();
        Wire.Deliver($"SendQuestState Inactive ROLL|req.push|{n}|{other}|1");
        Assert.True(World.Logged($"[Push] host: net {n} already has pusher {me}, push from player {other} dropped."));
        // The trailing 0 asks for a release, but the remote player is not the pusher.
        Wire.Deliver($"SendQuestState Inactive ROLL|req.push|{n}|{other}|0");
        Assert.True(World.Logged($"[Push] host: player {other} is not pushing net {n}, release ignored."));
        World.Frames(2);
        Assert.False(World.Logged("stops pushing"));
        // The local player still pushes.
        Assert.False(CanMove);
    }

    [Fact]
    public void TheHostLetsGoOfPushersWhoseChairEmptiedOrVanishedOrWhoLeft()
    {
        World.Fresh();
        var lv = RemoteSitsInAChair();
        int n = Net(lv);
        PressPush();
        // The seat empties, so the host releases the pusher.
        GameWorld.RemoteExit();
        World.Frames(1);
        Assert.True(World.Logged($"[Push] host: pusher {Net(Player.Local)} lets go of net {n} (nobody sits)."));
        Assert.True(World.Logged($"[Push] local player stops pushing net {n} (released)"));
        Assert.True(CanMove);

        // The remote player gets back into the same chair so the vehicle-destroyed case can be
        // tested.
        GameWorld.RemoteEnter(n);
        World.Frames(1);
        PressPush();
        Object.Destroy(lv.gameObject);
        World.Frames(2);
        Assert.True(World.Logged($"[Push] host: pusher {Net(Player.Local)} lets go of net {n} (vehicle gone)."));
        Assert.True(CanMove);

        // The local player drives a chair and the remote player pushes it, then leaves the game.
        World.Fresh();
        World.Frames(120);
        GameWorld.LookAt("Wheelchair");
        GameWorld.Use();
        World.Frames(30);
        int mine = Net(GameWorld.VehicleOf(Player.Local));
        var remote = GameWorld.RemotePlayer;
        int other = Net(remote);
        // The remote player pushes the local player's chair.
        Wire.Deliver($"SendQuestState Inactive ROLL|req.push|{mine}|{other}|1");
        Assert.True(World.Logged($"[Push] player {other} pushes net {mine}."));
        Object.Destroy(remote.gameObject);
        World.Frames(2);
        Assert.True(World.Logged($"[Push] host: pusher {other} lets go of net {mine} (pusher left)."));
        // A push with player -1 tells the clients that the chair has no pusher.
        Assert.Contains($"ReceiveQuestState Inactive ROLL|push|{mine}|-1", Wire.Sent);
        // Their input still on its way when the push was released is dropped, not relayed.
        Wire.Deliver($"SendQuestState Inactive ROLL|req.pushin|{mine}|1|0");
        Assert.DoesNotContain($"ReceiveQuestState Inactive ROLL|pushin|{mine}|1|0", Wire.Sent);
        Assert.False(World.Logged($"[Push] pusher input on net {mine}"));
    }
}
