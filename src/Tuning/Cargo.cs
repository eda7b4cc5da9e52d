/*
 * Turns a wheelchair's trunk into a four-slot Moving Box that everyone may open, and adds a
 * trigger volume over it whose interactable opens it while the chair stands still. Setup reshapes
 * the trunk and AddTrigger builds the trigger. Hovered, Blocked and Open set the prompt and open
 * the box. Two Harmony patches on LandVehicle send the chair's own hover and interact to them
 * while the local camera ray hits the trigger. Serialize writes the contents as item-set JSON,
 * LoadLater queues JSON by net id, and Tick, called repeatedly, loads it on the host once the
 * delay is over and the chair is spawned. Both static dictionaries are shared by all chairs.
 */
using System;
using System.Collections.Generic;
using WelteNia.Compat;
using WelteNia.Localization;
using HarmonyLib;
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

namespace Rollin.Tuning
{
    /// <summary>
    /// The storage box on a wheelchair. The chair's trunk is cut down to a small "Moving Box" that
    /// anyone can open. A trigger volume over the box opens it with E when the chair stands still, and
    /// the chair's own hover and interact yield to that box while it is aimed at.
    ///
    /// The contents can be written as item-set JSON and loaded back into a chair on the host once it
    /// has spawned again.
    /// </summary>
    internal static class Cargo
    {
        /// <summary>Slots in the Moving Box.</summary>
        internal const int Slots = 4;

        internal const string BoxName = "Moving Box";
        /// <summary>
        /// Name given to the trigger object; AimedBox finds the trigger among the chair's colliders
        /// by this exact name.
        /// </summary>
        internal const string TriggerName = "rollin_box_open";

        /// <summary>Speed above which the box cannot be opened.</summary>
        private const float StandKmh = 1f;

        /// <summary>Seconds a chair is given before saved contents are loaded back into it.</summary>
        private const float LoadDelay = 1f;

        /// <summary>Saved contents waiting for their chair: JSON and the time to load them, by net id.</summary>
        private static readonly Dictionary<int, KeyValuePair<string, float>> _pending
            = new Dictionary<int, KeyValuePair<string, float>>();

        /// <summary>The display collider each hull interactable had before the box took it over.</summary>
        private static readonly Dictionary<nint, Collider> _labelHome = new Dictionary<nint, Collider>();

        /// <summary>
        /// Only the pending loads are dropped; the saved display colliders in _labelHome are kept.
        /// </summary>
        internal static void Reset()
        {
            _pending.Clear();
        }

        /// <summary>
        /// Logs and leaves the chair unchanged when it or its storage is missing, so the box then
        /// holds nothing.
        /// </summary>
        internal static void Setup(LandVehicle lv)
        {
            StorageEntity st = lv != null ? lv.Storage : null;
            if (st == null)
            {
                Core.Log.Warning("[Cargo] net " + Ids.Of(lv) + " has no trunk - the Moving Box stores nothing.");
                return;
            }

            // Extra slots are removed from the end, so a trunk with 8 slots keeps its first 4. A
            // list with fewer than four slots is not extended here, while SlotCount is still set
            // to 4.
            Il2CppSystem.Collections.Generic.List<ItemSlot> slots = st.ItemSlots;
            int had = slots != null ? slots.Count : 0;
            if (slots != null)
            {
                while (slots.Count > Slots)
                {
                    slots.RemoveAt(slots.Count - 1);
                }
            }

            st.SlotCount = Slots;
            st.StorageEntityName = L10n.T(BoxName);
            st.AccessSettings = StorageEntity.EAccessSettings.Full;
            st.MaxAccessDistance = 3f;
            Core.Log.Msg("[Cargo] net " + Ids.Of(lv) + ": trunk is the Moving Box, " + had + " -> " + (slots != null ? slots.Count : 0) + " slot(s), open to everyone.");
        }

        /// <summary>
        /// Null-safe: a missing chair or storage counts as empty.
        /// </summary>
        internal static bool HasItems(LandVehicle lv)
        {
            return lv != null && lv.Storage != null && lv.Storage.ItemCount > 0;
        }

        /// <summary>Item set JSON of the Moving Box contents, null when the box is empty
        /// or the set cannot be written.</summary>
        internal static string Serialize(LandVehicle lv)
        {
            if (!HasItems(lv))
            {
                return null;
            }

            // The set is built from the storage's current slots. Which JSON method is called
            // depends on GameCompat.Is048. Any result that is not a string leaves text null, so
            // callers get null both for an empty box and for a failed write.
            ItemSet set = new ItemSet(lv.Storage.ItemSlots);
            object json = GameCompat.Is048
                ? GameCompat.Call(set, new string[] { "GetJson" }, false)
                : GameCompat.Call(set, new string[] { "GetJSON" });
            string text = json as string;
            if (text == null)
            {
                Core.Log.Error("[Cargo] net " + Ids.Of(lv) + ": the trunk contents could not be written as an item set - they are not saved.");
            }

            return text;
        }

        /// <summary>Queues saved contents to be loaded into the chair after <see cref="LoadDelay"/>.</summary>
        internal static void LoadLater(LandVehicle lv, string json)
        {
            // Null chairs and null or empty JSON are ignored, so nothing is queued for them.
            if (lv == null || string.IsNullOrEmpty(json))
            {
                return;
            }

            // Keyed by net id, so a second call for the same chair replaces the earlier JSON and
            // restarts the wait. For example, a call at Time.time 120.0 is due at 121.0.
            _pending[Ids.Of(lv)] = new KeyValuePair<string, float>(json, Time.time + LoadDelay);
        }

        /// <summary>
        /// Must be called repeatedly; each call loads every entry whose time has come. On a client
        /// it returns at once and the entries stay queued.
        /// </summary>
        internal static void Tick()
        {
            if (_pending.Count == 0 || !RollinNet.IsHost)
            {
                return;
            }

            // Iterates over a copy of the keys because entries are removed inside the loop, which
            // would break enumeration of the dictionary itself.
            foreach (int net in new List<int>(_pending.Keys))
            {
                KeyValuePair<string, float> data = _pending[net];
                if (Time.time < data.Value)
                {
                    continue;
                }

                // A chair that can no longer be found loses its entry for good, with no retry.
                LandVehicle lv = Ids.Find<LandVehicle>(net);
                if (lv == null)
                {
                    _pending.Remove(net);
                    Core.Log.Warning("[Cargo] net " + net + " is gone before its box contents came back - they stay in the store.");
                    continue;
                }

                // A chair that exists but is not spawned yet keeps its entry and is tried again on
                // the next Tick.
                if (!lv.IsSpawned)
                {
                    continue;
                }

                // The entry is removed before Load, so a load that fails and logs is not retried.
                _pending.Remove(net);
                Load(lv, data.Key);
            }
        }

        private static void Load(LandVehicle lv, string json)
        {
            if (lv.Storage == null)
            {
                Core.Log.Error("[Cargo] net " + Ids.Of(lv) + " has no trunk - its saved box contents are not loaded.");
                return;
            }

            DeserializedItemSet set;
            // Malformed JSON and a null result are treated alike: nothing is loaded.
            if (!ItemSet.TryDeserialize(json, out set) || set == null)
            {
                Core.Log.Error("[Cargo] the saved box contents of net " + Ids.Of(lv) + " do not read as an item set - not loaded.");
                return;
            }

            // Contents are written into the storage's existing ItemSlots, which Setup has cut to
            // four.
            set.LoadTo(lv.Storage.ItemSlots);
            Core.Log.Msg("[Cargo] net " + Ids.Of(lv) + ": " + lv.Storage.ItemCount + " item(s) back in the Moving Box.");
        }

        /// <summary>Adds the trigger volume over the box, with an interactable that opens it.
        /// The trigger is capped in height and padded slightly around the given bounds.</summary>
        internal static void AddTrigger(Transform root, Bounds box)
        {
            // Parented to root without keeping world position, so box must be in root's local
            // space. Blocked finds the chair through the trigger's parents, so root must sit under
            // the LandVehicle.
            GameObject go = new GameObject(TriggerName);
            go.transform.SetParent(root, false);
            go.layer = WheelchairType.InteractionLayer;

            // Width and depth get 0.02 on each side. The top is capped at 0.465 and the height is
            // at least 0.05. Example: min.y 0.2 and max.y 0.6 give top 0.465 and bottom 0.19, so
            // height is 0.275 and the center y is 0.3275.
            Vector3 size = box.size + new Vector3(0.04f, 0.02f, 0.04f);
            float top = Mathf.Min(box.max.y + 0.01f, 0.465f);
            float bottom = box.min.y - 0.01f;
            size.y = Mathf.Max(0.05f, top - bottom);

            go.transform.localPosition = new Vector3(box.center.x, (top + bottom) * 0.5f, box.center.z);
            BoxCollider col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.size = size;

            InteractableObject io = go.AddComponent<InteractableObject>();
            io.MaxInteractionRange = 2.5f;
            io.SetMessage(L10n.T("Open {0}", L10n.T(BoxName)));
            io.SetInteractableState(InteractableObject.EInteractableState.Default);

            // The lambdas capture io, so each trigger's handlers act on its own interactable.
            io.onHovered.AddListener(new Action(() => Hovered(io)));
            io.onInteractStart.AddListener(new Action(() => Open(io)));
        }

        /// <summary>True when the local player's view hits the box trigger of this chair.</summary>
        private static bool Aimed(LandVehicle lv)
        {
            return AimedBox(lv) != null;
        }

        /// <summary>The box trigger the local player's camera ray hits within 2.5 m, when there is one.</summary>
        private static BoxCollider AimedBox(LandVehicle lv)
        {
            PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam == null || lv == null)
            {
                return null;
            }

            // Only the first active child named TriggerName is tested, and its result is returned
            // whether hit or not. Collider.Raycast tests that collider alone, so other objects in
            // the way do not block the hit.
            foreach (BoxCollider col in lv.GetComponentsInChildren<BoxCollider>(false))
            {
                if (col.gameObject.name != TriggerName)
                {
                    continue;
                }

                Transform head = cam.transform;
                RaycastHit hit;
                return col.Raycast(new Ray(head.position, head.forward), out hit, 2.5f) ? col : null;
            }

            return null;
        }

        /// <summary>Sets the prompt of a box interactable: why it cannot be opened, or the open message.</summary>
        private static void Hovered(InteractableObject io)
        {
            StorageEntity st;
            string why = Blocked(io, out st);
            io.SetMessage(why ?? L10n.T("Open {0}", L10n.T(BoxName)));
            io.SetInteractableState(why == null ? InteractableObject.EInteractableState.Default : InteractableObject.EInteractableState.Invalid);
        }

        /// <summary>Why the box cannot be opened, null when it can.</summary>
        private static string Blocked(InteractableObject io, out StorageEntity st)
        {
            st = null;
            // The checks run in order and the first failure is the reason: no storage, then speed,
            // then in use.
            LandVehicle lv = io != null ? io.GetComponentInParent<LandVehicle>() : null;
            if (lv == null || lv.Storage == null)
            {
                return L10n.T("No storage");
            }

            st = lv.Storage;
            // The absolute value also blocks reversing: -1.5 km/h is blocked, 0.8 km/h is allowed.
            if (Mathf.Abs(lv.Speed_Kmh) > StandKmh)
            {
                return L10n.T("Stop to open");
            }

            if (!st.CanBeOpened())
            {
                return L10n.T("In use");
            }

            return null;
        }

        /// <summary>Opens the box for the local player, unless it is blocked or the player is in a vehicle.</summary>
        private static void Open(InteractableObject io)
        {
            StorageEntity st;
            // Checked again here because the chair may have moved, or the box been opened by
            // someone else, since the last hover.
            string why = Blocked(io, out st);
            if (why != null)
            {
                Core.Log.Msg("[Cargo] box not opened: " + why + ".");
                return;
            }

            Player local = Player.Local;
            // A player sitting in any vehicle, this chair included, cannot open the box.
            if (local == null || local.CurrentVehicle != null)
            {
                Core.Log.Msg("[Cargo] box not opened: the local player is in a vehicle or not there.");
                return;
            }

            st.Open();
            Core.Log.Msg("[Cargo] opened the Moving Box of net " + Ids.Of(io.GetComponentInParent<LandVehicle>()) + " (" + st.ItemCount + " item(s)).");
        }

        /// <summary>While the box is aimed at, the hull's prompt is moved onto the box and shows the box
        /// message; otherwise the hull's own display collider is put back.</summary>
        [HarmonyPatch(typeof(LandVehicle), "Hovered")]
        private static class HullHover
        {
            /// <summary>
            /// Runs after other postfixes, so the box's display collider and message set here are
            /// the last ones applied.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(LandVehicle __instance)
            {
                InteractableObject io = __instance.intObj;
                if (!WheelchairType.Is(__instance) || io == null)
                {
                    return;
                }

                // While the local player is pushing, the box is ignored and the hull's own
                // collider is put back.
                BoxCollider aimed = Push.LocalPushing ? null : Cargo.AimedBox(__instance);
                if (aimed == null)
                {
                    Collider home;
                    // Entries are keyed by the interactable's native pointer and removed once
                    // restored, so each hull holds at most one saved collider.
                    if (Cargo._labelHome.TryGetValue(io.Pointer, out home))
                    {
                        io.displayLocationCollider = home;
                        Cargo._labelHome.Remove(io.Pointer);
                    }

                    return;
                }

                // Only the first hover of a run saves the collider. Later hovers would otherwise
                // save the box trigger as the hull's own collider.
                if (!Cargo._labelHome.ContainsKey(io.Pointer))
                {
                    Cargo._labelHome[io.Pointer] = io.displayLocationCollider;
                }

                // The prompt is drawn at the box, and Hovered sets its message and state on the
                // hull's interactable.
                io.displayLocationCollider = aimed;
                Cargo.Hovered(io);
            }
        }

        /// <summary>E aimed at the box opens it instead of getting into the chair.</summary>
        [HarmonyPatch(typeof(LandVehicle), "Interacted")]
        private static class HullInteract
        {
            private static bool Prefix(LandVehicle __instance)
            {
                // Any failed condition returns true, so the original Interacted runs and the
                // player gets in as usual.
                if (!WheelchairType.Is(__instance) || __instance.intObj == null || Push.LocalPushing || !Cargo.Aimed(__instance))
                {
                    return true;
                }

                Core.Log.Msg("[Cargo] E on net " + Ids.Of(__instance) + " aims at the Moving Box, opening it instead of getting in.");
                Cargo.Open(__instance.intObj);
                // Returning false skips the original Interacted, so the player does not get in.
                return false;
            }
        }
    }
}
