// Stand-in for UnityEngine's textures and screen capture (CoreModule, ImageConversionModule,
// ScreenCaptureModule): Texture, Texture2D, RenderTexture, Graphics.Blit, ScreenCapture,
// ImageConversion (PNG/JPEG through SkiaSharp), AsyncGPUReadback and NativeArray.
// Pixels are kept as Color32 with row 0 at the bottom, as Unity keeps them.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SkiaSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14 }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        internal Color32[] m_pixels = Array.Empty<Color32>();
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Allocate(int w, int h)
        {
            if (w <= 0 || h <= 0) throw new UnityException("Texture has out of range width / height");
            m_width = w; m_height = h; m_pixels = new Color32[w * h];
        }

        /// <summary>Nearest-pixel scale of a bottom-up pixel block into this texture.</summary>
        internal void CopyScaled(Color32[] src, int sw, int sh)
        {
            for (int y = 0; y < m_height; y++)
            {
                int sy = (int)((y + 0.5f) * sh / m_height), row = sy * sw;
                for (int x = 0; x < m_width; x++) m_pixels[y * m_width + x] = src[row + (int)((x + 0.5f) * sw / m_width)];
            }
        }

        internal static int BytesPerPixel(TextureFormat f) => f == TextureFormat.RGB24 ? 3 : f == TextureFormat.Alpha8 ? 1 : 4;

        internal static byte[] ToBytes(Color32[] px, TextureFormat f)
        {
            int bpp = BytesPerPixel(f);
            var data = new byte[px.Length * bpp];
            for (int i = 0, o = 0; i < px.Length; i++, o += bpp)
            {
                Color32 c = px[i];
                switch (f)
                {
                    case TextureFormat.RGB24: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
                    case TextureFormat.Alpha8: data[o] = c.a; break;
                    case TextureFormat.ARGB32: data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: data[o] = c.b; data[o + 1] = c.g; data[o + 2] = c.r; data[o + 3] = c.a; break;
                    default: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; break;
                }
            }
            return data;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored, so only the full-size level exists, and GetRawTextureData returns
        /// that level alone, unlike Unity, which includes every mip level when a mip chain is
        /// requested.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new UnityException("Texture2D.SetPixels32: size of data to be filled was larger than the size of the texture.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel(format);
            if (data == null || data.Length < m_pixels.Length * bpp)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, o = 0; i < m_pixels.Length; i++, o += bpp)
            {
                switch (format)
                {
                    case TextureFormat.RGB24: m_pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
                    case TextureFormat.Alpha8: m_pixels[i] = new Color32(255, 255, 255, data[o]); break;
                    case TextureFormat.ARGB32: m_pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
                    case TextureFormat.BGRA32: m_pixels[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
                    default: m_pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
                }
            }
        }

        public byte[] GetRawTextureData() => ToBytes(m_pixels, format);

        /// <summary>
        /// Apply does nothing in this stub: the pixel array is the only copy, so writes made
        /// through SetPixels32 or LoadRawTextureData are visible at once, where Unity needs Apply
        /// to upload them to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        internal void Reinitialize(int width, int height, TextureFormat textureFormat)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        /// <summary>Copies a block of the active render texture (or the screen) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Color32[] src = rt != null ? rt.m_pixels : EngineHost.ScreenPixels;
            int sw = rt != null ? rt.width : Screen.width, sh = rt != null ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, sy = y0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    m_pixels[dy * width + dx] = src[sy * sw + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        private bool m_created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
            this.format = format;
        }

        public RenderTextureFormat format { get; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Create and Release only set a flag in this stub: the pixels stay allocated and keep
        /// their content after Release, where Unity frees the GPU memory.
        /// </summary>
        public bool Create() { m_created = true; return true; }
        public void Release() => m_created = false;
        public bool IsCreated() => m_created;

        /// <summary>
        /// Every call makes a new texture, unlike Unity, which pools temporary textures and may
        /// return one freed by an earlier ReleaseTemporary.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }
    }

    public static class Graphics
    {
        /// <summary>Scales source into dest; a null source is the screen.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest does nothing here, where Unity draws to the screen. Scaling is always
            // nearest-pixel, whatever the source's filterMode.
            if (dest == null) return;
            if (source == null) dest.CopyScaled(EngineHost.ScreenPixels, Screen.width, Screen.height);
            else dest.CopyScaled(source.m_pixels, source.width, source.height);
        }
    }

    public static class ScreenCapture
    {
        /// <summary>The last rendered frame, at screen size (black in batch mode, where nothing renders).</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Copy(EngineHost.ScreenPixels, tex.m_pixels, tex.m_pixels.Length);
            return tex;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) => Graphics.Blit(null, renderTexture);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, SKEncodedImageFormat.Png, 100);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, SKEncodedImageFormat.Jpeg, Mathf.Clamp(quality, 1, 100));

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        private static byte[] Encode(Texture2D tex, SKEncodedImageFormat kind, int quality)
        {
            int w = tex.width, h = tex.height;
            bool opaque = tex.format == TextureFormat.RGB24 || kind == SKEncodedImageFormat.Jpeg;
            var info = new SKImageInfo(w, h, SKColorType.Rgba8888, opaque ? SKAlphaType.Opaque : SKAlphaType.Unpremul);
            using (var bmp = new SKBitmap(info))
            {
                // Images are stored top row first; textures bottom row first.
                var buf = new byte[w * h * 4];
                for (int y = 0; y < h; y++)
                {
                    int src = (h - 1 - y) * w, dst = y * w * 4;
                    for (int x = 0; x < w; x++, dst += 4)
                    {
                        Color32 c = tex.m_pixels[src + x];
                        buf[dst] = c.r; buf[dst + 1] = c.g; buf[dst + 2] = c.b; buf[dst + 3] = opaque ? (byte)255 : c.a;
                    }
                }
                IntPtr p = bmp.GetPixels();
                for (int y = 0; y < h; y++) Marshal.Copy(buf, y * w * 4, p + y * bmp.RowBytes, w * 4);
                using (SKData data = bmp.Encode(kind, quality)) return data.ToArray();
            }
        }

        /// <summary>Decodes PNG or JPEG into tex, resizing it; false when the data is no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored in this stub, so the texture always stays readable, where
            // Unity drops the CPU copy of the pixels when it is true.
            if (tex == null || data == null || data.Length == 0) return false;
            using (var skData = SKData.CreateCopy(data))
            using (SKCodec codec = SKCodec.Create(skData))
            {
                if (codec == null) return false;
                var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                using (SKBitmap bmp = SKBitmap.Decode(codec, info))
                {
                    if (bmp == null) return false;
                    int w = bmp.Width, h = bmp.Height, stride = bmp.RowBytes;
                    tex.Reinitialize(w, h, codec.Info.AlphaType == SKAlphaType.Opaque ? TextureFormat.RGB24 : TextureFormat.RGBA32);
                    var buf = new byte[stride * h];
                    Marshal.Copy(bmp.GetPixels(), buf, 0, buf.Length);
                    for (int y = 0; y < h; y++)
                    {
                        int dst = (h - 1 - y) * w, src = y * stride;
                        for (int x = 0; x < w; x++, src += 4) tex.m_pixels[dst + x] = new Color32(buf[src], buf[src + 1], buf[src + 2], buf[src + 3]);
                    }
                    return true;
                }
            }
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A read of a texture's pixels as they were when requested; it completes at the start of the next frame.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            internal byte[] data;
            internal int width, height;
            internal bool done, error;
            internal int frame;
            internal Action<AsyncGPUReadbackRequest> callback;
        }

        internal State m_state;
        public bool done => m_state == null || m_state.done;
        public bool hasError => m_state == null || m_state.error;
        public int width => m_state?.width ?? 0;
        public int height => m_state?.height ?? 0;

        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_state == null || !m_state.done || m_state.error)
                throw new InvalidOperationException("Cannot access the data as it is not available");
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_state.data).ToArray());
        }
    }

    public static class AsyncGPUReadback
    {
        internal static readonly List<AsyncGPUReadbackRequest> s_pending = new List<AsyncGPUReadbackRequest>();

        /// <summary>
        /// mipIndex is ignored in this stub: the whole full-size level is always read.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            var state = new AsyncGPUReadbackRequest.State { callback = callback, frame = Time.frameCount };
            // Without a GPU (batch mode) or a texture the request fails, as it does in the engine.
            if (src == null || src.m_destroyed || EngineHost.BatchMode) state.error = true;
            else
            {
                state.width = src.width; state.height = src.height;
                state.data = Texture.ToBytes(src.m_pixels, dstFormat);
            }
            var req = new AsyncGPUReadbackRequest { m_state = state };
            s_pending.Add(req);
            return req;
        }

        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) =>
            Request(src, mipIndex, src is Texture2D t ? t.format : TextureFormat.RGBA32, callback);

        /// <summary>Completes the requests made before this frame and runs their callbacks (main thread).</summary>
        internal static void Complete()
        {
            var ready = s_pending.FindAll(r => r.m_state.frame < Time.frameCount);
            s_pending.RemoveAll(r => r.m_state.frame < Time.frameCount);
            foreach (AsyncGPUReadbackRequest r in ready)
            {
                r.m_state.done = true;
                try { r.m_state.callback?.Invoke(r); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}

namespace Unity.Collections
{
    /// <summary>Stand-in for Unity.Collections.NativeArray: a managed array.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_array;
        public NativeArray(T[] array) { m_array = array; }
        public int Length => m_array?.Length ?? 0;
        public bool IsCreated => m_array != null;
        public T this[int index] { get => m_array[index]; set => m_array[index] = value; }
        public T[] ToArray() => (T[])m_array.Clone();
        /// <summary>
        /// Array.Copy only throws when the destination is shorter, so a longer destination is
        /// accepted here, unlike Unity's NativeArray, which needs equal lengths.
        /// </summary>
        public void CopyTo(T[] array) => Array.Copy(m_array, array, m_array.Length);
        public void Dispose() => m_array = null;
    }
}
