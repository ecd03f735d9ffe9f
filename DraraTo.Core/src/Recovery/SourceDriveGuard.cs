using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using DraraTo.Core.Disk;

namespace DraraTo.Core.Recovery;

/// <summary>
/// Safety guard for recovery (non-image) scans: the read source is a raw
/// \\.\PhysicalDriveN or /dev/diskN, but it is only safe to *write* the recovered
/// copy to a different physical disk — otherwise we overwrite the very sectors we
/// are trying to read back.
/// </summary>
public static class SourceDriveGuard
{
    /// <summary>
    /// Throws if <paramref name="destinationPath"/> is unverifiable or on the
    /// same physical disk as <paramref name="source"/>. No-op for disk-image sources.
    /// </summary>
    public static void EnsureSafeDestination(ScanTarget source, string destinationPath)
    {
        if (source.IsImage) return; // image/container/virtual source

        // macOS: compare physical whole disks, not drive letters (there are none).
        // Proven the same way as Windows — a virtual/container volume can never
        // prove itself on a different physical disk, so a refused proof stops.
        if (OperatingSystem.IsMacOS())
        {
            // GetFullPath and the walk up to an existing ancestor are needed because the
            // destination folder may not exist yet, and only an existing path can be looked up for
            // its disk. Reaching the root without finding one throws rather than guessing.
            var existing = System.IO.Path.GetFullPath(destinationPath);
            while (!System.IO.Directory.Exists(existing) && !System.IO.File.Exists(existing))
                existing = System.IO.Path.GetDirectoryName(existing)
                    ?? throw new System.IO.IOException("Cannot identify the destination volume.");
            var src = MacDiskInfo.Read(source.DevicePath);
            var dst = MacDiskInfo.Read(existing);
            if (!src.Physical || !dst.Physical)
                throw new System.InvalidOperationException(
                    "Cannot prove that these virtual/container volumes use different physical disks. Recover from a disk image instead.");
            // Volumes on the same whole disk share sectors even when their mount points differ, so
            // the whole-disk identity is the value compared, not the path.
            if (src.WholeDisk == dst.WholeDisk)
                throw new System.InvalidOperationException(
                    "Save to a different physical disk from the source.");
            return;
        }

        // On macOS the code above always returns first, so this point is reached only off macOS.
        // Off Windows the letter lookup returns null, so every destination takes the UNC branch
        // below.
        var destLetter = VolumeLetterOf(destinationPath);
        if (destLetter is null)
        {
            // No drive letter, e.g. a UNC share "\\server\share". Unless it can be
            // shown to be on another machine, we cannot prove the destination is on
            // a different physical disk. Refuse — and say WHY, so the user knows what
            // to fix. Silently allowing it would let a recovery overwrite the very
            // sectors it is reading.
            string full;
            // The path is normalised before any prefix test, so relative or mixed forms reach the
            // checks below in a single shape.
            try { full = System.IO.Path.GetFullPath(destinationPath); }
            catch (System.Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
            { throw new System.InvalidOperationException("Cannot identify which disk this destination is on. Save to a drive letter on a different physical disk."); }

            // A UNC path pointing at the machine's own admin share (\\<this-pc>\C$)
            // is the same volume being written to — that is recovery over the source,
            // so it must run through the drive-letter check below, not be waved through.
            if (TryLocalShareLetter(full, out var letter))
            {
                // From here an admin-share path is treated exactly like a drive-letter path,
                // including the physical-disk check.
                destLetter = letter;
            }
            else if (full.StartsWith(@"\\", StringComparison.Ordinal)
                     && !full.StartsWith(@"\\.\", StringComparison.Ordinal)
                     && !full.StartsWith(@"\\?\", StringComparison.Ordinal)
                     && !IsLocalHost(UncHost(full)))
            {
                // A UNC path to ANOTHER computer is on a physical disk of that other
                // machine — by definition not the local disk being recovered. A \\.\
                // or \\?\ path (raw device / volume GUID) is NOT this — it names a disk
                // the local way, so it falls through to be refused below.

                return;
            }
            else
            { throw new System.InvalidOperationException("Cannot identify which disk this destination is on. Save to a drive letter on a different physical disk."); }
        }

        // The letter check runs before the disk check so the user gets the plainer message when
        // both would fail.
        if (source.DriveLetter is not null
            && string.Equals(destLetter, source.DriveLetter, StringComparison.OrdinalIgnoreCase))
            throw new System.InvalidOperationException(
                $"'{destinationPath}' is on {source.DriveLetter}, the drive being recovered. " +
                "Save to a different drive (another disk or a USB stick) so nothing is overwritten.");

        // This also catches a different letter on the same disk, e.g. source C: and destination D:
        // where both partitions sit on disk 0. A negative disk number skips the check.
        if (source.PhysicalDiskNumber >= 0 && VolumeEnumerator.DriveLettersOnDisk(source.PhysicalDiskNumber).Contains(destLetter))
            throw new System.InvalidOperationException(
                $"'{destinationPath}' is on physical disk {source.PhysicalDiskNumber}, the disk being recovered. " +
                "Save to a different physical drive.");
    }

    /// <summary>
    /// Resolve the drive letter a write path targets. Uses the Win32 path-aware
    /// <c>GetVolumePathName</c>, which understands substituted drives, mounted
    /// folders, UNC shares and case — unlike a naive substring match.
    /// Returns e.g. "D:"; null if the path has no drive letter or cannot be resolved.
    /// </summary>
    public static string? VolumeLetterOf(string path)
    {
        if (!OperatingSystem.IsWindows()) return null; // non-Windows handled elsewhere
        try
        {
            // 260 characters is the classic Windows path limit. A longer volume root makes the
            // call fail, and the code falls back to the path root.
            var buf = new StringBuilder(260);
            var full = System.IO.Path.GetFullPath(path);
            string root;
            if (!NativeMethods.GetVolumePathName(full, buf, (uint)buf.Capacity))
                // No volume for this path — fall back to the path *root*.
                root = System.IO.Path.GetPathRoot(full) ?? "";
            else
                root = buf.ToString(); // "C:\" or a UNC share root
            // Only a root of the form "X:" yields a letter, e.g. "d:\" gives "D:". A UNC root such
            // as "\\srv\share\" gives null.
            return root.Length >= 2 && root[1] == ':' ? root.Substring(0, 2).ToUpperInvariant() : null;
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.PathTooLongException or NotSupportedException)
        { return null; }
    }

    private static string? UncHost(string full)
    {
        if (!full.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        // For "\\host\share\dir" this leaves "host\share\dir", and the host is the text before the
        // first backslash. A bare "\\host" returns the whole remainder.
        var rest = full.Substring(2);
        var slash = rest.IndexOf('\\');
        return slash < 0 ? rest : rest.Substring(0, slash);
    }

    /// <summary>
    /// This machine by any of its spellings: localhost, its bare, DNS and fully qualified names,
    /// and any loopback or own LAN address, since each reaches the same local disks.
    /// </summary>
    private static bool IsLocalHost(string? host) =>
        host is not null && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || (IPGlobalProperties.GetIPGlobalProperties() is var me
                && (host.Equals(me.HostName, StringComparison.OrdinalIgnoreCase)
                    || host.TrimEnd('.').Equals($"{me.HostName}.{me.DomainName}", StringComparison.OrdinalIgnoreCase)))
            || (IPAddress.TryParse(host, out var address) && (IPAddress.IsLoopback(address)
                || NetworkInterface.GetAllNetworkInterfaces().Any(n => n.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address))))));

    /// <summary>A UNC path to this computer's own administrative share ("\\thispc\C$")
    /// is the local volume being written to, so it must hit the drive-letter check
    /// rather than be treated as an off-machine share. Other shares stay off-machine.</summary>
    private static bool TryLocalShareLetter(string full, out string letter)
    {
        letter = "";
        if (!IsLocalHost(UncHost(full))) return false;

        var rest = full.Substring(2);            // host\share\...
        var slash = rest.IndexOf('\\');
        // This requires a non-empty share name after the host. "\\host\" with nothing after it is
        // not treated as an admin share.
        if (slash < 0 || slash + 1 >= rest.Length) return false;
        var share = rest[(slash + 1)..];         // share\...
        var next = share.IndexOf('\\');
        if (next >= 0) share = share.Substring(0, next);   // just the share name

        // Only the administrative drive share ("C$") maps back to a drive letter.
        // Any other share ("Public", a comms folder, ...) is left to the off-machine
        // path.
        if (share.Length == 2 && share[1] == '$' && char.IsLetter(share[0]))
        {
            letter = $"{char.ToUpperInvariant(share[0])}:";
            return true;
        }
        return false;
    }
}
