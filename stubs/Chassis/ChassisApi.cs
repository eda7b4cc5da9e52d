// Stand-in for the Chassis mod's API (Chassis.Api.ChassisApi): the mod is not available here, so this
// is a small working replacement written from the way Rollin uses it. It keeps profiles, parts, sounds,
// key hints and per-vehicle tuning, builds what the tuning shows, and poses pushers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace Chassis.Api
{
    public static class ChassisApi
    {
        internal static readonly MelonLogger.Instance Log = new MelonLogger.Instance("Chassis");

        private static readonly Dictionary<string, ChassisProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, TuningPart> Parts = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, AudioClip> _sounds = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Hint> _hints = new();
        // Per-vehicle state lives and dies with the vehicle object, never in a table that outlives it.
        private static readonly ConditionalWeakTable<LandVehicle, VehicleTune> _tunes = new();
        private static readonly ConditionalWeakTable<Player, Pose> _poses = new();

        /// <summary>Raised inside SetTuning, after the value is stored and its looks are built.</summary>
        public static event Action<LandVehicle, string> TuningChanged;

        // ---- profiles -------------------------------------------------------------------------

        /// <summary>Keeps the profile for its Code. A JSON file UserData/Chassis/&lt;code&gt;.json overrides it:
        /// then the file's profile is the one in use and the result is false.</summary>
        public static bool Register(ChassisProfile profile)
        {
            if (profile == null || string.IsNullOrEmpty(profile.Code))
                throw new ArgumentException("Chassis: a profile needs a Code.");
            var code = profile.Code;
            var file = ReadOverride(code);
            _profiles[code] = file ?? profile;
            return file == null;
        }

        private static ChassisProfile ReadOverride(string code)
        {
            var path = Path.Combine(MelonEnvironment.UserDataDirectory, "Chassis", code + ".json");
            if (!File.Exists(path)) return null;
            try
            {
                var file = JsonSerializer.Deserialize<ChassisProfile>(File.ReadAllText(path), Json);
                if (file == null) throw new JsonException("the file holds no profile");
                if (!string.Equals(file.Code, code, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(file.Code))
                        Log.Warning("'" + path + "' names code '" + file.Code + "' - it is used for '" + code + "', as its file name says.");
                    file.Code = code;
                }
                Log.Msg("profile '" + code + "' comes from " + path + ".");
                return file;
            }
            catch (Exception e)
            {
                Log.Error("'" + path + "' could not be read (" + e.Message + ") - the registered profile of '" + code + "' is used.");
                return null;
            }
        }

        private static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true, PropertyNameCaseInsensitive = true, AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip, Converters = { new Vector3Json() },
        };

        /// <summary>The profile in use for the vehicle's code, or null.</summary>
        public static ChassisProfile For(LandVehicle lv)
        {
            if (lv == null || lv.vehicleCode == null) return null;
            return _profiles.TryGetValue(lv.vehicleCode, out var p) ? p : null;
        }

        /// <summary>The vehicle's rig: its child named by the profile's Frame, else the vehicle itself.</summary>
        internal static Transform FrameOf(LandVehicle lv)
        {
            var name = For(lv)?.Frame;
            var frame = string.IsNullOrEmpty(name) ? null : lv.transform.Find(name);
            return frame != null ? frame : lv.transform;
        }

        // ---- pushers --------------------------------------------------------------------------

        private sealed class Pose { public Vector3 Position; public Quaternion Rotation; public Vector3 Placed; }

        /// <summary>Places the player at the push profile's Stand point behind the chair, facing the chair's
        /// heading; every call places them again. The only caller passes snap = true; placing is always at once.</summary>
        public static bool PoseAsPusher(Player player, LandVehicle lv, bool snap)
        {
            var push = For(lv)?.Push;
            var why = player == null ? "no player" : lv == null ? "no vehicle"
                : For(lv) == null ? "no profile for '" + lv.vehicleCode + "'" : push == null ? "the profile has no Push" : null;
            if (why != null)
            {
                Log.Warning("cannot pose a pusher: " + why + ".");
                return false;
            }
            var frame = FrameOf(lv);
            var t = player.transform;
            // The first pose remembers where the player stood, so ReleasePusher can put them back.
            if (!_poses.TryGetValue(player, out var pose))
                _poses.Add(player, pose = new Pose { Position = t.position, Rotation = t.rotation });
            t.position = frame.TransformPoint(push.Stand);
            t.rotation = Quaternion.Euler(0f, frame.eulerAngles.y, 0f);
            pose.Placed = t.position;
            return true;
        }

        /// <summary>Undoes the pose: a player still standing where the pose put them goes back to where they
        /// stood before; one who has moved since (e.g. walked with the chair) stays. Harmless when not posed.</summary>
        public static void ReleasePusher(Player player)
        {
            if (player is null || !_poses.TryGetValue(player, out var pose)) return;
            _poses.Remove(player);
            if (player == null) return;
            var t = player.transform;
            if ((t.position - pose.Placed).sqrMagnitude > 0.0001f) return;
            t.position = pose.Position;
            t.rotation = pose.Rotation;
        }

        // ---- key hints ------------------------------------------------------------------------

        private sealed class Hint
        {
            public string Id, Label;
            public Func<KeyHintContext, bool> When;
            public Func<KeyCode> Key;
        }

        /// <summary>Keeps a key hint by id; a second hint with the same id replaces the first in place.</summary>
        public static void AddKeyHint(string id, string label, Func<KeyHintContext, bool> when, Func<KeyCode> key)
        {
            if (string.IsNullOrEmpty(id) || key == null)
            {
                Log.Warning("key hint '" + id + "' ignored: it needs an id and a key.");
                return;
            }
            var hint = new Hint { Id = id, Label = label ?? "", When = when, Key = key };
            var at = _hints.FindIndex(h => h.Id == id);
            if (at >= 0) _hints[at] = hint; else _hints.Add(hint);
        }

        /// <summary>Stand-in only: the hints that apply to the local player now, as "label [Key]" lines, the key
        /// read fresh from each hint.</summary>
        public static List<string> ActiveHints()
        {
            var me = Player.Local;
            var net = me != null ? me.CurrentVehicle : null;
            var lv = net != null ? net.GetComponent<LandVehicle>() : null;
            var ctx = new KeyHintContext { Vehicle = lv != null ? lv : null, Driver = lv != null && lv.LocalPlayerIsDriver };
            var lines = new List<string>();
            foreach (var h in _hints)
            {
                try
                {
                    if (h.When == null || h.When(ctx)) lines.Add(h.Label + " [" + h.Key() + "]");
                }
                catch (Exception e) { Log.Error("key hint '" + h.Id + "' failed: " + e.Message); }
            }
            return lines;
        }

        // ---- parts and sounds -----------------------------------------------------------------

        /// <summary>Keeps the part by Id (a later part with the same Id replaces it).</summary>
        public static void RegisterTuningPart(TuningPart part)
        {
            if (part == null || string.IsNullOrEmpty(part.Id) || string.IsNullOrEmpty(part.Slot))
                throw new ArgumentException("Chassis: a tuning part needs an Id and a Slot.");
            Parts[part.Id] = part;
        }

        /// <summary>Keeps the clip by id (a later clip with the same id replaces it).</summary>
        public static void RegisterSound(string id, AudioClip clip)
        {
            if (string.IsNullOrEmpty(id) || clip == null)
                throw new ArgumentException("Chassis: a sound needs an id and a clip.");
            _sounds[id] = clip;
        }

        // ---- tuning ---------------------------------------------------------------------------

        internal static VehicleTune TuneOf(LandVehicle lv, bool create)
        {
            if (lv is null) return null;
            if (_tunes.TryGetValue(lv, out var tune) || !create) return tune;
            _tunes.Add(lv, tune = new VehicleTune());
            return tune;
        }

        /// <summary>The vehicle's tuning: key to value, only keys that are set. The live table, never null.</summary>
        public static Dictionary<string, string> Tuning(LandVehicle lv)
            => lv == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : TuneOf(lv, true).Values;

        /// <summary>The value of one key, null when it is not set.</summary>
        public static string GetTuning(LandVehicle lv, string key)
        {
            if (lv == null || key == null) return null;
            var tune = TuneOf(lv, false);
            return tune != null && tune.Values.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>Id of the part installed in the slot, null when none.</summary>
        public static string InstalledPart(LandVehicle lv, string slot)
            => slot == null ? null : GetTuning(lv, "part." + slot);

        /// <summary>Validates, stores (an empty value clears the key), builds what the key shows, then raises
        /// TuningChanged. A refusal logs why and returns false.</summary>
        public static bool SetTuning(LandVehicle lv, string key, string value)
        {
            value ??= "";
            key = key?.Trim().ToLowerInvariant();
            var why = lv == null ? "no vehicle" : string.IsNullOrEmpty(key) ? "no key" : Check(lv, key, value);
            if (why != null)
            {
                Log.Warning("refused " + key + " = '" + value + "'" + (lv == null ? "" : " on " + lv.name) + ": " + why + ".");
                return false;
            }
            var tune = TuneOf(lv, true);
            tune.Values.TryGetValue(key, out var was);
            if (value.Length == 0) tune.Values.Remove(key); else tune.Values[key] = value;
            if ((was ?? "") != value)
            {
                try { TuneLooks.Apply(lv, tune, key); }
                catch (Exception e) { Log.Error("building the looks of " + key + " = '" + value + "' on " + lv.name + " failed: " + e); }
            }
            Raise(lv, key);
            return true;
        }

        private static string Check(LandVehicle lv, string key, string value)
        {
            if (value.IndexOfAny(new[] { '|', ';', '\n', '\r' }) >= 0) return "values may not hold | ; or line breaks";
            if (value.Length == 0) return key == "paint" || key == "paint2" || key == "neon" || key == "horn"
                || key.StartsWith("part.", StringComparison.Ordinal) && key.Length > 5 ? null : "unknown key";
            switch (key)
            {
                case "paint":
                case "paint2":
                    var bits = value.Split(',');
                    if (bits.Length != 2 || !IsHex(bits[0])) return "a paint is RRGGBB,finish";
                    return Array.IndexOf(Finishes, bits[1].Trim().ToLowerInvariant()) >= 0 ? null
                        : "unknown finish '" + bits[1] + "' (" + string.Join(", ", Finishes) + ")";
                case "neon":
                    return IsHex(value.Split(',')[0]) ? null : "a neon is RRGGBB or RRGGBB,sides";
                case "horn":
                    return _sounds.ContainsKey(value) ? null : "no sound '" + value + "' is registered";
            }
            if (!key.StartsWith("part.", StringComparison.Ordinal) || key.Length == 5) return "unknown key";
            var slot = key.Substring(5);
            if (!Parts.TryGetValue(value, out var part)) return "no part '" + value + "' is registered";
            if (!string.Equals(part.Slot, slot, StringComparison.OrdinalIgnoreCase))
                return "part '" + value + "' goes in slot '" + part.Slot + "', not '" + slot + "'";
            return part.Fits.ContainsKey(lv.vehicleCode ?? "") ? null
                : "part '" + value + "' does not fit vehicle code '" + lv.vehicleCode + "'";
        }

        internal static readonly string[] Finishes = { "classic", "metallic", "matte", "metal", "chrome" };

        internal static bool IsHex(string s)
        {
            s = s.Trim();
            if (s.Length != 6) return false;
            foreach (var c in s) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        private static void Raise(LandVehicle lv, string key)
        {
            var handlers = TuningChanged;
            if (handlers == null) return;
            // One failing handler must not keep the others from hearing about the change.
            foreach (Action<LandVehicle, string> h in handlers.GetInvocationList())
            {
                try { h(lv, key); }
                catch (Exception e) { Log.Error("a TuningChanged handler failed on " + key + ": " + e); }
            }
        }

        /// <summary>The installed parts' stats combined (factors multiply, ride heights add); stock stats when no
        /// installed part carries any, null only for no vehicle.</summary>
        public static TuningStats TuningStatsOf(LandVehicle lv)
        {
            if (lv == null) return null;
            var sum = new TuningStats();
            var tune = TuneOf(lv, false);
            if (tune == null) return sum;
            foreach (var kv in tune.Values)
            {
                if (!kv.Key.StartsWith("part.", StringComparison.Ordinal) || !Parts.TryGetValue(kv.Value, out var part)) continue;
                var s = part.Stats;
                if (s == null) continue;
                sum.Torque *= s.Torque; sum.Gearing *= s.Gearing; sum.EnginePitch *= s.EnginePitch; sum.Brake *= s.Brake;
                sum.RideHeight += s.RideHeight; sum.Spring *= s.Spring; sum.Damper *= s.Damper; sum.Grip *= s.Grip;
                sum.Steer *= s.Steer; sum.Mass *= s.Mass;
            }
            return sum;
        }
    }
}
