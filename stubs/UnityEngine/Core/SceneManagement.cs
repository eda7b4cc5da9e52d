// Stand-in for UnityEngine.SceneManagement (the engine is not available here). Stand-in only: a
// scene's content is a builder registered by name; LoadScene runs it, UnloadScene destroys what
// belongs to the scene except DontDestroyOnLoad objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene
    {
        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }

        public string name { get; }
        public int buildIndex { get; }
    }

    public static class SceneManager
    {
        // Objects made before any scene is loaded belong to the boot scene, which is never unloaded.
        internal const int BootHandle = 1;
        internal const int DontDestroyHandle = -1;

        private sealed class Loaded { public int Handle; public string Name; public int BuildIndex; }

        private static readonly Dictionary<string, Action> Content = new Dictionary<string, Action>();
        private static readonly List<string> Order = new List<string>();
        private static readonly List<Loaded> Scenes = new List<Loaded>();
        private static int _nextHandle = 2;

        /// <summary>The scene new GameObjects are placed in.</summary>
        internal static int ActiveHandle { get; private set; } = BootHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        /// <summary>Stand-in only: build is run by LoadScene(sceneName); what it makes belongs to the scene.</summary>
        public static void RegisterContent(string sceneName, Action build)
        {
            if (!Order.Contains(sceneName)) Order.Add(sceneName);
            Content[sceneName] = build;
        }

        /// <summary>Unloads the loaded scenes, makes this one, runs its builder, raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (Loaded l in Scenes.ToArray()) UnloadScene(l.Name);
            var s = new Loaded { Handle = _nextHandle++, Name = sceneName, BuildIndex = Order.IndexOf(sceneName) };
            Scenes.Add(s);
            ActiveHandle = s.Handle;
            if (Content.TryGetValue(sceneName, out Action build)) build?.Invoke();
            sceneLoaded?.Invoke(ToScene(s), LoadSceneMode.Single);
        }

        /// <summary>Stand-in only: destroys every object of the scene not marked DontDestroyOnLoad,
        /// then raises sceneUnloaded.</summary>
        public static void UnloadScene(string sceneName)
        {
            Loaded s = Scenes.FindLast(l => l.Name == sceneName);
            if (s == null) return;
            Scenes.Remove(s);
            foreach (Transform root in Transform.Roots.ToArray())
                if (!root._destroyed && root._go._sceneHandle == s.Handle) root._go.DestroyTree();
            if (ActiveHandle == s.Handle) ActiveHandle = Scenes.Count > 0 ? Scenes[Scenes.Count - 1].Handle : BootHandle;
            sceneUnloaded?.Invoke(ToScene(s));
        }

        private static Scene ToScene(Loaded s) => new Scene(s.Name, s.BuildIndex);
    }
}
