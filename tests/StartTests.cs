/*
 * Tests of mod start-up and of the per-frame job guard. They check that the load log lists each
 * part, that a JSON profile under UserData/Chassis takes precedence over the built one, and that
 * world load builds the hull and arms the props. They also check that a second world reuses the
 * spawnable slot, and that a job failing every frame is logged once per five-second window with a
 * count of the muted repeats.
 */
using System;
using System.IO;
using HarmonyLib;
using MelonLoader;
using Xunit;

namespace Rollin.Tests;

public class StartTests
{
    [Fact]
    public void TheLoaderLoadsTheModAndStartsEveryPart()
    {
        World.Fresh();
        string log = string.Join("\n", World.LoadLog);
        // No part reported that it failed to start.
        Assert.DoesNotContain("did not start", log);
        foreach (string line in new[]
        {
            "[Net] carrier patched: RpcLogic___SendQuestState", "[Net] carrier patched: RpcLogic___ReceiveQuestState",
            "[Profile] 'rollin_wheelchair' registered with Chassis.",
            "'rollin_clown' made", "'rollin_duck' made", "'rollin_train' made", "'rollin_charge' made", "'rollin_cucaracha' made",
            "[Sounds] 'rollin_bicycle' registered with Chassis, ", "[Parts] 24 wheelchair tuning part(s) registered with Chassis.",
            "[Menu] garage key: R.", "Rollin loaded.",
        })
            Assert.Contains(line, log);
    }

    [Fact]
    public void AChassisJsonFileOverridesTheBuiltProfile()
    {
        World.Fresh();
        string dir = Path.Combine(World.Dir, "UserData", "Chassis");
        Directory.CreateDirectory(dir);
        // A minimal JSON file is enough for the profile to report the file as taking over.
        File.WriteAllText(Path.Combine(dir, "rollin_wheelchair.json"), "{ \"Code\": \"rollin_wheelchair\" }");
        try
        {
            Chair.WheelchairProfile.Register();
            Assert.True(World.Logged("[Profile] 'rollin_wheelchair' registered, but a JSON file in UserData/Chassis overrides it."));
        }
        finally { Directory.Delete(dir, true); Chair.WheelchairProfile.Register(); }
    }

    [Fact]
    public void TheWorldLoadsTheHullAndArmsTheProps()
    {
        World.Fresh();
        World.Frames(120);
        // The hull is built once per run, in the first world that loaded.
        string first = string.Join("\n", World.FirstWorld);
        Assert.Contains("[Wheelchair] built the 'rollin_wheelchair' hull from 'shitbox'.", first);
        Assert.Contains("[Wheelchair] registered 'rollin_wheelchair' as FishNet spawnable #0, prefab id", first);
        // The scene holds two props, and both are armed and known.
        Assert.True(World.Logged("[Swap] 2 wheelchair prop(s) got a Sit trigger, 2 known."));
    }

    [Fact]
    public void ASceneChangeResetsTheWorldAndTheManagerWakesAgain()
    {
        // A first world of the test's own, then the scene change to a second.
        World.Fresh();
        World.Frames(30);
        // A second Fresh acts as the scene change.
        World.Fresh();
        World.Frames(30);
        Assert.False(World.Logged("[Error]"));
        // The hull from the first world keeps spawnable index 0.
        Assert.True(World.Logged("[Wheelchair] already spawnable at index 0."));
        Assert.True(World.Logged("[Swap] 2 wheelchair prop(s) got a Sit trigger, 2 known."));
    }

    /// <summary>
    /// The prefix throws only while this is set, so Sync.Tick behaves normally before and after the
    /// test.
    /// </summary>
    private static bool _fail;
    private static void Throw() { if (_fail) throw new InvalidOperationException("broken job"); }

    [Fact]
    public void AJobThatKeepsFailingIsLoggedOnceThenMutedForFiveSeconds()
    {
        World.Fresh();
        var h = new Harmony("rollin.tests.guard");
        // A throwing prefix makes every Sync.Tick call fail.
        h.Patch(AccessTools.Method(typeof(Net.Sync), nameof(Net.Sync.Tick)), prefix: new HarmonyMethod(typeof(StartTests), nameof(Throw)));
        try
        {
            _fail = true;
            World.Frames(60);
            Assert.Equal(1, World.Count("[Core] sync failed this frame"));
            // Still inside the five-second window, the repeats stay muted.
            World.Seconds(3.5f);
            Assert.Equal(1, World.Count("[Core] sync failed this frame"));
            // The extra second passes the five-second mark, so a second line is written.
            World.Seconds(1f);
            Assert.Equal(2, World.Count("[Core] sync failed this frame"));
            // The regex accepts a count between 290 and 300, so the tally of muted failures may be
            // off by a few frames.
            Assert.Matches(@"\(and (29\d|300) more time\(s\) in the last 5 s\)", World.Line("[Core] sync failed this frame"));
        }
        finally { _fail = false; h.UnpatchAll("rollin.tests.guard"); }
    }
}
