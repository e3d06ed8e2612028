// Stands in for UnityEngine's immediate-mode GUI (IMGUIModule): Event, GUI, GUIStyle, GUIStyleState, GUIContent, GUISkin, GUIUtility.
// Plain behaviour: hit tests against the host's current Event, a text metric of fontSize*0.5 per char and fontSize*1.2 per
// line, and a per-repaint record of every drawn text with its screen rect (GUI.Drawn) that hosts print and tests read.
namespace UnityEngine;

public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

/// <summary>One GUI event. The host sets <see cref="current"/> before each OnGUI call; mousePosition is given in screen
/// (GUI) coordinates and read back relative to the open groups/scroll views and GUI.matrix, as in Unity.</summary>
public sealed class Event
{
    static Event? cur;
    /// <summary>Setting starts a new OnGUI pass: GUI.matrix, colours, enabled, groups and control ids are reset.</summary>
    public static Event current { get => cur!; set { cur = value; GUI.ResetPass(); } }
    public EventType type { get; set; }
    public int button { get; set; }
    public int clickCount { get; set; } = 1;
    public KeyCode keyCode { get; set; }
    public char character { get; set; }
    public Vector2 delta { get; set; }
    public bool shift { get; set; }
    public bool control { get; set; }
    public bool command { get; set; }
    /// <summary>Pointer in screen (GUI) coordinates, top-left origin.</summary>
    public Vector2 screenMousePosition { get; set; }
    public Vector2 mousePosition { get => GUI.ToLocal(screenMousePosition); set => screenMousePosition = GUI.ToScreen(value); }
    public bool isMouse => type is EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag;
    public void Use() => type = EventType.Used;
}

public class GUIContent
{
    public string text { get; set; } = "";
    public GUIContent() { }
    public GUIContent(string text) { this.text = text ?? ""; }
    public static GUIContent none => new("");
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
}

public class GUIStyle
{
    static Font? defaultFont;
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; fixedWidth = other.fixedWidth;
        normal = new() { textColor = other.normal.textColor };
        padding = new(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
    }
    public static GUIStyle none => new();
    public GUIStyleState normal { get; set; } = new();
    public Font? font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public RectOffset padding { get; set; } = new();
    public float fixedWidth { get; set; }
    /// <summary>Unity's built-in font; it falls back to OS fonts, so it has every character.</summary>
    static Font GetDefaultFont() => defaultFont ??= new() { name = "LegacyRuntime", glyphs = null };

    float Size => fontSize > 0 ? fontSize : 13;
    float CharWidth => Size * 0.5f;
    float LineHeight => Size * 1.2f;
    public Vector2 CalcSize(GUIContent content)
    {
        var lines = (content?.text ?? "").Split('\n');
        return new(fixedWidth > 0 ? fixedWidth : lines.Max(l => l.Length) * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
    }
    /// <summary>Text is not wrapped (no style here sets wordWrap): height of its lines.</summary>
    public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
    public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record(position, content?.text);
}

public sealed class GUISkin : Object
{
    public Font? font { get; set; }
    public GUIStyle scrollView { get; set; } = new();
    public GUIStyle horizontalScrollbar { get; set; } = new();
    public GUIStyle verticalScrollbar { get; set; } = new() { fixedWidth = 15 };
}

public static class GUIUtility
{
    /// <summary>The clipboard; the host may read or set it.</summary>
    public static string systemCopyBuffer { get; set; } = "";
}

public static class GUI
{
    /// <summary>Every text drawn during Repaint passes, with its rect in screen coordinates. The host clears it per frame.</summary>
    public static readonly List<(Rect rect, string text)> Drawn = new();
    public static bool enabled { get; set; } = true;
    public static Color color { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    static GUISkin? skinValue;
    public static GUISkin skin { get => skinValue ??= new GUISkin(); set => skinValue = value; }

    // Open groups and scroll views: the origin offset they add and the screen clip rect they impose.
    static readonly Stack<(Vector2 offset, Rect clip, int scroll, Rect position, Rect view, Vector2 scrollPosition)> clips = new();
    static readonly Dictionary<int, Vector2> scrolled = new();
    static int scrollIds;
    static Vector2 Offset => clips.Count > 0 ? clips.Peek().offset : default;
    internal static void ResetPass() { matrix = Matrix4x4.identity; color = contentColor = backgroundColor = Color.white; enabled = true; clips.Clear(); scrollIds = 0; }
    internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + Offset);
    internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Offset;
    static Rect ToScreen(Rect r) { var a = ToScreen(r.min); var b = ToScreen(r.max); return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y)); }
    static bool Visible(Rect screen) => clips.Count == 0 || clips.Peek().clip.Overlaps(screen);
    static bool Inside(Rect r) => r.Contains(Event.current.mousePosition) && (clips.Count == 0 || clips.Peek().clip.Contains(Event.current.screenMousePosition));
    internal static void Record(Rect rect, string? text)
    {
        if (Event.current?.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
        var screen = ToScreen(rect);
        if (Visible(screen)) Drawn.Add((screen, text));
    }
    static Rect Intersect(Rect a, Rect b) { float x = Math.Max(a.xMin, b.xMin), y = Math.Max(a.yMin, b.yMin); return Rect.MinMaxRect(x, y, Math.Max(x, Math.Min(a.xMax, b.xMax)), Math.Max(y, Math.Min(a.yMax, b.yMax))); }
    static void Push(Rect position, Vector2 inner, int scroll, Rect view, Vector2 scrollPosition)
    {
        var clip = ToScreen(position);
        if (clips.Count > 0) clip = Intersect(clips.Peek().clip, clip);
        clips.Push((Offset + position.position + inner, clip, scroll, position, view, scrollPosition));
    }

    public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
    /// <summary>True for a left-button MouseUp inside the rect (and the visible clip) while enabled; a MouseDown there is used.</summary>
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        Record(position, content?.text);
        var e = Event.current;
        if (!enabled || e is null || e.button != 0 || e.type is not (EventType.MouseDown or EventType.MouseUp) || !Inside(position)) return false;
        var up = e.type == EventType.MouseUp; e.Use(); return up;
    }
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) { Record(position, content?.text); Push(position, default, -1, default, default); }
    public static void EndGroup() => clips.Pop();
    /// <summary>Returns the scroll position, moved by a scroll-wheel event that the matching EndScrollView handled in an earlier pass.</summary>
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background)
    {
        var id = scrollIds++;
        if (scrolled.Remove(id, out var moved)) scrollPosition = moved;
        Push(position, new(-scrollPosition.x - viewRect.x, -scrollPosition.y - viewRect.y), id, viewRect, scrollPosition);
        return scrollPosition;
    }
    /// <summary>With handleScrollWheel, a wheel event over the view scrolls it by delta*20, clamped to the content, and is used.</summary>
    public static void EndScrollView(bool handleScrollWheel)
    {
        var s = clips.Pop(); var e = Event.current;
        if (!handleScrollWheel || e?.type != EventType.ScrollWheel || !s.clip.Contains(e.screenMousePosition)) return;
        var p = s.scrollPosition + e.delta * 20;
        scrolled[s.scroll] = new(Mathf.Clamp(p.x, 0, Math.Max(0, s.view.width - s.position.width)), Mathf.Clamp(p.y, 0, Math.Max(0, s.view.height - s.position.height)));
        e.Use();
    }
}
