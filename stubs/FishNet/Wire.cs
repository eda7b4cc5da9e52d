// Stand-in-only network control (no network library or second machine is available here). One process
// is one machine: it starts as host or as client; every message "sent" to the other side is kept in
// Sent and printed; a message from the other side is handed in as text through Deliver.
//
// Message lines (numbers in invariant culture):
//   SendQuestState <EQuestState> <text>        client -> host (QuestManager.SendQuestState)
//   ReceiveQuestState <EQuestState> <text>     host -> clients (QuestManager.ReceiveQuestState)
//   Spawn <objectId> <prefabId> <x> <y> <z> <eulerX> <eulerY> <eulerZ>    host -> clients
//   Despawn <objectId>                         host -> clients
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace Il2CppFishNet
{
    public static class Wire
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly List<NetworkObject> Spawned = new List<NetworkObject>();
        private static int _nextObjectId;

        /// <summary>This machine hosts (the default) or is a client.</summary>
        public static bool IsHost { get; private set; } = true;

        /// <summary>Every message sent to the other side, in order.</summary>
        public static readonly List<string> Sent = new List<string>();

        public static void StartHost()
        {
            IsHost = true;
            Console.WriteLine("[net] this machine is the host.");
        }

        public static void StartClient()
        {
            IsHost = false;
            Console.WriteLine("[net] this machine is a client.");
        }

        /// <summary>Hands a message to the other side: kept in Sent and printed.</summary>
        public static void Send(string line)
        {
            Sent.Add(line);
            Console.WriteLine("[net] sent: " + line);
        }

        /// <summary>
        /// A message arriving from the other side, in the format Send writes. Returns false (and prints
        /// why) when it is malformed or does not belong on this side.
        /// </summary>
        public static bool Deliver(string line)
        {
            Console.WriteLine("[net] received: " + line);
            string[] p = (line ?? "").Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (p.Length > 0 ? p[0] : "")
            {
                case "SendQuestState": return DeliverQuest(true, p);
                case "ReceiveQuestState": return DeliverQuest(false, p);
                case "Spawn": return DeliverSpawn(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                case "Despawn": return DeliverDespawn(p);
                default: return Warn($"unknown message '{line}'.");
            }
        }

        private static bool DeliverQuest(bool toHost, string[] p)
        {
            if (p.Length < 2 || !Enum.TryParse(p[1], true, out EQuestState state))
                return Warn($"{p[0]} needs a quest state and a text.");
            if (toHost != IsHost)
                return Warn($"{p[0]} goes to the {(toHost ? "host" : "clients")}, not to this machine.");
            string text = p.Length > 2 ? p[2] : "";
            QuestManager qm = NetworkSingleton<QuestManager>.Instance;
            if (qm == null)
                return Warn("no QuestManager here - the message is lost.");
            if (toHost)
                qm.RpcLogic___SendQuestState_1(text, state);
            else
                qm.RpcLogic___ReceiveQuestState_2(null, text, state);
            return true;
        }

        private static bool DeliverSpawn(string[] p)
        {
            if (IsHost)
                return Warn("Spawn goes to the clients, not to the host.");
            int id = 0, prefabId = 0;
            float[] f = new float[6];
            bool ok = p.Length == 9 && int.TryParse(p[1], NumberStyles.Integer, Inv, out id)
                && int.TryParse(p[2], NumberStyles.Integer, Inv, out prefabId);
            for (int i = 0; ok && i < 6; i++)
                ok = float.TryParse(p[i + 3], NumberStyles.Float, Inv, out f[i]);
            if (!ok)
                return Warn("Spawn needs an id, a prefab id, a position and euler angles.");
            if (FindSpawned(id) != null)
                return Warn($"object {id} is already spawned here.");
            NetworkObject prefab = InstanceFinder.NetworkManager.SpawnablePrefabs.GetObject(false, prefabId);
            if (prefab == null)
                return Warn($"no spawnable prefab {prefabId} here.");
            GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, new Vector3(f[0], f[1], f[2]),
                Quaternion.Euler(f[3], f[4], f[5]));
            AddSpawned(go.GetComponent<NetworkObject>(), id);
            go.SetActive(true);
            return true;
        }

        private static bool DeliverDespawn(string[] p)
        {
            if (IsHost)
                return Warn("Despawn goes to the clients, not to the host.");
            if (p.Length != 2 || !int.TryParse(p[1], NumberStyles.Integer, Inv, out int id))
                return Warn("Despawn needs an id.");
            NetworkObject nob = FindSpawned(id);
            if (nob == null)
                return Warn($"object {id} is not spawned here.");
            RemoveSpawned(nob);
            return true;
        }

        internal static string QuestLine(string kind, EQuestState state, string text) => kind + " " + state + " " + text;

        internal static string SpawnLine(NetworkObject nob)
        {
            Transform t = nob.transform;
            Vector3 p = t.position, e = t.rotation.eulerAngles;
            // + 0f turns -0 into 0, so the line reads plainly.
            return string.Format(Inv, "Spawn {0} {1} {2:R} {3:R} {4:R} {5:R} {6:R} {7:R}",
                nob.ObjectId, nob.PrefabId, p.x + 0f, p.y + 0f, p.z + 0f, e.x + 0f, e.y + 0f, e.z + 0f);
        }

        internal static bool Warn(string why)
        {
            Console.WriteLine("[net] [Warning] " + why);
            return false;
        }

        internal static int NextObjectId() => _nextObjectId++;

        internal static void AddSpawned(NetworkObject nob, int id)
        {
            nob.MarkSpawned(id);
            _nextObjectId = Math.Max(_nextObjectId, id + 1);
            Spawned.RemoveAll(n => n == null);
            Spawned.Add(nob);
        }

        /// <summary>Unspawns and destroys the object (inactive at once, so lookups stop finding it).</summary>
        internal static void RemoveSpawned(NetworkObject nob)
        {
            nob.MarkDespawned();
            Spawned.Remove(nob);
            GameObject go = nob.gameObject;
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }

        private static NetworkObject FindSpawned(int id)
        {
            Spawned.RemoveAll(n => n == null);
            return Spawned.Find(n => n.IsSpawned && n.ObjectId == id);
        }
    }
}
