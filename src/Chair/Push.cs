using System;
using System.Collections.Generic;
using System.Globalization;
using Chassis.Api;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Rollin.Net;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Rollin.Chair;

/*
 * Behind an occupied wheelchair you can press Push. The pusher is posed behind the chair,
 * and their movement stick becomes throttle and steer on the chair: forwards pushes,
 * left and right turn it.
 *
 * The local pusher reports their stick to the host, the host tells everyone, and the two
 * Harmony postfixes below add it to the chair's computed throttle and steer on the
 * driver's machine.
 *
 * Escape lets go of the chair.
 */
internal static class Push
{
    // One trigger rides on the chair's model behind the seat. Pressing it asks the host
    // for the push.
    private const string TriggerName = "RollinPushTrigger";

    // The trigger behind the seat's back panel. It sits on the model, so it tips with the
    // chair.
    private static readonly Vector3 TriggerCentre = new Vector3(0f, 0.98f, -0.55f);
    private static readonly Vector3 TriggerSize = new Vector3(0.70f, 0.40f, 0.32f);

    /// <summary>
    /// Only the host's checks decide who may push; every machine fills this from the "push"
    /// messages in OnPush.
    /// </summary>
    private static readonly Dictionary<int, int> _pushers = new Dictionary<int, int>();     // chair net id -> player id
    private static readonly Dictionary<int, Vector2> _input = new Dictionary<int, Vector2>(); // chair net id -> (forward, steer), -1..1

    private static int _localVehicle = -1;   // the chair whose push this client holds, -1 for none
    private static int _localSince;
    private static Vector2 _sentInput;

    // The yaw the chair faced last frame, for turning the view with it during the walk.
    private static float _lastChairYaw = float.NaN;

    internal static bool HasPusher(int vehicle)
    {
        // True only after OnPush has recorded the holder on this machine, not while a request is
        // still on its way.
        return _pushers.ContainsKey(vehicle);
    }

    internal static bool LocalPushing => _localVehicle >= 0;

    internal static void Reset()
    {
        // Movement is given back before the tables are cleared, so a reset never leaves the local
        // player frozen.
        if (_localVehicle >= 0) StopLocal("world reset");
        _pushers.Clear();
        _input.Clear();
    }

    internal static void AddHandles(LandVehicle lv)
    {
        // RollinModel is absent when WheelchairModel.Build found no prop to copy, and then the
        // chair gets no push trigger.
        var frame = lv.transform.Find(WheelchairType.FrameName); // the model, so the trigger tips with it
        if (frame == null)
        {
            Core.Log.Warning("[Push] " + lv.name + " has no frame, no handles to push.");
            return;
        }

        AddHandle(frame, lv.transform.Find("IntObj"), lv, TriggerCentre);
    }

    private static void AddHandle(Transform frame, Transform layerSource,
        LandVehicle lv, Vector3 centre)
    {
        // A second call on the same model adds nothing, so at most one trigger exists per chair.
        if (frame.Find(TriggerName) != null) return;

        var go = new GameObject(TriggerName);
        // Not keeping the world pose makes TriggerCentre a point in the model's own space.
        go.transform.SetParent(frame, false);
        go.transform.localPosition = centre;
        // The trigger shares the layer of the chair's own interaction object, so the
        // interaction ray can hit it.
        go.layer = layerSource != null ? layerSource.gameObject.layer : lv.gameObject.layer;
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = TriggerSize;

        var io = go.AddComponent<InteractableObject>();
        io.MaxInteractionRange = 2.5f;
        io.SetMessage("Push");
        io.onHovered.AddListener(new Action(() => Hovered(lv, io)));
        io.onInteractStart.AddListener(new Action(() => Interacted(lv)));
    }

    private static void Hovered(LandVehicle lv, InteractableObject io)
    {
        // A push can be taken on an occupied wheelchair that nobody pushes yet, and only
        // while the local player pushes nothing else.
        var available = lv != null && lv.IsOccupied
                    && !_pushers.ContainsKey(Ids.Of(lv)) && !LocalPushing;

        io.SetMessage("Push");
        io.SetInteractableState(available ? InteractableObject.EInteractableState.Default
            : InteractableObject.EInteractableState.Disabled);
    }

    private static void Interacted(LandVehicle lv)
    {
        var me = Player.Local;
        if (lv == null || me == null)
        {
            Core.Log.Warning("[Push] Push pressed without a vehicle or local player.");
            return;
        }

        // Only a chair somebody sits in can be pushed, so an empty one is not worth
        // asking the host about.
        if (!lv.IsOccupied)
        {
            Core.Log.Msg("[Push] Push pressed on an empty wheelchair, ignored.");
            return;
        }

        // Nothing changes here yet; the push starts only when the host's "push" message comes
        // back.
        Core.Log.Msg("[Push] Push on net " + Ids.Of(lv) + " - asking the host.");
        Request(Ids.Of(lv), true);
    }

    internal static void Request(int vehicle, bool on)
    {
        RollinNet.ToHost("req.push", new[] { vehicle.ToString(CultureInfo.InvariantCulture),
            Ids.Of(Player.Local).ToString(CultureInfo.InvariantCulture), on ? "1" : "0" });
    }

    internal static void HostRequest(int vehicle, int player, bool on)
    {
        // holder is 0 when nobody holds the chair, so whether it is taken is checked separately.
        _pushers.TryGetValue(vehicle, out var holder);
        var taken = _pushers.ContainsKey(vehicle);

        if (on)
        {
            var vehicleObject = Ids.Find<LandVehicle>(vehicle);
            if (vehicleObject == null || !vehicleObject.IsOccupied)
            {
                Core.Log.Msg("[Push] host: net " + vehicle + " is " + (vehicleObject == null ? "gone" : "empty")
                    + ", push from player " + player + " dropped.");
                return;
            }
            if (taken)
            {
                Core.Log.Msg("[Push] host: net " + vehicle + " already has pusher " + holder
                    + ", push from player " + player + " dropped.");
                return;
            }
            RollinNet.ToAll("push", new[] { vehicle.ToString(CultureInfo.InvariantCulture),
                player.ToString(CultureInfo.InvariantCulture) });
        }
        else
        {
            // Only the current holder can release, so a stale or foreign release does nothing.
            if (!taken || holder != player)
            {
                Core.Log.Msg("[Push] host: player " + player + " is not pushing net " + vehicle + ", release ignored.");
                return;
            }
            RollinNet.ToAll("push", new[] { vehicle.ToString(CultureInfo.InvariantCulture), "-1" });
        }
    }

    internal static void HostInput(int vehicle, int forward, int steer)
    {
        // Input that arrives after the push was released is dropped, or every machine would keep
        // driving the chair with it.
        if (!_pushers.ContainsKey(vehicle)) return;
        // The host clamps both axes, so a value outside -1..1 never reaches the postfixes.
        RollinNet.ToAll("pushin", new[]
        {
            vehicle.ToString(CultureInfo.InvariantCulture), Mathf.Clamp(forward, -1, 1).ToString(CultureInfo.InvariantCulture),
            Mathf.Clamp(steer, -1, 1).ToString(CultureInfo.InvariantCulture)
        });
    }

    // A pusher who disconnects, or a chair that is gone or emptied, would otherwise keep
    // its push forever, so the host checks the holders and releases those.
    private static void HostTick()
    {
        if (_pushers.Count == 0) return;

        // Walks a snapshot of the holders, so the collection can change while the releases are
        // sent.
        foreach (var pair in new List<KeyValuePair<int, int>>(_pushers))
        {
            var vehicleObject = Ids.Find<LandVehicle>(pair.Key);
            var player = Ids.PlayerById(pair.Value);

            // The vehicle is checked first because IsOccupied needs the object.
            var reason = vehicleObject == null ? "vehicle gone"
                : !vehicleObject.IsOccupied ? "nobody sits"
                : player == null ? "pusher left"
                : null;
            if (reason == null) continue;

            Core.Log.Msg("[Push] host: pusher " + pair.Value + " lets go of net " + pair.Key + " (" + reason + ").");
            RollinNet.ToAll("push", new[] { pair.Key.ToString(CultureInfo.InvariantCulture), "-1" });
        }
    }

    internal static void OnPush(int vehicle, int player)
    {
        // The previous holder is always let go first, both on a plain release (-1) and when
        // another player takes over.
        if (_pushers.TryGetValue(vehicle, out var old))
        {
            _pushers.Remove(vehicle);
            _input.Remove(vehicle);
            var oldPlayer = Ids.PlayerById(old);
            if (oldPlayer != null)
            {
                // A local holder needs StopLocal to get their movement back; a remote one only
                // needs the Chassis pose undone.
                if (oldPlayer.IsLocalPlayer) StopLocal("released");
                else ChassisApi.ReleasePusher(oldPlayer);
            }
        }

        if (player < 0)
        {
            Core.Log.Msg("[Push] net " + vehicle + " has no pusher now.");
            return;
        }

        var lv = Ids.Find<LandVehicle>(vehicle);
        var pusher = Ids.PlayerById(player);
        if (lv == null || pusher == null)
        {
            Core.Log.Warning("[Push] pusher " + player + " on net " + vehicle + ": "
                + (lv == null ? "vehicle" : "player") + " not found here.");
            return;
        }

        // The holder is recorded only when both the chair and the player exist on this machine.
        _pushers[vehicle] = player;

        // The pose goes through Chassis, which places the pusher behind the chair.
        if (!ChassisApi.PoseAsPusher(pusher, lv, true))
            Core.Log.Error("[Push] Chassis could not pose pusher " + player + " behind net " + vehicle
                + " - they stand where they are.");
        else
            Core.Log.Msg("[Push] player " + player + " pushes net " + vehicle + ".");

        if (pusher.IsLocalPlayer) StartLocal(vehicle);
    }

    internal static void OnInput(int vehicle, Vector2 input)
    {
        // was is (0, 0) for a chair with no input yet, so the first non-zero input is logged.
        _input.TryGetValue(vehicle, out var was);
        _input[vehicle] = input;

        if (was != input)
        {
            Core.Log.Msg("[Push] pusher input on net " + vehicle + ": forward " + input.x + ", steer " + input.y + ".");
        }
    }

    // CanMove off stops the pusher's own walking from fighting the chair. The stick goes
    // over the wire instead and the two postfixes below apply it on the chair.
    private static void StartLocal(int vehicle)
    {
        _localVehicle = vehicle;
        _localSince = Time.frameCount;
        // Starting from zero means a stick at rest sends nothing until it moves.
        _sentInput = Vector2.zero;
        // NaN rather than 0, so the first LateTick anchors the view to the chair's own
        // heading instead of turning the pusher to north.
        _lastChairYaw = float.NaN;

        if (PlayerSingleton<PlayerMovement>.InstanceExists)
            PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
        else
            Core.Log.Warning("[Push] no PlayerMovement - the pusher can still walk away.");

        Core.Log.Msg("[Push] local player pushes net " + vehicle + ".");
    }

    private static void StopLocal(string why)
    {
        var me = Player.Local;
        if (me != null) ChassisApi.ReleasePusher(me);

        if (PlayerSingleton<PlayerMovement>.InstanceExists)
            PlayerSingleton<PlayerMovement>.Instance.CanMove = true;

        Core.Log.Msg("[Push] local player stops pushing net " + _localVehicle + " (" + why + ").");
        // Cleared after the log, so the message still names the chair.
        _localVehicle = -1;
    }

    internal static void Tick()
    {
        // The host checks for stale holders every tick, even while pushing nothing itself.
        if (RollinNet.IsHost) HostTick();
        if (_localVehicle < 0) return;

        var lv = Ids.Find<LandVehicle>(_localVehicle);
        if (lv == null)
        {
            StopLocal("vehicle gone");
            return;
        }

        // Escape lets go, but not while typing and not in the frame the push started.
        var typing = GameInput.IsTyping;
        // Started in frame 100, Escape counts from frame 102, so the key press that may have ended
        // a menu does not release at once.
        if (!typing && Time.frameCount > _localSince + 1
            && GameInput.GetButtonDown(GameInput.ButtonCode.Escape))
        {
            Request(_localVehicle, false);
            return;
        }

        // Typing sends (0, 0), so the chair stops instead of following keys meant for chat.
        var axis = typing ? Vector2.zero : GameInput.MotionAxis;
        // Swapped on purpose: x holds forward from the stick's y, y holds steer from the stick's
        // x.
        var snapped = new Vector2(Quant(axis.y), Quant(axis.x));
        // Only changes go out; with three levels per axis there are at most nine states.
        if (snapped != _sentInput)
        {
            _sentInput = snapped;
            RollinNet.ToHost("req.pushin", new[] { _localVehicle.ToString(CultureInfo.InvariantCulture),
                ((int)snapped.x).ToString(CultureInfo.InvariantCulture), ((int)snapped.y).ToString(CultureInfo.InvariantCulture) });
        }
    }

    private static float Quant(float v)
    {
        // Dead zone of 0.3 either way, e.g. 0.5 gives 1, -0.2 gives 0, -0.31 gives -1.
        return v > 0.3f ? 1f : v < -0.3f ? -1f : 0f;
    }

    // Keeps the pusher standing where the chair's push profile says, and turns the view
    // with the chair by the change in its yaw, so the mouse still works on top of it.
    internal static void LateTick()
    {
        if (_localVehicle < 0) return;

        var lv = Ids.Find<LandVehicle>(_localVehicle);
        var me = Player.Local;
        if (lv == null || me == null || !PlayerSingleton<PlayerMovement>.InstanceExists) return;

        var model = lv.transform.Find(WheelchairType.FrameName) ?? lv.transform;

        var push = ChassisApi.For(lv)?.Push;
        if (push == null) return;

        var ctrl = PlayerSingleton<PlayerMovement>.Instance.Controller;
        // The push profile's x and z are read in the model's space, so the stand point follows the
        // chair's turns and tips.
        var stand = model.TransformPoint(new Vector3(push.Stand.x, 0, push.Stand.z));
        // The height is taken from the model's origin, not from the tipped local point.
        stand.y = model.position.y;
        // The player's origin sits half the controller's height above the stand point, e.g. 0.9
        // for a height of 1.8, and 0.9 when there is no controller.
        var feet = stand + Vector3.up * (ctrl != null ? ctrl.height * 0.5f : 0.9f);

        // A CharacterController left enabled can overwrite a position set on its transform, so it
        // is off for the move.
        if (ctrl != null) ctrl.enabled = false;
        me.transform.position = feet;
        if (ctrl != null) ctrl.enabled = true;

        var chairYaw = model.eulerAngles.y;
        if (float.IsNaN(_lastChairYaw))
        {
            // First frame of this push: anchor the view to the chair's heading.
            me.transform.rotation = Quaternion.Euler(0, chairYaw, 0);
            Core.Log.Msg("[Push] view turned to the chair's heading " + chairYaw.ToString("F0") + ".");
        }
        else
        {
            // DeltaAngle wraps, so going from 350 to 10 is a turn of +20, not -340.
            var turn = Mathf.DeltaAngle(_lastChairYaw, chairYaw);
            // Only the chair's turn is added, so the yaw the mouse gave is kept.
            me.transform.rotation = Quaternion.Euler(0, me.transform.eulerAngles.y + turn, 0);
        }
        _lastChairYaw = chairYaw;
    }

    // Sends every current pusher to everyone again, for clients that joined later.
    internal static void HostReplay()
    {
        // Resending also reaches clients that already know a holder; OnPush releases and sets it
        // again for them. The host's own OnPush does the same to _pushers, so a snapshot is walked.
        foreach (var pair in new List<KeyValuePair<int, int>>(_pushers))
            RollinNet.ToAll("push", new[] { pair.Key.ToString(CultureInfo.InvariantCulture),
                pair.Value.ToString(CultureInfo.InvariantCulture) });
        Core.Log.Msg("[Push] replayed " + _pushers.Count + " pusher(s).");
    }

    internal static string Describe()
    {
        var bits = new List<string>();
        foreach (var pair in _pushers)
            bits.Add("net " + pair.Key + " by " + pair.Value
                + (_input.TryGetValue(pair.Key, out var v) ? " in " + v : ""));
        return "push: " + (bits.Count == 0 ? "none" : string.Join(", ", bits))
            + (LocalPushing ? " (local pushes " + _localVehicle + ")" : "");
    }

    /*
     * Runs after the game computes the chair's throttle on the driver's machine: the
     * pusher's forward input is added to it, so the chair moves without the rider
     * driving.
     */
    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.UpdateThrottle))]
    private static class ThrottlePatch
    {
        private static void Postfix(LandVehicle __instance)
        {
            // This runs on every vehicle update; the empty-table check is the cheap way out first.
            if (_input.Count == 0 || !__instance.LocalPlayerIsDriver || !WheelchairType.Is(__instance)) return;
            if (!_input.TryGetValue(Ids.Of(__instance), out var input) || input.x == 0) return;
            // The rider's throttle and the push add up, so both together reach 2 or -2.
            __instance.currentThrottle = Mathf.Clamp(__instance.currentThrottle + input.x, -2f, 2f);
        }
    }

    // The pusher's steer turns the chair unless the rider steers with their own stick.
    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.UpdateSteerAngle))]
    private static class SteerPatch
    {
        // The game's own step has already eased the angle back toward the rider's stick, so the
        // pusher's ease starts from the angle before it, or the two cancel after one step.
        private static void Prefix(LandVehicle __instance, out float __state) => __state = __instance.CurrentSteerAngle;

        private static void Postfix(LandVehicle __instance, float __state)
        {
            if (_input.Count == 0 || !__instance.LocalPlayerIsDriver || !WheelchairType.Is(__instance)) return;
            if (!_input.TryGetValue(Ids.Of(__instance), out var input) || input.y == 0) return;
            // Any steer from the rider's own stick wins over the pusher.
            if (Mathf.Abs(GameInput.MotionAxis.x) > 0.001f) return;
            // Eases towards full lock on the pusher's side at steerRate per second, e.g. steer -1
            // aims at -ActualMaxSteeringAngle.
            __instance.CurrentSteerAngle = Mathf.MoveTowards(__state,
                input.y * __instance.ActualMaxSteeringAngle, __instance.steerRate * Time.deltaTime);
        }
    }

    /*
     * While the local player pushes a chair, the chair's own interaction is disabled, so
     * its prompt does not compete with the push.
     */
    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.Hovered))]
    private static class HoverPatch
    {
        private static void Postfix(LandVehicle __instance)
        {
            if (_localVehicle >= 0 && Ids.Of(__instance) == _localVehicle)
            {
                var intObj = __instance.intObj;
                if (intObj != null)
                    intObj.SetInteractableState(InteractableObject.EInteractableState.Disabled);
            }
        }
    }
}
