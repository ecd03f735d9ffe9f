using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DraraTo.App.Services;

/// <summary>
/// The icons File Explorer shows: stock shell icons (SHGetStockIconInfo) and the icon of a drive,
/// folder or file type (SHGetFileInfo), turned into images for XAML. Use from the UI thread.
/// </summary>
public static class ShellIcons
{
    /// <summary>The two icon sizes the shell hands out (16 and 32 pixels at 100 %).</summary>
    public enum Size { Small, Large }

    private const uint SHGSI_ICON = 0x100;
    private const uint SHGSI_LARGEICON = 0x0;
    private const uint SHGSI_SMALLICON = 0x1;
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_LARGEICON = 0x0;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// Stock icons never change while the app runs, so each is converted once; misses are kept
    /// as null too.
    /// </summary>
    private static readonly Dictionary<(int, Size), ImageSource?> StockCache = new();

    /// <summary>
    /// A stock shell icon by its SHSTOCKICONID (for example 3 folder, 7 removable drive, 8 fixed
    /// drive, 11 CD/image); null when the shell has none.
    /// </summary>
    public static ImageSource? Stock(int siid, Size size)
    {
        if (StockCache.TryGetValue((siid, size), out ImageSource? cached)) return cached;
        SHSTOCKICONINFO info = new() { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
        uint flags = SHGSI_ICON | (size == Size.Small ? SHGSI_SMALLICON : SHGSI_LARGEICON);
        ImageSource? image = SHGetStockIconInfo(siid, flags, ref info) == 0 && info.hIcon != 0
            ? FromIcon(info.hIcon)
            : null;
        StockCache[(siid, size)] = image;
        return image;
    }

    /// <summary>
    /// The icon Explorer shows for a drive root, folder or file. A path that does not exist (a
    /// found file's original place) gets the icon of its file type; null when the shell gives
    /// none.
    /// </summary>
    public static ImageSource? ForPath(string path, Size size)
    {
        uint flags = SHGFI_ICON | (size == Size.Small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
        uint attributes = 0;
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            // Asks by name only, so the shell answers from the extension without touching disk.
            flags |= SHGFI_USEFILEATTRIBUTES;
            attributes = FILE_ATTRIBUTE_NORMAL;
        }
        SHFILEINFOW info = new();
        if (SHGetFileInfoW(path, attributes, ref info, (uint)Marshal.SizeOf<SHFILEINFOW>(), flags) == 0
            || info.hIcon == 0)
            return null;
        return FromIcon(info.hIcon);
    }

    /// <summary>
    /// Copies an icon's pixels into a WriteableBitmap and destroys the icon, which the caller
    /// got from the shell and owns.
    /// </summary>
    private static ImageSource? FromIcon(nint icon)
    {
        try
        {
            if (!GetIconInfo(icon, out ICONINFO parts)) return null;
            try
            {
                // Monochrome icons have no colour bitmap; the shell hands those out no more.
                if (parts.hbmColor == 0
                    || GetObjectW(parts.hbmColor, Marshal.SizeOf<BITMAP>(), out BITMAP bm) == 0)
                    return null;
                int width = bm.bmWidth, height = bm.bmHeight;
                byte[] pixels = ReadPixels(parts.hbmColor, width, height);
                if (pixels.Length == 0) return null;

                // Icons without an alpha channel carry their transparency in the mask instead:
                // a white mask pixel is transparent.
                bool hasAlpha = false;
                for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
                if (!hasAlpha && parts.hbmMask != 0)
                {
                    byte[] mask = ReadPixels(parts.hbmMask, width, height);
                    for (int i = 0; i < pixels.Length && i < mask.Length; i += 4)
                        pixels[i + 3] = mask[i] == 0 ? (byte)255 : (byte)0;
                }

                // XAML bitmaps are premultiplied BGRA.
                for (int i = 0; i < pixels.Length; i += 4)
                {
                    byte a = pixels[i + 3];
                    if (a == 255) continue;
                    pixels[i] = (byte)(pixels[i] * a / 255);
                    pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
                    pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
                }

                WriteableBitmap bitmap = new(width, height);
                using (Stream stream = bitmap.PixelBuffer.AsStream())
                    stream.Write(pixels, 0, pixels.Length);
                bitmap.Invalidate();
                return bitmap;
            }
            finally
            {
                // GetIconInfo hands out copies of both bitmaps, which are ours to delete.
                if (parts.hbmColor != 0) DeleteObject(parts.hbmColor);
                if (parts.hbmMask != 0) DeleteObject(parts.hbmMask);
            }
        }
        finally
        {
            DestroyIcon(icon);
        }
    }

    /// <summary>Reads a bitmap as 32-bit top-down BGRA rows; empty when GDI refuses.</summary>
    private static byte[] ReadPixels(nint bitmap, int width, int height)
    {
        BITMAPINFOHEADER header = new()
        {
            biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = width,
            // A negative height asks for the rows top-down, the order WriteableBitmap expects.
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32,
        };
        byte[] pixels = new byte[width * height * 4];
        nint dc = GetDC(0);
        try
        {
            return GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref header, 0) == height ? pixels : [];
        }
        finally
        {
            ReleaseDC(0, dc);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public nint hIcon;
        public int iSysImageIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFOW
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public int fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetStockIconInfo(int siid, uint flags, ref SHSTOCKICONINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint fileAttributes, ref SHFILEINFOW info,
        uint infoSize, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetObjectW(nint handle, int size, out BITMAP bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, [Out] byte[] bits,
        ref BITMAPINFOHEADER info, uint usage);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
}
