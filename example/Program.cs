// The start: does the loader's and the game's part for a person at a terminal. It loads Rollin
// through the loader stand-in, loads the game's world (scene "Main") and then runs one player
// action per line typed on standard input, each in the next frame, with the mod's log on standard
// output. End of input ends it.
//
//   frames N            run N frames (60 a second)
//   key K               press key K (a UnityEngine KeyCode name) for one frame
//   hold K / release K  hold key K until it is released
//   button B [hold|release]  the game's button B (Sprint, Escape, Interact, ...): one frame, or held
//   axis X Y            movement stick (x strafe, y forward); Y is also the drive axis
//   look NAME           aim the camera at the object named NAME (and hover its interactable)
//   use                 interact with what is aimed at
//   put ITEM            put one ITEM (an item id, e.g. gasoline) into the storage the player has open
//   exit                leave the vehicle
//   remote enter [N] | remote exit   the remote player takes (vehicle N's) seat or leaves it
//   speed KMH           the speed of the vehicle driven
//   save                the game's save
//   reload              leave the world and load it again from the save folder
//   hints               the key hints that apply now
//   screen              the text of the UI on screen
//   net MESSAGE         a message arriving from the other side: a ROLL|... string, or a line the
//                       other side's network printed as sent (Spawn ..., Despawn ..., ...)
//   quit
//
// Flag --client starts it as a client instead of the host.
using System;
using System.Globalization;
using System.IO;
using Chassis.Api;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static int Main(string[] args)
    {
        bool client = Array.IndexOf(args, "--client") >= 0;
        if (client) Wire.StartClient(); else Wire.StartHost();
        string save = Path.Combine(Path.GetTempPath(), "rollin-example-" + Environment.ProcessId, "SaveGame_1");
        Directory.CreateDirectory(save);
        GameWorld.Install(save);
        Loader.LoadMod(typeof(Rollin.Core).Assembly);
        SceneManager.LoadScene("Main");
        Loader.Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            string rest = w.Length > 1 ? w[1].Trim() : "";
            try
            {
                if (w[0] == "quit") break;
                if (!Run(w[0], rest, client)) Console.WriteLine($"? unknown command '{line}' (see example/Program.cs)");
            }
            catch (Exception e) { Console.WriteLine($"? {line}: {e.Message}"); }
        }
        return 0;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static bool Run(string cmd, string rest, bool client)
    {
        string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (cmd)
        {
            case "frames": Loader.Frames(int.Parse(rest)); return true;
            case "key": Input.Press(Enum.Parse<KeyCode>(rest, true)); break;
            case "hold": Input.Hold(Enum.Parse<KeyCode>(rest, true)); break;
            case "release": Input.Release(Enum.Parse<KeyCode>(rest, true)); break;
            case "button":
                var b = Enum.Parse<GameInput.ButtonCode>(a[0], true);
                if (a.Length > 1 && a[1] == "hold") GameInput.Hold(b);
                else if (a.Length > 1 && a[1] == "release") GameInput.Release(b);
                else GameInput.Press(b);
                break;
            case "axis":
                GameInput.MotionAxis = new Vector2(F(a[0]), F(a[1]));
                GameInput.VehicleDriveAxis = F(a[1]);
                break;
            case "look": Console.WriteLine("aiming at " + (GameWorld.LookAt(rest) ?? "nothing")); break;
            case "use": GameWorld.Use(); break;
            case "put":
                foreach (StorageEntity s in UnityEngine.Object.FindObjectsOfType<StorageEntity>())
                    if (s.CurrentAccessor == Player.Local && s.InsertItem(new ItemInstance(rest, 1)))
                        Console.WriteLine($"put {rest} into {s.StorageEntityName} ({s.ItemCount} item(s)).");
                break;
            case "exit": GameWorld.Exit(); break;
            case "remote":
                if (a[0] == "enter") GameWorld.RemoteEnter(a.Length > 1 ? int.Parse(a[1]) : -1);
                else GameWorld.RemoteExit();
                break;
            case "speed": GameWorld.SetSpeed(F(rest)); break;
            case "save": GameWorld.Save(); break;
            case "reload":
                SceneManager.UnloadScene("Main");
                SceneManager.LoadScene("Main");
                break;
            case "hints":
                foreach (string h in ChassisApi.ActiveHints()) Console.WriteLine("hint: " + h);
                return true;
            case "screen":
                foreach (TextMeshProUGUI t in UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>())
                    if (t.enabled) Console.WriteLine(t.text);
                Console.WriteLine("prompt: " + (GameWorld.Prompt ?? "-"));
                return true;
            case "net":
                bool wire = rest.StartsWith("Spawn ") || rest.StartsWith("Despawn ") || rest.Contains("QuestState ");
                Wire.Deliver(wire ? rest : (client ? "ReceiveQuestState Inactive " : "SendQuestState Inactive ") + rest);
                break;
            default: return false;
        }
        Loader.Frame();
        return true;
    }
}
