// Stand-in for FishNet's NetworkObject, NetworkBehaviour and DespawnType (the network library is not
// available here). Spawn state is runtime state: a copy made by Instantiate starts unspawned.
using System;
using UnityEngine;

namespace Il2CppFishNet.Object
{
    /// <summary>How a despawned object goes away; the stand-in always destroys it (no value is ever given).</summary>
    public enum DespawnType : byte { }

    /// <summary>The network identity of a GameObject: its ObjectId once spawned, its prefab index once registered.</summary>
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private int _objectId;
        [NonSerialized] private bool _spawned;

        // Index + 1 in SpawnablePrefabs, so a fresh component (0) reads as not registered; copied by
        // Instantiate, so a clone knows which prefab it came from.
        private int _prefabIndexPlusOne;

        /// <summary>The id on the wire, the same on every peer; -1 while not spawned.</summary>
        public int ObjectId => _spawned ? _objectId : -1;

        /// <summary>Spawned on this peer (server or client).</summary>
        public bool IsSpawned => _spawned;

        /// <summary>Index in SpawnablePrefabs; ushort.MaxValue when not registered.</summary>
        public ushort PrefabId => _prefabIndexPlusOne == 0 ? ushort.MaxValue : (ushort)(_prefabIndexPlusOne - 1);

        internal bool IsRegisteredPrefab => _prefabIndexPlusOne != 0;
        internal void SetPrefabIndex(int index) => _prefabIndexPlusOne = index + 1;

        internal void MarkSpawned(int objectId)
        {
            _objectId = objectId;
            _spawned = true;
        }

        internal void MarkDespawned() => _spawned = false;
    }

    /// <summary>Base of the networked game classes.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The NetworkObject on this GameObject or the nearest parent (found on inactive objects too).</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject nob = t.GetComponent<NetworkObject>();
                    if (nob != null)
                        return nob;
                }
                return null;
            }
        }

        public bool IsSpawned
        {
            get
            {
                NetworkObject nob = NetworkObject;
                return nob != null && nob.IsSpawned;
            }
        }
    }
}
