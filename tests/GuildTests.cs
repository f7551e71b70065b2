using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace Warband.Tests;

public class GuildTests
{
    // Alice founds a guild and invites the others by looking at them and pressing the keys.
    private static World Form(params string[] others) => Form(new World(), others);

    private static World Form(World w, params string[] others)
    {
        w.Join("Alice");
        string[][] spots = { new[] { "3", "0" }, new[] { "0", "3" } };
        for (int i = 0; i < others.Length; i++)
        {
            w.Join(others[i]);
            w.Do(others[i], "move", spots[i]);
        }
        w.Wait(1.5);
        foreach (string n in others) UiTests.Invite(w, "Alice", n);
        return w;
    }

    private static string GuildFile(World w, string name) => Path.Combine(w.ConfigFolder(name), "Warband", "guild.txt");

    private static string Panel(World w, string name)
    {
        w.Do(name, "press", "LeftShift+P");
        w.Wait(0.1);
        return w.Do(name, "screen");
    }

    // Job: the guild survives a restart. The world stops and a new one starts on the same folder,
    // Bob joining first this time: each loads the guild, both files agree, after the handshake
    // each sees the other online, and Alice still leads it.
    [Fact]
    public void TheGuildSurvivesARestart()
    {
        string root = Path.Combine(Path.GetTempPath(), "warband-restart-" + Guid.NewGuid().ToString("N"));
        Form(new World(root), "Bob").Dispose();
        using (World w = new World(root))
        {
            w.Join("Bob");
            w.Join("Alice");
            w.Wait(3);
            Assert.Contains("log: Guild loaded: Alice's guild (2 members)", w.Lines("Bob"));
            Assert.Equal(File.ReadAllText(GuildFile(w, "Alice")), File.ReadAllText(GuildFile(w, "Bob")));
            Assert.Contains("message: Bob is online", w.Lines("Alice"));
            Assert.Contains("message: Alice is online", w.Lines("Bob"));
            Assert.Contains("\"Alice - Leader  (you)\"", Panel(w, "Alice"));
        }
        Directory.Delete(root, true);
    }

    // Job: members come and go. Bob quits: he is not reported at once, then "went offline" and is
    // listed offline in the panel; when he joins again he is online again and no longer listed so.
    [Fact]
    public void MembersComeAndGo()
    {
        using World w = Form("Bob");
        w.Quit("Bob");
        w.Wait(9);
        Assert.DoesNotContain("message: Bob went offline", w.Lines("Alice"));
        w.Wait(8);
        Assert.Contains("message: Bob went offline", w.Lines("Alice"));
        Assert.Contains("\"Bob - Member  (offline)\"", Panel(w, "Alice"));
        int seen = w.Lines("Alice").Count;
        w.Join("Bob");
        w.Wait(3);
        Assert.Contains("message: Bob is online", w.Lines("Alice").Skip(seen));
        string screen = w.Do("Alice", "screen");
        Assert.Contains("\"Bob - Member\"", screen);
        Assert.DoesNotContain("(offline)", screen);
    }

    // Job: edits made apart are merged. While Bob is away Alice makes Carol an officer and renames
    // the guild; when Bob comes back he has both, and his file is the same as Alice's.
    [Fact]
    public void EditsMadeApartAreMerged()
    {
        using World w = Form("Bob", "Carol");
        w.Quit("Bob");
        w.Wait(17);
        Panel(w, "Alice");
        w.Do("Alice", "click", "Officer on");
        Assert.Contains("message: Carol is an officer now", w.Lines("Alice"));
        w.Do("Alice", "click", "Alice's guild");
        w.Do("Alice", "type", " Wolves");
        w.Do("Alice", "click", "Rename");
        Assert.Contains("message: Your guild is now called Alice's guild Wolves", w.Lines("Alice"));
        w.Wait(0.5);
        w.Join("Bob");
        w.Wait(3);
        string bob = File.ReadAllText(GuildFile(w, "Bob"));
        Assert.Contains("\tAlice's guild Wolves\t2", bob);
        Assert.Contains("\tCarol\t1\t0\t2\t", bob);
        Assert.Equal(File.ReadAllText(GuildFile(w, "Alice")), bob);
        Assert.Contains("\"Carol - Officer\"", Panel(w, "Bob"));
    }

    // Job: a removed member learns of it. Alice kicks Bob while he is away; on his return Bob is
    // told and his guild.txt is gone, and his old copy does not bring him back on Alice's side.
    [Fact]
    public void ARemovedMemberLearnsOfIt()
    {
        using World w = Form("Bob");
        w.Quit("Bob");
        Panel(w, "Alice");
        w.Do("Alice", "click", "Kick");
        Assert.Contains("message: Bob was removed from the guild", w.Lines("Alice"));
        w.Join("Bob");
        w.Wait(3);
        Assert.Contains("message: You were removed from Alice's guild", w.Lines("Bob"));
        Assert.False(File.Exists(GuildFile(w, "Bob")));
        Assert.Contains("\tBob\t0\t1\t2\t", File.ReadAllText(GuildFile(w, "Alice")));
        Assert.DoesNotContain("message: Bob is online", w.Lines("Alice").SkipWhile(l => !l.Contains("was removed")));
    }

    // Job: a member who left while others were away is dropped on their side too. Carol leaves
    // while Bob is away; when Bob comes back he drops her, and Carol's leaving completes once
    // Bob's handshake reaches her (the first may come before she lists him, the retry 5 s later).
    [Fact]
    public void AMemberWhoLeftIsDroppedOnTheOthersSideToo()
    {
        using World w = Form("Bob", "Carol");
        w.Quit("Bob");
        Panel(w, "Carol");
        w.Do("Carol", "click", "Leave the guild");
        Assert.Contains("message: You left the guild", w.Lines("Carol"));
        Assert.Contains("\"Leaving the guild: the others are being told.\"", w.Do("Carol", "screen"));
        w.Wait(1);
        Assert.True(File.Exists(GuildFile(w, "Carol")));
        w.Join("Bob");
        w.Wait(7);
        Assert.Contains("message: Carol left the guild", w.Lines("Bob"));
        Assert.Contains("\tCarol\t0\t1\t2\t", File.ReadAllText(GuildFile(w, "Bob")));
        Assert.Equal(File.ReadAllText(GuildFile(w, "Alice")), File.ReadAllText(GuildFile(w, "Bob")));
        Assert.False(File.Exists(GuildFile(w, "Carol")));
    }

    // A guild.txt that doesn't parse is kept as guild.txt.bak and reported in the log.
    [Fact]
    public void ADamagedGuildFileIsKeptAside()
    {
        using World w = new World();
        string path = GuildFile(w, "Alice");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "guild\tg1\tWolves\t1\nm\tSteam_1\tAlice\tseven\t0\t1\tSteam_1\t1\n");
        w.Join("Alice");
        w.Wait(1);
        Assert.Contains("log: warning: guild.txt could not be read; a copy was kept as guild.txt.bak", w.Lines("Alice"));
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(path + ".bak"));
        Assert.DoesNotContain(w.Lines("Alice"), l => l.StartsWith("log: Guild loaded"));
    }

    // ------------------------------------------------------------------ rules

    private static GuildData Four()
    {
        GuildData g = GuildData.Create("a", "Ann", "Wolves");
        foreach (string id in new[] { "b", "c", "d" }) Assert.True(g.Invite("a", id, id.ToUpper(), 10));
        return g;
    }

    [Fact]
    public void RolesDecideWhoMayDoWhat()
    {
        GuildData g = Four();
        Assert.True(g.SetOfficer("a", "c", true));
        Assert.False(g.SetOfficer("a", "c", true));              // already: no version bump
        Assert.Equal(2, g.Find("c").Ver);
        Assert.Equal(GuildRole.Officer, g.RoleOf("c"));
        Assert.Equal(GuildRole.Member, g.RoleOf("x"));
        Assert.True(g.CanInvite("c"));
        Assert.False(g.Invite("b", "e", "E", 10));               // members don't invite
        Assert.False(g.Invite("a", "b", "B", 10));               // already in
        Assert.False(g.Invite("a", "e", "E", 4));                // full
        Assert.False(g.CanRemove("c", "a"));                      // never the leader
        Assert.False(g.CanRemove("b", "d"));                      // members remove nobody
        Assert.False(g.CanRemove("a", "a"));
        Assert.False(g.CanSetOfficer("c", "b"));                  // only the leader
        Assert.False(g.Rename("c", "X"));
        Assert.False(g.Rename("a", " \t "));
        Assert.True(g.Rename("a", "Iron\tWolves"));
        Assert.Equal("Iron Wolves", g.Name);
        Assert.Equal(2, g.NameVer);
        Assert.True(g.SetOfficer("a", "d", true));
        Assert.False(g.CanRemove("c", "d"));                      // officer never removes an officer
        Assert.True(g.Remove("c", "b"));
        Assert.True(g.Find("b").Removed);
        Assert.Equal("c", g.Find("b").Editor);
        Assert.False(g.CanRemove("a", "b"));                      // already gone
        Assert.True(g.Invite("a", "b", "B", 10));
        Assert.Equal(5, g.Find("b").Seq);                         // back at the end
        Assert.Equal(3, g.Find("b").Ver);
        Assert.True(g.TransferLeader("a", "c"));
        Assert.Equal("c", g.LeaderId());
        Assert.Equal(GuildRole.Officer, g.RoleOf("a"));
        Assert.False(g.CanRename("a"));
    }

    [Fact]
    public void LeaderIdIsWorkedOutFromTheRoster()
    {
        Assert.Null(new GuildData().LeaderId());
        GuildData g = Four();
        Assert.Equal("a", g.LeaderId());
        g.Find("c").Role = GuildRole.Leader;                      // two leaders: no officer, so the first member
        Assert.Equal("a", g.LeaderId());
        g.Find("d").Role = GuildRole.Officer;                     // two leaders: the first officer
        Assert.Equal("d", g.LeaderId());
        Assert.Equal(GuildRole.Officer, g.RoleOf("c"));
        g.Find("a").Removed = true;                               // one active leader again
        Assert.Equal("c", g.LeaderId());
        Assert.Equal(GuildRole.Leader, g.RoleOf("c"));
    }

    [Fact]
    public void MergeAndApplySettleOnTheSameRoster()
    {
        GuildData x = Four(), y = x.Clone();
        Assert.True(x.SetOfficer("a", "c", true));               // higher version wins
        Assert.True(y.Merge(x));
        Assert.Equal(GuildRole.Officer, y.Find("c").Role);
        Assert.False(y.Merge(x));

        x.Find("b").Removed = true; x.Find("b").Ver = 5; x.Find("b").Editor = "a";
        y.Find("b").Name = "Bo"; y.Find("b").Ver = 5; y.Find("b").Editor = "z";
        Assert.False(x.Merge(y));                                 // equal versions: the removal wins
        Assert.True(y.Merge(x));
        Assert.True(y.Find("b").Removed);

        x.Find("d").Name = "D1"; x.Find("d").Ver = 4; x.Find("d").Editor = "a";
        y.Find("d").Name = "D2"; y.Find("d").Ver = 4; y.Find("d").Editor = "c";
        Assert.True(x.Merge(y));                                  // then the higher editor, on both copies
        Assert.False(y.Merge(x));
        Assert.Equal("D2", x.Find("d").Name);

        Assert.True(x.Rename("a", "Iron"));
        Assert.True(y.Merge(x));
        Assert.Equal(x.ToLines(), y.ToLines());                   // both copies are the same now
        GuildData old = y.Clone();
        old.Name = "Old";
        old.NameVer = 1;
        Assert.False(y.Merge(old));                               // an older name doesn't come back

        GuildData other = GuildData.Create("a", "Ann", "Else");
        Assert.False(x.Merge(other));
        Assert.Equal(ApplyResult.Ignored, x.Apply(other, "a", "a"));
        GuildData ahead = x.Clone();
        ahead.SetOfficer("a", "d", true);
        Assert.Equal(ApplyResult.Ignored, x.Apply(ahead, "b", "a"));   // b is removed in our copy
        Assert.Equal(GuildRole.Member, x.Find("d").Role);
        Assert.Equal(ApplyResult.Merged, x.Apply(ahead, "c", "a"));
        Assert.Equal(ApplyResult.Unchanged, x.Apply(ahead, "c", "a"));
        ahead.Remove("a", "c");
        Assert.Equal(ApplyResult.SelfRemoved, x.Apply(ahead, "a", "c"));

        GuildData z = Four(), mine = z.Clone();                   // a member's copy where they lead and removed c
        mine.Find("b").Role = GuildRole.Leader; mine.Find("b").Ver = 2; mine.Find("b").Editor = "b";
        mine.Find("c").Removed = true; mine.Find("c").Ver = 2; mine.Find("c").Editor = "b";
        Assert.Equal(ApplyResult.Unchanged, z.Apply(mine, "b", "a"));
        Assert.Equal(GuildRole.Member, z.RoleOf("b"));
        Assert.Equal(4, z.ActiveCount);
    }

    [Fact]
    public void LeaveHandsTheLeadOver()
    {
        GuildData g = Four();
        g.SetOfficer("a", "d", true);
        Assert.True(g.Leave("a"));                                // the first officer, though he joined last
        Assert.Equal("d", g.LeaderId());
        Assert.Equal(GuildRole.Leader, g.Find("d").Role);
        Assert.True(g.Leaving("a"));
        Assert.False(g.Leave("a"));
        Assert.True(g.Leave("d"));                                // no officer: the first member in join order
        Assert.Equal("b", g.LeaderId());
        Assert.True(g.Leave("c"));                                // a member leaving changes nobody's role
        Assert.Equal("b", g.LeaderId());
        Assert.Equal(1, g.ActiveCount);
    }

    [Fact]
    public void FileLinesRoundTripAndRejectBadInput()
    {
        GuildData g = Four();
        g.Remove("a", "b");
        string[] lines = g.ToLines();
        Assert.Equal(new[] { "a", "c", "d", "b" }, lines.Skip(2).Select(l => l.Split('\t')[1]));
        Assert.Equal(lines, GuildData.FromLines(lines).ToLines());

        const string H = "guild\tg\tN\t1", M = "m\tu\tU\t0\t0\t1\tu\t1";
        Assert.NotNull(GuildData.FromLines(new[] { "", "# note", H, M }));
        string[][] bad =
        {
            null, new[] { H }, new[] { M, H }, new[] { H, H, M }, new[] { H, M, M }, new[] { H, M, "x" },
            new[] { "guild\tg\tN\t0", M }, new[] { "guild\t\tN\t1", M }, new[] { "guild\tg\tN", M },
            new[] { H, "m\tu\tU\t3\t0\t1\tu\t1" }, new[] { H, "m\tu\tU\t0\t2\t1\tu\t1" },
            new[] { H, "m\tu\tU\t0\t0\t0\tu\t1" }, new[] { H, "m\tu\tU\t0\t0\t1\tu\t0" },
            new[] { H, "m\tu\tU\t0\t0\t1\tu" }, new[] { H, "m\t\tU\t0\t0\t1\tu\t1" },
        };
        foreach (string[] b in bad) Assert.Null(GuildData.FromLines(b));
    }

    [Fact]
    public void SnapshotsRejectBadInput()
    {
        GuildEntry E(string id = "u", int ver = 1, int seq = 1, int role = 0) =>
            new GuildEntry { UserId = id, Name = "A\tB", Ver = ver, Seq = seq, Role = (GuildRole)role, Editor = null };
        GuildData g = GuildData.FromSnapshot("g", "N\nX", 1, new[] { E() });
        Assert.Equal("N X", g.Name);
        Assert.Equal("A B", g.Find("u").Name);
        Assert.Equal("", g.Find("u").Editor);
        Assert.Null(GuildData.FromSnapshot("", "N", 1, new[] { E() }));
        Assert.Null(GuildData.FromSnapshot("g", "N", 0, new[] { E() }));
        Assert.Null(GuildData.FromSnapshot("g", "N", 1, null));
        Assert.Null(GuildData.FromSnapshot("g", "N", 1, new GuildEntry[0]));
        foreach (GuildEntry b in new[] { null, E(""), E(ver: 0), E(seq: 0), E(role: 3), E(role: -1) })
            Assert.Null(GuildData.FromSnapshot("g", "N", 1, new[] { E(), b }));
    }
}
