using System.IO;
using Host;
using Server;
using Xunit;

namespace Warband.Tests;

public class LoadTests
{
    // Job: the plug-in loads. A player joins; the config file appears with its sections and keys,
    // the guild and friends files placed before joining are read, and the loader's log says so.
    [Fact]
    public void ThePluginLoads()
    {
        using (World world = new World())
        {
            string own = Path.Combine(world.ConfigFolder("Alice"), "Warband");
            Directory.CreateDirectory(own);
            File.WriteAllText(Path.Combine(own, "guild.txt"), UiTests.GuildFile("Alice", "Bob"));
            // A friend known by name only gets their platform id once they are seen online.
            File.WriteAllLines(Path.Combine(own, "friends.txt"), new[] { "# friends", "Bob" });

            world.Join("Alice");
            world.Join("Bob");
            world.Wait(1.5);

            var log = world.Lines("Alice");
            Assert.Contains("log: Guild loaded: Iron Wolves (2 members)", log);
            Assert.Contains("log: Warband 2.0.1 loaded", log);
            Assert.DoesNotContain(log, l => l.StartsWith("log: error") || l.StartsWith("log: warning"));
            string cfg = File.ReadAllText(Path.Combine(world.ConfigFolder("Alice"), "dalvolin.Warband.cfg"));
            foreach (string s in new[] { "[1 - Keys]", "[2 - Party]", "[3 - HUD]", "[4 - Silhouette]", "[5 - Compass]", "[6 - Chat]", "[7 - Map]", "[9 - Debug]" })
                Assert.Contains(s, cfg);
            Assert.Contains("## Opens the guild panel", cfg);
            Assert.Contains("PanelKey = LeftShift + P", cfg);
            Assert.Contains("SendItemRange = 30", cfg);
            Assert.Contains(GameServer.PlatformId("Bob") + "\tBob", File.ReadAllText(Path.Combine(own, "friends.txt")));
            Assert.Contains("PlayerController.TakeInput", world.Patched("Alice"));
        }
    }
}
