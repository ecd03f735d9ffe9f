using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DraraTo.App.Services;

/// <summary>
/// Loads the illustration art shipped under Assets\Art. Images are addressed by plain
/// file path, not a WinUI 'ms-appx:///' source, so missing art degrades to a null image.
/// </summary>
public static class ArtImages
{
    /// <summary>
    /// Misses are cached as null too, so a missing file is checked only once per process. Not
    /// thread-safe; use from the UI thread.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache = new();

    public static ImageSource? Load(string name)
    {
        if (Cache.TryGetValue(name, out ImageSource? cached))
            return cached;
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Art", name + ".png");
        // An absolute file path becomes a file URI for BitmapImage.
        ImageSource? image = File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
        // One image object per name is shared by every caller.
        Cache[name] = image;
        return image;
    }
}
