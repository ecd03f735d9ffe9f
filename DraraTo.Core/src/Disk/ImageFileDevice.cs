using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>
/// A disk image (.img/.dd) opened read-only. Images carry no bad-sector map, so reads are
/// served entirely from <see cref="RandomAccess"/> — safe to call from many threads at once.
/// </summary>
public sealed class ImageFileDevice : IBlockDevice
{
    private readonly SafeFileHandle _handle;
    private bool _disposed;

    public string FilePath { get; }
    public long Length { get; }
    public int SectorSize { get; }
    public long BadSectorCount => 0;

    public ImageFileDevice(string filePath, int sectorSize = 512)
    {
        FilePath = filePath;
        SectorSize = sectorSize;
        _handle = File.OpenHandle(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                                  FileOptions.RandomAccess);
        Length = RandomAccess.GetLength(_handle);
    }

    public int Read(long byteOffset, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (byteOffset < 0) throw new ArgumentOutOfRangeException(nameof(byteOffset));
        // Reads at or past the end give 0, not an exception; only a negative offset throws.
        if (byteOffset >= Length || buffer.IsEmpty) return 0;

        int total = 0;
        while (total < buffer.Length)
        {
            // RandomAccess.Read stops at EOF without throwing; a short read only happens then.
            int n = RandomAccess.Read(_handle, buffer[total..], byteOffset + total);
            // Stops at end of file; without this check the loop would never end on a short image.
            if (n <= 0) break;
            total += n;
        }
        return total;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _handle.Dispose();
    }
}
