// Stand-in for UnityEngine.Resources (the engine is not available here). Stand-in only: assets
// are registered by path with Resources.Register; a registered GameObject is an asset, not a
// scene object.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        /// <summary>The asset itself (not a copy), or null.</summary>
        public static T Load<T>(string path) where T : Object
            => Assets.TryGetValue(path, out Object o) && o ? o as T : null;

        /// <summary>Every live object of type T: scene objects active or not, and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.All.ToArray())
                if (!o._destroyed && o is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Stand-in only: makes asset loadable at path. A GameObject becomes an asset: it
        /// leaves its scene, is never active in the hierarchy and never wakes.</summary>
        internal static void Register(string path, Object asset)
        {
            Assets[path] = asset;
            if (asset is GameObject go)
            {
                go.transform.SetParent(null, true);
                go._asset = true;
                go._sceneHandle = 0;
            }
        }
    }
}
