/*
 * Loads icons and bitmaps embedded as manifest resources in this assembly, looking them up by a
 * case-insensitive name suffix.
 */
namespace RGLink.Plugin;

using Eto.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

internal static class IconResources
{
    /// <summary>
    /// Matching is by suffix, so the first manifest name ending with the requested name wins, and a
    /// stream is opened only for that match. No match returns null.
    /// </summary>
    private static Stream? Stream(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(resourceName => resourceName.EndsWith(name, StringComparison.OrdinalIgnoreCase))
            .Select(resourceName => Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            .FirstOrDefault();

    [SupportedOSPlatform("windows")]
    public static System.Drawing.Icon? PanelIcon()
    {
        // Outside Windows this returns null without touching resources.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return null;
        using var stream = Stream("RGLink.ico");
        return stream is null ? null : new System.Drawing.Icon(stream);
    }

    public static Bitmap? Bitmap(string name)
    {
        var stream = Stream(name + ".png");
        return stream is null ? null : new Bitmap(stream);
    }
}
