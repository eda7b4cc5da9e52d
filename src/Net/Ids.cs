using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.PlayerScripts;
using Chassis.Api;
using LandVehicle = Il2CppScheduleOne.Vehicles.LandVehicle;

namespace Rollin.Net
{
    /// <summary>
    /// Networked things are named by their FishNet ObjectId on the wire and
    /// looked up again on each side.
    /// </summary>
    internal static class Ids
    {
        /// <summary>An object that was not found is not searched for again before
        /// this much real time has passed.</summary>
        private const float MissRetry = 0.25f;

        /// <summary>
        /// ObjectIds can be reused, so a hit is checked again for ID and liveness before use.
        /// </summary>
        private static readonly Dictionary<int, NetworkObject> _known = new();
        /// <summary>
        /// Per-id real time before which a failed search is not repeated, so a missing object does
        /// not scan every frame.
        /// </summary>
        private static readonly Dictionary<int, float> _missUntil = new();

        internal static int Of(Component c)
        {
            if (c == null)
                return -1;
            NetworkObject no = c.GetComponent<NetworkObject>();
            // -1 marks no component or no NetworkObject; every lookup here treats a negative ID as
            // not found.
            return no == null ? -1 : no.ObjectId;
        }

        /// <summary>The Player with this network identity, read from
        /// Player.PlayerList.</summary>
        internal static Player PlayerById(int objectId)
        {
            if (objectId < 0)
                return null;
            // Walked linearly, since it holds only the players in the session.
            Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
            if (players == null)
            {
                Core.Log.Warning($"[Net] the player list does not exist yet - player net {objectId} not found.");
                return null;
            }
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p != null && Of(p) == objectId)
                    return p;
            }
            return null;
        }

        internal static T Find<T>(int objectId) where T : Component
        {
            if (objectId < 0)
                return null;

            // A cached entry is used only while it is alive, still carries this
            // ObjectId and is active; otherwise it is dropped and searched again.
            if (_known.TryGetValue(objectId, out NetworkObject known))
            {
                // A destroyed or inactive object, or one now carrying another ID, is dropped from
                // the cache.
                if (known != null && known.ObjectId == objectId && known.gameObject.activeInHierarchy)
                {
                    T cached = known.GetComponent<T>();
                    if (cached != null)
                        return cached;
                }
                _known.Remove(objectId);
            }

            // unscaledTime keeps the retry delay running while the game is paused or time-scaled.
            if (_missUntil.TryGetValue(objectId, out float retryAt) && Time.unscaledTime < retryAt)
                return null;

            // Finds only active objects, which matches the cache check on activeInHierarchy.
            foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (no != null && no.ObjectId == objectId)
                {
                    T found = no.GetComponent<T>();
                    if (found != null)
                    {
                        _known[objectId] = no;
                        _missUntil.Remove(objectId);
                        return found;
                    }
                }
            }
            // Only a full scan that finds nothing starts the retry delay; a cache hit never does.
            _missUntil[objectId] = Time.unscaledTime + MissRetry;
            return null;
        }

        /// <summary>Forgets both caches.</summary>
        internal static void Reset()
        {
            _known.Clear();
            _missUntil.Clear();
        }
    }
}
