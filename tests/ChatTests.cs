using System;
using System.IO;
using System.Linq;
using Host;
using Server;
using Xunit;

namespace Warband.Tests;

public class ChatTests
{
    private const string Line = "chat: <color=#8CD9FF>[Guild]</color> <color=#";
    private const string Orange = "chat: <color=#ffcc66>";

    // Alice and the player named bob (listed as Bob) are a guild and both hold its file; others are not.
    private static void InGuild(World world, string bob)
    {
        string alice = GameServer.PlatformId("Alice");
        foreach (string name in new[] { "Alice", bob })
        {
            string own = Path.Combine(world.ConfigFolder(name), "Warband");
            Directory.CreateDirectory(own);
            File.WriteAllLines(Path.Combine(own, "guild.txt"), new[]
            {
                "guild\tg1\tIron Wolves\t1",
                "m\t" + alice + "\tAlice\t2\t0\t1\t" + alice + "\t1",
                "m\t" + GameServer.PlatformId(bob) + "\tBob\t0\t0\t2\t" + alice + "\t2",
            });
        }
    }

    private static string[] Said(string text) => text.Split(' ');

    // What the chat window's output shows, from the screen.
    private static string Output(World world, string name) =>
        world.Do(name, "screen").Split('\n').Last(l => l.StartsWith("  chat"));

    // Job: guild chat. Alone online, /g says nobody else is there; outside a guild it says so. With
    // the guild online a /g line reaches the guild member as a [Guild] line (and their HUD), not the
    // player outside it and not as world chat; markup in the name and text stays plain; long lines
    // are cut to 200 characters.
    [Fact]
    public void GuildChatReachesOnlyTheGuild()
    {
        using (World world = new World())
        {
            InGuild(world, "<u>Bob");
            world.Join("Alice");
            world.Wait(1.5);
            world.Do("Alice", "chat", Said("/g anyone?"));
            Assert.Contains(Orange + "Nobody else from your guild is online.</color>", world.Lines("Alice"));
            world.Join("<u>Bob");
            world.Join("Carol");
            world.Wait(3);

            world.Do("Carol", "chat", Said("/g hi"));
            Assert.Contains(Orange + "You are not in a guild.</color>", world.Lines("Carol"));
            world.Do("Alice", "chat", Said("/g hello"));
            world.Do("<u>Bob", "chat", Said("/guild </noparse><i>ahoy"));
            world.Wait(0.3);

            var bob = world.Lines("<u>Bob");
            Assert.Contains(bob, l => l.StartsWith(Line) && l.EndsWith(">Alice</color>: <color=#8CD9FF><noparse>hello</noparse></color>"));
            Assert.Contains("\"\"hello\"\"", world.Do("<u>Bob", "screen"));
            Assert.Single(world.Lines("Alice"), l => l.Contains("<noparse>hello<"));
            Assert.Contains(world.Lines("Alice"), l => l.StartsWith(Line) && l.EndsWith(">uBob</color>: <color=#8CD9FF><noparse><i>ahoy</noparse></color>"));
            Assert.DoesNotContain(world.Lines("Carol"), l => l.Contains("hello") || l.Contains("ahoy"));
            Assert.DoesNotContain(world.Output, l => l.Contains("chat: Alice: ") || l.Contains("Carol: /g"));

            world.Do("Alice", "chat", "/g", new string('x', 250));
            world.Wait(0.2);
            Assert.Contains(world.Lines("<u>Bob"), l => l.EndsWith("<noparse>" + new string('x', 200) + "</noparse></color>"));
        }
    }

    // Job: chat tabs. The tabs sit just above the chat window; /g alone switches to the Guild tab,
    // which then shows only guild lines and sends what is typed to the guild; clicking All brings
    // the whole buffer back; "/a text" switches back and goes to world chat; /all alone switches
    // too. With no guild line left in the buffer the Guild tab shows its hint.
    [Fact]
    public void ChatTabsFilterAndSwitch()
    {
        using (World world = new World())
        {
            InGuild(world, "Bob");
            world.Join("Alice");
            world.Join("Bob");
            world.Join("Carol");
            world.Wait(3);
            string screen = world.Do("Alice", "screen");
            Assert.Contains("ugui image GUI/Chat/ChatWindow (20, 640, 500, 300)", screen);
            Assert.Contains("ugui button GUI/Chat/Warband_ChatTabs/Tab_All (20, 614, 80, 26) #F2BF4CD9", screen);
            Assert.Contains("ugui button GUI/Chat/Warband_ChatTabs/Tab_Guild (104, 614, 80, 26) #0000008C", screen);

            world.Do("Carol", "chat", Said("hey all"));
            world.Wait(0.2);
            world.Do("Alice", "chat", "/g");
            Assert.Contains(Orange + "Guild chat: what you type goes to your guild. /all to go back.</color>", world.Lines("Alice"));
            world.Do("Alice", "chat", Said("team only"));
            world.Wait(0.2);
            Assert.Contains(world.Lines("Bob"), l => l.StartsWith(Line) && l.Contains("<noparse>team only<"));
            Assert.DoesNotContain(world.Lines("Carol"), l => l.Contains("team only"));
            string guildTab = Output(world, "Alice");
            Assert.Contains("<noparse>team only<", guildTab);
            Assert.DoesNotContain("Carol: hey all", guildTab);

            world.Do("Alice", "click", "All");
            world.Wait(0.1);
            Assert.Contains("Carol: hey all", Output(world, "Alice"));
            Assert.Contains("Tab_Guild (104, 614, 80, 26) #0000008C", world.Do("Alice", "screen"));
            world.Do("Alice", "click", "Guild");
            Assert.DoesNotContain("Carol: hey all", Output(world, "Alice"));

            world.Do("Alice", "chat", Said("/a hi"));
            world.Wait(0.2);
            Assert.Contains(Orange + "All chat: what you type goes to everyone.</color>", world.Lines("Alice"));
            Assert.Contains("chat: Alice: hi", world.Lines("Carol"));
            Assert.Contains("Carol: hey all", Output(world, "Alice"));
            world.Do("Alice", "chat", "/g");
            world.Do("Alice", "chat", "/all");
            Assert.Equal(2, world.Lines("Alice").Count(l => l.StartsWith(Orange + "All chat:")));

            for (int i = 0; i < 40; i++) world.Do("Carol", "chat", "w" + i);
            world.Do("Carol", "click", "Guild");
            Assert.Equal("  chat: <color=#ffcc66>Guild tab: what you type goes to your guild. /all to go back.</color> / ", Output(world, "Carol"));
        }
    }

    // The /g, /guild, /p and /party forms: trimmed, any case, a bare one gives "", anything else null.
    // Guild lines and the plug-in's own orange lines count for the Guild tab, world lines don't.
    [Fact]
    public void ParseAndGuildLines()
    {
        Assert.Null(PartyChat.Parse(null));
        Assert.Null(PartyChat.Parse("hello"));
        Assert.Null(PartyChat.Parse("/gx hi"));
        Assert.Null(PartyChat.Parse("/all hi"));
        Assert.Equal("", PartyChat.Parse("/G"));
        Assert.Equal("", PartyChat.Parse(" /party"));
        Assert.Equal("hi", PartyChat.Parse("  /g hi "));
        Assert.Equal("a b", PartyChat.Parse("/GUILD a b"));
        Assert.Equal("x", PartyChat.Parse("/p x"));
        Assert.Equal("x", PartyChat.Parse("/party  x"));

        Assert.False(ChatTabs.IsPartyLine(null));
        Assert.False(ChatTabs.IsPartyLine("Carol: [Guild] hi"));
        Assert.True(ChatTabs.IsPartyLine("<color=#8CD9FF>[Guild]</color> Bob: hi"));
        Assert.True(ChatTabs.IsPartyLine("<color=#ffcc66>All chat: what you type goes to everyone.</color>"));
    }
}
