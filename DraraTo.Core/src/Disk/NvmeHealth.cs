/*
 * Reads NVMe wear, temperature, power-on hours and controller serial on Windows through the
 * storage protocol query. TryRead opens the physical drive, fetches the health log page and then
 * the controller identify data through TryQuery, and hands both to Parse, which converts the raw
 * little-endian bytes into nullable fields. Parse and PreferSerial are public and take plain spans
 * or strings, so they work apart from any device.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>One NVMe read. Fields are missing rather than guessed when firmware didn't report them.</summary>
public readonly record struct NvmeHealthReading(int? TemperatureC, int? PercentageUsed, long? PowerOnHours, string? Serial)
{
    /// <summary>The value most people mean by drive health: 100 minus the wear indicator, clamped to 0..100.</summary>
    public int? HealthPercent => PercentageUsed is { } used ? Math.Clamp(100 - used, 0, 100) : null;
}

/// <summary>Windows-only NVMe health access.</summary>
public static class NvmeHealth
{
    /// <summary>
    /// Control code and enum values passed in the query header that TryQuery builds.
    /// </summary>
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const int StorageDeviceProtocolSpecificProperty = 50;
    private const int ProtocolTypeNvme = 3;
    private const int NvmeIdentify = 1;
    private const int NvmeLogPage = 2;

    /// <summary>Opens the physical drive directly and reads the NVMe health log and controller identity.</summary>
    public static bool TryRead(int diskNumber, out NvmeHealthReading reading)
    {
        // Any early return leaves reading at default, with every field null.
        reading = default;
        if (!OperatingSystem.IsWindows() || diskNumber < 0)
            return false;
        try
        {
            using var handle = Open(diskNumber);
            if (handle.IsInvalid)
                return false;
            // Without the health log there is nothing to report, so the call stops here.
            if (!TryQuery(handle, NvmeLogPage, 0x02, 512, out var log))
                return false;
            // Identify is optional; when it fails, its empty array makes ControllerSerial return
            // null.
            _ = TryQuery(handle, NvmeIdentify, 0x01, 4096, out var identify);
            reading = Parse(log, identify);
            // Power-on hours alone do not count as a successful read.
            return reading.TemperatureC is not null || reading.PercentageUsed is not null || reading.Serial is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>NVMe log pages are little-endian and composite temperature is Kelvin. Broken drives can omit temperature without invalidating the page.</summary>
    public static NvmeHealthReading Parse(ReadOnlySpan<byte> logPage, ReadOnlySpan<byte> identify = default)
    {
        int? temperature = null;
        int? used = null;
        long? powerOnHours = null;
        // A page shorter than 144 bytes yields null health fields, though a serial can still be
        // filled in.
        if (logPage.Length >= 144)
        {
            // Example: a raw value of 310 Kelvin gives 37 °C. An out-of-range first value falls
            // back to the second one when the page is long enough.
            temperature = Celsius(BinaryPrimitives.ReadUInt16LittleEndian(logPage[1..]));
            if (temperature is null && logPage.Length >= 202)
                temperature = Celsius(BinaryPrimitives.ReadUInt16LittleEndian(logPage[200..]));
            // Values above 100 are dropped rather than clamped, so HealthPercent stays null for
            // them.
            if (logPage[5] <= 100)
                used = logPage[5];
            // A negative result, which means the top bit of the eight bytes is set, is left as
            // null.
            var hours = BinaryPrimitives.ReadInt64LittleEndian(logPage[128..]);
            if (hours >= 0)
                powerOnHours = hours;
        }
        return new NvmeHealthReading(temperature, used, powerOnHours, ControllerSerial(identify));
    }

    /// <summary>Keep the existing stable ID format for users while preferring controller identity over Windows' optional serial text.</summary>
    public static string PreferSerial(string? windowsSerial, string? controllerSerial)
    {
        // Example: with no controller serial, " ABC123. " becomes "ABC123"; a null Windows serial
        // becomes an empty string.
        if (!string.IsNullOrWhiteSpace(controllerSerial))
            return controllerSerial;
        return (windowsSerial ?? "").Trim().TrimEnd('.');
    }

    /// <summary>
    /// Anything outside 200 to 500 Kelvin counts as unreported.
    /// </summary>
    private static int? Celsius(ushort kelvin) =>
        kelvin is >= 200 and <= 500 ? kelvin - 273 : null;

    private static string? ControllerSerial(ReadOnlySpan<byte> identify)
    {
        if (identify.Length < 24)
            return null;
        // Uses the 20 bytes from offset 4 as ASCII; any character outside printable ASCII rejects
        // the whole serial.
        var raw = System.Text.Encoding.ASCII.GetString(identify.Slice(4, 20)).Trim().TrimEnd('\0');
        foreach (var c in raw)
            if (c is < ' ' or > '~')
                return null;
        return raw.Length == 0 ? null : raw;
    }

    private static SafeFileHandle Open(int diskNumber)
    {
        var path = $@"\\.\PhysicalDrive{diskNumber}";
        const uint shared = NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE;
        // Tries first with no access rights and retries with GENERIC_READ only if that handle is
        // invalid.
        var handle = NativeMethods.CreateFile(path, 0, shared, 0, NativeMethods.OPEN_EXISTING, 0, 0);
        if (!handle.IsInvalid)
            return handle;
        handle.Dispose();
        return NativeMethods.CreateFile(path, NativeMethods.GENERIC_READ, shared, 0, NativeMethods.OPEN_EXISTING, 0, 0);
    }

    private static unsafe bool TryQuery(SafeFileHandle handle, int dataType, uint request, int length, out byte[] data)
    {
        data = [];
        // The query header and protocol descriptor take 48 bytes and the payload follows, so a
        // 512-byte log request uses 560 stack bytes.
        const int HeaderLength = 48;
        int total = HeaderLength + length;
        var buffer = stackalloc byte[total];
        // The buffer is cleared so unset header fields and reserved bytes go out as zero.
        new Span<byte>(buffer, total).Clear();
        *(int*)buffer = StorageDeviceProtocolSpecificProperty;
        *(int*)(buffer + 8) = ProtocolTypeNvme;
        *(int*)(buffer + 12) = dataType;
        *(uint*)(buffer + 16) = request;
        *(int*)(buffer + 24) = 40;
        *(int*)(buffer + 28) = length;
        // The same buffer carries the request in and the reply out; a reply shorter than the
        // header plus 32 bytes counts as failure.
        if (!NativeMethods.DeviceIoControl(handle, IoctlStorageQueryProperty, buffer, (uint)total, buffer, (uint)total, out var returned, 0)
            || returned < 8 + 40 + 32)
            return false;
        data = new byte[length];
        // The payload is copied from offset 48, which is the 40 stored at offset 24 counted from
        // byte 8.
        new Span<byte>(buffer + 8 + 40, length).CopyTo(data);
        return true;
    }
}
