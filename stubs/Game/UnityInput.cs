// Stand-in for Unity's input (UnityEngine: Input, KeyCode): keyboard, mouse and wheel state that
// the host fills from its verbs. Actions queued between frames are applied at the start of the
// next frame, in order, and also become that frame's IMGUI events.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// BeginFrame replays the host's queued actions into Input's key sets and into IMGUI events, with
/// Repaint last. EndFrame then clears the per-frame state.
/// </summary>
public enum KeyCode
{
    /// <summary>
    /// These values count up from zero and are not Unity's key codes, so a key stored as a number
    /// will not match Unity's.
    /// </summary>
    None, Backspace, Tab, Return, Escape, Space, Delete,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    UpArrow, DownArrow, RightArrow, LeftArrow,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0, Mouse1, Mouse2
}

public static class Input
{
    internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    internal static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
    // GUI coordinates: y from the top.
    internal static Vector2 Mouse = new Vector2(960f, 540f);

    public static bool GetKey(KeyCode k) => Held.Contains(k);
    public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
    public static bool GetMouseButtonDown(int b) => Down.Contains(KeyCode.Mouse0 + b);
    public static bool GetMouseButtonUp(int b) => Up.Contains(KeyCode.Mouse0 + b);
    public static Vector3 mousePosition => new Vector3(Mouse.x, Screen.height - Mouse.y, 0f);
    public static Vector2 mouseScrollDelta { get; internal set; }
    public static string inputString { get; internal set; } = "";
}

// The devices: what the host did since the last frame.
internal static class Devices
{
    private enum Kind { Press, Release, Move, Scroll, Char }

    private struct Action
    {
        public Kind Kind;
        public KeyCode Key;
        public Vector2 At;
        public char Char;
    }

    private static readonly List<Action> Queued = new List<Action>();
    // The IMGUI events of the current frame, Repaint last.
    internal static readonly List<Event> Events = new List<Event>();

    internal static void Press(KeyCode k) => Queued.Add(new Action { Kind = Kind.Press, Key = k });
    internal static void Release(KeyCode k) => Queued.Add(new Action { Kind = Kind.Release, Key = k });
    internal static void MoveMouse(Vector2 guiPoint) => Queued.Add(new Action { Kind = Kind.Move, At = guiPoint });
    internal static void Scroll(float notches) => Queued.Add(new Action { Kind = Kind.Scroll, At = new Vector2(0f, notches) });
    internal static void Type(char c) => Queued.Add(new Action { Kind = Kind.Char, Char = c });

    internal static void BeginFrame()
    {
        Events.Clear();
        string typed = "";
        Vector2 scroll = Vector2.zero;
        foreach (Action a in Queued)
        {
            switch (a.Kind)
            {
                case Kind.Press:
                    if (!Input.Held.Add(a.Key)) break;
                    Input.Down.Add(a.Key);
                    if (a.Key >= KeyCode.Mouse0) Events.Add(Mouse(EventType.MouseDown, a.Key - KeyCode.Mouse0, Vector2.zero));
                    else
                    {
                        char c = KeyChar(a.Key);
                        if (c != '\0') typed += c;
                        Events.Add(Key(a.Key, c));
                    }
                    break;
                case Kind.Release:
                    if (!Input.Held.Remove(a.Key)) break;
                    Input.Up.Add(a.Key);
                    if (a.Key >= KeyCode.Mouse0) Events.Add(Mouse(EventType.MouseUp, a.Key - KeyCode.Mouse0, Vector2.zero));
                    break;
                case Kind.Move:
                    Vector2 delta = a.At - Input.Mouse;
                    Input.Mouse = a.At;
                    if (Input.Held.Contains(KeyCode.Mouse0) && delta != Vector2.zero) Events.Add(Mouse(EventType.MouseDrag, 0, delta));
                    break;
                case Kind.Scroll:
                    scroll += a.At;
                    // IMGUI counts the wheel the other way round, three lines a notch.
                    Events.Add(Mouse(EventType.ScrollWheel, 0, new Vector2(0f, -3f * a.At.y)));
                    break;
                case Kind.Char:
                    typed += a.Char;
                    Events.Add(Key(a.Char == '\b' ? KeyCode.Backspace : a.Char == '\n' ? KeyCode.Return : KeyCode.None, a.Char));
                    break;
            }
        }
        Queued.Clear();
        Input.inputString = typed;
        Input.mouseScrollDelta = scroll;
        Events.Add(new Event { type = EventType.Repaint, m_screenMouse = Input.Mouse });
    }

    internal static void EndFrame()
    {
        Input.Down.Clear();
        Input.Up.Clear();
        Input.inputString = "";
        Input.mouseScrollDelta = Vector2.zero;
    }

    private static Event Mouse(EventType t, int button, Vector2 delta) =>
        new Event { type = t, button = button, delta = delta, m_screenMouse = Input.Mouse };

    private static Event Key(KeyCode k, char c) => new Event
    {
        type = EventType.KeyDown, keyCode = k, character = c, m_screenMouse = Input.Mouse
    };

    private static char KeyChar(KeyCode k)
    {
        // A letter always gives its lower-case character, even with Shift held, unlike Unity's
        // inputString.
        if (k >= KeyCode.A && k <= KeyCode.Z) return (char)('a' + (k - KeyCode.A));
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
        return k == KeyCode.Space ? ' ' : k == KeyCode.Backspace ? '\b' : '\0';
    }
}
