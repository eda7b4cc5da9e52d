// Stand-in-only: the part of MelonLoader that loads a mod and drives it (the mod loader is not available
// here). LoadMod does what the loader does at start-up; Frame runs one engine frame with the mods' hooks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public static class Loader
    {
        private static readonly Dictionary<Assembly, MelonMod> Loaded = new Dictionary<Assembly, MelonMod>();
        private static readonly List<MelonMod> Mods = new List<MelonMod>();
        private static bool _hooked;

        /// <summary>
        /// Finds the assembly's MelonInfo, creates the mod, patches the assembly on the mod's Harmony
        /// instance and calls OnInitializeMelon. The same assembly again gives the mod already loaded.
        /// </summary>
        public static MelonMod LoadMod(Assembly asm)
        {
            if (Loaded.TryGetValue(asm, out MelonMod known))
                return known;
            MelonInfoAttribute info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException($"{asm.GetName().Name} has no [assembly: MelonInfo] - not a mod.");
            if (!typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException($"{info.SystemType} named by MelonInfo is not a MelonMod.");

            var mod = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
            HookScenes();
            MelonLogger.Write($"[MelonLoader] loading {info.Name} v{info.Version} by {info.Author}.");

            mod.HarmonyInstance.PatchAll(asm);
            Loaded[asm] = mod;
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One engine frame with every mod's OnUpdate and OnLateUpdate.</summary>
        public static void Frame() =>
            EngineLoop.Frame(() => Each(m => m.OnUpdate()), () => Each(m => m.OnLateUpdate()));

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
                Frame();
        }

        private static void HookScenes()
        {
            if (_hooked)
                return;
            _hooked = true;
            SceneManager.sceneLoaded += (scene, mode) => Each(m => m.OnSceneWasLoaded(scene.buildIndex, scene.name));
            SceneManager.sceneUnloaded += scene => Each(m => m.OnSceneWasUnloaded(scene.buildIndex, scene.name));
        }

        // A hook that throws is logged as the mod's error, as the loader does, and the others still run.
        private static void Each(Action<MelonMod> hook)
        {
            foreach (MelonMod mod in Mods.ToArray())
            {
                try { hook(mod); }
                catch (Exception e) { mod.LoggerInstance.Error(e.ToString()); }
            }
        }
    }
}
