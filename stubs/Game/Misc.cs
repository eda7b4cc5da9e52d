// Stand-in for smaller pieces of the game: weather registration, the police light, and namespaces
// the mod imports (the game is not available here).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Core.Weather
{
    /// <summary>An Il2Cpp interface as the interop layer shows it: a class wrapping the same object.</summary>
    public class IWeatherEntity : Il2CppSystem.Object
    {
        public IWeatherEntity(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>Keeps the entities that take part in weather updates.</summary>
    public class EnvironmentHandler : Singleton<EnvironmentHandler>
    {
        [NonSerialized] public List<IntPtr> WeatherEntities = new List<IntPtr>();

        public static void RegisterWeatherEntity(IWeatherEntity entity)
        {
            if (!InstanceExists || entity == null) return;
            if (!Instance.WeatherEntities.Contains(entity.Pointer)) Instance.WeatherEntities.Add(entity.Pointer);
        }

        public static void UnregisterWeatherEntity(IWeatherEntity entity)
        {
            if (!InstanceExists) throw new InvalidOperationException("there is no EnvironmentHandler");
            if (entity != null) Instance.WeatherEntities.Remove(entity.Pointer);
        }

        /// <summary>Stand-in: whether the object takes part in weather updates.</summary>
        public static bool IsRegistered(Il2CppObjectBase o) =>
            InstanceExists && o != null && Instance.WeatherEntities.Contains(o.Pointer);
    }
}

namespace Il2CppScheduleOne.Lighting
{
    public class PoliceLight : MonoBehaviour
    {
        public Material RedOnMat;
        public Material RedOffMat;
        public Material BlueOnMat;
        public Material BlueOffMat;
    }
}

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>Stand-in: only here so that the namespace exists.</summary>
    public class TimeManager : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>Stand-in: only here so that the namespace exists.</summary>
    public class MoneyManager : MonoBehaviour { }
}
