// Stand-in for the game's UI and camera (Terminal, Chat, Console, TextInput, Menu, MessageHud, Hud,
// InventoryGui, InventoryGrid, Minimap, GameCamera): the windows as UGUI objects on the player's
// canvas, opened and closed by the frame loop's keys, and the game methods the plug-in patches.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public TMP_InputField m_input;
    public TMP_Text m_output;
    public List<string> m_chatBuffer = new List<string>();
    public int m_maxLines = 40;
    public int m_visibleLines = 15;

    // Appends a line; the output is rebuilt from the buffer.
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxLines) m_chatBuffer.RemoveAt(0);
        // Chat lines are also echoed to the host's output with a "chat:" prefix, which the game's
        // Terminal does not do.
        if (this is Chat) Runtime.Out.Line("chat: " + text);
        UpdateChat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateChat()
    {
        int from = Mathf.Max(0, m_chatBuffer.Count - m_visibleLines);
        m_output.text = string.Join("\n", m_chatBuffer.GetRange(from, m_chatBuffer.Count - from));
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    internal const string Rpc = "ChatLine";
    public RectTransform m_chatWindow;
    public float m_hideAfter = 10f;
    // Seconds since the window was last woken; it hides after m_hideAfter.
    public float m_hideTimer = 9999f;
    private bool m_focused;

    public bool HasFocus() => m_focused;

    // Sends the typed line to everyone as normal chat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        // Every non-empty line goes out as plain chat here, whereas the game's Chat.InputText
        // turns a line into a "/say" command unless it starts with a slash, in which case it runs
        // it as a command.
        string text = m_input.text.Trim();
        if (text.Length == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(Game.instance.GetPlayerProfile().GetName());
        pkg.Write(text);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
        ShowLine(Game.instance.GetPlayerProfile().GetName(), text);
    }

    internal void Receive(long sender, ZPackage pkg)
    {
        string name = pkg.ReadString();
        ShowLine(name, pkg.ReadString());
    }

    private void ShowLine(string name, string text)
    {
        AddString(name + ": " + text);
        m_hideTimer = 0f;
    }

    internal void SetFocus(bool on)
    {
        m_focused = on;
        m_input.text = "";
        m_input.gameObject.SetActive(on);
        m_hideTimer = 0f;
    }

    internal void Tick(float dt)
    {
        if (!m_focused) m_hideTimer += dt;
        bool show = m_focused || m_hideTimer < m_hideAfter;
        if (m_chatWindow.gameObject.activeSelf != show) m_chatWindow.gameObject.SetActive(show);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public GameObject m_root;
    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;
    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMP_Text m_topLeftText;
    public TMP_Text m_centerText;
    private readonly List<KeyValuePair<string, float>> m_topLeft = new List<KeyValuePair<string, float>>();
    private float m_centerUntil;

    public void Show(MessageType type, string text, int amount, Sprite icon)
    {
        if (amount > 0) text += " x" + amount;
        Runtime.Out.Line("message: " + text.Replace("\n", " | "));
        if (type == MessageType.Center)
        {
            m_centerText.text = text;
            m_centerUntil = Time.time + 4f;
        }
        else
        {
            m_topLeft.Add(new KeyValuePair<string, float>(text, Time.time + 4f));
            if (m_topLeft.Count > 4) m_topLeft.RemoveAt(0);
        }
        Tick();
    }

    internal void Tick()
    {
        m_topLeft.RemoveAll(kv => kv.Value <= Time.time);
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, float> kv in m_topLeft) lines.Add(kv.Key);
        m_topLeftText.text = string.Join("\n", lines);
        if (Time.time >= m_centerUntil) m_centerText.text = "";
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_openRoot;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public Button m_takeAllButton;

    public static bool IsVisible() => instance != null && instance.m_openRoot.activeSelf;

    internal void Show(bool on) { m_openRoot.SetActive(on); }
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_spacing = 74f;
    public float m_slotSize = 70f;
    internal Inventory m_inventory;

    private Vector3 TopLeft()
    {
        Vector3[] c = new Vector3[4];
        m_gridRoot.GetWorldCorners(c);
        return c[1];
    }

    // The item in the slot under a screen point (y from the bottom), or null.
    public ItemDrop.ItemData GetItem(Vector2i cursorPosition)
    {
        if (m_inventory == null) return null;
        Vector3 tl = TopLeft();
        float dx = cursorPosition.x - tl.x, dy = tl.y - cursorPosition.y;
        if (dx < 0f || dy < 0f) return null;
        int x = (int)(dx / m_spacing), y = (int)(dy / m_spacing);
        if (x >= m_inventory.m_width || y >= m_inventory.m_height) return null;
        if (dx - x * m_spacing > m_slotSize || dy - y * m_spacing > m_slotSize) return null;
        return m_inventory.At(x, y);
    }

    // The middle of a slot, in screen pixels with y from the bottom.
    internal Vector2 SlotCenter(Vector2i slot)
    {
        Vector3 tl = TopLeft();
        return new Vector2(tl.x + slot.x * m_spacing + m_slotSize / 2f, tl.y - slot.y * m_spacing - m_slotSize / 2f);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small, Large }
    public enum PinType { Pin, Ping, Player }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public float m_until;
    }

    public static Minimap instance;
    // How many metres of world one screen pixel shows at zoom 1.
    private const float WorldPerPixel = 24576f / 1920f;

    public MapMode m_mode = MapMode.Small;
    public Vector3 m_mapOffset;
    public float m_largeZoom = 0.1f;
    public float m_zoomInertia;
    public bool m_dragView;
    public float m_minZoom = 0.01f, m_maxZoom = 1f;
    public GameObject m_smallRoot, m_largeRoot, m_sharedMapHint;
    public RawImage m_mapImageLarge;
    public Sprite[] m_icons = new Sprite[0];
    public List<PinData> m_pins = new List<PinData>();
    internal PinData m_namePin;
    private Vector3 m_lastMouse;
    private Player m_player;

    public float LargeZoom { get => m_largeZoom; set => m_largeZoom = value; }

    public Sprite GetSprite(PinType type) => (int)type < m_icons.Length ? m_icons[(int)type] : null;

    public static bool InTextInput() => instance != null && instance.m_mode == MapMode.Large && instance.m_namePin != null;

    internal void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_dragView = false;
        m_namePin = null;
        if (mode == MapMode.Large) m_mapOffset = Vector3.zero;
    }

    // The world point under a screen point (y from the bottom) on the large map.
    internal Vector3 ScreenToWorld(Vector3 screen)
    {
        Vector3 centre = (m_player != null ? m_player.transform.position : Vector3.zero) + m_mapOffset;
        float k = m_largeZoom * WorldPerPixel;
        return new Vector3(centre.x + (screen.x - Screen.width / 2f) * k, 0f, centre.z + (screen.y - Screen.height / 2f) * k);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        m_player = player;
        Vector3 mouse = Input.mousePosition;
        if (m_mode == MapMode.Large)
        {
            float scroll = Input.mouseScrollDelta.y;
            if (takeInput && scroll != 0f) m_zoomInertia -= scroll * 0.1f;
            if (m_zoomInertia != 0f)
            {
                m_largeZoom = Mathf.Clamp(m_largeZoom * (1f + m_zoomInertia), m_minZoom, m_maxZoom);
                m_zoomInertia *= 0.5f;
                if (Mathf.Abs(m_zoomInertia) < 0.001f) m_zoomInertia = 0f;
            }
            if (m_dragView)
            {
                float k = m_largeZoom * WorldPerPixel;
                m_mapOffset -= new Vector3((mouse.x - m_lastMouse.x) * k, 0f, (mouse.y - m_lastMouse.y) * k);
            }
        }
        m_pins.RemoveAll(p => p.m_until > 0f && p.m_until <= Time.time);
        m_lastMouse = mouse;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftDown() { m_dragView = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftUp() { m_dragView = false; }

    // A ping where the map was clicked, for a few seconds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        // A left click drops a ping here, whereas in the game a ping comes from the middle mouse
        // button and a left click toggles the crossed-out mark on a nearby pin.
        m_pins.Add(new PinData { m_type = PinType.Ping, m_pos = ScreenToWorld(Input.mousePosition), m_until = Time.time + 5f });
    }

    // A pin that the player then names.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick()
    {
        m_namePin = new PinData { m_type = PinType.Pin, m_pos = ScreenToWorld(Input.mousePosition) };
        m_pins.Add(m_namePin);
    }

    internal string Describe()
    {
        string s = "map: " + m_mode + ", zoom " + m_largeZoom.ToString("0.000", CultureInfo.InvariantCulture) + ", offset " + m_mapOffset.ToString("0")
            + (m_dragView ? ", dragging" : "") + (m_zoomInertia != 0f ? ", inertia " + m_zoomInertia.ToString("0.000", CultureInfo.InvariantCulture) : "");
        foreach (PinData p in m_pins) s += ", pin " + p.m_type + (p.m_name.Length > 0 ? " \"" + p.m_name + "\"" : "") + " at " + p.m_pos.ToString("0");
        return s;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    internal float m_yaw, m_pitch = 10f;

    // The cursor is locked and hidden unless the bag, the large map or a menu is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible() || Menu.IsVisible() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large);
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    private Vector3 Eye(Player p)
    {
        Vector3 flat = Quaternion.Euler(0f, m_yaw, 0f) * Vector3.forward;
        return p.transform.position + Vector3.up * 2f - flat * m_distance;
    }

    // Behind the player, looking along the heading.
    internal void Follow(Player p)
    {
        if (p == null) return;
        transform.position = Eye(p);
        transform.rotation = Quaternion.Euler(m_pitch, m_yaw, 0f);
        p.transform.rotation = Quaternion.Euler(0f, m_yaw, 0f);
    }

    // Turns so the crosshair is on a point: the heading from the player, then the pitch from the eye.
    internal void Aim(Player p, Vector3 target)
    {
        Vector3 d = target - p.transform.position;
        if (new Vector2(d.x, d.z).magnitude > 0.01f) m_yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        Vector3 e = target - Eye(p);
        m_pitch = -Mathf.Atan2(e.y, new Vector2(e.x, e.z).magnitude) * Mathf.Rad2Deg;
        Follow(p);
    }
}
