using UnityEngine;
using UnityEngine.UI;

namespace Warband
{
    /// <summary>
    /// An IMGUI skin in the game's colours. Its buttons use the sprite of the game's own
    /// take-all button, copied out, once the game's GUI exists. Before that they use
    /// Unity's default button look.
    /// </summary>
    static class Skin
    {
        internal static readonly Color TextColor = new Color(0.95f, 0.9f, 0.8f);
        internal static readonly Color Orange = new Color(1f, 0.63f, 0.24f);

        static GUISkin _skin;
        static bool _fromGame;
        static GUIStyle _title;

        /// <summary>
        /// The skin for the given font. It is built again once the game's GUI exists if
        /// it was built before the game's GUI was there.
        /// </summary>
        internal static GUISkin Get(Font font)
        {
            if (_skin != null)
            {
                // kept unless it was made before the game's GUI was there and the game's GUI is there now
                if (_fromGame || InventoryGui.instance == null)
                {
                    return _skin;
                }
            }

            // the game's own take-all button sprite and its 9-slice border, copied out
            Texture2D sprite = null;
            Vector4 border = new Vector4(8f, 8f, 8f, 8f);
            Button takeAll = InventoryGui.instance != null ? InventoryGui.instance.m_takeAllButton : null;
            Image image = takeAll != null ? takeAll.GetComponent<Image>() : null;
            // Built once with the game's GUI there, whether or not the sprite copies, so a failed copy isn't redone every call.
            _fromGame = InventoryGui.instance != null;
            if (image != null && image.sprite != null)
            {
                sprite = ToTexture(image.sprite);
                border = image.sprite.border;
                Plugin.Debug($"[panel] button look from {image.sprite.name} ({sprite != null})");
            }

            // GUI.skin can only be read inside OnGUI, so Get must be called from there. The copy
            // keeps Unity's default skin untouched.
            GUISkin s = Object.Instantiate(GUI.skin); // start from Unity's own
            // HideAndDontSave keeps the skin from being unloaded with a scene.
            s.hideFlags = HideFlags.HideAndDontSave;
            if (font != null)
            {
                s.font = font;
            }

            Texture2D panel = Solid(new Color(0f, 0f, 0f, 0.35f));
            Texture2D field = Solid(new Color(0f, 0f, 0f, 0.6f));

            // A bare style has no background, so the window itself draws nothing behind its
            // contents.
            s.window = new GUIStyle();
            s.window.padding = new RectOffset(18, 18, 44, 16); // room for the title
            s.window.font = font;
            s.label.normal.textColor = TextColor;
            s.label.fontSize = 14;
            if (font != null)
            {
                s.label.font = font;
            }
            s.box = new GUIStyle();
            s.box.normal.background = panel; // in place of Unity's grey
            s.box.padding = new RectOffset(8, 8, 4, 4);
            s.box.margin = new RectOffset(0, 0, 2, 2);

            GUIStyle btn = new GUIStyle(GUI.skin.button);
            if (sprite != null)
            {
                // the game's own sprite for every state
                btn.normal.background = btn.hover.background = btn.active.background = sprite;
                btn.onNormal.background = btn.onHover.background = btn.onActive.background = sprite;
                btn.focused.background = btn.onFocused.background = sprite;
                // RectOffset takes left, right, top, bottom; a sprite's border is
                // left, bottom, right, top
                btn.border = new RectOffset((int)border.x, (int)border.z, (int)border.w, (int)border.y);
            }
            btn.normal.textColor = TextColor;
            btn.hover.textColor = Color.white;
            btn.active.textColor = Orange;
            // On states are used by toggles, so a selected toggle shows in orange.
            btn.onNormal.textColor = btn.onHover.textColor = btn.onActive.textColor = Orange;
            btn.fontSize = 14;
            btn.padding = new RectOffset(8, 8, 5, 5);
            if (font != null)
            {
                btn.font = font;
            }
            s.button = btn;

            s.textField = new GUIStyle(GUI.skin.textField);
            s.textField.normal.background = s.textField.hover.background = s.textField.focused.background = field; // in place of Unity's grey
            s.textField.onNormal.background = s.textField.onFocused.background = field;
            s.textField.normal.textColor = s.textField.focused.textColor = s.textField.hover.textColor = Color.white;
            s.textField.border = new RectOffset(0, 0, 0, 0);
            s.textField.padding = new RectOffset(6, 6, 4, 4);
            s.textField.fontSize = 14;
            if (font != null)
            {
                s.textField.font = font;
            }

            s.verticalScrollbar = new GUIStyle(GUI.skin.verticalScrollbar);
            s.verticalScrollbar.normal.background = panel;
            s.verticalScrollbar.border = new RectOffset(0, 0, 0, 0);
            s.verticalScrollbar.fixedWidth = 10f;
            // the thumb takes the game's sprite too, or a flat brown without it
            s.verticalScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            s.verticalScrollbarThumb.normal.background = sprite != null ? sprite : Solid(new Color(0.6f, 0.45f, 0.3f));
            s.verticalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
            s.verticalScrollbarThumb.fixedWidth = 10f;
            s.scrollView = new GUIStyle();

            // The title is built with the skin, so Title is null until Get has run once.
            _title = new GUIStyle(s.label);
            _title.fontSize = 22;
            _title.fontStyle = FontStyle.Bold;
            _title.alignment = TextAnchor.MiddleCenter;
            _title.normal.textColor = Orange;

            _skin = s;
            return _skin;
        }

        internal static GUIStyle Title
        {
            get { return _title; }
        }

        static Texture2D Solid(Color c)
        {
            // A 1x1 texture stretched over the whole area gives a flat colour.
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// The sprite's pixels out as a plain texture, since the sprite may be a window
        /// into a shared atlas. They are read back through the GPU rather than with
        /// GetPixels, which needs the read/write flag on the texture.
        /// </summary>
        static Texture2D ToTexture(Sprite sp)
        {
            try
            {
                Texture2D atlas = sp.texture;
                Rect r = sp.textureRect;
                int w = Mathf.Max(1, (int)r.width);
                int h = Mathf.Max(1, (int)r.height);
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Blit takes scale and offset as fractions of the atlas; a rect at x = 64 in a
                // 512-wide atlas gives an offset of 0.125.
                Graphics.Blit(atlas, rt,
                    new Vector2(r.width / atlas.width, r.height / atlas.height),
                    new Vector2(r.x / atlas.width, r.y / atlas.height));
                // ReadPixels reads from the active render texture, so it is swapped in and the
                // previous one restored afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                t.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                t.hideFlags = HideFlags.HideAndDontSave;
                return t;
            }
            catch (System.Exception e)
            {
                // On any failure the caller gets null and the buttons keep Unity's default look.
                Plugin.Debug($"[panel] could not copy {sp.name}: {e.Message}");
                return null;
            }
        }
    }
}
