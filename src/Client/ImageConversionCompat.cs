using System;
using UnityEngine;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Decodes a PNG or JPEG into a texture. Failure of any kind (bad data, a game build without
    /// the image module) is a false result, never an exception.
    /// </summary>
    internal static class ImageConversionCompat
    {
        internal static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (texture == null || data == null || data.Length == 0)
            {
                return false;
            }
            try
            {
                return ImageConversion.LoadImage(texture, data, markNonReadable);
            }
            catch (Exception ex)
            {
                RelayDiagnostics.Debug("[Capture] Could not decode an image: " + ex.Message);
                return false;
            }
        }
    }
}
