/*
 * Scales the drive torque of the wheelchair the local player drives by a speed factor that Tick
 * recomputes every frame. Tick detects a change of chair, runs Sprint and then Nitro, and eases
 * the shared factor toward the normal, sprint or nitro target. The Harmony postfix on
 * ApplyThrottle reads that factor through FactorFor. Sprint spends stamina in timed pushes, and
 * Nitro keeps a per-vehicle tank fraction and shows it in a key hint. Nitro changes go to the
 * host, which checks the vehicle and relays them to all clients. Until Init runs, every setting
 * reads as its built-in default, and Reset clears all per-session state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;
using Chassis.Api;
using WelteNia.Localization;
using Rollin.Net;
using Rollin.Tuning;

namespace Rollin.Chair;

/// <summary>
/// Driving speed: normal (W), sprint (hold Sprint - eats stamina like the skateboard push), and nitro
/// (hold the nitro key - needs the Jerry Can Rocket booster part and drains its tank, which refills
/// over time).
///
/// The speed goes into the drive torque LandVehicle.ApplyThrottle hands the drive wheels, not into the
/// rigidbody. The boost needs the stick pushed forward; no drive input counts while typing or while the
/// menu is open.
///
/// All values live in the Rollin preference category (speed factors, nitro key, tank and refill seconds).
/// Other mods may force a sprint or a nitro until a given time (ForceSprintUntil, ForceNitroUntil).
/// </summary>
internal static class Boost {
    /// <summary>
    /// Part id compared, ignoring case, with the part installed in the chair's "booster" slot.
    /// </summary>
    internal const string BoosterPart = "rollin_jerrycan";
    /// <summary>
    /// Push timing: a push may start once a second, and its 12.5 stamina drains after a 0.35 s
    /// delay over 0.4 s, so each push finishes draining 0.75 s after it starts.
    /// </summary>
    private const float PushCooldown = 1f;
    private const float PushStamina = 12.5f;
    private const float PushDelay = 0.35f;
    private const float PushDuration = 0.4f;
    /// <summary>
    /// Factor units per second; going from 1.2 to 2.2 takes 0.25 s.
    /// </summary>
    private const float FactorRate = 4f;
    /// <summary>
    /// Seconds without nitro before the tank starts refilling.
    /// </summary>
    private const float RechargeDelay = 2f;

    private static MelonPreferences_Entry<float>? _normal, _sprint, _nitro;
    private static MelonPreferences_Entry<float>? _nitroSeconds, _rechargeSeconds;
    private static MelonPreferences_Entry<KeyCode>? _nitroKey;

    /// <summary>
    /// Stamina of the current push that is still to be drained.
    /// </summary>
    private static float _pushDrainLeft;
    private static bool _sprinting;
    private static bool _nitroOn;
    /// <summary>
    /// Network id of the chair being driven, or -1 when none.
    /// </summary>
    private static int _chair = -1;
    /// <summary>
    /// Current eased speed factor; 1 means stock torque.
    /// </summary>
    private static float _factor = 1f;
    /// <summary>
    /// Starts at the cooldown so the first push can fire at once.
    /// </summary>
    private static float _sinceLastPush = PushCooldown;
    /// <summary>
    /// Starts at RechargeDelay so an unused tank refills straight away.
    /// </summary>
    private static float _sinceNitro = RechargeDelay;
    /// <summary>
    /// Last tank step shown in the hint, in tenths; -1 forces the next hint update.
    /// </summary>
    private static int _shownTank = -1;
    /// <summary>
    /// Tank fill per vehicle id, from 0 (empty) to 1 (full); ids not yet seen read as full.
    /// </summary>
    private static readonly Dictionary<int, float> _tank = new();
    /// <summary>
    /// Time.time until which sprint or nitro stays on regardless of keys and stick; -1 means off.
    /// </summary>
    internal static float ForceSprintUntil = -1f;
    internal static float ForceNitroUntil = -1f;

    /// <summary>
    /// Each factor falls back to its default before Init and is kept between 0.1 and 10.
    /// </summary>
    internal static float NormalFactor => Clamp(_normal?.Value ?? 1.2f);
    internal static float SprintFactor => Clamp(_sprint?.Value ?? 1.7f);
    internal static float NitroFactor => Clamp(_nitro?.Value ?? 2.2f);
    internal static KeyCode NitroKey => _nitroKey?.Value ?? KeyCode.LeftControl;
    /// <summary>
    /// Durations are at least half a second, so the per-frame drain and refill steps never divide
    /// by zero or a near-zero value.
    /// </summary>
    private static float NitroSeconds => Mathf.Max(0.5f, _nitroSeconds?.Value ?? 10f);
    private static float RechargeSeconds => Mathf.Max(0.5f, _rechargeSeconds?.Value ?? 30f);
    private static float Clamp(float f) => Mathf.Clamp(f, 0.1f, 10f);

    internal static void Init() {
        MelonPreferences_Category category = MelonPreferences.CreateCategory("Rollin", "Rollin");
        _normal = category.CreateEntry("SpeedNormal", 1.2f, L10n.T("Normal speed"), L10n.T("Speed of the chair without sprint or nitro. 1 is the speed of Rollin 1.0."));
        _sprint = category.CreateEntry("SpeedSprint", 1.7f, L10n.T("Sprint speed"), L10n.T("Speed while you hold the sprint key. It costs stamina like the skateboard push."));
        _nitro = category.CreateEntry("SpeedNitro", 2.2f, L10n.T("Nitro speed"), L10n.T("Speed while you hold the nitro key. Needs the Jerry Can Rocket booster."));
        _nitroKey = category.CreateEntry("NitroKey", KeyCode.LeftControl, L10n.T("Nitro key"), L10n.T("Hold it while you drive a wheelchair with the Jerry Can Rocket."));
        _nitroSeconds = category.CreateEntry("NitroSeconds", 10f, L10n.T("Nitro duration"), L10n.T("Seconds a full nitro tank lasts."));
        _rechargeSeconds = category.CreateEntry("NitroRechargeSeconds", 30f, L10n.T("Nitro recharge"), L10n.T("Seconds an empty nitro tank needs to fill up again."));
        Core.Log.Msg($"[Boost] speeds normal x{F(NormalFactor)}, sprint x{F(SprintFactor)}, nitro x{F(NitroFactor)}; nitro key {NitroKey}, {F(NitroSeconds)} s per tank, {F(RechargeSeconds)} s to refill.");
        // The hint shows only to the driver of a wheelchair with the booster fitted; the key is
        // passed as a function, so it is read from the setting each time the hint asks for it.
        ChassisApi.AddKeyHint("rollin.nitro", L10n.N("Nitro"), c => c.Driver && WheelchairType.Is(c.Vehicle) && HasBooster(c.Vehicle), () => NitroKey);
    }

    internal static void Reset() {
        // Turns off a running nitro through the host before the chair id is forgotten.
        if (_nitroOn && _chair >= 0) SendNitro(_chair, false);
        _chair = -1; _factor = 1f;
        _sprinting = _nitroOn = false; _sinceLastPush = PushCooldown; _pushDrainLeft = 0f; _sinceNitro = RechargeDelay;
        _shownTank = -1; _tank.Clear(); ForceSprintUntil = ForceNitroUntil = -1f;
    }

    internal static bool HasBooster(LandVehicle lv)
        => lv != null && string.Equals(ChassisApi.InstalledPart(lv, "booster"), BoosterPart, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the chair the local player drives right now gets the eased factor; every other vehicle
    /// gets 1, which the postfix leaves unchanged.
    /// </summary>
    private static float FactorFor(LandVehicle lv)
        => _chair >= 0 && Ids.Of(lv) == _chair ? _factor : 1f;

    internal static void Tick() {
        LandVehicle? lv = Menu.LocalChair();
        int id = lv != null ? Ids.Of(lv) : -1;
        // A change of chair, including getting in or out, ends nitro on the old one and restarts
        // sprint and the factor at the normal speed, so no boost carries over.
        if (id != _chair) {
            if (_nitroOn && _chair >= 0) SendNitro(_chair, false);
            _nitroOn = _sprinting = false; _pushDrainLeft = 0f;
            _factor = lv != null ? NormalFactor : 1f;
            if (lv != null)
                Core.Log.Msg($"[Boost] driving net {id}: normal x{F(NormalFactor)}, sprint x{F(SprintFactor)}, nitro x{F(NitroFactor)}{(HasBooster(lv) ? $", tank {Pct(Tank(id))}" : ", no booster - no nitro")}.");
            else if (_chair >= 0)
                Core.Log.Msg($"[Boost] no longer driving net {_chair}.");
            // Forces the tank hint to refresh for the new chair.
            _chair = id; _shownTank = -1;
        }
        if (lv == null) return;
        float dt = Time.deltaTime;
        // No drive input while typing or in the menu; the boost needs the stick pushed forward.
        bool input = !GameInput.IsTyping && !Menu.IsOpen;
        // The small threshold ignores drive axis values at or just above zero.
        bool forward = input && GameInput.VehicleDriveAxis > 0.01f;
        Sprint(lv, dt, input, forward);
        Nitro(lv, id, dt, input, forward);

        // Nitro wins over sprint, and sprint never picks a factor below normal; for example,
        // normal 1.5 and sprint 1.2 give 1.5.
        float target = _nitroOn ? NitroFactor : _sprinting ? Mathf.Max(SprintFactor, NormalFactor) : NormalFactor;
        // Eases instead of jumping; with dt 0.02 the factor moves by at most 0.08 per frame.
        _factor = Mathf.MoveTowards(_factor, target, dt * FactorRate);
    }

    /// <summary>Stamina push (one per cooldown while the sprint key is held) and the sprint state.</summary>
    private static void Sprint(LandVehicle lv, float dt, bool input, bool forward) {
        PlayerMovement? mover = PlayerSingleton<PlayerMovement>.Instance;
        if (mover == null) {
            if (_sprinting) Core.Log.Warning("[Boost] no PlayerMovement - the sprint stops.");
            _sprinting = false;
            return;
        }
        _sinceLastPush += dt;
        // After a short delay the push's stamina drains over PushDuration, like the skateboard push.
        if (_pushDrainLeft > 0f && _sinceLastPush >= PushDelay) {
            // Per frame at most 12.5 × dt / 0.4 is taken (0.625 at dt 0.02) and never more than
            // what is left, so a push drains exactly PushStamina.
            float drain = Mathf.Min(_pushDrainLeft, PushStamina * dt / PushDuration);
            mover.ChangeStamina(-drain, true);
            _pushDrainLeft -= drain;
        }
        // A forced sprint needs neither the key nor the stick; otherwise both the sprint button
        // and forward input are needed, and a tased player never sprints.
        bool want = ((input && GameInput.GetButton(GameInput.ButtonCode.Sprint)) || Time.time < ForceSprintUntil) && (forward || Time.time < ForceSprintUntil) && !Player.Local.IsTased;
        // A new push waits until the cooldown has passed and the last push has fully drained.
        if (want && _sinceLastPush >= PushCooldown && _pushDrainLeft <= 0f) {
            // Without enough reserve for a whole push none starts, so the sprint lapses once the
            // current push window closes.
            if (mover.CurrentStaminaReserve >= PushStamina) {
                _sinceLastPush = 0f; _pushDrainLeft = PushStamina;
            } else if (_sprinting)
                Core.Log.Msg($"[Boost] out of stamina ({F(mover.CurrentStaminaReserve)}) - the sprint ends.");
        }
        // Sprint counts as on for the push window plus 0.05 s of slack, so holding the key keeps
        // it on across the next push at 1 s; without a fresh push it ends at 1.05 s.
        bool on = want && _sinceLastPush < PushCooldown + 0.05f;
        if (on != _sprinting) {
            _sprinting = on;
            Core.Log.Msg($"[Boost] net {_chair} sprint {(on ? "on" : "off")}, stamina {F(mover.CurrentStaminaReserve)}.");
        }
    }

    /// <summary>Nitro drains its own tank; after a short rest the tank refills over time.</summary>
    private static void Nitro(LandVehicle lv, int id, float dt, bool input, bool forward) {
        float tank = Tank(id);
        bool hasBooster = HasBooster(lv);
        bool pressed = (input && Input.GetKey(NitroKey)) || Time.time < ForceNitroUntil;
        // Nitro needs the booster, the key or a forced nitro, forward input unless forced, and
        // fuel left.
        bool want = hasBooster && pressed && (forward || Time.time < ForceNitroUntil) && tank > 0f;
        if (want) {
            // A full tank lasts NitroSeconds of holding; 10 s drains 0.1 per second.
            tank = Mathf.Max(0f, tank - dt / NitroSeconds);
            _sinceNitro = 0f;
        } else {
            _sinceNitro += dt;
            // Refills only after RechargeDelay seconds without nitro; from empty, a full refill
            // then takes RechargeSeconds, for example 30 s.
            if (_sinceNitro >= RechargeDelay && tank < 1f)
                tank = Mathf.Min(1f, tank + dt / RechargeSeconds);
        }
        // Stored per vehicle id, so each chair keeps its own fill across switches.
        _tank[id] = tank;
        if (want != _nitroOn) {
            _nitroOn = want;
            // Only changes are sent, not every frame.
            SendNitro(id, want);
            Core.Log.Msg($"[Boost] net {id} nitro {(want ? "on" : "off")}, tank {Pct(tank)}{(!want && tank <= 0f ? " (empty)" : "")}.");
        }
        // Tank fill in tenths: 0.46 rounds to 5 and shows 50%; without the booster the step is -1.
        int step = hasBooster ? Mathf.RoundToInt(tank * 10f) : -1;
        if (step != _shownTank) {
            _shownTank = step;
            if (hasBooster) {
                // Registers the same hint id again, now with the percentage in its label.
                ChassisApi.AddKeyHint("rollin.nitro", L10n.T("Nitro {0}%", step * 10), c => c.Driver && WheelchairType.Is(c.Vehicle) && HasBooster(c.Vehicle), () => NitroKey);
            }
        }
    }

    private static float Tank(int id) => _tank.TryGetValue(id, out float t) ? t : 1f;

    /// <summary>Asks the host to turn the driver's nitro on or off; the host relays it to every client.</summary>
    private static void SendNitro(int id, bool on) {
        // Both values are sent as invariant-culture strings, with "1" meaning on.
        RollinNet.ToHost("req.nitro", id.ToString(CultureInfo.InvariantCulture), on ? "1" : "0");
    }

    internal static void HostNitro(int vehicle, bool on) {
        // Runs on the host: drops requests for ids that are unknown or are not wheelchairs here,
        // and otherwise broadcasts the change to every client.
        LandVehicle? lv = Ids.Find<LandVehicle>(vehicle);
        if (lv == null || !WheelchairType.Is(lv)) {
            Core.Log.Warning($"[Boost] nitro for net {vehicle}, which is no wheelchair here - dropped.");
            return;
        }
        RollinNet.ToAll("nitro", vehicle.ToString(CultureInfo.InvariantCulture), on ? "1" : "0");
    }

    /// <summary>
    /// Builds a one-line status of the current chair, factor, sprint, nitro, tank and stamina, plus
    /// the configured speeds.
    /// </summary>
    internal static string Describe() {
        PlayerMovement? mover = PlayerSingleton<PlayerMovement>.Instance;
        string s = _chair < 0 ? "not driving a wheelchair" : $"net {_chair} x{F(_factor)}{(_sprinting ? ", sprinting" : "")}{(_nitroOn ? ", nitro" : "")}, tank {Pct(Tank(_chair))}, stamina {(mover != null ? F(mover.CurrentStaminaReserve) : "?")}";
        return $"boost: {s}; speeds x{F(NormalFactor)}/{F(SprintFactor)}/{F(NitroFactor)}, nitro key {NitroKey}";
    }

    /// <summary>
    /// The invariant culture keeps decimal points in log lines whatever the player's locale, with
    /// at most two decimals.
    /// </summary>
    private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Tank fraction as a whole percentage.
    /// </summary>
    private static string Pct(float t) => $"{Mathf.RoundToInt(t * 100f)}%";

    // --- the speed itself ---

    /// <summary>
    /// Just after LandVehicle.ApplyThrottle sets the drive torque, scale that torque by the chair's
    /// boosted factor, reading the torque curve at the speed the chair would have unboosted.
    /// </summary>
    [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.ApplyThrottle))]
    private static class ThrottlePatch {
        /// <summary>
        /// Set by the first exception; from then on the postfix does nothing.
        /// </summary>
        private static bool _failed;

        private static void Postfix(LandVehicle __instance) {
            // Only the local driver's wheelchair is touched.
            if (_failed || !__instance.LocalPlayerIsDriver || !WheelchairType.Is(__instance))
                return;
            try {
                float boost = Boost.FactorFor(__instance);
                float throttle = __instance.currentThrottle;
                // No throttle or a pulled handbrake leaves the stock torque.
                if (throttle == 0f || __instance.HandbrakeApplied) return;
                float kmh = __instance.Speed_Kmh;
                // A chair moving against the throttle keeps the stock torque.
                if (!(Mathf.Abs(kmh) < 4f) && Mathf.Sign(kmh) != Mathf.Sign(throttle)) return;
                // Reversing never goes above the normal speed.
                if (throttle < 0f)
                    boost = Mathf.Min(boost, Boost.NormalFactor);
                // A factor of 1 would reproduce the stock torque, so nothing is written.
                if (Mathf.Abs(boost - 1f) < 1e-3f) return;
                // The torque curve is read at the speed the chair would have at factor 1; 20 km/h
                // with factor 2 reads the curve at 10 km/h.
                float speed = Mathf.Abs(kmh) / boost;
                // When reversing, the speed is also divided by reverseMultiplier before the curve
                // is read.
                if (kmh < -0.1f && throttle < 0f)
                    speed /= __instance.reverseMultiplier;
                // Torque is throttle × factor × curve value × diffGearing, halved; the same value
                // goes to every drive wheel.
                float newTorque = throttle * boost * __instance.motorTorque.Evaluate(speed) * __instance.diffGearing / 2f;
                foreach (WheelCollider wheel in __instance.driveWheels) {
                    // Null entries in the wheel list are skipped.
                    if (wheel != null)
                        wheel.motorTorque = newTorque;
                }
            }
            catch (Exception e) {
                // One failure turns the patch off for good, so the error is logged once instead of
                // on every call.
                _failed = true;
                Core.Log.Error($"[Boost] scaling the drive torque failed - the chair keeps its stock speed from now on: {e}");
            }
        }
    }
}
