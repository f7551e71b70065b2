// Stand-in plumbing: the host's command reader. Reads commands, one a line, from the file given
// as the first argument or from standard input, and prints what the players print.
//   join NAME [navcompass] | quit NAME | wait SECONDS | NAME <verb> ...
using System;
using System.IO;
using System.Linq;

namespace Host;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = null, file = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
            else file = args[i];
        }
        TextReader input = file != null ? new StreamReader(file) : System.Console.In;
        int failures = 0;
        using (World world = new World(root))
        {
            world.Echo = System.Console.WriteLine;
            System.Console.WriteLine("world at " + world.Root);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                try { Run(world, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { failures++; System.Console.WriteLine("error: " + e.Message); }
            }
        }
        return failures == 0 ? 0 : 1;
    }

    private static void Run(World world, string[] w)
    {
        switch (w[0])
        {
            case "join":
                world.Join(w[1], w.Length > 2 && w[2] == "navcompass");
                System.Console.WriteLine("[" + w[1] + "] patched: " + string.Join(", ", world.Patched(w[1])));
                break;
            case "quit": world.Quit(w[1]); break;
            case "wait": world.Wait(double.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture)); break;
            default:
                if (w.Length < 2) throw new ArgumentException("a verb was expected after " + w[0]);
                world.Do(w[0], w[1], w.Skip(2).ToArray());
                break;
        }
    }
}
