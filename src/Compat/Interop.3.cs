using System;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet;
using Il2CppFishNet.Object;

namespace Rollin.Compat
{
    /// <summary>
    /// Small helpers for working with Il2Cpp objects.
    /// </summary>
    internal static class Interop
    {
        /// <summary>
        /// A null or destroyed object gives null instead of a failed cast.
        /// </summary>
        internal static T As<T>(this UnityEngine.Object o) where T : UnityEngine.Object =>
            o == null ? null : o.TryCast<T>();

        /// <summary>
        /// Two live wrappers of the same native object count as the same; a null on either side is
        /// never the same.
        /// </summary>
        internal static bool Same(UnityEngine.Object a, UnityEngine.Object b) =>
            a != null && b != null && a.Pointer == b.Pointer;

        internal static string TypeName(UnityEngine.Object o) =>
            o == null ? "null" : o.GetIl2CppType().Name;

        internal static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<T>
            Arr<T>(params T[] items) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase =>
            new(items);

        /// <summary>
        /// An empty Nullable passes no despawn type.
        /// </summary>
        internal static void Despawn(GameObject go) =>
            InstanceFinder.ServerManager.Despawn(go, new Il2CppSystem.Nullable<DespawnType>());
    }
}
