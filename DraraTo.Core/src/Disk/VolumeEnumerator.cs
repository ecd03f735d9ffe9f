/*
 * Builds the drive picker's list of scan targets in two passes: first each ready or unready fixed
 * or removable volume reported by DriveInfo, then each physical disk as a whole followed by its
 * partitions that have no drive letter. One WMI pass in MapDriveLettersToDisks supplies both the
 * disk list and the letter-to-disk map, and both passes share that result. File systems are read
 * from boot sectors through raw device handles, with the OS format name as the fallback. When WMI
 * is unavailable the maps come back empty, so volumes are still listed with drive-type-only kinds
 * but no physical disk entries appear.
 */
using System.IO;
using System.Management;

namespace DraraTo.Core.Disk;

/// <summary>
/// Enumerates physical disks and the volumes on them for the GUI's drive picker.
/// This path is Windows-specific: it combines the .NET drive enumeration with
/// WMI queries to tell fixed disks, USB sticks and SD cards apart, and to map
/// each volume to the physical disk it lives on.
/// </summary>
public static class VolumeEnumerator
{
    public static IReadOnlyList<ScanTarget> EnumerateVolumes()
    {
        // The disks list filled here is reused at the end for the physical-disk entries, so WMI is
        // queried only once for both passes.
        var letterToDisk = MapDriveLettersToDisks(out var disks);
        var targets = new List<ScanTarget>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            // CD, network and RAM drives are not offered as targets.
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
                continue;

            // DriveInfo names look like "D:\"; trimming gives "D:", the key form used by the WMI
            // map and the raw device path.
            var letter = drive.Name.TrimEnd('\\');
            var ready = drive.IsReady;
            // disk stays null when WMI gave no mapping for this letter, and ResolveKind then
            // decides from the drive type alone.
            letterToDisk.TryGetValue(letter, out var disk);

            var kind = ResolveKind(drive.DriveType, disk);
            // VolumeLabel is only read on a ready drive, because reading it from one that is not
            // ready raises an IOException.
            var label = ready && drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : "Local Disk";
            var devicePath = @"\\.\" + letter;

            var fileSystem = FileSystemKind.Unknown;
            // The OS total size is a starting value; a positive raw device length replaces it
            // below.
            long size = ready ? drive.TotalSize : 0;
            try
            {
                using var raw = new RawDiskReader(devicePath);
                fileSystem = FileSystemDetector.Detect(raw);       // authoritative: reads the volume boot sector
                if (raw.Length > 0) size = raw.Length;
            }
            catch (IOException)
            {
                // DriveFormat is likewise readable only on a ready drive, so an unready drive
                // whose raw read failed stays Unknown.
                if (ready) fileSystem = ParseFormatName(drive.DriveFormat); // fall back to the OS name
            }

            // When detection found nothing on a ready drive, the OS format string is shown
            // verbatim; otherwise the detected kind's display name is used.
            var format = fileSystem == FileSystemKind.Unknown && ready ? drive.DriveFormat : FileSystemDetector.DisplayName(fileSystem);
            // A size of 0, as on an unready drive whose raw open failed, is shown as "not ready"
            // rather than "0 B".
            var sizeText = size > 0 ? FormatSize(size) : "not ready";

            targets.Add(new ScanTarget(
                DevicePath: devicePath,
                StartOffset: 0,
                Length: size,
                FileSystem: fileSystem,
                DisplayName: $"{letter} {label} · {format} · {sizeText}",
                Kind: kind,
                DriveLetter: letter,
                PhysicalDiskNumber: disk?.Index ?? -1,
                FreeBytes: ready ? drive.TotalFreeSpace : -1,
                Label: label));
        }

        // Physical disks and unmounted partitions come after all lettered volumes.
        targets.AddRange(EnumeratePhysicalDisks(disks, letterToDisk));
        return targets;
    }

    /// <summary>
    /// Lists every physical disk as its own target — whole-disk first, then one
    /// extra entry per partition found in its MBR/GPT.
    /// </summary>
    private static IEnumerable<ScanTarget> EnumeratePhysicalDisks(
        List<DiskInfo> disks, Dictionary<string, DiskInfo> letterToDisk)
    {
        foreach (var disk in disks.OrderBy(d => d.Index))
        {
            var devicePath = $@"\\.\PhysicalDrive{disk.Index}";
            // WMI's size is kept unless the raw device reports a positive length.
            long totalLength = disk.Size;
            var partitions = new List<PartitionEntry>();

            try
            {
                using var raw = new RawDiskReader(devicePath);
                if (raw.Length > 0) totalLength = raw.Length;
                // If opening or parsing throws an IOException, partitions remains the empty list,
                // so only the whole-disk entry is produced.
                partitions = PartitionTable.Read(raw).ToList();
            }
            catch (IOException)
            {
                // Leave size to WMI; disks we cannot open simply get no partitions listed.
            }

            var model = string.IsNullOrWhiteSpace(disk.Model) ? "Physical disk" : disk.Model.Trim();
            yield return new ScanTarget(
                DevicePath: devicePath,
                StartOffset: 0,
                Length: totalLength,
                FileSystem: FileSystemKind.Unknown,
                DisplayName: $"Disk {disk.Index}: {model} · whole disk · {FormatSize(totalLength)}",
                Kind: TargetKind.PhysicalDisk,
                DriveLetter: null,
                PhysicalDiskNumber: disk.Index,
                FreeBytes: -1,
                Label: null);

            // Partitions that already carry a drive letter were listed in the volume pass and are
            // filtered out by their starting byte offset.
            var mountedOffsets = MountedPartitionOffsets(disk.Index);

            foreach (var part in partitions)
            {
                // Partitions under 1 << 20 bytes (1,048,576, that is 1 MiB) are skipped as too
                // small to be listed.
                if (mountedOffsets.Contains(part.StartOffset) || part.Length < 1 << 20) continue;

                // Identify the file system directly from the partition's own boot sector.
                FileSystemKind fileSystem = FileSystemKind.Unknown;
                try
                {
                    using var raw = new RawDiskReader(devicePath);
                    // ownsInner is false so disposing the slice leaves the raw reader to its own
                    // using; each partition reopens the disk.
                    using var slice = new OffsetBlockDevice(raw, part.StartOffset, part.Length, ownsInner: false);
                    fileSystem = FileSystemDetector.Detect(slice);
                }
                catch (IOException) { /* leave unknown */ }

                // A named partition shows its name with the type name in parentheses; an unnamed
                // one shows just the type name.
                var tag = part.Name == null ? part.TypeName : $"{part.Name} ({part.TypeName})";
                yield return new ScanTarget(
                    DevicePath: devicePath,
                    StartOffset: part.StartOffset,
                    Length: part.Length,
                    FileSystem: fileSystem,
                    DisplayName: $"Disk {disk.Index}, partition {part.Index + 1}: {tag} · no drive letter · {FileSystemDetector.DisplayName(fileSystem)} · {FormatSize(part.Length)}",
                    Kind: TargetKind.Partition,
                    DriveLetter: null,
                    PhysicalDiskNumber: disk.Index,
                    FreeBytes: -1,
                    Label: null);
            }
        }
    }

    /// <summary>Drive letters (D:) of the volumes that live on the given physical disk.</summary>
    public static IReadOnlySet<string> DriveLettersOnDisk(int diskIndex) =>
        MapDriveLettersToDisks(out _)
            .Where(kv => kv.Value.Index == diskIndex)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Starting offsets of a disk's partitions that are currently mounted.</summary>
    private static HashSet<long> MountedPartitionOffsets(int diskIndex)
    {
        var mounted = new HashSet<long>();
        // Off Windows the set is empty, so no partition is filtered as mounted.
        if (!OperatingSystem.IsWindows()) return mounted;

        try
        {
            using var partitions = new ManagementObjectSearcher(
                $"SELECT DeviceID, StartingOffset FROM Win32_DiskPartition WHERE DiskIndex={diskIndex}");
            using var partitionList = partitions.Get();
            foreach (ManagementObject part in partitionList)
            {
                // Each ManagementObject from the enumeration is disposed at the end of its
                // iteration.
                using var partition = part;
                var deviceId = part["DeviceID"];
                using var logical = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{deviceId}'}} WHERE AssocClass = Win32_LogicalDiskToPartition");
                using var volumes = logical.Get();
                // A partition counts as mounted only when at least one logical disk is associated
                // with it and WMI returned its StartingOffset as a ulong.
                if (volumes.Count > 0 && part["StartingOffset"] is ulong offset)
                    mounted.Add((long)offset);
            }
        }
        catch (Exception ex) when (ex is ManagementException or TypeInitializationException or DllNotFoundException
            or PlatformNotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { /* WMI unavailable (e.g. startup under a limited token): skip this refinement */ }

        return mounted;
    }

    /// <summary>
    /// Maps each drive letter (D:) to the physical disk that hosts it, using the
    /// Win32_LogicalDiskToPartition WMI association: volume -> partition -> disk.
    /// </summary>
    private static Dictionary<string, DiskInfo> MapDriveLettersToDisks(out List<DiskInfo> disks)
    {
        // Letters compare case-insensitively, so "d:" and "D:" find the same disk.
        var letterToDisk = new Dictionary<string, DiskInfo>(StringComparer.OrdinalIgnoreCase);
        disks = new List<DiskInfo>();
        if (!OperatingSystem.IsWindows()) return letterToDisk;

        try
        {
            using var diskSearcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Index, Model, Size, InterfaceType, MediaType FROM Win32_DiskDrive");
            using var diskList = diskSearcher.Get();
            foreach (ManagementObject d in diskList)
            {
                using var diskObject = d;
                // Missing Model, InterfaceType or MediaType become empty strings, and a Size that
                // is not a ulong becomes 0.
                disks.Add(new DiskInfo(
                    Index: Convert.ToInt32(d["Index"]),
                    Model: d["Model"] as string ?? "",
                    Size: d["Size"] is ulong sz ? (long)sz : 0,
                    InterfaceType: d["InterfaceType"] as string ?? "",
                    MediaType: d["MediaType"] as string ?? ""));
            }

            var diskByIndex = disks.ToDictionary(x => x.Index);

            using var associations = new ManagementObjectSearcher(
                "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition");
            using var associationList = associations.Get();
            foreach (ManagementObject assoc in associationList)
            {
                using var association = assoc;
                // These are WMI object paths, not plain IDs; the disk number and drive letter are
                // pulled out of them with the regexes below.
                var antecedent = assoc["Antecedent"] as string ?? "";  // ...DiskPartition DeviceID="Disk #N, Partition #M"
                var dependent = assoc["Dependent"] as string ?? "";    // ...LogicalDisk DeviceID="D:"

                // For an Antecedent containing Disk #1, Partition #0 this captures 1; for a
                // Dependent containing DeviceID="E:" the second regex captures E:.
                var diskMatch = System.Text.RegularExpressions.Regex.Match(antecedent, @"Disk #(\d+),");
                var volMatch = System.Text.RegularExpressions.Regex.Match(dependent, @"DeviceID=""([A-Za-z]:)""");
                // An association whose disk index is not in the queried disk list is dropped.
                if (diskMatch.Success && volMatch.Success
                    && diskByIndex.TryGetValue(int.Parse(diskMatch.Groups[1].Value), out var hostDisk))
                {
                    // If two associations name the same letter, the later one overwrites the
                    // earlier.
                    letterToDisk[volMatch.Groups[1].Value] = hostDisk;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or TypeInitializationException or DllNotFoundException
            or PlatformNotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // WMI unavailable (e.g. startup under a limited token): fall back to drive-type-only
            // detection below.
        }

        return letterToDisk;
    }

    private static TargetKind ResolveKind(DriveType driveType, DiskInfo? disk)
    {
        // A null disk counts as not USB.
        bool isUsbInterface = disk != null && disk.InterfaceType.Equals("USB", StringComparison.OrdinalIgnoreCase);

        // A removable drive not on a USB interface is classed as an SD card.
        if (driveType == DriveType.Removable)
            return isUsbInterface ? TargetKind.RemovableUsb : TargetKind.SdCard;

        // A fixed drive is still reported as removable USB when it sits on a USB interface or its
        // WMI media type mentions External.
        if (isUsbInterface || (disk != null && disk.MediaType.Contains("External", StringComparison.OrdinalIgnoreCase)))
            return TargetKind.RemovableUsb;

        return TargetKind.FixedDisk;
    }

    /// <summary>
    /// Matching is case-insensitive; plain "FAT" maps to Fat16, and any other name gives Unknown.
    /// </summary>
    private static FileSystemKind ParseFormatName(string format) => format.ToUpperInvariant() switch
    {
        "NTFS" => FileSystemKind.Ntfs,
        "FAT32" => FileSystemKind.Fat32,
        "FAT16" or "FAT" => FileSystemKind.Fat16,
        "FAT12" => FileSystemKind.Fat12,
        "EXFAT" => FileSystemKind.ExFat,
        _ => FileSystemKind.Unknown,
    };

    private sealed record DiskInfo(int Index, string Model, long Size, string InterfaceType, string MediaType);

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, then prints at most one
    /// decimal: 1,572,864 gives "1.5 MB", 1,048,576 gives "1 MB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes; int u = 0;
        // The cap at the last unit keeps the index in range, so very large sizes are shown as
        // thousands of TB; values below 1024, negatives included, stay in bytes.
        while (size >= 1024 && u < units.Length - 1) { size /= 1024; u++; }
        return $"{size:0.#} {units[u]}";
    }
}
