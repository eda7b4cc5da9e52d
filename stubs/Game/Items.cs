// Stand-in for the game's storage and items (StorageEntity, ItemSlot, ItemSet, ItemDefinition,
// Registry) (the game is not available here). Item sets are written and read as real JSON.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using SlotList = Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot>;

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>Some of one item: its id and how many.</summary>
    public class ItemInstance
    {
        public string ID;
        public int Quantity = 1;

        public ItemInstance(string id, int quantity) { ID = id; Quantity = quantity; }
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance;
        public int Quantity => ItemInstance != null ? ItemInstance.Quantity : 0;
    }

    public class ItemDefinition : ScriptableObject
    {
        public string ID = "";
    }

    public class StorableItemDefinition : ItemDefinition
    {
        /// <summary>The model shown when the item sits in storage.</summary>
        public Il2CppScheduleOne.Storage.StoredItem StoredItem;
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>A snapshot of slot contents, written as JSON.</summary>
    public class ItemSet : Il2CppSystem.Object
    {
        public class Entry
        {
            public string ID { get; set; }
            public int Quantity { get; set; }
        }

        public List<Entry> Items { get; set; } = new List<Entry>();

        public ItemSet() { }

        public ItemSet(SlotList slots)
        {
            if (slots == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                ItemInstance it = slots[i] != null ? slots[i].ItemInstance : null;
                Items.Add(it == null ? null : new Entry { ID = it.ID, Quantity = it.Quantity });
            }
        }

        public string GetJson(bool prettyPrint) =>
            JsonSerializer.Serialize(new { Items }, new JsonSerializerOptions { WriteIndented = prettyPrint });

        public string GetJSON() => GetJson(true);

        public static bool TryDeserialize(string json, out DeserializedItemSet set)
        {
            set = null;
            try
            {
                ItemSet read = JsonSerializer.Deserialize<ItemSet>(json ?? "");
                if (read == null || read.Items == null) return false;
                set = new DeserializedItemSet { Items = read.Items };
                return true;
            }
            catch (JsonException) { return false; }
        }
    }

    public class DeserializedItemSet : Il2CppSystem.Object
    {
        public List<ItemSet.Entry> Items = new List<ItemSet.Entry>();

        /// <summary>Fills the slots in order with the set's items; slots past the set are emptied.</summary>
        public void LoadTo(SlotList slots)
        {
            if (slots == null) return;
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i] == null) continue;
                ItemSet.Entry e = i < Items.Count ? Items[i] : null;
                slots[i].ItemInstance = e == null || string.IsNullOrEmpty(e.ID) || e.Quantity <= 0 ? null : new ItemInstance(e.ID, e.Quantity);
            }
        }
    }
}

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : NetworkBehaviour
    {
        public enum EAccessSettings { Closed, SinglePlayerOnly, Full }

        public string StorageEntityName = "Storage";
        public int SlotCount = 8;
        public SlotList ItemSlots = new SlotList();
        public EAccessSettings AccessSettings = EAccessSettings.SinglePlayerOnly;
        public float MaxAccessDistance = 6f;
        /// <summary>Who has the storage open, null when nobody.</summary>
        [NonSerialized] public Player CurrentAccessor;

        public int ItemCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < ItemSlots.Count; i++) if (ItemSlots[i] != null) n += ItemSlots[i].Quantity;
                return n;
            }
        }

        public bool CanBeOpened() => AccessSettings != EAccessSettings.Closed && CurrentAccessor == null;

        /// <summary>Opens the storage for the local player.</summary>
        public void Open() => CurrentAccessor = Player.Local;

        // The player closes the storage screen with the game's Escape button.
        private void Update()
        {
            if (CurrentAccessor == Player.Local && GameInput.GetButtonDown(GameInput.ButtonCode.Escape)) CurrentAccessor = null;
        }

        /// <summary>Stand-in: puts the item into the first empty slot; false when full.</summary>
        public bool InsertItem(ItemInstance item)
        {
            for (int i = 0; i < ItemSlots.Count; i++)
                if (ItemSlots[i] != null && ItemSlots[i].ItemInstance == null) { ItemSlots[i].ItemInstance = item; return true; }
            return false;
        }
    }

    public class StorageEntityVisualizer : MonoBehaviour
    {
    }

    public class StoredItem : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>The game's item registry.</summary>
    public class Registry : Singleton<Registry>
    {
        public List<ItemDefinition> ItemRegistry = new List<ItemDefinition>();

        public static ItemDefinition GetItem(string id)
        {
            if (!InstanceExists) return null;
            foreach (ItemDefinition d in Instance.ItemRegistry) if (d != null && d.ID == id) return d;
            return null;
        }
    }
}
