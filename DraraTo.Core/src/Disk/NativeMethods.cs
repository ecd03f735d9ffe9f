/*
 * Declares the kernel32 imports for opening devices, reading raw bytes, seeking, sending device
 * control requests and resolving volume paths, plus the flag, control-code and error constants
 * they take. Each import sets SetLastError, so after a false result or an invalid handle the
 * caller can fetch the Win32 error code and turn it into text with DescribeWin32Error.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.Core.Disk;

/// <summary>
/// The raw Win32 calls the disk code needs.
/// </summary>
internal static class NativeMethods
{
    public const uint GENERIC_READ = 0x80000000;
    public const uint FILE_SHARE_READ = 0x00000001;
    public const uint FILE_SHARE_WRITE = 0x00000002;
    public const uint OPEN_EXISTING = 3;
    public const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
    public const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
    public const uint FILE_BEGIN = 0;

    // GET_LENGTH_INFORMATION / DISK_GEOMETRY control codes.
    public const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
    public const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x00070000;

    public const int ERROR_ACCESS_DENIED = 5;          // needs elevation
    public const int ERROR_FILE_NOT_FOUND = 2;        // device gone
    public const int ERROR_PATH_NOT_FOUND = 3;
    public const int ERROR_NOT_READY = 21;            // no media / spun down
    public const int ERROR_SHARING_VIOLATION = 32;    // held open elsewhere

    /// <summary>
    /// A failed open comes back as a SafeFileHandle whose IsInvalid is true, not as null, so
    /// callers test IsInvalid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern SafeFileHandle CreateFile(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, nint hTemplateFile);

    /// <summary>
    /// Takes a raw pointer, so the caller must pass pinned or stack memory; passing 0 for the
    /// overlapped argument makes the read synchronous.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern unsafe bool ReadFile(
        SafeFileHandle hFile, byte* lpBuffer, uint nNumberOfBytesToRead,
        out uint lpNumberOfBytesRead, nint lpOverlapped);

    /// <summary>
    /// Moves the handle's position to an absolute byte offset when FILE_BEGIN is the move method.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetFilePointerEx(
        SafeFileHandle hFile, long liDistanceToMove,
        out long lpNewFilePointer, uint dwMoveMethod);

    /// <summary>
    /// Input and output buffers may be the same memory, as the NVMe query does; bytes actually
    /// written come back in lpBytesReturned.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static unsafe extern bool DeviceIoControl(
        SafeFileHandle hDevice, uint dwIoControlCode,
        void* lpInBuffer, uint nInBufferSize,
        void* lpOutBuffer, uint nOutBufferSize,
        out uint lpBytesReturned, nint lpOverlapped);

    /// <summary>
    /// The StringBuilder must already have at least cchBufferLength capacity, since Windows writes
    /// into it directly.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool GetVolumePathName(string lpszFileName,
        System.Text.StringBuilder lpszVolumePathName, uint cchBufferLength);

    /// <summary>
    /// Known codes become lower-case fragments without a final period; any other code becomes its
    /// number plus the system message, trimmed because that message ends with a line break.
    /// </summary>
    public static string DescribeWin32Error(int error) => error switch
    {
        ERROR_ACCESS_DENIED => "access denied. Raw sector access needs the app to run as Administrator",
        ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND => "device not found. It may have been unplugged",
        ERROR_SHARING_VIOLATION => "the device is exclusively locked by another program",
        ERROR_NOT_READY => "the device is not ready (no media inserted?)",
        _ => $"Win32 error {error}: {Marshal.GetPInvokeErrorMessage(error).Trim()}",
    };
}
