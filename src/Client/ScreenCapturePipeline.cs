using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Grabs the finished frame and hands it over scaled to the size asked for, as tightly packed
    /// RGB24 rows from the bottom row up (the order Texture2D.LoadRawTextureData takes), always on
    /// the main thread. Creating one touches no GPU resource, so a dedicated server can make it.
    /// </summary>
    internal sealed class ScreenCapturePipeline : IDisposable
    {
        /// <summary>
        /// Rgb24 scales on the CPU. The other two scale on the GPU with a blit into a render
        /// texture and read it back asynchronously: NativeRgba32 in the texture's own RGBA layout
        /// (alpha dropped on the CPU), Rgb24ViaBlit converted to RGB24 by the readback.
        /// </summary>
        internal enum ReadbackStyle
        {
            Rgb24,
            NativeRgba32,
            Rgb24ViaBlit
        }

        private RenderTexture _target;
        /// <summary>The RGBA readback's bytes, reused between captures of one size.</summary>
        private byte[] _scratch;
        private bool _disposed;

        internal bool HasLiveTextures
        {
            get { return _target != null && _target.IsCreated(); }
        }

        /// <summary>Creates the render texture for a full-screen capture ahead of the first one.</summary>
        internal void WarmUp()
        {
            EnsureTarget(Screen.width, Screen.height);
        }

        internal string DescribeTextures()
        {
            return "captureTexture=" + (_target == null ? "none" : _target.width.ToString() + "x" + _target.height.ToString()
                + (_target.IsCreated() ? " live" : " not created")) + ", scratch=" + (_scratch == null ? 0 : _scratch.Length).ToString() + " bytes";
        }

        /// <summary>
        /// Call after WaitForEndOfFrame. Exactly one of the callbacks runs, now or when the GPU
        /// readback arrives.
        /// </summary>
        internal void CaptureAsync(int width, int height, Action<byte[], int, int> onCaptured, Action onFailed, ReadbackStyle style)
        {
            Texture2D screen = null;
            byte[] rgb24 = null;
            try
            {
                if (_disposed || width <= 0 || height <= 0)
                {
                    onFailed();
                    return;
                }
                screen = ScreenCapture.CaptureScreenshotAsTexture();
                if (screen == null)
                {
                    onFailed();
                    return;
                }
                if (style == ReadbackStyle.Rgb24)
                {
                    rgb24 = ScaleToRgb24(screen.GetPixels32(), screen.width, screen.height, width, height);
                }
                else
                {
                    EnsureTarget(width, height);
                    Graphics.Blit(screen, _target);
                    bool rgba = style == ReadbackStyle.NativeRgba32;
                    AsyncGPUReadback.Request(_target, 0, rgba ? TextureFormat.RGBA32 : TextureFormat.RGB24,
                        request => OnReadback(request, width, height, rgba, onCaptured, onFailed));
                    return;
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("[Capture] " + style.ToString() + " capture failed: " + ex.Message);
                onFailed();
                return;
            }
            finally
            {
                if (screen != null)
                {
                    Object.Destroy(screen);
                }
            }
            onCaptured(rgb24, width, height);
        }

        private void OnReadback(AsyncGPUReadbackRequest request, int width, int height, bool rgba,
            Action<byte[], int, int> onCaptured, Action onFailed)
        {
            byte[] rgb24 = null;
            try
            {
                if (!_disposed && !request.hasError)
                {
                    NativeArray<byte> data = request.GetData<byte>();
                    int pixels = width * height;
                    if (rgba && data.Length == pixels * 4)
                    {
                        if (_scratch == null || _scratch.Length != data.Length)
                        {
                            _scratch = new byte[data.Length];
                        }
                        data.CopyTo(_scratch);
                        rgb24 = new byte[pixels * 3];
                        for (int p = 0, q = 0; q < rgb24.Length; p += 4)
                        {
                            rgb24[q++] = _scratch[p];
                            rgb24[q++] = _scratch[p + 1];
                            rgb24[q++] = _scratch[p + 2];
                        }
                    }
                    else if (!rgba && data.Length == pixels * 3)
                    {
                        rgb24 = new byte[data.Length];
                        data.CopyTo(rgb24);
                    }
                }
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("[Capture] GPU readback failed: " + ex.Message);
                rgb24 = null;
            }
            if (rgb24 != null)
            {
                onCaptured(rgb24, width, height);
            }
            else
            {
                onFailed();
            }
        }

        private void EnsureTarget(int width, int height)
        {
            if (_target != null && _target.width == width && _target.height == height && _target.IsCreated())
            {
                return;
            }
            ReleaseResources();
            _target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _target.Create();
        }

        /// <summary>
        /// Box-filters the screen down (or picks the nearest pixel up) to width x height, keeping
        /// the bottom-up row order of GetPixels32.
        /// </summary>
        private static byte[] ScaleToRgb24(Color32[] source, int sourceWidth, int sourceHeight, int width, int height)
        {
            byte[] rgb24 = new byte[width * height * 3];
            int o = 0;
            for (int y = 0; y < height; y++)
            {
                int y0 = (int)((long)y * sourceHeight / height);
                int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * sourceHeight / height));
                for (int x = 0; x < width; x++)
                {
                    int x0 = (int)((long)x * sourceWidth / width);
                    int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * sourceWidth / width));
                    int r = 0, g = 0, b = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        for (int sx = x0, i = sy * sourceWidth + x0; sx < x1; sx++, i++)
                        {
                            r += source[i].r;
                            g += source[i].g;
                            b += source[i].b;
                        }
                    }
                    int n = (y1 - y0) * (x1 - x0);
                    rgb24[o++] = (byte)(r / n);
                    rgb24[o++] = (byte)(g / n);
                    rgb24[o++] = (byte)(b / n);
                }
            }
            return rgb24;
        }

        internal void ReleaseScratchBuffers()
        {
            _scratch = null;
        }

        internal void ReleaseResources()
        {
            if (_target == null)
            {
                return;
            }
            _target.Release();
            Object.Destroy(_target);
            _target = null;
        }

        public void Dispose()
        {
            _disposed = true;
            ReleaseResources();
            ReleaseScratchBuffers();
        }
    }
}
