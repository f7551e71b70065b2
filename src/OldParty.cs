/*
 * Keeps a small player party in sync across connected game clients by passing routed RPC messages,
 * and adds a party chat channel on top of the game chat. Party.Update is the driver. Each frame it
 * rebinds the message handlers when the routed-RPC instance changes, and once a second it rebuilds
 * the online list, expires invites and drops vanished members. While in a party it also broadcasts
 * vitals twice a second. The leader owns the roster and pushes it to every member with SendRoster.
 * OnRoster decides which incoming rosters to accept. PartyChat and the chat input prefix send
 * party text only to peers listed in Members.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Warband
{
    /// <summary>Party state and the networking that keeps it alive. The party is just a list of
    ///  members plus who leads it.</summary>
    internal static class Party
    {
        /// <summary>
        /// Routed RPCs are matched by these exact names, so every machine must register the same
        /// strings in Register or the messages go unhandled.
        /// </summary>
        private const string RpcInvite = "Warband_Invite";
        private const string RpcReply = "Warband_Reply";
        private const string RpcJoin = "Warband_Join";
        private const string RpcRoster = "Warband_Roster";
        private const string RpcLeave = "Warband_Leave";
        private const string RpcVitals = "Warband_Vitals";

        /// <summary>
        /// Numeric codes carried in a reply message; OnReply switches on them, and the Full and
        /// Stale codes also cancel a join that is in progress.
        /// </summary>
        private const int ReplyDeclined = 0;
        private const int ReplyBusy = 1;
        private const int ReplyFull = 2;
        private const int ReplyStale = 3;

        /// <summary>
        /// All three are seconds compared against Time.time: invite lifetime, spacing between
        /// vitals broadcasts, and how long a member may stay missing before removal.
        /// </summary>
        private const float InviteTimeout = 30f;
        private const float VitalsInterval = 0.5f;
        private const float GoneAfter = 10f;

        /// <summary>
        /// Includes the local player. Every client keeps the order the leader sent, which CheckGone
        /// relies on to pick a successor.
        /// </summary>
        internal static readonly List<Member> Members = new List<Member>();
        /// <summary>
        /// Peer id of the leader, or 0 when there is no party.
        /// </summary>
        internal static long Leader;

        /// <summary>
        /// Invite received but not yet answered; cleared on accept, decline, timeout or reset.
        /// </summary>
        private static Invite _pending;
        /// <summary>
        /// Leader we sent a join request to, with the time we sent it; OnRoster only accepts a
        /// first roster from this peer while it is set, and Timeouts clears it after 15 seconds.
        /// </summary>
        private static long _joiningLeader;
        private static float _joiningAt;
        /// <summary>
        /// Routed-RPC instance the handlers were bound to; a different instance means a new
        /// connection.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextVitals;
        private static float _nextCheck;
        /// <summary>
        /// Invites we sent, keyed by target peer, removed on reply, on join or after InviteTimeout.
        /// </summary>
        private static readonly Dictionary<long, Sent> SentInvites = new Dictionary<long, Sent>();

        internal static long Me => ZNet.GetUID();
        /// <summary>
        /// A single entry is only the placeholder seat made by InviteTo, so a party needs at least
        /// two members.
        /// </summary>
        internal static bool InParty => Members.Count >= 2;
        internal static bool IsLeader => InParty && Leader == Me;
        internal static bool HasPendingInvite => _pending != null;
        internal static string PendingFrom => _pending?.FromName;

        /// <summary>
        /// Falls back to the profile name before a character exists, and to "?" when neither is
        /// available.
        /// </summary>
        internal static string MyName()
        {
            var p = Player.m_localPlayer;
            if (p != null) return p.GetPlayerName();
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
                return Game.instance.GetPlayerProfile().GetName();
            return "?";
        }

        internal static Member Get(long peer)
        {
            foreach (var m in Members) if (m.Peer == peer) return m;
            return null;
        }

        internal static bool IsAlly(long peer)
        {
            // Peer 0 and the local player never count as allies, even though the local player is
            // in Members.
            return InParty && peer != 0 && peer != Me && Get(peer) != null;
        }

        /// <summary>Every connected player right now, including ones with no public character
        ///  yet.</summary>
        internal static readonly List<Online> OnlinePlayers = new List<Online>();

        internal class Online
        {
            public long Peer;
            public string Name = "";
            public string UserId = "";
        }

        internal static Online FindOnline(long peer)
        {
            foreach (var o in OnlinePlayers) if (o.Peer == peer) return o;
            return null;
        }

        /// <summary>
        /// When both sides have a user id, only the ids are compared; otherwise the name is
        /// compared ignoring case. For example, a friend with an empty id and name "Bjorn" matches
        /// an online player named "bjorn".
        /// </summary>
        internal static Online FindOnlineByFriend(Friend f)
        {
            foreach (var o in OnlinePlayers)
                if (f.Id.Length > 0 && o.UserId.Length > 0) { if (o.UserId == f.Id) return o; }
                else if (string.Equals(o.Name, f.Name, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        /// <summary>
        /// Finds the spawned character whose ZDO owner is this peer, or null if that character is
        /// not loaded.
        /// </summary>
        internal static Player FindPlayer(long peer)
        {
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && pl.GetZDOID().UserID == peer) return pl;
            return null;
        }

        internal static Member Self() { return Get(Me); }

        /// <summary>
        /// Calls are expected every frame. Everything below needs a live connection, so losing it
        /// wipes the party state.
        /// </summary>
        internal static void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
            {
                if (Members.Count > 0 || _pending != null) Reset("left the world");
                _registeredOn = null;
                return;
            }

            // A reference compare catches reconnects, where a new routed-RPC object replaces the
            // old one and the handlers must be bound again.
            if (!object.ReferenceEquals(rpc, _registeredOn)) Register(rpc);

            float now = Time.time;
            // Housekeeping is throttled to once per second, so invite and disconnect timings are
            // only accurate to about a second.
            if (now >= _nextCheck)
            {
                _nextCheck = now + 1f;
                RefreshOnline();
                Timeouts(now);
                CheckGone(now);
            }

            if (InParty && now >= _nextVitals)
            {
                _nextVitals = now + VitalsInterval;
                SendVitals();
            }
        }

        /// <summary>Routed RPCs are addressed by method name, so all we need is for the same name
        ///  to be registered on every connected machine. The game already routes them to the
        ///  right recipient.</summary>
        private static void Register(ZRoutedRpc rpc)
        {
            Reset("new connection");
            rpc.Register<ZPackage>(RpcInvite, OnInvite);
            rpc.Register<ZPackage>(RpcReply, OnReply);
            rpc.Register<ZPackage>(RpcJoin, OnJoin);
            rpc.Register<ZPackage>(RpcRoster, OnRoster);
            rpc.Register<ZPackage>(RpcLeave, OnLeave);
            rpc.Register<ZPackage>(RpcVitals, OnVitals);
            rpc.Register<ZPackage>(PartyChat.Rpc, PartyChat.OnMessage);
            rpc.Register<ZPackage>("Warband_Gift", Gift.OnMessage);
            _registeredOn = rpc;
            Plugin.Debug("[net] messages registered, my id " + Me);
        }

        /// <summary>
        /// Wipes every piece of party, invite and online state; the message is only logged when
        /// there were members to lose.
        /// </summary>
        private static void Reset(string why)
        {
            if (Members.Count > 0) Plugin.Debug("[party] cleared (" + why + ")");
            Members.Clear();
            Leader = 0;
            _pending = null;
            _joiningLeader = 0;
            SentInvites.Clear();
            OnlinePlayers.Clear();
        }

        /// <summary>
        /// Rebuilt from scratch each call, then handed to the friends list. Member user ids are
        /// refreshed so they stay current after a member's id appears.
        /// </summary>
        private static void RefreshOnline()
        {
            OnlinePlayers.Clear();
            long me = Me;
            string myName = MyName();
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
            {
                long peer = pi.m_characterID.UserID;
                if (peer == me) continue;
                // Before connecting, the local entry can have id 0, so it is recognised by name
                // instead.
                if (peer == 0 && pi.m_name == myName) continue; // ourselves on a pre-connect list
                OnlinePlayers.Add(new Online { Peer = peer, Name = pi.m_name ?? "", UserId = pi.m_userInfo.m_id.ToString() ?? "" });
            }
            Friends.Refresh(OnlinePlayers);

            foreach (Member m in Members)
            {
                Online o = FindOnline(m.Peer);
                if (o != null && o.UserId.Length > 0) m.UserId = o.UserId;
            }
        }

        private static void Timeouts(float now)
        {
            // Invite age is measured from when it arrived here, not from when it was sent.
            if (_pending != null && now - _pending.At > InviteTimeout)
            {
                Plugin.Message("The party invite from " + _pending.FromName + " expired");
                _pending = null;
            }
            // Join answers are given 15 seconds, shorter than InviteTimeout; after that a late
            // roster from that leader is no longer treated as an answer.
            if (_joiningLeader != 0 && now - _joiningAt > 15f)
            {
                Plugin.Message("The party leader didn't answer");
                _joiningLeader = 0;
            }
            // Expired keys are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            List<long> expired = null;
            foreach (KeyValuePair<long, Sent> s in SentInvites)
                if (now - s.Value.At > InviteTimeout)
                {
                    if (expired == null) expired = new List<long>();
                    expired.Add(s.Key);
                }
            if (expired == null) return;
            foreach (long peer in expired)
            {
                Plugin.Message(SentInvites[peer].Name + " didn't answer your invite (do they have Warband?)");
                SentInvites.Remove(peer);
            }
            // The party never existed, take the placeholder seat back out
            if (Members.Count == 1 && SentInvites.Count == 0) Members.Clear();
        }

        private class Invite
        {
            public long From;
            public long Leader;
            public float At;
            public string FromName = "";
        }

        private class Sent
        {
            public float At;
            public string Name = "";
        }

        /// <summary>A member dropped off the server. After a bit of slack we take them out, and
        ///  if it was the leader somebody else takes over, otherwise the whole party would be
        ///  stuck pointing at a person who isn't there.</summary>
        private static void CheckGone(float now)
        {
            // Disconnect tracking only runs in a real party; the local player is skipped, so they
            // are never treated as gone.
            if (!InParty) return;
            long me = Me;
            var gone = new List<Member>();
            foreach (Member m in Members)
            {
                if (m.Peer == me) continue;
                bool here = FindOnline(m.Peer) != null || now - m.VitalsAt < VitalsInterval * 12;
                if (here) m.MissingSince = -1f;
                else if (m.MissingSince < 0f) m.MissingSince = now;
                else if (now - m.MissingSince > GoneAfter) gone.Add(m);
            }
            if (gone.Count == 0) return;

            // Leader may be missing from Members, in which case leaderGone stays false.
            Member leader = Get(Leader);
            bool leaderGone = leader != null && gone.Contains(leader);
            if (leaderGone)
            {
                // Remaining members agree on the next leader themselves so nobody has to pick
                Member next = null;
                // Each client walks the same ordered list and picks the first member who is not
                // gone. Only the client who finds itself first takes over, and the others return
                // and wait for its roster.
                foreach (Member m in Members) if (!gone.Contains(m)) { next = m; break; }
                if (next == null || next.Peer != me) return;
                Leader = me;
                Plugin.Message(leader.Name + " is gone, you lead the party now");
            }
            else if (Leader != me) return; // only the leader changes the party

            // Passed to SendRoster as the extra list; it is empty, so the roster only reaches the
            // remaining members.
            var missingNow = new List<long>();
            foreach (Member m in gone)
            {
                Members.Remove(m);
                // The departed leader was already announced by the takeover message above.
                if (m != leader) Plugin.Message(m.Name + " left the party (disconnected)");
            }
            SendRoster(missingNow);
        }

        // ---------------------------------------------------------------- outgoing

        /// <summary>Invite somebody. The leader has to be somebody already in the party, so if
        ///  there isn't one yet we start one out of ourselves.</summary>
        internal static void InviteTo(long peer, string name)
        {
            // Peer 0 has no routable address, and inviting ourselves would make no sense.
            if (peer == 0 || peer == Me) { Plugin.Message(name + " can't be invited right now"); return; }
            // A single placeholder entry does not block re-inviting, because the check also
            // requires InParty.
            if (Get(peer) != null && InParty) { Plugin.Message(name + " is already in your party"); return; }
            // Counts our own seat, so with a limit of 4 we can have at most three others before
            // invites stop.
            if (Members.Count >= Plugin.MaxMembers.Value) { Plugin.Message("Your party is full"); return; }

            // We become leader of a one-person party, which Timeouts and OnReply remove again if
            // nobody joins.
            if (Members.Count == 0)
            {
                Member self = new Member();
                self.Peer = Me;
                self.Name = MyName();
                Members.Add(self);
                Leader = Me;
            }

            ZPackage pkg = new ZPackage();
            // The message carries the leader's id rather than ours, so the invitee sends the join
            // to the leader even when a non-leader sent the invite.
            pkg.Write(Leader);
            pkg.Write(MyName());
            Send(peer, RpcInvite, pkg);
            SentInvites[peer] = new Sent { Name = name, At = Time.time };
            Plugin.Message("Party invite sent to " + name);
        }

        /// <summary>
        /// Only the pending invite can be accepted. Any placeholder seat and outstanding invites of
        /// our own are dropped, because we are about to follow someone else.
        /// </summary>
        internal static void Accept()
        {
            if (_pending == null) return;
            if (InParty) { Plugin.Message("Leave your party first"); return; }
            Members.Clear();
            Leader = 0;
            SentInvites.Clear();
            _joiningLeader = _pending.Leader;
            _joiningAt = Time.time;
            ZPackage pkg = new ZPackage();
            pkg.Write(MyName());
            // The join request goes to the leader named in the invite, not to the inviter. We wait
            // for a roster from _joiningLeader, and OnRoster treats it as the answer.
            Send(_pending.Leader, RpcJoin, pkg);
            Plugin.Message("Joining " + _pending.FromName + "'s party...");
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
            // Outside a real party, this only clears a placeholder seat without messaging anyone.
            if (!InParty) { Members.Clear(); Leader = 0; return; }

            if (Leader == Me)
            {
                // The leader doesn't vanish, leadership moves to whoever is first in the list
                Member self = Self();
                Members.Remove(self);
                // InParty guaranteed at least two members, so after removing ourselves index 0
                // exists. The roster announcing the new leader goes out before our local list is
                // cleared.
                Leader = Members[0].Peer;
                SendRoster(null);
            }
            else
            {
                // A member only tells the leader, who removes them and sends the new roster to
                // everyone else.
                Send(Leader, RpcLeave, new ZPackage());
            }
            Members.Clear();
            Leader = 0;
            Plugin.Message("You left the party");
        }

        internal static void Kick(long peer)
        {
            if (!IsLeader || peer == Me) return;
            Member m = Get(peer);
            if (m == null) return;
            Members.Remove(m);
            var notify = new List<long>();
            notify.Add(peer);
            // The kicked peer is no longer in Members, so it is passed as an extra recipient.
            // OnRoster on their side sees they are missing and leaves.
            SendRoster(notify); // the kicked member gets the roster too, so they know about it
            Plugin.Message(m.Name + " was removed from the party");
        }

        internal static void MakeLeader(long peer)
        {
            // Only the current leader can hand over leadership, and not to themselves.
            if (!IsLeader || peer == Me) return;
            if (Get(peer) == null) return;
            // Leader is changed before the roster is sent, so the roster carries the new leader's
            // id.
            Leader = peer;
            SendRoster(null);
            Plugin.Message(Get(peer).Name + " leads the party now");
        }

        // ---------------------------------------------------------------- sending

        private static void Send(long peer, string method, ZPackage pkg)
        {
            // Messages are dropped silently without a connection or with peer 0.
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

        /// <summary>
        /// Layout: leader id, count, then a peer id and name for each member; OnRoster reads the
        /// fields in this order. Each recipient gets its own package built from the same bytes.
        /// </summary>
        private static void SendRoster(List<long> extra)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Leader);
            pkg.Write(Members.Count);
            foreach (Member m in Members) { pkg.Write(m.Peer); pkg.Write(m.Name); }
            byte[] bytes = pkg.GetArray();

            long me = Me;
            List<long> notify = new List<long>();
            foreach (Member m in Members) if (m.Peer != me) notify.Add(m.Peer);
            if (extra != null)
                foreach (long p in extra) if (!notify.Contains(p) && p != me) notify.Add(p);

            foreach (long peer in notify) Send(peer, RpcRoster, new ZPackage(bytes));
            Plugin.Debug("[party] roster sent to " + notify.Count + " (leader " + Leader + ", " + Members.Count + " members)");
        }

        // ---------------------------------------------------------------- incoming

        private static void OnInvite(long sender, ZPackage pkg)
        {
            long leader = pkg.ReadLong();
            string fromName = pkg.ReadString();
            Plugin.Debug("[net] invite from " + fromName + " (" + sender + "), leader " + leader);

            // Members of our own party get no busy reply, so invites passed around inside the
            // party are ignored without a message.
            if (InParty)
            {
                // Already in a party, say so unless the invite comes from inside it
                if (Get(sender) == null) Reply(sender, ReplyBusy);
                return;
            }

            // A newer invite replaces an older unanswered one.
            _pending = new Invite { From = sender, FromName = fromName, Leader = leader, At = Time.time };

            // With auto accept on, invites from accepted friends join
            // without asking, which is what makes "friend party" feel like a party
            Online fromOnline = FindOnline(sender);
            // The friend check uses the sender's user id when they are on the online list, and an
            // empty id otherwise.
            if (Plugin.AutoAcceptFriends.Value && Friends.IsFriend(fromOnline != null ? fromOnline.UserId : "", fromName))
            {
                Accept();
                return;
            }

            Plugin.Center(fromName + " invited you to their party\n" +
                          "[" + Plugin.AcceptKey.Value + "] accept    [" + Plugin.DeclineKey.Value + "] decline");
        }

        private static void OnReply(long sender, ZPackage pkg)
        {
            int code = pkg.ReadInt();
            string name = pkg.ReadString();
            // Any reply settles the invite we sent to that peer; a reply to a join request finds
            // no entry and removes nothing.
            SentInvites.Remove(sender);
            switch (code)
            {
                case ReplyDeclined: Plugin.Message(name + " declined your party invite"); break;
                case ReplyBusy: Plugin.Message(name + " is already in a party"); break;
                case ReplyFull: Plugin.Message("That party is full"); _joiningLeader = 0; break;
                case ReplyStale: Plugin.Message("That invite is no longer valid"); _joiningLeader = 0; break;
            }
            // The invite we sent is how the placeholder seat above got taken, so once those have
            // gone nobody ended up joining and there's no party
            if (Members.Count == 1 && SentInvites.Count == 0) Members.Clear();
        }

        /// <summary>A member wants to join. Only valid if we're actually leading a party,
        ///  otherwise we'd be handing random people into our group.</summary>
        private static void OnJoin(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            Plugin.Debug("[net] join request from " + name + " (" + sender + ")");

            // A join is only taken by a leader who has at least the placeholder seat; anyone else
            // sends back Stale, which stops the sender waiting.
            if (Members.Count == 0 || Leader != Me)
            {
                Reply(sender, ReplyStale);
                return;
            }
            // A repeated join from an existing member skips the add but still gets a fresh roster.
            if (Get(sender) == null)
            {
                if (Members.Count >= Plugin.MaxMembers.Value)
                {
                    Reply(sender, ReplyFull);
                    return;
                }
                Member m = new Member();
                m.Peer = sender;
                m.Name = name;
                Online o = FindOnline(sender);
                if (o != null) m.UserId = o.UserId;
                Members.Add(m);
                Plugin.Message(name + " joined the party");
            }
            // This settles an invite we sent directly to this peer.
            SentInvites.Remove(sender);
            SendRoster(null);
        }

        /// <summary>
        /// The new list reuses existing Member objects where the peer is known, so their vitals,
        /// buffs and chat state survive the roster change.
        /// </summary>
        private static void OnRoster(long sender, ZPackage pkg)
        {
            long newLeader = pkg.ReadLong();
            int count = pkg.ReadInt();
            var newMembers = new List<Member>();
            for (int i = 0; i < count; i++)
            {
                long peer = pkg.ReadLong();
                string name = pkg.ReadString();
                Member m = Get(peer);
                if (m == null) { m = new Member(); m.Peer = peer; }
                m.Name = name;
                newMembers.Add(m);
            }

            // A roster is either from the leader we already follow, or from the party we were
            // invited to, or from a member of ours who has just become leader.
            bool fromLeader = InParty && sender == Leader;
            // Accepts the first roster after our join request, but only within InviteTimeout of
            // sending it.
            bool answersOurInvite = sender == _joiningLeader && Time.time - _joiningAt < InviteTimeout;
            // Covers a member who took over leadership (see CheckGone) and now sends us a roster
            // we would otherwise reject because it is not from our current leader.
            bool leaderHandingOver = InParty && newLeader == sender && Get(sender) != null;
            if (!fromLeader && !answersOurInvite && !leaderHandingOver)
            {
                Plugin.Debug("[net] ignored a member list from " + sender);
                return;
            }

            // We have to still be in the list, or this is somebody else's party and we
            // shouldn't be in it.
            long me = Me;
            bool wasInParty = InParty;
            bool stillIn = false;
            // A roster that leaves us out means we were kicked, or the party was not one we belong
            // to.
            foreach (Member m in newMembers) if (m.Peer == me) stillIn = true;
            if (!stillIn)
            {
                if (wasInParty) Plugin.Message("You are no longer in the party");
                Members.Clear();
                Leader = 0;
                _joiningLeader = 0;
                return;
            }

            if (wasInParty)
            {
                // Announce who left and who joined, before the list is replaced
                foreach (Member m in Members)
                {
                    bool still = false;
                    foreach (Member n in newMembers) if (n.Peer == m.Peer) still = true;
                    if (!still && m.Peer != me) Plugin.Message(m.Name + " left the party");
                }
                // The sender is skipped in join announcements, so a new leader taking over is not
                // announced as a new member.
                foreach (Member n in newMembers)
                    if (n.Peer != me && Get(n.Peer) == null && n.Peer != sender)
                        Plugin.Message(n.Name + " joined the party");
            }

            long oldLeader = Leader;
            Members.Clear();
            Members.AddRange(newMembers);
            // Whoever we invited who is now listed joined through the leader, so that invite is settled.
            foreach (Member n in newMembers) SentInvites.Remove(n.Peer);
            Leader = newLeader;
            _joiningLeader = 0;
            Member l = Get(newLeader);
            string leaderName = l != null ? l.Name : "?";
            if (!wasInParty && InParty) Plugin.Message("You joined " + leaderName + "'s party");
            else if (wasInParty && oldLeader != newLeader && InParty)
                Plugin.Message(newLeader == me ? "You lead the party now" : leaderName + " leads the party now");
            // Example: a two-person party where the other member leaves gives a roster holding
            // only us, so the count of 1 ends the party here.
            if (!InParty)
            {
                // Only we are left in the list
                Plugin.Message("The party broke up");
                Members.Clear();
                Leader = 0;
            }
            Plugin.Debug("[party] roster: " + Members.Count + " members, leader " + leaderName);
        }

        private static void OnLeave(long sender, ZPackage pkg)
        {
            // Only the leader processes leave notices, and only from current members.
            if (Leader != Me) return;
            Member m = Get(sender);
            if (m == null) return;
            Members.Remove(m);
            Plugin.Message(m.Name + " left the party");
            SendRoster(null);
            // The roster goes out before the cleanup, so the last remaining member also learns
            // that the party ended.
            if (Members.Count < 2) { Members.Clear(); Leader = 0; }
        }

        // ---------------------------------------------------------------- vitals

        private static readonly FieldInfo RightField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftField = AccessTools.Field(typeof(Humanoid), "m_leftItem");

        private static ItemDrop.ItemData RightItem(Humanoid h)
        {
            return RightField != null ? RightField.GetValue(h) as ItemDrop.ItemData : null;
        }
        private static ItemDrop.ItemData LeftItem(Humanoid h)
        {
            return LeftField != null ? LeftField.GetValue(h) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// Layout: health, max health, stamina, max stamina, eitr, max eitr, weapon prefab name,
        /// has-position flag, position, buff count, then a hash and remaining time for each buff.
        /// OnVitals reads the fields in this order.
        /// </summary>
        private static void SendVitals()
        {
            Player p = Player.m_localPlayer;
            Member self = Self();
            ZPackage pkg = new ZPackage();

            if (p != null)
            {
                pkg.Write(p.GetHealth());
                pkg.Write(p.GetMaxHealth());
                pkg.Write(p.GetStamina());
                pkg.Write(p.GetMaxStamina());
                pkg.Write(p.GetEitr());
                pkg.Write(p.GetMaxEitr());
                ItemDrop.ItemData w = RightItem(p);
                // The left-hand item is used when the right hand is empty.
                if (w == null) w = LeftItem(p);
                pkg.Write(w != null && w.m_dropPrefab != null ? w.m_dropPrefab.name : "");
                pkg.Write(true);
                pkg.Write(p.transform.position);

                // Only buffs with an icon on them go along, the rest are things like progression
                // markers that would just be noise on the line.
                List<StatusEffect> status = p.GetSEMan().GetStatusEffects();
                List<StatusEffect> shown = new List<StatusEffect>();
                foreach (StatusEffect st in status)
                    if (st != null && st.m_icon != null && shown.Count < 16) shown.Add(st);
                pkg.Write(shown.Count);
                foreach (StatusEffect st in shown)
                {
                    pkg.Write(st.NameHash());
                    // Buffs with no lifetime are sent as -1; timed ones are clamped at 0.
                    pkg.Write(st.m_ttl > 0f ? Mathf.Max(0f, st.GetRemaningTime()) : -1f);
                }
            }
            else
            {
                // Without a spawned character the same layout is sent with zero health, the last
                // known max health, no position and no buffs, so receivers can still parse the
                // message.
                pkg.Write(0f); pkg.Write(self != null ? self.MaxHp : 1f);
                pkg.Write(0f); pkg.Write(1f);
                pkg.Write(0f); pkg.Write(0f);
                pkg.Write("");
                pkg.Write(false);
                pkg.Write(Vector3.zero);
                pkg.Write(0);
            }

            byte[] bytes = pkg.GetArray();
            long me = Me;
            foreach (Member m in Members)
                if (m.Peer != me) Send(m.Peer, RpcVitals, new ZPackage(bytes));
        }

        private static void OnVitals(long sender, ZPackage pkg)
        {
            Member m = Get(sender);
            // Messages from non-members are dropped before anything is read.
            if (m == null || !InParty) return; // only track people in the same party
            m.Hp = pkg.ReadSingle();
            m.MaxHp = pkg.ReadSingle();
            m.Stam = pkg.ReadSingle();
            m.MaxStam = pkg.ReadSingle();
            m.Eitr = pkg.ReadSingle();
            m.MaxEitr = pkg.ReadSingle();
            m.Weapon = pkg.ReadString();
            m.HasPos = pkg.ReadBool();
            m.Pos = pkg.ReadVector3();
            int buffCount = pkg.ReadInt();
            m.Buffs.Clear();
            for (int i = 0; i < buffCount; i++)
            {
                Buff b = new Buff();
                b.Hash = pkg.ReadInt();
                b.Remaining = pkg.ReadSingle();
                m.Buffs.Add(b);
            }
            // DeadSince is stamped only on the first zero-health report and reset to -1 once
            // health returns, so it records when the death began.
            if (m.Hp <= 0f)
            {
                if (m.DeadSince < 0f) m.DeadSince = Time.time;
            }
            else m.DeadSince = -1f;
            // CheckGone uses this timestamp to keep a member who still sends vitals but is off the
            // online list.
            m.VitalsAt = Time.time;
        }
    }

    /// <summary>Party chat rides the same party RPCs as everything else, it isn't part of the
    ///  public world chat.</summary>
    internal static class PartyChat
    {
        internal const string Rpc = "Warband_Chat";
        /// <summary>
        /// Cap in characters, applied both when sending and on arrival.
        /// </summary>
        private const int MaxLength = 200;
        /// <summary>
        /// Reflected private field of the chat window; Line skips the write if it is not found.
        /// </summary>
        private static readonly FieldInfo HideTimer = AccessTools.Field(typeof(Chat), "m_hideTimer");

        /// <summary>Returns the text to send if this was meant for the party, or null if it
        ///  should go through to the normal game chat.</summary>
        internal static string Parse(string text)
        {
            // Commands are matched after removing leading spaces and ignoring case. "/p" or
            // "/party" alone gives an empty string, "/p hi" gives "hi", and "/px" gives null.
            if (string.IsNullOrEmpty(text)) return null;
            string trimmed = text.TrimStart();
            string lower = trimmed.ToLowerInvariant();
            if (lower == "/p" || lower == "/party") return "";
            if (lower.StartsWith("/p ")) return trimmed.Substring(3).Trim();
            if (lower.StartsWith("/party ")) return trimmed.Substring(7).Trim();
            return null;
        }

        internal static void Send(string text)
        {
            // An empty message shows a usage hint locally and sends nothing.
            if (text.Length == 0)
            {
                Line("<color=#ffcc66>Party chat: type /p and your message.</color>");
                return;
            }
            if (!Party.InParty)
            {
                Line("<color=#ffcc66>You are not in a party.</color>");
                return;
            }
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);

            ZPackage pkg = new ZPackage();
            pkg.Write(Party.MyName());
            pkg.Write(text);
            byte[] bytes = pkg.GetArray();

            long me = Party.Me;
            int sent = 0;
            // The same bytes are sent to each member except ourselves; the counter only feeds the
            // debug line.
            foreach (Member m in Party.Members)
                if (m.Peer != me && ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(m.Peer, Rpc, new ZPackage(bytes));
                    sent++;
                }

            // Shown locally straight away, the rest of the party gets it over the line
            Show(Party.Self(), Party.MyName(), text);
            Plugin.Debug("[chat] sent to " + sent);
        }

        internal static void OnMessage(long sender, ZPackage pkg)
        {
            string name = pkg.ReadString();
            string text = pkg.ReadString();
            Member m = Party.Get(sender);
            // Messages from non-members are dropped. The name from the roster is preferred over
            // the one in the message, which is used only if the roster name is empty.
            if (m == null || !Party.InParty) return;
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            Show(m, m.Name.Length > 0 ? m.Name : name, text);
        }

        /// <summary>
        /// The latest text and time are stored on the member, then one rich-text line is built. The
        /// speaker's name is cleaned and the message is wrapped in noparse. Stripping any closing
        /// noparse tag keeps the text from ending that wrapper early.
        /// </summary>
        private static void Show(Member m, string name, string text)
        {
            if (m != null) { m.ChatText = text; m.ChatAt = Time.time; }
            Color who = m != null ? Looks.ColorOf(m) : Color.white;
            Line("<color=#" + ColorUtility.ToHtmlStringRGB(Plugin.ChatColor.Value) + ">[Party]</color> " +
                 "<color=#" + ColorUtility.ToHtmlStringRGB(who) + ">" + Clean(name) + "</color>: " +
                 "<color=#" + ColorUtility.ToHtmlStringRGB(Plugin.ChatColor.Value) + "><noparse>" + text.Replace("</noparse>", "") + "</noparse></color>");
        }

        /// <summary>Names coming off the wire are stripped of markup so they can't restyle the
        ///  chat line.</summary>
        private static string Clean(string s)
        {
            // Removing angle brackets means no tag can be formed from a name.
            return s.Replace("<", "").Replace(">", "");
        }

        private static void Line(string rich)
        {
            Chat chat = Chat.instance;
            if (chat == null) return;
            chat.AddString(rich);
            // Reset the chat's hide timer after adding the line
            if (HideTimer != null) HideTimer.SetValue(chat, 0f);
        }
    }

    /// <summary>Submitted chat input is where "/p" is intercepted, so a party message never
    ///  reaches the world chat even by accident.</summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    internal static class ChatInputPatch
    {
        /// <summary>
        /// Returning false skips the game's own chat handling, and returning true lets it run. "/p"
        /// and "/all" alone only switch tabs.
        /// </summary>
        private static bool Prefix(Chat __instance)
        {
            if (__instance.m_input == null) return true;
            string text = __instance.m_input.text ?? "";
            string lower = text.Trim().ToLowerInvariant();
            if (lower == "/p" || lower == "/party") { ChatTabs.Set(true, true); return false; }
            if (lower == "/all" || lower == "/a") { ChatTabs.Set(false, true); return false; }
            // "/a text" switches to the world tab and removes the prefix. The game then sends the
            // rest, or nothing if it was empty.
            if (lower.StartsWith("/all ") || lower.StartsWith("/a "))
            {
                ChatTabs.Set(false, true);
                __instance.m_input.text = text.TrimStart()
                    .Substring(lower.StartsWith("/all ") ? 5 : 3).Trim();
                return __instance.m_input.text.Length > 0;
            }

            string party = PartyChat.Parse(text);
            // The Party tab sends everything, no /p needed
            if (party == null && ChatTabs.PartyTab && text.Trim().Length > 0 && !text.TrimStart().StartsWith("/"))
                party = text.Trim();
            if (party == null) return true;

            // A send failure is logged, but the input is still swallowed so party text never leaks
            // into world chat.
            try { PartyChat.Send(party); }
            catch (Exception e) { Plugin.Log.LogWarning("Party chat failed: " + e.Message); }
            return false;
        }
    }
}
