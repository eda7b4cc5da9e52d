using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using Rollin.Net;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace Rollin.Chair;

// The prop wheelchairs that already sit in the world. Each gets a Sit trigger; sitting asks the
// host, which spawns a vehicle in the prop's place through WheelchairSpawn.Spawn and tells every
// client to hide the prop and, for the player who sat, to enter the vehicle.
//
// The prop is hidden, not destroyed - renderers, colliders and body off, restored into place
// later - keyed by the path of names from the scene root, which every client computes
// identically.
internal static class PropSwap
{
    // The Sit trigger sits on the seat, inside the chair.
    private static readonly Vector3 TriggerCentre = new(0f, 0.66f, 0.06f);
    private static readonly Vector3 TriggerSize = new(0.44f, 0.32f, 0.46f);

    private const string TriggerName = "RollinSitTrigger";
    private const float EmptyGrace = 1f;     // how long an empty vehicle has to stay empty
    private const float EnterGrace = 4f;     // a vehicle younger than this is still arriving

    private sealed class Prop
    {
        internal string Key;
        internal Transform Root;
        internal Rigidbody Body;
        internal GameObject Trigger;
        internal int Vehicle = -1;            // net id of the vehicle standing in for this prop
        internal float SwappedAt;
        internal float EmptySince = -1f;
        internal readonly List<KeyValuePair<Renderer, bool>> Renderers = new();
        internal readonly List<KeyValuePair<Collider, bool>> Colliders = new();
        internal bool WasKinematic;
        internal bool Hidden;
        internal bool Parked;                 // empty but tuned - kept as a vehicle, not restored
    }

    private static readonly Dictionary<string, Prop> _props = new();
    private static float _nextScan;
    private static int _pendingEnter = -1;
    private static float _pendingUntil;

    internal static event Action<string, LandVehicle> Swapped;
    internal static Func<string, bool> KeepsVehicle;   // asked before retiring an empty vehicle

    internal static void Reset()
    {
        _props.Clear();
        _nextScan = 0f;
        _pendingEnter = -1;
    }

    // ---- identity ----------------------------------------------------------

    // A path that reads the same on every client: the object's own name plus its index among
    // its siblings, walked up to the scene root. Unity names repeat, so the index is what
    // makes the path unique.
    internal static string KeyOf(Transform t)
    {
        // Index among siblings, not a global index: moving or adding a sibling earlier in the same
        // parent changes every key below it, and a known prop under a new key is armed a second
        // time.
        var key = t.name + "#" + t.GetSiblingIndex();
        for (var p = t.parent; p != null; p = p.parent)
            key = p.name + "#" + p.GetSiblingIndex() + "/" + key;
        return key;
    }

    internal static LandVehicle VehicleOf(string key)
    {
        if (key == null) return null;
        return _props.TryGetValue(key, out var p) && p.Vehicle >= 0 ? Ids.Find<LandVehicle>(p.Vehicle) : null;
    }

    internal static List<string> VehicleKeys()
    {
        var r = new List<string>();
        foreach (var p in _props.Values) if (p.Vehicle >= 0) r.Add(p.Key);
        return r;
    }

    internal static string KeyOfVehicle(int vehicle)
    {
        if (vehicle < 0) return null;
        foreach (var p in _props.Values) if (p.Vehicle == vehicle) return p.Key;
        return null;
    }

    // What a renderer read as before PropSwap hid it, if PropSwap hid `r`.
    internal static bool? EnabledBeforeHide(Renderer r)
    {
        if (r == null) return null;
        foreach (var p in _props.Values)
            if (p.Hidden)
                foreach (var kv in p.Renderers)
                    if (Compat.Interop.Same(kv.Key, r)) return kv.Value;
        return null;
    }

    // ---- finding and arming ------------------------------------------------

    // Wheelchairs are the rigidbodies whose own name says so, unless they already belong to a vehicle.
    internal static List<Transform> FindProps()
    {
        var r = new List<Transform>();
        foreach (var rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
        {
            if (rb == null) continue;
            if (rb.name.IndexOf("wheelchair", StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (rb.GetComponentInParent<LandVehicle>() != null) continue;   // that one is already a vehicle
            r.Add(rb.transform);
        }
        return r;
    }

    // Idempotent: find the wheelchairs, give each the trigger it does not have, learn the keys.
    // Safe to call every few seconds - a key already known keeps its state.
    private static void Scan()
    {
        var fresh = 0;
        foreach (var t in FindProps())
        {
            var key = KeyOf(t);
            // A key already known keeps its Vehicle, Hidden and saved renderer state; replacing it
            // here would lose what Show needs to restore the prop.
            if (_props.ContainsKey(key)) continue;
            var p = new Prop { Key = key, Root = t, Body = t.GetComponent<Rigidbody>() };
            p.Trigger = AddTrigger(p);
            _props[key] = p;
            fresh++;
        }
        if (fresh > 0) Core.Log.Msg($"[Swap] {fresh} wheelchair prop(s) got a Sit trigger, {_props.Count} known.");
    }

    private static GameObject AddTrigger(Prop prop)
    {
        var go = new GameObject(TriggerName);
        // Local placement (worldPositionStays false), so TriggerCentre is measured in the prop's
        // own space and the trigger follows it.
        go.transform.SetParent(prop.Root, false);
        go.transform.localPosition = TriggerCentre;
        // The trigger takes the layer of the chair's solid colliders, so it is on the same layer
        // the chair itself is on.
        go.layer = LayerOf(prop.Root);
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = TriggerSize;
        var io = go.AddComponent<InteractableObject>();
        io.MaxInteractionRange = 2.5f;
        io.SetMessage("Sit");
        io.SetInteractableState(InteractableObject.EInteractableState.Default);
        var key = prop.Key;
        // The key is copied into a local so each listener refers to its own prop.
        io.onHovered.AddListener((Action)(() => Hovered(key, io)));
        io.onInteractStart.AddListener((Action)(() => Interacted(key)));
        return go;
    }

    // The layer of the first solid collider under the prop, else the prop's own.
    private static int LayerOf(Transform root)
    {
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
            if (c != null && !c.isTrigger) return c.gameObject.layer;
        return root.gameObject.layer;
    }

    private static void Hovered(string key, InteractableObject io)
    {
        var available = _props.TryGetValue(key, out var p) && !p.Hidden;
        // The message is set again on every hover, and the trigger is disabled while the prop is
        // hidden, so a swapped prop cannot be sat on.
        io.SetMessage("Sit");
        io.SetInteractableState(available
            ? InteractableObject.EInteractableState.Default
            : InteractableObject.EInteractableState.Disabled);
    }

    // ---- sitting down ------------------------------------------------------

    private static void Interacted(string key)
    {
        var player = Player.Local;
        if (player == null) { Core.Log.Warning("[Swap] Sit pressed without a local player."); return; }
        if (player.CurrentVehicle != null) { Core.Log.Msg("[Swap] Sit pressed while already in a vehicle, ignored."); return; }
        Core.Log.Msg("[Swap] Sit on " + key + " - asking the host.");
        // The player id goes as invariant-culture text so the host parses the same number whatever
        // the local culture.
        RollinNet.ToHost("req.sit", key, Ids.Of(player).ToString(CultureInfo.InvariantCulture));
    }

    internal static void HostSit(string key, int player)
    {
        // A prop the periodic scan has not reached yet is looked up at once rather than dropping
        // the request.
        if (!_props.ContainsKey(key)) Scan();   // a prop that arrived late still counts
        if (!_props.TryGetValue(key, out var p) || p.Root == null)
        {
            Core.Log.Warning($"[Swap] host: no prop {key}, Sit from player {player} dropped.");
            return;
        }
        if (p.Vehicle >= 0)
        {
            var existing = Ids.Find<LandVehicle>(p.Vehicle);
            // A vehicle still standing in for the prop takes the player only when empty; the host
            // resends the existing swap instead of spawning a second vehicle.
            if (existing != null && !existing.IsOccupied)
            {
                Core.Log.Msg($"[Swap] host: prop {key} is parked as net {p.Vehicle}, player {player} gets in.");
                RollinNet.ToAll("swap", key, p.Vehicle.ToString(CultureInfo.InvariantCulture), player.ToString(CultureInfo.InvariantCulture));
            }
            else Core.Log.Msg($"[Swap] host: prop {key} is already a vehicle (net {p.Vehicle}) with someone in it, Sit from player {player} dropped.");
            return;
        }
        // Hidden with no vehicle id means the prop is between states; sitting on it now would
        // spawn a second vehicle.
        if (p.Hidden) { Core.Log.Msg($"[Swap] host: prop {key} is hidden without a vehicle, Sit from player {player} dropped."); return; }
        // The vehicle starts 5 cm above the highest static surface under the prop so it does not
        // spawn inside the floor.
        Swap(p, Ground(p.Root.position) + Vector3.up * 0.05f, Heading(p), player, "Sit on prop " + key);
    }

    // ---- restoring a parked chair -----------------------------------------

    // A wheelchair left parked as a vehicle comes back as one. One prop, one chair, always:
    // a saved chair whose prop is gone is simply not restored here.
    internal static bool HostPark(string key, Vector3? at, float yaw)
    {
        if (!_props.ContainsKey(key)) Scan();
        if (!_props.TryGetValue(key, out var p) || p.Root == null)
        {
            Core.Log.Warning($"[Swap] host: no prop {key} in this world - its parked chair is not restored.");
            return false;
        }
        // Reported as success: the prop already has its one vehicle.
        if (p.Vehicle >= 0) { Core.Log.Msg($"[Swap] host: prop {key} is a vehicle already (net {p.Vehicle})."); return true; }
        var pos = at ?? Ground(p.Root.position) + Vector3.up * 0.05f;
        // A saved position comes with its saved yaw; without one, the prop's own facing is used.
        var rot = at != null ? Quaternion.Euler(0f, yaw, 0f) : Heading(p);
        return Swap(p, pos, rot, -1, "parked chair of prop " + key);
    }

    // Which way the prop is facing, flattened onto the ground.
    private static Quaternion Heading(Prop p)
    {
        var f = Vector3.ProjectOnPlane(p.Root.forward, Vector3.up);
        // A prop lying on its back has a forward near vertical; its up vector then gives the
        // heading, and world forward is the last fallback.
        if (f.sqrMagnitude < 0.01f) f = Vector3.ProjectOnPlane(p.Root.up, Vector3.up);
        if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
        return Quaternion.LookRotation(f.normalized, Vector3.up);
    }

    private static bool Swap(Prop p, Vector3 pos, Quaternion rot, int player, string why)
    {
        var key = p.Key;
        var vehicle = WheelchairSpawn.Spawn(pos, rot, why);
        // On a failed spawn nothing is announced, so the prop stays visible and Sit stays
        // available.
        if (vehicle == null) return false;

        // The host announces the swap to everyone; each client hides the prop itself.
        RollinNet.ToAll("swap", key, Ids.Of(vehicle).ToString(CultureInfo.InvariantCulture), player.ToString(CultureInfo.InvariantCulture));

        // A failing handler is logged and does not undo the swap, which has already been
        // announced.
        if (Swapped != null)
            try { Swapped(key, vehicle); }
            catch (Exception e) { Core.Log.Error($"[Swap] a swap handler failed for {key}: {e}"); }
        return true;
    }

    // The topmost static surface under the point, ignoring triggers and anything with a rigidbody.
    private static Vector3 Ground(Vector3 at)
    {
        // The ray starts 0.8 m above the point and reaches 3 m, so it finds ground from 0.8 m
        // above to 2.2 m below; with no hit the point is used as it is.
        var hits = Physics.RaycastAll(at + Vector3.up * 0.8f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore);
        var best = float.NegativeInfinity;
        foreach (var h in hits)
        {
            // Only surfaces without a rigidbody count, so the prop itself and other loose objects
            // are not taken as ground.
            if (h.collider == null || h.collider.attachedRigidbody != null) continue;
            if (h.point.y > best) best = h.point.y;
        }
        return float.IsNegativeInfinity(best) ? at : new Vector3(at.x, best, at.z);
    }

    // ---- coming back -------------------------------------------------------

    // Only the host decides when a prop comes back: the vehicle is empty, old enough, nobody is
    // pushing it, and it has stayed empty a moment. A tuned vehicle (KeepsVehicle) stays parked
    // instead. The host tells every client with an unswap and despawns the vehicle.
    private static void HostTick()
    {
        foreach (var p in _props.Values)
        {
            if (p.Vehicle < 0) continue;
            var vehicle = Ids.Find<LandVehicle>(p.Vehicle);
            if (vehicle == null)
            {
                Core.Log.Warning($"[Swap] host: vehicle net {p.Vehicle} of prop {p.Key} is gone, the prop comes back where it was.");

                // The vehicle is gone, so the prop is shown back at its own last transform;
                // Vehicle is reset to -1 by OnUnswap when the message arrives, so this warning
                // repeats each tick until then.
                RollinNet.ToAll("unswap", p.Key, F(p.Root.position.x), F(p.Root.position.y), F(p.Root.position.z), F(p.Root.eulerAngles.y));
                continue;
            }

            // Any of these resets the empty clock and the parked flag, so a chair must be empty
            // for EnterGrace plus EmptyGrace in a row: a vehicle swapped at t=10 can be retired no
            // sooner than about t=15.
            if (vehicle.IsOccupied || Push.HasPusher(p.Vehicle) || Time.time - p.SwappedAt < EnterGrace)
            {
                p.EmptySince = -1f;
                p.Parked = false;
                continue;
            }
            // The first empty tick only starts the clock; retiring needs a later tick at least
            // EmptyGrace after it.
            if (p.EmptySince < 0f) { p.EmptySince = Time.time; continue; }
            if (Time.time - p.EmptySince < EmptyGrace) continue;

            // Asked on every tick while the vehicle stays empty, so a chair that stops being tuned
            // is restored on the next tick.
            if (KeepsVehicle != null && KeepsVehicle(p.Key))
            {
                // Logged once per parking; Parked only suppresses the repeat.
                if (!p.Parked) Core.Log.Msg($"[Swap] host: vehicle net {p.Vehicle} is empty and tuned - it stays parked as a vehicle (prop {p.Key}).");
                p.Parked = true;
                continue;
            }
            p.Parked = false;

            var at = vehicle.transform;
            var pos = at.position; var yaw = at.eulerAngles.y;
            Core.Log.Msg($"[Swap] host: vehicle net {p.Vehicle} is empty, back to prop {p.Key} at {pos:F2}.");

            // The unswap goes out before the despawn so every client, the host included, turns the
            // vehicle's colliders off and shows the prop where the vehicle stopped.
            RollinNet.ToAll("unswap", p.Key, F(pos.x), F(pos.y), F(pos.z), F(yaw));
            WheelchairSpawn.Despawn(vehicle, "empty, prop restored");
        }
    }

    /// <summary>
    /// Round-trip format keeps the float exact across the wire; P reads it back in the same
    /// culture.
    /// </summary>
    private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    private static float P(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    // ---- the wire side, used by both ends ----------------------------------

    internal static void OnSwap(string key, int vehicle, int player)
    {
        if (!_props.ContainsKey(key)) Scan();   // the same gap HostSit covers - a prop that arrived late
        if (!_props.TryGetValue(key, out var p))
        {
            // Not fatal: the vehicle is already in the world, the prop just stays visible beside it.
            Core.Log.Error($"[Swap] swap for unknown prop {key} - it stays visible beside the vehicle.");
        }
        else
        {
            // SwappedAt starts the EnterGrace window and EmptySince is cleared, so a fresh swap is
            // never retired at once.
            p.Vehicle = vehicle;
            p.SwappedAt = Time.time;
            p.EmptySince = -1f;
            Hide(p);
        }

        var local = Player.Local;
        // Only the player named in the swap enters; -1 from a replay or a restored parked chair
        // matches nobody.
        if (local != null && Ids.Of(local) == player)
        {
            _pendingEnter = vehicle;
            // The player waits up to five seconds for the vehicle to become enterable on this
            // client.
            _pendingUntil = Time.time + 5f;
            Core.Log.Msg($"[Swap] prop {key} is vehicle net {vehicle} now, entering.");
        }
        else Core.Log.Msg($"[Swap] prop {key} is vehicle net {vehicle} now (player {player}).");
    }

    internal static void OnUnswap(string key, Vector3 pos, float yaw)
    {
        if (!_props.TryGetValue(key, out var p)) { Core.Log.Warning($"[Swap] unswap for unknown prop {key}."); return; }
        // Called even when the vehicle id is -1, where Retire returns at once.
        Retire(p.Vehicle, key);
        p.Vehicle = -1;
        p.EmptySince = -1f;

        Show(p, pos, Quaternion.Euler(0f, yaw, 0f));
        Core.Log.Msg($"[Swap] prop {key} is back at {pos:F2} yaw {yaw:F0}.");
    }

    // Before the prop is visible again, the vehicle it replaced stops colliding here, so the
    // two never overlap while the vehicle is being removed.
    private static void Retire(int vehicle, string key)
    {
        if (vehicle < 0) return;
        var v = Ids.Find<LandVehicle>(vehicle);
        // A client with no such object has nothing to retire.
        if (v == null) { Core.Log.Msg($"[Swap] vehicle net {vehicle} of prop {key} is already gone here."); return; }

        var off = 0;
        foreach (var c in v.GetComponentsInChildren<Collider>(true))
            if (c != null && c.enabled) { c.enabled = false; off++; }
        var body = v.GetComponent<Rigidbody>();
        if (body != null) body.isKinematic = true;
        Core.Log.Msg($"[Swap] vehicle net {vehicle} stops colliding before prop {key} comes back ({off} collider(s) off).");
    }

    // ---- hiding and showing ------------------------------------------------

    private static void Hide(Prop p)
    {
        // Hiding twice would record the already disabled state and Show would then keep the prop
        // invisible.
        if (p.Hidden || p.Root == null) return;
        p.Renderers.Clear();
        p.Colliders.Clear();
        foreach (var r in p.Root.GetComponentsInChildren<Renderer>(true))
        { p.Renderers.Add(new KeyValuePair<Renderer, bool>(r, r.enabled)); r.enabled = false; }
        foreach (var c in p.Root.GetComponentsInChildren<Collider>(true))
        { p.Colliders.Add(new KeyValuePair<Collider, bool>(c, c.enabled)); c.enabled = false; }

        if (p.Body != null)
        {
            // The body is made kinematic so the hidden prop does not fall or drift while its
            // colliders are off.
            p.WasKinematic = p.Body.isKinematic;
            p.Body.isKinematic = true;
        }
        p.Hidden = true;
    }

    private static void Show(Prop p, Vector3 pos, Quaternion rot)
    {
        if (p.Root == null) return;
        // Placed while still hidden so it never draws in the wrong place for a frame; the mesh
        // comes back once it is where it belongs.
        p.Root.SetPositionAndRotation(pos, rot);
        // The body is moved too, because moving only the transform can be overwritten by the
        // body's own pose on the next physics step.
        if (p.Body != null) { p.Body.position = pos; p.Body.rotation = rot; }

        if (p.Hidden)
        {
            // Each part returns to the enabled state it had when hidden, so parts that were off
            // stay off; destroyed ones are skipped.
            foreach (var kv in p.Renderers)
                if (kv.Key != null)
                    kv.Key.enabled = kv.Value;
            foreach (var kv in p.Colliders)
                if (kv.Key != null) kv.Key.enabled = kv.Value;
            if (p.Body != null)
            {
                p.Body.isKinematic = p.WasKinematic;
                // Velocity is cleared so the prop does not carry motion from before it was hidden.
                if (!p.Body.isKinematic) { p.Body.velocity = Vector3.zero; p.Body.angularVelocity = Vector3.zero; }
            }
        }
        p.Hidden = false;
    }

    // ---- the tick ----------------------------------------------------------

    internal static void Tick()
    {
        // Scans every five seconds so props loaded after joining still get a trigger.
        if (Time.time >= _nextScan) { _nextScan = Time.time + 5f; Scan(); }
        if (RollinNet.IsHost) HostTick();
        if (_pendingEnter >= 0) PendingEnter();
    }

    // Enters the vehicle once it has spawned here, is player-owned and carries its model;
    // gives up when the wait runs out.
    private static void PendingEnter()
    {
        var vehicle = Ids.Find<LandVehicle>(_pendingEnter);
        // The model child is checked as well because entering before it is attached would put the
        // player into an incomplete vehicle.
        if (vehicle != null && vehicle.IsSpawned && vehicle.IsPlayerOwned
            && vehicle.transform.Find(WheelchairType.FrameName) != null)
        {
            Core.Log.Msg($"[Swap] entering vehicle net {_pendingEnter}.");
            _pendingEnter = -1;
            vehicle.EnterVehicle();
        }
        else if (Time.time > _pendingUntil)
        {
            Core.Log.Error($"[Swap] vehicle net {_pendingEnter} never became enterable here " +
                      $"(found {vehicle != null}, spawned {vehicle != null && vehicle.IsSpawned}, " +
                      $"player-owned {vehicle != null && vehicle.IsPlayerOwned}); not entering.");
            _pendingEnter = -1;
        }
    }

    // Announces every swapped prop again, with nobody to enter it.
    internal static void HostReplay()
    {
        var n = 0;
        foreach (var p in _props.Values)
            if (p.Vehicle >= 0)
            {
                // Resent with player -1 so clients that join late hide the props already swapped
                // without anyone being pulled into a vehicle.
                RollinNet.ToAll("swap", p.Key, p.Vehicle.ToString(CultureInfo.InvariantCulture), "-1");
                n++;
            }
        Core.Log.Msg($"[Swap] replayed {n} swapped prop(s).");
    }

    internal static void Parse(string[] a, out Vector3 pos, out float yaw)
    {
        // Index 0 is the key; 1 to 4 are x, y, z and yaw as written by HostTick.
        pos = new Vector3(P(a[1]), P(a[2]), P(a[3]));
        yaw = P(a[4]);
    }

    internal static string Describe()
    {
        var vehicles = 0;
        foreach (var p in _props.Values) if (p.Vehicle >= 0) vehicles++;
        return $"props: {_props.Count} known, {vehicles} swapped" + (_pendingEnter >= 0 ? $", entering net {_pendingEnter}" : "");
    }
}
