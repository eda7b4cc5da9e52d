using System.Collections.Generic;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using Rollin.Chair;
using Rollin.Net;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Rollin.Tuning;

/// <summary>
/// Gives the chair a box in the back: its trunk becomes the Moving Box, four item
/// slots, open to everyone. The box opens from a trigger behind the chair, only
/// while the chair stands still, the trunk is free and the local player is on foot;
/// otherwise its label says why it will not open. Saved contents are put back a
/// moment after the chair has spawned.
/// </summary>
internal static class Cargo
{
    internal const int    Slots       = 4;
    internal const string BoxName     = "Moving Box";
    internal const string TriggerName = "rollin_box_open";
    /// <summary>
    /// Compared with the absolute speed, so rolling backwards at more than 1 km/h also keeps the
    /// box shut.
    /// </summary>
    private const  float  StandKmh    = 1f;   // the speed over which the box will not open
    private const  float  LoadDelay   = 1f;   // seconds before saved contents are put back

    /// <summary>
    /// Saved box contents waiting to be loaded: net id to the JSON and the time from
    /// which it may be loaded. Cleared by <see cref="Reset"/>.
    /// </summary>
    private static readonly Dictionary<int, KeyValuePair<string, float>> _pending = new();

    /// <summary>
    /// The hull label's own display collider, kept while the label is moved to the
    /// aimed box trigger and given back once the aim leaves it - <see cref="HullHover"/>.
    /// </summary>
    private static readonly Dictionary<nint, Collider> _labelHome = new();

    /// <summary>Drops the pending contents, for a world that was left.</summary>
    internal static void Reset() { _pending.Clear(); }

    /// <summary>
    /// Makes the chair's trunk the Moving Box: at most four slots, the box's name,
    /// open to everyone, reachable from 3 m.
    /// </summary>
    internal static void Setup(LandVehicle lv)
    {
        var storage = lv != null ? lv.Storage : null;
        if (storage == null)
        {
            Core.Log.Warning($"[Cargo] net {Ids.Of(lv)} has no trunk - the Moving Box stores nothing.");
            return;
        }

        var slots  = storage.ItemSlots;
        int before = slots != null ? slots.Count : 0;
        // Slots past the fourth are dropped from the end, along with whatever they hold. A trunk
        // with fewer slots is not given more here.
        if (slots != null)
            while (slots.Count > Slots) slots.RemoveAt(slots.Count - 1);

        storage.SlotCount           = Slots;
        storage.StorageEntityName   = BoxName;
        storage.AccessSettings      = StorageEntity.EAccessSettings.Full;
        storage.MaxAccessDistance   = 3f;

        Core.Log.Msg($"[Cargo] net {Ids.Of(lv)}: trunk is the Moving Box, {before} -> {(slots != null ? slots.Count : 0)} slot(s), open to everyone.");
    }

    /// <summary>
    /// Whether <paramref name="lv"/> has anything in its trunk.
    /// </summary>
    internal static bool HasItems(LandVehicle lv)
    {
        return lv != null && lv.Storage != null && lv.Storage.ItemCount > 0;
    }

    /// <summary>
    /// The JSON of the trunk's contents - null when it is empty.
    /// </summary>
    internal static string Serialize(LandVehicle lv)
    {
        // An empty trunk gives null, never the JSON of an empty set, so LoadLater then queues
        // nothing for it.
        return HasItems(lv) ? new ItemSet(lv.Storage.ItemSlots).GetJSON() : null;
    }

    /// <summary>
    /// Queues saved contents to be loaded into the trunk of <paramref name="lv"/>
    /// once the delay has passed and the vehicle is spawned.
    /// </summary>
    internal static void LoadLater(LandVehicle lv, string json)
    {
        // A null or empty string stands for an empty box, so nothing is queued.
        if (lv == null || string.IsNullOrEmpty(json)) return;
        _pending[Ids.Of(lv)] = new KeyValuePair<string, float>(json, Time.time + LoadDelay);
    }

    internal static void Tick()
    {
        // Only the host puts contents back, and until it does the entries stay queued.
        if (_pending.Count == 0 || !RollinNet.IsHost) return;
        // Runs over a copy of the keys, because entries are removed inside the loop.
        foreach (var nook in new List<int>(_pending.Keys))
        {
            var saved = _pending[nook];
            if (Time.time < saved.Value) continue;
            var lv = Ids.Find<LandVehicle>(nook);
            // When the id no longer finds a vehicle the entry is dropped. A vehicle that is found
            // but not spawned yet keeps its entry and is tried again next frame.
            if (lv == null)
            {
                _pending.Remove(nook);
                Core.Log.Warning($"[Cargo] net {nook} is gone before its box contents came back - they stay in the store.");
            }
            else if (lv.IsSpawned)
            {
                _pending.Remove(nook);
                Load(lv, saved.Key);
            }
        }
    }

    private static void Load(LandVehicle lv, string json)
    {
        if (lv.Storage == null)
        {
            Core.Log.Error($"[Cargo] net {Ids.Of(lv)} has no trunk - its saved box contents are not loaded.");
            return;
        }
        if (!ItemSet.TryDeserialize(json, out var set) || set == null)
        {
            Core.Log.Error($"[Cargo] the saved box contents of net {Ids.Of(lv)} do not read as an item set - not loaded.");
            return;
        }
        // The contents are loaded into the trunk's current slots, which Setup may have cut down to
        // four.
        set.LoadTo(lv.Storage.ItemSlots);
        Core.Log.Msg($"[Cargo] net {Ids.Of(lv)}: {lv.Storage.ItemCount} item(s) back in the Moving Box.");
    }

    // -- The box, in the back of the hull --------------------------------------

    /// <summary>
    /// Adds the box's trigger under <paramref name="root"/>: a collider over
    /// <paramref name="box"/> with its top capped at 0.465 m, and an interactable
    /// whose hover shows whether the box can be opened and whose use opens it.
    /// </summary>
    internal static void AddTrigger(Transform root, Bounds box)
    {
        var go = new GameObject(TriggerName);
        go.transform.SetParent(root, false);
        go.layer = WheelchairType.InteractionLayer;

        // The box padded a little, its top no higher than 0.465 m and at least 5 cm tall.
        var size = box.size + new Vector3(0.04f, 0.02f, 0.04f);
        // The top is capped at 0.465 m, so a tall box does not reach into the seat. The 5 cm floor
        // keeps the collider from collapsing when the cap falls below the bottom.
        float top = Mathf.Min(box.max.y + 0.01f, 0.465f);
        float low = box.min.y - 0.01f;
        size.y = Mathf.Max(0.05f, top - low);
        // The centre is placed halfway between the capped top and the bottom, not at box.center.y,
        // so the collider sits where the capped height is.
        go.transform.localPosition = new Vector3(box.center.x, (top + low) * 0.5f, box.center.z);

        var collider = go.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size      = size;

        var io = go.AddComponent<InteractableObject>();
        io.MaxInteractionRange = 2.5f;
        io.SetMessage("Open Moving Box");
        io.SetInteractableState(InteractableObject.EInteractableState.Default);
        io.onHovered.AddListener(new System.Action(() => Hovered(io)));
        io.onInteractStart.AddListener(new System.Action(() => Open(io)));
    }

    /// <summary>Whether the local camera is aimed at <paramref name="lv"/>'s box trigger - the <see cref="HullInteract"/> test.</summary>
    private static bool Aimed(LandVehicle lv) => AimedBox(lv) != null;

    /// <summary>the local camera's box trigger of <paramref name="lv"/>, or null - shared by the hover and the E.</summary>
    private static BoxCollider AimedBox(LandVehicle lv)
    {
        var cam = PlayerSingleton<PlayerCamera>.Instance;
        if (cam == null || lv == null) return null;
        foreach (var c in lv.GetComponentsInChildren<BoxCollider>())
            if (c.gameObject.name == TriggerName)
            {
                var t = cam.transform;
                // 2.5 m is the same range as the interactable's MaxInteractionRange.
                return c.Raycast(new Ray(t.position, t.forward), out _, 2.5f) ? c : null;
            }
        return null;
    }

    /// <summary>Sets the label: why the box will not open, or the open prompt.</summary>
    private static void Hovered(InteractableObject io)
    {
        // The same test that Open uses, so the label and the E always agree on whether the box
        // opens.
        var note = Blocked(io, out _);
        io.SetMessage(note ?? "Open Moving Box");
        io.SetInteractableState(note == null ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Invalid);
    }

    /// <summary>What keeps the box of the vehicle above <paramref name="io"/> shut, or null when it can be opened.</summary>
    private static string Blocked(InteractableObject io, out StorageEntity st)
    {
        st = null;
        var lv = io != null ? io.GetComponentInParent<LandVehicle>() : null;
        // When there is no vehicle or no trunk, st stays null. Open never reaches st.Open in that
        // case, because the note is not null.
        if (lv == null || lv.Storage == null) return "No storage";
        st = lv.Storage;
        if (Mathf.Abs(lv.Speed_Kmh) > StandKmh) return "Stop to open";
        return st.CanBeOpened() ? null : "In use";
    }

    private static void Open(InteractableObject io)
    {
        string note = Blocked(io, out var st);
        if (note != null)
        {
            Core.Log.Msg($"[Cargo] box not opened: {note}.");
            return;
        }
        var local = Player.Local;
        // Checked only in Open and not in Blocked, so a player in a vehicle can still see "Open
        // Moving Box" on the label.
        if (local == null || local.CurrentVehicle != null)
        {
            Core.Log.Msg("[Cargo] box not opened: the local player is in a vehicle or not there.");
            return;
        }
        st.Open();
        Core.Log.Msg($"[Cargo] opened the Moving Box of net {Ids.Of(io.GetComponentInParent<LandVehicle>())} ({st.ItemCount} item(s)).");
    }

    // -- The hull's own hover and E --------------------------------------------

    /// <summary>
    /// While the local camera aims at a chair's box trigger, the hull's label is
    /// shown at that trigger and says whether the box opens; once the aim leaves,
    /// the label's own display collider is given back.
    /// </summary>
    [HarmonyPatch(typeof(LandVehicle), "Hovered")]
    private static class HullHover
    {
        /// <summary>
        /// Last priority, so the label is moved after every other postfix on Hovered has run.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(LandVehicle __instance)
        {
            var io = __instance.intObj;
            if (!WheelchairType.Is(__instance) || io == null) return;

            // Not while the local player is pushing the chair.
            var hit = Push.LocalPushing ? null : AimedBox(__instance);
            if (hit == null)
            {
                if (_labelHome.TryGetValue(io.Pointer, out var home))
                {
                    io.displayLocationCollider = home;
                    _labelHome.Remove(io.Pointer);
                }
                return;
            }
            // The label's home is stored only once, so hovering over the trigger again does not
            // overwrite it with the trigger itself.
            if (!_labelHome.ContainsKey(io.Pointer))
                _labelHome[io.Pointer] = io.displayLocationCollider;
            io.displayLocationCollider = hit;
            Hovered(io);
        }
    }

    /// <summary>
    /// The game's own E at the body: <c>LandVehicle.Interacted</c>, unless the local
    /// camera aims at a chair's box and the player is not pushing it, in which case
    /// E opens the box instead.
    /// </summary>
    [HarmonyPatch(typeof(LandVehicle), "Interacted")]
    private static class HullInteract
    {
        // Prefix: a body aimed at its Moving Box opens it, before LandVehicle.Interacted takes the player into the chair.
        private static bool Prefix(LandVehicle __instance)
        {
            // Any other case, and every vehicle that is not a chair, falls through to the game's
            // own Interacted.
            if (!WheelchairType.Is(__instance) || __instance.intObj == null || Push.LocalPushing || !Aimed(__instance))
                return true;
            Core.Log.Msg($"[Cargo] E on net {Ids.Of(__instance)} aims at the Moving Box, opening it instead of getting in.");
            Open(__instance.intObj);
            // Returning false skips LandVehicle.Interacted even when Open refuses, so E on the box
            // never takes the player into the chair.
            return false;
        }
    }
}
