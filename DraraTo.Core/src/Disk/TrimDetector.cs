using Microsoft.Win32;

namespace DraraTo.Core.Disk;

/// <summary>
/// Works out whether deleted blocks on a volume are released to the device via TRIM.
/// </summary>
public static class TrimDetector
{
    private const uint IoctlStorageQueryProperty = 0x002D_1400;
    private const int StorageDeviceTrimProperty = 8;

    /// <summary>
    /// True when this volume will release deleted blocks to the device: Windows forwards TRIM and
    /// the drive reports support (<c>STORAGE_DEVICE_TRIM_DESCRIPTOR.TrimEnabled</c>). Any failure
    /// reads as <c>false</c>.
    /// </summary>
    public static bool IsTrimActive(string devicePath)
    {
        // Only Windows device paths such as \\.\C: can be queried, so images and other platforms
        // report no TRIM.
        if (!OperatingSystem.IsWindows() || !devicePath.StartsWith(@"\\.\", StringComparison.Ordinal))
            return false;

        // Only I/O, access and security failures read as false; any other exception still
        // propagates.
        try
        {
            // The registry check runs first, so the device is opened only when Windows forwards
            // TRIM.
            return WindowsSendsTrim() && DeviceSupportsTrim(devicePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// <c>HKLM\SYSTEM\CurrentControlSet\Control\FileSystem :: DisableDeleteNotification</c>; TRIM is
    /// forwarded unless it is present and non-zero.
    /// </summary>
    private static bool WindowsSendsTrim()
    {
        if (!OperatingSystem.IsWindows())
            return false;

        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\FileSystem");
        // A missing key, a missing value or a non-integer value all count as forwarding.
        return key?.GetValue("DisableDeleteNotification") is not int disabled || disabled == 0;
    }

    /// <summary>
    /// <c>IOCTL_STORAGE_QUERY_PROPERTY</c> with a <c>STORAGE_DEVICE_TRIM</c> query; the descriptor's
    /// <c>TrimEnabled</c> byte sits at offset 8 and must be non-zero.
    /// </summary>
    private static unsafe bool DeviceSupportsTrim(string devicePath)
    {
        // Zero access rights are enough for this query, and the share flags let a volume that is
        // in use still open.
        using var handle = NativeMethods.CreateFile(
            devicePath,
            dwDesiredAccess: 0,
            dwShareMode: NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
            IntPtr.Zero,
            NativeMethods.OPEN_EXISTING,
            dwFlagsAndAttributes: 0,
            IntPtr.Zero);

        if (handle.IsInvalid)
            return false;

        // STORAGE_PROPERTY_QUERY: PropertyId (4), QueryType (4), AdditionalParameters[1] (1).
        byte* query = stackalloc byte[12];
        // Zeroing leaves QueryType at 0, a standard query, and keeps the padding empty.
        new Span<byte>(query, 12).Clear();
        *(int*)(query + 0) = StorageDeviceTrimProperty;

        byte* descriptor = stackalloc byte[12];
        new Span<byte>(descriptor, 12).Clear();

        // Fewer than 9 bytes returned means the TrimEnabled byte at offset 8 was never written.
        if (!NativeMethods.DeviceIoControl(
                handle,
                IoctlStorageQueryProperty,
                query,
                12,
                descriptor,
                12,
                out var returned,
                IntPtr.Zero)
            || returned < 9)
        {
            return false;
        }

        return descriptor[8] != 0;
    }
}
