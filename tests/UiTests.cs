using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Server;
using Xunit;

namespace Warband.Tests;

// The guild panel, the keys, the invite prompt and the ally HUD, driven as a player would.
public class UiTests
{
    // The guild file of Iron Wolves with these players, led by the first.
    internal static string GuildFile(params string[] names)
    {
        string file = "guild\tg1\tIron Wolves\t1\n";
        for (int i = 0; i < names.Length; i++)
            file += "m\t" + GameServer.PlatformId(names[i]) + "\t" + names[i] + "\t" + (i == 0 ? 2 : 0) + "\t0\t1\t" + GameServer.PlatformId(names[0]) + "\t" + (i + 1) + "\n";
        return file;
    }

    // A world whose players all hold the same guild file, led by the first; they join in order.
    internal static World InGuild(params string[] names)
    {
        World w = new World();
        string file = GuildFile(names);
        foreach (string n in names)
        {
            Directory.CreateDirectory(Path.Combine(w.ConfigFolder(n), "Warband"));
            File.WriteAllText(Path.Combine(w.ConfigFolder(n), "Warband", "guild.txt"), file);
        }
        foreach (string n in names) w.Join(n);
        w.Wait(2.5);
        return w;
    }

    // The inviter looks at the other player, presses J, and the other accepts with Y.
    internal static void Invite(World w, string from, string to)
    {
        Assert.Equal("looking at " + to, w.Do(from, "look", to));
        w.Do(from, "press", "J");
        w.Wait(0.5);
        w.Do(to, "press", "Y");
        w.Wait(2.5);
        Assert.Contains("message: You joined " + from + "'s guild", w.Lines(to));
    }

    // The screen rect of the first control of that kind whose text starts with the given text.
    internal static float[] Find(World w, string name, string kind, string text)
    {
        foreach (string line in w.Do(name, "screen").Split('\n'))
        {
            Match m = Regex.Match(line, "imgui " + kind + " \"(.*)\" \\((-?[\\d.]+), (-?[\\d.]+), ([\\d.]+), ([\\d.]+)\\)");
            if (m.Success && m.Groups[1].Value.StartsWith(text))
                return Enumerable.Range(2, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }
        return null;
    }

    // Clicks the button of that text on the same row as the label that starts with row.
    internal static void ClickInRow(World w, string name, string row, string button)
    {
        float[] label = Find(w, name, "Label", row);
        foreach (string line in w.Do(name, "screen").Split('\n'))
        {
            Match m = Regex.Match(line, "imgui Button \"" + button + "\" \\(([\\d.]+), ([\\d.]+), ([\\d.]+), ([\\d.]+)\\)");
            if (m.Success && float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) == label[1])
            {
                float x = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + 5f;
                w.Do(name, "click", x.ToString(CultureInfo.InvariantCulture), (label[1] + 5f).ToString(CultureInfo.InvariantCulture));
                return;
            }
        }
        Assert.Fail("no " + button + " on " + row + "'s row");
    }

    // Job: invite who you look at, and answer it. With nobody under the crosshair J only says so.
    // The panel then lists the guild on both sides, and while it is open the cursor is free and
    // the character takes no input.
    [Fact]
    public void InviteByLookingAcceptAndTheGuildInBothPanels()
    {
        using World w = new World();
        w.Join("Alice");
        w.Join("Bob");
        w.Wait(1.5);
        w.Do("Alice", "press", "J");
        Assert.Contains("message: Look at a player to invite them", w.Lines("Alice"));

        w.Do("Alice", "look", "Bob");
        w.Do("Alice", "press", "J");
        w.Wait(0.3);
        Assert.Contains("Alice invites you to the guild Alice's guild", w.Do("Bob", "screen"));
        w.Do("Bob", "press", "Y");
        w.Wait(2.5);
        Assert.Contains("message: You joined Alice's guild", w.Lines("Bob"));

        w.Do("Alice", "press", "LeftShift+P");
        w.Do("Bob", "press", "LeftShift+P");
        w.Wait(0.2);
        string alice = w.Do("Alice", "screen");
        Assert.Contains("cursor visible, lock None, input taken False", alice);
        Assert.Contains("\"Bob - Member\"", alice);
        Assert.Contains("\"Alice - Leader  (you)\"", alice);
        Assert.Contains("\"Alice - Leader\"", w.Do("Bob", "screen"));

        w.Do("Alice", "click", "Close");
        w.Wait(0.2);
        Assert.Contains("cursor hidden, lock Locked, input taken True", w.Do("Alice", "screen"));
    }

    // Job: invite from the panel, decline with N; add a friend and remove them again.
    [Fact]
    public void PanelInviteDeclineAndFriends()
    {
        using World w = new World();
        w.Join("Alice");
        w.Join("Bob");
        w.Wait(1.5);
        w.Do("Alice", "press", "LeftShift+P");
        w.Wait(0.2);
        ClickInRow(w, "Alice", "Bob", "Invite");
        w.Wait(0.3);
        w.Do("Bob", "press", "N");
        w.Wait(0.3);
        Assert.Contains("message: Bob declined your guild invite", w.Lines("Alice"));
        Assert.Null(Find(w, "Bob", "Label", "Alice invites you"));

        string friends = Path.Combine(w.ConfigFolder("Alice"), "Warband", "friends.txt");
        w.Do("Alice", "click", "Add friend");
        w.Wait(0.2);
        Assert.Contains(GameServer.PlatformId("Bob") + "\tBob", File.ReadAllText(friends));
        Assert.NotNull(Find(w, "Alice", "Label", "Bob  (online)"));
        w.Do("Alice", "click", "Remove");
        w.Wait(0.2);
        Assert.DoesNotContain("Bob", File.ReadAllText(friends));
    }

    // Job: managing the guild from the panel; each change reaches Bob.
    [Fact]
    public void OfficerRenameLeaderKickAndLeaveReachTheOthers()
    {
        using World w = InGuild("Alice", "Bob", "Carol");
        w.Do("Alice", "press", "LeftShift+P");
        w.Do("Bob", "press", "LeftShift+P");
        w.Wait(0.2);

        ClickInRow(w, "Alice", "Bob - Member", "Officer on");
        w.Wait(0.5);
        Assert.Contains("message: You are an officer now", w.Lines("Bob"));
        ClickInRow(w, "Alice", "Bob - Officer", "Officer off");
        w.Wait(0.5);
        Assert.NotNull(Find(w, "Bob", "Label", "Your role: Member"));

        float[] field = Find(w, "Alice", "TextField", "Iron Wolves");
        w.Do("Alice", "click", (field[0] + 5).ToString(CultureInfo.InvariantCulture), (field[1] + 5).ToString(CultureInfo.InvariantCulture));
        w.Do("Alice", "type", " Two");
        w.Do("Alice", "click", "Rename");
        w.Wait(0.5);
        Assert.NotNull(Find(w, "Bob", "Label", "Guild: Iron Wolves Two"));

        ClickInRow(w, "Alice", "Bob - Member", "Make leader");
        w.Wait(0.5);
        Assert.Contains("message: You lead the guild now", w.Lines("Bob"));
        Assert.NotNull(Find(w, "Bob", "TextField", "Iron Wolves Two"));
        // Alice is an officer now, and an officer may still remove a member.
        ClickInRow(w, "Alice", "Carol - Member", "Kick");
        w.Wait(0.5);
        Assert.Contains("message: Carol left the guild", w.Lines("Bob"));
        Assert.Contains("message: You were removed from Iron Wolves Two", w.Lines("Carol"));

        w.Do("Alice", "click", "Leave the guild");
        w.Wait(0.3);
        Assert.Contains("message: Alice left the guild", w.Lines("Bob"));
        Assert.NotNull(Find(w, "Alice", "Label", "Leaving the guild"));
    }

    // Job: the ally HUD shows what Bob's vitals carry, his distance and his last guild line for
    // HudSeconds; the bag opened over it hides it.
    [Fact]
    public void HudShowsVitalsWeaponEffectChatAndHidesUnderTheBag()
    {
        using World w = InGuild("Alice", "Bob");
        w.Do("Bob", "give", "AxeBronze");
        w.Do("Bob", "equip", "AxeBronze");
        w.Do("Bob", "effect", "Rested", "60");
        w.Do("Bob", "hurt", "30");
        w.Do("Bob", "move", "10", "0");
        w.Do("Bob", "chat", "/g hi there");
        w.Wait(1);
        string screen = w.Do("Alice", "screen");
        Assert.Contains("\"70 / 100\"", screen);
        Assert.Contains("Texture \"icon_AxeBronze\"", screen);
        Assert.Contains("Texture \"icon_Rested\"", screen);
        Assert.Contains("\"10 m\"", screen);
        Assert.Contains("\"\"hi there\"\"", screen);

        w.Wait(10);
        Assert.DoesNotContain("hi there\"\"", w.Do("Alice", "screen"));

        w.Do("Alice", "bag");
        w.Wait(0.5);
        Assert.DoesNotContain("\"70 / 100\"", w.Do("Alice", "screen"));
    }

    // Job: edit mode moves and resizes the HUD and reorders allies, all kept in the .cfg.
    [Fact]
    public void EditModeMovesResizesAndReorders()
    {
        using World w = InGuild("Alice", "Bob", "Carol");
        w.Do("Alice", "press", "F8");
        w.Wait(0.1);
        Assert.Contains("cursor visible, lock None, input taken False", w.Do("Alice", "screen"));
        float[] carol = Find(w, "Alice", "Label", "Carol");
        float[] bob = Find(w, "Alice", "Label", "Bob");
        w.Do("Alice", "drag", "40", (carol[1] + 5).ToString(CultureInfo.InvariantCulture), "40", (bob[1] + 5).ToString(CultureInfo.InvariantCulture));
        w.Do("Alice", "drag", "60", "335", "160", "435");
        w.Do("Alice", "mouse", "150", "450");
        w.Do("Alice", "scroll", "2");
        w.Do("Alice", "press", "F8");
        w.Wait(0.1);

        string cfg = File.ReadAllText(Path.Combine(w.ConfigFolder("Alice"), "dalvolin.Warband.cfg"));
        Assert.Contains("Order = Carol|Bob", cfg);
        Assert.Contains("Position = 120, 430", cfg);
        Assert.Contains("Scale = 1.3", cfg);
        Assert.True(Find(w, "Alice", "Label", "Carol")[1] < Find(w, "Alice", "Label", "Bob")[1]);
        Assert.Contains("cursor hidden, lock Locked", w.Do("Alice", "screen"));
    }
}

public class UiRulesTests
{
    // An ally whose character isn't loaded here is found where their last vitals put them, and
    // nowhere before any vitals came; a distance needs the local player too.
    [Fact]
    public void AllyPositionFallsBackToTheLastVitals()
    {
        Member m = new Member { Peer = 4242 };
        Assert.False(Ui.AllyPosition(m, out _));
        m.HasPos = true;
        m.Pos = new UnityEngine.Vector3(3f, 0f, 4f);
        Assert.True(Ui.AllyPosition(m, out UnityEngine.Vector3 at));
        Assert.Equal(3f, at.x);
        Assert.Equal(-1f, Ui.Distance(m));
    }

    // Once the game's GUI is there the skin is built once, even when the take-all button has no
    // image to copy its look from.
    [Fact]
    public void TheSkinIsBuiltOnceTheGamesGuiIsThere()
    {
        InventoryGui.instance = new UnityEngine.GameObject("Inventory").AddComponent<InventoryGui>();
        InventoryGui.instance.m_takeAllButton = new UnityEngine.GameObject("TakeAll").AddComponent<UnityEngine.UI.Button>();
        try { Assert.Same(Skin.Get(null), Skin.Get(null)); }
        finally { InventoryGui.instance = null; }
    }
}
