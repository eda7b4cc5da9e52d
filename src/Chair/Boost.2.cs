using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Chassis.Api;
using HarmonyLib;
using MelonLoader;
using Rollin.Compat;
using Rollin.Net;
using Rollin.Tuning;
using UnityEngine;

namespace Rollin.Chair
{
    internal static class Boost
    {
        internal const string BoosterPart = "rollin_jerrycan";
        private const float PushCooldown = 1f, PushStamina = 12.5f, PushDelay = 0.35f,

            PushDuration = 0.4f, FactorRate = 4f, RechargeDelay = 2f;

        /// <summary>
        /// These stay null until Init runs; until then each property falls back to its default
        /// value.
        /// </summary>
        private static MelonPreferences_Entry<float> _normal, _sprint, _nitro, _nitroSeconds,

                                                     _rechargeSeconds;

        private static MelonPreferences_Entry<KeyCode> _nitroKey;

        private static int _chair = -1;
        /// <summary>
        /// Starting at PushCooldown (1 s) lets the first push happen at once.
        /// </summary>
        private static float _factor = 1f, _sinceLastPush = 1f, _pushDrainLeft;
        private static bool _sprinting, _nitroOn;
        /// <summary>
        /// Starting at RechargeDelay lets the tank refill without the 2 s wait.
        /// </summary>
        private static float _sinceNitro = RechargeDelay;
        private static int _shownTank = -1;
        private static readonly Dictionary<int, float> _tank = new();

        /// <summary>
        /// These are Time.time deadlines. Until then, sprint or nitro act as if held and skip the
        /// forward-input requirement.
        /// </summary>
        internal static float ForceSprintUntil = -1f, ForceNitroUntil = -1f;


        internal static float NormalFactor => Clamp(_normal?.Value ?? 1.2f);

        internal static float SprintFactor => Clamp(_sprint?.Value ?? 1.7f);

        internal static float NitroFactor => Clamp(_nitro?.Value ?? 2.2f);

        internal static KeyCode NitroKey => _nitroKey?.Value ?? KeyCode.LeftAlt;

        /// <summary>
        /// The 0.5 s floor keeps the per-frame drain and refill steps finite.
        /// </summary>
        private static float NitroSeconds => Mathf.Max(.5f, _nitroSeconds?.Value ?? 10f);

        private static float RechargeSeconds => Mathf.Max(.5f, _rechargeSeconds?.Value ?? 30f);

        /// <summary>
        /// The 0.1 floor keeps the torque patch from dividing speed by zero.
        /// </summary>
        private static float Clamp(float f) => Mathf.Clamp(f, .1f, 10f);


        internal static void Init()
        {
            MelonPreferences_Category cat = MelonPreferences.CreateCategory("Rollin", "Rollin");
            _normal = cat.CreateEntry("SpeedNormal", 1.2f, "Normal speed",
                                      "Speed of the chair without sprint or nitro. 1 is the speed of Rollin 1.0.");
            _sprint = cat.CreateEntry("SpeedSprint", 1.7f, "Sprint speed",
                                      "Speed while you hold the sprint key. It costs stamina like the skateboard push.");
            _nitro = cat.CreateEntry("SpeedNitro", 2.2f, "Nitro speed",
                                     "Speed while you hold the nitro key. Needs the Jerry Can Rocket booster.");
            _nitroKey = cat.CreateEntry("NitroKey", KeyCode.LeftAlt, "Nitro key",
                                        "Hold it while you drive a wheelchair with the Jerry Can Rocket.");
            _nitroSeconds = cat.CreateEntry("NitroSeconds", 10f, "Nitro duration",
                                            "Seconds a full nitro tank lasts.");
            _rechargeSeconds = cat.CreateEntry("NitroRechargeSeconds", 30f, "Nitro recharge",
                                               "Seconds an empty nitro tank needs to fill up again.");

            Core.Log.Msg($"[Boost] speeds normal x{F(NormalFactor)}, sprint x{F(SprintFactor)}, nitro x{F(NitroFactor)}; nitro key {NitroKey}, {F(NitroSeconds)} s per tank, {F(RechargeSeconds)} s to refill.");
            ChassisApi.AddKeyHint("rollin.nitro", "Nitro", c =>

                                      c.Driver && WheelchairType.Is(c.Vehicle) && HasBooster(c.Vehicle), () => NitroKey);
        }


        internal static void Reset()
        {
            // Tell the host nitro is off before the chair id is cleared, or remote players keep
            // seeing it burn.
            if (_nitroOn && _chair >= 0) SendNitro(_chair, false);
            _chair = -1;
            _factor = 1f;
            _sprinting = _nitroOn = false;
            _sinceLastPush = 1f;
            _pushDrainLeft = 0f;
            _sinceNitro = RechargeDelay;
            _shownTank = -1;
            _tank.Clear();
            ForceSprintUntil = ForceNitroUntil = -1f;
        }


        internal static bool HasBooster(LandVehicle lv) =>

            lv != null &&
            string.Equals(ChassisApi.InstalledPart(lv, "booster"), BoosterPart,
                          StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the chair currently tracked gets the factor; any other vehicle runs at stock speed.
        /// </summary>
        private static float FactorFor(LandVehicle lv) =>

            _chair >= 0 && Ids.Of(lv) == _chair ? _factor : 1f;


        internal static void Tick()
        {
            LandVehicle chair = Menu.LocalChair();
            int id = chair ? Ids.Of(chair) : -1;

            // On a chair change, switch off nitro for the old chair and restart sprint state, so
            // nothing carries over.
            if (id != _chair)
            {
                if (_nitroOn && _chair >= 0) SendNitro(_chair, false);
                _nitroOn = _sprinting = false;
                _pushDrainLeft = 0f;
                _factor = chair ? NormalFactor : 1f;
                if (chair)
                    Core.Log.Msg($"[Boost] driving net {id}: normal x{F(NormalFactor)}, sprint x{F(SprintFactor)}, nitro x{F(NitroFactor)}" +
                            (HasBooster(chair) ? $", tank {Pct(Tank(id))}" : ", no booster - no nitro") + ".");
                else if (_chair >= 0)
                    Core.Log.Msg($"[Boost] no longer driving net {_chair}.");
                _chair = id;
                _shownTank = -1;
            }

            if (!chair) return;

            float dt = Time.deltaTime;
            bool input = !GameInput.IsTyping && !Menu.IsOpen;
            bool forward = input && GameInput.VehicleDriveAxis > .01f;
            Sprint(chair, dt, input, forward);
            Nitro(chair, id, dt, input, forward);

            // Sprint never goes below the normal speed, even if it is configured lower.
            float want = _nitroOn ? NitroFactor : _sprinting ? Mathf.Max(SprintFactor, NormalFactor)
                                                             : NormalFactor;
            // The factor eases at 4 per second, so going from 1.2 to 2.2 takes 0.25 s.
            _factor = Mathf.MoveTowards(_factor, want, dt * FactorRate);
        }

        private static void Sprint(LandVehicle lv, float dt, bool input, bool forward)
        {
            PlayerMovement mover = PlayerSingleton<PlayerMovement>.Instance;
            if (!mover)
            {
                if (_sprinting) Core.Log.Warning("[Boost] no PlayerMovement - the sprint stops.");
                _sprinting = false;
                return;
            }

            _sinceLastPush += dt;
            if (_pushDrainLeft > 0f && _sinceLastPush >= PushDelay)
            {
                // The 12.5 stamina is paid over 0.4 s (31.25 per second), starting 0.35 s after
                // the push. Min stops the last frame from overpaying.
                float spend = Mathf.Min(_pushDrainLeft, PushStamina * dt / PushDuration);
                mover.ChangeStamina(-spend, true);
                _pushDrainLeft -= spend;
            }

            // A forced deadline overrides both the key and the forward input, but not being tased.
            bool want = (input && GameInput.GetButton(GameInput.ButtonCode.Sprint) ||
                         Time.time < ForceSprintUntil) &&
                        (forward || Time.time < ForceSprintUntil) &&
                        !Player.Local.IsTased;

            // A new push needs the 1 s cooldown, the previous drain fully paid, and at least 12.5
            // stamina left.
            if (want && _sinceLastPush >= PushCooldown && _pushDrainLeft <= 0f)
            {
                if (mover.CurrentStaminaReserve >= PushStamina)
                {
                    _sinceLastPush = 0f;
                    _pushDrainLeft = PushStamina;
                }
                else if (_sprinting)
                    Core.Log.Msg($"[Boost] out of stamina ({F(mover.CurrentStaminaReserve)}) - the sprint ends.");
            }

            // 1.05 s is slightly longer than the 1 s cooldown, so held sprint does not flicker off
            // between pushes.
            bool sprinting = want && _sinceLastPush < 1.05f;
            if (sprinting != _sprinting)
            {
                _sprinting = sprinting;
                Core.Log.Msg($"[Boost] net {_chair} sprint {(sprinting ? "on" : "off")}, stamina {F(mover.CurrentStaminaReserve)}.");
            }
        }

        private static void Nitro(LandVehicle lv, int id, float dt, bool input, bool forward)
        {
            float tank = Tank(id);
            bool equipped = HasBooster(lv);
            bool want = input && UnityEngine.Input.GetKey(NitroKey) || Time.time < ForceNitroUntil;
            bool on = equipped && want && (forward || Time.time < ForceNitroUntil) && tank > 0f;

            if (on)
            {
                // A full tank lasts NitroSeconds. Refill only starts after 2 s without nitro, and
                // then takes RechargeSeconds from empty.
                tank = Mathf.Max(0f, tank - dt / NitroSeconds);
                _sinceNitro = 0f;
            }
            else
            {
                _sinceNitro += dt;
                if (_sinceNitro >= RechargeDelay && tank < 1f)
                    tank = Mathf.Min(1f, tank + dt / RechargeSeconds);
            }
            _tank[id] = tank;

            if (on != _nitroOn)
            {
                _nitroOn = on;
                SendNitro(id, on);
                Core.Log.Msg($"[Boost] net {id} nitro {(on ? "on" : "off")}, tank {Pct(tank)}" +
                        (!on && tank <= 0f ? " (empty)" : "") + ".");
            }

            // The hint is re-registered only when the tenth changes. For example, 0.64 gives 6 and
            // shows "Nitro 60%". Without a booster the value is -1.
            int rounded = equipped ? Mathf.RoundToInt(tank * 10f) : -1;
            if (rounded != _shownTank)
            {
                _shownTank = rounded;
                if (equipped)
                    ChassisApi.AddKeyHint("rollin.nitro", $"Nitro {rounded * 10}%",
                                          c => c.Driver && WheelchairType.Is(c.Vehicle) &&
                                               HasBooster(c.Vehicle),
                                          () => NitroKey);
            }
        }

        /// <summary>
        /// A chair with no entry yet starts with a full tank.
        /// </summary>
        private static float Tank(int id) => _tank.TryGetValue(id, out float t) ? t : 1f;


        private static void SendNitro(int id, bool on)
        {
            RollinNet.ToHost("req.nitro", id.ToString(CultureInfo.InvariantCulture),
                             on ? "1" : "0");
        }

        /// <summary>
        /// The host relays only for vehicles it also knows as wheelchairs.
        /// </summary>
        internal static void HostNitro(int vehicle, bool on)
        {
            LandVehicle lv = Ids.Find<LandVehicle>(vehicle);
            if (lv == null || !WheelchairType.Is(lv))
            {
                Core.Log.Warning($"[Boost] nitro for net {vehicle}, which is no wheelchair here - dropped.");
                return;
            }
            RollinNet.ToAll("nitro", vehicle.ToString(CultureInfo.InvariantCulture),
                            on ? "1" : "0");
        }


        internal static string Describe()
        {
            PlayerMovement mover = PlayerSingleton<PlayerMovement>.Instance;
            string now = _chair < 0
                             ? "not driving a wheelchair"
                             : $"net {_chair} x{F(_factor)}" + (_sprinting ? ", sprinting" : "") +
                               (_nitroOn ? ", nitro" : "") +
                               $", tank {Pct(Tank(_chair))}, stamina {(mover ? F(mover.CurrentStaminaReserve) : "?")}";
            return $"boost: {now}; speeds x{F(NormalFactor)}/{F(SprintFactor)}/{F(NitroFactor)}, nitro key {NitroKey}";
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Pct(float t) => Mathf.RoundToInt(t * 100f) + "%";


        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.ApplyThrottle))]
        private static class ThrottlePatch
        {
            private static bool _failed;

            private static void Postfix(LandVehicle __instance)
            {
                // Only the local driver's wheelchair is scaled; other players' chairs keep stock
                // torque.
                if (_failed || !__instance.LocalPlayerIsDriver || !WheelchairType.Is(__instance))
                    return;
                try
                {
                    float factor = Boost.FactorFor(__instance);

                    float throttle = __instance.currentThrottle;
                    if (throttle == 0f || __instance.HandbrakeApplied) return;
                    float v = __instance.Speed_Kmh;
                    // When speed is at least 4 km/h against the throttle, the input is braking, so
                    // the stock torque stays.
                    bool braking = Mathf.Abs(v) >= 4f && Mathf.Sign(v) != Mathf.Sign(throttle);
                    if (braking) return;

                    // Reverse never gets sprint or nitro speed.
                    if (throttle < 0f) factor = Mathf.Min(factor, NormalFactor);
                    if (Mathf.Abs(factor - 1f) < .001f) return;

                    // The torque curve is read at speed divided by factor. For example, 22 km/h at
                    // x2.2 reads the curve at 10, so the chair keeps pulling past its stock top
                    // speed.
                    float rpm = Mathf.Abs(v) / factor;
                    if (v < -.1f && throttle < 0f) rpm /= __instance.reverseMultiplier;

                    float torque = throttle * factor * __instance.motorTorque.Evaluate(rpm) *
                                   __instance.diffGearing / 2f;
                    foreach (var wheel in __instance.driveWheels)
                        if (wheel) wheel.motorTorque = torque;
                }
                catch (Exception ex)
                {
                    // After one failure the patch stays off; nothing shown here resets the flag.
                    _failed = true;
                    Core.Log.Error("[Boost] scaling the drive torque failed - the chair keeps its stock speed from now on: " + ex);
                }
            }
        }
    }
}
