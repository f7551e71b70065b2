// Stand-in plumbing: the start of a world. Starts the server stand-in and gives every player who
// joins a load context of their own holding their copy of the plug-in, the game stand-in and,
// if they have it installed, the compass mod stand-in, so every static is per player. 0Harmony
// and the server come from the default context and are shared.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using Server;

namespace Host;

public sealed class World : IDisposable
{
    // The item prefabs: name, $token, words, max stack, item type.
    public static readonly string[] Items =
    {
        "Wood\t$item_wood\tWood\t50\tMaterial",
        "Stone\t$item_stone\tStone\t50\tMaterial",
        "Resin\t$item_resin\tResin\t50\tMaterial",
        "AxeBronze\t$item_axebronze\tBronze axe\t1\tWeapon",
        "SwordIron\t$item_swordiron\tIron sword\t1\tWeapon",
        "Club\t$item_club\tClub\t1\tWeapon",
        "ShieldWood\t$item_shieldwood\tWood shield\t1\tShield",
    };

    // The status effects: name, $token, words.
    public static readonly string[] Effects =
    {
        "Rested\t$effect_rested\tRested",
        "Wet\t$effect_wet\tWet",
        "Cold\t$effect_cold\tCold",
        "Poison\t$effect_poison\tPoisoned",
        "Mead\t$effect_mead\tHealing mead",
    };

    private sealed class Joined
    {
        public IClient Client;
        public PlayerContext Context;
        public readonly List<string> Lines = new List<string>();
    }

    // One player's assemblies; 0Harmony and Server fall through to the default context.
    private sealed class PlayerContext : AssemblyLoadContext
    {
        private readonly string m_folder;
        public PlayerContext(string name, string folder) : base("player " + name) { m_folder = folder; }

        protected override Assembly Load(AssemblyName name)
        {
            if (name.Name == "0Harmony" || name.Name == "Server") return null;
            foreach (Assembly a in Assemblies)
                if (a.GetName().Name == name.Name) return a;
            string path = Path.Combine(m_folder, name.Name + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }

    private readonly Dictionary<string, Joined> m_players = new Dictionary<string, Joined>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> m_order = new List<string>();
    private readonly bool m_tempRoot;

    public string Root { get; }
    public string PlayerFolder { get; }
    // Every printed line as "[NAME] ...", in order.
    public List<string> Output { get; } = new List<string>();
    // Sees each printed line as it happens.
    public Action<string> Echo { get; set; } = s => { };

    // Without a root, the world lives in a temporary folder that Dispose removes.
    public World(string root = null)
    {
        m_tempRoot = root == null;
        Root = Path.GetFullPath(root ?? Path.Combine(Path.GetTempPath(), "warband-world-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
        PlayerFolder = Path.Combine(AppContext.BaseDirectory, "player");
        Directory.CreateDirectory(Root);
        GameServer.Reset();
    }

    // <root>/<NAME>/config, the same folder for every join under that name.
    public string ConfigFolder(string name)
    {
        string dir = Path.Combine(Root, name, "config");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public IClient Join(string name, bool navCompass = false)
    {
        if (m_players.ContainsKey(name)) throw new InvalidOperationException(name + " is already in the world");
        Joined j = new Joined { Context = new PlayerContext(name, PlayerFolder) };
        m_players[name] = j;
        m_order.Add(name);
        Assembly game = j.Context.LoadFromAssemblyPath(Path.Combine(PlayerFolder, "Game.dll"));
        List<string> plugins = new List<string> { Path.Combine(PlayerFolder, "Warband.dll") };
        if (navCompass) plugins.Add(Path.Combine(PlayerFolder, "NavCompass.dll"));
        Action<string> print = line => Collect(name, line);
        j.Client = (IClient)Activator.CreateInstance(game.GetType("Runtime.Client", true),
            name, ConfigFolder(name), plugins.ToArray(), Items, Effects, print);
        return j.Client;
    }

    public void Quit(string name)
    {
        Joined j = Get(name);
        j.Client.Quit();
        m_players.Remove(name);
        m_order.Remove(name);
    }

    // Every player runs frames, ten a second, in the order they joined.
    public void Wait(double seconds)
    {
        int frames = (int)Math.Round(seconds * 10.0);
        for (int i = 0; i < frames; i++)
            foreach (string name in m_order.ToArray()) m_players[name].Client.Frame();
    }

    public string Do(string name, string verb, params string[] args)
    {
        string text = Get(name).Client.Do(verb, args);
        if (!string.IsNullOrEmpty(text))
            foreach (string line in text.Split('\n')) Collect(name, line);
        return text;
    }

    // What this player printed, without the name prefix.
    public IReadOnlyList<string> Lines(string name) => Get(name).Lines;

    // The game methods Harmony has patched in this player's copy of the game.
    public List<string> Patched(string name)
    {
        Joined j = Get(name);
        List<string> list = new List<string>();
        foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            if (AssemblyLoadContext.GetLoadContext(m.DeclaringType.Assembly) == j.Context && m.DeclaringType.Assembly.GetName().Name == "Game")
                list.Add(m.DeclaringType.Name + "." + m.Name);
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    private Joined Get(string name)
    {
        Joined j;
        if (!m_players.TryGetValue(name, out j)) throw new InvalidOperationException(name + " is not in the world");
        return j;
    }

    private void Collect(string name, string line)
    {
        Joined j;
        if (m_players.TryGetValue(name, out j)) j.Lines.Add(line);
        string full = "[" + name + "] " + line;
        Output.Add(full);
        Echo(full);
    }

    public void Dispose()
    {
        foreach (string name in m_order.ToArray()) Quit(name);
        GameServer.Reset();
        if (m_tempRoot && Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
