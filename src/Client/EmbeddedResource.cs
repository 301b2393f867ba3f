/*
 * Loads an embedded resource of this assembly into a byte array. It returns null when the name
 * matches no resource or when reading fails.
 */
using System.IO;
using KydlCore.Common;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Reads a file that was compiled into this assembly (an EmbeddedResource item in
    /// the csproj, named by its path relative to the project folder).
    /// </summary>
    internal static class EmbeddedResource
    {
        internal static byte[] Read(string name)
        {
            if (RuleLog.IsOn())
            {
                ModLog.Every("EmbeddedResource.Read", 2d, "EmbeddedResource.Read(name=" + name + ")");
            }
            try
            {
                // Manifest names are matched exactly, including case. An unknown name gives a null
                // stream, not an exception.
                using (Stream stream = typeof(EmbeddedResource).Assembly.GetManifestResourceStream(name))
                {
                    if (stream == null)
                    {
                        if (RuleLog.IsOn())
                        {
                            ModLog.Every("EmbeddedResource.Read:18", 2d, "EmbeddedResource.Read: returns null (line 18) - inputs (name=" + name + ")");
                        }
                        return null;
                    }
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // Copying into a MemoryStream yields the whole content as one array,
                        // whatever the resource stream's own type.
                        stream.CopyTo(memoryStream);
                        byte[] result = memoryStream.ToArray();
                        if (RuleLog.IsOn())
                        {
                            ModLog.Every("EmbeddedResource.Read:23", 2d, string.Format("EmbeddedResource.Read: returns {0} (line 23)", result));
                        }
                        return result;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure also returns null, so a caller cannot tell a broken read from a
                // missing resource.
                if (RuleLog.IsOn())
                {
                    RuleLog.Verbose("EmbeddedResource.27: caught " + ex.GetType().FullName + ": " + ex.Message);
                }
                if (RuleLog.IsOn())
                {
                    ModLog.Every("EmbeddedResource.Read:29", 2d, "EmbeddedResource.Read: returns null (line 29) - inputs (name=" + name + ")");
                }
                return null;
            }
        }
    }
}
