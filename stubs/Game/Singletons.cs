// Stand-in for the game's generic singleton bases (the game is not available here).
// Each sets its static Instance when it wakes and clears it when it is destroyed.
using UnityEngine;
using Il2CppFishNet.Object;

namespace Il2CppScheduleOne.DevUtilities
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;

        public virtual void Awake() { Instance = (T)this; }
        public virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public abstract class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; protected set; }
        public static bool InstanceExists => Instance != null;

        public virtual void Awake() { Instance = (T)this; }
        public virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }

    public abstract class NetworkSingleton<T> : NetworkBehaviour where T : NetworkSingleton<T>
    {
        public static T Instance { get; protected set; }

        public virtual void Awake() { Instance = (T)this; }
        public virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
    }
}
