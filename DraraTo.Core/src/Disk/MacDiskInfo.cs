/*
 * Asks macOS diskutil for a property-list description of a device path and turns it into a
 * MacDiskInfo. Standard output and standard error are drained together while the process runs, and
 * the process is killed after 15 seconds. A failed exit, missing dictionary, non-/dev/disk node,
 * missing whole-disk name or non-positive size all throw IOException.
 */
using System.Diagnostics;
using System.Xml.Linq;

namespace DraraTo.Core.Disk;

public sealed record MacDiskInfo(string DeviceNode, string WholeDisk, long Size, int SectorSize, string Name, bool Physical)
{
    public static MacDiskInfo Read(string path)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException();
        var p = Process.Start(new ProcessStartInfo("/usr/sbin/diskutil") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "info", "-plist", path } }) ?? throw new IOException("Could not run diskutil.");
        using (p)
        {
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall
            // diskutil until the timeout.
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(15000)) { p.Kill(); throw new IOException("Disk information timed out."); }
            var text = output.GetAwaiter().GetResult(); var err = error.GetAwaiter().GetResult();
            if (p.ExitCode != 0) throw new IOException("Could not identify the disk: " + err);
            var fields = XDocument.Parse(text).Root?.Element("dict")?.Elements().ToArray() ?? throw new IOException("Invalid disk information.");
            // The plist dict alternates key and value elements, so the value is the sibling after
            // the matching key; a missing key yields an empty string.
            string Get(string name) { for (var i = 0; i + 1 < fields.Length; i++) if (fields[i].Name.LocalName == "key" && fields[i].Value == name) return fields[i + 1].Value; return ""; }
            var node = Get("DeviceNode"); var whole = Get("ParentWholeDisk"); if (whole.Length == 0) whole = Get("DeviceIdentifier");
            if (!node.StartsWith("/dev/disk", StringComparison.Ordinal) || whole.Length == 0 || !long.TryParse(Get("TotalSize"), out var size) || size <= 0) throw new IOException("The selected source is not a readable disk or partition.");
            // An unparsable or out-of-range block size, such as 128, falls back to 512.
            var sector = int.TryParse(Get("DeviceBlockSize"), out var asked) && asked is >= 512 and <= 65536 ? asked : 512;
            // With no volume name, the device node doubles as the display name.
            var volume = Get("VolumeName"); return new MacDiskInfo(node, whole, size, sector, volume.Length > 0 ? volume : node, Get("VirtualOrPhysical") == "Physical");
        }
    }
}
