/*
 * Names the filesystem found on a volume; Unknown is explicitly zero, so default(FileSystemKind)
 * means unrecognised.
 */
namespace DraraTo.Core.Disk;

public enum FileSystemKind
{
    Unknown = 0,
    Ntfs,
    Fat12,
    Fat16,
    Fat32,
    ExFat,
    Ext,
    HfsPlus,
    ReFS,
    Btrfs,
    Xfs,
    Apfs,
    BitLocker,
}
