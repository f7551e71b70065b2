// Stand-in for Unity's graphics (UnityEngine: Texture2D, Sprite, RenderTexture, Graphics, Font,
// Shader, Material, Mesh, renderers, Camera, Canvas): textures hold real pixels, materials keep
// their values, and a camera "renders" by raising onPreRender and reading back the commands its
// command buffers recorded. No picture is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Clamp = 1 }
public enum RenderTextureFormat { ARGB32 }
public enum RenderTextureReadWrite { sRGB }
public enum RenderingPath { Forward }

public class Texture : Object
{
    internal Color[] m_pixels;
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode;

    internal Color Pixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
}

public sealed class Texture2D : Texture
{
    private static Texture2D s_white;
    public static Texture2D whiteTexture
    {
        get
        {
            if (s_white != null) return s_white;
            s_white = new Texture2D(1, 1);
            s_white.SetPixel(0, 0, Color.white);
            return s_white;
        }
    }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// Format and mipChain are ignored, and a size below 1 becomes 1, so every texture is a single
    /// level of Color values.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain)
    {
        this.width = Math.Max(1, width);
        this.height = Math.Max(1, height);
        m_pixels = new Color[this.width * this.height];
    }

    public void SetPixel(int x, int y, Color c)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = c;
    }

    /// <summary>
    /// Does nothing, because pixels are read straight from the array. In Unity this call uploads
    /// the changed pixels to the GPU.
    /// </summary>
    public void Apply() { }

    // Copies from the active render texture, bottom-left origin.
    public void ReadPixels(Rect source, int destX, int destY)
    {
        RenderTexture rt = RenderTexture.active;
        // Unity reads from the screen when no render texture is active, but here that case throws.
        if (rt == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
                SetPixel(destX + x, destY + y, rt.Pixel((int)source.x + x, (int)source.y + y));
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active;

    private RenderTexture(int w, int h)
    {
        width = Math.Max(1, w);
        height = Math.Max(1, h);
        m_pixels = new Color[width * height];
    }

    /// <summary>
    /// Depth, format and read/write mode are ignored, and each call makes a new texture with no
    /// pooling as in Unity.
    /// </summary>
    public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new RenderTexture(w, h);
    public static void ReleaseTemporary(RenderTexture rt) { Destroy(rt); }
}

public static class Graphics
{
    // Samples source at (uv * scale + offset) for every pixel of dest.
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
            {
                float u = ((x + 0.5f) / dest.width) * scale.x + offset.x;
                float v = ((y + 0.5f) / dest.height) * scale.y + offset.y;
                dest.m_pixels[y * dest.width + x] = source.Pixel((int)(u * source.width), (int)(v * source.height));
            }
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect textureRect { get; private set; }
    public Vector4 border { get; private set; }

    /// <summary>
    /// Pivot and pixelsPerUnit are ignored.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Make(texture, rect, Vector4.zero, "");

    internal static Sprite Make(Texture2D texture, Rect rect, Vector4 border, string name) =>
        new Sprite { texture = texture, textureRect = rect, border = border, name = name };
}

public sealed class Font : Object
{
    internal Font(string name) { this.name = name; }
}

public sealed class Shader : Object
{
    private static readonly string[] Known = { "UI/Default", "Standard", "Sprites/Default", "Hidden/Internal-Colored" };
    /// <summary>
    /// Always true, whereas Unity reports whether the shader can run on the current hardware.
    /// </summary>
    public bool isSupported => true;
    private Shader(string name) { this.name = name; }

    // One shader object per name and player, as a build's shaders are loaded once.
    public static Shader Find(string name)
    {
        if (Array.IndexOf(Known, name) < 0) return null;
        foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            if (s.name == name) return s;
        return new Shader(name);
    }
}

public sealed class Material : Object
{
    private readonly SortedDictionary<string, float> m_floats = new SortedDictionary<string, float>(StringComparer.Ordinal);
    private readonly SortedDictionary<string, Color> m_colors = new SortedDictionary<string, Color>(StringComparer.Ordinal);
    public Shader shader { get; private set; }

    public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

    public void SetFloat(string n, float v) { m_floats[n] = v; }
    public void SetColor(string n, Color c) { m_colors[n] = c; }

    /// <summary>
    /// Lists the shader name and every value set, whereas Unity's ToString gives the object's name
    /// and type.
    /// </summary>
    public override string ToString()
    {
        string s = shader != null ? shader.name : "?";
        foreach (KeyValuePair<string, float> kv in m_floats) s += " " + kv.Key + "=" + kv.Value.ToString("0.###", CultureInfo.InvariantCulture);
        foreach (KeyValuePair<string, Color> kv in m_colors) s += " " + kv.Key + "=#" + ColorUtility.ToHtmlStringRGBA(kv.Value);
        return s;
    }
}

public sealed class Mesh : Object
{
    public Vector3[] vertices = new Vector3[0];
    public Vector2[] uv = new Vector2[0];
    public Color[] colors = new Color[0];
    public int[] triangles = new int[0];
    public Bounds bounds;
    public int subMeshCount = 1;
}

public class Renderer : Component
{
    public bool enabled = true;
}

public sealed class MeshRenderer : Renderer { }

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public static class SystemInfo
{
    // The stand-in reports a reversed depth buffer, as Direct3D 11 and Vulkan have.
    public static bool usesReversedZBuffer => true;
}

public sealed class Camera : Behaviour
{
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreRender;

    public float fieldOfView = 65f, nearClipPlane = 0.1f, farClipPlane = 1000f;
    public bool allowHDR = true;
    public RenderingPath actualRenderingPath => RenderingPath.Forward;
    public int pixelWidth => Screen.width;
    public int pixelHeight => Screen.height;
    private readonly List<KeyValuePair<CameraEvent, CommandBuffer>> m_buffers = new List<KeyValuePair<CameraEvent, CommandBuffer>>();
    // What the last render ran: each attached buffer's commands.
    internal readonly List<string> LastRender = new List<string>();

    public static Camera main { get; internal set; }

    // The view matrix looks down -z, as OpenGL does.
    public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
    public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, (float)pixelWidth / pixelHeight, nearClipPlane, farClipPlane);

    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { m_buffers.Add(new KeyValuePair<CameraEvent, CommandBuffer>(evt, buffer)); }
    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { m_buffers.RemoveAll(kv => kv.Key == evt && kv.Value == buffer); }

    internal void Render()
    {
        CameraCallback pre = onPreRender;
        if (pre != null)
        {
            try { pre(this); }
            catch (Exception e) { Scene.Error("Camera.onPreRender: " + e); }
        }
        LastRender.Clear();
        foreach (KeyValuePair<CameraEvent, CommandBuffer> kv in m_buffers)
        {
            LastRender.Add(kv.Key + ": \"" + kv.Value.name + "\", " + kv.Value.Commands.Count + " commands");
            foreach (string c in kv.Value.Commands) LastRender.Add("  " + c);
        }
    }
}

public sealed class Canvas : Behaviour
{
    public int sortingOrder;

    // A root canvas covers the screen.
    internal override void OnAttached()
    {
        RectTransform rt = gameObject.EnsureRect();
        if (rt.parent != null) return;
        rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
    }
}
