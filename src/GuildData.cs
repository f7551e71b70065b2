/*
 * Keeps one guild's roster as per-player rows that are never deleted, only marked Removed, and
 * changes it through permission-checked operations that raise a row's Ver and stamp its Editor via
 * Bump. Copies received from other players are rebuilt by FromSnapshot and passed to Apply. Apply
 * drops every row whose editor lacks the right by the receiver's current roster, then calls Merge,
 * which keeps whichever side Beats for each row. Leadership and effective roles are never stored:
 * LeaderId and RoleOf work them out from the roster on every call, so both sender and receiver
 * judge permissions the same way. ToLines and FromLines write and strictly read a tab-separated
 * file form of the same data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Warband
{
    // A guild is a small group of players with roles and a roster. Copies held by different players are merged entry by entry:
    // each roster change carries a version counter and the member who made it, and the copy that's ahead on those two values
    // wins, so every copy settles on the same roster.
    internal class GuildData
    {
        /// <summary>
        /// Merge and Apply ignore any copy whose Id differs, so rows of different guilds never mix.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// The name is replaced only by a strictly higher NameVer; at equal versions each copy
        /// keeps the name it already has.
        /// </summary>
        public int NameVer;

        // Everyone who has been in the guild, and their standing in it. A member who leaves is never taken out of this: their
        // row stays, marked Removed, so membership is "listed and not Removed".
        public readonly Dictionary<string, GuildEntry> Entries =
            new Dictionary<string, GuildEntry>(StringComparer.Ordinal);

        /// <summary>
        /// The Id is a new GUID in "N" form: 32 hex digits with no hyphens. The founder's row
        /// starts at Ver 1 and Seq 1, so it is first in join order, and it is edited by the
        /// founder.
        /// </summary>
        internal static GuildData Create(string founderId, string founderName, string guildName)
        {
            GuildData g = new GuildData();
            g.Id = Guid.NewGuid().ToString("N");
            g.Name = CleanName(guildName);
            g.NameVer = 1;
            // the founder starts as Leader and owns the guild — exactly one leader at a time.
            GuildEntry fe = new GuildEntry();
            fe.UserId = founderId;
            fe.Name = CleanName(founderName);
            fe.Role = GuildRole.Leader;
            fe.Ver = 1;
            fe.Editor = founderId;
            fe.Seq = 1;
            g.Entries[founderId] = fe;
            return g;
        }

        // A deep copy, entries included.
        internal GuildData Clone()
        {
            // Entries is readonly, so the copy's own dictionary, made with the ordinal comparer by
            // the field initializer, is filled instead of replaced. Each row goes through
            // GuildEntry.Clone rather than being shared.
            GuildData c = new GuildData();
            c.Id = Id;
            c.Name = Name;
            c.NameVer = NameVer;
            foreach (KeyValuePair<string, GuildEntry> kv in Entries)
            {
                c.Entries[kv.Key] = kv.Value.Clone();
            }
            return c;
        }

        /// <summary>
        /// Returns null for a null or unknown id, but still returns rows marked Removed, so callers
        /// check Removed themselves.
        /// </summary>
        internal GuildEntry Find(string userId)
        {
            GuildEntry e;
            if (userId == null || !Entries.TryGetValue(userId, out e))
            {
                return null;
            }
            return e;
        }

        // Who's actually in it, in a stable order: join order, then by id.
        internal List<GuildEntry> Active()
        {
            List<GuildEntry> rows = new List<GuildEntry>();
            foreach (GuildEntry e in Entries.Values)
            {
                if (!e.Removed)
                {
                    rows.Add(e);
                }
            }
            // Two copies can each hand out the same NextSeq value for different players, so equal
            // Seq values can meet after a merge. The ordinal id tie-break then gives every copy
            // the same order.
            rows.Sort(delegate(GuildEntry a, GuildEntry b)
            {
                return a.Seq == b.Seq ? string.CompareOrdinal(a.UserId, b.UserId) : a.Seq.CompareTo(b.Seq);
            });
            return rows;
        }

        internal int ActiveCount
        {
            get
            {
                int n = 0;
                foreach (GuildEntry e in Entries.Values)
                {
                    if (!e.Removed)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        // Exactly one leader at a time: the single active Leader if there is exactly one, otherwise the first Officer in join
        // order, otherwise the first member. Every copy works this out the same way from the roster.
        internal string LeaderId()
        {
            // Example: if merged rows leave two active rows with Role Leader, leaders is 2, and
            // the first Officer in join order becomes leader. With no Officer, the earliest joiner
            // does. The same happens when no row is a Leader. An empty roster gives null.
            List<GuildEntry> rows = Active();
            if (rows.Count == 0)
            {
                return null;
            }
            GuildEntry lead = null;
            int leaders = 0;
            foreach (GuildEntry e in rows)
            {
                if (e.Role == GuildRole.Leader)
                {
                    leaders++;
                    lead = e;
                }
            }
            if (leaders == 1)
            {
                return lead.UserId;
            }
            foreach (GuildEntry e in rows)
            {
                if (e.Role == GuildRole.Officer)
                {
                    return e.UserId;
                }
            }
            return rows[0].UserId;
        }

        // rows sort by each one's own ver/editor, so every copy agrees which side wins, and it wins on both copies.
        private static bool Beats(GuildEntry a, GuildEntry b)
        {
            // Ver decides first: a Ver 3 edit beats a Ver 2 removal. Only at equal Ver do the
            // Removed flag and then the editor matter.
            if (a.Ver != b.Ver)
            {
                return a.Ver > b.Ver;
            }
            // at equal versions a removal wins
            if (a.Removed != b.Removed)
            {
                return a.Removed;
            }
            // If both rows have the same Ver, the same flag and the same Editor, this is false
            // both ways, and Merge keeps the row it already holds.
            return string.CompareOrdinal(a.Editor, b.Editor) > 0; // simultaneous edits: same rule on every copy, either side
        }

        // True when the player is listed as removed in a guild with at least two entries.
        internal bool Leaving(string userId)
        {
            // Entries.Count counts removed rows too, so this only needs two rows ever listed, not
            // two active members.
            GuildEntry me = Find(userId);
            return me != null && me.Removed && Entries.Count >= 2;
        }

        // Each entry of the other copy replaces ours when it beats it (ver, then who made it); a newer name version replaces the
        // name. Returns whether anything changed.
        internal bool Merge(GuildData other)
        {
            // A null or foreign copy changes nothing and reports false.
            if (other == null || other.Id != Id)
            {
                return false;
            }
            bool changed = false;
            foreach (KeyValuePair<string, GuildEntry> kv in other.Entries)
            {
                GuildEntry theirs;
                // theirs is the row this copy already holds. A row missing here is added outright,
                // and rows held only here are left as they are.
                if (!Entries.TryGetValue(kv.Key, out theirs) || Beats(kv.Value, theirs))
                {
                    // The incoming row is cloned so that later changes to the other copy can't
                    // reach this roster.
                    Entries[kv.Key] = kv.Value.Clone();
                    changed = true;
                }
            }
            if (other.NameVer > NameVer)
            {
                Name = other.Name;
                NameVer = other.NameVer;
                changed = true;
            }
            return changed;
        }

        internal ApplyResult Apply(GuildData incoming, string senderId, string myId)
        {
            // The order matters: sender check, then per-row filtering, then merge, and all
            // permission checks use this copy's roster as it was before the merge.
            if (incoming == null || incoming.Id != Id)
            {
                return ApplyResult.Ignored;
            }
            // Only a copy sent by someone who is an active member in our copy is taken.
            GuildEntry sender = Find(senderId);
            if (sender == null || sender.Removed)
            {
                return ApplyResult.Ignored;           // not a member of what they're claiming to be a member of
            }
            // A row is only taken when its editor may make that change by our roster, so a member can't make themselves
            // leader or remove others.
            foreach (GuildEntry e in incoming.Snapshot())
            {
                if (!MayChange(e))
                {
                    incoming.Entries.Remove(e.UserId);
                }
            }
            bool changed = Merge(incoming);

            // Reports SelfRemoved whenever our own row is Removed after the merge, whether or not
            // this copy caused it.
            GuildEntry me = Find(myId);
            if (me != null && me.Removed)
            {
                return ApplyResult.SelfRemoved;
            }
            return changed ? ApplyResult.Merged : ApplyResult.Unchanged;
        }

        // ----- names -----
        // Lines are tab-separated, so tabs and line breaks in a name become spaces; names are capped at 32 characters.

        internal static string CleanName(string s)
        {
            if (s == null)
            {
                return "";
            }
            // Example: "  Iron\tWolves\n" becomes "Iron Wolves".
            s = s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (s.Length > 32)
            {
                // A longer name is cut to its first 32 characters, and trailing spaces are then
                // trimmed, so the result can end up shorter than 32.
                s = s.Substring(0, 32).TrimEnd();
            }
            return s;
        }

        // ----- permissions: always computed from the roster right now, never stored -----
        // Leader > Officer > Member. Whoever is Leader owns the guild. Every rule below is computed fresh from the roster each
        // time, so the people making a change and the people receiving it agree on what's allowed.

        private bool IsActive(string userId)
        {
            GuildEntry e = Find(userId);
            return e != null && !e.Removed;
        }

        internal GuildRole RoleOf(string userId)
        {
            // Unknown and removed ids count as Member, so they fail every check that needs Officer
            // or Leader.
            if (!IsActive(userId))
            {
                return GuildRole.Member;
            }
            if (LeaderId() == userId)
            {
                return GuildRole.Leader;
            }
            // A row stored as Leader that LeaderId did not pick is reported as Officer here. For
            // example, with two stored leaders and no officer, the later joiner acts as an
            // Officer.
            return Find(userId).Role != GuildRole.Member ? GuildRole.Officer : GuildRole.Member;
        }

        internal bool CanInvite(string actor)
        {
            // Leaders and officers may invite; plain members and inactive ids may not.
            return RoleOf(actor) != GuildRole.Member;
        }

        internal bool CanRemove(string actor, string target)
        {
            // No one removes themselves through this check; leaving goes through Leave, and
            // Leave's row is accepted by MayChange because Editor equals UserId.
            if (!IsActive(actor) || !IsActive(target) || actor == target)
            {
                return false;
            }
            GuildRole a = RoleOf(actor);
            GuildRole t = RoleOf(target);
            if (t == GuildRole.Leader)
            {
                return false;                         // never the leader — they leave, or transfer first
            }
            if (a == GuildRole.Leader)
            {
                return true;                          // leader: anyone else
            }
            return a == GuildRole.Officer && t == GuildRole.Member;   // officer: members only, never another officer
        }

        // Officers are leader-managed: the leader promotes and demotes. CanSetOfficer means "leader adds/removes who's an officer".
        internal bool CanSetOfficer(string actor, string target)
        {
            // An actor can't target themselves, so a leader never demotes or hands the guild to
            // their own row.
            return RoleOf(actor) == GuildRole.Leader && IsActive(actor) && IsActive(target) && actor != target;
        }

        internal bool CanTransfer(string actor, string target)
        {
            return CanSetOfficer(actor, target);      // the leader hands the guild to someone; they become leader
        }

        internal bool CanRename(string actor)
        {
            return IsActive(actor) && RoleOf(actor) == GuildRole.Leader;   // officers don't rename the guild
        }

        // Whether the row's editor may change our row to it: a player leaves by themselves or is removed by who may remove
        // them, is invited by who may invite (as a Member, unless by the leader), and only the leader changes a role.
        private bool MayChange(GuildEntry e)
        {
            // Case one: the player has no active row. Any removal row is accepted. A joining row
            // needs an editor who may invite, and it must join as Member unless the editor is the
            // effective leader.
            GuildEntry ours = Find(e.UserId);
            if (ours == null || ours.Removed)
            {
                return e.Removed || (CanInvite(e.Editor) && (e.Role == GuildRole.Member || RoleOf(e.Editor) == GuildRole.Leader));
            }
            // Case two: removing an active player is accepted only as a self-leave or from someone
            // CanRemove allows.
            if (e.Removed)
            {
                return e.Editor == e.UserId || CanRemove(e.Editor, e.UserId);
            }
            // Case three: a row that keeps the stored role passes from any editor, while a role
            // change needs the effective leader as editor.
            return e.Role == ours.Role || RoleOf(e.Editor) == GuildRole.Leader;
        }

        // A change records who made it, with the version one higher. Entries are merged entry by entry, last write wins.
        private static void Bump(GuildEntry e, string actor)
        {
            // Raising Ver makes the edited row beat the version it came from on every copy under
            // Beats.
            e.Ver++;
            e.Editor = actor;
        }

        private int NextSeq()
        {
            // Removed rows count too, so a rejoining player gets a Seq above everyone ever listed.
            // An empty roster gives 1.
            int m = 0;
            foreach (GuildEntry e in Entries.Values)
            {
                if (e.Seq > m)
                {
                    m = e.Seq;
                }
            }
            return m + 1;
        }

        // actor invites a player
        internal bool Invite(string actor, string userId, string name, int maxMembers)
        {
            // maxMembers is compared with active members only. Example: 10 active and maxMembers
            // 10 refuses; removed rows don't use a slot.
            if (string.IsNullOrEmpty(userId) || !CanInvite(actor) || IsActive(userId) || ActiveCount >= maxMembers)
            {
                return false;
            }
            string n = CleanName(name);
            if (n.Length == 0)
            {
                n = "?";
            }
            // A returning player's old row is reused with its Ver kept. A removal at Ver 4 becomes
            // a rejoin at Ver 5, which beats the removal on copies that still hold it. A brand-new
            // row goes from Ver 0 to 1.
            GuildEntry e = Find(userId);
            if (e == null)
            {
                e = new GuildEntry();
                e.UserId = userId;
                Entries[userId] = e;
            }
            e.Name = n;
            e.Role = GuildRole.Member;
            e.Removed = false;
            e.Seq = NextSeq();                        // they rejoin at the back
            Bump(e, actor);
            return true;
        }

        // target leaves the guild (mark Removed, keep the row)
        internal bool Remove(string actor, string target)
        {
            if (!CanRemove(actor, target))
            {
                return false;
            }
            GuildEntry e = Find(target);
            // The row stays in Entries, with the actor as Editor, and receivers check that editor
            // with CanRemove.
            e.Removed = true;
            Bump(e, actor);
            return true;
        }

        // toggle officer privilege. No-op when already in that state, so the version isn't bumped for nothing.
        internal bool SetOfficer(string actor, string target, bool officer)
        {
            // The effective leader can't be made officer or member here; that only happens through
            // TransferLeader or Leave.
            if (!CanSetOfficer(actor, target) || RoleOf(target) == GuildRole.Leader)
            {
                return false;
            }
            GuildRole want = officer ? GuildRole.Officer : GuildRole.Member;
            GuildEntry e = Find(target);
            // The stored role is compared, so repeating a promotion leaves Ver unchanged and
            // nothing is sent as a change.
            if (e.Role == want)
            {
                return false;
            }
            e.Role = want;
            Bump(e, actor);
            return true;
        }

        // the leader hands the guild over: target becomes Leader and owns everything, in one step, so there is never a moment
        // with two leaders or none. The old leader becomes an Officer.
        internal bool TransferLeader(string actor, string target)
        {
            if (!CanTransfer(actor, target))
            {
                return false;
            }
            GuildEntry me = Find(actor);
            GuildEntry them = Find(target);
            // The old leader is demoted before the target is promoted, so the stored roles never
            // show two leaders. Both rows carry the actor as Editor, which receivers accept while
            // the actor is still their effective leader.
            me.Role = GuildRole.Officer;
            Bump(me, actor);
            them.Role = GuildRole.Leader;
            Bump(them, actor);
            return true;
        }

        // leader renames (bumps NameVer so the new name wins everywhere)
        internal bool Rename(string actor, string newName)
        {
            if (!CanRename(actor))
            {
                return false;
            }
            // A name that is empty after cleaning is refused, and NameVer is not raised.
            string n = CleanName(newName);
            if (n.Length == 0)
            {
                return false;
            }
            Name = n;
            NameVer++;
            return true;
        }

        // actor leaves. If they're the leader, ownership passes to an officer (first officer; else first active member), so a
        // guild always has exactly one leader. Then they leave the roster.
        internal bool Leave(string me)
        {
            if (!IsActive(me))
            {
                return false;
            }
            // The heir is promoted before the leaver's row is marked Removed. Afterwards, LeaderId
            // on this copy finds the heir as the one active Leader.
            if (LeaderId() == me)
            {
                // hand the lead over before stepping down; prefer an active officer, else any other active member
                GuildEntry heir = null;
                // Only the stored Officer role counts here. Example: members in join order A
                // (leaving), B Member, C Officer gives C. Without C, B is the fallback.
                foreach (GuildEntry e in Active())
                {
                    if (e.UserId == me)
                    {
                        continue;
                    }
                    if (e.Role == GuildRole.Officer)
                    {
                        heir = e;                     // first officer wins
                        break;
                    }
                    if (heir == null)
                    {
                        heir = e;                     // remember a fallback member in case there's no officer
                    }
                }
                // A leader who is alone has no heir, so after the removal the guild has no active
                // members and LeaderId returns null.
                if (heir != null)
                {
                    heir.Role = GuildRole.Leader;
                    Bump(heir, me);
                }
            }
            GuildEntry row = Find(me);
            row.Removed = true;
            Bump(row, me);
            return true;
        }

        // ----- saving -----
        // One file: a "guild<TAB>id<TAB>name<TAB>namever" header, then "m<TAB>user<TAB>name<TAB>role<TAB>removed<TAB>ver<TAB>editor<TAB>seq" per player ever involved, removed or not.
        // Loading is strict: any line that doesn't parse rejects the whole file.

        internal string[] ToLines()
        {
            List<string> lines = new List<string>();
            // FromLines skips this line because it starts with '#'.
            lines.Add("# Warband guild. The mod keeps this file up to date; please don't edit it by hand.");
            lines.Add("guild\t" + Id + "\t" + Name + "\t" + NameVer);
            // Active rows come first in join order and removed rows follow sorted by id, so the
            // same roster always writes the same lines.
            foreach (GuildEntry e in Active())
            {
                lines.Add(EntryLine(e));
            }
            // the active ones in join order, then the people who've gone, sorted by id
            List<GuildEntry> gone = new List<GuildEntry>();
            foreach (GuildEntry e in Entries.Values)
            {
                if (e.Removed)
                {
                    gone.Add(e);
                }
            }
            gone.Sort(delegate(GuildEntry a, GuildEntry b) { return string.CompareOrdinal(a.UserId, b.UserId); });
            foreach (GuildEntry e in gone)
            {
                lines.Add(EntryLine(e));
            }
            return lines.ToArray();
        }

        private static string EntryLine(GuildEntry e)
        {
            // Writes eight tab-separated fields, the count FromLines requires. Role is its numeric
            // value, Removed is 1 or 0, and an empty Editor leaves an empty field.
            return "m\t" + e.UserId + "\t" + e.Name + "\t" + (int)e.Role + "\t" + (e.Removed ? "1" : "0")
                + "\t" + e.Ver + "\t" + e.Editor + "\t" + e.Seq;
        }

        // Blank lines and '#' comments are skipped; any other line that doesn't parse gives null. A guild with no members isn't one.
        internal static GuildData FromLines(string[] lines)
        {
            if (lines == null)
            {
                return null;
            }
            GuildData g = null;
            foreach (string raw in lines)
            {
                // Stripping '\r' lets files with Windows line endings parse.
                string line = raw.TrimEnd('\r', '\n');
                // The '#' test uses the untrimmed line, so only a '#' in the first column marks a
                // comment. An indented one reaches the else branch and rejects the file.
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split('\t');
                // Strict: one header before any member, exactly the expected fields, no duplicate members.
                if (f[0] == "guild")
                {
                    int nv;
                    // A second header, a wrong field count, an empty id, or a name version that is
                    // not a positive integer rejects the file. The name field itself may be empty.
                    if (g != null || f.Length != 4 || f[1].Length == 0
                        || !int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out nv) || nv < 1)
                    {
                        return null;
                    }
                    g = new GuildData();
                    g.Id = f[1];
                    g.Name = f[2];
                    g.NameVer = nv;
                }
                else if (f[0] == "m")
                {
                    // A member line before the header, or a repeated user id, rejects the file.
                    if (g == null
                        || f.Length != 8
                        || f[1].Length == 0
                        || g.Entries.ContainsKey(f[1]))
                    {
                        return null;
                    }
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    int role;
                    // Role must lie between 0 and the numeric value of Leader.
                    if (!int.TryParse(f[3], NumberStyles.Integer, inv, out role) || role < 0 || role > (int)GuildRole.Leader)
                    {
                        return null;
                    }
                    if (f[4] != "0" && f[4] != "1")
                    {
                        return null;
                    }
                    int ver;
                    if (!int.TryParse(f[5], NumberStyles.Integer, inv, out ver) || ver < 1)
                    {
                        return null;
                    }
                    int seq;
                    if (!int.TryParse(f[7], NumberStyles.Integer, inv, out seq) || seq < 1)
                    {
                        return null;
                    }
                    GuildEntry e = new GuildEntry();
                    e.UserId = f[1];
                    e.Name = f[2];
                    e.Role = (GuildRole)role;
                    e.Removed = f[4] == "1";
                    e.Ver = ver;
                    e.Editor = f[6];
                    e.Seq = seq;
                    g.Entries[e.UserId] = e;
                }
                else
                {
                    return null;
                }
            }
            // A header with no member lines gives null, as does a file with no header.
            return g != null && g.Entries.Count > 0 ? g : null;
        }

        // ----- swapping -----
        // What goes over the wire is the whole roster plus the guild's own name version, so the receiver gets the change and the
        // guild's name in one go.
        internal List<GuildEntry> Snapshot()
        {
            // Each row is cloned, so callers may change or remove the returned rows without
            // touching Entries. Apply relies on this.
            List<GuildEntry> all = new List<GuildEntry>();
            foreach (GuildEntry e in Entries.Values)
            {
                all.Add(e.Clone());
            }
            return all;
        }

        // Builds a copy from received parts, with names cleaned; any malformed entry rejects the whole copy.
        internal static GuildData FromSnapshot(string id, string name, int nameVer, IEnumerable<GuildEntry> entries)
        {
            if (string.IsNullOrEmpty(id) || nameVer < 1 || entries == null)
            {
                return null;
            }
            GuildData g = new GuildData();
            g.Id = id;
            g.Name = CleanName(name);
            g.NameVer = nameVer;
            foreach (GuildEntry one in entries)
            {
                // Any null row, empty id, Ver or Seq below 1, or out-of-range role rejects the
                // whole copy. A repeated UserId is not rejected; the last one seen is kept.
                if (one == null
                    || string.IsNullOrEmpty(one.UserId)
                    || one.Ver < 1
                    || one.Seq < 1
                    || (int)one.Role < 0 || one.Role > GuildRole.Leader)
                {
                    return null;
                }
                GuildEntry e = one.Clone();
                e.Name = CleanName(e.Name);
                // A null Editor becomes an empty string, so every row carries a string editor into
                // Beats and EntryLine.
                if (e.Editor == null)
                {
                    e.Editor = "";
                }
                g.Entries[e.UserId] = e;
            }
            return g.Entries.Count > 0 ? g : null;
        }
    }
}
