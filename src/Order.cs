/*
 * Stores a preferred order of member names in the Plugin.HudOrder setting as '|'-separated text,
 * comparing names without regard to case. Sort reorders a list of members by it, and Save writes
 * back the order being shown followed by remembered names that aren't shown.
 */
using System;
using System.Collections.Generic;

namespace Warband
{
    // The order people appear in, shared by the HUD and the guild list so the two always agree, and saved so a row stays put when the
    // window is opened again.
    internal static class Order
    {
        // The saved names, from the '|'-separated setting.
        static List<string> Names()
        {
            // Pieces are trimmed and blank ones dropped: "Ann| |Bo" gives Ann and Bo.
            List<string> saved = new List<string>();
            foreach (string n in Plugin.HudOrder.Value.Split('|'))
            {
                if (n.Trim().Length > 0)
                {
                    saved.Add(n.Trim());
                }
            }
            return saved;
        }

        // By the saved list, then anyone not in it, in the order they're already in.
        internal static void Sort(List<Member> members)
        {
            List<string> names = Names();
            if (names.Count == 0)
            {
                return;
            }
            // List.Sort is not stable, so positions in this copy break ties, such as between names
            // not in the saved list, to keep their current order.
            List<Member> copy = new List<Member>(members);
            members.Sort(delegate(Member a, Member b)
            {
                int ai = Index(names, a.Name);
                int bi = Index(names, b.Name);
                return ai != bi ? ai.CompareTo(bi) : copy.IndexOf(a).CompareTo(copy.IndexOf(b));
            });
        }

        static int Index(List<string> names, string name)
        {
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            // A name not in the list gets 10000 and sorts after every saved name ahead of that
            // index.
            return 10000;
        }

        // The order being shown now, kept for next time, with previously saved names not shown now appended in their saved order —
        // so someone who quits keeps their place for when they're back.
        internal static void Save(List<Member> shown)
        {
            // Example: shown Bo and Ann with saved "Ann|Cy" writes "Bo|Ann|Cy".
            List<string> all = new List<string>();
            foreach (Member p in shown)
            {
                all.Add(p.Name);
            }
            foreach (string n in Names())
            {
                bool seen = false;
                foreach (string s in all)
                {
                    if (string.Equals(s, n, StringComparison.OrdinalIgnoreCase))
                    {
                        seen = true;
                    }
                }
                if (!seen)
                {
                    all.Add(n);
                }
            }
            Plugin.HudOrder.Value = string.Join("|", all.ToArray());
        }
    }
}
