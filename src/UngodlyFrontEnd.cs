/*
 * Keeps a mod menu's per-frame work and its toggle hotkey running even if any one of several
 * drivers stops: the BepInEx plugin, a hidden persistent MonoBehaviour host, and a subsystem added
 * to Unity's PlayerLoop. Each driver calls FrameUpdate with its FrontEndSource, which records that
 * the driver is alive and then does the real work only for the first caller in each frame. That
 * work repairs the host, polls the hotkey, ticks the GUI and, every 60 frames, runs watchdogs that
 * restart the loop hook and the MEC watcher coroutine and log stalls. Hotkey presses come from
 * Unity Input or from IMGUI key events. The two paths share latch state, so one physical press
 * toggles the window once. Initialize records the start time that the uptime-based warnings
 * measure from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using MEC;
using Unity.Entities;
using UnityEngine;
using UnityEngine.LowLevel;

namespace UngodlyDNO
{
    // Two independent drivers keep the menu working:
    //
    //   * UngodlyUiHost - a small MonoBehaviour on its own HideFlags.HideAndDontSave GameObject,
    //     separate from the BepInEx plugin object.
    //   * UngodlyFrontEnd's PlayerLoop hook - a custom subsystem appended at the end of Unity's
    //     PlayerLoop Update phase.
    //
    // Both call FrameUpdate, which runs at most once per frame.
    //
    // Toggle input: Unity's Input class is polled first; the IMGUI keyboard event path reads the
    // same KeyboardShortcut. Either path fires the toggle.
    public static class HotkeyMatcher
    {
        // Main key pressed this frame and every modifier (or its left/right twin) held.
        // A modifier equal to the main key is ignored.
        public static bool Matches(KeyCode main, IList<KeyCode> modifiers, Func<KeyCode, bool> isDown, Func<KeyCode, bool> isHeld)
        {
            // isDown is an edge test; PollHotkey passes SafeDown, which wraps Input.GetKeyDown, so
            // a key held from an earlier frame does not match.
            if (main == KeyCode.None || !isDown(main))
            {
                return false;
            }
            // A null modifier list means the main key press alone is enough.
            if (modifiers != null)
            {
                for (int i = 0; i < modifiers.Count; i++)
                {
                    KeyCode modifier = modifiers[i];
                    if (modifier != main && !ModifierHeld(modifier, isHeld))
                    {
                        return false;
                    }
                }
            }
            // Keys held beyond the listed modifiers never block a match, so a stray held key does
            // not stop the toggle.
            return true;
        }

        public static bool ModifierHeld(KeyCode modifier, Func<KeyCode, bool> isHeld)
        {
            KeyCode twin = Twin(modifier);
            // For example, a LeftControl modifier is satisfied by holding RightControl; a key with
            // no twin is checked only by itself.
            return isHeld(modifier) || (twin != KeyCode.None && isHeld(twin));
        }

        public static KeyCode Twin(KeyCode key)
        {
            // Only paired left/right modifier keys have a twin; every other key, including AltGr,
            // maps to None.
            switch (key)
            {
                case KeyCode.LeftControl:
                    return KeyCode.RightControl;
                case KeyCode.RightControl:
                    return KeyCode.LeftControl;
                case KeyCode.LeftShift:
                    return KeyCode.RightShift;
                case KeyCode.RightShift:
                    return KeyCode.LeftShift;
                case KeyCode.LeftAlt:
                    return KeyCode.RightAlt;
                case KeyCode.RightAlt:
                    return KeyCode.LeftAlt;
                case KeyCode.LeftCommand:
                    return KeyCode.RightCommand;
                case KeyCode.RightCommand:
                    return KeyCode.LeftCommand;
                case KeyCode.LeftWindows:
                    return KeyCode.RightWindows;
                case KeyCode.RightWindows:
                    return KeyCode.LeftWindows;
                default:
                    return KeyCode.None;
            }
        }

        // Same semantics from an IMGUI Event's modifier flags.
        public static bool EventModifiersMatch(IList<KeyCode> modifiers, bool control, bool shift, bool alt, bool command)
        {
            if (modifiers == null)
            {
                // A null modifier list matches whatever flags the event carries.
                return true;
            }
            for (int i = 0; i < modifiers.Count; i++)
            {
                // IMGUI flags don't say which side was pressed, so both sides of a modifier map to
                // one flag, and the Windows keys count as command.
                switch (modifiers[i])
                {
                    case KeyCode.LeftControl:
                    case KeyCode.RightControl:
                        if (!control) return false;
                        break;
                    case KeyCode.LeftShift:
                    case KeyCode.RightShift:
                        if (!shift) return false;
                        break;
                    case KeyCode.LeftAlt:
                    case KeyCode.RightAlt:
                    case KeyCode.AltGr:
                        if (!alt) return false;
                        break;
                    case KeyCode.LeftCommand:
                    case KeyCode.RightCommand:
                    case KeyCode.LeftWindows:
                    case KeyCode.RightWindows:
                        if (!command) return false;
                        break;
                    default:
                        // A modifier that is not a control, shift, alt or command key can never
                        // match here, so such a shortcut only fires through Unity Input. Extra
                        // flags that the shortcut does not require are not rejected.
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Each Unity callback is wrapped in try/catch so an exception doesn't escape; only the first
    /// error of each host instance is logged.
    /// </summary>
    public sealed class UngodlyUiHost : MonoBehaviour
    {
        /// <summary>
        /// This flag is per instance, so a re-created host logs its first error again.
        /// </summary>
        private bool _errorReported;

        private void Update()
        {
            try
            {
                // If the plugin or the loop hook already ran this frame, FrameUpdate only records
                // liveness and returns.
                UngodlyFrontEnd.FrameUpdate(FrontEndSource.UiHost);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void LateUpdate()
        {
            try
            {
                // Runs in LateUpdate, after every script's Update in the frame.
                UngodlyGui.EnforceCursor();
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void OnGUI()
        {
            try
            {
                // The source tag tells OnGui which object delivered the IMGUI call.
                UngodlyFrontEnd.OnGui(FrontEndSource.UiHost);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        private void OnApplicationQuit()
        {
            UngodlyGui.SaveNow();
        }

        private void Report(Exception e)
        {
            // Later errors are dropped, so a failure that repeats every frame doesn't flood the
            // log.
            if (_errorReported)
            {
                return;
            }
            _errorReported = true;
            UngodlyPlugin.Log.LogError("[FrontEnd] UI host error: " + e);
        }
    }

    public static partial class UngodlyFrontEnd
    {
        // ---------------------------------------------------------------- host object

        private static GameObject _hostObject;
        /// <summary>
        /// Unity's overloaded == treats destroyed objects as null, so null checks on these fields
        /// also detect a host the game has destroyed.
        /// </summary>
        private static UngodlyUiHost _host;

        /// <summary>
        /// Alive means the object is active in the hierarchy and the component is enabled, not
        /// merely that both references exist.
        /// </summary>
        public static bool HostAlive =>
            _hostObject != null && _host != null && _hostObject.activeInHierarchy && _host.enabled;

        // ---------------------------------------------------------------- toggle edge detection

        private static int _lastFrame = -1;
        /// <summary>
        /// Set by Trigger and cleared only once the key is up on both paths. This stops a held key
        /// from toggling every frame, and stops the Input and IMGUI paths from both toggling on the
        /// same press.
        /// </summary>
        private static bool _latched;
        /// <summary>
        /// True between an IMGUI KeyDown and the matching KeyUp for the main key.
        /// </summary>
        private static bool _eventHeld;

        public static string LastDetection = "none yet";
        /// <summary>
        /// Detections always equals DetectionsInput plus DetectionsEvent, since Trigger increments
        /// exactly one of the two.
        /// </summary>
        public static int Detections;
        public static int DetectionsInput;
        public static int DetectionsEvent;

        /// <summary>
        /// Enum.GetValues returns alias names that share a numeric value, which is why
        /// ReportHeldKeys removes duplicates by value.
        /// </summary>
        private static readonly KeyCode[] AllKeyCodes =
            (KeyCode[])Enum.GetValues(typeof(KeyCode));

        // ---------------------------------------------------------------- per-source liveness

        private static readonly string[] SourceNames = { "BepInEx plugin object", "Ungodly UI host", "PlayerLoop hook" };
        /// <summary>
        /// All three arrays are indexed by (int)FrontEndSource and lined up with SourceNames, so
        /// Plugin, UiHost and PlayerLoop must stay 0, 1 and 2.
        /// </summary>
        private static readonly int[] LastSourceFrame = { -1, -1, -1 };
        private static readonly bool[] SourceSeen = new bool[3];
        private static readonly int[] LastGuiFrame = { -1, -1 };
        /// <summary>
        /// Set in Initialize; Watchdogs measures its 20-second thresholds from it.
        /// </summary>
        private static float _startTime;
        private static bool _guiSeen;
        /// <summary>
        /// Each flag makes its warning log at most once per session.
        /// </summary>
        private static bool _stallReported;
        private static bool _noGuiReported;
        private static bool _inputErrorReported;
        private static bool _loopErrorReported;
        private static bool _hostErrorReported;

        public static CoroutineHandle WatcherHandle;

        /// <summary>
        /// A count above zero tells EnsureHost that a new host replaces one that was destroyed.
        /// </summary>
        public static int HostCreations;
        public static int HostReactivations;
        public static int LoopInstalls;
        /// <summary>
        /// Refreshed on every EnsureLoopHook call, so it reports whether the marker is present
        /// right now.
        /// </summary>
        public static bool LoopInstalled;

        // ---------------------------------------------------------------- entry points

        public static void Initialize()
        {
            // Recorded first so uptime is measured from initialization rather than from
            // application start.
            _startTime = Time.realtimeSinceStartup;
            EnsureLoopHook();
            EnsureHost("start-up");
        }

        // Called by the BepInEx plugin's Update. Only guarantees: host object exists and is active.
        public static void Watchdog()
        {
            // Only EnsureHost and EnsureLoopHook run here; they restore the other two drivers even
            // while this plugin object still runs.
            EnsureHost(null);
            EnsureLoopHook();
        }

        // ---------------------------------------------------------------- the tick

        // Called by every driver; runs at most once per Unity frame (first caller wins).
        // Order: (1) keep the host alive, (2) poll the toggle before the GUI tick,
        // (3) run the GUI tick, (4) watchdog checks every 60 frames.
        public static void FrameUpdate(FrontEndSource source)
        {
            int frame = Time.frameCount;
            int i = (int)source;
            // Liveness is recorded before the once-per-frame check, so DriverStatus shows every
            // working driver as running even when another driver did the frame's work.
            LastSourceFrame[i] = frame;
            if (!SourceSeen[i])
            {
                SourceSeen[i] = true;
                UngodlyPlugin.Log.LogInfo("[FrontEnd] " + SourceNames[i] + " is driving frame updates (frame " + frame + ").");
            }

            // The hook is appended after Unity's own systems in the Update phase, and script
            // Update runs in that phase. A MonoBehaviour driver therefore usually wins, and the
            // hook does the work only when neither of them ran.
            if (frame == _lastFrame)
            {
                return;
            }
            _lastFrame = frame;

            // Repairing the host first keeps the UiHost driver available for the following frames.
            EnsureHost(null);
            // Polling before the tick lets UngodlyGui.Tick see a toggle in the same frame.
            PollHotkey(frame);
            UngodlyGui.Tick();
            // Only the winning caller reaches this point, so watchdogs run once on frames 60, 120,
            // 180 and so on, provided some driver ran on that frame.
            if (frame % 60 == 0)
            {
                Watchdogs(frame, source);
            }
        }

        private static List<KeyCode> ModifiersOf(KeyboardShortcut shortcut)
        {
            // Returns a fresh list, so ReportHeldKeys can add the main key without affecting the
            // shortcut.
            return new List<KeyCode>(shortcut.Modifiers);
        }

        private static bool SafeHeld(KeyCode key)
        {
            try
            {
                // Input calls can throw, for example when the legacy input manager is disabled;
                // false then means not held.
                return Input.GetKey(key);
            }
            catch
            {
                return false;
            }
        }

        private static bool SafeDown(KeyCode key)
        {
            try
            {
                return Input.GetKeyDown(key);
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------- hotkey (Unity Input primary)

        private static void PollHotkey(int frame)
        {
            // The config value is read on every poll, so a rebound key takes effect without a
            // restart.
            KeyboardShortcut shortcut = UngodlyConfig.MenuKey.Value;
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None)
            {
                return;
            }

            bool heldNow;
            bool downNow;
            // The main key is read directly so that an Input failure is caught once. The Input
            // path is then skipped for this call, and the IMGUI event path still works.
            try
            {
                heldNow = Input.GetKey(main);
                downNow = Input.GetKeyDown(main);
            }
            catch (Exception e)
            {
                if (!_inputErrorReported)
                {
                    _inputErrorReported = true;
                    UngodlyPlugin.Log.LogWarning("[Hotkey] Unity's Input class is unavailable (" + e.Message + "); the menu key is read from IMGUI keyboard events instead.");
                }
                return;
            }

            // Release the latch once the key is no longer held on either path.
            if (_latched && !heldNow && !_eventHeld)
            {
                _latched = false;
            }

            // While latched, a held key does not toggle again.
            if (_latched || !downNow || !UngodlyGui.CanToggle)
            {
                return;
            }
            // Matches checks the main key's edge again, then checks each modifier through
            // SafeHeld.
            if (!HotkeyMatcher.Matches(main, ModifiersOf(shortcut), SafeDown, SafeHeld))
            {
                return;
            }

            Trigger(shortcut, "Unity Input.GetKeyDown", frame, true);
        }

        private static void HandleKeyEvent(int frame)
        {
            // Event.current is set only during IMGUI callbacks, so outside them this method
            // returns immediately.
            Event current = Event.current;
            if (current == null || !current.isKey)
            {
                return;
            }

            KeyboardShortcut shortcut = UngodlyConfig.MenuKey.Value;
            KeyCode main = shortcut.MainKey;
            // Events for any other key, including the modifier keys themselves, are ignored.
            if (main == KeyCode.None || current.keyCode != main)
            {
                return;
            }

            // KeyUp always clears _eventHeld. The latch is cleared only if Input also reports the
            // key up; when Input is unavailable SafeHeld returns false, so KeyUp alone releases
            // it.
            if (current.type == EventType.KeyUp)
            {
                _eventHeld = false;
                if (!SafeHeld(main))
                {
                    _latched = false;
                }
                return;
            }

            if (current.type != EventType.KeyDown)
            {
                return;
            }

            // Only the first KeyDown since the last KeyUp counts, so repeated KeyDown events while
            // the key is held are ignored.
            bool fresh = !_eventHeld;
            _eventHeld = true;

            // _eventHeld was already set above, so a press rejected while CanToggle was false
            // cannot fire later in the same hold.
            if (!fresh || _latched || !UngodlyGui.CanToggle)
            {
                return;
            }
            // Modifiers are checked from the event's flags rather than from Input, so this path
            // works when Input is unavailable.
            if (!HotkeyMatcher.EventModifiersMatch(ModifiersOf(shortcut), current.control, current.shift, current.alt, current.command))
            {
                return;
            }

            Trigger(shortcut, "IMGUI keyboard event", frame, false);
        }

        private static void Trigger(KeyboardShortcut shortcut, string path, int frame, bool inputPath)
        {
            // The latch is set before Toggle, so the other path ignores this same press even if
            // Toggle throws.
            _latched = true;
            Detections++;
            if (inputPath)
            {
                DetectionsInput++;
            }
            else
            {
                DetectionsEvent++;
            }
            UngodlyGui.Toggle();

            // Builds text of the form "<shortcut> via IMGUI keyboard event at frame 1200 -> window
            // opened", with the state read after the toggle.
            LastDetection = shortcut + " via " + path + " at frame " + frame +
                            " -> window " + (UngodlyGui.Open ? "opened" : "closed");
            UngodlyPlugin.Log.LogInfo("[Hotkey] " + LastDetection);
            ReportHeldKeys(shortcut);
        }

        // BepInEx's KeyboardShortcut.IsDown() refuses the shortcut if any other key is currently
        // held. Log what was held during the press.
        private static void ReportHeldKeys(KeyboardShortcut shortcut)
        {
            try
            {
                List<KeyCode> expected = ModifiersOf(shortcut);
                // The shortcut's own keys are excluded, so only unrelated held keys are listed.
                expected.Add(shortcut.MainKey);
                HashSet<int> seen = new HashSet<int>();
                StringBuilder held = null;
                for (int i = 0; i < AllKeyCodes.Length; i++)
                {
                    KeyCode code = AllKeyCodes[i];
                    int value = (int)code;
                    // Mouse0 to Mouse6 form one contiguous numeric range and are skipped; joystick
                    // buttons are still scanned.
                    if (code == KeyCode.None || (value >= (int)KeyCode.Mouse0 && value <= (int)KeyCode.Mouse6))
                    {
                        continue; // mouse buttons
                    }
                    // seen holds numeric values, so alias names are queried once and only the
                    // first name in enum order is reported.
                    if (expected.Contains(code) || !seen.Add(value))
                    {
                        continue;
                    }
                    if (Input.GetKey(code))
                    {
                        if (held == null)
                        {
                            held = new StringBuilder();
                        }
                        else
                        {
                            held.Append(", ");
                        }
                        held.Append(code);
                    }
                }
                // Nothing is logged when no unrelated key was held.
                if (held != null)
                {
                    UngodlyPlugin.Log.LogInfo("[Hotkey] Held during this press: " + held +
                        ". BepInEx's own KeyboardShortcut.IsDown() rejects a press while any of these are held; v1.0.1 no longer uses it.");
                }
            }
            catch
            {
                // diagnostic only
            }
        }

        // ---------------------------------------------------------------- watchdog (MEC Pro)

        private static void Watchdogs(int frame, FrontEndSource polledFrom)
        {
            // A tick that came from the hook proves the hook is installed, so the check is skipped
            // then.
            if (polledFrom != FrontEndSource.PlayerLoop)
            {
                EnsureLoopHook();
            }
            try
            {
                // The watcher is restarted on the RealtimeUpdate segment under its tag whenever
                // MEC reports the handle as not running.
                if (!Timing.IsRunning(WatcherHandle))
                {
                    WatcherHandle = Timing.RunCoroutine(
                        UngodlyRuntime.WatchLoop(), Segment.RealtimeUpdate, "UngodlyWatcher");
                    UngodlyPlugin.Log.LogWarning("[FrontEnd] The MEC Pro world watcher was not running and has been restarted.");
                }
            }
            catch (Exception e)
            {
                UngodlyPlugin.Log.LogWarning("[FrontEnd] Could not restart the MEC Pro world watcher: " + e.Message);
            }

            // If Initialize never ran, _startTime is 0 and this is the time since application
            // start.
            float uptime = Time.realtimeSinceStartup - _startTime;
            // More than 120 frames without a plugin update counts as a stall. For example, with
            // the last plugin frame at 1000, the check at 1080 sees 80 and stays quiet, while the
            // check at 1140 sees 140 and warns.
            if (!_stallReported && SourceSeen[(int)FrontEndSource.Plugin] &&
                frame - LastSourceFrame[(int)FrontEndSource.Plugin] > 120)
            {
                _stallReported = true;
                UngodlyPlugin.Log.LogWarning("[FrontEnd] The BepInEx plugin object stopped receiving Update (destroyed or disabled). The Ungodly UI host and the PlayerLoop hook keep the menu working.");
            }
            // This shares _stallReported with the check above, so at most one of the two plugin
            // warnings is ever logged.
            if (!_stallReported && !SourceSeen[(int)FrontEndSource.Plugin] &&
                uptime > 20f)
            {
                _stallReported = true;
                UngodlyPlugin.Log.LogWarning("[FrontEnd] The BepInEx plugin object never received Update. The Ungodly UI host and the PlayerLoop hook keep the menu working.");
            }
            if (!_guiSeen && !_noGuiReported && uptime > 20f)
            {
                _noGuiReported = true;
                UngodlyPlugin.Log.LogWarning("[FrontEnd] No IMGUI OnGUI call has been received after 20 s (host alive: " + HostAlive + ").");
            }
        }

        // ---------------------------------------------------------------- the host object

        public static void EnsureHost(string reason)
        {
            try
            {
                // Both references non-null under Unity's == means the object and component still
                // exist and only need reactivating.
                if (_hostObject != null && _host != null)
                {
                    if (!_hostObject.activeSelf)
                    {
                        _hostObject.SetActive(true);
                        HostReactivations++;
                        UngodlyPlugin.Log.LogWarning("[FrontEnd] The UI host was deactivated by something in the game; re-activated.");
                    }
                    if (!_host.enabled)
                    {
                        _host.enabled = true;
                        HostReactivations++;
                        UngodlyPlugin.Log.LogWarning("[FrontEnd] The UI host component was disabled by something in the game; re-enabled.");
                    }
                    // A repaired host is kept; the rest of the method only runs when a reference
                    // is gone.
                    return;
                }

                if (_hostObject != null)
                {
                    // The object survives but its component is gone, so it is destroyed and a new
                    // one is built.
                    UnityEngine.Object.Destroy(_hostObject);
                }

                bool recreated = HostCreations > 0;
                _hostObject = new GameObject("UngodlyDiplomacyAI_UI");
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
                // DontDestroyOnLoad keeps it across scene loads.
                _hostObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_hostObject);
                _host = _hostObject.AddComponent<UngodlyUiHost>();
                HostCreations++;

                if (recreated)
                {
                    UngodlyPlugin.Log.LogWarning("[FrontEnd] The UI host was destroyed by something in the game; re-created (creation #" + HostCreations + ").");
                }
                else
                {
                    UngodlyPlugin.Log.LogInfo("[FrontEnd] UI host 'UngodlyDiplomacyAI_UI' created (" + (reason ?? "watchdog") + ").");
                }
            }
            catch (Exception e)
            {
                // Creation is retried on every call, but the failure is logged only once.
                if (!_hostErrorReported)
                {
                    _hostErrorReported = true;
                    UngodlyPlugin.Log.LogError("[FrontEnd] Could not create the UI host: " + e);
                }
            }
        }

        // ---------------------------------------------------------------- the PlayerLoop hook

        private static readonly PlayerLoopSystem.UpdateFunction LoopDelegate = LoopTick;

        /// <summary>
        /// Safe to call every frame: it returns early once the marker is found and installs it at
        /// most once per call.
        /// </summary>
        public static void EnsureLoopHook()
        {
            try
            {
                // GetCurrentPlayerLoop returns a struct tree, and edits to it take effect only
                // after PlayerLoop.SetPlayerLoop.
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                // The search is recursive, so the marker counts wherever it sits. After anything
                // rebuilds the loop without it, it is added again.
                if (ContainsMarker(root))
                {
                    LoopInstalled = true;
                    return;
                }
                LoopInstalled = false;

                PlayerLoopSystem[] phases = root.subSystemList;
                if (phases == null)
                {
                    // With no phases there is nowhere to add the hook, and LoopInstalled stays
                    // false.
                    return;
                }
                for (int i = 0; i < phases.Length; i++)
                {
                    if (phases[i].type != typeof(UnityEngine.PlayerLoop.Update))
                    {
                        continue;
                    }

                    // The marker goes into a new array one longer than the old one, as its last
                    // entry, so it runs after every existing system in the Update phase.
                    PlayerLoopSystem[] oldChildren = phases[i].subSystemList ?? new PlayerLoopSystem[0];
                    PlayerLoopSystem[] newChildren = new PlayerLoopSystem[oldChildren.Length + 1];
                    Array.Copy(oldChildren, newChildren, oldChildren.Length);
                    newChildren[oldChildren.Length] = new PlayerLoopSystem
                    {
                        type = typeof(UngodlyLoopMarker),
                        updateDelegate = LoopDelegate
                    };
                    // PlayerLoopSystem is a struct, so the change must be written through the
                    // array index to reach the tree passed to SetPlayerLoop.
                    phases[i].subSystemList = newChildren;
                    root.subSystemList = phases;
                    PlayerLoop.SetPlayerLoop(root);
                    LoopInstalled = true;
                    LoopInstalls++;
                    UngodlyPlugin.Log.LogInfo(LoopInstalls == 1
                        ? "[FrontEnd] PlayerLoop hook installed at the end of Unity's Update phase."
                        : "[FrontEnd] PlayerLoop hook re-installed after the player loop was rebuilt (install #" + LoopInstalls + ").");
                    // Only the first Update phase found is changed.
                    return;
                }
            }
            catch (Exception e)
            {
                if (!_loopErrorReported)
                {
                    _loopErrorReported = true;
                    UngodlyPlugin.Log.LogWarning("[FrontEnd] Could not install the PlayerLoop hook: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Depth-first search that matches the marker type at any depth.
        /// </summary>
        private static bool ContainsMarker(PlayerLoopSystem system)
        {
            if (system.type == typeof(UngodlyLoopMarker))
            {
                return true;
            }
            PlayerLoopSystem[] children = system.subSystemList;
            if (children == null)
            {
                return false;
            }
            for (int i = 0; i < children.Length; i++)
            {
                if (ContainsMarker(children[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private static void LoopTick()
        {
            try
            {
                FrameUpdate(FrontEndSource.PlayerLoop);
            }
            catch (Exception e)
            {
                // This shares the one-shot flag with install failures, so only the first
                // loop-related problem is logged.
                if (!_loopErrorReported)
                {
                    _loopErrorReported = true;
                    UngodlyPlugin.Log.LogError("[FrontEnd] PlayerLoop hook error: " + e);
                }
            }
        }

        // Coroutine host: the dedicated object when it is alive, otherwise the BepInEx plugin object.
        public static MonoBehaviour CoroutineRunner
        {
            get
            {
                // The host is repaired before it is chosen, so a destroyed host is usually
                // replaced here.
                EnsureHost(null);
                // Falls back to the plugin instance when the host could not be made alive, for
                // example if creation threw.
                return HostAlive ? (MonoBehaviour)_host : UngodlyPlugin.Instance;
            }
        }

        // ---------------------------------------------------------------- diagnostics text

        public static string HotkeyStatus =>
            UngodlyConfig.MenuKey.Value + " - presses detected: " + Detections +
            " (Unity Input: " + DetectionsInput + ", IMGUI events: " + DetectionsEvent + "). Last: " + LastDetection;

        public static string DriverStatus
        {
            get
            {
                int frame = Time.frameCount;
                // Indexes 0 to 2 follow FrontEndSource order.
                string result = Driver(0, frame) + " | " + Driver(1, frame) + " | " + Driver(2, frame);
                result += " | UI host created " + HostCreations + "x, re-enabled " + HostReactivations + "x";
                result += " | PlayerLoop hook " + (LoopInstalled ? "installed" : "missing") +
                          " (installs: " + LoopInstalls + ")";
                return result;
            }
        }

        private static string Driver(int index, int frame)
        {
            // A driver counts as running if it ticked within the last two frames. At frame 300, a
            // last tick at 298 reads running and one at 297 reads stopped.
            bool live = SourceSeen[index] && frame - LastSourceFrame[index] <= 2;
            return SourceNames[index] + ": " + (live ? "running" : SourceSeen[index] ? "stopped" : "not seen");
        }
    }
}
