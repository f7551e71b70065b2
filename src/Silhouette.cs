using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Warband
{
    /// <summary>
    /// Silhouettes of allies, drawn over whatever hides them. A command buffer on the
    /// world camera marks each ally's model in the stencil buffer. It is marked once in
    /// front of everything and once at its own depth. For the outline it is also marked
    /// shifted a few pixels in eight directions. Then one screen-filling quad is painted
    /// in the chosen colour wherever the marks say so, and the buffer is cleared again.
    /// </summary>
    static class Silhouette
    {
        /// <summary>
        /// Stencil bits, each written by one kind of marking pass
        /// </summary>
        const int AllyBit = 1; // the model, in front of everything
        /// <summary>
        /// Bit values 1, 2, 4 and 8 never overlap, so AllBits is 15 and one clear pass can reset
        /// all four.
        /// </summary>
        const int SeenBit = 2; // the model, where it is not hidden
        const int NearBit = 4; // the shifted model, in front of everything
        const int NearSeenBit = 8; // the shifted model, where it is not hidden
        const int AllBits = AllyBit | SeenBit | NearBit | NearSeenBit;

        static Camera _cam;
        static CameraEvent _event;
        static CommandBuffer _cb;
        static Material _clear;
        static Material _markAlly, _markSeen, _markNear, _markNearSeen;
        static Material _paintFill, _paintRing, _paintAll;
        static Mesh _quad;
        static bool _made;
        static bool _hooked;
        static float _nextPrune;
        static float _nextLog;

        // renderers and their submesh counts per player, read again at most every half second
        class Cached
        {
            public Renderer[] Renderers;
            public int[] SubMeshes;
            public float At;
        }
        static readonly Dictionary<Player, Cached> Cache = new Dictionary<Player, Cached>();
        static readonly List<Player> Targets = new List<Player>();

        /// <summary>
        /// Run from the game's own late update, attach the command buffer to the world camera.
        /// </summary>
        internal static void LateUpdate()
        {
            // There is no world camera to attach to until GameCamera exists, so before then this
            // is null and the buffer is detached.
            Camera cam = GameCamera.instance != null ? Utils.GetMainCamera() : null;
            CameraEvent evt = CameraEvent.AfterHaloAndLensFlares;

            // The buffer is taken off the old camera before it goes on the new one, so it never
            // runs twice or on a camera no longer in use.
            if (cam != _cam || evt != _event)
            {
                if (_cam != null && _cb != null)
                {
                    _cam.RemoveCommandBuffer(_event, _cb);
                }
                _cam = cam;
                _event = evt;
                if (_cam != null)
                {
                    if (_cb == null)
                    {
                        _cb = new CommandBuffer();
                        _cb.name = "Warband silhouettes";
                    }
                    _cam.AddCommandBuffer(_event, _cb);
                    Plugin.Debug($"[silhouette] attached to camera {_cam.name} after {_event} ({_cam.actualRenderingPath}, reversed depth {SystemInfo.usesReversedZBuffer}, hdr {_cam.allowHDR})");
                }
            }

            // this is subscribed to once rather than once per camera, the callback checks
            // that it is the one the command buffer is attached to
            if (!_hooked)
            {
                // Camera.onPreRender is static and fires for every camera, so adding it again on
                // each call would rebuild the buffer several times a frame.
                Camera.onPreRender += PreRender;
                _hooked = true;
            }
        }

        /// <summary>
        /// Build the command buffer for this frame, right before the camera renders.
        /// </summary>
        static void PreRender(Camera cam)
        {
            // The callback fires for UI, reflection and other cameras too; only the one holding
            // the buffer is filled.
            if (cam != _cam || _cb == null)
            {
                return;
            }
            // whatever was there last frame is gone whatever we do next
            _cb.Clear();

            // drawing yourself works without a party as well
            bool self = Plugin.SilhouetteOnSelf.Value;

            // The Clear above runs before these returns, so turning the feature off leaves an
            // empty buffer rather than last frame's commands.
            if (_cam == null || !Plugin.SilhouetteEnabled.Value || (!Party.InParty && !self))
            {
                return;
            }
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return;
            }

            // This builds the materials on first use only; after that it returns at once.
            Make();
            Targets.Clear();
            float max = Plugin.SilhouetteMaxDistance.Value;
            int loaded = 0;
            foreach (Player p in Player.GetAllPlayers()) // every loaded player, yourself included
            {
                if (p == null)
                {
                    continue;
                }
                if (p == me)
                {
                    if (self)
                    {
                        Targets.Add(p);
                    }
                    continue;
                }
                // This counts every other loaded player, allies or not, and is used only in the
                // log line.
                ++loaded;
                if (!Party.IsAlly(p.GetZDOID().UserID))
                {
                    continue;
                }
                // The distance is measured from the local player, not the camera, so zooming out
                // does not drop allies.
                if (Vector3.Distance(me.transform.position, p.transform.position) > max)
                {
                    continue;
                }
                Targets.Add(p);
            }

            Color tint = Plugin.SilhouetteColor.Value;
            // The opacity setting replaces whatever alpha the colour setting had.
            tint.a = Plugin.SilhouetteOpacity.Value;
            SilhouetteStyle style = Plugin.SilhouetteMode.Value;

            // This is null only when Make found no usable shader, and Make does not try again.
            if (_quad == null)
            {
                return; // no shader on this machine
            }

            int drawn = 0;
            if (Targets.Count > 0)
            {
                drawn = Stencil(tint, style);
            }

            // once every ten seconds, or when the style changes
            float now = Time.time;
            string shows = style.ToString();
            // A change of style logs at once instead of waiting out the ten seconds.
            if (now > _nextLog || shows != _lastUsed)
            {
                _nextLog = now + 10f;
                _lastUsed = shows;
                Plugin.Debug($"[silhouette] {shows} after {_event}, other players loaded {loaded}, drawing {Targets.Count} ({drawn} meshes){(self ? ", on yourself too" : "")}");
            }

            if (now > _nextPrune)
            {
                _nextPrune = now + 5f;
                // Keys are gathered first because removing from a dictionary while enumerating it
                // throws.
                List<Player> dead = new List<Player>();
                foreach (Player p in Cache.Keys)
                {
                    // Unity's overloaded == makes a destroyed player compare equal to null, so
                    // this finds players that have left.
                    if (p == null)
                    {
                        dead.Add(p);
                    }
                }
                foreach (Player p in dead)
                {
                    Cache.Remove(p);
                }
            }
        }

        /// <summary>
        /// Mark every target in the stencil buffer, paint the style's colour where the
        /// marks say so and clear the buffer again. Returns the number of meshes drawn.
        /// </summary>
        static int Stencil(Color tint, SilhouetteStyle style)
        {
            Matrix4x4 view = _cam.worldToCameraMatrix;
            Matrix4x4 proj = _cam.projectionMatrix;
            Matrix4x4 onTop = AtNear(proj);
            float width = Plugin.SilhouetteOutlineWidth.Value;
            float pixelsX = Mathf.Max(1, _cam.pixelWidth);
            float pixelsY = Mathf.Max(1, _cam.pixelHeight);
            // The setting is taken in hundredths, so 20 becomes 0.2.
            float margin = Plugin.SilhouetteMargin.Value / 100f;
            Vector3 camPos = _cam.transform.position;
            Vector3 forward = _cam.transform.forward;

            // The clear quad runs before any marking so no stencil bits from earlier rendering
            // leak into the tests.
            SetMatrices(Matrix4x4.identity, Matrix4x4.identity);
            _cb.DrawMesh(_quad, Matrix4x4.identity, _clear);

            int drawn = 0;
            foreach (Player p in Targets)
            {
                Cached k = Renderers(p);
                // view depth a metre above the feet, kept clear of the margin
                float distance = Mathf.Max(Vector3.Dot(p.transform.position + Vector3.up - camPos, forward), margin + 0.3f);
                Matrix4x4 closer = Closer(proj, margin, distance);
                SetMatrices(view, onTop);
                // Only this pass is counted, so the total is meshes per ally rather than per pass.
                drawn += Draw(k, _markAlly);
                // Always on top needs only the ally bit, so the depth-tested and shifted passes
                // are skipped.
                if (style != SilhouetteStyle.AlwaysOnTop)
                {
                    SetMatrices(view, closer);
                    Draw(k, _markSeen);
                    if (style == SilhouetteStyle.Outline)
                    {
                        for (int i = 0; i < 8; ++i)
                        {
                            float angle = i * Mathf.PI / 4f;
                            // Clip space spans 2 across the screen, so a width of 3 pixels on a
                            // 1920-pixel screen gives 3 * 2 / 1920 = 0.003125.
                            float sx = Mathf.Cos(angle) * width * 2f / pixelsX;
                            float sy = Mathf.Sin(angle) * width * 2f / pixelsY;
                            SetMatrices(view, Shift(onTop, sx, sy));
                            Draw(k, _markNear);
                            SetMatrices(view, Shift(closer, sx, sy));
                            Draw(k, _markNearSeen);
                        }
                    }
                }
            }

            Material paint;
            if (style == SilhouetteStyle.AlwaysOnTop)
            {
                paint = _paintAll;
            }
            else if (style == SilhouetteStyle.Outline)
            {
                paint = _paintRing;
            }
            else
            {
                paint = _paintFill;
            }
            paint.SetColor("_Color", tint);
            SetMatrices(Matrix4x4.identity, Matrix4x4.identity);
            _cb.DrawMesh(_quad, Matrix4x4.identity, paint);
            // The second clear leaves the stencil at zero for whatever the camera draws after this
            // event.
            _cb.DrawMesh(_quad, Matrix4x4.identity, _clear);
            // The camera's own matrices are put back so nothing drawn later in this buffer uses
            // the identity or shifted ones.
            SetMatrices(view, proj);
            return drawn;
        }

        static void SetMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
            _cb.SetViewProjectionMatrices(view, proj);
        }

        /// <summary>
        /// The projection with every point put just inside the near plane, so the model
        /// passes the depth test wherever it is.
        /// </summary>
        static Matrix4x4 AtNear(Matrix4x4 p)
        {
            // Row 2 becomes -0.999 times row 3, so clip z is always -0.999 w; a point with w = 10
            // gets z = -9.99, depth -0.999 after the divide.
            p.m20 = -0.999f * p.m30;
            p.m21 = -0.999f * p.m31;
            p.m22 = -0.999f * p.m32;
            p.m23 = -0.999f * p.m33;
            return p;
        }

        /// <summary>
        /// The same matrix with its depth moved a little towards the camera, by the
        /// margin at the given view distance, so the model is not hidden by what it
        /// stands in or touches.
        /// </summary>
        static Matrix4x4 Closer(Matrix4x4 p, float margin, float distance)
        {
            // This scales m23 by distance / (distance - margin). With distance 10 and margin 0.2,
            // a point 10 away is depth-tested as if it were 9.8 away.
            p.m23 = p.m23 + p.m23 * margin / (distance - margin);
            return p;
        }

        /// <summary>
        /// The same matrix moved sideways on screen by sx, sy in clip units; the offset
        /// is multiplied by w so it stays the same at every distance.
        /// </summary>
        static Matrix4x4 Shift(Matrix4x4 p, float sx, float sy)
        {
            // Row 0 gains sx times row 3, so clip x gains sx * w and the divide by w leaves a
            // constant shift of sx; 0.003125 on a 1920-pixel screen is 3 pixels.
            p.m00 = p.m00 + sx * p.m30;
            p.m01 = p.m01 + sx * p.m31;
            p.m02 = p.m02 + sx * p.m32;
            p.m03 = p.m03 + sx * p.m33;
            p.m10 = p.m10 + sy * p.m30;
            p.m11 = p.m11 + sy * p.m31;
            p.m12 = p.m12 + sy * p.m32;
            p.m13 = p.m13 + sy * p.m33;
            return p;
        }

        /// <summary>
        /// Draw one ally's model with a material. Returns the number of meshes drawn.
        /// </summary>
        static int Draw(Cached k, Material mat)
        {
            int drawn = 0;
            for (int i = 0; i < k.Renderers.Length; ++i)
            {
                Renderer r = k.Renderers[i];
                // The renderer list is up to half a second old, so objects disabled since then are
                // checked again here.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // every submesh, so that body parts and armour pieces with their own
                // material slot are drawn too
                for (int m = 0; m < k.SubMeshes[i]; ++m)
                {
                    _cb.DrawRenderer(r, mat, m);
                    ++drawn;
                }
            }
            return drawn;
        }

        static Cached Renderers(Player p)
        {
            Cached k;
            // Entries older than half a second are read again, so gear swapped on an ally shows
            // within that time.
            if (Cache.TryGetValue(p, out k) && (Time.time - k.At) < 0.5f)
            {
                return k;
            }
            List<Renderer> list = new List<Renderer>();
            List<int> sizes = new List<int>();
            // With false, inactive children are left out at the time of reading.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                Mesh mesh = null;
                SkinnedMeshRenderer s = r as SkinnedMeshRenderer;
                if (s != null)
                {
                    mesh = s.sharedMesh;
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    if (f != null)
                    {
                        mesh = f.sharedMesh;
                    }
                }
                // Renderers with no mesh to draw, such as particle or line renderers, are left
                // out.
                if (mesh == null)
                {
                    continue;
                }
                list.Add(r);
                // A mesh reporting no submeshes is still drawn once.
                sizes.Add(Mathf.Max(1, mesh.subMeshCount));
            }
            k = new Cached();
            k.Renderers = list.ToArray();
            k.SubMeshes = sizes.ToArray();
            k.At = Time.time;
            Cache[p] = k;
            return k;
        }

        static Material StencilMat(Shader sh, int reference, int readMask, int writeMask, CompareFunction comp, StencilOp op, int colorMask)
        {
            Material m = new Material(sh);
            m.hideFlags = HideFlags.DontSave;
            // These names are the stencil and colour-mask properties of UI/Default; a shader
            // without them would ignore the settings.
            m.SetFloat("_Stencil", reference);
            m.SetFloat("_StencilReadMask", readMask);
            m.SetFloat("_StencilWriteMask", writeMask);
            m.SetFloat("_StencilComp", (float)comp);
            m.SetFloat("_StencilOp", (float)op);
            m.SetFloat("_ColorMask", colorMask);
            return m;
        }

        static void Make()
        {
            if (_made)
            {
                return;
            }
            // This is set before the shader lookup, so a machine without the shader does not
            // search again every frame.
            _made = true;

            Shader sh = Shader.Find("UI/Default");
            if (sh != null && sh.isSupported)
            {
                // passes in order, see the note at the top of the file
                _clear = StencilMat(sh, 0, 0, AllBits, CompareFunction.Always, StencilOp.Replace, 0);
                _markAlly = StencilMat(sh, AllyBit, 0, AllyBit, CompareFunction.Always, StencilOp.Replace, 0);
                _markSeen = StencilMat(sh, SeenBit, 0, SeenBit, CompareFunction.Always, StencilOp.Replace, 0);
                _markNear = StencilMat(sh, NearBit, 0, NearBit, CompareFunction.Always, StencilOp.Replace, 0);
                _markNearSeen = StencilMat(sh, NearSeenBit, 0, NearSeenBit, CompareFunction.Always, StencilOp.Replace, 0);
                // Passes where the ally bit is set and the seen bit is clear: the hidden parts of
                // the model.
                _paintFill = StencilMat(sh, AllyBit, AllyBit | SeenBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);
                // Reads only the ally bit, so the whole model is painted whether hidden or not.
                _paintAll = StencilMat(sh, AllyBit, AllyBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);
                // Passes where the shifted bit is set but neither the model nor the visible
                // shifted copy is: a band around the hidden model. AllBits is 15, which as a
                // colour mask writes all of RGBA.
                _paintRing = StencilMat(sh, NearBit, AllyBit | NearBit | NearSeenBit, 0, CompareFunction.Equal, StencilOp.Keep, AllBits);

                _quad = new Mesh();
                _quad.name = "Warband screen quad";
                // drawn with the identity view and projection, so the corners are already
                // in clip space and the quad covers the whole screen
                _quad.vertices = new Vector3[] {
                    new Vector3(-1f, -1f, -0.999f), new Vector3(1f, -1f, -0.999f),
                    new Vector3(1f, 1f, -0.999f), new Vector3(-1f, 1f, -0.999f),
                };
                _quad.uv = new Vector2[] {
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                };
                // UI/Default multiplies vertex colour by _Color, so white vertices leave the tint
                // as set.
                _quad.colors = new Color[] {
                    Color.white, Color.white, Color.white, Color.white,
                };
                _quad.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
                // Huge bounds keep the quad from being culled by the object's position.
                _quad.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            }

            Plugin.Debug($"[silhouette] {(_quad != null ? "ready" : "missing")}");
            if (_quad == null)
            {
                Plugin.Log.LogWarning("Silhouettes are off: no usable shader was found");
            }
        }

        static string _lastUsed = "";
    }
}
