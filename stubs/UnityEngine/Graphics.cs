// Stand-in for Unity's textures, shaders, materials, renderers and drawing calls. Unity cannot run
// here: nothing is rasterized, but Graphics keeps what last reached the screen so the host can see
// what was drawn, from which texture, where and how.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Nothing is allocated on a GPU; Create only marks the texture as created, and Release
        /// clears the mark.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() { created = false; }
        public bool IsCreated() => created;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // The textureFormat and mipChain arguments are ignored here, unlike Unity.
            pixels = new Color32[width * height];
        }

        public Color32[] pixels { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header (IHDR) and resizes the texture to it; bytes that are
        // not a PNG leave the texture as it was.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity also decodes JPG data and the pixels themselves; here JPG data gives false,
            // and a PNG only sets the size and leaves the pixels blank.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            tex.SetPixels32(new Color32[tex.width * tex.height]);
            return true;
        }

        private static int BigEndian(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // The host creates the shaders the game ships.
        public Shader(string name) { this.name = name; }

        public bool isSupported { get; set; } = true;

        /// <summary>
        /// Finds only shaders the host has constructed, while Unity looks up shaders loaded or
        /// included in the build; for an unknown name both give null.
        /// </summary>
        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;
        public void SetTexture(int nameID, Texture value) { values[nameID] = value; }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public Color GetColor(string name) => values.TryGetValue(Shader.PropertyToID(name), out object v) ? (Color)v : default;
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds bounds { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }

        // A null block clears the renderer's overrides.
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            if (properties != null) foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
    }

    public class ParticleSystem : Component
    {
        public int particleCount { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here; in Unity the answer depends on the graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class GL
    {
        private static readonly Stack<bool> saved = new Stack<bool>();

        // True while the pixel matrix puts y = 0 at the top, which draws textures upside down.
        internal static bool flipped;

        public static void PushMatrix() { saved.Push(flipped); }
        public static void PopMatrix() { flipped = saved.Count > 0 && saved.Pop(); }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { flipped = bottom > top; }
    }

    public static class Graphics
    {
        // What last reached the screen this frame: null source when nothing did.
        public static Texture screenSource { get; private set; }
        public static Rect screenRect { get; private set; }
        public static Material screenMaterial { get; private set; }
        public static bool screenFlipped { get; private set; }
        public static string screenCall { get; private set; }

        // Only a null destination is the screen; the copy fills it.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A RenderTexture destination is left untouched here, while Unity draws the source
            // into it.
            if (dest == null) Record("Blit", source, new Rect(0f, 0f, Screen.width, Screen.height), null, false);
        }

        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
            Record("DrawTexture", texture, screenRect, mat, GL.flipped);
        }

        internal static void BeginFrame() { Record(null, null, default, null, false); }

        private static void Record(string call, Texture source, Rect rect, Material mat, bool flipped)
        {
            screenCall = call;
            screenSource = source;
            screenRect = rect;
            screenMaterial = mat;
            screenFlipped = flipped;
        }
    }
}
