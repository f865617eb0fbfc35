// Stand-in for Unity IMGUI: GUI/GUILayout with a simple flow layout, clicks fed by Input, drawing recorded by GuiRecorder.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine;

public enum FontStyle { Normal, Bold, Italic }
public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
public enum TextureFormat { RGBA32 = 4 }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

public class Texture2D : Texture
{
    readonly Color[] pixels;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    { this.width = width; this.height = height; pixels = new Color[width * height]; }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
    /// <summary>
    /// Does nothing here, while Unity uploads the pixels set by SetPixel to the GPU copy of the
    /// texture.
    /// </summary>
    public void Apply() { }
}

public class GUIContent
{
    public string text;
    public GUIContent(string text) { this.text = text; }
    /// <summary>
    /// Builds a new empty GUIContent on every read, where Unity keeps one shared static instance.
    /// </summary>
    public static GUIContent none => new("");
}

public class GUIStyleState
{
    public Color textColor { get; set; }
    public Texture2D background { get; set; }
    internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
}

public class GUIStyle
{
    public GUIStyleState normal { get; private set; } = new();
    public GUIStyleState hover { get; private set; } = new();
    public GUIStyleState active { get; private set; } = new();
    public GUIStyleState onNormal { get; private set; } = new();
    public RectOffset margin { get; set; } = new(4, 4, 2, 2);
    public RectOffset padding { get; set; } = new(6, 6, 3, 3);
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); onNormal = other.onNormal.Copy();
        margin = new(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
    }
    internal float LineHeight => (fontSize > 0 ? fontSize : 13) + 7f;
    /// <summary>
    /// Width is estimated from character count, not measured from font glyphs as in Unity: ten
    /// characters at the default size 13 with the default padding of 6 on each side give 10 * 13 *
    /// 0.55 + 12 = 83.5.
    /// </summary>
    internal float TextWidth(string text) => (text ?? "").Length * (fontSize > 0 ? fontSize : 13) * 0.55f + padding.horizontal;
}

public class GUISkin
{
    public GUIStyle button { get; } = new() { alignment = TextAnchor.MiddleCenter };
    public GUIStyle label { get; } = new() { wordWrap = true, padding = new(2, 2, 2, 2) };
    public GUIStyle horizontalSlider { get; } = new();
    public GUIStyle horizontalSliderThumb { get; } = new();
}

public sealed class GUILayoutOption
{
    internal readonly float width;
    internal GUILayoutOption(float width) { this.width = width; }
}

/// Per-event IMGUI state: matrix, window/area/scroll frames (origin + clip), layout groups, control numbering.
internal static class GuiState
{
    internal sealed class Group { public float x, y, w, h, cx, cy, extent; public bool horiz; public RectOffset pad; public int scroll = -1; }
    internal static Matrix4x4 matrix = Matrix4x4.identity;
    internal static int controls, depth, scrolls, indent;
    static Vector2 origin;
    static Rect? clip;
    static readonly Stack<(Vector2, Rect?, List<Group>)> frames = new();
    static List<Group> groups = new();
    static readonly Dictionary<int, float> contentHeights = new();

    internal static void BeginEvent(bool repaint) { controls = 0; if (repaint) GuiRecorder.Begin(); }
    internal static void Reset()
    {
        matrix = Matrix4x4.identity; origin = default; clip = null; frames.Clear(); groups = new(); scrolls = 0; indent = 0;
    }

    internal static void Check()
    {
        if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
    }

    internal static Rect Abs(Rect r) => new(r.x + origin.x, r.y + origin.y, r.width, r.height);

    internal static void PushFrame(Rect abs, Vector2 newOrigin)
    {
        frames.Push((origin, clip, groups));
        origin = newOrigin;
        clip = clip is Rect c ? Intersect(c, abs) : abs;
        groups = new();
    }

    internal static void PopFrame()
    {
        if (frames.Count == 0) return;
        (origin, clip, groups) = frames.Pop();
    }

    static Rect Intersect(Rect a, Rect b)
    {
        float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
        return new(x, y, Math.Max(0f, Math.Min(a.xMax, b.xMax) - x), Math.Max(0f, Math.Min(a.yMax, b.yMax) - y));
    }

    static Rect ToScreen(Rect r)
    {
        Vector2 a = matrix.MultiplyPoint(new Vector3(r.x, r.y, 0f)), b = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
        return new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
    }

    /// Records a drawn item (at Repaint) and, for controls, gives its number in this event.
    internal static int Draw(string kind, string text, Rect abs, bool control)
    {
        int id = control ? ++controls : 0;
        if (Event.current?.type != EventType.Repaint) return id;
        Rect s = ToScreen(abs), view = Intersect(clip is Rect c ? ToScreen(c) : s, new Rect(0, 0, Screen.width, Screen.height));
        Vector2 p = s.center;
        p = new(Math.Clamp(p.x, view.x, Math.Max(view.x, view.xMax - 1f)), Math.Clamp(p.y, view.y, Math.Max(view.y, view.yMax - 1f)));
        GuiRecorder.Add(new GuiRecorder.Item { Kind = kind, Text = text, Control = id, Rect = s, Point = p, Indent = indent });
        return id;
    }

    /// <summary>
    /// A click is matched by control number against Input.ClickControl, not by the mouse position
    /// inside the rect as in Unity, so a clipped or overlapped control still receives it.
    /// </summary>
    internal static bool Clicked(int id)
    {
        var e = Event.current;
        if (e.type != EventType.MouseUp || Input.ClickControl != id) return false;
        e.Use();
        return true;
    }

    static Group Top()
    {
        if (groups.Count == 0)
        {
            Rect area = clip ?? new Rect(origin.x, origin.y, Screen.width, Screen.height);
            groups.Add(new Group { x = area.x, y = area.y, w = area.width, h = area.height, pad = new() });
        }
        return groups[^1];
    }

    static float? Width(GUILayoutOption[] options)
    {
        float? w = null;
        if (options != null) foreach (var o in options) if (o != null) w = o.width;
        return w;
    }

    /// Next rect in the current layout group; width from options, else the group width (vertical) or the natural width (horizontal).
    internal static Rect Place(GUILayoutOption[] options, float natural, float height, bool advance = true)
    {
        var g = Top();
        float w = Width(options) ?? (g.horiz ? natural : g.w);
        var r = g.horiz ? new Rect(g.x + g.cx, g.y, w, height) : new Rect(g.x, g.y + g.cy, w, height);
        if (advance) Advance(g, w, height);
        return r;
    }

    static void Advance(Group g, float w, float h)
    {
        // Layout spacing is a fixed gap of 4 pixels across and 2 down, and each style's margin is
        // ignored, while Unity uses the margins to space layout elements.
        if (g.horiz) { g.cx += w + 4f; g.extent = Math.Max(g.extent, h); }
        else { g.cy += h + 2f; g.extent = Math.Max(g.extent, w); }
    }

    internal static Rect PlaceText(string text, GUIStyle style, GUILayoutOption[] options, float extra)
    {
        style ??= GUI.skin.label;
        var g = Top();
        float natural = style.TextWidth(text), w = Width(options) ?? (g.horiz ? natural : g.w);
        int lines = style.wordWrap && w > 0 ? Math.Max(1, (int)Math.Ceiling(natural / w)) : 1;
        return Place(options, natural, lines * style.LineHeight + extra);
    }

    internal static void Space(float pixels)
    {
        var g = Top();
        if (g.horiz) g.cx += pixels; else g.cy += pixels;
    }

    internal static void BeginGroup(bool horiz, GUIStyle style, GUILayoutOption[] options)
    {
        var p = Top();
        var pad = style?.padding ?? new RectOffset();
        var r = Place(options, p.w - (p.horiz ? p.cx : 0f), 0f, false);
        groups.Add(new Group { x = r.x + pad.left, y = r.y + pad.top, w = r.width - pad.horizontal, h = p.h, horiz = horiz, pad = pad });
    }

    internal static void EndGroup()
    {
        if (groups.Count < 2) return;
        var g = groups[^1];
        groups.RemoveAt(groups.Count - 1);
        var p = groups[^1];
        float h = (g.horiz ? g.extent : g.cy) + g.pad.vertical;
        float w = p.horiz ? (g.horiz ? g.cx : g.extent) + g.pad.horizontal : g.w + g.pad.horizontal;
        Advance(p, w, h);
    }

    internal static Vector2 BeginScroll(Vector2 pos)
    {
        var p = Top();
        int index = scrolls++;
        var view = p.horiz ? new Rect(p.x + p.cx, p.y, p.w - p.cx, p.h) : new Rect(p.x, p.y + p.cy, p.w, Math.Max(0f, p.h - p.cy));
        var e = Event.current;
        if (e.type == EventType.ScrollWheel && ToScreen(view).Contains(e.screen))
        {
            contentHeights.TryGetValue(index, out float content);
            pos.y = Math.Clamp(pos.y + e.delta.y * 20f, 0f, Math.Max(0f, content - view.height));
            e.Use();
        }
        Advance(p, view.width, view.height);
        PushFrame(view, new Vector2(view.x, view.y - pos.y));
        groups.Add(new Group { x = view.x, y = view.y - pos.y, w = view.width - 16f, h = float.MaxValue / 4, pad = new(), scroll = index });
        return pos;
    }

    internal static void EndScroll()
    {
        if (groups.Count > 0 && groups[0].scroll >= 0) contentHeights[groups[0].scroll] = groups[0].cy;
        PopFrame();
    }

    internal static void BeginArea(Rect r)
    {
        var abs = Abs(r);
        PushFrame(abs, new Vector2(abs.x, abs.y));
        groups.Add(new Group { x = abs.x, y = abs.y, w = abs.width, h = abs.height, pad = new() });
    }
}

public class GUI
{
    public delegate void WindowFunction(int id);
    static GUISkin defaultSkin;
    public static GUISkin skin { get { GuiState.Check(); return defaultSkin ??= new GUISkin(); } }
    public static Matrix4x4 matrix { get => GuiState.matrix; set => GuiState.matrix = value; }
    public static int depth { get => GuiState.depth; set => GuiState.depth = value; }

    public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
    {
        GuiState.Check();
        var abs = GuiState.Abs(clientRect);
        GuiState.Draw("window", content?.text ?? "", abs, false);
        GuiState.PushFrame(abs, new Vector2(abs.x, abs.y));
        GuiState.indent++;
        // Unity calls window functions after the rest of OnGUI, but here the function runs at
        // once, nested inside the caller's frame.
        try { func?.Invoke(id); }
        finally { GuiState.indent--; GuiState.PopFrame(); }
        return clientRect;
    }

    /// No drag events are fed by this host, so windows stay where they are.
    public static void DragWindow(Rect position) => GuiState.Check();

    /// <summary>
    /// The style argument is ignored, so a custom style never changes the recorded button, while
    /// Unity draws with it; GUI.Label below ignores its style too.
    /// </summary>
    public static bool Button(Rect position, string text, GUIStyle style)
    {
        GuiState.Check();
        return GuiState.Clicked(GuiState.Draw("button", text, GuiState.Abs(position), true));
    }

    public static void Label(Rect position, string text, GUIStyle style)
    {
        GuiState.Check();
        GuiState.Draw("label", text, GuiState.Abs(position), false);
    }

    /// <summary>
    /// Only checks that the call is inside OnGUI and draws or records nothing, unlike Unity, which
    /// draws the texture.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) => GuiState.Check();
}

public class GUILayout
{
    public static GUILayoutOption Width(float width) => new(width);

    public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        GuiState.Check();
        var r = GuiState.PlaceText(text, style ?? GUI.skin.button, options, 4f);
        return GuiState.Clicked(GuiState.Draw("button", text, r, true));
    }

    public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
    {
        GuiState.Check();
        GuiState.Draw("label", text, GuiState.PlaceText(text, style, options, 0f), false);
    }

    public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
    {
        GuiState.Check();
        var r = GuiState.Place(options, 100f, 18f);
        GuiState.Draw("slider", $"{value.ToString("0.###", CultureInfo.InvariantCulture)} ({leftValue.ToString(CultureInfo.InvariantCulture)}..{rightValue.ToString(CultureInfo.InvariantCulture)})", r, true);
        return value; // the host feeds no drags, so a slider is never moved
    }

    public static void Space(float pixels) { GuiState.Check(); GuiState.Space(pixels); }
    /// <summary>
    /// Adds no space, whereas in Unity a flexible space expands to fill the room left in its group.
    /// </summary>
    public static void FlexibleSpace() => GuiState.Check();
    public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(null, options);
    public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GuiState.Check(); GuiState.BeginGroup(true, style, options); }
    public static void EndHorizontal() => GuiState.EndGroup();
    public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GuiState.Check(); GuiState.BeginGroup(false, style, options); }
    public static void EndVertical() => GuiState.EndGroup();
    public static void BeginArea(Rect screenRect) { GuiState.Check(); GuiState.BeginArea(screenRect); }
    public static void EndArea() => GuiState.PopFrame();

    public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
    {
        GuiState.Check();
        return GuiState.BeginScroll(scrollPosition);
    }

    public static void EndScrollView() => GuiState.EndScroll();
}
