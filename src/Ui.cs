/*
 * Reads the mod's hotkeys each frame and draws its IMGUI: a guild panel, a pending-invite prompt
 * and a HUD of allies' vitals. Update toggles the panel and edit-mode flags, which OnGUI,
 * WantsCursor and the HUD drawing then read. OnGUI builds its styles on the first call, then draws
 * the HUD, the invite and Gift prompts, and the panel. The HUD is laid out in unscaled units and
 * drawn through a scaling GUI.matrix. Edit-mode input is hit-tested in screen pixels and writes
 * position, scale and row order back to settings and Order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Warband
{
    // The keys, the guild panel, the invite prompt and the ally HUD.
    //
    // Everything is drawn with IMGUI in the game's font and colours (see Skin and
    // Looks). The HUD's position, size and order are settings, so edit mode only
    // changes the values that the .cfg file keeps.
    internal static class Ui
    {
        /// <summary>
        /// Whether the panel is open; only SetPanel changes it, so the rename field and keyboard
        /// focus reset along with it.
        /// </summary>
        private static bool _panel;
        /// <summary>
        /// Edit mode, toggled by EditHudKey; while it is on, the HUD shows even with no allies or
        /// with ShowHud off, and EditInput handles mouse events on it.
        /// </summary>
        private static bool _edit;
        /// <summary>
        /// The width stays 560. Panel overwrites x, y and height every frame.
        /// </summary>
        private static Rect _panelRect = new Rect(0f, 0f, 560f, 0f);
        /// <summary>
        /// The height GUILayout.Window returned last frame, read by PanelWindow for its background,
        /// since this frame's height is only known once the layout ends.
        /// </summary>
        private static float _panelHeight;
        /// <summary>
        /// The rename field's text, kept here between frames because an IMGUI text field holds no
        /// state of its own.
        /// </summary>
        private static string _rename = "";
        /// <summary>
        /// Guild id and name joined by a newline, as they were when _rename was last filled;
        /// GuildPart refills the field on a mismatch.
        /// </summary>
        private static string _renameOf;
        private static Font _font;
        /// <summary>
        /// Both styles are built on the first OnGUI call, where GUI.skin is usable.
        /// </summary>
        private static GUIStyle _prompt;
        private static GUIStyle _small;

        /// <summary>
        /// Screen point where a drag started in edit mode: on the title bar it moves the
        /// HUD, on an ally's row it moves that row. A negative row means no row is dragged.
        /// </summary>
        private static bool _dragHud;
        /// <summary>
        /// The mouse position minus the HUD's saved position when the drag began, so the HUD keeps
        /// its offset under the cursor: a click 30 px right of its left edge keeps that edge 30 px
        /// left of the cursor.
        /// </summary>
        private static Vector2 _grab;
        /// <summary>
        /// Index into the sorted allies list of the row being dragged.
        /// </summary>
        private static int _dragRow = -1;

        // HUD sizes before HudScale, in pixels.
        private const float Width = 220f, Pad = 6f, TitleH = 20f, NameH = 18f, HpH = 12f, BarH = 6f, IconH = 22f, ChatH = 16f, Gap = 6f;

        internal static bool PanelOpen => _panel;

        /// <summary>
        /// InputBlock frees the cursor and stops the character while this is true.
        /// </summary>
        internal static bool WantsCursor => _panel || _edit;

        // ------------------------------------------------------------ where allies are

        /// <summary>
        /// The member's character when it is loaded here, else the last position their
        /// vitals carried. False when neither is known.
        /// </summary>
        internal static bool AllyPosition(Member m, out Vector3 pos)
        {
            // A loaded character is used before the position from vitals.
            Player p = Party.FindPlayer(m.Peer);
            if (p != null)
            {
                pos = p.transform.position;
                return true;
            }
            // The out value is set even when HasPos is false; callers use it only on true.
            pos = m.Pos;
            return m.HasPos;
        }

        /// <summary>
        /// Metres from the local player to the member, or -1 when either can't be located.
        /// </summary>
        internal static float Distance(Member m)
        {
            Player me = Player.m_localPlayer;
            Vector3 pos;
            // The -1 sentinel is what Ally turns into "?".
            if (me == null || !AllyPosition(m, out pos)) return -1f;
            return Vector3.Distance(me.transform.position, pos);
        }

        // ------------------------------------------------------------------ keys

        internal static void Update()
        {
            // No keys without a player, while a chat or text window has the keyboard, or while
            // one of our own text fields does.
            if (Player.m_localPlayer == null || Plugin.Typing() || GUIUtility.keyboardControl != 0) return;

            if (Plugin.PanelKey.Value.IsDown()) SetPanel(!_panel);

            if (Plugin.EditHudKey.Value.IsDown())
            {
                _edit = !_edit;
                // Any drag in progress is dropped on each toggle, so the HUD falls back to its
                // saved position and no row stays highlighted.
                _dragHud = false;
                _dragRow = -1;
                Plugin.Message(_edit
                    ? "HUD edit mode: drag the title to move it, scroll to resize, drag a name to reorder. [" + Plugin.EditHudKey.Value + "] finishes."
                    : "HUD edit mode finished");
            }

            if (Plugin.InviteKey.Value.IsDown())
            {
                // The cast gives null both for a hovered non-player creature and for nothing
                // hovered, and either case shows the hint.
                Player target = Player.m_localPlayer.GetHoverCreature() as Player;
                if (target == null) Plugin.Message("Look at a player to invite them");
                else Party.InviteTo(target.GetZDOID().UserID, target.GetPlayerName());
            }

            if (Party.HasPendingInvite)
            {
                // Accept is checked first, so pressing both keys in one frame accepts.
                if (Plugin.AcceptKey.Value.IsDown()) Party.Accept();
                else if (Plugin.DeclineKey.Value.IsDown()) Party.Decline();
            }
        }

        private static void SetPanel(bool open)
        {
            _panel = open;
            // The rename field starts from the guild's current name each time the panel opens,
            // and again whenever the guild or its name changes (GuildPart).
            if (open) _rename = Guild.Current != null ? Guild.Current.Name : "";
            // Clearing focus releases the rename text field; otherwise Update would keep returning
            // early because a control still held the keyboard.
            GUIUtility.keyboardControl = 0;
        }

        // ------------------------------------------------------------------ drawing

        internal static void OnGUI()
        {
            // The search runs on every OnGUI call until the font is found; if it is never loaded,
            // _font stays null.
            if (_font == null)
                foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    if (f.name == "AveriaSerifLibre-Bold") { _font = f; break; }
            if (_prompt == null)
            {
                _prompt = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13 };
                // Without the font, both styles keep the label skin's font.
                if (_font != null) _prompt.font = _small.font = _font;
            }

            // The HUD is drawn first, so the prompts and the panel drawn after it lie on top.
            Hud();

            if (Party.HasPendingInvite)
            {
                string line = Party.PendingFrom + " invites you to the guild " + Party.PendingGuild
                    + "\n[" + Plugin.AcceptKey.Value + "] accept      [" + Plugin.DeclineKey.Value + "] decline";
                // The same place and look as Gift's offer prompt, which waits while this one shows.
                Rect pr = new Rect((Screen.width - 500) / 2f, Screen.height * 0.26f, 500f, 56f);
                Box(pr, new Color(0f, 0f, 0f, 0.55f));
                Text(pr, line, _prompt, new Color(0.75f, 1f, 0.7f));
            }
            // Gift gets this class's style, font and the Box and Text methods, so both prompts
            // share one look.
            Gift.OnGUI(_prompt, _font, Box, Text);

            if (_panel) Panel();
        }

        private static void Box(Rect r, Color c)
        {
            // GUI.color tints DrawTexture, so the white texture comes out in exactly that colour;
            // the old tint is restored for later draws.
            Color keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = keep;
        }

        // The text with a 1 px black shadow under it, as MapFind draws its marker's name.
        private static void Text(Rect r, string s, GUIStyle style, Color c)
        {
            Color keep = GUI.color;
            // The shadow follows the text's own alpha, so fading text fades its shadow too: alpha
            // 0.5 gives a 0.4 shadow.
            GUI.color = new Color(0f, 0f, 0f, c.a * 0.8f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), s, style);
            GUI.color = c;
            GUI.Label(r, s, style);
            GUI.color = keep;
        }

        // ------------------------------------------------------------------ panel

        private static void Panel()
        {
            GUISkin prev = GUI.skin;
            // The game-styled skin applies only inside the panel; the previous skin is restored
            // afterwards.
            GUI.skin = Skin.Get(_font);
            // Recentred from the current screen width every frame.
            _panelRect.x = (Screen.width - _panelRect.width) / 2f;
            _panelRect.y = 100f;
            // Reset every frame so GUILayout.Window shrinks back to fit its content.
            _panelRect.height = 0f;
            // The fixed id ties the window across frames; the returned rect carries the height the
            // layout needed.
            _panelRect = GUILayout.Window(5917502, _panelRect, PanelWindow, "", GUI.skin.window);
            _panelHeight = _panelRect.height;
            GUI.skin = prev;
        }

        private static void PanelWindow(int id)
        {
            // The skin's window has no background of its own; the height is last frame's.
            Box(new Rect(0f, 0f, _panelRect.width, _panelHeight), new Color(0f, 0f, 0f, 0.8f));
            GUILayout.Label(Plugin.NAME, Skin.Title);

            Heading("On the server");
            if (Party.OnlinePlayers.Count == 0) GUILayout.Label("Nobody else is on the server.");
            // Iterates a copy, so a button's action changing the list during the loop doesn't
            // break enumeration.
            foreach (Party.Online o in new List<Party.Online>(Party.OnlinePlayers))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(o.Name, GUILayout.Width(220f));
                // With &&, the button is drawn, and can be clicked, only when the player is
                // invitable.
                if (Invitable(o) && GUILayout.Button("Invite")) Party.InviteTo(o.Peer, o.Name);
                if (!Friends.IsFriend(o.UserId, o.Name) && GUILayout.Button("Add friend")) Friends.Add(o.UserId, o.Name);
                GUILayout.EndHorizontal();
            }

            Heading("Friends");
            if (Friends.List.Count == 0) GUILayout.Label("No friends yet: add someone from the server list.");
            // A copy, since Remove changes the list while it is drawn.
            foreach (Friend f in new List<Friend>(Friends.List))
            {
                // A friend counts as online only when Party matches them to a player on the
                // server; offline friends get no invite button.
                Party.Online o = Party.FindOnlineByFriend(f);
                GUILayout.BeginHorizontal();
                GUILayout.Label(f.Name + (o != null ? "  (online)" : "  (offline)"), GUILayout.Width(220f));
                if (o != null && Invitable(o) && GUILayout.Button("Invite")) Party.InviteTo(o.Peer, o.Name);
                if (GUILayout.Button("Remove")) Friends.Remove(f);
                GUILayout.EndHorizontal();
            }

            GuildPart();

            GUILayout.Space(8f);
            if (GUILayout.Button("Close")) SetPanel(false);
            GUI.DragWindow();
        }

        private static bool Invitable(Party.Online o)
        {
            // With no guild anyone may be invited, since a first invite starts one.
            GuildData g = Guild.Exists ? Guild.Current : null;
            // Nobody is invitable when inviting isn't allowed or the guild is full; otherwise a
            // current member isn't, but one marked Removed is again.
            return Party.CanInvite && !Party.GuildFull && (g == null || g.Find(o.UserId) == null || g.Find(o.UserId).Removed);
        }

        private static void Heading(string text)
        {
            GUILayout.Space(6f);
            Color keep = GUI.color;
            GUI.color = Skin.Orange;
            GUILayout.Label(text);
            GUI.color = keep;
        }

        private static void GuildPart()
        {
            GuildData g = Guild.Current;
            // With no guild only a status line shows, chosen by whether a leave is still in
            // progress.
            if (!Guild.Exists)
            {
                Heading("Guild");
                GUILayout.Label(Guild.Leaving
                    ? "Leaving the guild: the others are being told."
                    : "You are not in a guild. Invite someone to start one.");
                return;
            }

            Heading("Guild: " + g.Name);
            GUILayout.Label("Your role: " + Party.MyRole);
            // The rename row appears only for members the roster allows to rename.
            if (g.CanRename(Guild.MyId))
            {
                GUILayout.BeginHorizontal();
                // When the id or the name changes, through a rename by anyone or a switch of
                // guild, the field is refilled from the new name and any unsent edit is lost.
                if (_renameOf != g.Id + "\n" + g.Name) { _renameOf = g.Id + "\n" + g.Name; _rename = g.Name; }
                _rename = GUILayout.TextField(_rename, GUILayout.Width(220f));
                // Sends the text exactly as typed, with no check here.
                if (GUILayout.Button("Rename")) Party.Rename(_rename);
                GUILayout.EndHorizontal();
            }

            // The same order as the HUD.
            List<Member> online = new List<Member>(Party.Members);
            Order.Sort(online);
            // Online members are listed first, then the roster's offline ones in list order.
            foreach (Member m in online) Row(g, m.UserId, m.Name, m.Peer == Party.Me ? "  (you)" : "");
            foreach (GuildEntry e in new List<GuildEntry>(Party.OfflineMembers)) Row(g, e.UserId, e.Name, "  (offline)");

            // A leader who leaves hands the lead to an officer, or else to the first member.
            if (GUILayout.Button(Party.IsLeader ? "Leave the guild (the lead passes on)" : "Leave the guild")) Party.Leave();
        }

        // One member: name, role, and the changes the roster allows me to make to them.
        private static void Row(GuildData g, string userId, string name, string note)
        {
            string me = Guild.MyId;
            GuildRole role = g.RoleOf(userId);
            GUILayout.BeginHorizontal();
            GUILayout.Label(name + " - " + role + note, GUILayout.Width(220f));
            // Each button is drawn only when the roster allows me this change to that member.
            if (g.CanRemove(me, userId) && GUILayout.Button("Kick")) Party.Kick(userId);
            // The leader never gets the officer toggle. The label names what the click does: an
            // officer sees "Officer off", and a click sends false.
            if (g.CanSetOfficer(me, userId) && role != GuildRole.Leader
                && GUILayout.Button(role == GuildRole.Officer ? "Officer off" : "Officer on"))
                Party.SetOfficer(userId, role != GuildRole.Officer);
            if (g.CanTransfer(me, userId) && GUILayout.Button("Make leader")) Party.MakeLeader(userId);
            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------------ HUD

        private static List<Member> Allies()
        {
            // Every member except the local player, in saved order; the list index is the row
            // index used by EditInput's drag and by Order.Save.
            List<Member> list = new List<Member>();
            foreach (Member m in Party.Members)
                if (m.Peer != Party.Me) list.Add(m);
            Order.Sort(list);
            return list;
        }

        /// <summary>
        /// A chat line shows for ChatHudSeconds after it arrived: with 8 s, a line received at
        /// Time.time 100 shows until 108.
        /// </summary>
        private static bool ChatShown(Member m) =>
            Plugin.ChatInHud.Value && m.ChatText.Length > 0 && Time.time - m.ChatAt < Plugin.ChatHudSeconds.Value;

        private static Sprite WeaponIcon(Member m)
        {
            // Null when weapons are hidden, nothing is held, the object database isn't ready, or
            // the name has no prefab or ItemDrop.
            if (!Plugin.ShowWeapon.Value || m.Weapon.Length == 0 || ObjectDB.instance == null) return null;
            GameObject pf = ObjectDB.instance.GetItemPrefab(m.Weapon);
            ItemDrop d = pf != null ? pf.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData.GetIcon() : null;
        }

        /// <summary>
        /// Must follow Ally's vertical steps exactly, since layout and hit-testing both use it:
        /// with stamina shown and no eitr, icons or chat, 18 + 12 + 8 + 6 gives 44 px before
        /// scaling.
        /// </summary>
        private static float RowHeight(Member m)
        {
            float h = NameH + HpH;
            if (Plugin.ShowStamina.Value) h += BarH + 2f;
            if (Plugin.ShowEitr.Value && m.MaxEitr > 0f) h += BarH + 2f;
            if ((Plugin.ShowBuffs.Value && Plugin.MaxBuffs.Value > 0 && m.Buffs.Count > 0) || WeaponIcon(m) != null) h += IconH + 2f;
            if (ChatShown(m)) h += ChatH;
            return h + Gap;
        }

        private static void Hud()
        {
            List<Member> allies = Allies();
            // With nothing to show and edit mode off, Covered.Rect is cleared so no stale rect
            // stays behind.
            if ((!Plugin.ShowHud.Value && !_edit) || (allies.Count == 0 && !_edit))
            {
                Covered.Rect = default;
                return;
            }

            float scale = Plugin.HudScale.Value;
            // During a HUD drag the position follows the mouse live; the setting is written only
            // on release.
            Vector2 pos = _dragHud ? Mouse() - _grab : Plugin.HudPosition.Value;
            float top = _edit ? TitleH : 0f;
            // One extra entry holds the end of the last row, so row i spans rowTop[i] to rowTop[i
            // + 1].
            float[] rowTop = new float[allies.Count + 1];
            float h = Pad + top;
            for (int i = 0; i < allies.Count; i++)
            {
                rowTop[i] = h;
                h += RowHeight(allies[i]);
            }
            rowTop[allies.Count] = h;
            // The last row's gap becomes bottom padding: two 44 px allies outside edit mode give
            // rows at 6 and 50, an end of 94, and a total of 94 + 6 - 6 = 94.
            h += Pad - (allies.Count > 0 ? Gap : 0f);
            // Real screen pixels: scale 1.5 makes the 220 width 330.
            Rect screen = new Rect(pos.x, pos.y, Width * scale, h * scale);
            Covered.Rect = screen;
            // The bag or another window over the HUD hides it, but edit mode always shows it.
            if (!_edit && Covered.IsCovered()) return;

            // Input is handled before drawing, so a row picked up by this press is highlighted in
            // the same frame.
            if (_edit) EditInput(screen, scale, allies, rowTop);

            Matrix4x4 keep = GUI.matrix;
            // From here on, drawing is in unscaled HUD units from the HUD's corner, and the matrix
            // maps them to the screen.
            GUI.matrix = Matrix4x4.TRS(new Vector3(pos.x, pos.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            Background(new Rect(0f, 0f, Width, h));
            if (_edit)
            {
                Box(new Rect(0f, 0f, Width, TitleH), new Color(Skin.Orange.r, Skin.Orange.g, Skin.Orange.b, 0.35f));
                Text(new Rect(Pad, 1f, Width - Pad * 2f, TitleH), "Guild HUD (drag to move)", _small, Skin.TextColor);
                Frame(new Rect(0f, 0f, Width, h), Skin.Orange);
            }
            long leader = Party.Leader;
            for (int i = 0; i < allies.Count; i++)
            {
                // The highlight covers the row without its trailing gap.
                if (_edit && i == _dragRow) Box(new Rect(0f, rowTop[i], Width, rowTop[i + 1] - rowTop[i] - Gap), new Color(1f, 1f, 1f, 0.15f));
                Ally(allies[i], rowTop[i], allies[i].Peer == leader);
            }
            // Restored so the prompts and the panel drawn after are unscaled.
            GUI.matrix = keep;
        }

        private static void Background(Rect r)
        {
            float opacity = Plugin.HudBackgroundOpacity.Value;
            // Zero or less draws no background at all.
            if (opacity <= 0f) return;
            List<Looks.Layer> layers = Looks.Background();
            if (layers == null || layers.Count == 0)
            {
                // A plain dark box when Looks supplies no layers.
                Box(r, new Color(0f, 0f, 0f, opacity));
                return;
            }
            // Each layer's rect grows or shrinks by its offsets: OffsetMin (-4,-4) and OffsetMax
            // (4,4) turn a 220 x 100 rect into one 4 px further up and left, 228 x 108.
            foreach (Looks.Layer l in layers)
            {
                // Offsets count up from the bottom, GUI rows down from the top. The borders shrink
                // with the HUD's own scale, since the inventory window is much bigger.
                Rect lr = new Rect(r.x + l.OffsetMin.x, r.y - l.OffsetMax.y, r.width - l.OffsetMin.x + l.OffsetMax.x, r.height + l.OffsetMax.y - l.OffsetMin.y);
                Color c = l.Color;
                c.a *= opacity;
                Looks.NineSlice(lr, l.Sprite, c, 0.5f);
            }
        }

        private static void Frame(Rect r, Color c)
        {
            // The four 1 px lines lie inside the rect's edges.
            Box(new Rect(r.x, r.y, r.width, 1f), c);
            Box(new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
            Box(new Rect(r.x, r.y, 1f, r.height), c);
            Box(new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
        }

        private static void Ally(Member m, float y, bool leader)
        {
            float x = Pad, w = Width - Pad * 2f;
            Text(new Rect(x, y, w, NameH), m.Name + (leader ? "  (leader)" : ""), _small, Looks.ColorOf(m));
            // Dead takes precedence over away. Distance shows only when neither applies and
            // ShowDistance is on, with "?" when the member can't be placed.
            string status = m.DeadSince >= 0f ? "dead" : m.MissingSince >= 0f ? "away" : "";
            if (status.Length == 0 && Plugin.ShowDistance.Value)
            {
                float d = Distance(m);
                // Rounded to whole metres: 12.6 shows as "13 m".
                status = d < 0f ? "?" : d.ToString("0") + " m";
            }
            if (status.Length > 0)
                Text(new Rect(x + w - 60f, y, 60f, NameH), status, _small, m.DeadSince >= 0f ? new Color(1f, 0.4f, 0.3f) : Skin.TextColor);
            y += NameH;

            Bar(new Rect(x, y, w, HpH - 2f), m.Hp, m.MaxHp, new Color(0.8f, 0.15f, 0.1f));
            // The text box starts 3 px above the 10 px bar and is 16 px tall, so the numbers
            // overlap the bar.
            Text(new Rect(x, y - 3f, w, HpH + 4f), m.Hp.ToString("0") + " / " + m.MaxHp.ToString("0"), _small, Color.white);
            y += HpH;
            if (Plugin.ShowStamina.Value)
            {
                Bar(new Rect(x, y, w, BarH), m.Stam, m.MaxStam, new Color(1f, 0.8f, 0.2f));
                y += BarH + 2f;
            }
            if (Plugin.ShowEitr.Value && m.MaxEitr > 0f)
            {
                Bar(new Rect(x, y, w, BarH), m.Eitr, m.MaxEitr, new Color(0.6f, 0.45f, 1f));
                y += BarH + 2f;
            }

            Sprite weapon = WeaponIcon(m);
            bool buffs = Plugin.ShowBuffs.Value && Plugin.MaxBuffs.Value > 0 && m.Buffs.Count > 0;
            if (weapon != null || buffs)
            {
                float ix = x;
                if (weapon != null)
                {
                    Icon(new Rect(ix, y, IconH, IconH), weapon);
                    ix += IconH + 6f;
                }
                if (buffs)
                {
                    // Counts only the buffs actually drawn, so ones with no known effect or icon
                    // take none of the MaxBuffs slots.
                    int shown = 0;
                    foreach (Buff b in m.Buffs)
                    {
                        if (shown >= Plugin.MaxBuffs.Value) break;
                        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(b.Hash) : null;
                        if (se == null || se.m_icon == null) continue;
                        // Time left is clamped at zero: 30 s sent at VitalsAt 100 shows 18 at
                        // Time.time 112.
                        Rect r = new Rect(ix, y, IconH, IconH);
                        Icon(r, se.m_icon);
                        // The time left counts down from when the vitals were sent.
                        if (b.Remaining >= 0f)
                            Text(new Rect(r.x, r.y + 8f, r.width, 14f), Mathf.Max(0f, b.Remaining - (Time.time - m.VitalsAt)).ToString("0"), _small, Color.white);
                        ix += IconH + 2f;
                        shown++;
                    }
                }
                // The icon row's height is added even when no buff icon resolved, matching
                // RowHeight.
                y += IconH + 2f;
            }

            if (ChatShown(m))
                Text(new Rect(x, y, w, ChatH), "\"" + m.ChatText + "\"", _small, Plugin.ChatColor.Value);
        }

        private static void Bar(Rect r, float value, float max, Color c)
        {
            Box(r, new Color(0f, 0f, 0f, 0.6f));
            // The fill fraction is clamped to 0..1, and a max of zero or less draws an empty bar:
            // 75 of 100 fills three quarters.
            float k = max > 0f ? Mathf.Clamp01(value / max) : 0f;
            if (k > 0f) Box(new Rect(r.x, r.y, r.width * k, r.height), c);
        }

        private static void Icon(Rect r, Sprite s)
        {
            Texture2D t = s.texture;
            if (t == null) return;
            Rect u = s.textureRect;
            // textureRect is in pixels, so dividing by the texture size gives 0..1 coordinates: a
            // 64 x 64 icon at (128, 0) in a 512 x 512 atlas gives (0.25, 0, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(r, t, new Rect(u.x / t.width, u.y / t.height, u.width / t.width, u.height / t.height));
        }

        // ------------------------------------------------------------------ edit mode

        // The mouse in GUI pixels, y from the top, whatever GUI.matrix is.
        private static Vector2 Mouse()
        {
            Vector3 mp = Input.mousePosition;
            return new Vector2(mp.x, Screen.height - mp.y);
        }

        private static void EditInput(Rect screen, float scale, List<Member> allies, float[] rowTop)
        {
            Event e = Event.current;
            Vector2 mouse = Mouse();
            int row = -1;
            // Row rects are rowTop scaled and offset to the screen, gap included, so the rows tile
            // the area below the title and top padding.
            for (int i = 0; i < allies.Count; i++)
                if (new Rect(screen.x, screen.y + rowTop[i] * scale, screen.width, (rowTop[i + 1] - rowTop[i]) * scale).Contains(mouse))
                    row = i;

            // A left press on a row starts a row drag; anywhere else inside, such as the title bar
            // or the padding, starts a HUD drag.
            if (e.type == EventType.MouseDown && e.button == 0 && screen.Contains(mouse))
            {
                if (row >= 0) _dragRow = row;
                else
                {
                    _dragHud = true;
                    _grab = mouse - Plugin.HudPosition.Value;
                }
                // Consumes the event so no other IMGUI control reacts to it as well.
                e.Use();
            }
            else if (e.type == EventType.MouseUp && e.button == 0 && (_dragHud || _dragRow >= 0))
            {
                // With a grab of (30, 10) and a release at (500, 200), this saves (470, 190).
                if (_dragHud) Plugin.HudPosition.Value = mouse - _grab;
                else if (row >= 0 && row != _dragRow)
                {
                    // The dragged ally takes the place of the one it was dropped on.
                    Member moved = allies[_dragRow];
                    // Removing and then inserting at the target index: dragging row 0 onto row 2
                    // of A, B, C gives B, C, A.
                    allies.RemoveAt(_dragRow);
                    allies.Insert(row, moved);
                    Order.Save(allies);
                }
                // A release outside any row, or on the same row, only ends the drag.
                _dragHud = false;
                _dragRow = -1;
                e.Use();
            }
            else if (e.type == EventType.ScrollWheel && screen.Contains(mouse))
            {
                // Scrolling up makes it bigger; the setting's own range keeps it in bounds.
                Plugin.HudScale.Value = Plugin.HudScale.Value - e.delta.y * 0.05f;
                // A scroll delta of -3 raises HudScale by 0.15.
                e.Use();
            }
        }
    }
}
