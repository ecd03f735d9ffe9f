namespace DraraTo.Core.Disk;

/// <summary>
/// Identifies a volume from its boot sector. A BitLocker volume is
/// reported as BitLocker even though there is nothing to recover until you have the key — the
/// scanner does not get to guess what's underneath.
/// </summary>
public static class FileSystemDetector
{
    /// <summary>The first 68 KiB: boot sector, GPT, backup boot sector, and a comfortable margin.</summary>
    public const int ProbeBytes = 512 * 128 + 4096;

    /// <summary>The GUID that marks a BitLocker volume.</summary>
    private static readonly byte[] BitLockerGuid =
    [
        0x3B, 0xD6, 0x67, 0x49, 0x29, 0x2E, 0xD8, 0x4A,
        0x83, 0x99, 0xF6, 0xA3, 0x39, 0xE3, 0xD0, 0x01
    ];

    public static FileSystemKind Detect(IBlockDevice device)
    {
        var data = device.ReadBytes(0, ProbeBytes);
        return data.Length >= 512 ? Detect(data) : FileSystemKind.Unknown;
    }

    public static FileSystemKind Detect(ReadOnlySpan<byte> probe)
    {
        if (probe.Length < 512) return FileSystemKind.Unknown;

        // OEMName is the 8 bytes that identify NTFS/FAT/exFAT; checking the first 512 bytes is
        // enough to tell them apart.
        var boot = probe[..512];
        // Bytes 3–10 of the boot sector hold the 8-byte OEM name; non-ASCII bytes decode to '?',
        // so they never match.
        var oem = System.Text.Encoding.ASCII.GetString(boot.Slice(3, 8));

        // Checked before NTFS and FAT so that an encrypted volume is never reported as the file
        // system its header imitates.
        if (oem == "-FVE-FS-") return FileSystemKind.BitLocker;

        // BitLocker To Go keeps a FAT OEMName in cleartext; the BitLocker GUID in the boot sector exposes it.
        // Without it an encrypted volume scans as healthy FAT.
        if (oem == "MSWIN4.1" && ContainsBitLockerGuid(boot)) return FileSystemKind.BitLocker;

        if (oem.StartsWith("NTFS", StringComparison.Ordinal)) return FileSystemKind.Ntfs;
        if (oem.StartsWith("EXFAT", StringComparison.Ordinal)) return FileSystemKind.ExFat;
        // Also accepts "FSRS" at offset 16 for volumes whose OEM field does not start with "ReFS".
        if (oem.StartsWith("ReFS", StringComparison.Ordinal) ||
            (probe.Length >= 20 && System.Text.Encoding.ASCII.GetString(probe.Slice(16, 4)) == "FSRS"))
            return FileSystemKind.ReFS;

        // FAT is tried only after every named OEM check, since NTFS and exFAT boot sectors also
        // begin with a jump opcode.
        var fat = DetectFat(boot);
        if (fat != FileSystemKind.Unknown) return fat;

        // ext, HFS+ and Btrfs key off offsets the 512-byte boot sector won't contain, hence the larger probe.
        if (probe.Length >= 1112 && probe[1080] == 0x53 && probe[1081] == 0xEF) return FileSystemKind.Ext;

        // Reads 2 bytes big-endian at 1024: 0x482B is "H+" and 0x4858 is "HX".
        if (probe.Length >= 1024 + 2)
        {
            // "H+"/"HX", big-endian, at the start of the volume header 1024 bytes in.
            ushort sig = (ushort)((probe[1024] << 8) | probe[1025]);
            if (sig is 0x4858 or 0x482B) return FileSystemKind.HfsPlus;
        }

        if (probe.Length >= 4 && probe.StartsWith("XFSB"u8)) return FileSystemKind.Xfs;

        // APFS container superblock: "NXSB" right after the 32-byte object header.
        if (probe.Length >= 32 + 4 && System.Text.Encoding.ASCII.GetString(probe.Slice(32, 4)) == "NXSB")
            return FileSystemKind.Apfs;

        // The Btrfs magic sits 64 bytes into the superblock at 64 KiB (65536 + 64 = 65600), which
        // is why ProbeBytes reaches past 64 KiB.
        if (probe.Length >= 65600 + 8 && System.Text.Encoding.ASCII.GetString(probe.Slice(65600, 8)) == "_BHRfS_M")
            return FileSystemKind.Btrfs;

        return FileSystemKind.Unknown;
    }

    /// <summary>Whether the BitLocker GUID appears anywhere in the boot sector.</summary>
    private static bool ContainsBitLockerGuid(ReadOnlySpan<byte> boot) =>
        boot.IndexOf((ReadOnlySpan<byte>)BitLockerGuid) >= 0;

    private static FileSystemKind DetectFat(ReadOnlySpan<byte> bootSector)
    {
        // 0xEB/0xE9 are the x86 jump opcodes every FAT boot sector begins with.
        if (bootSector[0] != 0xEB && bootSector[0] != 0xE9) return FileSystemKind.Unknown;

        ushort bytesPerSector = BitConverter.ToUInt16(bootSector.Slice(11, 2));
        byte sectorsPerCluster = bootSector[13];
        ushort reservedSectors = BitConverter.ToUInt16(bootSector.Slice(14, 2));
        byte fatCount = bootSector[16];

        // sectorsPerCluster & (sectorsPerCluster - 1) is zero only for powers of two, e.g. 8 & 7 =
        // 0 but 6 & 5 = 4.
        bool sane = bytesPerSector is 512 or 1024 or 2048 or 4096
                 && sectorsPerCluster != 0
                 && (sectorsPerCluster & (sectorsPerCluster - 1)) == 0
                 && reservedSectors != 0
                 && fatCount is >= 1 and <= 2;
        if (!sane) return FileSystemKind.Unknown;

        // The jump opcode alone is not enough — the BPB geometry has to make arithmetic sense too.
        ushort rootEntries = BitConverter.ToUInt16(bootSector.Slice(17, 2));
        uint totalSectors16 = BitConverter.ToUInt16(bootSector.Slice(19, 2));
        // FAT32 stores 0 in the 16-bit total and puts the real count at offset 32; the 32-bit
        // field is read only in that case.
        uint totalSectors32 = totalSectors16 == 0 ? BitConverter.ToUInt32(bootSector.Slice(32, 4)) : 0;
        uint fatSectors16 = BitConverter.ToUInt16(bootSector.Slice(22, 2));
        uint fatSectors32 = fatSectors16 == 0 ? BitConverter.ToUInt32(bootSector.Slice(36, 4)) : 0;

        uint totalSectors = totalSectors16 != 0 ? totalSectors16 : totalSectors32;
        uint fatSectors = fatSectors16 != 0 ? fatSectors16 : fatSectors32;
        if (totalSectors == 0 || fatSectors == 0) return FileSystemKind.Unknown;

        // Rounds up to whole sectors: 512 root entries × 32 bytes at 512 bytes per sector gives 32
        // sectors; FAT32 has 0 entries and so 0 sectors.
        uint rootDirSectors = (uint)((rootEntries * 32 + bytesPerSector - 1) / bytesPerSector);
        // Computed in long so a header that claims more overhead than total sectors goes negative
        // instead of wrapping as uint.
        long dataSectors = totalSectors - (reservedSectors + (long)fatCount * fatSectors + rootDirSectors);
        if (dataSectors <= 0) return FileSystemKind.Unknown;

        long clusters = dataSectors / sectorsPerCluster;
        return clusters switch
        {
            < 4085 => FileSystemKind.Fat12,   // Microsoft's boundaries, defined in clusters not bytes
            < 65525 => FileSystemKind.Fat16,
            _ => FileSystemKind.Fat32
        };
    }

    /// <summary>Whether the quick scan supports this file system.</summary>
    public static bool SupportsQuickScan(FileSystemKind kind) =>
        kind is FileSystemKind.Ntfs or FileSystemKind.Fat12 or FileSystemKind.Fat16
             or FileSystemKind.Fat32 or FileSystemKind.ExFat or FileSystemKind.Ext
             or FileSystemKind.HfsPlus or FileSystemKind.Apfs;

    public static string DisplayName(FileSystemKind kind) => kind switch
    {
        FileSystemKind.Ntfs => "NTFS",
        FileSystemKind.Fat12 => "FAT12",
        FileSystemKind.Fat16 => "FAT16",
        FileSystemKind.Fat32 => "FAT32",
        FileSystemKind.ExFat => "exFAT",
        FileSystemKind.Ext => "ext2/3/4",
        FileSystemKind.HfsPlus => "HFS+",
        FileSystemKind.ReFS => "ReFS",
        FileSystemKind.Btrfs => "Btrfs",
        FileSystemKind.Xfs => "XFS",
        FileSystemKind.Apfs => "APFS",
        FileSystemKind.BitLocker => "BitLocker (encrypted)",
        _ => "Unknown"
    };
}
