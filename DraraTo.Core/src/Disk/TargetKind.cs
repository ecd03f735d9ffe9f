namespace DraraTo.Core.Disk;

public enum TargetKind
{
    /// <summary>
    /// Members are numbered implicitly, so reordering changes any stored value.
    /// </summary>
    FixedDisk,
    RemovableUsb,
    SdCard,
    PhysicalDisk,
    /// <summary>A single volume.</summary>
    Partition,
    /// <summary>A disk image file opened as a virtual whole disk.</summary>
    DiskImage,
}
