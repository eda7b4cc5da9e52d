/*
 * Draws an on-screen tuning overlay for the wheelchair the local player drives and turns
 * keypresses into tuning requests. Tick runs every frame. While the menu is closed it waits for
 * the garage key and opens through LocalChair and Open. While it is open it closes when the player
 * leaves the seat or presses the key again, and otherwise moves or cycles rows, redraws and holds
 * the orbit button. Open builds the rows and the canvas once each, then zeroes the controls
 * through Lock, and Close undoes the lock, releases the orbit and hides the canvas. _lv is the
 * shared open-state, while _row and _pending outlive a close.
 */
using System.Collections.Generic;
using System.Text;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using MelonLoader;
using Rollin.Chair;
using Rollin.Net;
using UnityEngine;
using UnityEngine.UI;
using WelteNia.Localization;
using static WelteNia.Localization.L10n;

namespace Rollin.Tuning;

// The garage: a screen space overlay menu for tuning the wheelchair you drive.
//
// While the menu is open the vehicle's controls are overridden (overrideControls = true)
// with throttle and steer zeroed, and they are handed back when it closes.
//
// rows holds the labels and the selected option is shown beside them.
// A change is requested through Garage (a refusal is logged by Garage) and shown as
// pending for two seconds.
//
// W/up, S/down choose a row, A/D cycle it, the garage key closes.
internal static class Menu
{
    /// <summary>
    /// Stays null until Init runs, so before that Key falls back to R.
    /// </summary>
    private static MelonPreferences_Entry<KeyCode>? _key;
    private static List<Row>? _rows;
    /// <summary>
    /// The chair the menu is open for; non-null is exactly what IsOpen reports.
    /// </summary>
    private static LandVehicle? _lv;
    /// <summary>
    /// The selected row index, kept across closes and clamped again on each Open.
    /// </summary>
    private static int _row;

    private static GameObject? _canvas;
    private static TextMeshProUGUI? _body;
    /// <summary>
    /// True only while this code has injected the right button into GameInput, which is the only
    /// case ReleaseOrbit acts on; _orbitWarned keeps the missing-input warning to one per session.
    /// </summary>
    private static bool _orbit;
    private static bool _orbitWarned;

    internal static KeyCode Key => _key?.Value ?? KeyCode.R;
    internal static bool IsOpen => _lv != null;

    /// <summary>
    /// Must run before Tick for the configured key to apply. The key hint is shown only when the
    /// context's player is the driver and the vehicle is a wheelchair.
    /// </summary>
    internal static void Init()
    {
        _key = MelonPreferences.CreateCategory("Rollin", "Rollin").CreateEntry(
            "GarageKey", KeyCode.R, L10n.T("Garage key"),
            L10n.T("Opens and closes the tuning menu while you drive a wheelchair."));

        Core.Log.Msg($"[Menu] garage key: {Key}.");

        ChassisApi.AddKeyHint(
            "rollin.garage",
            L10n.N("Tuning"),
            c => c.Driver && WheelchairType.Is(c.Vehicle),
            () => Key);
    }

    // Drops the open menu: the vehicle drives again and the canvas is hidden.
    internal static void Reset()
    {
        if (_lv != null) Lock(_lv, false, "reset");

        _lv = null;

        ReleaseOrbit("reset");

        if (_canvas != null) _canvas.SetActive(false);
    }

    internal static void Tick()
    {
        // Only a fresh key press outside a text field opens the menu, and LocalChair returns null
        // when the player is not driving a wheelchair, so then the key does nothing.
        if (_lv == null)
        {
            if (!Input.GetKeyDown(Key) || GameInput.IsTyping) return;

            var lv = LocalChair();
            if (lv == null) return;

            Open(lv, $"{Key} pressed");
            return;
        }

        // The negation uses Unity's overloaded bool, so this also closes when the chair object was
        // destroyed while the C# reference remains.
        if (!_lv || !_lv.LocalPlayerIsDriver)
        {
            Close("left the wheelchair");
            return;
        }

        // While typing, the frame also skips Draw and HoldOrbit, not just navigation.
        if (GameInput.IsTyping) return;

        // Checked before navigation, so the press that closes cannot also move or cycle a row.
        if (Input.GetKeyDown(Key))
        {
            Close($"{Key} pressed");
            return;
        }

        // Each key is checked on its own, so W and S in one frame both apply and cancel out.
        if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) Move(-1);
        if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) Move(1);
        if (Input.GetKeyDown(KeyCode.A)) Cycle(-1);
        if (Input.GetKeyDown(KeyCode.D)) Cycle(1);

        // Redrawn every frame so a pending value that passes its two-second deadline falls back to
        // the stored value on screen without any input.
        Draw();
        HoldOrbit();
    }

    // The camera orbits while GameInput.ButtonCode.SecondaryClick is held. With the menu
    // open the orbit is held for the player, so the mouse turns the camera.
    private static void HoldOrbit()
    {
        if (!GameInput.InstanceExists)
        {
            // A changed game could move the input manager - say so once instead of nothing.
            if (!_orbitWarned)
            {
                _orbitWarned = true;
                Core.Log.Warning("[Menu] no GameInput - the camera orbits only with the right button held.");
            }

            return;
        }

        var input = GameInput.Instance!;
        const GameInput.ButtonCode Right = GameInput.ButtonCode.SecondaryClick;

        // If the button is already down, whether from the real mouse or from an earlier frame of
        // this method, nothing is added and _orbit is left as it is, so a press the player started
        // before opening is never released by ReleaseOrbit.
        if (input.buttonsDown.Contains(Right)) return; // already held: orbit already on

        input.buttonsDown.Add(Right);

        // Mark the press for this frame once.
        if (!input.buttonsDownThisFrame.Contains(Right)) input.buttonsDownThisFrame.Add(Right);

        if (!_orbit) Core.Log.Msg("[Menu] the camera orbits with the mouse while the menu is open.");

        _orbit = true;
    }

    // Releases the held orbit when the menu closes.
    private static void ReleaseOrbit(string why)
    {
        // Undoes only what HoldOrbit added.
        if (!_orbit) return;

        _orbit = false;

        if (!GameInput.InstanceExists)
        {
            Core.Log.Warning($"[Menu] GameInput is gone - nothing to release ({why}).");
            return;
        }

        // Real button still down: leave the game state alone.
        if (Input.GetMouseButton(1))
        {
            Core.Log.Msg($"[Menu] right button is really held - the camera keeps orbiting ({why}).");
            return;
        }

        var input = GameInput.Instance!;
        const GameInput.ButtonCode Right = GameInput.ButtonCode.SecondaryClick;

        input.buttonsDown.Remove(Right);
        input.buttonsUpThisFrame.Add(Right); // clean up the camera's release side

        Core.Log.Msg($"[Menu] camera back to right-click orbit ({why}).");
    }

    // The local player's vehicle, if it is a wheelchair they drive.
    internal static LandVehicle? LocalChair()
    {
        // Each step guards the next: null comes back when there is no local player, no current
        // vehicle, no LandVehicle on it, no wheelchair, or another driver.
        var player = Player.Local;
        var net = player != null ? player.CurrentVehicle : null;
        var lv = net != null ? net.GetComponent<LandVehicle>() : null;

        return lv != null && WheelchairType.Is(lv) && lv.LocalPlayerIsDriver ? lv : null;
    }

    /// <summary>
    /// Rows and canvas are prepared before _lv is set and Lock runs, so a canvas failure returns
    /// false with the chair still drivable and the menu closed.
    /// </summary>
    internal static bool Open(LandVehicle lv, string why)
    {
        if (lv == null)
        {
            Core.Log.Warning($"[Menu] open ({why}): you are not driving a wheelchair.");
            return false;
        }

        BuildRows();

        if (!EnsureCanvas()) return false;

        _lv = lv;
        Lock(lv, true, why);

        // BuildRows always adds paint, trim, neon and horn, so Count is at least 4 and the clamp
        // range never inverts.
        _row = Mathf.Clamp(_row, 0, _rows!.Count - 1);
        _canvas!.SetActive(true);
        Draw();

        Core.Log.Msg($"[Menu] opened for net {Ids.Of(lv)} ({why}), {_rows.Count} rows.");
        return true;
    }

    internal static void Close(string why)
    {
        // _lv is cleared first so IsOpen is already false; called while closed it still releases
        // the orbit, hides the canvas and logs.
        var lv = _lv;
        _lv = null;

        if (lv != null) Lock(lv, false, why);

        ReleaseOrbit(why);

        if (_canvas != null) _canvas.SetActive(false);

        Core.Log.Msg($"[Menu] closed ({why}).");
    }

    internal static void Move(int by)
    {
        if (_rows == null || _rows.Count == 0) return;

        // Wraps both ways: with 5 rows, Move(-1) from row 0 gives (0 - 1 + 5) % 5 = 4, the last
        // row.
        _row = (_row + by + _rows.Count) % _rows.Count;
    }

    internal static void Cycle(int by)
    {
        if (_lv == null || _rows == null) return;

        // Indexes without a range check, relying on the clamp in Open and the wrap in Move.
        var row = _rows[_row];
        // An index of -1 means the current value is not among the options and counts as 0. With
        // the 10 paints, an unknown value and by = -1 gives (0 - 1 + 10) % 10 = 9, Hospital Green,
        // and by = 1 gives 1, Hot Pink.
        var at = IndexOf(row, Current(row.Key));
        var to = ((at < 0 ? 0 : at) + by + row.Options.Count) % row.Options.Count;
        var option = row.Options[to];

        // Shown as pending for two seconds: an ack that never arrives must not look saved.
        _pending[row.Key] = (option.Value, Time.time + 2f);

        if (!Garage.Request(_lv, row.Key, option.Value, "menu"))
        {
            _pending.Remove(row.Key);
            Core.Log.Warning($"[Menu] {row.Label} -> {option.Key} was refused (reason above).");
            return;
        }

        Core.Log.Msg($"[Menu] {row.Label} -> {option.Key} ({row.Key} = '{option.Value}').");
    }

    private static string Current(string key)
    {
        // A pending value wins until its deadline, and after that the value Chassis reports is
        // used, with null read as an empty string.
        if (_pending.TryGetValue(key, out var p) && Time.time < p.Until) return p.Value;

        var value = ChassisApi.GetTuning(_lv, key);

        return value ?? "";
    }

    private static int IndexOf(Row row, string value)
    {
        // Case-insensitive, so an empty or missing tuning value matches the Stock or Off option,
        // whose value is empty.
        for (var i = 0; i < row.Options.Count; i++)
            if (string.Equals(row.Options[i].Value, value ?? "", System.StringComparison.OrdinalIgnoreCase)) return i;

        return -1;
    }

    // Built once: paint, trim, neon and horn, then a row per slot that has parts.
    private static void BuildRows()
    {
        // Built once per process. Labels are stored as L10n marks and translated in Draw, so the
        // shown text follows the current language.
        if (_rows != null) return;

        _rows = new List<Row>();

        var paint = new Row { Label = L10n.N("Paint"), Key = "paint" };
        var trim = new Row { Label = L10n.N("Trim Paint"), Key = "paint2" };

        // Paint and trim get identical option lists from the same table.
        foreach (var (name, value) in Paints)
        {
            paint.Options.Add(new KeyValuePair<string, string>(name, value));  // untranslated marks: localized when shown
            trim.Options.Add(new KeyValuePair<string, string>(name, value));
        }

        _rows.Add(paint);
        _rows.Add(trim);

        var neon = new Row { Label = L10n.N("Neon"), Key = "neon" };

        foreach (var (name, value) in Neons) neon.Options.Add(new KeyValuePair<string, string>(name, value));

        _rows.Add(neon);

        var horn = new Row { Label = L10n.N("Horn"), Key = "horn" };

        // Horn options run Stock first, then every Horns.All entry, then the bicycle horn last.
        horn.Options.Add(new KeyValuePair<string, string>(L10n.N("Stock"), ""));

        foreach (var h in Horns.All)
            horn.Options.Add(new KeyValuePair<string, string>(h.Label, h.Name));

        horn.Options.Add(new KeyValuePair<string, string>(L10n.N("Bicycle Horn"), Sounds.BicycleHorn));
        _rows.Add(horn);

        // Every slot a chair can name, but only slots that have parts get a row.
        foreach (var slot in PartSlots) AddSlot(slot);
        foreach (var slot in StageSlots) AddSlot(slot);
    }

    private static void AddSlot(string slot)
    {
            // The row key is "part." plus the slot, and Stock with an empty value comes first.
            var row = new Row { Label = Title(slot), Key = "part." + slot };

            row.Options.Add(new KeyValuePair<string, string>(L10n.N("Stock"), ""));

            foreach (var p in Parts.All)
                if (string.Equals(p.Slot, slot, System.StringComparison.OrdinalIgnoreCase))
                    row.Options.Add(new KeyValuePair<string, string>(p.Label, p.Id));

            // A row is kept only if some part matched besides Stock, with slot names compared
            // case-insensitively.
            if (row.Options.Count > 1) _rows!.Add(row);
            else Core.Log.Warning($"[Menu] slot '{slot}' has no parts - no row for it.");
    }

    /// <summary>
    /// Known slots map to marks. Any other slot only has its first letter raised, so "wheels"
    /// becomes "Wheels" and an empty slot stays empty.
    /// </summary>
    private static string Title(string slot) => slot switch
    {
        // L10n marks: only the draw translates them
        "spoiler" => L10n.N("Spoiler"),
        "booster" => L10n.N("Booster"),
        "exhaust" => L10n.N("Exhaust"),
        "rims" => L10n.N("Rims"),
        "hat" => L10n.N("Hat"),
        "mascot" => L10n.N("Mascot"),
        "roof" => L10n.N("Roof"),
        "lights" => L10n.N("Lights"),
        "audio" => L10n.N("Audio"),
        "cargo" => L10n.N("Cargo"),
        "engine" => L10n.N("Engine"),
        "brakes" => L10n.N("Brakes"),
        "suspension" => L10n.N("Suspension"),
        "tyres" => L10n.N("Tyres"),
        "steering" => L10n.N("Steering"),
        "weight" => L10n.N("Weight"),
        _ => slot.Length != 0 ? char.ToUpperInvariant(slot[0]) + slot.Substring(1) : slot
    };

    private static void Draw()
    {
        // Nothing is drawn while the menu is closed or the text object was never built.
        if (_body == null || _lv == null) return;

        var sb = new StringBuilder();

        sb.Append("<size=130%><b>").Append(L10n.T("ROLLIN GARAGE")).Append("</b></size>\n");
        sb.Append("<color=#9AA3AD><size=80%>")
          .Append(L10n.T("W/S row   A/D change   {0} close   Free of charge", Key))
          .Append("</size></color>\n\n");

        for (var i = 0; i < _rows!.Count; i++)
        {
            var row = _rows[i];
            var value = Current(row.Key);
            var at = IndexOf(row, value);
            // A value that matches no option is shown raw instead of a label.
            var shown = at >= 0 ? L10n.T(row.Options[at].Key) : value;
            var selected = i == _row;

            // A small gap before the part rows and before the stage rows.
            if (i == 1 + 3 || i == 1 + 3 + PartSlotsShown()) sb.Append("<size=40%> </size>\n");

            sb.Append(selected ? "<color=#FFD24A>> " : "<color=#D8DEE6>  ")
              .Append(L10n.T(row.Label))
              .Append("</color>");
            // TextMeshPro's pos tag starts the value column at 46% of the text width, keeping the
            // values aligned.
            sb.Append("<pos=46%>")
              .Append(selected ? "<color=#FFD24A>< " : "<color=#8D96A0>")
              .Append(shown)
              .Append(selected ? " ></color>" : "</color>")
              .Append('\n');
        }

        // The stats Chassis reports for the chair's current tuning.
        var stats = ChassisApi.TuningStatsOf(_lv);
        // The stats line is left out when Chassis reports none.
        if (stats != null)
            sb.Append("\n<color=#9AA3AD><size=75%>").Append(stats).Append("</size></color>");

        _body!.text = sb.ToString();
    }

    private static int PartSlotsShown()
    {
        var n = 0;

        // Counts which PartSlots actually got a row, since slots without parts are skipped.
        foreach (var r in _rows!)
            foreach (var slot in PartSlots)
                if (r.Key == "part." + slot) n++;

        return n;
    }

    // Canvas, a dim panel and one TMP text in one of the game's own TMP fonts.
    // The font used lands in the log.
    private static bool EnsureCanvas()
    {
        // Built once and kept across scene loads by DontDestroyOnLoad.
        if (_canvas != null) return true;

        try
        {
            _canvas = new GameObject("RollinTuningMenu");
            UnityEngine.Object.DontDestroyOnLoad(_canvas);

            var canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a lower sorting order are drawn beneath this one.
            canvas.sortingOrder = 400;

            var scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A weight of 1 scales by height alone against the 1080 reference.
            scaler.matchWidthOrHeight = 1f;

            var panel = new GameObject("Panel");
            panel.transform.SetParent(_canvas!.transform, false);

            var rect = panel.AddComponent<RectTransform>();

            // Right side, mostly as tall as the view and not quite to the edges.
            rect.anchorMin = rect.anchorMax = new Vector2(1, 0.5f);
            rect.pivot = new Vector2(1, 0.5f);
            rect.anchoredPosition = new Vector2(-48, 50);
            rect.sizeDelta = new Vector2(560, 820);

            var image = panel.AddComponent<Image>();
            image.color = new Color(0.05f, 0.06f, 0.08f, 0.90f);
            // The panel catches no clicks or pointer events.
            image.raycastTarget = false;

            // A yellow strip down the panel's left edge, full height.
            var accent = new GameObject("Accent");
            accent.transform.SetParent(panel.transform, false);

            var bar = accent.AddComponent<RectTransform>();
            bar.anchorMin = new Vector2(0, 0);
            bar.anchorMax = new Vector2(0, 1);
            bar.pivot = new Vector2(0, 0.5f);
            // Anchors span the left edge top to bottom, so a zero height delta fills the full
            // height at 6 units wide.
            bar.sizeDelta = new Vector2(6, 0);

            var barColor = accent.AddComponent<Image>();
            barColor.color = new Color(1f, 0.82f, 0.29f, 1f);
            barColor.raycastTarget = false;

            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(panel.transform, false);

            var bodyRect = bodyGo.AddComponent<RectTransform>();
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            // Insets the text 30 units on the left and 22 on the other sides.
            bodyRect.offsetMin = new Vector2(30, 22);
            bodyRect.offsetMax = new Vector2(-22, -22);

            _body = bodyGo.AddComponent<TextMeshProUGUI>();

            var font = Font();

            if (font != null) _body.font = font;
            else Core.Log.Warning("[Menu] no game font found - the menu uses TextMeshPro's default.");

            _body.fontSize = 21f;
            _body.richText = true;
            // No wrapping, so an overlong line runs past the panel instead of breaking.
            _body.enableWordWrapping = false;
            _body.alignment = TextAlignmentOptions.TopLeft;
            _body.color = Color.white;
            _body.raycastTarget = false;

            // Kept hidden until Open activates it.
            _canvas.SetActive(false);

            Core.Log.Msg($"[Menu] built the menu canvas, font {(font != null ? font.name : "default")}.");
            return true;
        }
        catch (System.Exception ex)
        {
            // A partly built canvas is destroyed and both references nulled, so Open returns false
            // now and the next Open tries the whole build again.
            Core.Log.Error($"[Menu] building the menu failed - tuning stays on the console: {ex}");

            if (_canvas != null) UnityEngine.Object.Destroy(_canvas);

            _canvas = null;
            _body = null;
            return false;
        }
    }

    private static TMP_FontAsset? Font()
    {
        // FindObjectsOfTypeAll also returns loaded assets not placed in a scene. Names are tried
        // in the listed order, then the first font found, and null only when there are none.
        var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

        foreach (var name in new[] { "OpenSans-SemiBold SDF", "OpenSans-Regular SDF", "LiberationSans SDF" })
            foreach (var f in all)
                if (f != null && f.name == name) return f;

        return all.Length > 0 ? all[0] : null;
    }

    // Hands the vehicle's controls to zeroed overrides while the menu is open, and back.
    private static void Lock(LandVehicle lv, bool on, string why)
    {
        // Throttle and steer are zeroed in both directions; only the override flag changes.
        lv.overrideControls = on;
        lv.throttleOverride = 0f;
        lv.steerOverride = 0f;

        Core.Log.Msg($"[Menu] net {Ids.Of(lv)} {(on ? "stands still while the menu is open" : "drives again")} ({why}).");
    }

    /// <summary>
    /// The order sets the order of the part rows, and PartSlotsShown counts only these slots; the
    /// stage rows come after.
    /// </summary>
    private static readonly string[] PartSlots =
        { "spoiler", "booster", "exhaust", "rims", "hat", "mascot", "roof", "lights", "audio", "cargo" };

    private static readonly string[] StageSlots =
        { "engine", "brakes", "suspension", "tyres", "steering", "weight" };

    /// <summary>
    /// Each value is a six-digit hex colour and a finish joined by a comma, passed to Garage as the
    /// tuning value; Stock carries an empty value.
    /// </summary>
    private static readonly (string Name, string Value)[] Paints =
    {
        (N("Stock"), ""),
        (N("Hot Pink"), "FF3EA5,metallic"),
        (N("Toxic Lime"), "7CFF2E,classic"),
        (N("Gold"), "FFC423,chrome"),
        (N("Chrome"), "D9DDE3,chrome"),
        (N("Matte Black"), "151515,matte"),
        (N("Candy Red"), "C8102E,metallic"),
        (N("Baby Blue"), "8FD3FF,classic"),
        (N("Royal Purple"), "7A2BD9,metallic"),
        (N("Hospital Green"), "8FBFA5,matte")
    };

    /// <summary>
    /// Values use a hex colour and a second field after the comma, with Off empty.
    /// </summary>
    private static readonly (string Name, string Value)[] Neons =
    {
        (N("Off"), ""),
        (N("Pink"), "FF2EC4,fblr"),
        (N("Cyan"), "2EF2FF,fblr"),
        (N("Green"), "39FF14,fblr"),
        (N("Red"), "FF1A1A,fblr"),
        (N("Purple"), "9B30FF,fblr"),
        (N("White"), "FFFFFF,fblr")
    };

    // key = optimistic value + deadline; after the deadline the stored value is shown.
    private static readonly Dictionary<string, (string Value, float Until)> _pending = new(
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One menu line: Options pairs an L10n-marked label with the value sent to Garage, and Key is
    /// the tuning key.
    /// </summary>
    private sealed class Row
    {
        internal string Label = "";
        internal string Key = "";
        internal readonly List<KeyValuePair<string, string>> Options = new();
    }
}
