using System.Runtime.Versioning;
using System.Management;

namespace DraraTo.Core.Disk;

/// <summary>
/// Reads drive health from Windows Storage Management, with stronger counters gathered over NVMe
/// when the drive is NVMe-attached.
///
/// Scoped to \\.\root\Microsoft\Windows\Storage. That namespace has carried this data in every
/// Windows release since 8.1, and MSFT_StorageReliabilityCounter has been stable since Server 2012 R2 — so
/// unlike SMART IOCTLs there is no vendor coverage thicket to walk, and it works the same across driver models
/// (iaStorAC, stornvme, VMD) without us enumerating \\.\PhysicalDriveN and matching serial numbers.
///
/// The one place this isn't enough is NVMe: the Health Information log page exposes far more than the
/// storage providers do (available spare, wear % directly, media errors cycle-by-cycle).
///
/// Windows-only for now: on Mac/Linux there is no equivalent of MSFT_PhysicalDisk.
/// </summary>
public static class DriveHealthReader
{
    /// <summary>
    /// Every query in this class runs against this namespace, so both MSFT_PhysicalDisk and its
    /// reliability counter must be reachable from it.
    /// </summary>
    private const string Scope = @"\\.\root\Microsoft\Windows\Storage";

    /// <summary>
    /// Nullable fields mean "not supplied"; default(Counters) has Available false and every counter
    /// null, which is what a missing or unreadable counter yields.
    /// </summary>
    private readonly record struct Counters(
        bool Available,
        int? TemperatureC, int? TemperatureMaxC,
        int? Wear,
        long? PowerOnHours, long? StartStopCycles,
        long? ReadErrorsTotal, long? ReadErrorsUncorrected,
        long? WriteErrorsTotal, long? WriteErrorsUncorrected);

    public static IReadOnlyList<DriveHealth> ReadAll()
    {
        var result = new List<DriveHealth>();
        // Off Windows the answer is an empty list rather than an exception, so callers need no
        // platform check.
        if (!OperatingSystem.IsWindows()) return result;

        try
        {
            using var q = new ManagementObjectSearcher(Scope,
                "SELECT ObjectId, DeviceId, FriendlyName, SerialNumber, FirmwareVersion, " +
                "BusType, MediaType, Size, HealthStatus FROM MSFT_PhysicalDisk");

            using var disks = q.Get();
            foreach (ManagementObject disk in disks)
            using (disk)
            {
                // DeviceId arrives as a string; a missing or non-numeric one becomes -1, which
                // also makes the NVMe lookup below fail for that disk.
                int id = int.TryParse(disk["DeviceId"] as string, out var n) ? n : -1;

                // A null BusType becomes 0, which BusName reports as "Other" and which never
                // triggers the NVMe path.
                int busType = Convert.ToInt32(disk["BusType"] ?? 0);
                // BusTypeNVMe is 17 in the enum; not yet named in older storage headers.
                Counters c = ReadCounters(disk);

                // Must be initialised before the short-circuit below, because TryRead is skipped
                // on non-NVMe disks and nvme would otherwise be unassigned.
                NvmeHealthReading nvme = default;
                bool hasNvme = busType == 17 && NvmeHealth.TryRead(id, out nvme);
                // The reliability counter wins only when it is within 1–199 °C; 0 or out-of-range
                // readings fall back to NVMe, then to null.
                int? tempC = c.TemperatureC is > 0 and < 200 ? c.TemperatureC : hasNvme ? nvme.TemperatureC : null;
                // Unlike temperature, NVMe wear takes priority, and the reliability counter is
                // used only when the log page gives no value.
                int? wear  = (hasNvme ? nvme.PercentageUsed : null) ?? c.Wear;
                // The reliability counter usually doesn't even carry power-on hours, so the NVMe log page
                // is the only reason this column is ever filled in on a modern drive.
                long? powerOnHours = hasNvme && nvme.PowerOnHours is > 0 ? nvme.PowerOnHours : c.PowerOnHours;

                // Null strings become empty so the record never carries null names; a null
                // HealthStatus defaults to 5, which StatusName shows as "Unknown".
                result.Add(new DriveHealth(
                    id,
                    (disk["FriendlyName"] as string ?? "").Trim(),
                    NvmeHealth.PreferSerial(disk["SerialNumber"] as string, hasNvme ? nvme.Serial : null),
                    (disk["FirmwareVersion"] as string ?? "").Trim(),
                    BusName(busType),
                    MediaName(Convert.ToInt32(disk["MediaType"] ?? 0)),
                    (long)(disk["Size"] is ulong s ? s : 0),
                    StatusName(Convert.ToInt32(disk["HealthStatus"] ?? 5)),
                    CountersAvailable: c.Available || hasNvme,
                    TemperatureC: tempC,
                    TemperatureMaxC: c.TemperatureMaxC,
                    WearPercent: wear,
                    PowerOnHours: powerOnHours,
                    StartStopCycles: c.StartStopCycles,
                    ReadErrorsTotal: c.ReadErrorsTotal,
                    ReadErrorsUncorrected: c.ReadErrorsUncorrected,
                    WriteErrorsTotal: c.WriteErrorsTotal,
                    WriteErrorsUncorrected: c.WriteErrorsUncorrected));
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException or TypeInitializationException
                                       or PlatformNotSupportedException)
        {
            // Storage Management is WMI over DCOM; on an AD-managed endpoint, a Server Core install,
            // or a locked-down image it can be absent or blocked. Health is advisory — an empty list
            // is a valid answer.
        }

        // WMI returns disks in no fixed order; sorting by disk number keeps the list stable, and
        // any -1 entries come first.
        return result.OrderBy(d => d.DiskNumber).ToList();
    }

    /// <summary>
    /// Reads MSFT_StorageReliabilityCounter for a physical disk. The counter is a separate object
    /// tied back by object path; GetRelated is the supported way to walk it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Counters ReadCounters(ManagementObject disk)
    {
        try
        {
            // Only the first related counter is used; the return inside the loop ends the walk
            // after one object.
            using var related = disk.GetRelated("MSFT_StorageReliabilityCounter");
            foreach (ManagementBaseObject c in related)
            using (c)
            {
                return new Counters(
                    Available: true,
                    TemperatureC: Int(c, "Temperature"),
                    TemperatureMaxC: Int(c, "TemperatureMax"),
                    Wear: Int(c, "Wear"),
                    PowerOnHours: Long(c, "PowerOnHours"),
                    StartStopCycles: Long(c, "StartStopCycleCount"),
                    ReadErrorsTotal: Long(c, "ReadErrorsTotal"),
                    ReadErrorsUncorrected: Long(c, "ReadErrorsUncorrected"),
                    WriteErrorsTotal: Long(c, "WriteErrorsTotal"),
                    WriteErrorsUncorrected: Long(c, "WriteErrorsUncorrected"));
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                       or UnauthorizedAccessException)
        { }

        // Reached when no counter is related or the lookup failed; Available stays false so the
        // caller can tell "no data" from zeros.
        return default;
    }

    [SupportedOSPlatform("windows")]
    private static int? Int(ManagementBaseObject o, string name)
    {
        var v = Long(o, name);
        // Values above int.MaxValue are clamped rather than wrapped, so a large counter never
        // turns negative.
        return v is null ? null : (int)Math.Min(v.Value, int.MaxValue);
    }

    /// <summary>
    /// Reads a counter as a long. A management stack can hand back signed types, so treat anything
    /// negative as "not supplied" rather than a huge unsigned.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static long? Long(ManagementBaseObject o, string name)
    {
        try
        {
            var raw = o[name];
            if (raw is null) return null;
            // Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue; that is
            // caught below and reported as null.
            long v = Convert.ToInt64(raw);
            return v >= 0 ? v : null;
        }
        catch (Exception ex) when (ex is ManagementException or OverflowException
                                       or InvalidCastException or FormatException)
        {
            return null;
        }
    }

    private static string StatusName(int v) => v switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };
    private static string MediaName(int v) => v switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };
    private static string BusName(int v) => v switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 5 => "SSA", 6 => "Fibre Channel",
        7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        17 => "NVMe", _ => "Other"
    };
}
