using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DraraTo.Core.Recovery;

/// <summary>
/// Finds deleted files that Windows restore points (Volume Shadow Copies) still hold. Windows
/// only: the engine calls it only there, for a live volume with a drive letter.
/// </summary>
public static class ShadowCopyScanner
{
    /// <summary>
    /// The shadow copies of the volume behind <paramref name="driveLetter"/> ("E:" or "E:\"),
    /// newest first; empty when there are none or WMI cannot be asked.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<ShadowCopy> List(string driveLetter)
    {
        var list = new List<ShadowCopy>();
        string letter = driveLetter.TrimEnd(':', '\\') + ":";
        try
        {
            // Win32_ShadowCopy names its volume by GUID path (\\?\Volume{...}\), not by letter,
            // so the letter is turned into that path first.
            string? volumeId = null;
            using (var volumes = new ManagementObjectSearcher($"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{letter}'"))
            {
                foreach (ManagementObject volume in volumes.Get())
                using (volume)
                    volumeId = volume["DeviceID"] as string;
            }
            if (volumeId == null) return list;

            using var shadows = new ManagementObjectSearcher("SELECT DeviceObject, InstallDate, VolumeName FROM Win32_ShadowCopy");
            foreach (ManagementObject shadow in shadows.Get())
            using (shadow)
            {
                if (!string.Equals(shadow["VolumeName"] as string, volumeId, StringComparison.OrdinalIgnoreCase)) continue;
                if (shadow["DeviceObject"] is not string device) continue;
                // InstallDate is a CIM datetime; the converter gives it back as local time.
                var created = shadow["InstallDate"] is string cim ? ManagementDateTimeConverter.ToDateTime(cim) : DateTime.MinValue;
                // DeviceObject has no trailing backslash, and without one the path names the
                // device rather than the root folder of the snapshot.
                list.Add(new ShadowCopy(device.TrimEnd('\\') + "\\", created));
            }
        }
        catch (Exception ex) when (ex is ManagementException or TypeInitializationException or DllNotFoundException
            or PlatformNotSupportedException or UnauthorizedAccessException or COMException)
        { /* WMI unavailable or the process not elevated: no restore points are offered */ }

        // The engine's seen set lets the first restore point that holds a path win, so the newest
        // copy of a file is the one offered.
        list.Sort((a, b) => b.CreatedLocal.CompareTo(a.CreatedLocal));
        return list;
    }

    /// <summary>
    /// The files in the restore point at <paramref name="deviceRoot"/> that the live volume at
    /// <paramref name="liveRoot"/> no longer has, skipping paths already in <paramref name="seen"/>
    /// (and adding the ones returned). Each is read back from the restore point itself.
    /// </summary>
    public static IEnumerable<RecoveredFile> MissingFiles(string deviceRoot, string liveRoot, DateTime createdLocal,
        HashSet<string> seen, CancellationToken ct)
    {
        string root = Path.TrimEndingDirectorySeparator(deviceRoot) + Path.DirectorySeparatorChar;
        var walk = new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            // Folders the snapshot denies (System Volume Information, other users' profiles) are
            // passed over instead of ending the walk.
            IgnoreInaccessible = true,
            // Hidden and system files are user data too (AppData); only junctions are skipped,
            // since they point back into the volume and would loop.
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (var path in Directory.EnumerateFiles(root, "*", walk))
        {
            ct.ThrowIfCancellationRequested();
            string relative = path[root.Length..];
            if (File.Exists(Path.Combine(liveRoot, relative))) continue;
            // Keyed by the path on the volume, which is the same in every restore point.
            if (!seen.Add(relative)) continue;

            FileInfo info;
            try
            {
                info = new FileInfo(path);
                _ = info.Length; // reads the attributes now, so a file that vanished is skipped here
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            string folder = Path.GetDirectoryName(relative) ?? "";
            yield return new RecoveredFile
            {
                Name = info.Name,
                // The folder as it was on the live volume, written with backslashes like every
                // other scanner's paths.
                FolderPath = @"\" + folder.Replace(Path.DirectorySeparatorChar, '\\'),
                // RecoveredFileStream reads the bytes from OriginalFolder\Name inside the snapshot.
                OriginalFolder = info.DirectoryName,
                SizeBytes = info.Length,
                LastModified = info.LastWriteTime,
                Source = RecoverySource.ShadowCopy,
                Confidence = RecoveryConfidence.Good,
                Notes = $"From the restore point of {createdLocal:g}.",
            };
        }
    }
}
