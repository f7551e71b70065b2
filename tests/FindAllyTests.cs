using System.IO;
using System.Text.RegularExpressions;
using Host;
using Xunit;

namespace Warband.Tests;

// Finding allies on the large map (MapFind) and on the other compass mod's strip (Compass).
public class FindAllyTests
{
    private static string Cfg(World w, string name) => Path.Combine(w.ConfigFolder(name), "dalvolin.Warband.cfg");

    // Alice (already joined) invites Bob into her guild; then Bob walks 500 m north-east.
    private static void Guild(World w)
    {
        w.Join("Bob");
        w.Wait(1.5);
        UiTests.Invite(w, "Alice", "Bob");
        w.Do("Bob", "move", "300", "400");
        w.Wait(0.5);
    }

    private static string Offset(string map) => Regex.Match(map, @"offset \([^)]*\)").Value;

    // Job: find an ally on the map. The button column, placed by ButtonPosition so it would cover
    // the shared-map hint (y 30..70), moves below it; two quick clicks on Bob's button fly the view
    // onto him at ZoomOnAlly with a ring and his name, and neither the click nor the double click
    // reaches the map (no ping, no pin). A scroll, or a click on the map itself (which does ping),
    // stops a flight where it is.
    [Fact]
    public void FindAnAllyOnTheMap()
    {
        using World w = new World();
        File.WriteAllText(Cfg(w, "Alice"), "[7 - Map]\nButtonPosition = -30, 40\n");
        w.Join("Alice");
        Guild(w);

        w.Do("Alice", "map");
        w.Wait(0.1);
        Assert.Contains("imgui Button \"Bob\" (1730, 76, 160, 30)", w.Do("Alice", "screen"));
        w.Do("Alice", "click", "Bob");
        w.Do("Alice", "click", "Bob");
        w.Wait(2);
        string screen = w.Do("Alice", "screen");
        Assert.Contains("map: Large, zoom 0.035, offset (300, 0, 400)", screen);
        Assert.DoesNotContain(", pin ", screen);
        Assert.Contains("imgui Label \"Bob\" (840, ", screen);
        Assert.Matches(@"imgui Texture """" \(9\d\d, 5\d\d, \d\d, \d\d\)", screen);

        // Reopening the map puts the view back on Alice.
        w.Do("Alice", "map");
        Assert.Contains("offset (0, 0, 0)", w.Do("Alice", "map"));
        w.Do("Alice", "click", "Bob");
        w.Wait(0.8);
        w.Do("Alice", "scroll", "1");
        string stopped = Offset(w.Do("Alice", "screen"));
        Assert.NotEqual("offset (0, 0, 0)", stopped);
        Assert.NotEqual("offset (300, 0, 400)", stopped);
        w.Wait(2);
        Assert.Equal(stopped, Offset(w.Do("Alice", "screen")));

        w.Do("Alice", "click", "Bob");
        w.Wait(0.5);
        w.Do("Alice", "click", "400", "600");
        stopped = Offset(w.Do("Alice", "screen"));
        w.Wait(2);
        screen = w.Do("Alice", "screen");
        Assert.Equal(stopped, Offset(screen));
        Assert.NotEqual("offset (300, 0, 400)", stopped);
        Assert.Contains("pin Ping", screen);
        Assert.DoesNotContain(w.Lines("Alice"), l => l.StartsWith("log: error"));
    }

    // Job: allies on the compass. Without the compass mod nothing is made and nothing fails; with
    // it, Bob's circle with his initial sits right of the strip's middle (x 960) while he is to
    // Alice's right, left when he is to her left, is hidden behind her, is gone beyond MaxDistance,
    // and is removed when he leaves the guild. The mod is loaded by this test only: the by-name
    // lookup would otherwise find another player's copy of it in this process.
    [Fact]
    public void AlliesOnTheCompass()
    {
        using World w = new World();
        File.WriteAllText(Cfg(w, "Alice"), "[5 - Compass]\nMaxDistance = 600\n[9 - Debug]\nDetailedLog = true\n");
        w.Join("Alice");
        Guild(w);
        Assert.Contains("log: [compass] Nav Compass not installed", w.Lines("Alice"));
        Assert.DoesNotContain("WarbandAlly", w.Do("Alice", "screen"));
        Assert.DoesNotContain(w.Lines("Alice"), l => l.StartsWith("log: error") || l.StartsWith("log: [compass] marker"));

        w.Quit("Alice");
        w.Join("Alice", navCompass: true);
        w.Wait(3);
        Assert.Contains("log: [compass] Nav Compass found (True/True/True)", w.Lines("Alice"));
        // Facing north from (0, 10): Bob is 37.6 degrees right, 100 px right of the middle.
        w.Do("Alice", "move", "0", "0");
        w.Do("Alice", "move", "0", "10");
        w.Wait(0.2);
        string screen = w.Do("Alice", "screen");
        Assert.Contains("CompassStrip/WarbandAlly_Bob/Icon (1050, 28, 20, 20)", screen);
        Assert.Contains("CompassStrip/WarbandAlly_Bob/Initial \"B\" (1050, 28, 20, 20)", screen);
        // Past MaxDistance the marker goes, and comes back with him.
        w.Do("Bob", "move", "600", "800");
        w.Wait(0.2);
        Assert.DoesNotContain("WarbandAlly", w.Do("Alice", "screen"));
        w.Do("Bob", "move", "300", "400");
        // Facing east from (10, 10): 53.4 degrees left, 142 px left of the middle.
        w.Do("Alice", "move", "10", "10");
        w.Wait(0.2);
        Assert.Contains("CompassStrip/WarbandAlly_Bob/Icon (808, 28, 20, 20)", w.Do("Alice", "screen"));
        // Facing south from (10, 0): he is behind her.
        w.Do("Alice", "move", "10", "0");
        w.Wait(0.2);
        Assert.DoesNotContain("WarbandAlly", w.Do("Alice", "screen"));
        w.Do("Alice", "look", "Bob");
        Assert.Contains("WarbandAlly_Bob/Icon (950, 28, ", w.Do("Alice", "screen"));

        w.Do("Bob", "press", "LeftShift+P");
        w.Do("Bob", "click", "Leave the guild");
        w.Wait(1.5);
        Assert.Contains("message: Bob left the guild", w.Lines("Alice"));
        Assert.DoesNotContain("WarbandAlly", w.Do("Alice", "screen"));
        Assert.DoesNotContain(w.Lines("Alice"), l => l.StartsWith("log: error"));
    }
}
