// Stand-in for UnityEngine's Texture, Texture2D and RenderTexture (the engine is not available here): pixels live
// in a real CPU buffer (get/set, raw data, PNG through ImageConversion); a render texture keeps a pixel buffer that
// clears and ReadPixels really touch, but nothing is ever drawn into it.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20
    }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        TextureWrapMode m_WrapU, m_WrapV;
        static long s_NextNativePtr = 0x1000;
        IntPtr m_NativePtr;

        public int width => m_Width;

        public int height => m_Height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        public bool ignoreMipmapLimit { get; set; }

        public float mipMapBias { get; set; }

        public TextureWrapMode wrapMode
        {
            get => m_WrapU;
            set { m_WrapU = value; m_WrapV = value; }
        }

        public TextureWrapMode wrapModeU
        {
            get => m_WrapU;
            set => m_WrapU = value;
        }

        public TextureWrapMode wrapModeV
        {
            get => m_WrapV;
            set => m_WrapV = value;
        }

        /// <summary>A handle that stands for the graphics-side object; no graphics device exists here.</summary>
        public IntPtr GetNativeTexturePtr()
        {
            // Hands out a made-up handle from a shared counter, distinct per texture unless
            // SetNativePtr replaces it. Unity returns the graphics API's own pointer for the
            // texture.
            if (m_NativePtr == IntPtr.Zero) m_NativePtr = new IntPtr(System.Threading.Interlocked.Add(ref s_NextNativePtr, 0x100));
            return m_NativePtr;
        }

        internal void SetNativePtr(IntPtr ptr) => m_NativePtr = ptr;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_Pixels;
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            format = textureFormat;
            // A new texture's content is undefined in the engine; here it starts as opaque white.
            m_Pixels = new Color[m_Width * m_Height];
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Color.white;
        }

        public TextureFormat format { get; private set; }

        public bool isReadable => true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_White)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                }
                return s_White;
            }
        }

        public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipChain, bool linear, IntPtr nativeTex)
        {
            var t = new Texture2D(width, height, format, mipChain, linear);
            t.SetNativePtr(nativeTex);
            return t;
        }

        internal void ReplacePixels(int width, int height, Color[] pixels, TextureFormat fmt)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = pixels;
            format = fmt;
        }

        internal Color[] RawPixels => m_Pixels;

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = Quantize(color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture size.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Quantize(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            var result = new Color32[m_Pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels[i];
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_Pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture size.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        /// <summary>8-bit formats keep 8 bits per channel, as the engine would after the upload.</summary>
        Color Quantize(Color c)
        {
            if (format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat) return c;
            return (Color)(Color32)c;
        }

        public void Apply() { }

        public void Apply(bool updateMipmaps) { }

        /// <summary>
        /// All three Apply overloads do nothing, because pixels are already in the buffer and no
        /// mipmaps exist. isReadable stays true even with makeNoLongerReadable, whereas Unity
        /// uploads here and, with that flag, frees the CPU copy so the texture stops being
        /// readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from RenderTexture.active (the stand-in keeps a pixel buffer there) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture, every pixel copied is black, and recalculateMipMaps
            // is ignored either way. Unity reads from the screen when no render texture is active.
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= m_Width || ty >= m_Height) continue;
                    Color c = rt != null ? rt.ReadPixel(sx + x, sy + y) : Color.black;
                    m_Pixels[ty * m_Width + tx] = Quantize(c);
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>Raw pixel bytes in this texture's format, rows bottom-up as the engine keeps them.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int n = m_Width * m_Height;
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    if (data.Length < n * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided");
                    for (int i = 0; i < n; i++)
                    {
                        int o = i * 4;
                        m_Pixels[i] = format == TextureFormat.RGBA32 ? (Color)new Color32(data[o], data[o + 1], data[o + 2], data[o + 3])
                            : format == TextureFormat.BGRA32 ? (Color)new Color32(data[o + 2], data[o + 1], data[o], data[o + 3])
                            : (Color)new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                    }
                    break;
                case TextureFormat.RGB24:
                    if (data.Length < n * 3) throw new ArgumentException("LoadRawTextureData: not enough data provided");
                    for (int i = 0; i < n; i++) m_Pixels[i] = new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255);
                    break;
                case TextureFormat.RGBAHalf:
                    if (data.Length < n * 8) throw new ArgumentException("LoadRawTextureData: not enough data provided");
                    for (int i = 0; i < n; i++)
                    {
                        int o = i * 8;
                        m_Pixels[i] = new Color(
                            (float)BitConverter.ToHalf(data, o), (float)BitConverter.ToHalf(data, o + 2),
                            (float)BitConverter.ToHalf(data, o + 4), (float)BitConverter.ToHalf(data, o + 6));
                    }
                    break;
                // Alpha8, RGBAFloat and any other format throw here, though Unity loads raw data
                // for them.
                default:
                    throw new NotSupportedException("LoadRawTextureData: format " + format + " is not held by the stand-in.");
            }
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_Pixels = (Color[])m_Pixels.Clone();
            copy.SetNativePtr(IntPtr.Zero);
            return copy;
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_Pool = new List<RenderTexture>();
        Color[] m_Pixels;
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB;
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; }

        public bool sRGB { get; }

        public int antiAliasing { get; set; } = 1;

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// Only allocates the CPU buffer, at least one pixel even for a zero size, and reports
        /// success every time. Unity's Create can return false when the texture cannot be made.
        /// </summary>
        public bool Create()
        {
            if (!m_Created)
            {
                m_Pixels = new Color[Math.Max(1, m_Width) * Math.Max(1, m_Height)];
                m_Created = true;
            }
            return true;
        }

        public bool IsCreated() => m_Created;

        public void Release()
        {
            m_Pixels = null;
            m_Created = false;
        }

        /// <summary>
        /// The pool matches only size, depth buffer, format and sRGB, and pooled textures are kept
        /// until reused, never freed. Unity also matches settings such as antialiasing and frees
        /// temporaries left unused for a few frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (s_Pool)
            {
                for (int i = 0; i < s_Pool.Count; i++)
                {
                    RenderTexture rt = s_Pool[i];
                    if (rt && rt.m_Width == width && rt.m_Height == height && rt.depth == depthBuffer && rt.format == format
                        && rt.sRGB == (readWrite == RenderTextureReadWrite.sRGB))
                    {
                        s_Pool.RemoveAt(i);
                        return rt;
                    }
                }
            }
            var created = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            created.Create();
            return created;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            lock (s_Pool) s_Pool.Add(temp);
        }

        internal void Clear(Color color)
        {
            Create();
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = color;
        }

        internal Color ReadPixel(int x, int y)
        {
            Create();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return Color.black;
            return m_Pixels[y * m_Width + x];
        }

        internal override Object CloneObject()
        {
            var copy = (RenderTexture)base.CloneObject();
            copy.m_Pixels = m_Pixels != null ? (Color[])m_Pixels.Clone() : null;
            return copy;
        }
    }
}
