/*
 * Stand-in for the engine, holding only what the plug-in calls: rendering, particles and physics
 * components. Nothing renders and nothing collides: cameras, canvases, lights, renderers,
 * materials, meshes, textures and particle systems only hold what is set on them (Texture2D keeps
 * its pixels and can encode them as PNG); physics queries answer "no hit". Also the enums of
 * UnityEngine.Rendering and the post-processing volume and ramp-fog settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>What a camera clears the view to.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>A camera; it renders nothing but projects world points to the screen.</summary>
    public sealed class Camera : Behaviour
    {
        public Color backgroundColor { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public float farClipPlane { get; set; } = 1000f;

        public float fieldOfView { get; set; } = 60f;

        public RenderTexture targetTexture { get; set; } = null!;

        /// <summary>
        /// Copies only the background colour, clear flags, far clip plane, field of view and
        /// transform pose; Unity's CopyFrom copies every camera setting, such as the culling mask,
        /// along with the transform.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            farClipPlane = other.farClipPlane;
            fieldOfView = other.fieldOfView;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>
        /// Has an empty body, so a target texture's pixels stay as they were, whereas Unity draws
        /// the camera's view into its target here.
        /// </summary>
        public void Render()
        {
        }

        /// <summary>Perspective projection to pixels of the target texture, or of a 1920x1080 screen;
        /// z is the distance along the view direction.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Without a target texture, a fixed 1920x1080 size is used, where Unity uses the real
            // screen size; for example, a point straight ahead of the camera lands at (960, 540)
            // whatever the display is.
            float w = targetTexture != null ? targetTexture.width : 1920f;
            float h = targetTexture != null ? targetTexture.height : 1080f;
            if (Math.Abs(p.z) < 1e-6f)
            {
                return new Vector3(w / 2f, h / 2f, p.z);
            }
            var ndcX = p.x / (p.z * tan * (w / h));
            var ndcY = p.y / (p.z * tan);
            return new Vector3((ndcX * 0.5f + 0.5f) * w, (ndcY * 0.5f + 0.5f) * h, p.z);
        }
    }

    /// <summary>How a canvas is placed.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    /// <summary>Root of a UI tree.</summary>
    public sealed class Canvas : Behaviour
    {
        public Canvas()
        {
            gameObject?.EnsureRectTransform();
        }

        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>Lays out every live canvas now (the update the engine makes before drawing).</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var canvas in FindObjectsOfType<Canvas>())
            {
                UnityEngine.UI.LayoutGroup.Rebuild((RectTransform)canvas.transform);
            }
        }
    }

    /// <summary>Alpha and input switches for a UI subtree.</summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }

    /// <summary>Shadow kinds of a light.</summary>
    public enum LightShadows
    {
        None,
        Hard,
        Soft,
    }

    /// <summary>Kinds of light.</summary>
    public enum LightType
    {
        Spot,
        Directional,
        Point,
    }

    /// <summary>A light; holds its settings.</summary>
    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; }

        public LightType type { get; set; } = LightType.Point;
    }

    /// <summary>Base of the renderer components; holds materials and switches.</summary>
    public class Renderer : Component
    {
        private MaterialPropertyBlock? block;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; } = null!;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>
        /// Only colours are copied back, since this block holds nothing else; Unity's blocks also
        /// carry floats, vectors, matrices and textures.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.colors.Clear();
            if (block != null)
            {
                foreach (var pair in block.colors)
                {
                    dest.colors[pair.Key] = pair.Value;
                }
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var pair in properties.colors)
            {
                block.colors[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>Renders a mesh (nothing is drawn).</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>How a line's texture is laid along it.</summary>
    public enum LineTextureMode
    {
        Stretch,
        Tile,
    }

    /// <summary>A line through points; holds them.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get { return points.Length; }
            set { Array.Resize(ref points, Math.Max(0, value)); }
        }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public LineTextureMode textureMode { get; set; }

        public bool useWorldSpace { get; set; } = true;

        public float widthMultiplier { get; set; } = 1f;

        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    /// <summary>A shader, known by name.</summary>
    public sealed class Shader : Object
    {
        /// <summary>Returns a shader of that name (every name is known, nothing renders).</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>Material settings: a shader, named colours and textures, a render queue.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
            colors["_Color"] = Color.white;
            textures["_MainTex"] = null!;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return textures.TryGetValue("_MainTex", out var t) ? t : null!; }
            set { textures["_MainTex"] = value; }
        }

        /// <summary>
        /// This answers from the names that have been set on this material (initially "_Color" and
        /// "_MainTex") rather than from the shader's declared properties as Unity does, so a
        /// property the shader has but that was never set reads as absent.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name) || textures.ContainsKey(name);

        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.clear;

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    /// <summary>Per-renderer colour overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => colors[name] = value;
    }

    /// <summary>Mesh data; holds the arrays set on it.</summary>
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int[] triangles { get; set; } = new int[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public Vector3[] normals { get; set; } = new Vector3[0];

        public Color[] colors { get; set; } = new Color[0];

        public Bounds bounds { get; set; }

        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }

    /// <summary>Holds the mesh of a GameObject.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; } = null!;
    }

    /// <summary>Texture filtering.</summary>
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    /// <summary>Texture wrapping.</summary>
    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    /// <summary>Pixel formats of textures.</summary>
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    /// <summary>Pixel formats of render textures.</summary>
    public enum RenderTextureFormat
    {
        ARGB32,
    }

    /// <summary>Base of textures: size and sampling settings.</summary>
    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public int anisoLevel { get; set; } = 1;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture that keeps its pixels (row by row from the bottom).</summary>
    public sealed class Texture2D : Texture
    {
        private static Texture2D? white;
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var all = white.pixels;
                    for (var i = 0; i < all.Length; i++)
                    {
                        all[i] = new Color32(255, 255, 255, 255);
                    }
                }
                return white!;
            }
        }

        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;

        public Color[] GetPixels() => Array.ConvertAll(pixels, c => (Color)c);

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>Takes raw bytes: 3 per pixel for RGB24, 1 for Alpha8, else 4 (RGBA).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            var stride = format == TextureFormat.RGB24 ? 3 : format == TextureFormat.Alpha8 ? 1 : 4;
            for (var i = 0; i < pixels.Length && (i + 1) * stride <= data.Length; i++)
            {
                var o = i * stride;
                pixels[i] = stride == 1 ? new Color32(255, 255, 255, data[o])
                    : stride == 3 ? new Color32(data[o], data[o + 1], data[o + 2], 255)
                    : format == TextureFormat.ARGB32 ? new Color32(data[o + 1], data[o + 2], data[o + 3], data[o])
                    : new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            }
        }

        /// <summary>
        /// All three Apply overloads have empty bodies; Unity uploads the pixels to the GPU here,
        /// and with makeNoLongerReadable set to true it also frees the CPU copy, after which
        /// reading pixels fails, while here GetPixels32 keeps working.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>Reads from the active render target; nothing renders, so the pixels stay as they are.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
        }

        private int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
    }

    /// <summary>A render target; holds its size.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth and format arguments are ignored; only width and height are stored.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; } = null!;

        /// <summary>
        /// Has an empty body, where Unity frees the texture's GPU memory; the stored width and
        /// height are left unchanged.
        /// </summary>
        public void Release()
        {
        }
    }

    /// <summary>Encodes textures to files.</summary>
    public static class ImageConversion
    {
        /// <summary>A PNG (8-bit RGBA, no filtering) of the texture's pixels, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            var o = 0;
            for (var y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (var x = 0; x < w; x++)
                {
                    var c = pixels[y * w + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    raw[o++] = c.a;
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)w);
            BigEndian(header, 4, (uint)h);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x01);
            using (var deflate = new DeflateStream(z, CompressionLevel.Optimal, true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            uint a = 1, b = 0;
            foreach (var v in raw)
            {
                a = (a + v) % 65521;
                b = (b + a) % 65521;
            }
            var adler = new byte[4];
            BigEndian(adler, 0, (b << 16) | a);
            z.Write(adler, 0, 4);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (var i = 0; i < 4; i++)
            {
                head[4 + i] = (byte)type[i];
            }
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            var crc = 0xFFFFFFFFu;
            for (var i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            var tail = new byte[4];
            BigEndian(tail, 0, ~crc);
            s.Write(tail, 0, 4);
        }

        private static void BigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }

    /// <summary>A region of a texture used as an image.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    /// <summary>Scene-wide lighting settings; only stored.</summary>
    public sealed class RenderSettings : Object
    {
        public static Color ambientLight { get; set; }

        public static Color ambientSkyColor { get; set; }

        public static Color ambientEquatorColor { get; set; }

        public static Color ambientGroundColor { get; set; }

        public static float ambientIntensity { get; set; } = 1f;

        public static AmbientMode ambientMode { get; set; }
    }

    /// <summary>Particle render modes.</summary>
    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard,
        VerticalBillboard,
        Mesh,
    }

    /// <summary>Emitter shapes.</summary>
    public enum ParticleSystemShapeType
    {
        Sphere,
        Hemisphere,
        Cone,
        Box,
        Circle,
    }

    /// <summary>Where particles live.</summary>
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World,
        Custom,
    }

    /// <summary>How stopping treats live particles.</summary>
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    /// <summary>Renders particles (nothing is drawn).</summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>A particle emitter. No particles are simulated; the module structs write their
    /// settings through to this component.</summary>
    public sealed class ParticleSystem : Component
    {
        internal readonly Settings data = new Settings();

        public MainModule main => new MainModule(data);

        public EmissionModule emission => new EmissionModule(data);

        public ShapeModule shape => new ShapeModule(data);

        public NoiseModule noise => new NoiseModule(data);

        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(data);

        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(data);

        /// <summary>
        /// Stop and Emit have empty bodies because no particles are simulated; Unity stops emission
        /// (clearing live particles for StopEmittingAndClear) or spawns the given number of
        /// particles at once.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        public void Emit(int count)
        {
        }

        internal sealed class Settings
        {
            internal bool loop = true;
            internal bool playOnAwake = true;
            internal int maxParticles = 1000;
            internal ParticleSystemSimulationSpace simulationSpace;
            internal MinMaxGradient startColor = Color.white;
            internal MinMaxCurve startLifetime = 5f;
            internal MinMaxCurve startRotation;
            internal MinMaxCurve startSize = 1f;
            internal float startSizeMultiplier = 1f;
            internal MinMaxCurve startSpeed = 5f;
            internal MinMaxCurve gravityModifier;
            internal bool emissionEnabled = true;
            internal MinMaxCurve rateOverTime = 10f;
            internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            internal float shapeAngle = 25f;
            internal float shapeRadius = 1f;
            internal Vector3 shapeScale = Vector3.one;
            internal bool noiseEnabled;
            internal float noiseFrequency = 0.5f;
            internal MinMaxCurve noiseStrength = 1f;
            internal bool colorEnabled;
            internal MinMaxGradient colorOverLifetime = Color.white;
            internal bool sizeEnabled;
            internal MinMaxCurve sizeOverLifetime = 1f;
        }

        /// <summary>A constant, a random range or a curve.</summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
                curve = null!;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null!;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public float constant
            {
                get { return constantMax; }
                set { constantMin = constantMax = value; }
            }

            public float curveMultiplier { get; set; }

            public AnimationCurve curve { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour, a random pair or a gradient.</summary>
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                colorMin = colorMax = color;
                gradient = null!;
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null!;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = colorMax = Color.white;
                this.gradient = gradient;
            }

            public Color colorMin { get; set; }

            public Color colorMax { get; set; }

            public Color color
            {
                get { return colorMax; }
                set { colorMin = colorMax = value; }
            }

            public Gradient gradient { get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>Main settings.</summary>
        public struct MainModule
        {
            private readonly Settings s;

            internal MainModule(Settings s)
            {
                this.s = s;
            }

            public bool loop { get => s.loop; set => s.loop = value; }

            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }

            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }

            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }

            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }

            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }

            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }

            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }

            public float startSizeMultiplier { get => s.startSizeMultiplier; set => s.startSizeMultiplier = value; }

            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }

            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
        }

        /// <summary>Emission settings.</summary>
        public struct EmissionModule
        {
            private readonly Settings s;

            internal EmissionModule(Settings s)
            {
                this.s = s;
            }

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }

            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        /// <summary>Emitter shape settings.</summary>
        public struct ShapeModule
        {
            private readonly Settings s;

            internal ShapeModule(Settings s)
            {
                this.s = s;
            }

            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }

            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }

            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }

            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        /// <summary>Noise settings.</summary>
        public struct NoiseModule
        {
            private readonly Settings s;

            internal NoiseModule(Settings s)
            {
                this.s = s;
            }

            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }

            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }

            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
        }

        /// <summary>Colour-over-lifetime settings.</summary>
        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;

            internal ColorOverLifetimeModule(Settings s)
            {
                this.s = s;
            }

            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }

            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        /// <summary>Size-over-lifetime settings.</summary>
        public struct SizeOverLifetimeModule
        {
            private readonly Settings s;

            internal SizeOverLifetimeModule(Settings s)
            {
                this.s = s;
            }

            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }

            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }
    }

    /// <summary>Whether physics queries see trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    /// <summary>Physics queries. Nothing collides, so every query answers "no hit".</summary>
    public class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => false;

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;

        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => false;

        public static void SyncTransforms()
        {
        }
    }

    /// <summary>Base of colliders; holds its switch and reports its bounds.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// Gives a zero-size box at the transform's position, so a MeshCollider reports that too
        /// and ignores its mesh, where Unity reports the world-space bounds of the collider's
        /// actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    /// <summary>A box collider; its bounds follow centre, size and the transform (axis-aligned, rotation ignored).</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>
        /// The result takes the collider's position and scale from the transform but not its
        /// rotation, so for a rotated box this result is narrower than Unity's bounds, which
        /// enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    /// <summary>A mesh collider.</summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }

        public Mesh sharedMesh { get; set; }
    }

    /// <summary>A physics body; holds its velocity (nothing moves it).</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Ambient light sources.</summary>
    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4,
    }

    /// <summary>Light probe use of a renderer.</summary>
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    /// <summary>Reflection probe use of a renderer.</summary>
    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
    }

    /// <summary>Standard render queue values.</summary>
    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        Transparent = 3000,
        Overlay = 4000,
    }

    /// <summary>Shadow casting of a renderer.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }
}

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>A setting that takes effect only when overridden.</summary>
    public abstract class ParameterOverride
    {
        public bool overrideState;
    }

    /// <summary>A typed setting.</summary>
    public abstract class ParameterOverride<T> : ParameterOverride
    {
        public T value = default!;
    }

    /// <summary>A float setting.</summary>
    public class FloatParameter : ParameterOverride<float>
    {
    }

    /// <summary>A colour setting.</summary>
    public class ColorParameter : ParameterOverride<Color>
    {
    }

    /// <summary>Base of an effect's settings.</summary>
    public abstract class PostProcessEffectSettings : ScriptableObject
    {
    }

    /// <summary>A set of effect settings.</summary>
    public sealed class PostProcessProfile : ScriptableObject
    {
        internal readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    /// <summary>Applies a profile in a region or globally; holds its settings.</summary>
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public PostProcessProfile sharedProfile = null!;
        public float weight = 1f;
    }

    /// <summary>Height and distance fog settings.</summary>
    public sealed class RampFog : PostProcessEffectSettings
    {
        public ColorParameter fogColorStart = new ColorParameter();
        public ColorParameter fogColorMid = new ColorParameter();
        public ColorParameter fogColorEnd = new ColorParameter();
        public FloatParameter fogHeightStart = new FloatParameter();
        public FloatParameter fogHeightEnd = new FloatParameter();
        public FloatParameter fogHeightIntensity = new FloatParameter();
        public FloatParameter fogIntensity = new FloatParameter();
        public FloatParameter fogOne = new FloatParameter();
        public FloatParameter fogPower = new FloatParameter();
        public FloatParameter fogZero = new FloatParameter();
        public FloatParameter skyboxStrength = new FloatParameter();
    }
}
