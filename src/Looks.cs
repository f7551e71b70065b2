/*
 * Supplies the HUD's look: a palette colour and a letter initial per member, a circle texture and
 * sprite drawn once in code and cached, and sprite layers borrowed from the game's inventory
 * panel. NineSlice draws any such sprite into an IMGUI rectangle. All caches are static fields
 * that are filled on first use and kept afterwards.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Warband
{
    // How the HUD looks. The dark box is a copy of the game's own inventory window — the same sprites and tint — so it stops being
    // a flat black rectangle.
    internal static class Looks
    {
        /// <summary>
        /// One borrowed image: its sprite and tint, plus offsets from its anchors. The offsets are
        /// zero for the panel's own image.
        /// </summary>
        internal class Layer
        {
            public Sprite Sprite;
            public Color Color;
            public Vector2 OffsetMin;       // the image's offsets from its anchors
            public Vector2 OffsetMax;
        }

        static Texture2D _circle;
        static Sprite _circleSprite;

        static List<Layer> _layers;       // the inventory image and its full-size children, or null until found
        /// <summary>
        /// The earliest Time.time at which Background searches again while nothing has been found.
        /// </summary>
        static float _nextTry;

        static uint Hash(string s)
        {
            // 32-bit FNV-1a over the lowercased name, so colours ignore letter case. The uint
            // multiplication wraps modulo 2^32 in C#'s default unchecked context.
            uint h = 2166136261;
            string t = s.ToLowerInvariant();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                h ^= c;
                h *= 16777619;
            }
            return h;
        }

        /// <summary>
        /// Ten colours; a hash modulo 10 picks the starting one.
        /// </summary>
        static readonly Color[] Palette = new Color[]
        {
            new Color(1f, 0.80f, 0.20f), new Color(0.30f, 0.85f, 1f),  new Color(0.95f, 0.35f, 0.85f), new Color(0.45f, 0.95f, 0.35f),
            new Color(1f, 0.50f, 0.15f), new Color(0.65f, 0.50f, 1f),  new Color(1f, 0.30f, 0.30f),  new Color(0.25f, 0.95f, 0.75f),
            new Color(0.95f, 0.95f, 0.95f), new Color(0.70f, 0.55f, 0.35f),
        };

        // A colour per member: picked from the name's hash, stepping past colours already taken by members listed before them,
        // so members in the party get distinct colours.
        internal static Color ColorOf(Member who)
        {
            // Walks Party.Members in listed order, skipping entries whose Peer is Party.Me unless
            // that entry is who. Example: the first member hashes to 3 and takes it; a second one
            // also hashing to 3 steps on to 4.
            List<int> used = new List<int>();
            foreach (Member p in Party.Members)
            {
                if (p.Peer != Party.Me || ReferenceEquals(p, who))
                {
                    int c = (int)(Hash(p.Name) % (uint)Palette.Length);
                    // Once all ten colours are taken, the loop stops and colours repeat.
                    while (used.Contains(c) && used.Count < Palette.Length)
                    {
                        c = (c + 1) % Palette.Length;
                    }
                    used.Add(c);
                    if (ReferenceEquals(p, who))
                    {
                        return Palette[c];
                    }
                }
            }
            // Used only when who is not among the walked members: the bare hash colour, with no
            // collision stepping.
            return Palette[(int)(Hash(who.Name) % (uint)Palette.Length)];
        }

        internal static string Initial(string name)
        {
            // Example: "_ash" gives "A"; a name with no letter or digit gives "?".
            foreach (char ch in name)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    return char.ToUpperInvariant(ch).ToString();
                }
            }
            return "?";
        }

        internal static Texture2D Circle
        {
            get
            {
                if (_circle != null)
                {
                    return _circle;
                }
                // A 64×64 RGBA texture without mipmaps. Clamp mode stops the edges from sampling
                // the opposite side.
                _circle = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                _circle.wrapMode = TextureWrapMode.Clamp;
                // c = 31.5 is the centre between pixel centres 0 and 63, and r = 31. Alpha is 1 up
                // to d = 30.5, 0.5 at d = 31, and 0 from 31.5, giving a one-pixel soft edge.
                float c = 63f / 2f;
                float r = c - 0.5f;
                float ring = r - 5f;            // the inner edge of the ring, in pixels
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        float a = Mathf.Clamp01(r - d + 0.5f);
                        // darker towards the edge, inside the ring
                        float shade = 1f;
                        if (d > ring)
                        {
                            // ring is 26. Shade falls from 1 at d = 26 to 0.15 by d = 27 and stays
                            // there to the edge, giving a dark band about five pixels wide.
                            shade *= Mathf.Lerp(1f, 0.15f, Mathf.Clamp01(d - ring));
                        }
                        _circle.SetPixel(x, y, new Color(shade, shade, shade, a));
                    }
                }
                // Apply uploads the SetPixel changes; until it is called, they stay on the CPU
                // copy.
                _circle.Apply();
                return _circle;
            }
        }

        // A sprite whose texture is the circle.
        internal static Sprite CircleSprite
        {
            get
            {
                if (_circleSprite == null)
                {
                    // Covers the whole texture, with a centre pivot and 100 pixels per unit, and
                    // is created only once.
                    _circleSprite = Sprite.Create(Circle, new Rect(0, 0, Circle.width, Circle.height), new Vector2(0.5f, 0.5f), 100f);
                }
                return _circleSprite;
            }
        }

        // The game's own background layers, found once and kept: the inventory panel's own image plus its children that fill
        // the whole panel. Until the inventory window has been built there's nothing to find, so it's tried again every two seconds.
        internal static List<Layer> Background()
        {
            // Once a list is cached, it is returned forever. Before that, calls within two seconds
            // of the last try return null without searching.
            if (_layers != null || Time.time < _nextTry)
            {
                return _layers;
            }
            // The next try time is set before searching, so a failed search also waits two
            // seconds.
            _nextTry = Time.time + 2f;
            RectTransform panel = InventoryGui.instance != null ? InventoryGui.instance.m_player : null;
            if (panel == null)
            {
                // Only a missing panel leaves _layers null. Once the panel exists, the list is
                // cached even when empty, and an empty list means a plain dark box.
                return null;
            }
            List<Layer> layers = new List<Layer>();
            // its own image: the dark box of the inventory window.
            Image own = panel.GetComponent<Image>();
            if (own != null && own.sprite != null)
            {
                layers.Add(Make(own, Vector2.zero, Vector2.zero));
            }
            for (int i = 0; i < panel.childCount; i++)
            {
                RectTransform child = panel.GetChild(i) as RectTransform;
                if (child == null)
                {
                    continue;
                }
                Image img = child.GetComponent<Image>();
                if (img == null || img.sprite == null)
                {
                    continue;
                }
                // Only direct children whose anchors span the whole panel on both axes are kept,
                // allowing 0.01 of slack. The panel's own image comes first and the children
                // follow in hierarchy order.
                bool full = child.anchorMin.x <= 0.01f && child.anchorMin.y <= 0.01f && child.anchorMax.x >= 0.99f && child.anchorMax.y >= 0.99f;
                if (!full)
                {
                    continue;
                }
                layers.Add(Make(img, child.offsetMin, child.offsetMax));
            }
            _layers = layers;
            // One line naming what was found.
            string names = "";
            foreach (Layer l in layers)
            {
                names += (names.Length > 0 ? " + " : "") + l.Sprite.name;
            }
            Plugin.Debug("[hud] background from the inventory window: " + (names.Length > 0 ? names : "none, plain dark box"));
            return _layers;
        }

        static Layer Make(Image im, Vector2 min, Vector2 max)
        {
            return new Layer { Sprite = im.sprite, Color = im.color, OffsetMin = min, OffsetMax = max };
        }

        // Draws a sprite stretched over the rectangle as a nine-slice panel, so the corners and edges keep their size. Borders are
        // scaled by borderScale, then shrunk so they fit where the box is smaller than its corners.
        internal static void NineSlice(Rect r, Sprite s, Color tint, float borderScale)
        {
            // A sprite without a texture draws nothing.
            Texture2D tex = s.texture;
            if (tex == null)
            {
                return;
            }
            Rect u = s.textureRect;
            Vector4 b = s.border;           // left, bottom, right, top — in bitmap pixels
            float tw = tex.width;
            float th = tex.height;
            float left = b.x * borderScale;
            float bottom = b.y * borderScale;
            float right = b.z * borderScale;
            float top = b.w * borderScale;
            // the corners and edges fit even where the box is thinner than they are
            float fitX = Mathf.Min(1f, r.width / Mathf.Max(1f, left + right));
            float fitY = Mathf.Min(1f, r.height / Mathf.Max(1f, top + bottom));
            left *= fitX; right *= fitX; top *= fitY; bottom *= fitY;
            float[] sx = { r.xMin, r.xMin + left, r.xMax - right, r.xMax };
            // GUI y grows downward, so the top border is added to yMin, while texture v grows
            // upward, so ty starts at the sprite's top (yMax). Screen positions use the scaled
            // borders; texture positions use the sprite's own pixel borders.
            float[] sy = { r.yMin, r.yMin + top, r.yMax - bottom, r.yMax };
            float[] tx = { u.xMin, u.xMin + b.x, u.xMax - b.z, u.xMax };
            float[] ty = { u.yMax, u.yMax - b.w, u.yMin + b.y, u.yMin };
            Color keep = GUI.color;
            GUI.color = tint;
            for (int ix = 0; ix < 3; ix++)
            {
                for (int iy = 0; iy < 3; iy++)
                {
                    Rect dst = new Rect(sx[ix], sy[iy], sx[ix + 1] - sx[ix], sy[iy + 1] - sy[iy]);
                    // Slices squeezed to zero, such as the middle column when the borders fill the
                    // width, are skipped.
                    if (dst.width <= 0f || dst.height <= 0f)
                    {
                        continue;
                    }
                    float v0 = ty[iy + 1];
                    float v1 = ty[iy];
                    // Pixel coordinates within the texture are divided by its size because
                    // DrawTextureWithTexCoords takes normalized coordinates; textureRect places
                    // the sprite inside a larger atlas.
                    Rect texRect = new Rect(tx[ix] / tw, v0 / th, (tx[ix + 1] - tx[ix]) / tw, (v1 - v0) / th);
                    GUI.DrawTextureWithTexCoords(dst, tex, texRect);
                }
            }
            // GUI.color is restored so the tint doesn't carry over to later IMGUI drawing.
            GUI.color = keep;
        }
    }
}
