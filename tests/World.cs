/*
 * Builds a fresh game world for each test: the first call points user data at a per-process temp
 * folder, installs the game world and loads the mod, keeping its load log. Every call then empties
 * the save, starts host or client networking, resets input, clears the log and sent messages, and
 * reloads "Main" for two frames.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppFishNet;
using Il2CppScheduleOne;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rollin.Tests;

/// <summary>
/// The mod is loaded once per run, as the loader loads it (Harmony patches are process-wide);
/// each test starts from a fresh world: the scene is unloaded, the save emptied, "Main" loaded.
/// </summary>
internal static class World
{
    /// <summary>
    /// The process id keeps separate test runs from sharing folders.
    /// </summary>
    internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "rollin-tests-" + Environment.ProcessId);
    internal static readonly string SaveFolder = Path.Combine(Dir, "SaveGame_1");
    internal static string[] LoadLog, FirstWorld;
    private static bool _loaded;

    internal static void Fresh(bool client = false)
    {
        if (!_loaded)
        {
            MelonEnvironment.UserDataDirectory = Path.Combine(Dir, "UserData");
            Directory.CreateDirectory(SaveFolder);
            GameWorld.Install(SaveFolder);
            Loader.LoadMod(typeof(Core).Assembly);
            LoadLog = MelonLogger.Lines.ToArray();
            _loaded = true;
        }
        SceneManager.UnloadScene("Main");
        foreach (string f in Directory.GetFiles(SaveFolder)) File.Delete(f);
        if (client) Wire.StartClient(); else Wire.StartHost();
        GameInput.MotionAxis = default;
        GameInput.VehicleDriveAxis = 0f;
        // Cleared before loading so the lines and sent messages come only from this world.
        MelonLogger.Lines.Clear();
        Wire.Sent.Clear();
        SceneManager.LoadScene("Main");
        Loader.Frames(2);
        // Set once, so it holds only the first world's log.
        FirstWorld ??= MelonLogger.Lines.ToArray();
    }

    internal static void Frames(int n) => Loader.Frames(n);
    /// <summary>
    /// Assumes 60 frames per second, rounded up: 0.01 seconds gives Ceiling(0.6) = 1 frame.
    /// </summary>
    internal static void Seconds(float s) => Loader.Frames((int)Math.Ceiling(s * 60f));

    internal static bool Logged(string part) => MelonLogger.Lines.Any(l => l.Contains(part));
    /// <summary>
    /// Returns null when no line matches.
    /// </summary>
    internal static string Line(string part) => MelonLogger.Lines.LastOrDefault(l => l.Contains(part));
    internal static int Count(string part) => MelonLogger.Lines.Count(l => l.Contains(part));
}
