using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Warband
{
    // Warband's own chat channel: /g (or /guild) in the chat window and it only goes to
    // your party. It arrives as a line in the chat, in the colour you chose.
    // Plain chat goes to everyone nearby, as it always did.
    internal static class PartyChat
    {
        internal const string Rpc = "Warband_Chat";
        private const int MaxLength = 200;

        // Returns the part that should be spoken, or null when the line stays normal chat.
        internal static string Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string t = text.TrimStart();
            string low = t.ToLowerInvariant();
            // A bare command returns an empty string, not null, so the line is swallowed and Send
            // prints the usage hint.
            if (low == "/g" || low == "/guild" || low == "/p" || low == "/party") return "";
            // The offsets work because t is trimmed only at the start: "  /g hi " gives t "/g hi
            // ", Substring(3) gives "hi ", and the result is "hi".
            if (low.StartsWith("/g ") || low.StartsWith("/p ")) return t.Substring(3).Trim();
            if (low.StartsWith("/guild ") || low.StartsWith("/party ")) return t.Substring(7).Trim();
            return null;
        }

        internal static void Send(string text)
        {
            if (text.Length == 0)
            {
                Line("<color=#ffcc66>Guild chat: type /g and your message.</color>");
                return;
            }
            if (!Party.InParty)
            {
                Line("<color=#ffcc66>" + (Guild.Exists ? "Nobody else from your guild is online." : "You are not in a guild.") + "</color>");
                return;
            }
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);

            ZPackage pkg = new ZPackage();
            pkg.Write(Party.MyName());
            pkg.Write(text);
            byte[] bytes = pkg.GetArray();

            long me = Party.Me;
            int sent = 0;
            foreach (Member m in Party.Members)
            {
                if (m.Peer == me || ZRoutedRpc.instance == null) continue;
                // Each recipient gets its own package built from the same bytes.
                ZRoutedRpc.instance.InvokeRoutedRPC(m.Peer, Rpc, new ZPackage(bytes));
                sent++;
            }
            Show(Party.Self(), Party.MyName(), text);
            Plugin.Debug("[chat] sent to " + sent);
        }

        internal static void OnMessage(long sender, ZPackage pkg)
        {
            string who = pkg.ReadString();
            string text = pkg.ReadString();
            Member m = Party.Get(sender);
            if (m == null || !Party.InParty) return;                  // not from one of your party
            // Cut again on receipt, since the sender's cap cannot be relied on.
            if (text.Length > MaxLength) text = text.Substring(0, MaxLength);
            // The locally known member name wins over the one carried in the packet.
            Show(m, m.Name.Length > 0 ? m.Name : who, text);
        }

        private static void Show(Member m, string name, string text)
        {
            if (m != null) { m.ChatText = text; m.ChatAt = Time.time; }
            Color c = m != null ? Looks.ColorOf(m) : Color.white;

            // Angle brackets are stripped from the name. The text sits inside noparse with any
            // closing noparse removed, so neither can add tags. A message "</noparse><b>x" shows
            // literally as "<b>x".
            Line("<color=#" + ColorUtility.ToHtmlStringRGB(Plugin.ChatColor.Value) + ">[Guild]</color> <color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + Clean(name) + "</color>: <color=#" + ColorUtility.ToHtmlStringRGB(Plugin.ChatColor.Value) + "><noparse>" + text.Replace("</noparse>", "") + "</noparse></color>");
        }

        private static string Clean(string s)
        {
            return s.Replace("<", "").Replace(">", "");
        }

        private static readonly FieldInfo HideTimer = AccessTools.Field(typeof(Chat), "m_hideTimer");

        // Terminal.AddString only adds the line; it fades out after m_hideTimer seconds.
        // Resetting the timer makes it behave like a normal entry.
        private static void Line(string rich)
        {
            Chat c = Chat.instance;
            if (c == null) return;
            c.AddString(rich);
            if (HideTimer != null) HideTimer.SetValue(c, 0f);
        }
    }

    // Where Valheim decides what to do with a finished chat line.
    [HarmonyPatch(typeof(Chat), "InputText")]
    internal static class ChatInputPatch
    {
        private static bool Prefix(Chat __instance)
        {
            if (__instance.m_input == null) return true;
            string text = __instance.m_input.text ?? "";

            // /g and /all just switch the TAB, so nothing goes in the chat box.
            string low = text.Trim().ToLowerInvariant();
            if (low == "/g" || low == "/guild" || low == "/p" || low == "/party") { ChatTabs.Set(true, true); return false; }
            if (low == "/all" || low == "/a") { ChatTabs.Set(false, true); return false; }
            if (low.StartsWith("/all ") || low.StartsWith("/a "))
            {
                ChatTabs.Set(false, true);
                __instance.m_input.text = text.TrimStart().Substring(low.StartsWith("/all ") ? 5 : 3).Trim();
                // True only when text remains, so the original method then sends it as normal
                // chat.
                return __instance.m_input.text.Length > 0;
            }

            // The party tab needs nothing typed; the line goes to the party
            // (commands still work so /joke, /sit and the rest behave as usual).
            string part = PartyChat.Parse(text);
            if (part == null && ChatTabs.PartyTab && text.Trim().Length > 0 && !text.TrimStart().StartsWith("/")) part = text.Trim();
            if (part == null) return true;
            // A failure is only logged and the method still returns false, so a party line never
            // falls through to public chat.
            try { PartyChat.Send(part); }
            catch (Exception ex) { Plugin.Log.LogWarning("Guild chat failed: " + ex.Message); }
            return false;
        }
    }
}
