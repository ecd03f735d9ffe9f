using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>Raw disk access on macOS via the /dev/rdiskN character device.</summary>
public sealed class MacBlockDevice : IBlockDevice
{
    private readonly SafeFileHandle _handle;

    public long Length { get; }
    public int SectorSize { get; }
    public long BadSectorCount { get; private set; }

    public MacBlockDevice(string path)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Raw Mac disk access requires macOS.");

        var info = MacDiskInfo.Read(path);
        Length = info.Size;
        SectorSize = info.SectorSize;

        _handle = File.OpenHandle(info.DeviceNode, FileMode.Open, FileAccess.Read,
                                  FileShare.ReadWrite, FileOptions.RandomAccess);
    }

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length) return 0;

        // Clamped to the device end, so the return value is short only when the window runs past
        // Length.
        int request = (int)Math.Min(buffer.Length, Length - offset);

        // Clean read of the whole window: one contiguous read, not one read per sector.
        try
        {
            int read = RandomAccess.Read(_handle, buffer[..request], offset);
            // Falls through to the sector-by-sector path on a short read as well as on an
            // IOException.
            if (read == request) return read;
        }
        catch (IOException) { }

        // Short read or media error: isolate each bad sector, zero-fill, continue.
        return ReadSectorwise(offset, buffer, request);
    }

    public bool TryReadOnce(long offset, Span<byte> buffer, out int read)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        read = 0;
        // Past the end counts as a successful read of zero bytes, not a failure.
        if (offset >= Length) return true;

        try
        {
            read = RandomAccess.Read(_handle, buffer[..(int)Math.Min(buffer.Length, Length - offset)], offset);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private int ReadSectorwise(long offset, Span<byte> buffer, int request)
    {
        int consumed = 0;
        while (consumed < request)
        {
            // Re-align after a short read so every subsequent offset is sector-aligned.
            int toSectorEnd = SectorSize - (int)((offset + consumed) % SectorSize);
            int chunk = Math.Min(toSectorEnd, request - consumed);
            var target = buffer.Slice(consumed, chunk);

            try
            {
                int n = RandomAccess.Read(_handle, target, offset + consumed);
                if (n < chunk)
                {
                    target[n..].Clear();   // zero unreadable/out-of-range tail so carvers don't read stale bytes
                    // Each short chunk counts as one bad sector, however many of its bytes were
                    // missing.
                    BadSectorCount++;
                }
            }
            catch (IOException)
            {
                target.Clear();
                BadSectorCount++;
            }

            consumed += chunk;
        }
        // Always returns request: every byte is either read or zero-filled, so a failing disk
        // never shows up as an early end.
        return consumed;
    }

    /// <summary>
    /// Unlike ImageFileDevice, there is no disposed flag; Read after Dispose fails in the handle
    /// call itself.
    /// </summary>
    public void Dispose() => _handle.Dispose();
}
