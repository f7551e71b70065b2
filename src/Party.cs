using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Warband
{
    /// <summary>
    /// The networking and the party rules.
    ///
    /// Every message travels between two players. Players are identified by their
    /// platform id for everything that lasts. The Zdo owner id is used beside it for
    /// messaging only, and is kept out of everything that would live longer.
    /// </summary>
    internal static class Party
    {
        internal class Online
        {
            public long Peer;
            public string Name = "";
            public string UserId = "";
        }

        private class Invite
        {
            public long From;
            public string FromName = "";
            public string GuildName = "";
            public float At;
        }

        private class Sent
        {
            public string Name = "";
            public float At;
        }

        private class Handshake
        {
            public int Tries;
            public float NextAt;
            public bool Done;
        }

        /// <summary>
        /// Both ends find each handler by these names, so they must be identical on every copy.
        /// </summary>
        private const string RpcInvite = "Warband_Invite";
        private const string RpcReply = "Warband_Reply";
        private const string RpcJoin = "Warband_Join";
        private const string RpcGuild = "Warband_Guild";
        private const string RpcVitals = "Warband_Vitals";

        /// <summary>
        /// These codes are sent as integers and must mean the same on both ends.
        /// </summary>
        private const int ReplyDeclined = 0;
        private const int ReplyBusy = 1;
        private const int ReplyFull = 2;
        private const int ReplyStale = 3;

        private const float InviteTimeout = 30f;
        private const float VitalsInterval = 0.5f;

        /// <summary>A member who is not in the world at all for this long is away.</summary>
        private const float GoneAfter = 10f;

        /// <summary>Handshakes are repeated until they are acknowledged, so a dropped packet
        /// can't leave two players thinking they are not in a guild.</summary>
        private const float HandshakeRetry = 5f;
        private const int HandshakeTries = 6;

        internal static readonly List<Member> Members = new List<Member>();
        internal static readonly List<GuildEntry> OfflineMembers = new List<GuildEntry>();
        internal static readonly List<Online> OnlinePlayers = new List<Online>();
        private static readonly Dictionary<long, Sent> SentInvites = new Dictionary<long, Sent>();
        private static readonly Dictionary<long, Handshake> PeerHandshakes = new Dictionary<long, Handshake>();

        private static Invite _pending;
        private static long _joiningFrom;
        private static float _joiningAt;

        /// <summary>
        /// Private Humanoid fields read by reflection. If a field can't be found, its item reads as
        /// null and no weapon is sent.
        /// </summary>
        private static readonly FieldInfo RightField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftField = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        private static ZRoutedRpc _registeredOn;
        private static float _nextVitals;
        private static float _nextCheck;

        internal static long Me => ZNet.GetUID();

        /// <summary>
        /// The count includes self, so a party needs at least one other member.
        /// </summary>
        internal static bool InParty => Members.Count >= 2;
        internal static string PendingFrom => _pending == null ? null : _pending.FromName;
        internal static string PendingGuild => _pending == null ? null : _pending.GuildName;
        internal static bool HasPendingInvite => _pending != null;
        internal static long Leader
        {
            get
            {
                if (Guild.Current == null) return 0;
                // This is 0 when there is no guild or the leader has no entry in Members, for
                // instance while offline.
                Member m = GetByUser(Guild.Current.LeaderId());
                return m == null ? 0 : m.Peer;
            }
        }

        internal static bool IsLeader => Guild.Exists && Guild.Current.RoleOf(Guild.MyId) == GuildRole.Leader;

        internal static GuildRole MyRole =>
            Guild.Current == null ? GuildRole.Member : Guild.Current.RoleOf(Guild.MyId);

        internal static bool CanInvite => !Guild.Exists || Guild.Current.CanInvite(Guild.MyId);

        internal static bool GuildFull => Guild.Exists && Guild.Current.ActiveCount >= Plugin.MaxMembers.Value;

        internal static string MyName()
        {
            Player p = Player.m_localPlayer;
            if (p != null) return p.GetPlayerName();
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                return Game.instance.GetPlayerProfile().GetName();
            return "?";
        }

        internal static Member Get(long peer)
        {
            foreach (Member m in Members)
                if (m.Peer == peer) return m;
            return null;
        }

        internal static Member GetByUser(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return null;
            foreach (Member m in Members)
                if (m.UserId == userId) return m;
            return null;
        }

        /// <summary>
        /// This is never true for self or for peer 0.
        /// </summary>
        internal static bool IsAlly(long peer) => InParty && peer != 0 && peer != Me && Get(peer) != null;

        internal static Online FindOnline(long peer)
        {
            foreach (Online o in OnlinePlayers)
                if (o.Peer == peer) return o;
            return null;
        }

        internal static Online FindOnlineByUser(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return null;
            foreach (Online o in OnlinePlayers)
                if (o.UserId == userId) return o;
            return null;
        }

        internal static Online FindOnlineByFriend(Friend f)
        {
            foreach (Online o in OnlinePlayers)
                if (f.Id.Length > 0 && o.UserId.Length > 0 ? o.UserId == f.Id : string.Equals(o.Name, f.Name, StringComparison.OrdinalIgnoreCase))
                    return o;
            return null;
        }

        internal static Player FindPlayer(long peer)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID().UserID == peer) return p;
            return null;
        }

        internal static Member Self() => Get(Me);

        // ------------------------------------------------------------------ tick

        internal static void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
            {
                if (Members.Count > 0 || _pending != null) Reset("left the world");
                _registeredOn = null;
                return;
            }

            // Handlers belong to one ZRoutedRpc instance. A new instance means a new connection,
            // so all state is reset and every message is registered again.
            if (!ReferenceEquals(rpc, _registeredOn))
                Register(rpc);

            float now = Time.time;

            // The bookkeeping runs once a second. Vitals keep their own 0.5 second clock.
            if (now >= _nextCheck)
            {
                _nextCheck = now + 1f;
                // This must come first: the three steps after it all read OnlinePlayers and
                // Guild.MyId, and it is what fills them.
                RefreshOnline();
                Timeouts(now);
                Handshakes(now);
                SyncMembers(now);
            }

            if (InParty && now >= _nextVitals)
            {
                _nextVitals = now + VitalsInterval;
                SendVitals();
            }
        }

        private static void Register(ZRoutedRpc rpc)
        {
            // The reset comes before registering, so nothing from the previous connection is still
            // around when the first message arrives.
            Reset("new connection");
            rpc.Register<ZPackage>(RpcInvite, OnInvite);
            rpc.Register<ZPackage>(RpcReply, OnReply);
            rpc.Register<ZPackage>(RpcJoin, OnJoin);
            rpc.Register<ZPackage>(RpcGuild, OnGuild);
            rpc.Register<ZPackage>(RpcVitals, OnVitals);
            rpc.Register<ZPackage>("Warband_Chat", PartyChat.OnMessage);
            rpc.Register<ZPackage>("Warband_Gift", Gift.OnMessage);
            _registeredOn = rpc;
            Plugin.Debug("[net] messages registered, my id " + Me);
        }

        private static void Reset(string why)
        {
            if (Members.Count > 0) Plugin.Debug("[party] cleared (" + why + ")");
            Members.Clear();
            OfflineMembers.Clear();
            _pending = null;
            _joiningFrom = 0;
            SentInvites.Clear();
            PeerHandshakes.Clear();
            OnlinePlayers.Clear();
            // A guild with other members is kept: it is still a guild when there is
            // nobody online.
            if (Guild.Current != null && Guild.Current.Entries.Count < 2)
                Guild.Current = null;
        }

        /// <summary>
        /// Who is in the world right now, with the platform id of each player.
        ///
        /// The platform id is the value every other Warband message is keyed by. Our own
        /// entry in the list is where our own platform id is learned.
        /// </summary>
        private static void RefreshOnline()
        {
            OnlinePlayers.Clear();
            long myself = Me;
            string me = MyName();

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                long peer = info.m_characterID.UserID;
                string uid = info.m_userInfo.m_id.ToString() ?? "";

                // Our own entry, found by peer id, or by name while the peer id is not set yet.
                if (peer == myself || (peer == 0 && info.m_name == me))
                {
                    // The id is only replaced by a non-empty one, so an entry that lacks it
                    // doesn't erase the id already learned.
                    if (uid.Length > 0 && uid != Guild.MyId)
                    {
                        Guild.MyId = uid;
                        Plugin.Debug("[guild] my platform id is " + uid);
                    }
                    continue;
                }

                Online o = new Online();
                o.Peer = peer;
                o.Name = info.m_name ?? "";
                o.UserId = uid;
                OnlinePlayers.Add(o);
            }

            Friends.Refresh(OnlinePlayers);

            // Member platform ids are refreshed from the list by peer id.
            foreach (Member m in Members)
            {
                Online o = FindOnline(m.Peer);
                if (o != null && o.UserId.Length > 0) m.UserId = o.UserId;
            }
        }

        private static void Timeouts(float now)
        {
            if (_pending != null && now - _pending.At > InviteTimeout)
            {
                Plugin.Message("The guild invite from " + _pending.FromName + " expired");
                _pending = null;
            }
            // A join that gets no answer within 15 seconds is given up, so Accept can be used
            // again.
            if (_joiningFrom != 0 && now - _joiningAt > 15f)
            {
                Plugin.Message("The guild didn't answer");
                _joiningFrom = 0;
            }

            List<long> gone = null;
            foreach (KeyValuePair<long, Sent> kv in SentInvites)
                if (now - kv.Value.At > InviteTimeout)
                {
                    if (gone == null) gone = new List<long>();
                    gone.Add(kv.Key);
                }
            if (gone != null)
                foreach (long peer in gone)
                {
                    Plugin.Message(SentInvites[peer].Name + " didn't answer your invite (do they have Warband?)");
                    SentInvites.Remove(peer);
                }

            // A guild nobody accepted is not a guild.
            if (Guild.Current != null && Guild.Current.Entries.Count == 1 && SentInvites.Count == 0)
                Guild.Current = null;
        }

        /// <summary>
        /// Puts forgotten partners back in touch with each other.
        ///
        /// This loop keeps talking to every online player who should be in the guild and
        /// hasn't confirmed it yet, until they have or the tries run out. Confirmed
        /// players are not messaged again.
        /// </summary>
        private static void Handshakes(float now)
        {
            // Drop handshakes that belong to a player who is gone.
            List<long> gone = new List<long>();
            // An entry is kept while its peer is still in the player list or in Members.
            foreach (long p in PeerHandshakes.Keys)
                if (FindOnline(p) == null && Get(p) == null) gone.Add(p);
            foreach (long p in gone) PeerHandshakes.Remove(p);

            GuildData g = Guild.Current;
            if (g == null || Guild.MyId.Length == 0 || g.Find(Guild.MyId) == null) return;

            foreach (Online o in OnlinePlayers)
            {
                // Find also matches entries marked Removed, since Active is Find plus a Removed
                // check. So removed players are still messaged here.
                if (o.Peer == 0 || g.Find(o.UserId) == null) continue;

                Handshake h;
                if (!PeerHandshakes.TryGetValue(o.Peer, out h))
                {
                    h = new Handshake();
                    PeerHandshakes[o.Peer] = h;
                }

                // Each online guildmate gets at most HandshakeTries (6) messages, HandshakeRetry (5)
                // seconds apart, about 30 seconds in all. The count starts over only when its entry
                // is dropped or PeerHandshakes is cleared.
                if (h.Done || h.Tries >= HandshakeTries || now < h.NextAt) continue;

                h.Tries++;
                h.NextAt = now + HandshakeRetry;
                // Not a reply: the other side must answer with its own guild state, since
                // that is our only way of finding out theirs.
                SendGuild(o.Peer, false);
            }
        }

        private static bool Active(GuildData g, string userId)
        {
            GuildEntry e = g.Find(userId);
            return e != null && !e.Removed;
        }

        /// <summary>
        /// Keeps the members list in step with the guild as it stands now.
        ///
        /// The guild is keyed by the platform id, and the peer id of each member is looked
        /// up from that, since it goes stale when someone reconnects.
        /// </summary>
        private static void SyncMembers(float now)
        {
            GuildData g = Guild.Current;
            string myId = Guild.MyId;

            if (g == null || myId.Length == 0 || !Active(g, myId))
            {
                Members.Clear();
                OfflineMembers.Clear();
                return;
            }

            // I am the one entry that is never "missing".
            Member me = Self();
            if (me == null)
            {
                me = new Member();
                me.Peer = Me;
                // Self goes in front, so a freshly built list always starts with the local player.
                Members.Insert(0, me);
            }
            me.Name = MyName();
            me.UserId = myId;

            // Walks backwards because entries are removed by index during the loop. Self is
            // skipped, so it is never dropped here.
            for (int i = Members.Count - 1; i >= 0; i--)
            {
                Member m = Members[i];
                if (m.Peer == Me) continue;

                bool stillMember = Active(g, m.UserId);
                Online online = FindOnlineByUser(m.UserId);
                bool rejoined = online != null && online.Peer != 0 && online.Peer != m.Peer;

                // Presence is being in the player list or having sent vitals recently.
                bool present = FindOnline(m.Peer) != null || now - m.VitalsAt < VitalsInterval * 12f;
                if (present)
                    m.MissingSince = -1f;
                else if (m.MissingSince < 0)
                    m.MissingSince = now;

                // A member leaves the list when the guild no longer has them active, when they
                // came back under a new peer id, or after more than GoneAfter (10) seconds absent.
                // MissingSince is -1 while present, otherwise the time the absence began.
                bool gone = !stillMember || rejoined || (!present && now - m.MissingSince > GoneAfter);

                if (gone)
                {
                    Members.RemoveAt(i);
                    // Only a plain disconnect is announced. Someone who reconnected is added again
                    // under the new peer id once that peer's handshake is done.
                    if (stillMember && !rejoined)
                        Plugin.Message(m.Name + " went offline");
                }
            }

            // Anyone online who now belongs that wasn't in the list and has been confirmed by
            // both sides.
            foreach (GuildEntry entry in g.Active())
            {
                if (entry.UserId == myId || GetByUser(entry.UserId) != null) continue;

                Online online = FindOnlineByUser(entry.UserId);
                Handshake h;
                // Someone is added only when the handshake with their current peer id is Done,
                // which OnGuild sets. PeerHandshakes is keyed by peer id, so a reconnect needs a
                // fresh handshake.
                if (online != null && PeerHandshakes.TryGetValue(online.Peer, out h) && h.Done)
                {
                    Member m = new Member();
                    m.Peer = online.Peer;
                    m.Name = online.Name;
                    m.UserId = entry.UserId;
                    Members.Add(m);
                    Plugin.Message(online.Name + " is online");
                }
            }

            // Rebuilt from scratch each time: every active entry except me that has no Member.
            OfflineMembers.Clear();
            foreach (GuildEntry entry in g.Active())
                if (entry.UserId != myId && GetByUser(entry.UserId) == null)
                    OfflineMembers.Add(entry);
        }

        // ------------------------------------------------------------ invitations

        internal static void InviteTo(long peer, string name)
        {
            // A peer id of 0 means the player's id isn't known yet.
            if (peer == 0 || peer == Me)
            {
                Plugin.Message(name + " can't be invited right now");
                return;
            }

            Online o = FindOnline(peer);
            if (Guild.MyId.Length == 0)
            {
                Plugin.Message("Your guild id isn't known yet, try again in a moment");
                return;
            }
            if (o == null || o.UserId.Length == 0)
            {
                Plugin.Message(name + " can't be identified yet");
                return;
            }

            GuildData g = Guild.Exists ? Guild.Current : null;
            if (g != null)
            {
                if (!g.CanInvite(Guild.MyId))
                {
                    Plugin.Message("Only the leader and officers can invite");
                    return;
                }
                if (Active(g, o.UserId))
                {
                    Plugin.Message(name + " is already in your guild");
                    return;
                }
                if (g.ActiveCount >= Plugin.MaxMembers.Value)
                {
                    Plugin.Message("Your guild is full");
                    return;
                }
            }
            else
            {
                // With no guild yet, inviting creates one with only us in it. Timeouts drops it
                // again once no sent invite is left and it still has one entry.
                g = GuildData.Create(Guild.MyId, MyName(), MyName() + "'s guild");
                Guild.Current = g;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(g.Id);
            pkg.Write(g.Name);
            pkg.Write(MyName());
            Send(peer, RpcInvite, pkg);

            Sent s = new Sent();
            s.Name = name;
            s.At = Time.time;
            // Keyed by peer, so a second invite to the same player replaces the first and restarts
            // its 30 second timeout.
            SentInvites[peer] = s;

            Plugin.Message("Guild invite sent to " + name);
        }

        internal static void Accept()
        {
            if (_pending == null) return;
            if (Guild.Exists)
            {
                Plugin.Message("Leave your guild first");
                return;
            }
            if (Guild.MyId.Length == 0)
            {
                Plugin.Message("Your guild id isn't known yet, try again in a moment");
                return;
            }
            if (_joiningFrom != 0)
            {
                Plugin.Message("You are already joining a guild");
                return;
            }

            // The sender's copy names the guild and is the authority once ours syncs.
            Guild.Current = null;
            SentInvites.Clear(); // If we ever invited somebody, now is not the time.
            // OnGuild checks every incoming guild message against this peer. _pending is cleared
            // only at the end, because its sender and guild name are still used below.
            _joiningFrom = _pending.From;
            _joiningAt = Time.time;

            ZPackage pkg = new ZPackage();
            pkg.Write(MyName());
            Send(_pending.From, RpcJoin, pkg);

            Plugin.Message("Joining " + _pending.GuildName + "...");
            _pending = null;
        }

        internal static void Decline()
        {
            if (_pending == null) return;
            Reply(_pending.From, ReplyDeclined);
            Plugin.Message("You declined the invite from " + _pending.FromName);
            _pending = null;
        }

        internal static void Leave()
        {
            GuildData g = Guild.Current;
            if (g == null) return;
            if (Guild.Exists)
            {
                // Our leaving is sent to every guildmate online before our own lists are cleared.
                g.Leave(Guild.MyId);
                Guild.Save();
                SendGuildToAll();
            }
            else
                Guild.Clear();

            Members.Clear();
            OfflineMembers.Clear();
            PeerHandshakes.Clear();
            Plugin.Message("You left the guild");
        }

        internal static void Kick(string userId)
        {
            GuildData g = Guild.Current;
            GuildEntry e = g != null ? g.Find(userId) : null;
            if (e == null || !g.Remove(Guild.MyId, userId)) return;
            Edited();
            Plugin.Message(e.Name + " was removed from the guild");
        }

        internal static void SetOfficer(string userId, bool officer)
        {
            GuildData g = Guild.Current;
            GuildEntry e = g != null ? g.Find(userId) : null;
            if (e == null || !g.SetOfficer(Guild.MyId, userId, officer)) return;
            Edited();
            Plugin.Message(e.Name + (officer ? " is an officer now" : " is no longer an officer"));
        }

        internal static void MakeLeader(string userId)
        {
            GuildData g = Guild.Current;
            GuildEntry e = g != null ? g.Find(userId) : null;
            if (e == null || !g.TransferLeader(Guild.MyId, userId)) return;
            Edited();
            Plugin.Message(e.Name + " leads the guild now");
        }

        /// <summary>
        /// Saves a change of our own and tells every guildmate who is online.
        /// </summary>
        private static void Edited()
        {
            Guild.Save();
            SendGuildToAll();
            // Syncing at once makes a kick, promotion or handover show without waiting for the
            // next one-second check.
            SyncMembers(Time.time);
        }

        internal static void Rename(string newName)
        {
            GuildData g = Guild.Current;
            if (g == null || !g.Rename(Guild.MyId, newName)) return;
            Edited();
            Plugin.Message("Your guild is now called " + g.Name);
        }

        // ----------------------------------------------------------------- rpc

        private static void Send(long peer, string method, ZPackage pkg)
        {
            // Nothing is routed to peer 0.
            if (ZRoutedRpc.instance == null || peer == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, pkg);
        }

        private static void Reply(long peer, int code)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(code);
            pkg.Write(MyName());
            Send(peer, RpcReply, pkg);
        }

        private static void SendGuild(long peer, bool isReply)
        {
            GuildData g = Guild.Current;
            if (g == null) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(g.Id);
            pkg.Write(g.Name);
            pkg.Write(g.NameVer);
            // Tells the receiver not to answer this message with a guild state of its own.
            pkg.Write(isReply);

            List<GuildEntry> rows = g.Snapshot();
            pkg.Write(rows.Count);
            foreach (GuildEntry e in rows)
            {
                pkg.Write(e.UserId);
                pkg.Write(e.Name);
                // By number, not by name.
                pkg.Write((int)e.Role);
                pkg.Write(e.Removed);
                pkg.Write(e.Ver);
                pkg.Write(e.Editor);
                pkg.Write(e.Seq);
            }
            Send(peer, RpcGuild, pkg);
        }

        /// <summary>
        /// Tells everyone currently online what the guild now looks like.
        ///
        /// People who are in it but not online have to wait for one of them to come back,
        /// which they do.
        /// </summary>
        private static void SendGuildToAll()
        {
            GuildData g = Guild.Current;
            if (g == null) return;
            foreach (Online o in OnlinePlayers)
                if (g.Find(o.UserId) != null)
                    // A reply, so the other side doesn't answer it back.
                    SendGuild(o.Peer, true);
        }

        /// <summary>
        /// Takes another player's guild state and either finishes our leaving, completes a join, or
        /// merges it into our copy.
        /// </summary>
        private static void OnGuild(long sender, ZPackage pkg)
        {
            GuildData incoming;
            bool isReply;
            try
            {
                string id = pkg.ReadString();
                string name = pkg.ReadString();
                int nameVer = pkg.ReadInt();
                isReply = pkg.ReadBool();

                int n = pkg.ReadInt();
                // The count comes off the wire, so it is bounded before any row is read. Zero to
                // 64 rows are accepted; anything else drops the whole message.
                if (n < 0 || n > 64) return;

                List<GuildEntry> rows = new List<GuildEntry>();
                // Each row is read in exactly the order SendGuild writes it: user id, name, role,
                // removed flag, version, editor, sequence. Changing one side without the other
                // misreads every field after the change.
                for (int i = 0; i < n; i++)
                {
                    GuildEntry e = new GuildEntry();
                    e.UserId = pkg.ReadString();
                    e.Name = pkg.ReadString();
                    // The role travels as its integer value, so the GuildRole numbers must stay
                    // the same on every installed copy.
                    e.Role = (GuildRole)pkg.ReadInt();
                    e.Removed = pkg.ReadBool();
                    e.Ver = pkg.ReadInt();
                    e.Editor = pkg.ReadString();
                    e.Seq = pkg.ReadInt();
                    rows.Add(e);
                }

                incoming = GuildData.FromSnapshot(id, name, nameVer, rows);
            }
            catch (Exception ex) { Plugin.Debug("[net] unreadable guild message from " + sender + ": " + ex.Message); return; }

            if (incoming == null) return;

            // The platform id of the sender is what we trust, not the name in the message.
            Online o = FindOnline(sender);
            // Messages from a player who is not in the list or has no platform id are dropped
            // whole. So are messages that arrive before our own id is known.
            if (o == null || o.UserId.Length == 0 || Guild.MyId.Length == 0) return;

            GuildData mine = Guild.Current;

            // A guild I left: anything still said here is about me, and is either my own
            // removal completing or someone re-adding me.
            if (mine != null && mine.Leaving(Guild.MyId))
            {
                // Any result other than Ignored ends the leaving by dropping the guild and all
                // handshakes.
                if (mine.Apply(incoming, o.UserId, Guild.MyId) != ApplyResult.Ignored)
                {
                    Guild.Clear();
                    PeerHandshakes.Clear();
                }
                return;
            }

            if (mine == null || !Guild.Exists)
            {
                // A join is only taken when the message checks out: it must come from the
                // player we asked to join while that request is still pending, and must
                // include both the sender and me.
                if (sender != _joiningFrom || Time.time - _joiningAt > InviteTimeout) return;
                if (!Active(incoming, Guild.MyId) || !Active(incoming, o.UserId)) return;

                // The incoming copy becomes ours whole. There is no guild of our own to merge it
                // with.
                Guild.Current = incoming;
                Guild.Save();
                _joiningFrom = 0;
                Plugin.Message("You joined " + incoming.Name);

                // Reply with our own guild, which also confirms to the host that we are
                // actually in it.
                SendGuild(sender, true);
                return;
            }

            // Keep a copy from before the merge, so only what actually changed is announced.
            GuildData before = mine.Clone();
            ApplyResult result = mine.Apply(incoming, o.UserId, Guild.MyId);
            if (result == ApplyResult.Ignored) return;

            if (result == ApplyResult.SelfRemoved)
            {
                Plugin.Message("You were removed from " + mine.Name);
                Guild.Clear();
                Members.Clear();
                OfflineMembers.Clear();
                PeerHandshakes.Clear();
                return;
            }

            if (result == ApplyResult.Merged)
            {
                Guild.Save();
                Announce(before, mine);
                if (Guild.Current == null) return; // The merge removed me.
            }

            Handshake h;
            if (!PeerHandshakes.TryGetValue(sender, out h))
            {
                h = new Handshake();
                PeerHandshakes[sender] = h;
            }
            // Any guild message that gets this far marks the handshake with this peer done, and
            // that is what lets SyncMembers list them.
            h.Done = true;

            // A reply, whether or not it changed anything, is what confirms the other end's
            // record of my own membership, and it is only ever sent from a message that was
            // itself not a reply, so it cannot answer itself back and forth.
            if (!isReply) SendGuild(sender, true);
        }

        /// <summary>
        /// Says what a merge actually produced, so nobody is left wondering whether their
        /// guild changed on its own.
        /// </summary>
        private static void Announce(GuildData before, GuildData after)
        {
            string me = Guild.MyId;

            foreach (GuildEntry e in after.Active())
                if (e.UserId != me && !Active(before, e.UserId))
                    Plugin.Message(e.Name + " joined the guild");

            foreach (GuildEntry e in before.Active())
                if (e.UserId != me && !Active(after, e.UserId))
                    Plugin.Message(e.Name + " left the guild");

            string oldLeader = before.LeaderId();
            string newLeader = after.LeaderId();
            if (newLeader != null && newLeader != oldLeader)
            {
                GuildEntry e = after.Find(newLeader);
                Plugin.Message(newLeader == me ? "You lead the guild now" : e.Name + " leads the guild now");
            }

            if (before.RoleOf(me) != GuildRole.Officer && after.RoleOf(me) == GuildRole.Officer)
                Plugin.Message("You are an officer now");
        }

        private static void OnInvite(long sender, ZPackage pkg)
        {
            string guildId = pkg.ReadString();
            string guildName = pkg.ReadString();
            string from = pkg.ReadString();
            Plugin.Debug("[net] invite from " + from + " (" + sender + ") to guild " + guildId);

            // Anyone already in a guild answers ReplyBusy. Otherwise a newer invite replaces any
            // one still pending.
            if (Guild.Exists)
            {
                Reply(sender, ReplyBusy);
                return;
            }

            _pending = new Invite();
            _pending.From = sender;
            _pending.FromName = from;
            _pending.GuildName = guildName;
            _pending.At = Time.time;

            Online inviterOnline = FindOnline(sender);
            if (Plugin.AutoAcceptFriends.Value && inviterOnline != null && Friends.IsFriendId(inviterOnline.UserId))
            {
                Accept();
                // Accept can refuse, for instance while our id is unknown or another join is
                // underway. The invite then stays pending and the prompt is shown as usual.
                if (_pending == null) return;
            }

            Plugin.Center(from + " invited you to the guild " + guildName
                + "\n[" + Plugin.AcceptKey.Value + "] accept    [" + Plugin.DeclineKey.Value + "] decline");
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            int code = pkg.ReadInt();
            string who = pkg.ReadString();
            // Any answer ends the sent invite, so Timeouts won't also report it as unanswered.
            SentInvites.Remove(sender);

            if (code == ReplyDeclined) Plugin.Message(who + " declined your guild invite");
            else if (code == ReplyBusy) Plugin.Message(who + " is already in a guild");
            else if (code == ReplyFull) { Plugin.Message("That guild is full"); _joiningFrom = 0; }
            else if (code == ReplyStale) { Plugin.Message("That invite is no longer valid"); _joiningFrom = 0; }
        }

        private static void OnJoin(long sender, ZPackage pkg)
        {
            string who = pkg.ReadString();
            Plugin.Debug("[net] join request from " + who + " (" + sender + ")");
            GuildData g = Guild.Current;
            Online o = FindOnline(sender);

            // A join is only taken for an invite we sent and may still stand behind.
            if (g == null || o == null || o.UserId.Length == 0 || !SentInvites.ContainsKey(sender)
                || !g.CanInvite(Guild.MyId))
            {
                Reply(sender, ReplyStale);
                return;
            }

            // Someone who is already a member is answered again without being added twice.
            if (!Active(g, o.UserId))
            {
                if (!g.Invite(Guild.MyId, o.UserId, who, Plugin.MaxMembers.Value))
                {
                    Reply(sender, ReplyFull);
                    return;
                }
                Plugin.Message(who + " joined the guild");
            }

            // The invite is used up once the joiner is in, even if they already were.
            SentInvites.Remove(sender);
            Guild.Save();

            // Tell them first, so they stop waiting and draw their own list, then everyone else.
            SendGuild(sender, false);
            // The others get a copy flagged as a reply, so they merge it without answering back.
            foreach (Online other in OnlinePlayers)
                if (other.Peer != sender && g.Find(other.UserId) != null)
                    SendGuild(other.Peer, true);
        }

        // ------------------------------------------------------------- vitals

        private static ItemDrop.ItemData RightItem(Humanoid h) =>
            RightField == null ? null : RightField.GetValue(h) as ItemDrop.ItemData;

        private static ItemDrop.ItemData LeftItem(Humanoid h) =>
            LeftField == null ? null : LeftField.GetValue(h) as ItemDrop.ItemData;

        private static void SendVitals()
        {
            Player p = Player.m_localPlayer;
            Member me = Self();

            ZPackage pkg = new ZPackage();
            if (p != null)
            {
                pkg.Write(p.GetHealth());
                pkg.Write(p.GetMaxHealth());
                pkg.Write(p.GetStamina());
                pkg.Write(p.GetMaxStamina());
                pkg.Write(p.GetEitr());
                pkg.Write(p.GetMaxEitr());
                // The right-hand item comes first, the left-hand one only when the right is empty.
                // Its prefab name is sent, or an empty string.
                ItemDrop.ItemData w = RightItem(p) ?? LeftItem(p);
                pkg.Write(w != null && w.m_dropPrefab != null ? w.m_dropPrefab.name : "");
                pkg.Write(true);
                pkg.Write(p.transform.position);

                List<StatusEffect> buffs = p.GetSEMan().GetStatusEffects();
                List<StatusEffect> shown = new List<StatusEffect>();
                foreach (StatusEffect b in buffs)
                    if (b != null && b.m_icon != null && shown.Count < 16) shown.Add(b);
                pkg.Write(shown.Count);
                foreach (StatusEffect b in shown)
                {
                    pkg.Write(b.NameHash());
                    // -1 marks a buff with no time limit. A timed buff never sends less than 0,
                    // even once its remaining time has passed zero.
                    pkg.Write(b.m_ttl > 0 ? Mathf.Max(0, b.GetRemaningTime()) : -1f);
                }
            }
            else
            {
                // The load-screen packet uses placeholder values. Max health is our own member
                // entry's value, or 1 when there is none.
                pkg.Write(0f);
                pkg.Write(me != null ? me.MaxHp : 1f);
                pkg.Write(0f);
                pkg.Write(1f);
                pkg.Write(0f);
                pkg.Write(0f);
                pkg.Write("");
                pkg.Write(false); // On a load screen: keep the last seen position.
                pkg.Write(Vector3.zero);
                // Zero buffs, so the receiver reads no buff rows.
                pkg.Write(0);
            }

            // Twice a second to every ally. The packet is built once and every receiver
            // gets its own copy of it.
            byte[] bytes = pkg.GetArray();
            long myself = Me;
            foreach (Member m in Members)
                if (m.Peer != myself)
                    Send(m.Peer, RpcVitals, new ZPackage(bytes));
        }

        private static void OnVitals(long sender, ZPackage pkg)
        {
            Member m = Get(sender);
            if (m == null || !InParty) return;

            // Fields are read in the order SendVitals writes them. Both of its branches, the live
            // one and the load-screen one, must keep that same layout.
            m.Hp = pkg.ReadSingle();
            m.MaxHp = pkg.ReadSingle();
            m.Stam = pkg.ReadSingle();
            m.MaxStam = pkg.ReadSingle();
            m.Eitr = pkg.ReadSingle();
            m.MaxEitr = pkg.ReadSingle();
            m.Weapon = pkg.ReadString();
            // A packet with no position (a load screen) keeps the last seen one.
            bool hasPos = pkg.ReadBool();
            Vector3 pos = pkg.ReadVector3();
            if (hasPos)
            {
                m.HasPos = true;
                m.Pos = pos;
            }

            int n = pkg.ReadInt();
            // Buffs are replaced, not merged, so a buff that ended on the sender's side disappears
            // here with the next packet.
            m.Buffs.Clear();
            for (int i = 0; i < n; i++)
            {
                Buff b = new Buff();
                b.Hash = pkg.ReadInt();
                b.Remaining = pkg.ReadSingle();
                m.Buffs.Add(b);
            }

            if (m.Hp <= 0)
            {
                // DeadSince records when health first reached zero and keeps that time until
                // health is above zero again.
                if (m.DeadSince < 0) m.DeadSince = Time.time;
            }
            else m.DeadSince = -1f;

            // SyncMembers uses this time for its presence window.
            m.VitalsAt = Time.time;
        }
    }
}
