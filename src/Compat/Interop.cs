/*
 * Small helpers for Il2Cpp Unity objects: null-tolerant casts, identity by native pointer, type
 * names for logs, Il2Cpp arrays from params, and a server-side despawn.
 */
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Rollin.Compat;

internal static class Interop {
    internal static T? As<T>(this UnityEngine.Object? o) where T : UnityEngine.Object
        => o == null ? null : o.TryCast<T>();

    /// <summary>
    /// Compares native pointers, so two managed wrappers of one object count as the same; null
    /// never matches.
    /// </summary>
    internal static bool Same(UnityEngine.Object? a, UnityEngine.Object? b)
        => a != null && b != null && a.Pointer == b.Pointer;

    internal static string TypeName(UnityEngine.Object? o)
        => o == null ? "null" : o.GetIl2CppType().Name;

    internal static Il2CppReferenceArray<T> Arr<T>(params T[] items) where T : Il2CppObjectBase
        => new(items);

    internal static void Despawn(UnityEngine.GameObject go)
        => Il2CppFishNet.InstanceFinder.ServerManager.Despawn(go, new Il2CppSystem.Nullable<Il2CppFishNet.Object.DespawnType>());
}
