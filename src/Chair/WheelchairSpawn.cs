/*
 * Spawns and despawns wheelchairs on the server, and refits every wheelchair as it starts on each
 * peer. Spawn clones WheelchairType's inactive prefab, activates it and sets up its cargo before
 * FishNet replicates it. LandVehicle.Start then runs the postfix below on the server and each
 * client. The postfix builds the model, push handles, cargo and trim, takes the chair out of
 * weather updates, and finally raises Started. Spawn needs WheelchairType.Register to have built
 * the prefab first.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.Core.Weather;
using Il2CppScheduleOne.Vehicles;

using MelonLoader;

using UnityEngine;

using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;

namespace Rollin.Chair;

/// <summary>
/// Spawning and reaping the Rollin Model. Server-only: FishNet replicates the
/// spawn, and the LandVehicle.Start postfix builds the look on the server and
/// on every client.
/// </summary>
internal static class WheelchairSpawn
{
    /// <summary>Every new wheelchair, after its look and its cargo are built.</summary>
    internal static event System.Action<LandVehicle>? Started;

    /// <summary>
    /// Returns null, after logging, when called on a client or before the hull exists. Otherwise it
    /// returns the LandVehicle of the new network object.
    /// </summary>
    internal static LandVehicle? Spawn(Vector3 position, Quaternion rotation, string why)
    {
        if (!InstanceFinder.IsServer)
        {
            Core.Log.Warning("[Wheelchair] spawn asked on a client (" + why + ") - only the host spawns.");
            return null;
        }

        var prefab = WheelchairType.Prefab;
        if (prefab == null)
        {
            Core.Log.Error("[Wheelchair] spawn failed (" + why + "): the hull was never built.");
            return null;
        }

        var copy = Object.Instantiate(prefab.gameObject, position, rotation);
        copy.name = "RollinWheelchair";
        // The prefab is kept inactive, so the copy comes out inactive too and must be switched on
        // before it is spawned.
        copy.SetActive(true);

        // Cargo is set up before replication, and the Start postfix calls Setup again on every
        // peer.
        Tuning.Cargo.Setup(copy.GetComponent<LandVehicle>());

        // The object is spawned with no owner connection and the default scene value.
        InstanceFinder.ServerManager.Spawn(copy, null, default(UnityEngine.SceneManagement.Scene));
        var lv = copy.GetComponent<LandVehicle>();

        Core.Log.Msg("[Wheelchair] spawned at " + position.ToString("F2")
            + " yaw " + rotation.eulerAngles.y.ToString("F0")
            + " as net " + Net.Ids.Of(lv) + " (" + why + ").");
        return lv;
    }

    /// <summary>
    /// A null vehicle returns quietly. A client call only logs a warning and despawns nothing.
    /// </summary>
    internal static void Despawn(LandVehicle? lv, string why)
    {
        if (lv == null)
        {
            return;
        }

        if (!InstanceFinder.IsServer)
        {
            Core.Log.Warning("[Wheelchair] despawn asked on a client (" + why + ").");
            return;
        }

        // The net id is read before the object is despawned, so the log line can still name it.
        var net = Net.Ids.Of(lv);
        Compat.Interop.Despawn(lv.gameObject);
        Core.Log.Msg("[Wheelchair] despawned net " + net + " (" + why + ").");
    }

    /// <summary>
    /// Runs after Start for every LandVehicle. Any vehicle whose code is not the wheelchair's
    /// returns at once.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(LandVehicle), "Start")]
    private static class BuildLookOnStart
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(LandVehicle __instance)
        {
            if (!WheelchairType.Is(__instance))
            {
                return;
            }

            // Each step has its own try, so a failure is logged and the later steps still run.
            try { WheelchairModel.Build(__instance); }
            catch (System.Exception e) { Core.Log.Error("[Wheelchair] building the look failed: " + e); }

            try { Push.AddHandles(__instance); }
            catch (System.Exception e) { Core.Log.Error("[Wheelchair] adding the push handles failed: " + e); }

            try { Tuning.Cargo.Setup(__instance); }
            catch (System.Exception e) { Core.Log.Error("[Wheelchair] setting up the Moving Box storage failed: " + e); }

            try { Tuning.StockTrim.Apply(__instance); }
            catch (System.Exception e) { Core.Log.Error("[Wheelchair] painting the stock trim failed: " + e); }

            // The chair takes no part in the weather updates.
            try
            {
                // The vehicle is unregistered from EnvironmentHandler through its IWeatherEntity
                // interface.
                var weather = __instance.Cast<IWeatherEntity>();
                EnvironmentHandler.UnregisterWeatherEntity(weather);
                Core.Log.Msg("[Wheelchair] net " + Net.Ids.Of(__instance) + " left the weather updates.");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Wheelchair] leaving the weather updates failed: " + e);
            }

            // Started is raised last, so handlers see the chair with its look and cargo already
            // built. An exception from a handler is logged and not rethrown.
            if (Started != null)
            {
                try { Started(__instance); }
                catch (System.Exception e) { Core.Log.Error("[Wheelchair] a start handler failed: " + e); }
            }
        }
    }
}
