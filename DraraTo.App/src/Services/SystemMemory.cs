using System.Runtime.InteropServices;

namespace DraraTo.App.Services;

/// <summary>
/// Reads the machine's memory load with GlobalMemoryStatusEx, so a long scan can pause before
/// its growing result list exhausts RAM.
/// </summary>
public static class SystemMemory
{
    /// <summary>
    /// Takes a reading; false when Windows refuses the call, in which case the caller keeps its
    /// previous figures.
    /// </summary>
    public static bool TryRead(out MemoryReading reading)
    {
        // dwLength must be set before the call, or Windows rejects the structure.
        MEMORYSTATUSEX status = new() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            reading = default;
            return false;
        }
        // ullAvailPageFile is the commit headroom: the most this process can still commit.
        reading = new MemoryReading((long)status.ullTotalPhys, (long)status.ullAvailPhys,
            (long)status.ullAvailPageFile);
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}
