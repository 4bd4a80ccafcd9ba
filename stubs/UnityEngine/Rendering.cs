// Stand-in for UnityEngine (CoreModule, ParticleSystemModule, ImageConversionModule): rendering data that holds its values and pixels, and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Renderer : Component
    {
        bool instanced;
        public Bounds localBounds;
        public Material[] sharedMaterials = new Material[0];
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale));

        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    instanced = true;
                    sharedMaterials = sharedMaterials.Select(m => m ? new Material(m) : m).ToArray();
                }
                return sharedMaterials;
            }
        }

        internal override void Cloned()
        {
            instanced = false;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        bool loop;
        float duration = 5f, lifetime = 5f, rateMultiplier = 1f;
        Color color = new Color(1f, 1f, 1f);
        ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule { system = this };
        public EmissionModule emission => new EmissionModule { system = this };

        /// <summary>
        /// Ignores withChildren, unlike Unity, which also plays or stops child particle systems
        /// when it is true.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying &= stopBehavior == ParticleSystemStopBehavior.StopEmitting;

        public struct MainModule
        {
            internal ParticleSystem system;
            public bool loop { get => system.loop; set => system.loop = value; }
            public float duration { get => system.duration; set => system.duration = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scaling; set => system.scaling = value; }
            public MinMaxCurve startLifetime { get => new MinMaxCurve(system.lifetime); set => system.lifetime = value.constantMax; }
            public MinMaxGradient startColor { get => new MinMaxGradient(system.color); set => system.color = value.color; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;
            public float rateOverTimeMultiplier { get => system.rateMultiplier; set => system.rateMultiplier = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMax;
            public MinMaxCurve(float constant) { constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        readonly (string name, Rendering.ShaderPropertyType type)[] properties;

        public Shader(string name, params (string, Rendering.ShaderPropertyType)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
        public int GetPropertyCount() => properties.Length;
        public Rendering.ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public int GetPropertyNameId(int index) => PropertyToID(properties[index].name);
        internal bool Has(string name) => properties.Any(p => p.name == name);
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors;
        readonly Dictionary<string, Texture> textures;
        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = new Dictionary<int, Color>();
            textures = new Dictionary<string, Texture>();
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            shader = source.shader;
            colors = new Dictionary<int, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public bool HasProperty(string name) => shader.Has(name);
        /// <summary>
        /// An unset colour gives default, all zeros, while Unity returns the shader's default value
        /// for the property.
        /// </summary>
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
        public void SetColor(int id, Color value) => colors[id] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
    }

    public class Texture : Object
    {
        internal Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>
        /// Does nothing, since pixels live only in memory, whereas Unity uploads the changed pixels
        /// to the GPU here.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture();
            rt.Resize(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture rt) => Object.Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>
        /// Picks the nearest source pixel and ignores filterMode, unlike Unity, which filters
        /// according to the source texture's filterMode.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Only compares the first eight bytes with Signature and sizes the texture from the
        /// big-endian width and height at offsets 16 and 20; the pixels stay at their default
        /// value, whereas Unity decodes the image data into them.
        /// </summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature))
            {
                return false;
            }
            int Int(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Resize(Int(16), Int(20));
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
