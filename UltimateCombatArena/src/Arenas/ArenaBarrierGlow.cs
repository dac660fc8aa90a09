/*
 * Draws a glowing hexagon patch on each of an arena's four walls near the local player's body.
 * Init records the footprint and the four Face records. Every LateUpdate then turns the body's
 * distance from each wall into a proximity through ArenaBarrier, and either hides that wall's
 * patch or refills its 25 by 25 vertex grid in Draw. Each Face owns a child object and mesh made
 * on first use, while the material and its generated hex texture are static and shared by all
 * barriers. Init must run before LateUpdate reaches the face loop, which doesn't skip empty slots.
 */
using UltimateCombatArena.Core.Arenas;

namespace UltimateCombatArena.Arenas;

/// <summary>
/// The barrier, while it is near: each wall lights up with a hexagon grid in a patch around the point closest
/// to the local player. The patch grows and brightens as the player comes closer, a ring of light sweeps out
/// from its centre, and a brighter seam runs along its lower edge.
/// </summary>
internal sealed class ArenaBarrierGlow : UnityEngine.MonoBehaviour
{
    private const int Columns = 25;
    private const int Rows = 25;
    /// <summary>
    /// One texture tile covers HexRadius·√3 by HexRadius·3 world units, about 1.47 by 2.55,
    /// matching the tile's √3:3 shape.
    /// </summary>
    private const float HexRadius = 0.85f;
    /// <summary>
    /// Vertices sit this far inside the wall plane, along the inward normal.
    /// </summary>
    private const float Inset = 0.06f;
    private const float MaxAlpha = 0.9f;
    /// <summary>
    /// Height above the wall top over which the seam fades out.
    /// </summary>
    private const float SeamHeight = 1.4f;
    private const float Sqrt3 = 1.7320508f;
    private static UnityEngine.Material? _material;
    private static bool _materialFailed;
    // Brightest alpha and number of patches of the current frame, over all barriers.
    private static float _frameAlpha;
    private static int _framePatches;

    /// <summary>The brightest vertex of the patches drawn by the most recent frame.</summary>
    public static float LastAlpha { get; private set; }

    /// <summary>How many patches were drawn in the most recent frame (at most one per wall).</summary>
    public static int PatchesShown { get; private set; }

    private readonly Face[] _faces = new Face[4];
    private float _sizeX;
    private float _sizeZ;
    private float _wallTop;
    private UnityEngine.Color _color = UnityEngine.Color.cyan;
    /// <summary>
    /// Shared by all instances and starting at -1, so the first LateUpdate of any frame, the very
    /// first one included, clears the per-frame totals.
    /// </summary>
    private static int _frame = -1;

    /// <summary>The arena's footprint and the height of its walls.</summary>
    public void Init(float sizeX, float sizeZ, float wallTop, UnityEngine.Color color)
    {
        _sizeX = sizeX;
        _sizeZ = sizeZ;
        _wallTop = wallTop;
        _color = color;
        // Each point is a wall's midpoint at the arena origin's height. Inward points into the
        // arena, Along runs across the wall and Half is its half-width; N and S span sizeX, while
        // E and W span sizeZ.
        _faces[0] = new Face("N", new UnityEngine.Vector3(0f, 0f, sizeZ / 2f), UnityEngine.Vector3.back, UnityEngine.Vector3.right, sizeX / 2f);
        _faces[1] = new Face("S", new UnityEngine.Vector3(0f, 0f, -sizeZ / 2f), UnityEngine.Vector3.forward, UnityEngine.Vector3.right, sizeX / 2f);
        _faces[2] = new Face("E", new UnityEngine.Vector3(sizeX / 2f, 0f, 0f), UnityEngine.Vector3.left, UnityEngine.Vector3.forward, sizeZ / 2f);
        _faces[3] = new Face("W", new UnityEngine.Vector3(-sizeX / 2f, 0f, 0f), UnityEngine.Vector3.right, UnityEngine.Vector3.forward, sizeZ / 2f);
    }

    private void LateUpdate()
    {
        if (_frame != UnityEngine.Time.frameCount)
        {
            _frame = UnityEngine.Time.frameCount;
            _frameAlpha = 0f;
            _framePatches = 0;
        }

        var body = RoR2.LocalUserManager.GetFirstLocalUser()?.cachedBody;
        // A null material means the shader lookup failed, and then every patch stays hidden.
        var material = SharedMaterial();
        if (body == null || !body || material == null)
        {
            HideAll();
            return;
        }

        // Positions are compared as world offsets from the arena origin, and because the patch
        // meshes are children of this transform, the same offsets serve as their local vertices.
        var relative = body.corePosition - transform.position;
        // The body must be within 3 units of the footprint and between 5 below and 305 above the
        // origin, or every patch is hidden.
        if (UnityEngine.Mathf.Abs(relative.x) > _sizeX / 2f + 3f
            || UnityEngine.Mathf.Abs(relative.z) > _sizeZ / 2f + 3f
            || relative.y < -5f
            || relative.y > 305f)
        {
            HideAll();
            return;
        }

        foreach (var face in _faces)
        {
            // Signed distance from the wall plane, positive inside the arena, minus the body's
            // radius. For sizeZ 40 the north point is at z 20, so a body at z 18 with radius 1
            // gives 2 - 1 = 1.
            var distance = UnityEngine.Vector3.Dot(relative - face.Point, face.Inward) - body.radius;
            var proximity = (float)ArenaBarrier.Proximity(distance);
            // A face is hidden when proximity is at most 0.01 or when Draw finds no usable patch.
            if (proximity <= 0.01f || !Draw(face, UnityEngine.Vector3.Dot(relative, face.Along), relative.y, proximity, material))
            {
                face.Hide();
            }
        }

        // Every instance writes these, so after the last barrier of a frame they hold the
        // brightest alpha and the patch count over all barriers.
        LastAlpha = _frameAlpha;
        PatchesShown = _framePatches;
    }

    private bool Draw(Face face, float along, float height, float proximity, UnityEngine.Material material)
    {
        var radius = (float)ArenaBarrier.PatchRadius(proximity);
        // The patch is a square of side twice the radius around the closest point, cut to the
        // wall's width and to heights from the wall top up to 300.
        var left = UnityEngine.Mathf.Max(along - radius, -face.Half);
        var right = UnityEngine.Mathf.Min(along + radius, face.Half);
        var bottom = UnityEngine.Mathf.Max(height - radius, _wallTop);
        var top = UnityEngine.Mathf.Min(height + radius, 300f);
        // A slice thinner than 0.2 units either way is not drawn, as when height plus radius
        // barely reaches the wall top.
        if (right - left < 0.2f || top - bottom < 0.2f)
        {
            return false;
        }

        face.Ensure(transform, material);

        const float speed = 2.2f;
        var time = UnityEngine.Time.time;
        // The ring's distance from the centre loops from 0 to 1.2 times the radius at 2.2 units a
        // second; with radius 5 it restarts about every 2.7 seconds.
        var ring = UnityEngine.Mathf.Repeat(time * speed, radius * 1.2f);
        // True only when the patch reaches down to the wall top, and only then is the seam drawn.
        var reachesWallTop = bottom <= _wallTop + 0.01f;
        var faceMax = 0f;
        for (var y = 0; y < Rows; y++)
        {
            // Rows and columns are spread evenly over the clamped rectangle in 24 steps each way,
            // so a smaller patch gets a denser grid.
            var v = UnityEngine.Mathf.Lerp(bottom, top, y / (float)(Rows - 1));
            for (var x = 0; x < Columns; x++)
            {
                var u = UnityEngine.Mathf.Lerp(left, right, x / (float)(Columns - 1));
                var vertex = y * Columns + x;
                face.Vertices[vertex] = face.Point + face.Along * u + UnityEngine.Vector3.up * v + face.Inward * Inset;
                // UVs come from the position on the wall, so the hex pattern stays fixed on the
                // wall while the patch moves over it.
                face.Uvs[vertex] = new UnityEngine.Vector2(u / (HexRadius * Sqrt3), v / (HexRadius * 3f));

                var distance = UnityEngine.Mathf.Sqrt((u - along) * (u - along) + (v - height) * (v - height));
                var direct = (float)ArenaBarrier.Falloff(distance, radius);
                // Vertices outside the falloff keep the tint at zero alpha, so the fade toward
                // them doesn't shift the colour.
                if (direct <= 0f)
                {
                    face.Colors[vertex] = new UnityEngine.Color(_color.r, _color.g, _color.b, 0f);
                    continue;
                }

                // A ring of light rides out from the point of contact, on top of the gently breathing grid.
                var breathe = 0.8f + 0.2f * UnityEngine.Mathf.Sin(time * 2.4f + u * 0.8f + v * 0.6f);
                // A Gaussian around the ring's radius, weakened toward the patch edge by 1 -
                // distance/radius.
                var sweep = UnityEngine.Mathf.Exp(-(distance - ring) * (distance - ring) / 0.30f) * 0.35f * (1f - distance / radius);
                // Seam strength falls linearly from 0.55 at the wall top to 0 at SeamHeight above
                // it, so 0.7 above the top gives 0.275.
                var seam = reachesWallTop && v - _wallTop < SeamHeight
                    ? (1f - (v - _wallTop) / SeamHeight) * 0.55f
                    : 0f;
                // Everything is scaled by proximity, clamped to 1 and then multiplied by MaxAlpha,
                // so no vertex's alpha exceeds 0.9.
                var alpha = UnityEngine.Mathf.Clamp01(proximity * (direct * breathe + sweep + seam * direct)) * MaxAlpha;
                // The centre whitens by up to 55 percent, and the cube keeps the white tight:
                // direct 0.5 whitens only about 7 percent.
                var color = UnityEngine.Color.Lerp(_color, UnityEngine.Color.white, direct * direct * direct * 0.55f);
                color.a = alpha;
                face.Colors[vertex] = color;
                faceMax = UnityEngine.Mathf.Max(faceMax, alpha);
            }
        }

        // Ensure ran above, so the mesh exists when the refilled arrays are pushed to it.
        face.Apply();
        _frameAlpha = UnityEngine.Mathf.Max(_frameAlpha, faceMax);
        _framePatches++;
        return true;
    }

    private void HideAll()
    {
        foreach (var face in _faces)
        {
            face?.Hide();
        }
    }

    /// <summary>
    /// Only the meshes are destroyed here, and the static material and texture remain for the other
    /// barriers.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var face in _faces)
        {
            face?.Dispose();
        }
    }

    // "Sprites/Default" reads vertex colors, which lets the patch fade to nothing at its edge.
    private static UnityEngine.Material? SharedMaterial()
    {
        // A failed shader lookup is remembered, so its warning is logged once and later calls
        // return null at once.
        if (_material != null || _materialFailed)
        {
            return _material;
        }

        var shader = UnityEngine.Shader.Find("Sprites/Default");
        if (!shader)
        {
            _materialFailed = true;
            Diagnostics.Log.Warning("[Arena] Shader 'Sprites/Default' not found: the barriers stay fully invisible.");
            return null;
        }

        _material = new UnityEngine.Material(shader)
        {
            name = "UCA_BarrierGlow",
            mainTexture = HexTexture(),
            renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent,
        };
        return _material;
    }

    // A repeating tile of hexagon outlines: white, with the outline carried in the alpha channel.
    private static UnityEngine.Texture2D HexTexture()
    {
        // 128 by 222 pixels keeps the √3:3 tile shape of about 1.73:1, so the hexagons aren't
        // stretched.
        const int w = 128;
        const int h = 222;
        // Hexagons of circumradius 1, with apothem √3/2. Cells are √3 apart across and rows 1.5
        // apart, with each odd row shifted half a cell.
        const float apothem = Sqrt3 / 2f, tileW = Sqrt3, tileH = 3f;
        // bandSquared is 0.035 squared and sets the width of the sharp outline; soft sets how far
        // the fainter glow reaches into a cell.
        const float bandSquared = 0.001225f, soft = 0.12f;

        var texture = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, mipChain: true)
        {
            name = "UCA_BarrierHex",
            wrapMode = UnityEngine.TextureWrapMode.Repeat,
            filterMode = UnityEngine.FilterMode.Trilinear,
            anisoLevel = 4,
        };
        var pixels = new UnityEngine.Color32[w * h];
        for (var row = 0; row < h; row++)
        {
            var v = (row + 0.5f) / h * tileH;
            for (var col = 0; col < w; col++)
            {
                // Distance to the nearest point of the hexagonal lattice.
                var u = (col + 0.5f) / w * tileW;
                var nearest = float.MaxValue;
                var best = UnityEngine.Vector2.zero;
                // Centres from row -1 to 3 and column -1 to 2 cover every cell that can touch a
                // pixel of the tile, so the nearest centre is always among them.
                for (var cy = -1; cy <= 3; cy++)
                {
                    for (var cx = -1; cx <= 2; cx++)
                    {
                        var ox = cx * tileW + ((cy & 1) != 0 ? tileW / 2f : 0f);
                        var oy = cy * tileH / 2f;
                        var dx = u - ox;
                        var dy = v - oy;
                        var d = dx * dx + dy * dy;
                        if (d < nearest)
                        {
                            nearest = d;
                            best = new UnityEngine.Vector2(dx, dy);
                        }
                    }
                }

                // The largest projection onto the three edge normals at 0°, 60° and 120°, which
                // equals the apothem exactly on the cell's outline.
                var hex = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(best.x),
                    UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(0.5f * best.x + 0.8660254f * best.y),
                    UnityEngine.Mathf.Abs(-0.5f * best.x + 0.8660254f * best.y)));
                // off is 0 on the outline and grows to the apothem at the cell centre.
                var off = UnityEngine.Mathf.Max(0f, apothem - hex);
                var edge = UnityEngine.Mathf.Exp(-(off * off) / bandSquared);
                var innerGlow = UnityEngine.Mathf.Exp(-off / soft) * 0.45f;
                // The outline peaks near 1, a softer glow spreads inward, and a floor of 0.08
                // keeps every cell faintly visible: at a cell centre alpha is about 0.08, or byte
                // 20.
                var alpha = UnityEngine.Mathf.Clamp01(edge + innerGlow + 0.08f);
                pixels[row * w + col] = new UnityEngine.Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Builds the mipmaps and drops the CPU copy of the pixels, which isn't needed again.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>One wall of the arena and its own grid mesh.</summary>
    private sealed class Face
    {
        public readonly string Name;
        public readonly UnityEngine.Vector3 Point;
        public readonly UnityEngine.Vector3 Inward;
        public readonly UnityEngine.Vector3 Along;
        public readonly float Half;
        /// <summary>
        /// 625 entries, filled by Draw and copied to the mesh by Ensure and Apply.
        /// </summary>
        public readonly UnityEngine.Vector3[] Vertices = new UnityEngine.Vector3[Columns * Rows];
        public readonly UnityEngine.Vector2[] Uvs = new UnityEngine.Vector2[Columns * Rows];
        public readonly UnityEngine.Color[] Colors = new UnityEngine.Color[Columns * Rows];
        private UnityEngine.GameObject? _patch;
        private UnityEngine.Mesh? _mesh;

        public Face(string name, UnityEngine.Vector3 point, UnityEngine.Vector3 inward, UnityEngine.Vector3 along, float half)
        {
            Name = name;
            Point = point;
            Inward = inward;
            Along = along;
            Half = half;
        }

        /// <summary>
        /// The first call builds the mesh and the child object, and later calls only reactivate the
        /// patch.
        /// </summary>
        public void Ensure(UnityEngine.Transform root, UnityEngine.Material material)
        {
            if (_patch != null)
            {
                if (!_patch.activeSelf)
                {
                    _patch.SetActive(true);
                }

                return;
            }

            _mesh = new UnityEngine.Mesh { name = "UCA_BarrierPatch_" + Name };
            // Marked dynamic because vertices, UVs and colours are rewritten on every drawn frame.
            _mesh.MarkDynamic();
            _mesh.vertices = Vertices;
            _mesh.uv = Uvs;
            _mesh.colors = Colors;
            // Two triangles per grid cell, so 24 by 24 cells give 3456 indices, and this index
            // buffer never changes afterwards.
            var triangles = new int[(Columns - 1) * (Rows - 1) * 6];
            var t = 0;
            for (var y = 0; y < Rows - 1; y++)
            {
                for (var x = 0; x < Columns - 1; x++)
                {
                    var a = y * Columns + x;
                    triangles[t++] = a;
                    triangles[t++] = a + Columns;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + 1;
                    triangles[t++] = a + Columns;
                    triangles[t++] = a + Columns + 1;
                }
            }

            _mesh.triangles = triangles;

            _patch = new UnityEngine.GameObject("BarrierGlow" + Name);
            // Parented without keeping world position, so vertices are read in the arena's local
            // space.
            _patch.transform.SetParent(root, false);
            _patch.AddComponent<UnityEngine.MeshFilter>().sharedMesh = _mesh;
            var renderer = _patch.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        public void Apply()
        {
            if (_mesh == null)
            {
                return;
            }

            _mesh.vertices = Vertices;
            _mesh.uv = Uvs;
            _mesh.colors = Colors;
            // Bounds are recomputed because the patch moves across the wall, and stale bounds
            // could cull it while it is on screen.
            _mesh.RecalculateBounds();
        }

        public void Hide()
        {
            if (_patch != null && _patch.activeSelf)
            {
                _patch.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys the mesh only, and the child object goes with its parent.
        /// </summary>
        public void Dispose()
        {
            if (_mesh != null)
            {
                UnityEngine.Object.Destroy(_mesh);
            }
        }
    }
}
