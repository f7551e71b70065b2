using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace Warband.Tests;

public class SilhouetteTests
{
    // Writes the player's silhouette settings (and, for a guild member, the guild of Alice and
    // Bob) before they join.
    private static void Setup(World world, string name, string settings, bool guild)
    {
        string folder = world.ConfigFolder(name);
        File.WriteAllText(Path.Combine(folder, "dalvolin.Warband.cfg"), "[4 - Silhouette]\n" + settings + "\n");
        if (!guild) return;
        Directory.CreateDirectory(Path.Combine(folder, "Warband"));
        File.WriteAllText(Path.Combine(folder, "Warband", "guild.txt"), UiTests.GuildFile("Alice", "Bob"));
    }

    private static string[] Render(World world, string name) => world.Do(name, "render").Split('\n');

    private static int Count(string[] lines, string part) => lines.Count(l => l.Contains(part));

    // Job: silhouettes. Alice (Fill, own colour and opacity) and Bob (Outline, 4 px) in a guild
    // 20 m apart: each one's camera buffer marks the other's three meshes and paints the screen
    // once in the set colour; Outline adds eight shifted pairs of passes. Bob walking past
    // MaxDistance empties both buffers again.
    [Fact]
    public void AlliesAreMarkedAndPaintedInEachStyle()
    {
        using (World world = new World())
        {
            Setup(world, "Alice", "Color = 3366FF\nOpacity = 0.8", true);
            Setup(world, "Bob", "Style = Outline\nOutlineWidth = 4", true);
            world.Join("Alice");
            world.Join("Bob");
            world.Do("Bob", "move", "0", "20");
            world.Wait(3);

            string[] a = Render(world, "Alice");
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 14 commands", a);
            Assert.Equal(6, Count(a, "DrawRenderer Player(Bob)/Visual/"));
            Assert.Equal(2, Count(a, "Player(Bob)/Visual/Body (SkinnedMeshRenderer) submesh 1 "));
            Assert.Equal(2, Count(a, "Player(Bob)/Visual/Beard (MeshRenderer) submesh 0 "));
            Assert.Equal(3, Count(a, "_Stencil=1 _StencilComp=8 _StencilOp=2 _StencilReadMask=0 _StencilWriteMask=1"));
            Assert.Equal(3, Count(a, "_Stencil=2 _StencilComp=8 _StencilOp=2 _StencilReadMask=0 _StencilWriteMask=2"));
            Assert.Equal(1, Count(a, "_Color="));
            // Fill paints where the ally bit is set and the seen bit is not.
            Assert.Single(a, l => l.EndsWith("DrawMesh Warband screen quad with UI/Default _ColorMask=15 _Stencil=1 _StencilComp=3 _StencilOp=0 _StencilReadMask=3 _StencilWriteMask=0 _Color=#3366FFCC"));
            Assert.Equal(2, Count(a, "_StencilWriteMask=15"));

            string[] b = Render(world, "Bob");
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 78 commands", b);
            Assert.Equal(54, Count(b, "DrawRenderer Player(Alice)/Visual/"));
            Assert.Equal(24, Count(b, "_Stencil=4 _StencilComp=8"));
            Assert.Equal(24, Count(b, "_Stencil=8 _StencilComp=8"));
            // the first shift is 4 px sideways: 4 * 2 / 1920 of clip space, times w (row 3 is 0 0 -1 0)
            Assert.Equal(2, Count(b, "proj [0.883 0 -0.004 0 | 0 1.57 0 0 |"));
            Assert.Single(b, l => l.EndsWith("_Stencil=4 _StencilComp=3 _StencilOp=0 _StencilReadMask=13 _StencilWriteMask=0 _Color=#FFD94C80"));

            world.Do("Bob", "move", "0", "100");
            world.Wait(0.3);
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 0 commands", Render(world, "Alice"));
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 0 commands", Render(world, "Bob"));
        }
    }

    // Without a guild: nothing is drawn by default, TestOnYourself draws only yourself (here
    // AlwaysOnTop: the one marking pass and a paint reading the ally bit alone), and the feature
    // turned off draws nothing even with TestOnYourself. Players who are not allies never are.
    [Fact]
    public void WithoutAGuildOnlyTheSelfTestDraws()
    {
        using (World world = new World())
        {
            Setup(world, "Carol", "", false);
            Setup(world, "Dave", "TestOnYourself = true\nStyle = AlwaysOnTop", false);
            Setup(world, "Erin", "TestOnYourself = true\nEnabled = false", false);
            world.Join("Carol");
            world.Join("Dave");
            world.Join("Erin");
            world.Wait(0.5);

            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 0 commands", Render(world, "Carol"));
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 0 commands", Render(world, "Erin"));
            string[] d = Render(world, "Dave");
            Assert.Contains("AfterHaloAndLensFlares: \"Warband silhouettes\", 10 commands", d);
            Assert.Equal(3, Count(d, "DrawRenderer Player(Dave)/Visual/"));
            Assert.Equal(3, Count(d, "DrawRenderer "));
            Assert.Equal(3, Count(d, "_Stencil=1 _StencilComp=8"));
            Assert.Single(d, l => l.EndsWith("_Stencil=1 _StencilComp=3 _StencilOp=0 _StencilReadMask=1 _StencilWriteMask=0 _Color=#FFD94C80"));
        }
    }
}
