/*
 * Stand-in for the Unity engine's rendering surface (UnityEngine, UnityEngine.Rendering): textures
 * that keep real pixels (rows from the bottom, as Unity lists them), render targets, Blit with
 * scale and offset, sprites, PNG decoding through StbImageSharp, materials with colour and texture
 * properties, renderers, lights, particle colours, canvases, and the graphics device type that the
 * host sets (Null on a dedicated server).
 */
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, Vulkan = 21 }
}

namespace UnityEngine
{
    public static class SystemInfo
    {
        /// <summary>Set by the host before the plug-in loads; Null on a headless process.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public enum ColorSpace { Gamma, Linear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpritePackingRotation { None, Any = 15 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        internal Color32[] Pixels = Array.Empty<Color32>();

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mipChain are ignored: every texture here holds a single RGBA level of Color32
        /// pixels, where Unity would allocate the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels32(Color32[] colors) => Pixels = (Color32[])colors.Clone();

        /// <summary>
        /// Does nothing here because the pixels live only in the managed array; in Unity, Apply
        /// uploads pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = active.Pixels[((int)source.y + y) * active.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Ignores the depth, format and read-write arguments and always allocates a fresh texture,
        /// where Unity hands out pooled targets that match the request.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture();
            texture.Resize(width, height);
            return texture;
        }

        /// <summary>
        /// Destroys the texture outright; Unity instead returns it to the temporary pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's UV window (offset, scaled) onto the whole target, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Ignores the source's filterMode and wrapMode and leaves RenderTexture.active
            // unchanged, whereas Unity's Blit samples through the texture's filter and makes dest
            // the active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = Math.Min(source.width - 1, (int)((offset.x + (x + 0.5f) / dest.width * scale.x) * source.width));
                    int sy = Math.Min(source.height - 1, (int)((offset.y + (y + 0.5f) / dest.height * scale.y) * source.height));
                    dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable; Unity frees the CPU copy when
        /// it is true.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            texture.Resize(image.Width, image.Height);
            texture.SetPixels32(pixels);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>
        /// Fixed at zero here, and packingRotation below is fixed at None, where Unity reports the
        /// values that sprite packing produced.
        /// </summary>
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public SpritePackingRotation packingRotation => SpritePackingRotation.None;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, textureRect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();
        public static int PropertyToID(string name) =>
            Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new();
        private readonly Dictionary<int, Texture> _textures = new();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public bool HasColor(int property) => _colors.ContainsKey(property);
        public bool HasTexture(int property) => _textures.ContainsKey(property);
        public Color GetColor(int property) => _colors[property];
        public Texture GetTexture(int property) => _textures.TryGetValue(property, out Texture texture) ? texture : null;
        public void SetColor(int property, Color color) => _colors[property] = color;
        public void SetTexture(int property, Texture texture) => _textures[property] = texture;
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] _colors = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] _alphas = Array.Empty<GradientAlphaKey>();
        public GradientMode mode { get; set; }
        public ColorSpace colorSpace { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])_colors.Clone(); set => _colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_alphas.Clone(); set => _alphas = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new(Color.white);
        private bool _lifetimeEnabled;
        private MinMaxGradient _lifetimeColor = new(Color.white);

        public MainModule main => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;
            internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;
            public bool enabled { get => _system._lifetimeEnabled; set => _system._lifetimeEnabled = value; }
            public MinMaxGradient color { get => _system._lifetimeColor; set => _system._lifetimeColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node is not null; node = node.parent)
                    if (node.TryGetComponent(out Canvas canvas)) root = canvas;
                return root;
            }
        }
    }
}
