using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Warband
{
    // Adds "All" / "Guild" tabs above the in-game chat window.
    //
    // The All tab is ordinary chat. The Guild tab shows only the guild's own lines
    // from the chat buffer.

    [HarmonyPatch]
    internal static class ChatTabs
    {
        /// <summary>
        /// True while the Guild tab is open. Filter reads it on every chat redraw.
        /// </summary>
        internal static bool PartyTab;

        internal static bool IsPartyLine(string line)
        {
            // A null line never counts. The second test matches lines written in this add-on's own
            // colour, so its confirmation and help lines also stay visible in the Guild tab.
            return line != null && (line.Contains(">[Guild]</color>") || line.StartsWith("<color=#ffcc66>"));
        }

        // The tab bar, built on first use.
        private static GameObject _bar;
        private static Image _allBg;
        private static Image _partyBg;
        /// <summary>
        /// Set after any exception in Update. From then on the bar is left as it is and no rebuild
        /// is tried.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// The help line is added only once, and only after the local player exists.
        /// </summary>
        private static bool _helped;

        internal static void Set(bool party)
        {
            Set(party, false);
        }

        internal static void Set(bool party, bool say)
        {
            // This must be computed before PartyTab is overwritten, or the confirmation line could
            // never appear.
            var changed = PartyTab != party;
            PartyTab = party;
            // The confirmation line only appears when the tab actually changed.
            if (say && changed && Chat.instance != null)
            {
                Chat.instance.AddString(party
                    ? "<color=#ffcc66>Guild chat: what you type goes to your guild. /all to go back.</color>"
                    : "<color=#ffcc66>All chat: what you type goes to everyone.</color>");
            }

            // Redraw the chat from the buffer right away and reset the hide timer so the
            // window stays visible.
            var chat = Chat.instance;
            if (chat == null) return;
            // This call goes through the Filter prefix, so with the Guild tab open the output is
            // rebuilt from guild lines only.
            Traverse.Create(chat).Method("UpdateChat").GetValue();
            Traverse.Create(chat).Field("m_hideTimer").SetValue(0f);
            Paint();
        }

        private static void Paint()
        {
            // Both backgrounds are null before Build runs, so calling this early has no effect.
            if (_allBg != null) _allBg.color = PartyTab ? Off : On;
            if (_partyBg != null) _partyBg.color = PartyTab ? On : Off;
        }

        // While the Guild tab is open, the chat text is built from the guild lines already
        // in the chat buffer instead of the whole buffer.
        [HarmonyPrefix, HarmonyPatch(typeof(Terminal), "UpdateChat")]
        private static bool Filter(Terminal __instance)
        {
            // Returning true lets the game's own UpdateChat run. That happens for the All tab, for
            // a Terminal that is not the Chat, and when there is no output text.
            if (!PartyTab || !(__instance is Chat) || __instance.m_output == null) return true;
            var buffer = Traverse.Create(__instance).Field("m_chatBuffer").GetValue<List<string>>();
            if (buffer == null) return true;

            var sb = new StringBuilder();
            var count = 0;
            // Walk from the newest line backwards and insert at the front. The text stays
            // oldest-first and holds at most the 40 newest guild lines.
            for (var index = buffer.Count - 1; index >= 0 && count < 40; index--)
            {
                if (!IsPartyLine(buffer[index])) continue;
                sb.Insert(0, buffer[index] + "\n");
                count++;
            }
            // With no guild lines at all, a hint is shown so the window is not blank.
            if (count == 0)
                sb.Append("<color=#ffcc66>Guild tab: what you type goes to your guild. /all to go back.</color>\n");
            __instance.m_output.text = sb.ToString();
            // False skips the game's UpdateChat, so the filtered text is not overwritten.
            return false;
        }

        /// <summary>
        /// One shared buffer for GetWorldCorners, so no array is allocated each frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly Color On = new Color(0.95f, 0.75f, 0.3f, 0.85f);
        private static readonly Color Off = new Color(0f, 0f, 0f, 0.55f);

        internal static void Update()
        {
            var chat = Chat.instance;
            if (chat == null || chat.m_chatWindow == null || _failed) return;
            if (!_helped && Player.m_localPlayer != null)
            {
                _helped = true;
                // Tell the player once how to switch between the tabs.
                chat.AddString(
                    "<color=#ffcc66>Shieldmates chat: /g (or /p) switches to guild chat, /all (or /a) back to normal chat. \"/g message\" sends one message to the guild, \"/all message\" goes back and sends it to everyone. Or click the All / Guild tabs.</color>");
            }
            try
            {
                if (_bar == null) Build(chat);
                // Tie the bar to the window: it is shown only while the window is, and
                // placed at the window's top left corner.
                var on = chat.m_chatWindow.gameObject.activeInHierarchy;
                if (_bar.activeSelf != on) _bar.SetActive(on);
                if (!on) return;
                chat.m_chatWindow.GetWorldCorners(Corners);
                // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1
                // is the top-left corner.
                _bar.transform.position = Corners[1];
                // Done every frame so the bar stays drawn above siblings added later.
                _bar.transform.SetAsLastSibling();
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogWarning("Chat tabs failed: " + ex);
            }
        }

        private static void Build(Chat chat)
        {
            _bar = new GameObject("Warband_ChatTabs", typeof(RectTransform));
            var rt = (RectTransform)_bar.transform;
            // Placed beside the window rather than inside it. The window itself is used only when
            // it has no parent.
            var parent = chat.m_chatWindow.parent != null ? chat.m_chatWindow.parent : chat.m_chatWindow;
            rt.SetParent(parent, false);
            // Copying the scale keeps the tabs the same size as the window.
            rt.localScale = chat.m_chatWindow.localScale;
            // Pivot at the bottom left, so placing the bar at the window's top left
            // corner puts it just above the window.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 0f);
            // Two 80-wide tabs at x 0 and 84 leave a 4 unit gap and end at 164, inside the 170
            // width.
            rt.sizeDelta = new Vector2(170f, 26f);
            _allBg = Tab(rt, chat, "All", 0, false);
            _partyBg = Tab(rt, chat, "Guild", 84f, true);
            Paint();
            Plugin.Log.LogInfo("[chat] tabs placed above " + chat.m_chatWindow.name + " (under " + parent.name + ")");
        }

        private static Image Tab(RectTransform parent, Chat chat, string label, float x, bool party)
        {
            var go = new GameObject("Tab_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.anchoredPosition = new Vector2(x, 0);
            rt.sizeDelta = new Vector2(80f, 26f);
            // A click switches tabs without the confirmation line.
            go.GetComponent<Button>().onClick.AddListener(() => Set(party));
            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            var lrt = (RectTransform)labelGo.transform;
            lrt.SetParent(rt, false);
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;
            var tmp = labelGo.GetComponent<TextMeshProUGUI>();
            if (chat.m_output != null) tmp.font = chat.m_output.font;
            tmp.fontSize = 16f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Color.white;
            tmp.text = label;
            // The label takes no raycasts, so clicks reach the tab's Image and Button.
            tmp.raycastTarget = false;
            return go.GetComponent<Image>();
        }
    }
}
