namespace DraraTo.Core.Disk;

/// <summary>
/// Exposes one partition of a disk as if it were a disk of its own, all
/// starting at offset 0. Relative reads become absolute reads on the inner.
/// </summary>
public sealed class OffsetBlockDevice : IBlockDevice
{
    private readonly IBlockDevice _inner;
    private readonly long _start;
    private readonly bool _ownsInner;

    public long Length { get; }
    public int SectorSize => _inner.SectorSize;
    public long BadSectorCount => _inner.BadSectorCount;

    public OffsetBlockDevice(IBlockDevice inner, long startOffset, long length, bool ownsInner = true)
    {
        if (startOffset < 0) throw new ArgumentOutOfRangeException(nameof(startOffset));
        _inner = inner;
        _start = startOffset;
        _ownsInner = ownsInner;
        // An inner length of 0 means unknown (-1 here); a start at or past a known end leaves 0.
        var innerRemaining = inner.Length > 0 ? Math.Max(0, inner.Length - startOffset) : -1;
        // Never expose bytes past the real end of the inner device.
        Length = length > 0 ? (innerRemaining >= 0 ? Math.Min(length, innerRemaining) : length) : Math.Max(0, innerRemaining);
    }

    public int Read(long byteOffset, Span<byte> buffer)
    {
        if (byteOffset < 0) throw new ArgumentOutOfRangeException(nameof(byteOffset));
        // Length 0 leaves reads unbounded, and the inner device decides where data ends.
        if (Length > 0)
        {
            if (byteOffset >= Length) return 0;
            var remaining = Length - byteOffset;
            if (remaining < buffer.Length) buffer = buffer[..(int)remaining];
        }
        return _inner.Read(_start + byteOffset, buffer);
    }

    public bool TryReadOnce(long byteOffset, Span<byte> buffer, out int read)
    {
        read = 0;
        if (Length > 0)
        {
            // Past the end counts as a successful read of 0 bytes.
            if (byteOffset >= Length) return true;
            var remaining = Length - byteOffset;
            if (remaining < buffer.Length) buffer = buffer[..(int)remaining];
        }
        return _inner.TryReadOnce(_start + byteOffset, buffer, out read);
    }

    public void Dispose()
    {
        // The inner device is left open when the caller still owns it.
        if (_ownsInner) _inner.Dispose();
    }
}
