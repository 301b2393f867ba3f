using System.Globalization;
using UnityEngine;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Measures how bright a captured frame is, so a readback that came back black (a common
    /// failure of a capture path on some graphics drivers) can be told from a real picture.
    /// </summary>
    internal static class FrameMeasure
    {
        /// <summary>
        /// A frame whose brightest pixel stays below this luma (0-255) counts as black. Even a
        /// night scene has the HUD or a fire brighter than that.
        /// </summary>
        private const int BlackMaxLuma = 16;

        internal readonly struct FrameStats
        {
            internal readonly int Pixels;
            internal readonly double MeanLuma;
            internal readonly int MaxLuma;

            internal FrameStats(int pixels, double meanLuma, int maxLuma)
            {
                Pixels = pixels;
                MeanLuma = meanLuma;
                MaxLuma = maxLuma;
            }

            /// <summary>No pixels at all also counts as black.</summary>
            internal bool IsBlack
            {
                get { return Pixels == 0 || MaxLuma < BlackMaxLuma; }
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} px, mean luma {1:0.0}, max luma {2}", Pixels, MeanLuma, MaxLuma);
            }
        }

        /// <summary>The whole buffer, three bytes per pixel.</summary>
        internal static FrameStats MeasureRgb24(byte[] rgb24)
        {
            int pixels = rgb24 == null ? 0 : rgb24.Length / 3;
            long sum = 0;
            int max = 0;
            for (int i = 0; i < pixels; i++)
            {
                int luma = Luma(rgb24[i * 3], rgb24[i * 3 + 1], rgb24[i * 3 + 2]);
                sum += luma;
                if (luma > max)
                {
                    max = luma;
                }
            }
            return new FrameStats(pixels, pixels == 0 ? 0d : (double)sum / pixels, max);
        }

        internal static FrameStats MeasureColors(Color32[] pixels)
        {
            int count = pixels == null ? 0 : pixels.Length;
            long sum = 0;
            int max = 0;
            for (int i = 0; i < count; i++)
            {
                int luma = Luma(pixels[i].r, pixels[i].g, pixels[i].b);
                sum += luma;
                if (luma > max)
                {
                    max = luma;
                }
            }
            return new FrameStats(count, count == 0 ? 0d : (double)sum / count, max);
        }

        private static int Luma(int r, int g, int b)
        {
            return (r * 299 + g * 587 + b * 114) / 1000;
        }
    }
}
