using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using Rollin.Net;
using UnityEngine;

[assembly: MelonInfo(typeof(Rollin.Core), "Rollin", WelteNia.ModVersion.Current, "WelteNia")]

namespace Rollin;

/// <summary>
/// Loads Rollin and starts each of its parts. Everything tied to a world is reset
/// when a scene other than the main one loads or any scene unloads. Inside the
/// world the per-frame work runs guarded: one failing job costs that job's frame
/// and nothing else, and a job that keeps failing is logged once and then muted
/// for five seconds.
/// </summary>
public sealed class Core : MelonMod
{
    public static Core Instance { get; private set; }
    public static MelonLogger.Instance Log { get; private set; }

    public override void OnInitializeMelon()
    {
        Instance = this;
        Log      = LoggerInstance;

        int patched = 0;
        // Only counts what MelonLoader already patched, before RollinNet.Apply adds its own
        // patches, so the logged number leaves those out.
        foreach (var _ in HarmonyInstance.GetPatchedMethods()) patched++;
        Log.Msg($"[Core] Harmony patches applied by MelonLoader on {patched} method(s).");

        RollinNet.Apply(HarmonyInstance);

        // Each part starts inside its own try, so one that throws stays off while the ones after
        // it still start, in this order.
        Start("sync",              Net.Sync.Init);
        Start("wheelchair profile", Chair.WheelchairProfile.Register);
        Start("garage",            Tuning.Garage.Init);
        Start("tuning effects",    Tuning.Effects.Init);
        Start("tuning menu",       Tuning.Menu.Init);
        Start("stock trim",        Tuning.StockTrim.Init);
        Start("boost",             Chair.Boost.Init);

        Log.Msg("Rollin loaded.");
    }

    private bool _inWorld;

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Only the scene named "Main" counts as the world; loading it only sets the flag and
        // resets nothing.
        _inWorld = sceneName == "Main";
        if (!_inWorld) ResetWorld();
    }

    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        // Any unload ends the world, even one that is followed at once by a load of "Main".
        _inWorld = false;
        ResetWorld();
    }

    /// <summary>
    /// Clears what every part holds for the world that was left.
    /// </summary>
    private static void ResetWorld()
    {
        Net.Sync.Reset();
        Ids.Reset();
        Chair.Push.Reset();
        Chair.PropSwap.Reset();
        Chair.WheelchairModel.Reset();
        Tuning.Garage.Reset();
        Tuning.Effects.Reset();
        Tuning.GameMeshes.Reset();
        Tuning.Menu.Reset();
        Tuning.Cargo.Reset();
        Tuning.StockTrim.Reset();
        Chair.Boost.Reset();
    }

    public override void OnLateUpdate()
    {
        // Outside the world no per-frame job runs at all, so no job sees state that ResetWorld has
        // already cleared.
        if (!_inWorld) return;
        Guard("push placement", Chair.Push.LateTick);
        Guard("tuning effects", Tuning.Effects.LateTick);
    }

    public override void OnUpdate()
    {
        if (!_inWorld) return;
        Guard("sync",         Net.Sync.Tick);
        Guard("prop swap",    Chair.PropSwap.Tick);
        Guard("push",         Chair.Push.Tick);
        Guard("garage",       Tuning.Garage.Tick);
        Guard("cargo",        Tuning.Cargo.Tick);
        Guard("tuning menu",  Tuning.Menu.Tick);
        Guard("boost",        Chair.Boost.Tick);
    }

    /// <summary>
    /// A part that fails to start is logged and stays off; the rest still start.
    /// </summary>
    private static void Start(string what, System.Action a)
    {
        try { a(); }
        catch (System.Exception e) { Log.Error($"[Core] {what} did not start and stays off: {e}"); }
    }

    // A per-frame job that fails is logged; further failures of the same job within
    // five seconds are only counted, and the count is added to the next logged failure.
    private static readonly Dictionary<string, float> _lastError = new();
    /// <summary>
    /// Both maps are keyed by the job's name, so two jobs that share a name also share one mute
    /// window.
    /// </summary>
    private static readonly Dictionary<string, int>   _muted     = new();

    private static void Guard(string what, System.Action a)
    {
        try { a(); }
        catch (System.Exception e)
        {
            // A failure less than 5 s after the last logged one is only counted. With a logged
            // failure at t = 10 and others at 11 and 14, the next one at 16 is logged with "2
            // more".
            if (_lastError.TryGetValue(what, out float when) && Time.time - when < 5f)
            {
                _muted.TryGetValue(what, out int within);
                _muted[what] = within + 1;
                return;
            }

            // The window restarts only from a logged failure, so a job that fails every frame is
            // logged about once every five seconds.
            _lastError[what] = Time.time;
            _muted.TryGetValue(what, out int earlier);
            _muted[what] = 0;
            Log.Error($"[Core] {what} failed this frame{(earlier > 0 ? $" (and {earlier} more time(s) in the last 5 s)" : "")}: {e}");
        }
    }
}
