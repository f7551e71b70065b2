using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Warband;

// On the large map: list the party and "find" a member. The map doesn't jump to them — it zooms
// out first (to past where they are), pans over, then zooms in. The view is driven by writing
// Minimap.m_mapOffset and LargeZoom every frame. A real player click or scroll hands the map
// back immediately.
[HarmonyPatch]
internal static class MapFind
{
    /// <summary>
    /// Looked up by name through reflection; if the offset field is missing, finding does nothing,
    /// and a missing inertia or drag field is skipped.
    /// </summary>
    private static readonly FieldInfo Offset = AccessTools.Field(typeof(Minimap), "m_mapOffset");
    private static readonly FieldInfo Inertia = AccessTools.Field(typeof(Minimap), "m_zoomInertia");
    private static readonly FieldInfo Drag = AccessTools.Field(typeof(Minimap), "m_dragView");
    /// <summary>
    /// Turns a world distance into a zoom value; for example, 5000 m gives 5000 * 2.2 / 24576 ≈
    /// 0.448.
    /// </summary>
    private const float WorldWidth = 24576f;

    /// <summary>
    /// The phases scale with MapFindSpeed, so a larger value is slower. At 1.0 the whole flight
    /// takes 0.45 + 0.8 + 0.55 = 1.8 s.
    /// </summary>
    private static float OutTime => 0.45f * Plugin.MapFindSpeed.Value;
    private static float MoveTime => 0.8f * Plugin.MapFindSpeed.Value;
    private static float InTime => 0.55f * Plugin.MapFindSpeed.Value;

    private static long _target;
    private static string _targetName = "";
    /// <summary>
    /// A negative value means no flight is running; any real start time is at least 0.
    /// </summary>
    private static float _start = -1;
    /// <summary>
    /// Starts far in the past so nothing is highlighted or marked before the first find.
    /// </summary>
    private static float _arrived = -100;
    private static Vector3 _fromOffset;
    private static float _fromZoom, _outZoom, _inZoom;
    private static Rect _area;
    private static Font _font;
    private static GUIStyle _label;
    private static Texture2D _ring;

    private static bool Flying => _start >= 0;

    private static bool LargeMap() =>
        Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large && Player.m_localPlayer != null;

    private static List<KeyValuePair<Member, bool>> Allies()
    {
        List<KeyValuePair<Member, bool>> list = [];
        if (!Party.InParty) return list;
        foreach (Member m in Party.Members)
            if (m.Peer != Party.Me) list.Add(new KeyValuePair<Member, bool>(m, Ui.AllyPosition(m, out _)));
        return list;
    }

    internal static void OnGUI()
    {
        if (!Plugin.MapFindButton.Value || !LargeMap() || !Party.InParty)
        {
            // Closing the large map cancels a flight in progress.
            if (!LargeMap()) _start = -1;
            return;
        }
        if (_font == null)
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f.name == "AveriaSerifLibre-Bold") { _font = f; break; }
        List<KeyValuePair<Member, bool>> others = Allies();
        // Clearing the area makes Over() false, so clicks reach the map, while a marker that is
        // still fading keeps drawing.
        if (others.Count == 0) { _area = default; DrawMarker(); return; }

        Vector2 pos = Plugin.MapFindPosition.Value; // negative means offset from the right/bottom
        // Buttons are 30 px tall with 4 px gaps, matching the i * 34 step below; 3 members give 3
        // * 30 + 2 * 4 = 98.
        float h = others.Count * 30 + (others.Count - 1) * 4;
        float x = pos.x < 0 ? Screen.width + pos.x - 160 : pos.x;
        float y = pos.y < 0 ? Screen.height + pos.y - h : pos.y;
        // Move below the shared-map hint when the list would overlap it.
        if (SharedHint(out Rect hint) && hint.Overlaps(new Rect(x, y, 160, h))) y = hint.yMax + 6;
        _area = new Rect(x, y, 160, h);

        GUISkin prev = GUI.skin;
        GUI.skin = Skin.Get(_font);
        for (int i = 0; i < others.Count; i++)
        {
            Member m = others[i].Key;
            bool ok = others[i].Value;
            Rect r = new(x, y + i * 34, 160, 30);
            // The button stays highlighted during the flight and for 3 s after arriving.
            bool chosen = (Flying || Time.unscaledTime - _arrived < 3) && m.Peer == _target;
            // A member whose position is unknown is shown greyed out and can't be clicked.
            GUI.enabled = ok;
            GUI.color = chosen ? new Color(1f, 0.92f, 0.6f) : Color.white;
            string label = ok ? Short(m.Name) : Short(m.Name) + " (?)";
            if (GUI.Button(r, label)) Go(m);
        }
        GUI.color = Color.white;
        GUI.enabled = true;
        GUI.skin = prev;
        DrawMarker();
    }

    private static bool _hintLogged;

    // Screen rectangle of the game's shared-map hint, when it is showing.
    private static bool SharedHint(out Rect r)
    {
        r = default;
        Minimap m = Minimap.instance;
        if (m == null || m.m_sharedMapHint == null || !m.m_sharedMapHint.activeInHierarchy) return false;
        if (m.m_sharedMapHint.transform is not RectTransform rt) return false;
        Vector3[] c = new Vector3[4];
        rt.GetWorldCorners(c);
        // GUI rows count down from the top, so the top corner c[1] gives the rectangle's y.
        r = new Rect(c[0].x, Screen.height - c[1].y, c[2].x - c[0].x, c[1].y - c[0].y);
        if (!_hintLogged) { _hintLogged = true; Plugin.Debug("[map] shared map toggle at " + r); }
        return true;
    }

    /// <summary>
    /// A 15-character name becomes its first 11 characters plus an ellipsis, 12 in all.
    /// </summary>
    private static string Short(string name) => name.Length > 12 ? name.Substring(0, 11) + "…" : name;

    private static void Go(Member m)
    {
        if (!Ui.AllyPosition(m, out Vector3 to) || Offset == null) return;
        Minimap map = Minimap.instance;
        Vector3 playerPos = Player.m_localPlayer.transform.position;
        // The start view and zoom are captured once; every phase interpolates from them.
        _fromOffset = (Vector3)Offset.GetValue(map);
        _fromZoom = map.LargeZoom;
        // World distance between the two points (the offset is the camera position minus the player).
        float dist = Vector3.Distance(playerPos + _fromOffset, to);
        // Zoom far enough out to see both, without going past it, and without zooming in.
        _outZoom = Mathf.Clamp(Mathf.Max(_fromZoom, dist * 2.2f / WorldWidth), map.m_minZoom, map.m_maxZoom);
        _inZoom = Mathf.Clamp(Plugin.MapFindZoom.Value, map.m_minZoom, map.m_maxZoom);
        _target = m.Peer;
        _targetName = m.Name;
        _start = Time.unscaledTime;
        // A new find ends the last one's marker, so the new name isn't drawn where the last flight landed.
        _arrived = -100;
        Plugin.Debug("[map] finding " + m.Name + " at " + to.ToString("0") + " (" + dist.ToString("0") + " m from the view), zoom " + _fromZoom.ToString("0.000") + " > " + _outZoom.ToString("0.000") + " > " + _inZoom.ToString("0.000"));
    }

    // Sets the view before the game's own UpdateMap() runs each frame.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
    private static void Fly(Minimap __instance, Player player)
    {
        if (!Flying || player == null || Offset == null) return;
        if (__instance.m_mode != Minimap.MapMode.Large) { _start = -1; return; }
        // A deliberate gesture aborts it: a left-click off the list, right-click, scrolling.
        if (Input.GetMouseButtonDown(0) && !Over() || Input.GetMouseButtonDown(1)
            || Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f) { _start = -1; return; }
        Member m = Party.Get(_target);
        // The flight stops if the target left the party or its position became unknown.
        if (m == null || !Ui.AllyPosition(m, out Vector3 to)) { _start = -1; return; }
        // Recomputed every frame, so the flight follows a member who is moving.
        Vector3 toLocal = to - player.transform.position;
        toLocal.y = 0;

        // Unscaled time keeps the flight's pace when the game's time scale changes.
        float t = Time.unscaledTime - _start, zoom;
        Vector3 view;
        if (t < OutTime) // out: keep where we are, pull the camera back
        {
            zoom = Mathf.Lerp(_fromZoom, _outZoom, Ease(t / OutTime));
            view = _fromOffset;
        }
        else if (t < OutTime + MoveTime) // across: hold the wide zoom while the view travels
        {
            zoom = _outZoom;
            view = Vector3.Lerp(_fromOffset, toLocal, Ease((t - OutTime) / MoveTime));
        }
        else // in: tighten, and land where the member is now
        {
            // Clamping makes the last frame land exactly on the target, and arriving starts the
            // marker's 3 s fade.
            float k = Mathf.Clamp01((t - OutTime - MoveTime) / InTime);
            zoom = Mathf.Lerp(_outZoom, _inZoom, Ease(k));
            view = toLocal;
            if (k >= 1) { _start = -1; _arrived = Time.unscaledTime; }
        }
        Offset.SetValue(__instance, view);
        __instance.LargeZoom = zoom;
        // Inertia would slide the view again under the next frame.
        if (Inertia != null) Inertia.SetValue(__instance, 0f);
        // An ongoing drag would otherwise keep moving the view away from where it was set.
        if (Drag != null) Drag.SetValue(__instance, false);
    }

    private static float Ease(float x)
    {
        x = Mathf.Clamp01(x);
        // Smoothstep, for example 0.25 → 0.156 and 0.5 → 0.5.
        return x * x * (3 - 2 * x); // smoothstep
    }

    private static void DrawMarker()
    {
        float held = Time.unscaledTime - _arrived;
        // The marker appears 60% of the way through the pan; at speed 1.0 that is 0.45 + 0.48 =
        // 0.93 s in.
        bool flying = Flying && Time.unscaledTime - _start > OutTime + MoveTime * 0.6f;
        if (!flying && held > 3) return;
        Minimap map = Minimap.instance;
        if (map.m_mapImageLarge == null) return;
        Vector3[] c = new Vector3[4];
        map.m_mapImageLarge.rectTransform.GetWorldCorners(c);
        Vector2 at = new((c[0].x + c[2].x) / 2, Screen.height - (c[0].y + c[2].y) / 2);
        // After arriving it stays fully opaque for 2 s, then fades out over the next second.
        float alpha = flying ? 1 : Mathf.Clamp01(3 - held);
        // The radius pulses between about 22 and 30 px.
        float pulse = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 6);
        float r = 26 * pulse;
        Color col = Plugin.SilhouetteColor.Value;
        GUI.color = new Color(col.r, col.g, col.b, alpha);
        GUI.DrawTexture(new Rect(at.x - r, at.y - r, r * 2, r * 2), Ring());
        if (_label == null)
        {
            _label = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            if (_font != null) _label.font = _font;
        }
        Rect tag = new(at.x - 120, at.y + r + 2, 240, 24);
        // The same label is drawn 1 px offset in black first, as a shadow.
        GUI.color = new Color(0, 0, 0, alpha * 0.8f);
        GUI.Label(new Rect(tag.x + 1, tag.y + 1, tag.width, tag.height), _targetName, _label);
        GUI.color = new Color(1f, 0.92f, 0.7f, alpha);
        GUI.Label(tag, _targetName, _label);
        GUI.color = Color.white;
    }

    private static Texture2D Ring()
    {
        if (_ring != null) return _ring;
        // Two rings, the inner one fainter, on a transparent background.
        _ring = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32));
                // The outer ring is at radius 27 and ±3 px wide, the inner one at radius 16, ±2 px
                // wide and 70% opacity.
                float a = Mathf.Clamp01(1 - Mathf.Abs(d - 27) / 3) + Mathf.Clamp01(1 - Mathf.Abs(d - 16) / 2) * 0.7f;
                _ring.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(a)));
            }
        // Pixels set with SetPixel only show after Apply.
        _ring.Apply();
        return _ring;
    }

    private static bool Over()
    {
        // These are the same conditions under which OnGUI draws the list, so a leftover _area
        // doesn't swallow clicks.
        if (!Plugin.MapFindButton.Value || !LargeMap() || !Party.InParty) return false;
        Vector3 m = Input.mousePosition;
        return _area.Contains(new Vector2(m.x, Screen.height - m.y));
    }

    // A press over the list belongs to it, not to the map underneath.
    [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftDown")]
    private static bool LeftDown() => !Over();

    /// <summary>
    /// Returning false skips the game's handler for a press over the list.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftUp")]
    private static bool LeftUp() => !Over();

    [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    private static bool LeftClick() => !Over();

    [HarmonyPrefix, HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    private static bool DblClick() => !Over();
}
