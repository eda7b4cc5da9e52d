using System;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Reflection;
using UnityEngine;
using FObject = Il2CppFishNet.Object;

namespace Rollin.Compat
{
    internal static class Interop
    {
        /// <summary>
        /// A null input yields null without attempting the cast.
        /// </summary>
        internal static T As<T>(this UnityEngine.Object o) where T : UnityEngine.Object => o == null ? null : o.TryCast<T>();


        /// <summary>
        /// Matches by native pointer, so two wrappers of one object count as the same; null on
        /// either side gives false.
        /// </summary>
        internal static bool Same(UnityEngine.Object a, UnityEngine.Object b) => a != null && b != null && a.Pointer == b.Pointer;


        internal static string TypeName(UnityEngine.Object o) => o == null ? "null" : o.GetIl2CppType().Name;


        internal static Il2CppReferenceArray<T> Arr<T>(params T[] items) where T : Il2CppObjectBase => new Il2CppReferenceArray<T>(items);

        internal static void Despawn(GameObject go) => InstanceFinder.ServerManager.Despawn(go, new Il2CppSystem.Nullable<FObject.DespawnType>());

    }
}
