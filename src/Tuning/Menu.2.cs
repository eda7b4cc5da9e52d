using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Il2CppFishNet.Object;
using Il2CppTMPro;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Chassis.Api;

namespace Rollin.Tuning;

/// <summary>
/// The tuning menu.
///
/// Open it from inside the wheelchair with the garage key; press the key
/// again to close it. It tunes the wheelchair you are driving.
///
/// Look and keys:
/// <list type="bullet">
///   <item>a dark panel with a yellow bar, on the right of the screen;</item>
///   <item>W / up and S / down move between rows, A / D change one;</item>
///   <item>the camera orbits with the mouse while the menu is open;</item>
///   <item>the chair stands still for as long as the menu is open.</item>
/// </list>
///
/// Free, unlimited, nothing to buy: no cost is shown on a row and nothing is
/// charged. Every pick is sent as a request through the garage.
///
/// The panel is a UGUI canvas with TextMeshPro text in the game's own font
/// when it can be found, otherwise TextMeshPro's default.
/// </summary>
internal static class Menu
{
    /// <summary>One line of the menu: a label and the values it can take.</summary>
    private sealed class Row
    {
        public string Label;

        /// <summary>paint, paint2, neon, horn or part.&lt;slot&gt;.</summary>
        public string Key;

        public readonly List<KeyValuePair<string, string>> Options = new();
    }

    /// <summary>Part slots and performance slots, each shown as a row.</summary>
    private static readonly string[] PartSlots =
        { "spoiler", "booster", "exhaust", "rims", "hat", "mascot", "roof", "lights", "audio", "cargo" };
    private static readonly string[] StageSlots =
        { "engine", "brakes", "suspension", "tyres", "steering", "weight" };

    /// <summary>The body's colours.</summary>
    private static readonly (string Label, string Value)[] Paints =
    {
        ("Stock", ""),
        ("Hot Pink", "FF3EA5,metallic"),
        ("Toxic Lime", "7CFF2E,classic"),
        ("Gold", "FFC423,chrome"),
        ("Chrome", "D9DDE3,chrome"),
        ("Matte Black", "151515,matte"),
        ("Candy Red", "C8102E,metallic"),
        ("Baby Blue", "8FD3FF,classic"),
        ("Royal Purple", "7A2BD9,metallic"),
        ("Hospital Green", "8FBFA5,matte"),
    };

    /// <summary>Neon under the chair.</summary>
    private static readonly (string Label, string Value)[] Neons =
    {
        ("Off", ""),
        ("Pink", "FF2EC4,fblr"),
        ("Cyan", "2EF2FF,fblr"),
        ("Green", "39FF14,fblr"),
        ("Red", "FF1A1A,fblr"),
        ("Purple", "9B30FF,fblr"),
        ("White", "FFFFFF,fblr"),
    };

    /// <summary>Values asked for but not yet echoed back, with when they expire.</summary>
    private static readonly Dictionary<string, (string Value, float Until)> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    private static MelonLoader.MelonPreferences_Entry<KeyCode> _key;

    private static List<Row> _rows;

    /// <summary>
    /// The wheelchair being tuned, or null while the menu is shut.
    /// </summary>
    private static LandVehicle _lv;

    private static int _row;

    private static GameObject _canvas;
    private static TextMeshProUGUI _body;

    /// <summary>
    /// Whether the menu holds the right mouse button down on GameInput so the
    /// camera orbits while the menu is open; released when the menu shuts.
    /// </summary>
    private static bool _orbit;

    /// <summary>One warning for the whole session, not one every frame.</summary>
    private static bool _orbitWarned;

    /// <summary>
    /// Falls back to R until Init has created the preference.
    /// </summary>
    internal static KeyCode Key => _key?.Value ?? KeyCode.R;

    internal static bool IsOpen => _lv != null;

    /// <summary>
    /// Registers the menu's key and its hint.
    ///
    /// The key lives in the MelonLoader preferences under
    /// <c>[Rollin]</c> as <c>GarageKey</c>.
    /// </summary>
    internal static void Init()
    {
        MelonLoader.MelonPreferences_Category category =
            MelonLoader.MelonPreferences.CreateCategory("Rollin", "Rollin");

        _key = category.CreateEntry(
            "GarageKey",
            KeyCode.R,
            "Garage key",
            "Opens and closes the tuning menu while you drive a wheelchair.");

        Core.Log.Msg("[Menu] garage key: " + Key + ".");

        // Gated so the hint only shows while driving a wheelchair.
        ChassisApi.AddKeyHint("rollin.garage", "Tuning", c => c.Driver && Chair.WheelchairType.Is(c.Vehicle), () => Key);
    }

    /// <summary>
    /// Clears the menu's state in place and hides the panel. The key
    /// preference is left alone.
    /// </summary>
    internal static void Reset()
    {
        if (_lv != null)
        {
            // A menu left open: unlock the chair and hand its controls back.
            Lock(_lv, false, "reset");
        }

        _lv = null;

        if (_orbit)
        {
            _orbit = false;
        }

        if (_canvas != null)
        {
            _canvas.SetActive(false);
        }
    }

    /// <summary>
    /// Called every frame: open on the key, or, while open, navigate.
    /// </summary>
    internal static void Tick()
    {
        if (_lv == null)
        {
            // Closed and only reachable from inside the wheelchair.
            if (!Input.GetKeyDown(Key) || GameInput.IsTyping)
            {
                return;
            }

            LandVehicle lv = LocalChair();
            if (lv == null)
            {
                return;
            }

            Open(lv, Key + " pressed");
            return;
        }

        // The !_lv test is Unity's destroyed-object check: a despawned chair compares equal to
        // null here even though the reference is still set.
        if (_lv == null || !_lv || !_lv.LocalPlayerIsDriver)
        {
            // Left the chair - close quietly.
            Close("left the wheelchair");
            return;
        }

        if (GameInput.IsTyping)
        {
            return;
        }

        if (Input.GetKeyDown(Key))
        {
            Close(Key + " pressed");
            return;
        }

        if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow))
        {
            Move(-1);
        }

        if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow))
        {
            Move(1);
        }

        if (Input.GetKeyDown(KeyCode.A))
        {
            Cycle(-1);
        }

        if (Input.GetKeyDown(KeyCode.D))
        {
            Cycle(1);
        }

        Draw();
        HoldOrbit();
    }

    /// <summary>
    /// While the menu is open, report the right mouse button as held on
    /// GameInput, so the camera orbits with the mouse. Once per frame;
    /// <see cref="ReleaseOrbit"/> replays the release on close.
    /// </summary>
    private static void HoldOrbit()
    {
        if (!Singleton<GameInput>.InstanceExists)
        {
            if (!_orbitWarned)
            {
                _orbitWarned = true;
                Core.Log.Warning("[Menu] no GameInput - the camera orbits only with the right button held.");
            }

            return;
        }

        GameInput gameInput = Singleton<GameInput>.Instance;
        GameInput.ButtonCode code = GameInput.ButtonCode.RightMouseButton;

        // A press already in buttonsDown is left alone and not marked as the menu's own. This way
        // ReleaseOrbit never removes a hold it did not add.
        if (gameInput.buttonsDown.Contains(code))
        {
            // The button is already down - leave it as it is.
            return;
        }

        gameInput.buttonsDown.Add(code);

        // The press is also added to buttonsDownThisFrame, so code that waits for a fresh press
        // sees one on the first frame. The Contains check keeps it from being added twice.
        if (!gameInput.buttonsDownThisFrame.Contains(code))
        {
            gameInput.buttonsDownThisFrame.Add(code);
        }

        if (!_orbit)
        {
            Core.Log.Msg("[Menu] the camera orbits with the mouse while the menu is open.");
        }

        _orbit = true;
    }

    /// <summary>Releases the menu's own synthetic right hold on close; a
    /// hold the player genuinely has in their hand stays untouched.</summary>
    private static void ReleaseOrbit(string why)
    {
        if (!_orbit)
        {
            return;
        }

        _orbit = false;

        if (!Singleton<GameInput>.InstanceExists)
        {
            Core.Log.Warning("[Menu] GameInput is gone - nothing to release (" + why + ").");
            return;
        }

        // If the player is really holding the right button when the menu shuts, the press stays in
        // GameInput. Only the synthetic hold is ever removed.
        if (Input.GetMouseButton(1))
        {
            // Still genuinely held from real input: do not rip the press away.
            Core.Log.Msg("[Menu] right button is really held - the camera keeps orbiting (" + why + ").");
            return;
        }

        GameInput gameInput = Singleton<GameInput>.Instance;
        gameInput.buttonsDown.Remove(GameInput.ButtonCode.RightMouseButton);
        // The release is queued in buttonsUpThisFrame so listeners see the button go up, not just
        // vanish from the held set.
        gameInput.buttonsUpThisFrame.Add(GameInput.ButtonCode.RightMouseButton);
        Core.Log.Msg("[Menu] camera back to right-click orbit (" + why + ").");
    }

    /// <summary>
    /// The wheelchair the local player is driving, or null.
    /// </summary>
    internal static LandVehicle LocalChair()
    {
        Player p = Player.Local;
        NetworkObject cur = p != null ? p.CurrentVehicle : null;
        LandVehicle lv = cur != null ? cur.GetComponent<LandVehicle>() : null;

        return lv != null && Chair.WheelchairType.Is(lv) && lv.LocalPlayerIsDriver
            ? lv
            : null;
    }

    /// <summary>
    /// Opens the menu for <paramref name="lv"/>.
    /// </summary>
    /// <param name="lv">The wheelchair being driven.</param>
    /// <param name="why">Who is calling, for the log.</param>
    /// <returns>True when the panel is up; the reason is logged otherwise.</returns>
    internal static bool Open(LandVehicle lv, string why)
    {
        if (lv == null)
        {
            Core.Log.Warning("[Menu] open (" + why + "): you are not driving a wheelchair.");
            return false;
        }

        BuildRows();

        // The rows are built first. If the canvas fails, _lv is never set and the chair is never
        // locked, so the menu stays shut.
        if (!EnsureCanvas())
        {
            return false;
        }

        _lv = lv;
        // _lv is set before Lock, so IsOpen is true from here on and Tick navigates instead of
        // reopening.
        Lock(lv, true, why);

        // The highlighted row is kept within the row list from a previous open. There are always
        // at least the four fixed rows, so Count - 1 is never negative.
        _row = Mathf.Clamp(_row, 0, _rows.Count - 1);

        _canvas.SetActive(true);
        Draw();

        Core.Log.Msg("[Menu] opened for net " + Net.Ids.Of(lv) + " (" + why + "), " + _rows.Count + " rows.");
        return true;
    }

    /// <summary>
    /// Closes the menu and hands the controls back. Safe to call when
    /// already closed.
    /// </summary>
    /// <param name="why">Who is calling, for the log.</param>
    internal static void Close(string why)
    {
        LandVehicle lv = _lv;
        // _lv is cleared before unlocking, so IsOpen is already false and a second Close only
        // logs.
        _lv = null;

        if (lv != null)
        {
            Lock(lv, false, why);
        }

        ReleaseOrbit(why);

        if (_canvas != null)
        {
            _canvas.SetActive(false);
        }

        Core.Log.Msg("[Menu] closed (" + why + ").");
    }

    /// <summary>Moves the highlight; wraps top to bottom and back.</summary>
    /// <param name="by">-1 for up, 1 for down.</param>
    internal static void Move(int by)
    {
        // Wrap example: with 20 rows, up from row 0 gives (0 - 1 + 20) % 20 = 19.
        if (_rows == null || _rows.Count == 0)
        {
            return;
        }

        _row = (_row + by + _rows.Count) % _rows.Count;
    }

    /// <summary>Moves the highlighted row's value; every pick asks the host.</summary>
    /// <param name="by">-1 for the previous value, 1 for the next.</param>
    internal static void Cycle(int by)
    {
        if (_lv == null || _rows == null)
        {
            // With the menu shut or rows never built there is nothing to tune.
            return;
        }

        Row row = _rows[_row];

        int at = IndexOf(row, Current(row.Key));
        // The value steps with wrap-around. With 10 paints, going back from Stock (0) gives (0 - 1
        // + 10) % 10 = 9, the last one. A value not among the options counts as index 0, so
        // stepping from it lands next to Stock.
        int next = ((at < 0 ? 0 : at) + by + row.Options.Count) % row.Options.Count;
        KeyValuePair<string, string> pick = row.Options[next];

        // Shown at once: the host's echo arrives a round trip later, but the
        // pick is obvious the moment the key lands.
        _pending[row.Key] = (pick.Value, Time.time + 2f);

        if (!Garage.Request(_lv, row.Key, pick.Value, "menu"))
        {
            Core.Log.Warning("[Menu] " + row.Label + " -> " + pick.Key + " was refused (reason above).");
            return;
        }

        Core.Log.Msg("[Menu] " + row.Label + " -> " + pick.Key + " (" + row.Key + " = '" + pick.Value + "').");
    }

    /// <summary>
    /// A row's current value, preferring the value asked for but not yet
    /// echoed back - so a pick shows at once and never springs back.
    /// </summary>
    private static string Current(string key)
    {
        // A pending value counts only until its expiry. A stale entry is not removed; it just
        // stops winning.
        if (_pending.TryGetValue(key, out (string Value, float Until) waiting)
            && Time.time < waiting.Until)
        {
            return waiting.Value;
        }

        // A missing tuning value becomes "", which matches the Stock and Off options whose value
        // is empty.
        return ChassisApi.GetTuning(_lv, key) ?? "";
    }

    /// <summary>Position of a value among a row's options, or -1.</summary>
    private static int IndexOf(Row row, string value)
    {
        for (int i = 0; i < row.Options.Count; i++)
        {
            // A null value is compared as "", so it also finds Stock.
            if (string.Equals(row.Options[i].Value, value ?? "",
                    StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    // --- rows -------------------------------------------------------------

    /// <summary>Builds the rows once; part rows cover every slot that has parts.</summary>
    private static void BuildRows()
    {
        // Rows are built once per session. Horns and parts added later do not appear.
        if (_rows != null)
        {
            return;
        }

        _rows = new List<Row>();

        Row body = new() { Label = "Paint", Key = "paint" };
        Row trim = new() { Label = "Trim Paint", Key = "paint2" };
        foreach ((string label, string value) in Paints)
        {
            body.Options.Add(new KeyValuePair<string, string>(label, value));
            trim.Options.Add(new KeyValuePair<string, string>(label, value));
        }

        _rows.Add(body);
        _rows.Add(trim);

        Row neon = new() { Label = "Neon", Key = "neon" };
        foreach ((string label, string value) in Neons)
        {
            neon.Options.Add(new KeyValuePair<string, string>(label, value));
        }

        _rows.Add(neon);

        // Horn: Stock first, every defined horn, then the bicycle horn.
        Row horn = new() { Label = "Horn", Key = "horn" };
        horn.Options.Add(new KeyValuePair<string, string>("Stock", ""));
        foreach (Horns.Horn settings in Horns.All)
        {
            horn.Options.Add(new KeyValuePair<string, string>(settings.Label, settings.Name));
        }

        // The bicycle horn is always last, after every defined horn.
        horn.Options.Add(new KeyValuePair<string, string>("Bicycle Horn", "rollin_bicycle"));

        _rows.Add(horn);

        foreach (string slot in PartSlots)
        {
            AddSlot(slot);
        }

        foreach (string slot in StageSlots)
        {
            AddSlot(slot);
        }
    }

    /// <summary>Adds a row for one slot, with Stock and every part that fits it.</summary>
    private static void AddSlot(string slot)
    {
        // Key is the slot, not an index.
        Row row = new() { Label = Title(slot), Key = "part." + slot };
        row.Options.Add(new KeyValuePair<string, string>("Stock", ""));

        foreach (TuningPart part in Parts.All)
        {
            if (string.Equals(part.Slot, slot, StringComparison.OrdinalIgnoreCase))
            {
                row.Options.Add(new KeyValuePair<string, string>(part.Label, part.Id));
            }
        }

        // Stock is always present, so more than one option means at least one real part fits. A
        // slot with only Stock gets no row, and the later row indices shift.
        if (row.Options.Count > 1)
        {
            _rows.Add(row);
            return;
        }

        Core.Log.Warning("[Menu] slot '" + slot + "' has no parts - no row for it.");
    }

    /// <summary>Capitalises a slot word for a row label: spoiler -> Spoiler.</summary>
    private static string Title(string slot)
    {
        // An empty slot word is returned unchanged rather than indexing past its end.
        return slot.Length == 0
            ? slot
            : char.ToUpperInvariant(slot[0]) + slot.Substring(1);
    }

    // --- drawing ----------------------------------------------------------

    /// <summary>Writes the panel: every row, the marker on the highlighted one.</summary>
    private static void Draw()
    {
        if (_body == null || _lv == null)
        {
            return;
        }

        StringBuilder sb = new();
        sb.Append("<size=130%><b>ROLLIN GARAGE</b></size>\n");
        sb.Append("<color=#9AA3AD><size=80%>W/S row   A/D change   " + Key + " close   Free of charge</size></color>\n\n");

        for (int i = 0; i < _rows.Count; i++)
        {
            Row row = _rows[i];
            string value = Current(row.Key);

            // Show the option's label, not its raw value string.
            int at = IndexOf(row, value);
            // A value the row does not list, such as one set from elsewhere, is shown raw rather
            // than hidden.
            string show = at >= 0 ? row.Options[at].Key : value;

            bool current = i == _row;

            // A small gap before the parts and before the performance slots.
            if (i == 4 || i == 4 + PartSlotsShown())
            {
                sb.Append("<size=40%> </size>\n");
            }

            sb.Append(current ? "<color=#FFD24A>> " : "<color=#D8DEE6>  ");
            sb.Append(row.Label);
            sb.Append("</color>");
            // The value column starts at 46% of the text width, so values line up whatever the
            // label length.
            sb.Append("<pos=46%>");
            sb.Append(current ? "<color=#FFD24A>< " : "<color=#8D96A0>");
            sb.Append(show);
            sb.Append(current ? " ></color>" : "</color>");
            sb.Append('\n');
        }

        // The stats line appears only when the API returns stats for this chair.
        TuningStats stats = ChassisApi.TuningStatsOf(_lv);
        if (stats != null)
        {
            sb.Append("\n<color=#9AA3AD><size=75%>");
            sb.Append(stats);
            sb.Append("</size></color>");
        }

        _body.text = sb.ToString();
    }

    /// <summary>How many part rows are on screen (for the spacing gap).</summary>
    private static int PartSlotsShown()
    {
        int n = 0;
        foreach (Row r in _rows)
        {
            foreach (string slot in PartSlots)
            {
                // Only part slots are counted, not performance slots. The result places the second
                // gap right after the last part row.
                if (r.Key == "part." + slot)
                {
                    n++;
                    break;
                }
            }
        }

        return n;
    }

    // --- canvas -----------------------------------------------------------

    /// <summary>
    /// Builds the screen-space canvas once: a dark panel on the right edge
    /// with an accent bar and the text inside it.
    /// </summary>
    /// <returns>Whether the canvas is up.</returns>
    private static bool EnsureCanvas()
    {
        if (_canvas != null)
        {
            return true;
        }

        try
        {
            _canvas = new GameObject("RollinTuningMenu");
            // The canvas is built once and survives scene loads. Open and Close only toggle it.
            UnityEngine.Object.DontDestroyOnLoad(_canvas);

            Canvas canvas = _canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the panel above overlay canvases with lower orders.
            canvas.sortingOrder = 400;

            CanvasScaler scaler = _canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height scales the panel by screen height only. At 2560x1440 everything is
            // 1440 / 1080 = 1.33 times larger, so the panel keeps the same share of the screen
            // height.
            scaler.matchWidthOrHeight = 1f;

            // The panel: right edge, vertical centre.
            GameObject panel = new("Panel");
            panel.transform.SetParent(_canvas.transform, false);

            RectTransform panelRt = panel.AddComponent<RectTransform>();
            // Both anchors at the right edge and mid-height pin the panel there whatever the
            // screen width.
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(1f, 0.5f);
            panelRt.pivot = new Vector2(1f, 0.5f);
            // This places the panel 48 units in from the right edge and 50 units above the middle,
            // in 1920x1080 reference units.
            panelRt.anchoredPosition = new Vector2(-48f, 50f);
            panelRt.sizeDelta = new Vector2(560f, 820f);

            Image background = panel.AddComponent<Image>();
            background.color = new Color(0.050f, 0.06f, 0.08f, 0.90f);
            // None of the images or the text take raycasts, so the panel never swallows mouse
            // input meant for the game.
            background.raycastTarget = false;

            // Accent bar down the panel's left edge, in yellow.
            GameObject accent = new("Accent");
            accent.transform.SetParent(panel.transform, false);

            RectTransform accentRt = accent.AddComponent<RectTransform>();
            accentRt.anchorMin = new Vector2(0f, 0f);
            accentRt.anchorMax = new Vector2(0f, 1f);
            accentRt.pivot = new Vector2(0f, 0.5f);
            // Zero height with top and bottom anchors stretches the bar over the panel's full
            // height, 6 units wide.
            accentRt.sizeDelta = new Vector2(6f, 0f);

            Image bar = accent.AddComponent<Image>();
            bar.color = new Color(1f, 0.82f, 0.29f, 1f);
            bar.raycastTarget = false;

            GameObject text = new("Body");
            text.transform.SetParent(panel.transform, false);

            RectTransform textRt = text.AddComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            // The left inset of 30 is larger than the right so the text clears the 6-unit accent
            // bar.
            textRt.offsetMin = new Vector2(30f, 22f);
            textRt.offsetMax = new Vector2(-22f, -22f);

            _body = text.AddComponent<TextMeshProUGUI>();

            TMP_FontAsset font = Font();
            if (font != null)
            {
                _body.font = font;
            }
            else
            {
                Core.Log.Warning("[Menu] no game font found - the menu uses TextMeshPro's default.");
            }

            _body.fontSize = 21f;
            _body.richText = true;
            // No wrapping, so each row stays one line and the <pos> column in Draw lines up.
            _body.enableWordWrapping = false;
            _body.alignment =
                TextAlignmentOptions.TopLeft | TextAlignmentOptions.Left;

            _body.color = Color.white;
            _body.raycastTarget = false;

            // The canvas starts hidden; Open shows it.
            _canvas.SetActive(false);

            Core.Log.Msg("[Menu] built the menu canvas, font " + (font != null ? font.name : "default") + ".");
            return true;
        }
        catch (Exception e)
        {
            Core.Log.Error("[Menu] building the menu failed - tuning stays on the console: " + e);

            // A half-built canvas is destroyed and both fields are cleared, so the next Open tries
            // again from scratch.
            if (_canvas != null)
            {
                UnityEngine.Object.Destroy(_canvas);
            }

            _canvas = null;
            _body = null;
            return false;
        }
    }

    /// <summary>
    /// The game's font: the first of the wanted font assets that is loaded,
    /// otherwise any loaded font asset.
    /// </summary>
    /// <returns>A font asset, or null when none are loaded.</returns>
    private static TMP_FontAsset Font()
    {
        // These names are searched in this order. If none is loaded, the first font asset found is
        // used.
        string[] wanted = { "OpenSans-SemiBold SDF", "OpenSans-Regular SDF", "LiberationSans SDF" };
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<TMP_FontAsset> all =
            Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

        foreach (string want in wanted)
        {
            foreach (TMP_FontAsset font in all)
            {
                if (font != null && font.name == want)
                {
                    return font;
                }
            }
        }

        // The fallback is any loaded asset; null only when no font asset is loaded at all.
        return all.Length > 0 ? all[0] : null;
    }

    // --- controls ---------------------------------------------------------

    /// <summary>
    /// Stands the chair still while the menu is open, or gives the controls
    /// back, through the vehicle's control override with zero throttle and
    /// steering.
    /// </summary>
    private static void Lock(LandVehicle lv, bool on, string why)
    {
        // Throttle and steering are zeroed on unlock too, so no held override value carries over
        // once the player's input takes over.
        lv.overrideControls = on;
        lv.throttleOverride = 0f;
        lv.steerOverride = 0f;

        Core.Log.Msg("[Menu] net " + Net.Ids.Of(lv) + (on ? " stands still while the menu is open" : " drives again") + " (" + why + ").");
    }
}
