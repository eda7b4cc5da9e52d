using Chassis.Api;
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using Rollin.Chair;
using Rollin.Net;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Rollin.Tuning
{
    // == Keeping the tuning with the wheelchair ==
    //
    // A wheelchair prop can be swapped into a real vehicle (PropSwap). The tuning Chassis holds for that vehicle is kept against the prop's key, so the
    // next vehicle made from the same prop gets the same parts back.
    //
    // == Which save ==
    //
    // The tuning follows the save: written on "Save Game" with the file listed in ApprovedBaseLevelPaths, read once the save folder is known.
    //
    // == What is saved ==
    //
    // `byProp`:  prop key -> enabled tuning options. Only a host keeps it.
    // `parked`:  prop key -> where the vehicle stood (x, y, z, yaw), so it is parked there again after loading.
    // `cargo`:   prop key -> the serialized contents of its boxes, loaded back into the vehicle once it exists again.
    internal static class Garage
    {
        internal const string FileName = "Rollin.tuning";

        private static readonly Dictionary<string, Dictionary<string, string>> _byProp =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Vector4> _parked =
            new Dictionary<string, Vector4>(StringComparer.Ordinal);

        private static readonly Dictionary<string, string> _cargo =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static string _loadedFrom;
        private static string _restoredFor;
        private static int _applying = -1;           // net id of the vehicle we are configuring right now (SetTuning → TuningChanged)
        private static float _restoreAt = -1f;       // when the kept wheelchairs are parked again ...
        private const float RestoreDelay = 3f;       // ... this long after the local player is there

        internal static void Init()
        {
            ChassisApi.TuningChanged += OnTuningChanged;
            PropSwap.Swapped += OnSwapped;
            // A tuned or loaded chair stays a vehicle.
            PropSwap.KeepsVehicle = KeepsVehicle;
            Parts.RegisterAll();
        }

        internal static void Reset()
        {
            _byProp.Clear();
            _parked.Clear();
            _cargo.Clear();
            _applying = -1;
            _loadedFrom = null;
            _restoredFor = null;
            _restoreAt = -1f;
        }

        // Called every frame; only the host keeps the file.
        internal static void Tick()
        {
            if (!RollinNet.IsHost)
            {
                return;
            }
            EnsureLoaded();
            RestoreParked();
        }

        internal static bool IsTuned(string prop) => prop != null && _byProp.TryGetValue(prop, out var s) && s.Count > 0;

        private static bool KeepsVehicle(string prop) => IsTuned(prop) || Cargo.HasItems(PropSwap.VehicleOf(prop));

        // == bringing the tuned chairs back as vehicles after loading ==
        private static void RestoreParked()
        {
            if (_loadedFrom == null || _restoredFor == _loadedFrom || Player.Local == null)
            {
                return;
            }
            // The first frame with a loaded save and a local player only starts the delay; parking
            // happens on a later frame.
            if (_restoreAt < 0f)
            {
                _restoreAt = Time.time + RestoreDelay;
            }
            else if (Time.time >= _restoreAt)
            {
                // Marked before parking, so a failing HostPark is not retried every frame for the
                // same save.
                _restoredFor = _loadedFrom;
                _restoreAt = -1f;
                int made = 0, total = 0;
                // Every prop with kept tuning or kept box contents is parked again, at its saved spot if there is one.
                var restored = new HashSet<string>(_byProp.Keys, StringComparer.Ordinal);
                restored.UnionWith(_cargo.Keys);
                foreach (var key in restored)
                {
                    total++;
                    bool hasSpot = _parked.TryGetValue(key, out var v);
                    if (PropSwap.HostPark(key, hasSpot ? new Vector3(v.x, v.y, v.z) : (Vector3?)null, hasSpot ? v.w : 0f))
                    {
                        made++;
                    }
                }
                Core.Log.Msg("[Garage] " + made + "/" + total + " tuned wheelchair(s) parked again as vehicles.");
            }
        }

        // == tuning (Chassis-side, both modes) ==
        //
        // The host sets the tuning itself; a non-host sends a request to the host. Called by the Garage UI and by the net requests.
        internal static bool Request(LandVehicle lv, string key, string value, string why)
        {
            if (lv == null || !WheelchairType.Is(lv))
            {
                Core.Log.Warning("[Garage] " + why + ": no wheelchair given - " + key + " ignored.");
                return false;
            }
            value ??= string.Empty;
            if (RollinNet.IsHost)
            {
                return ChassisApi.SetTuning(lv, key, value); // fires OnTuningChanged below, which is where it is filed
            }
            RollinNet.ToHost(
                "req.tune",
                new[] { Ids.Of(lv).ToString(CultureInfo.InvariantCulture), key, value });
            Core.Log.Msg("[Garage] asked the host to set " + key + " = '" + value + "' on net " + Ids.Of(lv) + " (" + why + ").");
            return true;
        }

        // A non-host's tuning request, carried out on the host.
        internal static void HostRequest(int vehicle, string key, string value)
        {
            LandVehicle lv = Ids.Find<LandVehicle>(vehicle);
            if (lv == null || !WheelchairType.Is(lv))
            {
                Core.Log.Warning("[Garage] tuning request for net " + vehicle + ", which is no wheelchair here - dropped.");
                return;
            }
            if (!ChassisApi.SetTuning(lv, key, value))
            {
                Core.Log.Warning("[Garage] Chassis refused " + key + " = '" + value + "' on net " + vehicle + " (reason above).");
            }
        }

        private static void OnTuningChanged(LandVehicle lv, string key)
        {
            if (lv == null || !WheelchairType.Is(lv) || !RollinNet.IsHost)
            {
                return;
            }
            int net = Ids.Of(lv);
            // An echo of our own SetTuning calls while OnSwapped re-applies saved tuning; filing
            // it again would only rewrite the same entry with a partly applied set.
            if (net == _applying)
            {
                return;
            }
            string prop = PropSwap.KeyOfVehicle(net);
            if (prop == null)
            {
                Core.Log.Msg("[Garage] net " + net + " is no swapped prop (console spawn) - its tuning is not kept.");
                return;
            }
            Dictionary<string, string> sel = ChassisApi.Tuning(lv);
            // An empty selection means the chair went back to stock, so its kept tuning and spot
            // are dropped; any kept box contents stay and still bring it back.
            if (sel.Count == 0)
            {
                _byProp.Remove(prop);
                _parked.Remove(prop);
            }
            else
            {
                // The dictionary from Chassis is stored as is, so later changes to it show up here
                // too.
                _byProp[prop] = sel;
            }
            Core.Log.Msg("[Garage] prop " + prop + " keeps " + sel.Count + " tuning key(s).");
        }

        // PropSwap.Swapped: the prop has just become this vehicle.
        private static void OnSwapped(string prop, LandVehicle lv)
        {
            EnsureLoaded();
            // == restoring the filled boxes' contents ==
            if (_cargo.TryGetValue(prop, out string contents) && !Cargo.HasItems(lv))
            {
                Cargo.LoadLater(lv, contents);
                Core.Log.Msg("[Garage] prop " + prop + ": its box contents go back into net " + Ids.Of(lv) + ".");
            }
            if (!_byProp.TryGetValue(prop, out var sel) || sel.Count == 0)
            {
                return;
            }
            int net = Ids.Of(lv);
            int applied = 0;
            _applying = net;
            try
            {
                // Iterates over a copy because SetTuning raises TuningChanged, and the entry in
                // _byProp may be the same dictionary Chassis returns.
                foreach (var kv in new List<KeyValuePair<string, string>>(sel))
                {
                    if (ChassisApi.SetTuning(lv, kv.Key, kv.Value))
                    {
                        applied++;
                    }
                    else
                    {
                        Core.Log.Warning("[Garage] prop " + prop + ": " + kv.Key + " = '" + kv.Value + "' was refused (part no longer registered?).");
                    }
                }
            }
            finally
            {
                _applying = -1;
            }
            Core.Log.Msg("[Garage] prop " + prop + " is net " + net + " again with " + applied + "/" + sel.Count + " tuning key(s).");
        }

        internal static string Describe(string prop) => prop != null && _byProp.TryGetValue(prop, out var s) ? Encode(s) : "stock";

        private static string SavePath()
        {
            if (!Singleton<LoadManager>.InstanceExists)
            {
                return null;
            }
            string folder = Singleton<LoadManager>.Instance.LoadedGameFolderPath;
            return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : Path.Combine(folder, FileName);
        }

        private static void EnsureLoaded()
        {
            string path = SavePath();
            // Loads once per save folder; a different folder clears everything first, so tuning of
            // one save never leaks into another.
            if (path == null || path == _loadedFrom)
            {
                return;
            }
            _loadedFrom = path;
            _byProp.Clear();
            _parked.Clear();
            _cargo.Clear();
            if (!File.Exists(path))
            {
                Core.Log.Msg("[Garage] no " + FileName + " in this save yet.");
                return;
            }
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int bar = line.IndexOf('|');
                    // A line with no bar, or one starting with it, has no key and is skipped.
                    if (bar <= 0)
                    {
                        continue;
                    }
                    // The first character tells the line kind: '@' a parking spot, '$' box
                    // contents, anything else a tuning line whose key is everything before the
                    // first bar.
                    if (line[0] == '@')
                    {
                        // Parking spot, on a line of its own: x;y;z;yaw in degrees.
                        var f = line.Substring(bar + 1).Split(';');
                        // Any field that does not parse drops the whole spot, so the chair is
                        // parked without one rather than at a part-read position.
                        if (f.Length == 4 && TryF(f[0], out float x) && TryF(f[1], out float y) && TryF(f[2], out float z) && TryF(f[3], out float a))
                        {
                            _parked[line.Substring(1, bar - 1)] = new Vector4(x, y, z, a);
                        }
                        else
                        {
                            Core.Log.Warning("[Garage] unreadable parking line '" + line + "' - that chair comes back at its prop.");
                        }
                        continue;
                    }
                    if (line[0] == '$')
                    {
                        // The box contents of a chair, base64 on its own line
                        try
                        {
                            _cargo[line.Substring(1, bar - 1)] = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(bar + 1)));
                            continue;
                        }
                        catch (FormatException)
                        {
                            Core.Log.Error("[Garage] unreadable box line for " + line.Substring(1, bar - 1) + " - those items are lost.");
                            continue;
                        }
                    }
                    // Keys read back are compared ignoring case, unlike the prop keys, which are
                    // ordinal.
                    var sel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string kv in line.Substring(bar + 1)
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int eq = kv.IndexOf('=');
                        // An entry with no '=' or starting with one has no key and is skipped; a
                        // value may itself contain '=' since only the first splits.
                        if (eq > 0)
                        {
                            sel[kv.Substring(0, eq)] = kv.Substring(eq + 1);
                        }
                        else
                        {
                            Core.Log.Warning("[Garage] unreadable entry '" + kv + "' skipped.");
                        }
                    }
                    if (sel.Count > 0)
                    {
                        _byProp[line.Substring(0, bar)] = sel;
                    }
                }
                Core.Log.Msg("[Garage] loaded the tuning of " + _byProp.Count + " wheelchair(s), "
                    + _parked.Count + " parking spot(s), " + _cargo.Count + " filled box(es), from " + path + ".");
            }
            catch (Exception e)
            {
                // Not marked loaded, so a later frame reads it again and no save overwrites it
                // meanwhile.
                _loadedFrom = null;
                Core.Log.Error("[Garage] could not read " + path + ", the wheelchairs stay stock: " + e.Message);
            }
        }

        private static void Save()
        {
            string path = SavePath();
            if (path == null)
            {
                Core.Log.Warning("[Garage] no save folder - the wheelchair tuning stays in memory.");
                return;
            }
            // Read the file first, so what it holds is in memory before it is rewritten.
            EnsureLoaded();
            // A file that could not be read is left as it is, or the tuning it holds would be lost.
            if (_loadedFrom != path)
            {
                Core.Log.Error("[Garage] " + path + " could not be read - it is not overwritten, this save keeps no wheelchair tuning.");
                return;
            }
            var sb = new StringBuilder();
            foreach (var kv in _byProp)
            {
                sb.Append(kv.Key).Append('|').Append(Encode(kv.Value)).Append('\n');
            }
            // The box contents of the chairs that are vehicles right now are taken fresh; the paths can hold any separator, base64 holds none.
            foreach (string key in PropSwap.VehicleKeys())
            {
                string cargo = Cargo.Serialize(PropSwap.VehicleOf(key));
                // A null from Serialize means the vehicle's boxes are empty, so its kept contents
                // are removed.
                if (cargo != null)
                {
                    _cargo[key] = cargo;
                }
                else
                {
                    _cargo.Remove(key);
                }
            }
            foreach (var kv in _cargo)
            {
                sb.Append('$').Append(kv.Key).Append('|')
                    .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value))).Append('\n');
            }
            // Spots are written only for chairs that are kept; a live vehicle's current position
            // and yaw replace the stored spot.
            var kept = new HashSet<string>(_byProp.Keys, StringComparer.Ordinal);
            kept.UnionWith(_cargo.Keys);
            foreach (string key in kept)
            {
                var v = PropSwap.VehicleOf(key);
                if (v != null)
                {
                    var tr = v.transform;
                    _parked[key] = new Vector4(tr.position.x, tr.position.y, tr.position.z, tr.eulerAngles.y);
                }
                if (_parked.TryGetValue(key, out var f))
                {
                    sb.Append('@').Append(key).Append('|').Append(F(f.x)).Append(';').Append(F(f.y))
                      .Append(';').Append(F(f.z)).Append(';').Append(F(f.w)).Append('\n');
                }
            }
            File.WriteAllText(path, sb.ToString());
            Core.Log.Msg("[Garage] saved the tuning of " + _byProp.Count + " wheelchair(s), " + _parked.Count
                + " parking spot(s), " + _cargo.Count + " filled box(es), to " + path + ".");
        }

        /// <summary>
        /// "R" with the invariant culture round-trips the float and always uses '.', which TryF
        /// reads back.
        /// </summary>
        private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static bool TryF(string s, out float v) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        private static string Encode(Dictionary<string, string> s)
        {
            var sb = new StringBuilder();
            foreach (var kv in s)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        // == saving, alongside the game's SaveManager.Save ==
        //
        // The file must be in ApprovedBaseLevelPaths while the game writes its save, or it may be deleted at the end of the save.
        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save), new Type[] { typeof(string) })]
        private static class SaveHook
        {
            private static void Prefix()
            {
                // Re-read what is loaded so far first, so the save rewrites the whole file from current data.
                if (!RollinNet.IsHost)
                {
                    return;
                }
                try
                {
                    EnsureLoaded();
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Garage] reading " + FileName + " before the save failed: " + e);
                }
            }

            private static void Postfix(SaveManager __instance)
            {
                if (!RollinNet.IsHost)
                {
                    return;
                }
                try
                {
                    Il2CppSystem.Collections.Generic.List<string> kept = __instance.ApprovedBaseLevelPaths;
                    if (kept == null)
                    {
                        Core.Log.Warning("[Garage] the game has no list of kept files - " + FileName + " may be deleted at the end of the save.");
                    }
                    else if (!kept.Contains(FileName))
                    {
                        kept.Add(FileName);
                    }
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Garage] could not mark " + FileName + " as kept: " + e);
                }
                try
                {
                    // Runs after the game's save, which may have created the save folder SavePath
                    // needs.
                    Save();
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Garage] saving the wheelchair tuning failed: " + e);
                }
            }
        }
    }
}
