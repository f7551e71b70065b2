/*
 * Sets up the mod and drives it each frame. Awake binds every setting into static fields that the
 * other classes read, loads the saved friend and guild data, and then applies the Harmony patches.
 * Unity's frame callbacks each pass work on to the feature classes: Update handles party state,
 * UI, item sending and chat tabs, LateUpdate handles silhouettes and the compass, and OnGUI
 * handles drawing. Static helpers send log lines and on-screen messages for the rest of the mod.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Warband
{
    // Friends, party and an optional health/stamina/eitr bar over allies.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID names the plugin to BepInEx and also names the Harmony instance created in
        /// Awake.
        /// </summary>
        public const string GUID = "dalvolin.Warband";
        public const string NAME = "Warband";
        public const string VERSION = "2.0.1";

        /// <summary>
        /// Null until Awake runs. Other classes log through it, as the guild chat input patch does
        /// when sending fails.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// None of these entries exist until Awake binds them, so any code that reads .Value before
        /// then, such as Debug, would throw.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PanelKey, InviteKey, AcceptKey, DeclineKey, SendKey, EditHudKey;
        internal static ConfigEntry<float> SendRange;
        internal static ConfigEntry<bool> AutoAcceptFriends, ShowHud, ShowStamina, ShowEitr, ShowBuffs, ShowWeapon, ShowDistance;
        internal static ConfigEntry<int> MaxMembers, MaxBuffs;
        internal static ConfigEntry<Vector2> HudPosition;
        internal static ConfigEntry<float> HudScale, HudBackgroundOpacity;
        internal static ConfigEntry<string> HudOrder;
        internal static ConfigEntry<bool> SilhouetteEnabled, SilhouetteOnSelf;
        internal static ConfigEntry<Color> SilhouetteColor;
        internal static ConfigEntry<float> SilhouetteMaxDistance, SilhouetteOpacity, SilhouetteMargin;
        internal static ConfigEntry<SilhouetteStyle> SilhouetteMode;
        internal static ConfigEntry<int> SilhouetteOutlineWidth;
        internal static ConfigEntry<Color> ChatColor;
        internal static ConfigEntry<bool> ChatInHud, CompassEnabled, MapFindButton, DetailedLog;
        internal static ConfigEntry<float> ChatHudSeconds, CompassMaxDistance, CompassIconSize, MapFindZoom, MapFindSpeed;
        internal static ConfigEntry<Vector2> MapFindPosition;

        private void Awake()
        {
            Log = Logger;

            PanelKey = Config.Bind("1 - Keys", "PanelKey", new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift),
                "Opens the guild panel: everyone on the server, your friends and your guild.");
            InviteKey = Config.Bind("1 - Keys", "InviteKey", new KeyboardShortcut(KeyCode.J),
                "Invites the player you are looking at to your guild.");
            AcceptKey = Config.Bind("1 - Keys", "AcceptKey", new KeyboardShortcut(KeyCode.Y),
                "Accepts a guild invite.");
            DeclineKey = Config.Bind("1 - Keys", "DeclineKey", new KeyboardShortcut(KeyCode.N),
                "Declines a guild invite.");
            // By default this uses the same P key as PanelKey. PanelKey also needs LeftShift held,
            // and its description says this one only acts while the bag is open.
            SendKey = Config.Bind("1 - Keys", "SendItemKey", new KeyboardShortcut(KeyCode.P),
                "With your bag open, hover an item and press this to send it to a guild member nearby.");
            EditHudKey = Config.Bind("1 - Keys", "EditHudKey", new KeyboardShortcut(KeyCode.F8),
                "Edit mode for the guild HUD: drag it with the mouse, scroll to resize, press again to finish.");

            // Because of AcceptableValueRange, BepInEx clamps values from the config file into 2
            // to 100 metres, so a typed 500 reads back as 100.
            SendRange = Config.Bind("2 - Party", "SendItemRange", 30f,
                new ConfigDescription("How close a guild member must be to send them an item (metres).", new AcceptableValueRange<float>(2f, 100f)));
            AutoAcceptFriends = Config.Bind("2 - Party", "AutoAcceptFriends", false,
                "Invites from players on your friends list are accepted on their own.");
            // The lowest allowed value is 2, so a guild always has room for you plus at least one
            // other player.
            MaxMembers = Config.Bind("2 - Party", "MaxMembers", 10,
                new ConfigDescription("Most players in one guild (counting you).", new AcceptableValueRange<int>(2, 10)));

            ShowHud = Config.Bind("3 - HUD", "Enabled", true, "Shows your allies' health, stamina, eitr, buffs and weapon.");
            HudPosition = Config.Bind("3 - HUD", "Position", new Vector2(20f, 330f), "Top left corner of the guild HUD, in pixels from the top left of the screen. Easier to set with the edit key.");
            HudScale = Config.Bind("3 - HUD", "Scale", 1f, new ConfigDescription("Size of the guild HUD.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            ShowStamina = Config.Bind("3 - HUD", "ShowStamina", true, "Stamina bar.");
            ShowEitr = Config.Bind("3 - HUD", "ShowEitr", true, "Eitr bar (only for allies who have eitr).");
            ShowBuffs = Config.Bind("3 - HUD", "ShowBuffs", true, "Active effects (rested, wet, mead, set bonus...).");
            MaxBuffs = Config.Bind("3 - HUD", "MaxBuffs", 8, new ConfigDescription("Most effect icons per ally.", new AcceptableValueRange<int>(0, 16)));
            ShowWeapon = Config.Bind("3 - HUD", "ShowWeapon", true, "Icon of the weapon in the ally's hand.");
            ShowDistance = Config.Bind("3 - HUD", "ShowDistance", true, "How far each ally is.");
            HudBackgroundOpacity = Config.Bind("3 - HUD", "BackgroundOpacity", 0.85f,
                new ConfigDescription("How opaque the HUD background is (0 = no background, 1 = solid).", new AcceptableValueRange<float>(0f, 1f)));
            // An empty string means no saved order. A saved order is stored as names joined by |,
            // for example "Astrid|Bjorn".
            HudOrder = Config.Bind("3 - HUD", "Order", "", "Order of your allies in the HUD (names separated by |). Easier to set by dragging them in edit mode.");

            SilhouetteEnabled = Config.Bind("4 - Silhouette", "Enabled", true,
                "When an ally is behind a wall, tree or hill, the hidden part of them shows as a coloured silhouette. Parts you can see directly are left as they are.");
            SilhouetteColor = Config.Bind("4 - Silhouette", "Color", new Color(1f, 0.85f, 0.3f, 1f), "Colour of the silhouette.");
            SilhouetteOpacity = Config.Bind("4 - Silhouette", "Opacity", 0.5f, new ConfigDescription("How opaque the silhouette is.", new AcceptableValueRange<float>(0.05f, 1f)));
            SilhouetteMaxDistance = Config.Bind("4 - Silhouette", "MaxDistance", 80f, new ConfigDescription("Allies farther than this (metres) get no silhouette.", new AcceptableValueRange<float>(5f, 300f)));
            SilhouetteMode = Config.Bind("4 - Silhouette", "Style", SilhouetteStyle.Fill, "Fill = the hidden part of the ally is filled with the colour. Outline = only the outer edge of the hidden part. AlwaysOnTop = the whole ally, always (for testing).");
            SilhouetteOutlineWidth = Config.Bind("4 - Silhouette", "OutlineWidth", 3, new ConfigDescription("Thickness of the outline, in pixels.", new AcceptableValueRange<int>(1, 10)));
            SilhouetteMargin = Config.Bind("4 - Silhouette", "VisibleMargin", 15f,
                new ConfigDescription("Centimetres of tolerance when deciding that a part of the ally is seen directly. Raise it if feet or parts touching the ground get coloured; lower it if parts just behind a wall don't show.", new AcceptableValueRange<float>(0f, 50f)));
            SilhouetteOnSelf = Config.Bind("4 - Silhouette", "TestOnYourself", false,
                "Draws the silhouette on your own character too, so you can try it alone (stand behind a tree in third person).");

            CompassEnabled = Config.Bind("5 - Compass", "Enabled", true, "Shows each ally on the Nav Compass bar as a coloured circle with their initial (needs the NavCompass mod).");
            // A value of 0 turns the distance limit off rather than hiding every ally, so the
            // range starts at 0 instead of some small positive number.
            CompassMaxDistance = Config.Bind("5 - Compass", "MaxDistance", 0f, new ConfigDescription("Allies farther than this (metres) are not shown on the compass. 0 = always shown.", new AcceptableValueRange<float>(0f, 10000f)));
            CompassIconSize = Config.Bind("5 - Compass", "IconSize", 20f, new ConfigDescription("Size of the ally icon on the compass.", new AcceptableValueRange<float>(10f, 40f)));

            ChatColor = Config.Bind("6 - Chat", "Color", new Color(0.55f, 0.85f, 1f, 1f), "Colour of guild chat messages. Type /g and your message in the chat to talk to your guild only.");
            ChatInHud = Config.Bind("6 - Chat", "ShowInHud", true, "Also shows each ally's last message under their part of the guild HUD for a few seconds.");
            ChatHudSeconds = Config.Bind("6 - Chat", "HudSeconds", 10f, new ConfigDescription("How long a message stays in the guild HUD.", new AcceptableValueRange<float>(2f, 60f)));

            MapFindButton = Config.Bind("7 - Map", "FindPartyButton", true,
                "A button for each ally on the large map: click a name and the map zooms out, glides to that ally and zooms back in.");
            // With the default of -30, the column sits 30 pixels in from the right edge, because
            // negative values count from the right or bottom.
            MapFindPosition = Config.Bind("7 - Map", "ButtonPosition", new Vector2(-30f, 80f),
                "Where the column of ally buttons sits on the screen, in pixels from the top-left corner. Negative numbers count from the right or bottom edge.");
            MapFindZoom = Config.Bind("7 - Map", "ZoomOnAlly", 0.035f,
                new ConfigDescription("How close the map zooms in on the ally (smaller = closer).", new AcceptableValueRange<float>(0.01f, 0.5f)));
            MapFindSpeed = Config.Bind("7 - Map", "FlightTime", 1f,
                new ConfigDescription("How long the trip across the map takes (1 = about 1.8 seconds).", new AcceptableValueRange<float>(0.2f, 4f)));

            // This switch controls Debug below, so lines such as guild chat's "[chat] sent to N"
            // reach the log only when it is on.
            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log.");

            // The saved friend and guild lists are read before the patches go in and before the
            // first Update.
            Friends.Load();
            Guild.Load();
            // PatchAll over the plugin's assembly applies every class marked with [HarmonyPatch].
            // One of these is the prefix on Chat.InputText, which takes /g lines and party-tab
            // lines away from normal chat.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        /// <summary>
        /// Runs once per frame and calls the four systems in this fixed order.
        /// </summary>
        private void Update()
        {
            Party.Update();
            Ui.Update();
            Gift.Update();
            ChatTabs.Update();
        }

        /// <summary>
        /// Unity calls LateUpdate after every Update in the frame. This means the silhouette and
        /// compass work from the positions that characters and the camera reached in that frame.
        /// </summary>
        private void LateUpdate()
        {
            Silhouette.LateUpdate();
            Compass.LateUpdate();
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once for each GUI event such as layout and
        /// repaint. Both drawing routines therefore run more than once per frame.
        /// </summary>
        private void OnGUI()
        {
            Ui.OnGUI();
            MapFind.OnGUI();
        }

        /// <summary>
        /// Writes only when DetailedLog is on. It reads the config entry, so it must not be called
        /// before Awake.
        /// </summary>
        internal static void Debug(string msg) { if (DetailedLog.Value) Log.LogInfo(msg); }

        /// <summary>
        /// Shows a top-left HUD message to the local player. With no local player, for example in
        /// the main menu, nothing appears on screen and the text goes only to the detailed log.
        /// </summary>
        internal static void Message(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text, 0, null);
            Debug("[msg] " + text);
        }

        // Shown in the middle of the screen and in the log.
        internal static void Center(string text)
        {
            // Same as Message, but uses the centre message slot. It is skipped the same way when
            // there is no local player.
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, text, 0, null);
            Debug("[msg] " + text);
        }

        // True while any chat or input window is open, so keys don't fire while typing.
        internal static bool Typing()
        {
            // Checks the chat box's input focus first, and checks for null because no Chat
            // instance may exist yet.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            // This covers the developer console, the game's text input dialog and typing a name
            // for a map pin.
            if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return true;
            // An open menu also counts as typing, so hotkeys do nothing while the menu is shown.
            if (Menu.IsVisible()) return true;
            return false;
        }
    }
}
