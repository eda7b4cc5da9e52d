// Stand-in for the game's save and load managers (the game is not available here). Save(folder)
// writes the game's file; after it returns, the folder is cleaned of files that are not listed in
// ApprovedBaseLevelPaths.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveManager : Singleton<SaveManager>
    {
        public const string GameFile = "Game.json";

        /// <summary>File names in the save folder that survive a save's cleanup.</summary>
        public Il2CppSystem.Collections.Generic.List<string> ApprovedBaseLevelPaths = new Il2CppSystem.Collections.Generic.List<string>();
        [NonSerialized] private string _cleanFolder;

        public override void Awake()
        {
            base.Awake();
            if (!ApprovedBaseLevelPaths.Contains(GameFile)) ApprovedBaseLevelPaths.Add(GameFile);
        }

        /// <summary>Writes the game's save into the folder; the cleanup follows once this has returned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(string saveFolderPath)
        {
            Directory.CreateDirectory(saveFolderPath);
            Player me = Player.Local;
            Vector3 at = me != null ? me.transform.position : Vector3.zero;
            File.WriteAllText(Path.Combine(saveFolderPath, GameFile),
                FormattableString.Invariant($"{{\"SavedAtFrame\": {Time.frameCount}, \"Player\": [{at.x}, {at.y}, {at.z}]}}\n"));
            _cleanFolder = saveFolderPath;
        }

        /// <summary>Saves into the loaded game's folder, then cleans it.</summary>
        public void Save()
        {
            string folder = LoadManager.InstanceExists ? LoadManager.Instance.LoadedGameFolderPath : null;
            if (string.IsNullOrEmpty(folder)) return;
            Save(folder);
            CleanUp();
        }

        /// <summary>Deletes the files of the last saved folder that ApprovedBaseLevelPaths does not list.</summary>
        public void CleanUp()
        {
            string folder = _cleanFolder;
            _cleanFolder = null;
            if (folder == null || !Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder))
                if (!ApprovedBaseLevelPaths.Contains(Path.GetFileName(file))) File.Delete(file);
        }

        // A save made by a direct Save(folder) call is cleaned the next frame.
        private void Update() => CleanUp();
    }

    public class LoadManager : Singleton<LoadManager>
    {
        /// <summary>The folder of the loaded save.</summary>
        public string LoadedGameFolderPath = "";
    }
}
