// Stand-in for Unity's IMGUI (UnityEngine: GUI, GUILayout, Event, GUIStyle, GUISkin):
// controls run against Event.current like Unity's. In the Repaint event each control drawn is
// recorded (kind, text, rect in screen pixels after GUI.matrix, enabled, colour): that record is
// what the host calls the screen. Buttons fire on the MouseUp inside their rect while enabled,
// text fields take typed keys while they have keyboard focus (a click gives it), GUILayout stacks
// controls in rows of fixed height, and GUILayout.Window grows to fit what it holds.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine;

/// <summary>
/// Runs every control against Event.current and, in the Repaint event, records what it drew for the
/// host. There is no Layout event, unlike Unity, which runs a Layout pass over each OnGUI first, so
/// GUILayout places each control at the moment it is called.
/// </summary>
public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12 }
public enum FontStyle { Bold = 1 }
public enum TextAnchor { MiddleCenter = 4 }

public sealed class Event
{
    public static Event current { get; set; }
    public EventType type;
    public Vector2 delta;
    public int button;
    public KeyCode keyCode;
    public char character;
    // Screen pixels, y from the top.
    internal Vector2 m_screenMouse;

    public void Use()
    {
        if (type != EventType.Repaint) type = EventType.Used;
    }
}

public sealed class RectOffset
{
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int horizontal => left + right;
    public int vertical => top + bottom;
    internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
}

public sealed class GUIStyleState
{
    public Texture2D background;
    public Color textColor = Color.black;
    internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
}

public sealed class GUIStyle
{
    // Every line of text takes one row of this height.
    internal const float Row = 22f;
    public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
    public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
    public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
    public Font font;
    public int fontSize;
    public FontStyle fontStyle;
    public TextAnchor alignment;
    public bool wordWrap;
    public float fixedWidth, fixedHeight;

    public GUIStyle() { }

    // A deep copy: states and offsets are the copy's own.
    public GUIStyle(GUIStyle other)
    {
        GUIStyle c = (GUIStyle)other.MemberwiseClone();
        foreach (System.Reflection.FieldInfo f in typeof(GUIStyle).GetFields())
        {
            object v = f.GetValue(c);
            f.SetValue(this, v is GUIStyleState s ? s.Copy() : v is RectOffset o ? o.Copy() : v);
        }
    }

    private float CharWidth => (fontSize > 0 ? fontSize : 13) * 0.55f;
    internal static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

    // Width from the longest line's length, height from the number of lines.
    internal Vector2 CalcSize(string text)
    {
        string[] lines = Plain(text).Split('\n');
        int longest = 0;
        foreach (string l in lines) longest = Math.Max(longest, l.Length);
        float w = longest * CharWidth + padding.horizontal;
        return new Vector2((float)Math.Ceiling(w), lines.Length * Row);
    }
}

public sealed class GUISkin : ScriptableObject
{
    public Font font;
    public GUIStyle box, button, label, textField, window, scrollView, verticalScrollbar, verticalScrollbarThumb;

    internal override Object Copy()
    {
        GUISkin s = (GUISkin)base.Copy();
        foreach (System.Reflection.FieldInfo f in typeof(GUISkin).GetFields())
            if (f.GetValue(s) is GUIStyle style) f.SetValue(s, new GUIStyle(style));
        return s;
    }

    // Unity's built-in look: grey boxes, light text.
    internal static GUISkin BuiltIn()
    {
        Texture2D grey = Solid(new Color(0.25f, 0.25f, 0.25f, 0.9f), "builtin-grey");
        Texture2D dark = Solid(new Color(0.1f, 0.1f, 0.1f, 0.9f), "builtin-dark");
        Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
        GUIStyle Make(Texture2D bg, RectOffset pad) =>
            new GUIStyle { normal = new GUIStyleState { background = bg, textColor = text }, padding = pad, margin = new RectOffset(4, 4, 2, 2), border = new RectOffset(4, 4, 4, 4) };
        GUISkin s = new GUISkin { name = "BuiltIn Skin" };
        s.box = Make(grey, new RectOffset(4, 4, 4, 4));
        s.button = Make(grey, new RectOffset(6, 6, 3, 3));
        s.label = Make(null, new RectOffset(2, 2, 1, 1));
        s.textField = Make(dark, new RectOffset(3, 3, 3, 3));
        s.window = Make(grey, new RectOffset(8, 8, 20, 8));
        s.scrollView = Make(null, new RectOffset());
        s.verticalScrollbar = Make(dark, new RectOffset());
        s.verticalScrollbarThumb = Make(grey, new RectOffset());
        return s;
    }

    private static Texture2D Solid(Color c, string n)
    {
        Texture2D t = new Texture2D(1, 1) { name = n };
        t.SetPixel(0, 0, c);
        return t;
    }
}

// One control as it was drawn in the last Repaint.
internal sealed class Drawn
{
    public string Kind = "", Text = "";
    public Rect Rect;
    public bool Enabled;
    public Color Color;
}

public static class GUI
{
    public delegate void WindowFunction(int id);

    private static GUISkin s_builtIn, s_skin;
    public static GUISkin skin { get { if (s_skin == null) s_skin = BuiltIn; return s_skin; } set { s_skin = value; } }
    internal static GUISkin BuiltIn { get { if (s_builtIn == null) s_builtIn = GUISkin.BuiltIn(); return s_builtIn; } }
    public static Color color = Color.white;
    public static bool enabled = true;
    public static Matrix4x4 matrix = Matrix4x4.identity;

    // Window offsets (before the matrix) and the clip rect (screen pixels).
    internal static Vector2 Offset;
    internal static Rect Clip = new Rect(0f, 0f, Screen.width, Screen.height);
    internal static readonly List<Drawn> Record = new List<Drawn>();
    internal static List<Drawn> LastRepaint = new List<Drawn>();
    private static int s_nextId, s_dragWindow = -1;
    internal static int s_focus;
    private static bool s_focusTaken, s_dragAllowed;

    private static EventType s_eventType;

    // Before each GUI event.
    internal static void BeginEvent(Event e)
    {
        s_eventType = e.type;
        Record.Clear();
        s_nextId = 0;
        s_focusTaken = false;
    }

    // Before each OnGUI call, the global GUI state starts afresh.
    internal static void BeginCall()
    {
        s_skin = null;
        color = Color.white;
        enabled = true;
        matrix = Matrix4x4.identity;
        Offset = Vector2.zero;
        Clip = new Rect(0f, 0f, Screen.width, Screen.height);
        GUILayout.ResetCall();
    }

    internal static void EndEvent(Event e)
    {
        // A click outside every text field takes keyboard focus away.
        if (s_eventType == EventType.MouseDown && !s_focusTaken) s_focus = 0;
        if (s_eventType == EventType.MouseUp) s_dragWindow = -1;
        if (s_eventType == EventType.Repaint) LastRepaint = new List<Drawn>(Record);
    }

    internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint3x4(p + Offset);

    internal static Rect ToScreen(Rect r)
    {
        Vector2 a = ToScreen(r.min), b = ToScreen(r.max);
        return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
    }

    internal static bool Over(Rect local)
    {
        Event e = Event.current;
        return e != null && Clip.Contains(e.m_screenMouse) && ToScreen(local).Contains(e.m_screenMouse);
    }

    internal static int Draw(string kind, string text, Rect local)
    {
        Event e = Event.current;
        if (e == null || e.type != EventType.Repaint) return -1;
        Rect s = ToScreen(local);
        if (!Clip.Overlaps(s)) return -1;
        Record.Add(new Drawn { Kind = kind, Text = text ?? "", Rect = s, Enabled = enabled, Color = color });
        return Record.Count - 1;
    }

    /// <summary>
    /// A MouseUp over the rect clicks even when the press began elsewhere, unlike Unity, which only
    /// clicks a button that also took the MouseDown.
    /// </summary>
    private static bool Clicked(Rect r)
    {
        Event e = Event.current;
        if (e == null || !enabled || e.button != 0 || !Over(r)) return false;
        if (e.type == EventType.MouseDown) { e.Use(); return false; }
        if (e.type != EventType.MouseUp) return false;
        e.Use();
        return true;
    }

    /// <summary>
    /// The style argument is ignored here, unlike Unity, which draws the label with it.
    /// </summary>
    public static void Label(Rect r, string text, GUIStyle style) { Draw("Label", text, r); }

    public static bool Button(Rect r, string text)
    {
        Draw("Button", text, r);
        return Clicked(r);
    }

    /// <summary>
    /// Keys only append a character or remove the last one, with no caret or selection, unlike
    /// Unity's text field.
    /// </summary>
    public static string TextField(Rect r, string text)
    {
        text = text ?? "";
        int id = ++s_nextId;
        Event e = Event.current;
        if (e != null && e.type == EventType.MouseDown && enabled && Over(r))
        {
            s_focus = id;
            s_focusTaken = true;
            e.Use();
        }
        else if (e != null && e.type == EventType.KeyDown && s_focus == id && enabled)
        {
            if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
            else if (e.character >= ' ') { text += e.character; e.Use(); }
        }
        Draw(s_focus == id ? "TextField focused" : "TextField", text, r);
        return text;
    }

    public static void DrawTexture(Rect r, Texture image) { Draw("Texture", image != null ? image.name : "", r); }
    /// <summary>
    /// texCoords is ignored and the record is the same as DrawTexture's, unlike Unity, which draws
    /// only that part of the texture.
    /// </summary>
    public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { Draw("Texture", image != null ? image.name : "", r); }

    // The whole window drags with the mouse, for a press that no control inside took.
    public static void DragWindow() { s_dragAllowed = true; }

    internal static Rect DoWindow(int id, Rect r, WindowFunction func, string title, GUIStyle style)
    {
        int index = Draw("Window", title, r);
        Vector2 offset = Offset;
        bool outerDrag = s_dragAllowed;
        s_dragAllowed = false;
        Offset += r.position;
        GUILayout.BeginWindow(style.padding);
        try { func(id); }
        finally
        {
            Vector2 content = GUILayout.EndWindow();
            r.width = Math.Max(r.width, content.x + style.padding.horizontal);
            r.height = Math.Max(r.height, content.y + style.padding.vertical);
            Offset = offset;
        }
        if (index >= 0) Record[index].Rect = ToScreen(r);
        Event e = Event.current;
        if (s_dragAllowed && e != null)
        {
            if (e.type == EventType.MouseDown && Over(r)) { s_dragWindow = id; e.Use(); }
            else if (e.type == EventType.MouseDrag && s_dragWindow == id) { r.position += e.delta; e.Use(); }
        }
        s_dragAllowed = outerDrag;
        return r;
    }
}

public sealed class GUILayoutOption
{
    internal readonly float Value;
    internal GUILayoutOption(float value) { Value = value; }
}

public static class GUILayout
{
    private const float Spacing = 4f;

    private sealed class Group
    {
        public bool Horizontal;
        public float X, Y;
        public float Cursor, ContentW, ContentH;
        public bool Any;
        public bool Scroll;
    }

    private static readonly List<Group> Groups = new List<Group>();

    internal static void ResetCall()
    {
        Groups.Clear();
        Groups.Add(new Group());
    }

    private static Group Top => Groups[Groups.Count - 1];

    private static float Opt(GUILayoutOption[] options, float fallback)
    {
        if (options != null)
            foreach (GUILayoutOption o in options) return o.Value;
        return fallback;
    }

    // The next slot of the current group.
    private static Rect Next(float w, float h)
    {
        Group g = Top;
        float gap = g.Any ? Spacing : 0f;
        g.Any = true;
        Rect r;
        if (g.Horizontal)
        {
            r = new Rect(g.X + g.Cursor + gap, g.Y, w, h);
            g.Cursor += gap + w;
            g.ContentW = g.Cursor;
            g.ContentH = Math.Max(g.ContentH, h);
        }
        else
        {
            r = new Rect(g.X, g.Y + g.Cursor + gap, w, h);
            g.Cursor += gap + h;
            g.ContentH = g.Cursor;
            g.ContentW = Math.Max(g.ContentW, w);
        }
        return r;
    }

    private static Rect Place(string text, GUIStyle style, GUILayoutOption[] options, float minWidth)
    {
        Vector2 size = style.CalcSize(text);
        float w = Opt(options, style.fixedWidth > 0f ? style.fixedWidth : Math.Max(minWidth, size.x));
        float h = style.fixedHeight > 0f ? style.fixedHeight : size.y;
        return Next(w, h);
    }

    public static GUILayoutOption Width(float w) => new GUILayoutOption(w);

    public static void Label(string text, params GUILayoutOption[] options) { GUI.Label(Place(text, GUI.skin.label, options, 0f), text, GUI.skin.label); }
    public static void Label(string text, GUIStyle style) { GUI.Label(Place(text, style, null, 0f), text, style); }

    public static bool Button(string text) => GUI.Button(Place(text, GUI.skin.button, null, 0f), text);

    // An empty field is still wide enough to click.
    public static string TextField(string text, params GUILayoutOption[] options) =>
        GUI.TextField(Place(text, GUI.skin.textField, options, 120f), text);

    public static void Space(float pixels)
    {
        Group g = Top;
        g.Cursor += pixels;
        if (g.Horizontal) g.ContentW = g.Cursor; else g.ContentH = g.Cursor;
    }

    public static void BeginHorizontal() => Begin();
    public static void EndHorizontal() => End();

    private static void Begin()
    {
        Group parent = Top;
        float gap = parent.Any ? Spacing : 0f;
        float x = parent.Horizontal ? parent.X + parent.Cursor + gap : parent.X;
        float y = parent.Horizontal ? parent.Y : parent.Y + parent.Cursor + gap;
        Groups.Add(new Group { Horizontal = true, X = x, Y = y });
    }

    private static void End()
    {
        if (Groups.Count < 2) throw new InvalidOperationException("GUILayout: End without Begin");
        Group g = Top;
        Groups.RemoveAt(Groups.Count - 1);
        Next(g.ContentW, g.ContentH);
    }

    public static Rect Window(int id, Rect r, GUI.WindowFunction func, string text, GUIStyle style) =>
        GUI.DoWindow(id, r, func, text, style ?? GUI.skin.window);

    // A window's contents: a vertical group inside its padding, in window coordinates.
    internal static void BeginWindow(RectOffset padding)
    {
        Groups.Add(new Group { X = padding.left, Y = padding.top, Scroll = true });
    }

    internal static Vector2 EndWindow()
    {
        // Groups left open by the window function are closed here.
        while (Groups.Count > 1 && !Top.Scroll) End();
        Group g = Top;
        Groups.RemoveAt(Groups.Count - 1);
        return new Vector2(g.ContentW, g.ContentH);
    }
}

// Which IMGUI control has the keyboard: 0 when none does.
public static class GUIUtility
{
    public static int keyboardControl { get => GUI.s_focus; set => GUI.s_focus = value; }
}
