// Stand-in helper for the host (no Unity counterpart): what IMGUI drew in the last Repaint, controls numbered for clicks.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public static class GuiRecorder
{
    public sealed class Item
    {
        public string Kind, Text;
        /// 1-based control number (buttons, sliders), 0 for other items.
        public int Control, Indent;
        /// Screen rect and click point, top-left origin.
        public Rect Rect;
        public Vector2 Point;
        public override string ToString() => new string(' ', Indent * 2) + (Control > 0 ? $"[{Control}] " : "") + Kind + " \"" + (Text ?? "").Replace("\n", "\\n") + "\""
            + (Kind == "window" ? $" at {Rect.x:0},{Rect.y:0} {Rect.width:0}x{Rect.height:0}" : "");
    }

    static List<Item> building = new();
    public static IReadOnlyList<Item> Items { get; private set; } = new List<Item>();
    /// The last frame's Repaint, one line per drawn item, in draw order.
    public static IReadOnlyList<string> LastFrame { get; private set; } = new List<string>();
    public static string Print() => string.Join("\n", LastFrame);

    public static Item Control(int number) => Items.FirstOrDefault(i => i.Control == number && number > 0);

    /// Number of the first control whose text is `text`, after the first item whose text contains `after` (if given); 0 if none.
    public static int Find(string text, string after = null)
    {
        int start = after == null ? 0 : Items.ToList().FindIndex(i => i.Text != null && i.Text.Contains(after));
        if (start < 0) return 0;
        return Items.Skip(start).FirstOrDefault(i => i.Control > 0 && i.Text == text)?.Control ?? 0;
    }

    internal static void Begin() => building = new();
    internal static void Add(Item item) => building.Add(item);
    internal static void Commit()
    {
        Items = building;
        LastFrame = building.Select(i => i.ToString()).ToList();
    }
}
