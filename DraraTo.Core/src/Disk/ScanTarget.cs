namespace DraraTo.Core.Disk;

/// <summary>
/// One thing to scan: a raw device or volume such as <c>\\.\C:</c> or <c>\\.\PhysicalDrive0</c>,
/// or a <see cref="TargetKind.DiskImage">disk image</see> that has been imported as a target.
/// </summary>
public sealed record ScanTarget(
    string DevicePath,
    long StartOffset,
    long Length,
    FileSystemKind FileSystem,
    string DisplayName,
    TargetKind Kind,
    string? DriveLetter = null,
    int PhysicalDiskNumber = -1,
    long FreeBytes = -1,
    string? Label = null)
{
    /// <summary>Display name of the detected filesystem.</summary>
    public string FileSystemName => FileSystemDetector.DisplayName(FileSystem);

    /// <summary>True for disk images; these have no underlying Windows volume to protect or repair.</summary>
    public bool IsImage => Kind == TargetKind.DiskImage;

    /// <summary>Opens the target's block device, positioned so offset 0 is the start of the volume.</summary>
    public IBlockDevice Open()
    {
        // Images are read with 512-byte sectors; live targets use the macOS reader or the raw disk
        // reader by platform.
        var device = IsImage
            ? (IBlockDevice)new ImageFileDevice(DevicePath, 512)
            : OperatingSystem.IsMacOS() ? new MacBlockDevice(DevicePath) : new RawDiskReader(DevicePath);
        // && binds tighter than ||, so this wraps when the volume starts past zero, or when Length
        // is shorter than a known device length. A zero Length or an unknown device length alone
        // keeps the whole device.
        if (StartOffset > 0 || Length > 0 && device.Length > 0 && Length < device.Length)
            device = new OffsetBlockDevice(device, StartOffset, Length, true);
        return device;
    }

    /// <summary>Imports a disk image file as a scannable target, detecting its filesystem in place.</summary>
    public static ScanTarget FromImageFile(string path)
    {
        var length = new FileInfo(path).Length;
        FileSystemKind fileSystem;
        // The image is opened only for detection and closed again; Open reopens it later.
        using (var image = new ImageFileDevice(path, 512))
            fileSystem = FileSystemDetector.Detect(image);

        return new ScanTarget(
            path,
            StartOffset: 0,
            length,
            fileSystem,
            $"{Path.GetFileName(path)} (disk image, {FileSystemDetector.DisplayName(fileSystem)})",
            TargetKind.DiskImage);
    }
}
