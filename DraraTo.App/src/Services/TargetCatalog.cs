using DraraTo.Core.Disk;

namespace DraraTo.App.Services;

/// <summary>
/// Everything the Home page can offer as a scan target: the drives and volumes Windows reports,
/// the disk images the user opened, and the deleted partitions the partition search found. One
/// instance is shared through <see cref="AppServices"/>, so the lists outlive page navigation.
/// </summary>
public sealed class TargetCatalog
{
    private IReadOnlyList<ScanTarget> _devices = [];
    private readonly List<ScanTarget> _images = [];
    private IReadOnlyList<ScanTarget> _found = [];

    /// <summary>Raised after any of the lists changed.</summary>
    public event Action? Changed;

    /// <summary>True once the drives have been listed successfully at least once.</summary>
    public bool HasLoaded { get; private set; }

    /// <summary>Volumes, whole disks and their unlettered partitions, from the last refresh.</summary>
    public IReadOnlyList<ScanTarget> Devices => _devices;

    /// <summary>Disk images opened in this session, in the order they were opened.</summary>
    public IReadOnlyList<ScanTarget> Images => _images;

    /// <summary>Deleted partitions from the last partition search that ran to the end.</summary>
    public IReadOnlyList<ScanTarget> Found => _found;

    /// <summary>
    /// Lists the drives again. Enumeration asks WMI and reads every boot sector, which takes
    /// seconds, so it runs on a worker thread; a failure leaves the previous list and reaches the
    /// caller.
    /// </summary>
    public async Task RefreshAsync()
    {
        _devices = await Task.Run(VolumeEnumerator.EnumerateVolumes);
        HasLoaded = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Opens a disk image file as a target and adds it to <see cref="Images"/>. Opening the same
    /// file again replaces its entry. Throws IOException, UnauthorizedAccessException or
    /// InvalidDataException when the file cannot be read as an image.
    /// </summary>
    public ScanTarget AddImage(string path)
    {
        ScanTarget target = ScanTarget.FromImageFile(path);
        _images.RemoveAll(t => string.Equals(t.DevicePath, target.DevicePath, StringComparison.OrdinalIgnoreCase));
        _images.Add(target);
        Changed?.Invoke();
        return target;
    }

    /// <summary>Replaces the deleted partitions with the result of a finished search.</summary>
    public void SetFound(List<ScanTarget> found)
    {
        _found = found;
        Changed?.Invoke();
    }
}
