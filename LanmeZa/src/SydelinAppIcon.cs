/*
 * Loads the application icon from an embedded resource, or returns null when the resource is
 * absent.
 */
using System.Reflection;
using System.Windows.Media.Imaging;

namespace LanmeZa;

internal static class SydelinAppIcon
{
    public static BitmapFrame? Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("resources/appicon.ico");
        if (stream is null)
        {
            return null;
        }

        // OnLoad reads the image now, so the frame stays usable after the stream is disposed.
        return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }
}
