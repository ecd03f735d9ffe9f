using System.IO.Compression;

namespace DraraTo.Tests;

/// <summary>Unpacks a committed, gzipped test file (made by the Data/make-*.sh scripts) to a temp file.</summary>
internal static class TestImages
{
    public static string Extract(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}-{name}");
        using var source = new GZipStream(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", name + ".gz")),
                                          CompressionMode.Decompress);
        using var target = File.Create(path);
        source.CopyTo(target);
        return path;
    }
}
