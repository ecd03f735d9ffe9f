using System.Buffers.Binary;
using DraraTo.Core.Disk;

namespace DraraTo.Core.Carving;

/// <summary>
/// The measurers' view of the device: reads at absolute offsets, served from the chunk the carver
/// has already loaded when they fall inside it, from the device otherwise.
/// </summary>
public sealed class CarveReader
{
    // IndexOf reads the device in windows this big, so a search over gigabytes stays in bounded memory.
    private const int SearchWindow = 1024 * 1024;

    private readonly IBlockDevice _device;
    private byte[]? _chunk;
    private long _chunkOffset;
    private int _chunkCount;

    /// <summary>Reads from <paramref name="device"/> until a chunk is loaded.</summary>
    public CarveReader(IBlockDevice device) => _device = device;

    /// <summary>Length of the device in bytes.</summary>
    public long Length => _device.Length;

    /// <summary>
    /// Makes the first <paramref name="count"/> bytes of <paramref name="chunk"/>, which hold the
    /// device from <paramref name="absoluteOffset"/>, serve later reads inside that range.
    /// </summary>
    public void SetChunk(byte[] chunk, long absoluteOffset, int count)
    {
        _chunk = chunk;
        _chunkOffset = absoluteOffset;
        _chunkCount = count;
    }

    /// <summary>
    /// At most <paramref name="count"/> bytes from <paramref name="absoluteOffset"/>: short or
    /// empty where the device ends.
    /// </summary>
    public byte[] Read(long absoluteOffset, int count)
    {
        // A negative count or offset comes from a bad length field; the carver treats it as no match.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        ArgumentOutOfRangeException.ThrowIfNegative(absoluteOffset);
        // Capped at the device end, so a huge length field doesn't allocate more than is there; a
        // device whose length is unknown (0) is read as asked and answers short at its end.
        long available = _device.Length > 0 ? _device.Length - absoluteOffset : count;
        if (available <= 0 || count == 0) return [];
        int want = (int)Math.Min(count, available);

        if (_chunk != null && absoluteOffset >= _chunkOffset
            && absoluteOffset + want <= _chunkOffset + _chunkCount)
            return _chunk.AsSpan((int)(absoluteOffset - _chunkOffset), want).ToArray();

        return _device.ReadBytes(absoluteOffset, want);
    }

    /// <summary>
    /// Absolute offset of the first <paramref name="pattern"/> that starts within
    /// <paramref name="maxLength"/> bytes of <paramref name="from"/>, or -1.
    /// </summary>
    public long IndexOf(long from, long maxLength, ReadOnlySpan<byte> pattern)
    {
        if (pattern.IsEmpty || maxLength <= 0 || from < 0) return -1;
        long limit = from + maxLength;   // the last start tested is limit - 1
        if (_device.Length > 0) limit = Math.Min(limit, _device.Length);
        long position = from;
        while (position < limit)
        {
            // Each window carries pattern.Length - 1 extra bytes so a match across its edge is whole.
            long starts = Math.Min(SearchWindow, limit - position);
            var window = Read(position, (int)(starts + pattern.Length - 1));
            if (window.Length < pattern.Length) return -1;
            int hit = window.AsSpan().IndexOf(pattern);
            if (hit >= 0 && hit < starts) return position + hit;
            position += starts;
        }
        return -1;
    }

    /// <summary>Little-endian 16-bit value at <paramref name="absoluteOffset"/>.</summary>
    public ushort ReadUInt16LE(long absoluteOffset) => BinaryPrimitives.ReadUInt16LittleEndian(Exact(absoluteOffset, 2));

    /// <summary>Big-endian 16-bit value at <paramref name="absoluteOffset"/>.</summary>
    public ushort ReadUInt16BE(long absoluteOffset) => BinaryPrimitives.ReadUInt16BigEndian(Exact(absoluteOffset, 2));

    /// <summary>Little-endian 32-bit value at <paramref name="absoluteOffset"/>.</summary>
    public uint ReadUInt32LE(long absoluteOffset) => BinaryPrimitives.ReadUInt32LittleEndian(Exact(absoluteOffset, 4));

    /// <summary>Big-endian 32-bit value at <paramref name="absoluteOffset"/>.</summary>
    public uint ReadUInt32BE(long absoluteOffset) => BinaryPrimitives.ReadUInt32BigEndian(Exact(absoluteOffset, 4));

    /// <summary>Little-endian 64-bit value at <paramref name="absoluteOffset"/>.</summary>
    public ulong ReadUInt64LE(long absoluteOffset) => BinaryPrimitives.ReadUInt64LittleEndian(Exact(absoluteOffset, 8));

    /// <summary>Big-endian 64-bit value at <paramref name="absoluteOffset"/>.</summary>
    public ulong ReadUInt64BE(long absoluteOffset) => BinaryPrimitives.ReadUInt64BigEndian(Exact(absoluteOffset, 8));

    // A field cut off by the device end is a bad read, which the carver catches as an IOException.
    private byte[] Exact(long absoluteOffset, int count)
    {
        var bytes = Read(absoluteOffset, count);
        if (bytes.Length < count)
            throw new EndOfStreamException($"Expected {count} bytes at offset {absoluteOffset}; the device ends first.");
        return bytes;
    }
}
