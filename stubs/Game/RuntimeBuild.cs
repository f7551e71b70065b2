// Stand-in plumbing: builds one player's game world as the game would on entering a world (the
// managers, the canvas with the game's windows, the camera, the local player, the item and effect
// prefabs from the host's tables) and keeps the other players' characters in step with the server.
using System;
using System.Collections.Generic;
using Server;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Runtime;

internal static class Out
{
    internal static Action<string> Print = s => { };
    internal static void Line(string s) { Print(s); }
}

internal static class Build
{
    private static readonly Vector2 Mid = new Vector2(0.5f, 0.5f), TopLeft = new Vector2(0f, 1f);
    private static Mesh s_body, s_beard;

    // A UI object anchored at one point of its parent.
    private static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pivot, float x, float y, float w, float h)
    {
        RectTransform rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    // Stretched over the parent, inset by the given pixels (negative grows it).
    private static RectTransform Fill(Transform parent, string name, float inset)
    {
        RectTransform rt = Rect(parent, name, Vector2.zero, Mid, 0f, 0f, 0f, 0f);
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
        return rt;
    }

    private static Image Image(RectTransform rt, Sprite sprite, Color color, bool raycast)
    {
        Image im = rt.gameObject.AddComponent<Image>();
        im.sprite = sprite;
        im.color = color;
        im.raycastTarget = raycast;
        return im;
    }

    private static TextMeshProUGUI Text(RectTransform rt, string text, float size)
    {
        TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.raycastTarget = false;
        return t;
    }

    // A square of one colour with a darker frame, so copies of it show where they came from.
    private static Sprite Icon(string name)
    {
        int h = StatusEffect.Hash(name);
        Texture2D t = new Texture2D(32, 32) { name = "icon_" + name };
        Paint(t, 0, 0, 32, 32, 3, new Color(0.3f + (h & 0xff) / 400f, 0.3f + ((h >> 8) & 0xff) / 400f, 0.3f + ((h >> 16) & 0xff) / 400f));
        return Sprite.Make(t, new UnityEngine.Rect(0f, 0f, 32f, 32f), Vector4.zero, name);
    }

    private static void Paint(Texture2D t, int x0, int y0, int w, int h, int border, Color c)
    {
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                t.SetPixel(x0 + x, y0 + y, x < border || y < border || x >= w - border || y >= h - border ? c * 0.6f : c);
    }

    // The game's UI sprites: regions of one atlas, with nine-slice borders.
    private static Sprite Region(Texture2D atlas, string name, int x, int y, int w, int h, int border, Color c)
    {
        Paint(atlas, x, y, w, h, border, c);
        return Sprite.Make(atlas, new UnityEngine.Rect(x, y, w, h), new Vector4(border, border, border, border), name);
    }

    // Everything the game has once the player stands in the world.
    internal static Player World(ServerPlayer me, string[] items, string[] effects, Vector3 spawn)
    {
        GameObject main = new GameObject("Game");
        Game.instance = main.AddComponent<Game>();
        Game.instance.m_profile.m_playerName = me.Name;
        ZNet.instance = main.AddComponent<ZNet>();
        ZNet.instance.m_peer = me.Peer;
        ZRoutedRpc.instance = new ZRoutedRpc(me.Peer);
        Localization.instance = new Localization();
        ObjectDB.instance = main.AddComponent<ObjectDB>();
        Prefabs(items, effects);
        foreach (string f in new[] { "AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "LiberationSans" }) new Font(f);

        GameObject cam = new GameObject("Main Camera");
        Camera.main = cam.AddComponent<Camera>();
        GameCamera.instance = cam.AddComponent<GameCamera>();
        EventSystem.current = new GameObject("EventSystem").AddComponent<EventSystem>();

        Transform gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
        Hud.instance = Fill(gui, "Hud", 0f).gameObject.AddComponent<Hud>();
        Image(Rect(Hud.instance.transform, "Health", Vector2.zero, Vector2.zero, 40f, 40f, 208f, 24f), null, new Color(0.6f, 0.1f, 0.1f, 0.8f), false);
        AddMap(gui);
        AddBag(gui);
        AddChat(gui);
        AddWindows(gui);

        Player p = SpawnPlayer(me.Name, me.Peer, spawn);
        Player.m_localPlayer = p;
        p.gameObject.AddComponent<PlayerController>();
        InventoryGui.instance.m_playerGrid.m_inventory = p.GetInventory();
        return p;
    }

    // Item rows: prefab, $token, words, max stack, item type. Effect rows: name, $token, words.
    private static void Prefabs(string[] items, string[] effects)
    {
        GameObject store = new GameObject("_Prefabs");
        store.SetActive(false);
        foreach (string row in items)
        {
            string[] f = row.Split('\t');
            GameObject go = new GameObject(f[0]);
            go.transform.SetParent(store.transform, false);
            ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = f[1];
            s.m_maxStack = int.Parse(f[3]);
            s.m_kind = (ItemDrop.ItemData.Kind)Enum.Parse(typeof(ItemDrop.ItemData.Kind), f[4]);
            s.m_icon = Icon(f[0]);
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            Localization.instance.m_words[f[1].TrimStart('$')] = f[2];
        }
        foreach (string row in effects)
        {
            string[] f = row.Split('\t');
            ObjectDB.instance.m_effects.Add(new StatusEffect { name = f[0], m_icon = Icon(f[0]) });
            Localization.instance.m_words[f[1].TrimStart('$')] = f[2];
        }
    }

    private static void AddMap(Transform gui)
    {
        Minimap map = Fill(gui, "Map", 0f).gameObject.AddComponent<Minimap>();
        RectTransform small = Rect(map.transform, "SmallMap", Vector2.one, Vector2.one, -20f, -20f, 220f, 220f);
        map.m_smallRoot = small.gameObject;
        small.gameObject.AddComponent<RawImage>();
        RectTransform large = Fill(map.transform, "LargeMap", 0f);
        map.m_largeRoot = large.gameObject;
        map.m_mapImageLarge = Fill(large, "MapImage", 0f).gameObject.AddComponent<RawImage>();
        RectTransform hint = Rect(large, "SharedMapHint", Vector2.one, Vector2.one, -30f, -30f, 200f, 40f);
        Image(hint, null, new Color(0f, 0f, 0f, 0.6f), true);
        Text(Fill(hint, "Text", 4f), "Share map position", 16f);
        map.m_sharedMapHint = hint.gameObject;
        map.m_icons = new[] { Icon("pin"), Icon("ping"), Icon("player") };
        map.SetMapMode(Minimap.MapMode.Small);
        Minimap.instance = map;
    }

    // The bag panel with its own image and full-size child images, the player grid, and the
    // container panel (shown only with a chest open) holding the take-all button.
    private static void AddBag(Transform gui)
    {
        Texture2D atlas = new Texture2D(128, 128) { name = "UIAtlas" };
        InventoryGui inv = Fill(gui, "Bag", 0f).gameObject.AddComponent<InventoryGui>();
        RectTransform root = Fill(inv.transform, "Open", 0f);
        inv.m_openRoot = root.gameObject;
        inv.m_player = Rect(root, "PlayerPanel", TopLeft, TopLeft, 200f, -180f, 618f, 362f);
        Image(inv.m_player, Region(atlas, "panel", 0, 64, 64, 64, 12, new Color(0.16f, 0.12f, 0.09f, 0.95f)), Color.white, true);
        Image(Fill(inv.m_player, "Frame", -4f), Region(atlas, "frame", 64, 64, 64, 64, 8, new Color(0.45f, 0.33f, 0.2f)), Color.white, false);
        Image(Fill(inv.m_player, "Shade", 0f), Region(atlas, "shade", 0, 0, 64, 64, 4, new Color(0f, 0f, 0f, 0.3f)), Color.white, false);
        RectTransform grid = Rect(inv.m_player, "Grid", TopLeft, TopLeft, 13f, -53f, 8 * 74f - 4f, 4 * 74f - 4f);
        inv.m_playerGrid = grid.gameObject.AddComponent<InventoryGrid>();
        inv.m_playerGrid.m_gridRoot = grid;
        RectTransform container = Rect(root, "ChestPanel", TopLeft, TopLeft, 200f, -580f, 618f, 300f);
        Image(container, inv.m_player.GetComponent<Image>().sprite, Color.white, true);
        RectTransform takeAll = Rect(container, "TakeAll", new Vector2(1f, 0f), new Vector2(1f, 0f), -13f, 13f, 120f, 32f);
        Image(takeAll, Region(atlas, "button", 64, 0, 64, 32, 8, new Color(0.55f, 0.4f, 0.25f)), Color.white, true);
        inv.m_takeAllButton = takeAll.gameObject.AddComponent<Button>();
        Text(Fill(takeAll, "Text", 0f), "Take all", 16f);
        container.gameObject.SetActive(false);
        inv.Show(false);
        InventoryGui.instance = inv;
    }

    private static void AddChat(Transform gui)
    {
        Chat chat = Fill(gui, "Chat", 0f).gameObject.AddComponent<Chat>();
        chat.m_chatWindow = Rect(chat.transform, "ChatWindow", Vector2.zero, Vector2.zero, 20f, 140f, 500f, 300f);
        Image(chat.m_chatWindow, null, new Color(0f, 0f, 0f, 0.4f), true);
        RectTransform output = Fill(chat.m_chatWindow, "Output", 8f);
        output.offsetMin = new Vector2(8f, 44f);
        chat.m_output = Text(output, "", 18f);
        chat.m_output.font = TMP_FontAsset.CreateFontAsset(Resources.FindObjectsOfTypeAll<Font>()[0]);
        RectTransform input = Rect(chat.m_chatWindow, "InputField", Vector2.zero, new Vector2(0.5f, 0f), 0f, 8f, -16f, 30f);
        input.anchorMax = new Vector2(1f, 0f);
        Image(input, null, new Color(0f, 0f, 0f, 0.6f), true);
        chat.m_input = input.gameObject.AddComponent<TMP_InputField>();
        Text(Fill(input, "Text", 4f), "", 18f);
        chat.SetFocus(false);
        ZRoutedRpc.instance.Register<ZPackage>(Chat.Rpc, chat.Receive);
        Chat.instance = chat;
    }

    // The console, the text input dialog, the message texts and the menu.
    private static void AddWindows(Transform gui)
    {
        Console console = Fill(gui, "Console", 0f).gameObject.AddComponent<Console>();
        RectTransform window = Rect(console.transform, "Window", TopLeft, new Vector2(0.5f, 1f), 0f, 0f, 0f, 400f);
        window.anchorMax = Vector2.one;
        Image(window, null, new Color(0f, 0f, 0f, 0.8f), true);
        console.m_output = Text(Fill(window, "Output", 8f), "", 16f);
        console.m_input = Fill(window, "Input", 8f).gameObject.AddComponent<TMP_InputField>();
        console.m_root = window.gameObject;
        window.gameObject.SetActive(false);
        Console.instance = console;

        TextInput.instance = Fill(gui, "TextInput", 0f).gameObject.AddComponent<TextInput>();
        RectTransform panel = Rect(TextInput.instance.transform, "panel", Mid, Mid, 0f, 0f, 400f, 120f);
        Image(panel, null, new Color(0f, 0f, 0f, 0.8f), true);
        TextInput.instance.m_panel = panel.gameObject;
        panel.gameObject.SetActive(false);

        MessageHud.instance = Fill(gui, "Messages", 0f).gameObject.AddComponent<MessageHud>();
        MessageHud.instance.m_topLeftText = Text(Rect(MessageHud.instance.transform, "TopLeft", TopLeft, TopLeft, 20f, -20f, 600f, 120f), "", 20f);
        MessageHud.instance.m_centerText = Text(Rect(MessageHud.instance.transform, "Center", Mid, Mid, 0f, 200f, 900f, 100f), "", 28f);

        Menu.instance = Fill(gui, "Menu", 0f).gameObject.AddComponent<Menu>();
        RectTransform dim = Fill(Menu.instance.transform, "Dim", 0f);
        Image(dim, null, new Color(0f, 0f, 0f, 0.5f), true);
        Text(Rect(dim, "Title", Mid, Mid, 0f, 0f, 300f, 60f), "Menu", 32f);
        Menu.instance.m_root = dim.gameObject;
        dim.gameObject.SetActive(false);
    }

    // A character: the Player component and a child model (a skinned body and a beard mesh).
    internal static Player SpawnPlayer(string name, long peer, Vector3 pos)
    {
        if (s_body == null)
        {
            s_body = new Mesh { name = "Body", subMeshCount = 2 };
            s_beard = new Mesh { name = "Beard" };
        }
        GameObject go = new GameObject("Player(" + name + ")");
        go.transform.position = pos;
        Player p = go.AddComponent<Player>();
        p.m_name = name;
        p.m_zdoid = new ZDOID(peer);
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        GameObject body = new GameObject("Body");
        body.transform.SetParent(visual.transform, false);
        body.AddComponent<SkinnedMeshRenderer>().sharedMesh = s_body;
        GameObject beard = new GameObject("Beard");
        beard.transform.SetParent(visual.transform, false);
        beard.transform.localPosition = new Vector3(0f, 1.6f, 0.1f);
        beard.AddComponent<MeshFilter>().sharedMesh = s_beard;
        beard.AddComponent<MeshRenderer>();
        Player.s_players.Add(p);
        return p;
    }

    // Every other connected player as a character at the position the server has for them.
    internal static void SyncPlayers(long me)
    {
        HashSet<long> peers = new HashSet<long>();
        foreach (ServerPlayer sp in GameServer.PlayerList())
        {
            if (sp.Peer == me) continue;
            peers.Add(sp.Peer);
            Player p = Player.GetAllPlayers().Find(x => x.GetZDOID().UserID == sp.Peer) ?? SpawnPlayer(sp.Name, sp.Peer, Vector3.zero);
            p.transform.position = new Vector3(sp.X, sp.Y, sp.Z);
        }
        foreach (Player p in Player.GetAllPlayers().ToArray())
            if (p != Player.m_localPlayer && !peers.Contains(p.GetZDOID().UserID)) UnityEngine.Object.Destroy(p.gameObject);
    }
}
