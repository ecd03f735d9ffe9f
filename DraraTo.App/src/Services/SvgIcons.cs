using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DraraTo.App.Services;

/// <summary>
/// Loads the line icons shipped as Assets\Icons\&lt;name&gt;.svg (shield-check, lightning, drive,
/// gear, globe, help). Like <see cref="ArtImages"/>, they are addressed by file path beside the
/// exe, since the unpackaged app has no ms-appx package root.
/// </summary>
public static class SvgIcons
{
    /// <summary>
    /// The named icon, rasterized at <paramref name="size"/> pixels square so it stays sharp at
    /// the size it is shown. A missing file shows nothing rather than failing.
    /// </summary>
    public static ImageSource Load(string name, int size)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", name + ".svg");
        return new SvgImageSource(new Uri(path))
        {
            RasterizePixelWidth = size,
            RasterizePixelHeight = size,
        };
    }
}
