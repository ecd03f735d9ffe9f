using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>
/// Reads arbitrary (possibly misaligned, possibly out-of-range) ranges from a raw Windows volume
/// or disk handle by aligning to whole sectors underneath, as unbuffered I/O requires. Sectors
/// that cannot be read are zero-filled and counted instead of failing the whole read.
/// Holds <see cref="BufferSize"/> bytes of aligned memory for the window.
/// </summary>
public sealed unsafe class RawDiskReader : IBlockDevice
{
    /// <summary>Size of the aligned read window.</summary>
    private const int BufferSize = 4 << 20;

    private readonly SafeFileHandle _handle;
    private readonly byte* _buffer;
    private readonly object _sync = new();
    private long _badSectors;
    private bool _disposed;

    public string DevicePath { get; }

    public long Length { get; }

    public int SectorSize { get; }

    /// <summary>Number of sectors that could not be read and were zero-filled instead.</summary>
    public long BadSectorCount => Interlocked.Read(ref _badSectors);

    public RawDiskReader(string devicePath)
    {
        DevicePath = devicePath;
        _handle = NativeMethods.CreateFile(
            devicePath,
            NativeMethods.GENERIC_READ,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            NativeMethods.FILE_FLAG_NO_BUFFERING | NativeMethods.FILE_FLAG_SEQUENTIAL_SCAN,
            IntPtr.Zero);

        if (_handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            throw new IOException($"Could not open '{devicePath}' for raw reading: {NativeMethods.DescribeWin32Error(error)}.");
        }

        SectorSize = QuerySectorSize() ?? 512;
        Length = QueryLength() ?? 0L;
        _buffer = (byte*)NativeMemory.AlignedAlloc((nuint)BufferSize, 4096);
    }

    /// <summary><inheritdoc /> Short reads are only allowed at (or past) the end of the device.</summary>
    public int Read(long byteOffset, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (byteOffset < 0)
            throw new ArgumentOutOfRangeException(nameof(byteOffset));
        if (destination.IsEmpty)
            return 0;

        var end = byteOffset + destination.Length;
        if (Length > 0)
        {
            if (byteOffset >= Length)
                return 0;
            end = Math.Min(end, Length);
        }

        var copied = 0;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var position = byteOffset;
            while (position < end)
            {
                var windowStart = position - position % SectorSize;
                var inWindow = (int)(position - windowStart);
                var windowEnd = Math.Min(windowStart + BufferSize, AlignUp(end, SectorSize));
                if (Length > 0)
                    windowEnd = Math.Min(windowEnd, Length - Length % SectorSize);

                var length = (int)(windowEnd - windowStart);
                if (length <= 0)
                    break; // Partial tail sector: the device end is not sector aligned.

                var available = ReadAligned(windowStart, length);
                if (available <= inWindow)
                    break; // The read ran off the end of the device mid-window.

                var take = (int)Math.Min(available - inWindow, end - position);
                new ReadOnlySpan<byte>(_buffer + inWindow, take).CopyTo(destination.Slice(copied));
                copied += take;
                position += take;

                if (available < length)
                    break; // A short read inside the window means the underlying device hit its end.
            }
        }

        return copied;
    }

    /// <summary>
    /// A single read attempt at a sector-aligned offset/length, read straight into
    /// <paramref name="destination"/>, or <c>false</c> if the device reports an error. Unlike
    /// <see cref="Read"/>, failed sectors are not zero-filled; a short transfer ends the read.
    /// </summary>
    public bool TryReadOnce(long byteOffset, Span<byte> destination, out int read)
    {
        read = 0;
        if (byteOffset % SectorSize != 0 || destination.Length % SectorSize != 0)
            throw new ArgumentException("TryReadOnce needs a sector-aligned range.");

        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            while (read < destination.Length)
            {
                var length = Math.Min(BufferSize, destination.Length - read);
                if (!TryReadRaw(byteOffset + read, _buffer, length, out var transferred))
                    return false;

                new ReadOnlySpan<byte>(_buffer, transferred).CopyTo(destination.Slice(read));
                read += transferred;

                if (transferred < length)
                    break; // The device is smaller than requested: not a bad sector.
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a sector-aligned window into the buffer. If the whole read fails, retries sector by
    /// sector and zero-fills (and counts) each sector that still cannot be read.
    /// </summary>
    private int ReadAligned(long offset, int length)
    {
        if (TryReadRaw(offset, _buffer, length, out var read))
            return read;

        var total = 0;
        for (var position = 0; position < length; position += SectorSize)
        {
            if (TryReadRaw(offset + position, _buffer + position, SectorSize, out var sectorRead))
            {
                total += sectorRead;
                if (sectorRead < SectorSize)
                    break; // The device ended inside this sector.
                continue;
            }

            new Span<byte>(_buffer + position, SectorSize).Clear();
            Interlocked.Increment(ref _badSectors);
            total += SectorSize;
        }

        return total;
    }

    /// <summary>Seeks to an absolute handle offset and issues one read into <paramref name="target"/>.</summary>
    private bool TryReadRaw(long offset, byte* target, int length, out int read)
    {
        read = 0;

        if (!NativeMethods.SetFilePointerEx(_handle, offset, out _, NativeMethods.FILE_BEGIN))
            return false;

        if (!NativeMethods.ReadFile(_handle, target, (uint)length, out var transferred, IntPtr.Zero))
            return false;

        read = (int)transferred;
        return true;
    }

    /// <summary>Reads the sector size from <c>IOCTL_DISK_GET_DRIVE_GEOMETRY</c> (null if unavailable).</summary>
    private int? QuerySectorSize()
    {
        // DISK_GEOMETRY: Cylinders (8), MediaType (4), TracksPerCylinder (4), SectorsPerTrack (4), BytesPerSector (4).
        byte* geometry = stackalloc byte[24];
        var succeeded = NativeMethods.DeviceIoControl(
            _handle,
            NativeMethods.IOCTL_DISK_GET_DRIVE_GEOMETRY,
            null,
            0,
            geometry,
            24,
            out var returned,
            IntPtr.Zero);

        if (!succeeded || returned < 24)
            return null;

        var size = *(int*)(geometry + 20);
        if (size is < 512 or > 65536 || (size & size - 1) != 0)
            return null;

        return size;
    }

    /// <summary>Reads the exact device length from <c>IOCTL_DISK_GET_LENGTH_INFO</c> (null if unavailable).</summary>
    private long? QueryLength()
    {
        long length = 0;
        var succeeded = NativeMethods.DeviceIoControl(
            _handle,
            NativeMethods.IOCTL_DISK_GET_LENGTH_INFO,
            null,
            0,
            &length,
            sizeof(long),
            out var returned,
            IntPtr.Zero);

        return succeeded && returned >= sizeof(long) && length > 0 ? length : null;
    }

    private static long AlignUp(long value, int alignment) => (value + alignment - 1) / alignment * alignment;

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _handle.Dispose();
            NativeMemory.AlignedFree(_buffer);
        }
    }
}
