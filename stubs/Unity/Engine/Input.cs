// Stand-in for Unity's Input, KeyCode and IMGUI Event: host-fed keys, mouse, wheel and clicks, turned into per-frame state and OnGUI events.
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
    Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
    Print = 316, Menu = 319,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}

public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

public sealed class Event
{
    /// <summary>
    /// The setter is internal here, while Unity lets any code assign Event.current.
    /// </summary>
    public static Event current { get; internal set; }
    public EventType type { get; set; }
    public KeyCode keyCode { get; set; }
    public bool shift { get; set; }
    public bool control { get; set; }
    public bool alt { get; set; }
    public bool command { get; set; }
    public Vector2 delta { get; set; }
    /// Screen position, top-left origin; mousePosition gives it in the current GUI space (matrix, window, area, scroll).
    internal Vector2 screen;
    public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
    /// <summary>
    /// Marks an event of any type as used, whereas Unity logs a warning when Use is called on a
    /// Repaint or Layout event.
    /// </summary>
    public void Use() => type = EventType.Used;
}

public static class Input
{
    static readonly HashSet<KeyCode> held = new(), down = new(), releaseAtEnd = new();
    static readonly List<(KeyCode key, bool down)> pending = new();
    static readonly Queue<int> clicks = new();
    static Vector3 mouse;
    static float pendingScroll;
    static Vector2 scroll;
    internal static readonly List<Event> Events = new();
    internal static int ClickControl;

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static Vector3 mousePosition => mouse;
    public static Vector2 mouseScrollDelta => scroll;

    // Host side: changes apply at the next EngineLoop.BeginFrame. A press and release queued together make a tap
    // (held and down during that frame, released at its end).
    public static void SetKey(KeyCode key, bool isDown) => pending.Add((key, isDown));
    public static void SetMousePosition(Vector2 position) => mouse = new Vector3(position.x, position.y, 0f);
    public static void SetScroll(float delta) => pendingScroll += delta;
    /// Next frame, IMGUI control number n (as numbered by GuiRecorder) gets a click: mouse moved to it, Mouse0 tapped,
    /// MouseDown then MouseUp events; its Button returns true in the MouseUp event.
    public static void QueueClick(int control) => clicks.Enqueue(control);

    static bool IsMouse(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
    static bool Held(KeyCode a, KeyCode b) => (held.Contains(a) && !releaseAtEnd.Contains(a)) || (held.Contains(b) && !releaseAtEnd.Contains(b));
    static Vector2 ScreenMouse => new(mouse.x, Screen.height - mouse.y);

    internal static Event NewEvent(EventType type, KeyCode key = KeyCode.None) => new()
    {
        type = type, keyCode = key, screen = ScreenMouse,
        shift = Held(KeyCode.LeftShift, KeyCode.RightShift), control = Held(KeyCode.LeftControl, KeyCode.RightControl),
        alt = Held(KeyCode.LeftAlt, KeyCode.RightAlt) || Held(KeyCode.AltGr, KeyCode.AltGr),
        command = Held(KeyCode.LeftCommand, KeyCode.RightCommand) || Held(KeyCode.LeftWindows, KeyCode.RightWindows),
    };

    internal static void BeginFrame()
    {
        down.Clear();
        Events.Clear();
        ClickControl = 0;
        foreach (var (k, d) in pending)
        {
            if (d)
            {
                releaseAtEnd.Remove(k);
                if (!held.Add(k)) continue;
                down.Add(k);
                if (!IsMouse(k)) Events.Add(NewEvent(EventType.KeyDown, k));
            }
            else if (held.Contains(k))
            {
                if (down.Contains(k)) releaseAtEnd.Add(k); else held.Remove(k);
                if (!IsMouse(k)) Events.Add(NewEvent(EventType.KeyUp, k));
            }
        }
        pending.Clear();
        if (clicks.Count > 0)
        {
            int n = clicks.Dequeue();
            var item = GuiRecorder.Control(n);
            if (item != null) mouse = new Vector3(item.Point.x, Screen.height - item.Point.y, 0f);
            if (held.Add(KeyCode.Mouse0)) down.Add(KeyCode.Mouse0);
            releaseAtEnd.Add(KeyCode.Mouse0);
            ClickControl = n;
            Events.Add(NewEvent(EventType.MouseDown));
            Events.Add(NewEvent(EventType.MouseUp));
        }
        scroll = new Vector2(0f, pendingScroll);
        if (pendingScroll != 0f) { var e = NewEvent(EventType.ScrollWheel); e.delta = new Vector2(0f, -pendingScroll); Events.Add(e); }
        pendingScroll = 0f;
    }

    internal static void EndFrame()
    {
        foreach (var k in releaseAtEnd) held.Remove(k);
        releaseAtEnd.Clear();
        down.Clear();
        scroll = Vector2.zero;
    }
}
