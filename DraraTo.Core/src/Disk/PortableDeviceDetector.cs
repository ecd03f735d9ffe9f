using System.Runtime.InteropServices;

namespace DraraTo.Core.Disk;

public static class PortableDeviceDetector
{
    public static IReadOnlyList<string> ConnectedPhones()
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) return names;

        // Manufacturer-independent: Windows registers every MTP device as a WPD device from
        // the built-in portable-device enumerator, whatever brand it is, and as an Image (PTP)
        // device when another driver's stack sits on top of Microsoft's. Service and internal
        // endpoints are excluded, so enumerating as Image doesn't list the same phone twice.
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PNPClass, Status, PNPDeviceID FROM Win32_PnPEntity " +
                "WHERE PNPClass = 'WPD' OR PNPClass = 'Image'");
            using var devices = searcher.Get();
            foreach (System.Management.ManagementObject device in devices)
            {
                // Each ManagementObject holds a COM reference; it is disposed per item, including
                // skipped ones.
                using var _ = device;
                if (device["Name"] is not string name || device["Status"] as string != "OK") continue;
                if (((device["PNPDeviceID"] as string) ?? "").StartsWith(@"SWD\WPDBUSENUM", StringComparison.OrdinalIgnoreCase))
                    continue; // WPD service endpoint paired with the real device
                if (device["PNPClass"] as string == "Image" && !name.Contains("Apple", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("iPad", StringComparison.OrdinalIgnoreCase))
                    continue; // plain still-image cameras are the camera path's job
                // Names are de-duplicated because one phone can show up under both WPD and Image.
                if (!names.Contains(name)) names.Add(name);
            }
        }
        catch (Exception ex) when (ex
            is System.Management.ManagementException or TypeInitializationException
            or DllNotFoundException or PlatformNotSupportedException
            or COMException or UnauthorizedAccessException)
        { }

        return names;
    }
}
