/*
 * Serves an in-memory byte array as a block device that never reports bad sectors; reads return a
 * short count near the end and 0 past it.
 */
namespace DraraTo.Core.Disk;

/// <summary>
/// Serves bytes from memory.
/// </summary>
public sealed class MemoryBlockDevice : IBlockDevice
{
    private readonly byte[] _data;

    public long Length => _data.Length;
    public int SectorSize { get; }
    public long BadSectorCount => 0;

    public MemoryBlockDevice(byte[] data, int sectorSize = 512)
    {
        _data = data;
        SectorSize = sectorSize;
    }

    public int Read(long byteOffset, Span<byte> buffer)
    {
        if (byteOffset < 0) throw new ArgumentOutOfRangeException(nameof(byteOffset));
        if (byteOffset >= _data.Length) return 0;
        // Example: with 1000 bytes, offset 900 and a 512-byte buffer, n is 100.
        var n = (int)Math.Min(buffer.Length, _data.Length - byteOffset);
        _data.AsSpan((int)byteOffset, n).CopyTo(buffer);
        return n;
    }

    public void Dispose() { }
}
