/*
 * Moves one item from the local player's bag to a nearby guild member over a single routed RPC
 * that carries five message kinds. The sender keeps an Outgoing record per offer. The receiver
 * holds at most one pending Incoming offer, then an Accepted record once it answers yes, and
 * replies are paired with records by id and peer. The item leaves the sender's bag only after an
 * Accept arrives and it still matches what was offered. A serialized backup is kept so that a
 * later Decline, or a receiver who went offline, gets it returned. Update runs the timeouts and
 * keys, and OnGUI draws the picker and the prompt.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Warband
{
    // Sending an item to a guild mate.
    //
    // Hover an item in your bag, press the send key, pick who gets it. The one
    // offer is remembered by what it was, and when it lands the other side
    // checks that it really is there: same thing, same stack, still in the bag.
    //
    // Nothing of the sender's is removed until the receiver says he has room,
    // so an item either moves whole between the two bags or stays where it was.
    internal static class Gift
    {
        /// <summary>
        /// RPC name that Send routes every message under.
        /// </summary>
        internal const string Rpc = "Warband_Gift";

        /// <summary>
        /// Message kinds, written first by Head and dispatched by OnMessage; Offer and Deliver
        /// carry extra payload, the others only a reason int.
        /// </summary>
        const int Offer = 0, Accept = 1, Decline = 2, Deliver = 3, Got = 4;
        /// <summary>
        /// Reasons carried in a Decline; only an unsent offer turns them into distinct messages in
        /// OnDeclined.
        /// </summary>
        const int WhyDeclined = 0, WhyFull = 1, WhyBusy = 2, WhyFar = 3,
                  WhyTimeout = 4, WhyGone = 5;

        /// <summary>
        /// Seconds. A receiver lets an offer lapse after 30 s, while the sender waits 35 s before
        /// dropping it, so the receiver's timeout Decline normally arrives first. A delivered item
        /// is given back if the receiver is offline after 20 s, and the record is forgotten after
        /// 120 s.
        /// </summary>
        const float OfferTimeout = 30f, DeliverTimeout = 20f;

        // ------------------------------------------------------------------
        class Outgoing
        {
            public int Id;
            public long To;
            public string ToName = "";
            /// <summary>
            /// Live reference to the bag's item object, compared by reference in SendOffer and
            /// checked with ContainsItem in OnAccept.
            /// </summary>
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Stack, Quality, Variant and Durability are a snapshot taken at offer time; OnAccept
            /// refuses to send if the stack, quality or variant changed.
            /// </summary>
            public string Prefab = "";
            public int Stack;
            public int Quality, Variant;
            public float Durability;
            /// <summary>
            /// Time.time of the offer, reset to the send time once Sent; Update measures both
            /// timeouts from it.
            /// </summary>
            public float At;
            /// <summary>
            /// True once the item has been removed from the bag and delivered; from then on a
            /// Decline means giving it back.
            /// </summary>
            public bool Sent;
            public ZPackage Backup;   // sent copy, in case the receiver lost it
        }

        /// <summary>
        /// Receiver's view of an offer, built from the Offer payload; Prefab, Stack and Quality are
        /// what OnDeliver later checks the arriving item against.
        /// </summary>
        class Incoming
        {
            public int Id;
            public long From;
            public string FromName = "";
            public string Prefab = "", Label = "";
            public int Stack, Quality;
            public float At;
        }

        /// <summary>
        /// Sender-side records; several can be open at once, to the same peer or to different ones.
        /// </summary>
        static readonly List<Outgoing> Out = new List<Outgoing>();
        /// <summary>
        /// Offers this side said yes to, waiting for their Deliver.
        /// </summary>
        static readonly List<Incoming> Accepted = new List<Incoming>();
        /// <summary>
        /// The one offer awaiting the local player's answer; any other offer that arrives while it
        /// is set is declined as busy.
        /// </summary>
        static Incoming _offer;
        /// <summary>
        /// Ids start at a random value in 1..999999 and rise by one per offer; replies are matched
        /// on id and peer together.
        /// </summary>
        static int _nextId = UnityEngine.Random.Range(1, 1000000);

        internal static bool HasOffer { get { return _offer != null; } }

        // ------------------------------------------------------------------
        // main loop

        internal static void Update()
        {
            float now = Time.time;
            // Walks backwards so RemoveAt doesn't skip the next record.
            for (int i = Out.Count - 1; i >= 0; i--)
            {
                Outgoing o = Out[i];
                // Unanswered offer: nothing left the bag, so the record is only dropped with a
                // note.
                if (!o.Sent && now - o.At > OfferTimeout + 5f)
                {
                    Out.RemoveAt(i);
                    Plugin.Message(o.ToName + " didn't answer: the " + Name(o.Prefab) + " stays with you");
                }
                else if (o.Sent && now - o.At > DeliverTimeout && Party.FindOnline(o.To) == null)
                {
                    Out.RemoveAt(i);
                    // Delivered, but the receiver isn't online 20 s later: the backup is rebuilt
                    // into the bag.
                    GiveBack(o, o.ToName + " left before getting it");
                }
                else if (o.Sent && now - o.At > DeliverTimeout * 6) Out.RemoveAt(i);
            }
            // Accepted entries whose Deliver never came are dropped after 120 s; a Deliver
            // arriving later then gets a Decline from OnDeliver.
            Accepted.RemoveAll(a => now - a.At > DeliverTimeout * 6);

            if (_offer != null && now - _offer.At > OfferTimeout)
            {
                // The receiver's own timeout answers with WhyTimeout before clearing the offer.
                Answer(_offer, Decline, WhyTimeout);
                Plugin.Message("You let the offer from " + _offer.FromName + " pass");
                _offer = null;
            }

            // keys
            Player me = Player.m_localPlayer;
            // With no local player, or while text entry is active, the picker closes and all key
            // handling is skipped; the timeouts above have already run.
            if (me == null || Plugin.Typing()) { _picking = null; return; }

            // Closing the inventory closes the picker too.
            if (!InventoryGui.IsVisible()) _picking = null;
            else
            {
                if (Plugin.SendKey.Value.IsDown())
                {
                    ItemDrop.ItemData item = Hovered();
                    if (item == null) Plugin.Message("Hover an item in your bag to send it");
                    else StartPicking(item);
                }
            }
            if (_picking != null && Input.GetKeyDown(KeyCode.Escape)) _picking = null;

            // Accept and decline keys act only while no guild invite or other panel is showing,
            // the same condition OnGUI uses to draw the prompt.
            if (_offer != null && !Party.HasPendingInvite && !Ui.PanelOpen)
            {
                if (Plugin.AcceptKey.Value.IsDown()) TakeOffer();
                else if (Plugin.DeclineKey.Value.IsDown())
                {
                    Answer(_offer, Decline, WhyDeclined);
                    Plugin.Message("You declined the " + _offer.Label);
                    _offer = null;
                }
            }
        }

        // ------------------------------------------------------------------
        // choosing what to send

        static ItemDrop.ItemData Hovered()
        {
            // Returns null when the inventory UI or its player grid is missing.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_playerGrid == null) return null;
            Vector3 mp = Input.mousePosition;
            return gui.m_playerGrid.GetItem(new Vector2i((int)mp.x, (int)mp.y));
        }

        /// <summary>
        /// Item the picker window is open for; null means no picker.
        /// </summary>
        static ItemDrop.ItemData _picking;
        /// <summary>
        /// Window position; its height is reset to zero before each draw.
        /// </summary>
        static Rect _pickRect;

        static void StartPicking(ItemDrop.ItemData item)
        {
            if (!Party.InParty) { Plugin.Message("You are not in a guild"); return; }
            Player me = Player.m_localPlayer;
            // Equipped items can't be offered, and OnAccept checks this again before sending.
            if (me.IsItemEquiped(item))
            {
                Plugin.Message("Unequip the " + Label(item) + " first");
                return;
            }
            _picking = item;
            Vector3 mp = Input.mousePosition;
            // Places the window right of the cursor, flipping the bottom-up mouse y to top-down
            // GUI y. With the mouse at (100, 700) on 1920x1080, x = 124 and y = 1080 - 700 - 20 =
            // 360, both inside the clamps.
            _pickRect = new Rect(Mathf.Clamp(mp.x + 24f, 10f, Screen.width - 290f),
                                 Mathf.Clamp(Screen.height - mp.y - 20f, 10f, Screen.height - 300f),
                                 280f, 0f);
        }

        static void SendOffer(ItemDrop.ItemData item, Member to)
        {
            Player me = Player.m_localPlayer;
            // Silently ignored if the item left the bag while the picker was open.
            if (me == null || item == null || !me.GetInventory().ContainsItem(item)) return;
            if (item.m_dropPrefab == null) { Plugin.Message("This item can't be sent"); return; }

            // A negative distance counts as out of range, the same case the picker shows as far
            // away.
            float d = Ui.Distance(to);
            if (d < 0 || d > Plugin.SendRange.Value)
            {
                Plugin.Message(to.Name + " is too far (they must be within " + Plugin.SendRange.Value.ToString("0") + " m)");
                return;
            }
            // One open offer per item object, whether or not it was already sent.
            foreach (Outgoing o in Out)
                if (o.Item == item) { Plugin.Message("You already offered that to " + o.ToName); return; }

            Outgoing g = new Outgoing
            {
                Id = _nextId++, To = to.Peer, ToName = to.Name, Item = item,
                Prefab = item.m_dropPrefab.name, Stack = item.m_stack,
                Quality = item.m_quality, Variant = item.m_variant,
                Durability = item.m_durability, At = Time.time
            };
            Out.Add(g);

            // Offer payload order is sender name, prefab, label, stack, quality; OnOffer reads it
            // back in this order.
            ZPackage p = Head(Offer, g.Id);
            p.Write(Party.MyName());
            p.Write(g.Prefab);
            p.Write(Label(item));
            p.Write(g.Stack);
            p.Write(g.Quality);
            Send(g.To, p);
            Plugin.Message("You offer " + Label(item) + " to " + to.Name);
            Plugin.Debug("[gift] offer #" + g.Id + " " + g.Stack + "x " + g.Prefab + " q" + g.Quality + " to " + to.Name);
        }

        static void OnAccept(long from, int id)
        {
            Outgoing g = Find(id, from);
            // A repeated Accept for a sent gift, or one for an unknown id, does nothing, so the
            // item is removed at most once.
            if (g == null || g.Sent) return;   // already sent once
            Player me = Player.m_localPlayer;
            Inventory inv = me != null ? me.GetInventory() : null;
            ItemDrop.ItemData it = g.Item;

            // Rechecks the offer against the bag now, since the item may have been used, split or
            // equipped while waiting.
            string stale = null;
            if (inv == null || !inv.ContainsItem(it)) stale = "it's no longer in your bag";
            else if (it.m_stack != g.Stack || it.m_quality != g.Quality || it.m_variant != g.Variant)
                stale = "it changed since you offered it";
            else if (me.IsItemEquiped(it)) stale = "you are using it";
            else
            {
                Member to = Party.Get(from);
                float d = to != null ? Ui.Distance(to) : -1f;
                // The range gets 5 m of slack over the picker's limit.
                if (d < 0 || d > Plugin.SendRange.Value + 5f) stale = g.ToName + " walked too far away";
            }
            if (stale != null)
            {
                Out.Remove(g);
                // On the receiving side this Decline finds no outgoing record and is ignored; its
                // Accepted entry expires later in Update.
                Answer(from, id, Decline, WhyDeclined);
                Plugin.Message("Not sent: " + stale);
                return;
            }

            // Packed before removal, while the item object is still in the bag.
            ZPackage item = Pack(it);
            inv.RemoveItem(it);

            g.Sent = true;
            g.At = Time.time;
            // The backup holds its own copy of the bytes, so GiveBack can rebuild the item after
            // the Deliver package has gone.
            g.Backup = new ZPackage(item.GetArray());

            ZPackage p = Head(Deliver, id);
            p.Write(item);
            Send(from, p);
            Plugin.Message(g.ToName + " took the " + Name(g.Prefab));
            Plugin.Debug("[gift] #" + id + " sent to " + g.ToName);
        }

        static void OnGot(long from, int id)
        {
            Outgoing g = Find(id, from);
            // Got ends the exchange, and the backup goes with the record.
            if (g != null) Out.Remove(g);
            Plugin.Debug("[gift] #" + id + " arrived");
        }

        static void OnDeclined(long from, int id, int why)
        {
            Outgoing g = Find(id, from);
            if (g == null) return;
            Out.Remove(g);
            // A sent item is rebuilt from the backup; the reason code isn't shown in that case.
            if (g.Sent) { GiveBack(g, g.ToName + " couldn't take it"); return; }

            string n = Name(g.Prefab);
            switch (why)
            {
                case WhyFull: Plugin.Message(g.ToName + "'s bag is full: the " + n + " stays with you"); break;
                case WhyBusy: Plugin.Message(g.ToName + " is answering another offer, try again in a moment"); break;
                case WhyFar: Plugin.Message(g.ToName + " is too far away"); break;
                case WhyTimeout: Plugin.Message(g.ToName + " didn't answer: the " + n + " stays with you"); break;
                default: Plugin.Message(g.ToName + " declined the " + n); break;
            }
        }

        static void GiveBack(Outgoing o, string why)
        {
            // Only sent gifts have a backup; other offers never left the bag.
            if (o.Backup == null) return;
            // Unpacks a fresh copy so the stored backup's read position is untouched.
            ItemDrop.ItemData it = Unpack(new ZPackage(o.Backup.GetArray()));
            Player me = Player.m_localPlayer;
            if (it == null || me == null) return;
            if (!me.GetInventory().AddItem(it))
            {
                // No room: dropped just in front of and above the player.
                ItemDrop.DropItem(it, it.m_stack, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity);
            }
            Plugin.Message(why + ": the " + Name(o.Prefab) + " is back with you");
            Plugin.Debug("[gift] #" + o.Id + " given back");
        }

        // ------------------------------------------------------------------
        // receiving an offer

        static void OnOffer(long from, ZPackage pkg, int id)
        {
            // The whole payload is read first so that each decline below can still be addressed by
            // id and peer.
            Incoming inc = new Incoming { Id = id, From = from, At = Time.time };
            inc.FromName = pkg.ReadString();
            inc.Prefab = pkg.ReadString();
            inc.Label = pkg.ReadString();
            inc.Stack = pkg.ReadInt();
            inc.Quality = pkg.ReadInt();

            // Checks run in order: the sender is an ally, no other offer is pending, the sender is
            // within range plus 5 m, and the bag has room. The first failure sends its reason.
            if (!Party.IsAlly(from)) { Answer(inc, Decline, WhyDeclined); return; }
            if (_offer != null) { Answer(inc, Decline, WhyBusy); return; }
            Member m = Party.Get(from);
            float d = m != null ? Ui.Distance(m) : -1f;
            if (d < 0 || d > Plugin.SendRange.Value + 5f) { Answer(inc, Decline, WhyFar); return; }
            if (!Room(inc.Prefab, inc.Stack, inc.Quality))
            {
                Answer(inc, Decline, WhyFull);
                Plugin.Message(inc.FromName + " tried to send you " + inc.Label + ", but your bag is full");
                return;
            }
            // Storing the offer is what shows the prompt; nothing is sent back until the player
            // answers.
            _offer = inc;
            Plugin.Debug("[gift] offer #" + id + " from " + inc.FromName + ": " + inc.Label);
        }

        static void TakeOffer()
        {
            Incoming inc = _offer;
            // Cleared first so the prompt disappears whichever way this goes.
            _offer = null;
            // Room is checked again because the bag may have filled since the offer came in.
            if (!Room(inc.Prefab, inc.Stack, inc.Quality))
            {
                Answer(inc, Decline, WhyFull);
                Plugin.Message("Your bag is full: the offer from " + inc.FromName + " was declined");
                return;
            }
            // Timestamp restarted so the 120 s wait for Deliver counts from the Accept.
            inc.At = Time.time;
            Accepted.Add(inc);
            Answer(inc, Accept, 0);   // wait for the item itself
        }

        static void OnDeliver(long from, ZPackage pkg, int id)
        {
            // A Deliver with no matching Accepted entry is refused.
            ZPackage blob = pkg.ReadPackage();
            Incoming acc = null;
            foreach (Incoming x in Accepted)
                if (x.Id == id && x.From == from) { acc = x; break; }
            if (acc == null) { Answer(from, id, Decline, WhyDeclined); return; }
            Accepted.Remove(acc);

            Player me = Player.m_localPlayer;
            ItemDrop.ItemData it = Unpack(blob);
            // The arriving item must match the accepted prefab, stack and quality; if it doesn't,
            // it is declined and the sender's OnDeclined gives its backup back.
            if (it == null || me == null || it.m_dropPrefab == null
                || it.m_dropPrefab.name != acc.Prefab || it.m_stack != acc.Stack || it.m_quality != acc.Quality)
            {
                Answer(from, id, Decline, WhyDeclined);
                return;
            }

            // Got is sent before adding, since the item is kept either way, in the bag or on the
            // ground.
            Answer(from, id, Got, 0);

            string who = (Party.Get(from) != null ? Party.Get(from).Name : "A shieldmate");
            string label = Label(it);
            if (me.GetInventory().AddItem(it))
            {
                Plugin.Message(who + " gave you " + label);
            }
            else
            {
                // They had room when they said yes, but things move.
                ItemDrop.DropItem(it, it.m_stack, me.transform.position + me.transform.forward + Vector3.up, Quaternion.identity);
                Plugin.Message(who + " gave you " + label + " (your bag was full: it's at your feet)");
            }
            Plugin.Debug("[gift] #" + id + " received: " + label);
        }

        /// <summary>
        /// Builds a throwaway clone of the prefab's item with the offered quality and stack and
        /// asks the inventory whether it fits. An unknown prefab returns false, so it is declined
        /// as full.
        /// </summary>
        static bool Room(string prefab, int stack, int quality)
        {
            Player me = Player.m_localPlayer;
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (me == null || pf == null) return false;
            ItemDrop.ItemData test = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            test.m_dropPrefab = pf;
            test.m_quality = quality;
            test.m_stack = stack;
            return me.GetInventory().CanAddItem(test, stack);
        }

        // ------------------------------------------------------------------
        // the item itself goes to the other side

        static ZPackage Pack(ItemDrop.ItemData it)
        {
            ZPackage p = new ZPackage();
            // Format marker; Unpack rejects anything not starting with 1. The fields follow in a
            // fixed order that Unpack reads back the same way.
            p.Write(1);
            p.Write(it.m_dropPrefab.name);
            p.Write(it.m_stack);
            p.Write(it.m_durability);
            p.Write(it.m_quality);
            p.Write(it.m_variant);
            p.Write(it.m_crafterID);
            p.Write(it.m_crafterName ?? "");
            p.Write(it.m_worldLevel);
            // Null custom data is written as an empty map, and null values as empty strings.
            Dictionary<string, string> d = it.m_customData ?? new Dictionary<string, string>();
            p.Write(d.Count);
            foreach (KeyValuePair<string, string> kv in d) { p.Write(kv.Key); p.Write(kv.Value ?? ""); }
            return p;
        }

        static ItemDrop.ItemData Unpack(ZPackage p)
        {
            // Rewinds first, so a package that was just written can be read from the start.
            p.SetPos(0);
            if (p.ReadInt() != 1) return null;
            string prefab = p.ReadString();
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (pf == null || pf.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning("Gift: unknown item " + prefab);
                return null;
            }
            // Starts from the prefab's own item data, then overwrites the per-item fields from the
            // package.
            ItemDrop.ItemData it = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = pf;
            it.m_stack = p.ReadInt();
            it.m_durability = p.ReadSingle();
            it.m_quality = p.ReadInt();
            it.m_variant = p.ReadInt();
            it.m_crafterID = p.ReadLong();
            it.m_crafterName = p.ReadString();
            it.m_worldLevel = p.ReadInt();
            int n = p.ReadInt();
            it.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < n; i++) { string k = p.ReadString(); it.m_customData[k] = p.ReadString(); }
            it.m_pickedUp = true;
            it.m_equipped = false;
            return it;
        }

        // ------------------------------------------------------------------
        // rpc plumbing

        static ZPackage Head(int kind, int id)
        {
            // Every message starts with kind then id, which OnMessage reads before dispatching.
            ZPackage p = new ZPackage();
            p.Write(kind);
            p.Write(id);
            return p;
        }

        static void Send(long peer, ZPackage pkg)
        {
            // Nothing is sent without a routed RPC instance or to peer 0.
            if (ZRoutedRpc.instance != null && peer != 0L)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, pkg);
        }

        static void Answer(Incoming x, int kind, int why) { Answer(x.From, x.Id, kind, why); }
        /// <summary>
        /// Short reply of kind, id and reason; Accept and Got always carry 0.
        /// </summary>
        static void Answer(long peer, int id, int kind, int why)
        {
            ZPackage p = Head(kind, id);
            p.Write(why);
            Send(peer, p);
        }

        internal static void OnMessage(long from, ZPackage pkg)
        {
            try
            {
                // A read past the end, or a failure in a handler, is caught and logged instead of
                // reaching the caller.
                int kind = pkg.ReadInt(), id = pkg.ReadInt();
                // Unknown kinds are ignored.
                switch (kind)
                {
                    case Offer: OnOffer(from, pkg, id); break;
                    case Accept: pkg.ReadInt(); OnAccept(from, id); break;
                    case Decline: OnDeclined(from, id, pkg.ReadInt()); break;
                    case Deliver: OnDeliver(from, pkg, id); break;
                    case Got: OnGot(from, id); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gift message failed: " + e.Message);
            }
        }

        static Outgoing Find(int id, long peer)
        {
            // Matching on the peer too means a reply with the right id from someone else is
            // ignored.
            foreach (Outgoing o in Out) if (o.Id == id && o.To == peer) return o;
            return null;
        }

        static string Name(string prefab)
        {
            GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = pf != null ? pf.GetComponent<ItemDrop>() : null;
            // Falls back to the raw prefab name when the prefab or its ItemDrop is missing.
            return d != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : prefab;
        }

        static string Label(ItemDrop.ItemData it)
        {
            string n = Localization.instance.Localize(it.m_shared.m_name);
            // For example, 3 of a quality-2 item give "3x Name (level 2)", and a single quality-1
            // item is just its name.
            if (it.m_quality > 1) n += " (level " + it.m_quality + ")";
            return it.m_stack > 1 ? it.m_stack + "x " + n : n;
        }

        // ------------------------------------------------------------------

        // The picker and the offer prompt.

        internal static void OnGUI(GUIStyle prompt, Font font,
            Action<Rect, Color> box, Action<Rect, string, GUIStyle, Color> text)
        {
            // The picker is drawn only while the inventory is open.
            if (_picking != null && InventoryGui.IsVisible()) DrawPicker(font);

            if (_offer != null && !Party.HasPendingInvite && !Ui.PanelOpen)
            {
                string line = _offer.FromName + " wants to give you " + _offer.Label
                    + "\n[" + Plugin.AcceptKey.Value + "] accept      ["
                    + Plugin.DeclineKey.Value + "] decline";
                // 500 px wide, centred, about a quarter of the way down the screen.
                Rect pr = new Rect((Screen.width - 500) / 2f, Screen.height * 0.26f, 500f, 56f);
                box(pr, new Color(0f, 0f, 0f, 0.55f));
                text(pr, line, prompt, new Color(0.75f, 1f, 0.7f));
            }
        }


        static void DrawPicker(Font font)
        {
            List<Member> allies = new List<Member>();
            // Everyone in the party except the local player, listed even when out of range.
            foreach (Member m in Party.Members) if (m.Peer != Party.Me) allies.Add(m);

            GUISkin prev = GUI.skin;
            GUI.skin = Skin.Get(font);
            // Zero height lets GUILayout.Window size the window to its contents each frame.
            _pickRect.height = 0f;
            _pickRect = GUILayout.Window(5917501, _pickRect, id =>
            {
                ItemDrop.ItemData item = _picking;
                if (item == null) return;
                GUILayout.Label("Send " + Label(item) + " to:");
                if (allies.Count == 0)
                    GUILayout.Label("No one else from your guild is online.");
                foreach (Member m in allies)
                {
                    float d = Ui.Distance(m);
                    bool near = d >= 0 && d <= Plugin.SendRange.Value;
                    string where = d < 0 ? "far away" : d.ToString("0") + " m";
                    // Out-of-range members are shown but greyed out; GUI.enabled is restored after
                    // each button.
                    GUI.enabled = near;
                    if (GUILayout.Button(m.Name + "   (" + where + ")"))
                    {
                        // The picker closes before sending; SendOffer repeats its own checks.
                        _picking = null;
                        SendOffer(item, m);
                    }
                    GUI.enabled = true;
                }
                GUILayout.Label("Within " + Plugin.SendRange.Value.ToString("0") + " m.   Esc closes.");
                if (GUILayout.Button("Cancel")) _picking = null;
                GUI.DragWindow();
            }, "", GUI.skin.window);
            // Restores the previous skin for the GUI code that follows.
            GUI.skin = prev;
        }
    }
}
