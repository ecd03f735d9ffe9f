using System.Buffers;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>
/// Random-access byte reads against a volume. Small, and deliberately only this: the scanner
/// needs nothing else from a disk, which makes it straightforward to test against a buffer.
/// </summary>
public interface IBlockDevice : IDisposable
{
    long Length { get; }

    /// <summary>Physical sector size; reads are only ever issued in multiples of this.</summary>
    int SectorSize { get; }

    /// <summary>Sectors that reads have had to zero-fill so far. Always zero for image files.</summary>
    long BadSectorCount { get; }

    /// <summary>
    /// Fills <paramref name="buffer"/> from <paramref name="byteOffset"/>, zero-filling any
    /// unreadable sector. Returns the number of bytes filled; a short count means the device ended.
    /// </summary>
    int Read(long byteOffset, Span<byte> buffer);

    /// <summary>
    /// A single read with no fallback: <c>false</c> when it fails, <paramref name="read"/> possibly short.
    /// <see cref="Read"/> answers a whole window with zeros, which is right for format detection and wrong
    /// for anything that probes alignments — a *successful* read there says nothing about residency.
    /// </summary>
    bool TryReadOnce(long byteOffset, Span<byte> buffer, out int read)
    {
        // The default has no single-read mode, so it delegates to Read and always reports success,
        // even when Read zero-filled.
        read = Read(byteOffset, buffer);
        return true;
    }
}

public static class BlockDeviceExtensions
{
    /// <summary>Convenience over <see cref="IBlockDevice.Read"/> that returns exactly what it got.</summary>
    public static byte[] ReadBytes(this IBlockDevice device, long byteOffset, int length)
    {
        // A zero or negative length yields an empty array without touching the device.
        if (length <= 0) return [];
        var buffer = new byte[length];
        int read = device.Read(byteOffset, buffer);
        // The returned array is trimmed to the bytes actually read, so its length tells the caller
        // where the device ended.
        if (read < length) Array.Resize(ref buffer, Math.Max(0, read));
        return buffer;
    }

    /// <summary>For structures the scanner already knows it read in full — a failed read is a bug, not absence.</summary>
    public static byte[] ReadExact(this IBlockDevice device, long byteOffset, int length)
    {
        var buffer = new byte[length];
        int read = device.Read(byteOffset, buffer);
        // Any shorter read throws, so callers never see a partly filled buffer.
        if (read != length)
            throw new EndOfStreamException($"Expected {length} bytes at offset {byteOffset} but the device ended after {read}.");
        return buffer;
    }
}
