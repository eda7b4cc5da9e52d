// Stand-in for FishNet's NetworkManager, ServerManager, PrefabObjects and NetworkConnection (the
// network library is not available here). One process is one machine; what the server sends goes
// through Il2CppFishNet.Wire, the stand-in's transport.
using System.Collections.Generic;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing.Object;
using Il2CppFishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppFishNet.Connection
{
    /// <summary>A peer's connection; null in an RPC call means every client.</summary>
    public class NetworkConnection
    {
    }
}

namespace Il2CppFishNet.Managing.Object
{
    /// <summary>The spawnable prefabs; a prefab's index is its PrefabId on every peer.</summary>
    public class PrefabObjects
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        public int GetObjectCount() => _prefabs.Count;

        public NetworkObject GetObject(bool asServer, int id) =>
            id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        /// <summary>Appends the prefab at index GetObjectCount() and gives it that PrefabId.</summary>
        public void AddObject(NetworkObject networkObject, bool checkForDuplicates)
        {
            if (networkObject == null)
                return;
            if (checkForDuplicates && _prefabs.Contains(networkObject))
                return;
            networkObject.SetPrefabIndex(_prefabs.Count);
            _prefabs.Add(networkObject);
        }
    }
}

namespace Il2CppFishNet.Managing
{
    public class NetworkManager
    {
        public PrefabObjects SpawnablePrefabs { get; } = new PrefabObjects();
    }
}

namespace Il2CppFishNet.Managing.Server
{
    public class ServerManager
    {
        /// <summary>
        /// Gives the object's NetworkObject the next ObjectId and marks it spawned, at once. On the host a
        /// copy of a registered prefab is also sent to the clients; anything else (a scene object that every
        /// machine builds itself, or a spawn on a client) stays local.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection, Scene scene)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null)
            {
                Wire.Warn("Spawn: the object has no NetworkObject.");
                return;
            }
            if (nob.IsSpawned)
            {
                Wire.Warn($"Spawn: '{go.name}' is already spawned as {nob.ObjectId}.");
                return;
            }
            Wire.AddSpawned(nob, Wire.NextObjectId());
            if (nob.IsRegisteredPrefab && InstanceFinder.IsServer)
                Wire.Send(Wire.SpawnLine(nob));
        }

        /// <summary>Destroys the object; on the host also on every client.</summary>
        public void Despawn(GameObject go, Il2CppSystem.Nullable<DespawnType> despawnType)
        {
            NetworkObject nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null || !nob.IsSpawned)
            {
                Wire.Warn("Despawn: the object is not spawned.");
                return;
            }
            int id = nob.ObjectId;
            Wire.RemoveSpawned(nob);
            if (InstanceFinder.IsServer)
                Wire.Send("Despawn " + id);
        }
    }
}

namespace Il2CppFishNet
{
    using Il2CppFishNet.Managing;
    using Il2CppFishNet.Managing.Server;

    /// <summary>The network's entry points for this machine.</summary>
    public static class InstanceFinder
    {
        private static readonly NetworkManager Manager = new NetworkManager();
        private static readonly ServerManager Server = new ServerManager();

        /// <summary>True on the host (server and client at once), false on a pure client.</summary>
        public static bool IsServer => Wire.IsHost;

        public static NetworkManager NetworkManager => Manager;
        public static ServerManager ServerManager => Server;
    }
}
