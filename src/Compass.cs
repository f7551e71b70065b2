/*
 * Every frame, LateUpdate resolves the compass strip through Strip and Look, which fetch Nav
 * Compass's static instance, strip field and font method by reflection and cache those lookups. It
 * then keeps one marker per party member in the Markers dictionary, keyed by peer. A marker is
 * built when it is missing or its strip has changed. It is placed by the ally's bearing relative
 * to the camera. Markers of members not seen in that pass are destroyed. Whenever the strip,
 * player or camera is absent, all markers are destroyed and rebuilt later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Warband
{
    // Puts markers for party members on Nav Compass's compass strip.
    //
    // The bearing comes from Ui.AllyPosition(); the label font is taken from Nav
    // Compass itself.
    //
    // This is a soft dependency: there is no reference to Nav Compass, the types are
    // found by name. If they are not there, nothing happens.
    internal static class Compass
    {
        /// <summary>
        /// Set by the first Look call, so the type search runs once even when Nav Compass is
        /// absent; the three members below then stay null.
        /// </summary>
        private static bool _looked;
        private static FieldInfo _instanceField;
        private static FieldInfo _stripField;
        private static MethodInfo _getFont;

        /// <summary>
        /// Size remembers the size last applied, so Resize runs only when the configured icon size
        /// changes.
        /// </summary>
        private sealed class Marker
        {
            public GameObject Go;
            public RectTransform Root;
            public Image Icon;
            public TextMeshProUGUI Text;
            public float Size;
        }

        /// <summary>
        /// Keyed by the member's Peer value; an entry whose peer is not visited in a LateUpdate
        /// pass is destroyed at the end of that pass.
        /// </summary>
        private static readonly Dictionary<long, Marker> Markers = new Dictionary<long, Marker>();

        // The minimap's sprite for player pins.
        private static readonly MethodInfo GetSprite = AccessTools.Method(typeof(Minimap), "GetSprite");

        private static Sprite PlayerSprite()
        {
            if (Minimap.instance == null || GetSprite == null) return null;
            try
            {
                return GetSprite.Invoke(Minimap.instance, new object[] { Minimap.PinType.Player }) as Sprite;
            }
            catch (Exception) { return null; }
        }

        // One marker per other party member in range, hidden while more than 90 degrees
        // off the camera's heading. Markers of members no longer shown are removed.
        internal static void LateUpdate()
        {
            // The strip is looked up only while the compass option is on and the player is in a
            // party; the discarded out value is the Nav Compass instance.
            var strip = Plugin.CompassEnabled.Value && Party.InParty ? Strip(out _) : null;
            if (strip == null || Player.m_localPlayer == null || GameCamera.instance == null)
            {
                HideAll();
                return;
            }
            var camForward = GameCamera.instance.transform.forward;
            // Atan2(x, z) measures the heading from world +z toward +x, so (1, 0, 1) gives 45; the
            // ally bearing below uses the same convention so both angles compare directly.
            var cameraAngle = Mathf.Atan2(camForward.x, camForward.z) * Mathf.Rad2Deg;
            var myPos = Player.m_localPlayer.transform.position;
            var maxDistance = Plugin.CompassMaxDistance.Value;

            var me = Party.Me;
            var present = new List<long>();
            foreach (var m in Party.Members)
            {
                if (m.Peer == me) continue;
                Vector3 pos;
                if (!Ui.AllyPosition(m, out pos)) continue;
                var distance = Vector3.Distance(myPos, pos);
                // A maximum distance of zero or less means no limit.
                if (maxDistance > 0 && distance > maxDistance) continue;
                Marker mk;
                // Rebuilt when there is no entry, the object was destroyed, or it hangs under a
                // different strip than the current one; the old object is destroyed first so none
                // is left behind.
                if (!Markers.TryGetValue(m.Peer, out mk) || mk.Go == null || mk.Go.transform.parent != strip)
                {
                    if (mk != null && mk.Go != null) UnityEngine.Object.Destroy(mk.Go);
                    mk = Create(strip, m.Name);
                    Markers[m.Peer] = mk;
                }
                // Recorded before the visibility test, so a member behind the camera keeps a
                // hidden marker instead of having it destroyed and rebuilt.
                present.Add(m.Peer);
                var angle = Mathf.Atan2(pos.x - myPos.x, pos.z - myPos.z) * Mathf.Rad2Deg;
                // DeltaAngle gives the signed shortest difference in -180..180: camera 350 and
                // ally 20 give 30.
                var delta = Mathf.DeltaAngle(cameraAngle, angle);
                var visible = Mathf.Abs(delta) <= 90f;
                if (mk.Go.activeSelf != visible) mk.Go.SetActive(visible);
                if (!visible) continue;
                // Maps -90..90 degrees linearly onto -240..240 units from the strip's centre; a
                // delta of 30 gives 80.
                mk.Root.anchoredPosition = new Vector2(delta / 90f * 240f, 0);
                mk.Icon.color = Looks.ColorOf(m);
                var t = Looks.Initial(m.Name);
                if (mk.Text.text != t) mk.Text.text = t;
                var size = Plugin.CompassIconSize.Value;
                if (mk.Size != size) Resize(mk, size);
            }
            // Removed keys are gathered first because a Dictionary cannot be changed while it is
            // enumerated; the list is only allocated when something is gone.
            List<long> gone = null;
            foreach (var kv in Markers)
            {
                if (present.Contains(kv.Key)) continue;
                if (gone == null) gone = new List<long>();
                gone.Add(kv.Key);
            }
            if (gone != null)
            {
                foreach (var id in gone)
                {
                    var mk = Markers[id];
                    if (mk.Go != null) UnityEngine.Object.Destroy(mk.Go);
                    Markers.Remove(id);
                }
            }
        }

        /// <summary>
        /// Destroys the markers rather than deactivating them and empties the dictionary, so
        /// LateUpdate creates fresh ones once the compass is usable again.
        /// </summary>
        private static void HideAll()
        {
            if (Markers.Count == 0) return;
            foreach (var mk in Markers.Values)
                if (mk.Go != null) UnityEngine.Object.Destroy(mk.Go);
            Markers.Clear();
        }

        private static Marker Create(RectTransform strip, string name)
        {
            var mk = new Marker();
            mk.Go = new GameObject("WarbandAlly_" + name, typeof(RectTransform));
            mk.Go.transform.SetParent(strip, false);
            mk.Root = mk.Go.GetComponent<RectTransform>();
            // Centre anchors and pivot make anchoredPosition an offset from the strip's middle,
            // which the bearing offset in LateUpdate assumes.
            mk.Root.anchorMin = mk.Root.anchorMax = mk.Root.pivot = new Vector2(0.5f, 0.5f);
            var box = new GameObject("Icon", typeof(RectTransform));
            box.transform.SetParent(mk.Go.transform, false);
            mk.Icon = box.AddComponent<Image>();
            mk.Icon.sprite = Looks.CircleSprite;
            mk.Icon.preserveAspect = true;
            mk.Icon.raycastTarget = false;
            var iconRt = box.GetComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = iconRt.offsetMax = Vector2.zero;
            var initialGo = new GameObject("Initial", typeof(RectTransform));
            initialGo.transform.SetParent(mk.Go.transform, false);
            mk.Text = initialGo.AddComponent<TextMeshProUGUI>();
            // Called only for the Nav Compass instance that GetFont needs; the strip it returns is
            // ignored.
            Strip(out var navCompass);
            TMP_FontAsset font = null;
            try
            {
                if (_getFont != null && navCompass != null) font = _getFont.Invoke(navCompass, null) as TMP_FontAsset;
            }
            catch (Exception ex) { Plugin.Debug("[compass] font: " + ex.Message); }
            // If GetFont is missing or fails, the text keeps TextMeshPro's default font.
            if (font != null) mk.Text.font = font;
            mk.Text.fontStyle = FontStyles.Bold;
            mk.Text.alignment = TextAlignmentOptions.Center;
            mk.Text.textWrappingMode = TextWrappingModes.NoWrap;
            mk.Text.raycastTarget = false;
            mk.Text.color = new Color(0.1f, 0.07f, 0.04f, 1f);
            var txtRt = initialGo.GetComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            txtRt.offsetMin = txtRt.offsetMax = Vector2.zero;
            Resize(mk, Plugin.CompassIconSize.Value);
            Plugin.Debug("[compass] marker made for " + name);
            return mk;
        }

        /// <summary>
        /// The initial's font is 62% of the marker size: a size of 24 gives 14.88.
        /// </summary>
        private static void Resize(Marker mk, float size)
        {
            mk.Size = size;
            mk.Root.sizeDelta = new Vector2(size, size);
            mk.Text.fontSize = size * 0.62f;
        }

        /// <summary>
        /// Each member is found by name and may be null on its own; the log shows which of the
        /// three were found.
        /// </summary>
        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            var t = AccessTools.TypeByName("NavCompass.NavCompassPlugin");
            if (t == null) { Plugin.Debug("[compass] Nav Compass not installed"); return; }
            _instanceField = AccessTools.Field(t, "_instance");
            _stripField = AccessTools.Field(t, "_stripRect");
            _getFont = AccessTools.Method(t, "GetFont");
            Plugin.Debug("[compass] Nav Compass found (" + (_instanceField != null) + "/" + (_stripField != null) + "/" + (_getFont != null) + ")");
        }

        /// <summary>
        /// Returns null when Nav Compass is not loaded, its instance field is still null, or the
        /// strip is not a RectTransform; compass is filled whenever an instance was read.
        /// </summary>
        private static RectTransform Strip(out object compass)
        {
            compass = null;
            Look();
            if (_instanceField == null || _stripField == null) return null;
            compass = _instanceField.GetValue(null);
            if (compass == null) return null;
            return _stripField.GetValue(compass) as RectTransform;
        }
    }
}
