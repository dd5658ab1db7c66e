// Stand-in for the Unity engine's assets: textures kept as plain pixel arrays in memory, sprites,
// fonts, audio clips and sources, and JsonUtility (handed on to Newtonsoft.Json). There is no
// GPU and no sound device: pixels and samples are only kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal Color32[] Pixels = new Color32[0];
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        internal void Reinitialize(int w, int h) { width = w; height = h; Pixels = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != Pixels.Length) throw new ArgumentException("SetPixels32 : " + colors.Length + " pixels pour " + Pixels.Length);
            Pixels = (Color32[])colors.Clone();
        }
        /// <summary>Uploads to the GPU in Unity; the stand-in has none, its pixels are already in place.</summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Copies the block of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null) throw new InvalidOperationException("ReadPixels sans RenderTexture active");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        Pixels[dy * width + dx] = rt.Pixels[sy * rt.width + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = new RenderTexture();
            rt.Reinitialize(width, height);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>Draws the source over the whole target, reading the source at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x, v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    int sx = Mathf.Clamp((int)(u * source.width), 0, source.width - 1), sy = Mathf.Clamp((int)(v * source.height), 0, source.height - 1);
                    if (source.Pixels.Length > 0) dest.Pixels[y * dest.width + x] = source.Pixels[sy * source.width + sx];
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's width and height (its IHDR chunk) and sizes the texture; the
        /// pixels stay blank. False for anything that is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig)) return false;
            Func<int, int> be = i => data[i] << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            tex.Reinitialize(be(16), be(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Font : Object { }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get { return _data.Length; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _data = new float[lengthSamples * channels] };
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>No sound device: a one-shot is only kept as the last clip played.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float pitch { get; set; } = 1f;
        /// <summary>Stand-in: the clip of the last PlayOneShot.</summary>
        public AudioClip lastPlayed { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { lastPlayed = clip; }
    }

    /// <summary>As Unity's: the public fields of the object, [NonSerialized] ones left out.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new PublicFields() };

        public static string ToJson(object obj, bool prettyPrint) { return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings); }
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, Settings); }

        class PublicFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return objectType.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !f.IsNotSerialized).Cast<MemberInfo>().ToList();
            }
        }
    }
}
