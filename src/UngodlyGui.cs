/*
 * Draws a draggable, screen-scaled settings window with Unity's immediate-mode GUI. In it the user
 * switches tabs, edits config entries by kind (toggle, float, int, key shortcut) and reads runtime
 * counters and fault states. All state is static and shared. OpenWindow saves the cursor state,
 * Tick keeps the cursor free, tracks hover and rate-limits saving, and Close restores the cursor
 * and saves. Draw must run inside OnGUI; it builds styles lazily, sets the scale, fits the window
 * to the screen and hands DrawWindow to GUI.Window. Every edit goes through SetValue, which marks
 * Dirty so the next save writes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UngodlyDNO
{
    /// <summary>
    /// The in-game settings menu. Draws with Unity's immediate-mode GUI, re-themed
    /// with a dark, accented look and clearly separated tabs.
    /// </summary>
    public static class UngodlyGui
    {
        /// <summary>
        /// Fixed id passed to GUI.Window so IMGUI can match this window across frames; it must not
        /// collide with another window id used in the same GUI.
        /// </summary>
        private const int WindowId = 1430539855;
        /// <summary>
        /// Height of the header band in unscaled GUI units, and also the height of the drag handle,
        /// so only the header strip moves the window.
        /// </summary>
        private const float HeaderHeight = 58f;
        /// <summary>
        /// Index into UngodlyConfig.Tabs; it is kept across close and reopen, so the menu reopens
        /// on the last tab.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Scroll offset of the content panel, zeroed whenever the tab changes.
        /// </summary>
        private static Vector2 _scroll;
        /// <summary>
        /// The setting whose rebind button is armed, or null when no key capture is in progress;
        /// CaptureKey consumes it on the next real key press.
        /// </summary>
        private static SettingInfo _listening;
        /// <summary>
        /// Cursor lock and visibility captured by OpenWindow and written back by Close.
        /// </summary>
        private static CursorLockMode _savedLock;
        private static bool _savedVisible;
        /// <summary>
        /// Unscaled time before which Tick will not auto-save. Because SaveNow only updates it when
        /// it actually tries a save, saving is rate-limited rather than delayed: after a save at
        /// t=10, an edit at t=11 is written at t=13, while an edit at t=30 is written on the very
        /// next Tick.
        /// </summary>
        private static float _nextAutoSave;
        /// <summary>
        /// Frame number through which CanToggle stays false after a rebind, set two frames past the
        /// capture.
        /// </summary>
        private static int _blockToggleUntilFrame;

        public static bool Open { get; private set; }
        /// <summary>
        /// False while a rebind is armed and for two frames after one completes, so a key press
        /// taken as a new binding (possibly the menu key itself) is not also read as a menu toggle.
        /// </summary>
        public static bool CanToggle
        {
            get { return Time.frameCount > _blockToggleUntilFrame && _listening == null; }
        }

        // ---------------------------------------------------------------- state --

        public static void Toggle()
        {
            if (Open) Close();
            else OpenWindow();
        }

        /// <summary>
        /// Open the menu, remembering the game's cursor state so Close can restore it.
        /// </summary>
        public static void OpenWindow()
        {
            // Guarding against a second open keeps the saved cursor state from being overwritten
            // by the already-freed cursor.
            if (Open) return;
            _savedLock = Cursor.lockState;
            _savedVisible = Cursor.visible;
            Open = true;
            // Drops any capture left armed from an earlier session.
            _listening = null;
            EnforceCursor();
        }

        public static void Close()
        {
            // Without this guard, closing twice would reapply a stale cursor state and try a
            // needless save.
            if (!Open) return;
            Open = false;
            // Cleared at once so the flag is false before the next Tick runs.
            MouseOverWindow = false;
            _listening = null;
            Cursor.lockState = _savedLock;
            Cursor.visible = _savedVisible;
            // Pending edits are written on close without waiting for the auto-save timer.
            SaveNow();
        }

        /// <summary>
        /// The game manages its own cursor (in gameplay it locks the pointer and
        /// hides it), and would otherwise fight us every frame while the menu is up.
        /// Called repeatedly from Tick and Draw so the cursor stays free.
        /// </summary>
        public static void EnforceCursor()
        {
            // Only writes a property when it differs, so calling this every frame and every GUI
            // pass costs little.
            if (!Open) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        /// <summary>True while the pointer hovers the menu's own window.</summary>
        public static bool MouseOverWindow;

        /// <summary>
        /// Per-frame update. Mouse input has a bottom-left origin while GUI rects have a top-left
        /// origin, so y is flipped and then divided by the scale from the last Draw. Example:
        /// screen height 1080, mouse y 1000, scale 1 gives GUI y 80, inside the default window. The
        /// 0.01 floor avoids dividing by zero.
        /// </summary>
        public static void Tick()
        {
            if (Open)
            {
                Vector3 m = Input.mousePosition;
                MouseOverWindow = _rect.Contains(new Vector2(m.x, Screen.height - m.y) / Mathf.Max(_scale, 0.01f));
                EnforceCursor();
            }
            else
            {
                MouseOverWindow = false;
            }

            // Debounced auto-save.
            if (Dirty && Time.unscaledTime >= _nextAutoSave) SaveNow();
        }

        /// <summary>
        /// Set by SetValue and cleared only after a successful save, so a failed save stays pending
        /// and Tick retries it once the three-second wait has passed.
        /// </summary>
        public static bool Dirty;

        /// <summary>
        /// Returns without touching the timer when nothing is pending or no config file exists. On
        /// success or failure it schedules the next allowed save three seconds later; on failure it
        /// logs and leaves Dirty set.
        /// </summary>
        public static void SaveNow()
        {
            if (!Dirty || UngodlyConfig.File == null) return;
            try
            {
                UngodlyConfig.File.Save();
                Dirty = false;
            }
            catch (Exception e)
            {
                UngodlyPlugin.Log.LogWarning("[GUI] Could not save the config: " + e.Message);
            }
            _nextAutoSave = Time.unscaledTime + 3f;
        }

        // ---------------------------------------------------------------- draw ---

        private static Rect _rect = new Rect(60f, 40f, 880f, 740f);
        /// <summary>
        /// Last scale computed by Draw; Tick reads it to turn mouse pixels into window units.
        /// </summary>
        private static float _scale = 1f;

        /// <summary>
        /// The scale follows screen height against 1080 and is multiplied by the user setting.
        /// Example: 1440 high gives 1.333, and with GuiScale 1.5 the result is 2.0; 720 high gives
        /// 0.667, raised to 0.75.
        /// </summary>
        private static float ComputeScale()
        {
            float auto = Mathf.Clamp(Screen.height / 1080f, 0.75f, 3f);
            return Mathf.Clamp(auto * UngodlyConfig.GuiScale.Value, 0.5f, 4f);
        }

        /// <summary>
        /// Must be called from OnGUI. After the matrix is set, all layout below is in unscaled
        /// units, and the matrix is restored before returning.
        /// </summary>
        public static void Draw()
        {
            if (!Open) return;

            EnsureStyles();
            EnforceCursor();
            _scale = ComputeScale();

            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(_scale, _scale, 1f));

            // The screen measured in scaled units. At 1920x1080 and scale 2 this is 960x540, so
            // the window becomes 880 wide and 520 high.
            float w = Screen.width / _scale, h = Screen.height / _scale;

            // Clamp the window fully inside the screen.
            _rect.width = Mathf.Min(880f, w - 20f);
            _rect.height = Mathf.Min(740f, h - 20f);
            // The Max keeps the clamp range valid when the window is as wide as the screen allows.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, w - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, h - _rect.height));

            // A lower depth draws above other OnGUI scripts.
            GUI.depth = -10000;
            // GUI.Window returns the rect as moved by DragWindow; storing it back keeps the drag
            // across frames.
            _rect = GUI.Window(WindowId, _rect, DrawWindow, GUIContent.none, _window);

            // Restoring the matrix keeps the scale from leaking into other GUI code drawn later in
            // the same pass.
            GUI.matrix = old;
        }

        /// <summary>
        /// Window callback, drawn in coordinates relative to the window and run for every GUI
        /// event. The background is drawn before the key capture check.
        /// </summary>
        private static void DrawWindow(int id)
        {
            GUI.DrawTexture(new Rect(0, 0, _rect.width, _rect.height), _texWindow);
            // Capture runs before any control is drawn, so a key press taken as a binding is
            // consumed before buttons can react to it.
            CaptureKey();
            if (!Open) return;
            GUI.DrawTexture(new Rect(0, 0, _rect.width, HeaderHeight), _texHeader);
            // Two-unit accent line along the bottom edge of the header.
            GUI.DrawTexture(new Rect(0, 56f, _rect.width, 2f), _texAccent);

            GUI.Label(new Rect(16f, 6f, _rect.width - 170f, 28f), "Ungodly Diplomacy AI  v1.0.1", _title);
            GUI.Label(new Rect(16f, 32f, _rect.width - 170f, 20f), "Ungodly madly vastly enhanced, advanced, and improved  -  by JalvaRix (MelvaTec)", _subtitle);

            // Returns right after closing so nothing else is laid out for a closed menu.
            if (GUI.Button(new Rect(_rect.width - 146f, 14f, 130f, 30f), "Close  (" + UngodlyConfig.MenuKey.Value + ")", _button))
            { Close(); return; }

            // Tabs
            string[] tabs = UngodlyConfig.Tabs;
            // Tabs share the width equally. Example: window 880 with 4 tabs gives 212 each, drawn
            // 208 wide for a 4-unit gap.
            float tabW = (_rect.width - 32f) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                bool on = i == _tab;
                if (GUI.Button(new Rect(16f + i * tabW, 68f, tabW - 4f, 32f), tabs[i], on ? _tabOn : _tabOff))
                {
                    // Switching tabs resets scrolling and disarms any rebind so a capture armed on
                    // the old tab cannot fire unseen.
                    _tab = i;
                    _scroll = Vector2.zero;
                    _listening = null;
                }
            }

            // Panel
            float panelY = 110f;
            // Header and tab strip take the top 110 units, and 54 are left for the footer below
            // the panel.
            Rect panel = new Rect(16f, panelY, _rect.width - 32f, _rect.height - panelY - 54f);
            GUI.DrawTexture(panel, _texPanel);

            GUILayout.BeginArea(new Rect(panel.x + 8f, panel.y + 8f, panel.width - 16f, panel.height - 16f));
            // The vertical scrollbar is always shown so the content width does not jump when a tab
            // grows past the panel.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true);

            string current = tabs[_tab];
            // The tab named "Status" is special-cased. Any other name lists the settings whose Tab
            // matches it, so a tab with no matching settings shows an empty panel.
            if (current == "Status") DrawStatus();
            else DrawSettings(current);

            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // Footer
            float footerY = _rect.height - 44f;
            float x = 16f;
            // The reset button exists only for settings tabs, and the footer label moves right by
            // 222 only when the button is shown.
            if (current != "Status")
            {
                if (GUI.Button(new Rect(x, footerY, 210f, 30f), "Reset this tab to defaults", _button))
                    ResetTab(current);
                x += 222f;
            }
            GUI.Label(new Rect(x, footerY, _rect.width - x - 16f, 30f),
                "Changes apply instantly and are saved to BepInEx/config/com.jalvarix.ungodlydiplomacyai.cfg",
                _footer);

            // Called last so the Close and tab buttons get their clicks first; only the header
            // strip acts as the drag handle.
            GUI.DragWindow(new Rect(0, 0, _rect.width, HeaderHeight));
        }

        /// <summary>
        /// Settings appear in the order of UngodlyConfig.All.
        /// </summary>
        private static void DrawSettings(string tab)
        {
            List<SettingInfo> items = UngodlyConfig.All;
            for (int i = 0; i < items.Count; i++)
            {
                SettingInfo s = items[i];
                if (s.Tab != tab) continue;
                DrawRow(s);
            }
        }

        private static void DrawRow(SettingInfo s)
        {
            GUILayout.BeginVertical(_row);
            GUILayout.BeginHorizontal();
            GUILayout.Label(s.Label, _label, GUILayout.Width(250f));

            switch (s.Kind)
            {
                case SettingKind.Toggle: DrawToggle(s); break;
                case SettingKind.Slider: DrawFloat(s); break;
                case SettingKind.IntSlider: DrawInt(s); break;
                // Any kind other than the three slider and toggle kinds is drawn as a key
                // shortcut.
                default: DrawKey(s); break;
            }

            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Default", _button, GUILayout.Width(78f)))
                SetValue(s, s.Entry.DefaultValue);
            GUILayout.EndHorizontal();
            GUILayout.Label(RangeText(s), _range);
            GUILayout.Label(s.Explain, _desc);
            GUILayout.EndVertical();
            GUILayout.Space(6f);
        }

        /// <summary>
        /// The entry's boxed value must be a bool; clicking writes its inverse.
        /// </summary>
        private static void DrawToggle(SettingInfo s)
        {
            bool value = (bool)s.Entry.BoxedValue;
            if (GUILayout.Button(value ? "ON" : "OFF", value ? _toggleOn : _toggleOff, GUILayout.Width(96f)))
                SetValue(s, !value);
        }

        /// <summary>
        /// Three inputs act in order. The minus button steps from the stored value, the slider's
        /// result replaces that only if the user moved it, and the plus button steps from there.
        /// Snap then clamps and aligns the result. Example: range 0 to 2, step 0.25, value 1, plus
        /// pressed gives 1.25.
        /// </summary>
        private static void DrawFloat(SettingInfo s)
        {
            float value = (float)s.Entry.BoxedValue;
            float next = value;

            if (GUILayout.Button("-", _button, GUILayout.Width(30f))) next = value - s.Step;
            float slid = GUILayout.HorizontalSlider(next, s.Min, s.Max, _slider, _thumb, GUILayout.Width(250f));
            // The tolerance stops float noise from the slider being read as a move, which would
            // undo a button step in the same pass.
            if (Mathf.Abs(slid - next) > 0.000001f) next = slid;
            if (GUILayout.Button("+", _button, GUILayout.Width(30f))) next = next + s.Step;

            next = Snap(next, s);
            GUILayout.Label(next.ToString("0.###", CultureInfo.InvariantCulture), _value, GUILayout.Width(70f));

            // Writing only on a real change keeps Dirty from being set every frame.
            if (Mathf.Abs(next - value) > 0.000001f) SetValue(s, next);
        }

        /// <summary>
        /// Same flow as DrawFloat, with a step of 1 and rounding instead of Snap.
        /// </summary>
        private static void DrawInt(SettingInfo s)
        {
            int value = (int)s.Entry.BoxedValue;
            float next = value;

            if (GUILayout.Button("-", _button, GUILayout.Width(30f))) next = value - 1;
            float slid = GUILayout.HorizontalSlider(next, s.Min, s.Max, _slider, _thumb, GUILayout.Width(250f));
            if (Mathf.Abs(slid - next) > 0.000001f) next = slid;
            if (GUILayout.Button("+", _button, GUILayout.Width(30f))) next = next + 1f;

            // Example: the slider dragged to 3.6 in a range of 0 to 10 rounds to 4; pressing minus
            // at Min gives Min-1, which is clamped back to Min.
            int final = Mathf.Clamp(Mathf.RoundToInt(next), (int)s.Min, (int)s.Max);
            GUILayout.Label(final.ToString(CultureInfo.InvariantCulture), _value, GUILayout.Width(70f));

            if (final != value) SetValue(s, final);
        }

        /// <summary>
        /// Clicking only arms the capture; the binding itself is written by CaptureKey on a later
        /// key press.
        /// </summary>
        private static void DrawKey(SettingInfo s)
        {
            KeyboardShortcut current = (KeyboardShortcut)s.Entry.BoxedValue;
            string label = _listening == s ? "Press a key...  (Esc cancels)" : current.ToString();
            if (GUILayout.Button(label, _button, GUILayout.Width(300f))) _listening = s;
        }

        /// <summary>
        /// Catches the next key press while a rebind button is armed. Escape cancels the
        /// capture instead of being bound. Plain modifier taps record nothing.
        /// </summary>
        private static void CaptureKey()
        {
            if (_listening == null) return;
            Event e = Event.current;
            // Only KeyDown events with a real key code count, so mouse, repaint and character-only
            // key events pass through while the capture stays armed.
            if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;

            KeyCode key = e.keyCode;
            // Escape disarms without binding and is consumed so nothing else reacts to it.
            if (key == KeyCode.Escape) { _listening = null; e.Use(); return; }
            // A lone modifier is ignored and not consumed; the capture stays armed until a
            // non-modifier key arrives with the modifiers held.
            if (key == KeyCode.LeftControl || key == KeyCode.RightControl ||
                key == KeyCode.LeftAlt || key == KeyCode.RightAlt ||
                key == KeyCode.LeftShift || key == KeyCode.RightShift) return;

            // Modifiers come from the event flags and are always recorded as the left-side key.
            // Example: holding right Ctrl and Shift and pressing F5 stores F5 with LeftControl and
            // LeftShift.
            List<KeyCode> mods = new List<KeyCode>();
            if (e.control) mods.Add(KeyCode.LeftControl);
            if (e.alt) mods.Add(KeyCode.LeftAlt);
            if (e.shift) mods.Add(KeyCode.LeftShift);
            SetValue(_listening, new KeyboardShortcut(key, mods.ToArray()));
            _listening = null;
            _blockToggleUntilFrame = Time.frameCount + 2;
            e.Use();
        }

        /// <summary>
        /// The value is clamped, moved to the nearest Min + n*Step, clamped again and rounded to
        /// three decimals to remove float drift. Example: Min 0.5, Step 0.2, 1.03 gives n = 3 and
        /// 1.1. The second clamp matters when the range is not a multiple of the step: Min 0, Max
        /// 1, Step 0.6 turns 1 into 1.2, which is clamped back to 1.
        /// </summary>
        private static float Snap(float value, SettingInfo s)
        {
            float v = Mathf.Clamp(value, s.Min, s.Max);
            if (s.Step > 0f)
                v = s.Min + Mathf.Round((v - s.Min) / s.Step) * s.Step;
            v = Mathf.Clamp(v, s.Min, s.Max);
            return (float)Math.Round(v, 3);
        }

        /// <summary>
        /// If the assignment throws, the error is logged and Dirty is left unchanged, so nothing
        /// extra is saved.
        /// </summary>
        private static void SetValue(SettingInfo s, object value)
        {
            try { s.Entry.BoxedValue = value; Dirty = true; }
            catch (Exception e) { UngodlyPlugin.Log.LogWarning("[GUI] Could not set " + s.Label + ": " + e.Message); }
        }

        /// <summary>
        /// Restores every setting on the given tab to its default, each through SetValue.
        /// </summary>
        private static void ResetTab(string tab)
        {
            List<SettingInfo> items = UngodlyConfig.All;
            for (int i = 0; i < items.Count; i++)
                if (items[i].Tab == tab)
                    SetValue(items[i], items[i].Entry.DefaultValue);
        }

        /// <summary>
        /// The text matches each kind's display: three decimals for floats, whole numbers for ints,
        /// ON/OFF for toggles.
        /// </summary>
        private static string RangeText(SettingInfo s)
        {
            switch (s.Kind)
            {
                case SettingKind.Toggle: return "Range: OFF / ON    Default: " + ((bool)s.Entry.DefaultValue ? "ON" : "OFF");
                case SettingKind.Slider:
                    return "Range: " + s.Min.ToString("0.###", CultureInfo.InvariantCulture) +
                        " to " + s.Max.ToString("0.###", CultureInfo.InvariantCulture) +
                        "    Default: " + ((float)s.Entry.DefaultValue).ToString("0.###", CultureInfo.InvariantCulture);
                case SettingKind.IntSlider:
                    return "Range: " + ((int)s.Min).ToString(CultureInfo.InvariantCulture) +
                        " to " + ((int)s.Max).ToString(CultureInfo.InvariantCulture) +
                        "    Default: " + ((int)s.Entry.DefaultValue).ToString(CultureInfo.InvariantCulture);
                default:
                    // A key shortcut default is shown through its string form.
                    return "Any key, optionally with Ctrl / Alt / Shift    Default: " + s.Entry.DefaultValue;
            }
        }

        // ----------------------------------------------------------- status tab --

        private static void DrawStatus()
        {
            // All values are read again on every GUI pass, so the tab shows live counts while it
            // is open.
            Section("Systems");
            Row("Game world", UngodlyRuntime.WorldStatus);
            Row("Combat AI", UngodlyRuntime.Describe(UngodlyRuntime.AiActive, UngodlyRuntime.AiFaulted, UngodlyConfig.AiEnabled.Value));
            Row("Pathfinding", UngodlyRuntime.Describe(UngodlyRuntime.PathActive, UngodlyRuntime.PathFaulted, UngodlyConfig.PathEnabled.Value));
            Row("Ballistics", UngodlyRuntime.Describe(UngodlyRuntime.BallisticsActive, UngodlyRuntime.BallisticsFaulted, UngodlyConfig.BallisticsEnabled.Value));
            Row("No-Teleport guard", UngodlyRuntime.Describe(UngodlyRuntime.GuardActive, UngodlyRuntime.GuardFaulted, UngodlyConfig.NoTeleportEnabled.Value));
            // Shows a running count when the coroutine bridge is active, otherwise the fallback.
            Row("Coroutines", UngodlyRuntime.MecActive
                ? "ACTIVE on MEC Pro - " + MecBridge.Running + " game coroutine(s) running"
                : "off - Unity coroutines");

            Row("Harmony patches", UngodlyPatches.Applied + " applied, " + UngodlyPatches.Failed + " failed, wheel sites rewritten: " + UngodlyPatches.ScrollSites);
            Row("Menu key", UngodlyFrontEnd.HotkeyStatus);
            Row("Update drivers", UngodlyFrontEnd.DriverStatus);

            Section("Combat AI");
            Row("Unit brain updates", UngodlyStats.AiTicks.ToString("N0", CultureInfo.InvariantCulture));
            Row("Utility-scored target picks", UngodlyStats.AiScored.ToString("N0", CultureInfo.InvariantCulture));
            Row("Kiting retreats", UngodlyStats.AiKites.ToString("N0", CultureInfo.InvariantCulture));
            Row("Healer triage picks", UngodlyStats.AiTriage.ToString("N0", CultureInfo.InvariantCulture));
            Row("AI errors", UngodlyStats.AiErrors.ToString("N0", CultureInfo.InvariantCulture));

            Section("Pathfinding");
            Row("New routes solved", UngodlyStats.PathNew.ToString("N0", CultureInfo.InvariantCulture));
            Row("Routes reused from cache", UngodlyStats.PathReused.ToString("N0", CultureInfo.InvariantCulture));
            Row("Unreachable targets answered", UngodlyStats.PathInvalid.ToString("N0", CultureInfo.InvariantCulture));
            Row("Flow fields built", UngodlyStats.PathFields.ToString("N0", CultureInfo.InvariantCulture));
            Row("Requests deferred to next frame", UngodlyStats.PathDeferred.ToString("N0", CultureInfo.InvariantCulture));
            Row("Pathfinding errors", UngodlyStats.PathErrors.ToString("N0", CultureInfo.InvariantCulture));

            Section("Ballistics");
            Row("Shots re-solved", UngodlyStats.BalSolved.ToString("N0", CultureInfo.InvariantCulture));
            Row("Shots leading a moving target", UngodlyStats.BalLead.ToString("N0", CultureInfo.InvariantCulture));
            Row("Arcs raised over obstacles", UngodlyStats.BalArcsRaised.ToString("N0", CultureInfo.InvariantCulture));
            Row("Multishot patterns kept", UngodlyStats.BalMultishotKept.ToString("N0", CultureInfo.InvariantCulture));
            Row("Ballistics errors", UngodlyStats.BalErrors.ToString("N0", CultureInfo.InvariantCulture));

            Section("No-Teleport & Coroutines");
            Row("Teleports blocked", UngodlyStats.TpBlocked.ToString("N0", CultureInfo.InvariantCulture));
            Row("Guard errors", UngodlyStats.TpErrors.ToString("N0", CultureInfo.InvariantCulture));
            Row("Coroutines moved to MEC Pro", UngodlyStats.CrRedirected.ToString("N0", CultureInfo.InvariantCulture));
            Row("Coroutine errors", UngodlyStats.CrErrors.ToString("N0", CultureInfo.InvariantCulture));

            // Shown as read, without formatting.
            Row("Last error", UngodlyStats.LastError);

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            // Only clears fault flags; the counters are kept.
            if (GUILayout.Button("Clear faults and retry", _button, GUILayout.Width(220f))) UngodlyRuntime.ClearFaults();
            // Resets the counters and also clears faults, so the Status figures start fresh.
            if (GUILayout.Button("Reset counters", _button, GUILayout.Width(160f))) { UngodlyStats.Reset(); UngodlyRuntime.ClearFaults(); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Label("If a system ever shows FAULTED, the original game system has taken over automatically so your match keeps running. 'Clear faults and retry' hands control back to the Ungodly system.", _desc);
        }

        /// <summary>
        /// Adds a gap above each heading to separate the groups.
        /// </summary>
        private static void Section(string title)
        {
            GUILayout.Space(8f);
            GUILayout.Label(title, _section);
        }

        /// <summary>
        /// Fixed 300-unit name column so the values line up in one column.
        /// </summary>
        private static void Row(string name, string value)
        {
            GUILayout.BeginHorizontal(_row);
            GUILayout.Label(name, _label, GUILayout.Width(300f));
            GUILayout.Label(value, _desc);
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------- styles ---

        private static readonly Color Accent = new Color(0.93f, 0.66f, 0.20f, 1f);
        private static readonly Color TextMain = new Color(0.95f, 0.95f, 0.97f, 1f);
        private static readonly Color TextSoft = new Color(0.76f, 0.79f, 0.84f, 1f);

        /// <summary>
        /// Builds a 1x1 texture that IMGUI stretches as a flat fill. Apply uploads the pixel, and
        /// HideAndDontSave keeps the texture out of the hierarchy and from being unloaded as
        /// unused.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Created once by EnsureStyles and reused on every pass.
        /// </summary>
        private static Texture2D _texWindow, _texHeader, _texPanel, _texRow, _texTabOff, _texTabOn;
        private static Texture2D _texButton, _texButtonHover, _texOn, _texOff, _texAccent;

        private static GUIStyle _window, _title, _subtitle, _tabOff, _tabOn, _label, _value, _range;
        private static GUIStyle _desc, _row, _button, _toggleOn, _toggleOff, _section, _footer, _slider, _thumb;

        /// <summary>
        /// Run lazily from Draw because it reads GUI.skin, which Unity allows only during OnGUI.
        /// </summary>
        private static void EnsureStyles()
        {
            // A destroyed texture compares equal to null under Unity's rules, so it causes the
            // whole set to be rebuilt.
            if (_texWindow != null && _window != null) return;

            _texWindow = Solid(new Color(0.075f, 0.085f, 0.105f, 1f));
            _texHeader = Solid(new Color(0.11f, 0.13f, 0.17f, 1f));
            _texPanel = Solid(new Color(0.095f, 0.11f, 0.14f, 1f));
            _texRow = Solid(new Color(0.13f, 0.15f, 0.19f, 1f));
            _texTabOff = Solid(new Color(0.16f, 0.19f, 0.24f, 1f));
            _texTabOn = Solid(Accent);
            _texButton = Solid(new Color(0.20f, 0.24f, 0.30f, 1f));
            _texButtonHover = Solid(new Color(0.27f, 0.32f, 0.40f, 1f));
            _texOn = Solid(new Color(0.18f, 0.55f, 0.30f, 1f));
            _texOff = Solid(new Color(0.45f, 0.18f, 0.18f, 1f));
            _texAccent = Solid(Accent);

            _window = new GUIStyle();
            _window.normal.background = _texWindow;
            // GUI.Window draws a focused window with onNormal, so both states need the background
            // to avoid a look change on focus.
            _window.onNormal.background = _texWindow;
            _window.padding = new RectOffset(0, 0, 0, 0);

            _title = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Accent;

            _subtitle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Italic };
            _subtitle.normal.textColor = TextSoft;

            _tabOff = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _tabOff.normal.background = _texTabOff;
            _tabOff.hover.background = _texButtonHover;
            _tabOff.active.background = _texTabOn;
            _tabOff.normal.textColor = TextMain;
            _tabOff.hover.textColor = TextMain;

            // Copies the inactive tab style so font, size and alignment match, then overrides only
            // the colours.
            _tabOn = new GUIStyle(_tabOff);
            _tabOn.normal.background = _texTabOn;
            _tabOn.hover.background = _texTabOn;
            // Dark text keeps the label readable on the accent background.
            _tabOn.normal.textColor = new Color(0.08f, 0.08f, 0.10f, 1f);
            _tabOn.hover.textColor = _tabOn.normal.textColor;

            _label = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true };
            _label.normal.textColor = TextMain;

            _value = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            _value.normal.textColor = Accent;

            _range = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Italic };
            _range.normal.textColor = Accent;

            _desc = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _desc.normal.textColor = TextSoft;

            _section = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            _section.normal.textColor = Accent;

            _footer = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _footer.normal.textColor = TextSoft;

            _row = new GUIStyle();
            _row.normal.background = _texRow;
            _row.padding = new RectOffset(12, 12, 8, 8);
            _row.margin = new RectOffset(0, 8, 2, 2);

            _button = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
            _button.normal.background = _texButton;
            _button.hover.background = _texButtonHover;
            _button.active.background = _texAccent;
            _button.normal.textColor = TextMain;
            _button.hover.textColor = TextMain;
            _button.active.textColor = new Color(0.08f, 0.08f, 0.10f, 1f);

            _toggleOn = new GUIStyle(_button);
            _toggleOn.normal.background = _texOn;
            _toggleOn.hover.background = _texOn;

            _toggleOff = new GUIStyle(_button);
            _toggleOff.normal.background = _texOff;
            _toggleOff.hover.background = _texOff;

            // The slider track uses the button fill; the thumb below uses the accent colour in
            // every state.
            _slider = new GUIStyle(GUI.skin.horizontalSlider);
            _slider.normal.background = _texButton;

            _thumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
            _thumb.normal.background = _texAccent;
            _thumb.hover.background = _texAccent;
            _thumb.active.background = _texAccent;
        }
    }
}
