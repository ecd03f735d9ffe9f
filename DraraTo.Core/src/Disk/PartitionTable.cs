/*
 * Reads the disk's partition layout as byte offsets and lengths, scaled by the device's sector
 * size. A valid 0x55AA boot signature is required first. If any MBR slot is type 0xEE, GPT is
 * tried: the primary, alternate and last-sector headers are parsed, and a checksum-valid one is
 * preferred. Otherwise, or when GPT yields nothing, the four MBR slots are read, and extended
 * slots are expanded through their EBR chain. One index counter numbers the entries in the order
 * they are found.
 */
using System.Buffers.Binary;

namespace DraraTo.Core.Disk;

/// <param name="Name">GPT partition name when one was set ("Data", "Recovery"…).</param>
public sealed record PartitionEntry(int Index, long StartOffset, long Length, string TypeName, string? Name);

public static class PartitionTable
{
    /// <summary>
    /// Parsed type GUIDs are compared against these to name entries, and any other GUID is reported
    /// as "Other".
    /// </summary>
    private static readonly Guid MicrosoftBasicData = Guid.Parse("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");
    private static readonly Guid EfiSystem = Guid.Parse("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
    private static readonly Guid MicrosoftReserved = Guid.Parse("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
    private static readonly Guid WindowsRecovery = Guid.Parse("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC");
    private static readonly Guid LinuxFilesystem = Guid.Parse("0FC63DAF-8483-4772-8E79-3D69D8477DE4");
    private static readonly Guid AppleHfs = Guid.Parse("48465300-0000-11AA-AA11-00306543ECAC");
    private static readonly Guid AppleApfs = Guid.Parse("7C3457EF-0000-11AA-AA11-00306543ECAC");

    public static IReadOnlyList<PartitionEntry> Read(IBlockDevice disk)
    {
        int sector = disk.SectorSize;
        byte[] mbr = disk.ReadBytes(0, sector);
        // Without the boot signature the result is empty, and GPT is not tried even if a GPT
        // header exists.
        if (mbr.Length < 512 || mbr[510] != 0x55 || mbr[511] != 0xAA) return [];

        bool isProtective = false;
        for (int i = 0; i < 4; i++) if (mbr[446 + i * 16 + 4] == 0xEE) isProtective = true;

        if (isProtective)
        {
            var gpt = ReadGpt(disk, sector);
            // An empty GPT result falls back to the MBR slots, so a disk with a damaged GPT can
            // still list its primary entries.
            if (gpt.Count > 0) return gpt;
        }

        return ReadMbr(disk, mbr, sector);
    }

    private static List<PartitionEntry> ReadMbr(IBlockDevice disk, byte[] mbr, int sector)
    {
        var result = new List<PartitionEntry>();
        int index = 0;
        for (int i = 0; i < 4; i++)
        {
            int slot = 446 + i * 16;
            byte type = mbr[slot + 4];
            uint firstLba = BitConverter.ToUInt32(mbr, slot + 8);
            uint sectors = BitConverter.ToUInt32(mbr, slot + 12);
            // Empty slots and the 0xEE protective entry are never reported as partitions.
            if (type == 0 || sectors == 0 || type == 0xEE) continue;

            if (type is 0x05 or 0x0F or 0x85)
            {
                // The extended container itself is not added; its logical partitions are appended
                // through the shared index, so numbering continues after the primaries.
                ReadExtendedChain(disk, firstLba * (long)sector, sector, result, ref index);
                continue;
            }

            // The LBA and count are widened to long before multiplying, so a uint product cannot
            // overflow; e.g. LBA 2048 and 204800 sectors of 512 bytes give start 1,048,576 and
            // length 104,857,600.
            result.Add(new PartitionEntry(index++, firstLba * (long)sector, sectors * (long)sector, MbrTypeName(type), null));
        }
        return result;
    }

    /// <summary>Logical partitions on a chain of EBRs: follow the link until a zero entry.</summary>
    private static void ReadExtendedChain(IBlockDevice disk, long extendedBase, int sector,
        List<PartitionEntry> result, ref int index)
    {
        long ebrLocation = extendedBase;
        // The cap of 128 hops stops a chain whose links loop back on themselves, and a location of
        // 0 marks the end of the chain.
        for (int hops = 0; hops < 128 && ebrLocation > 0; hops++)
        {
            byte[] ebr = disk.ReadBytes(ebrLocation, sector);
            // A sector without the boot signature ends the chain, and entries already added are
            // kept.
            if (ebr.Length < 512 || ebr[510] != 0x55 || ebr[511] != 0xAA) break;

            // First entry: this logical partition, LBA relative to this EBR.
            byte type = ebr[450];
            uint lba = BitConverter.ToUInt32(ebr, 454);
            uint sectors = BitConverter.ToUInt32(ebr, 458);
            if (type != 0 && sectors != 0)
                result.Add(new PartitionEntry(index++, ebrLocation + lba * (long)sector,
                    sectors * (long)sector, MbrTypeName(type), null));

            // Second entry: link to the next EBR, relative to the FIRST one.
            byte nextType = ebr[466];
            uint next = BitConverter.ToUInt32(ebr, 470);
            // The link is relative to the extended base: with base 1,048,576 and next = 100000 at
            // 512 bytes, the next EBR is at 52,248,576. A non-extended type or a zero link sets 0,
            // which ends the loop.
            ebrLocation = nextType is 0x05 or 0x0F or 0x85 && next != 0 ? extendedBase + next * (long)sector : 0;
        }
    }

    private static List<PartitionEntry> ReadGpt(IBlockDevice disk, int sector)
    {
        // Only whole sectors count, so a partial trailing sector is never probed.
        long diskSectors = disk.Length / sector;

        // Header candidates: the primary at LBA 1, the alternate it points to, and the last
        // sector of the disk. The first one whose header and entry array checksums both hold
        // wins; otherwise the first that parsed to any entries at all.
        var headers = new List<long> { 1L * sector };
        var first = disk.ReadBytes(1L * sector, sector);
        if (diskSectors >= 2 && IsGptHeader(first))
        {
            // The alternate LBA is used only if it is past LBA 1 and inside the disk.
            ulong alternate = BitConverter.ToUInt64(first, 32); // LBAAlt — normally last LBA
            if (alternate > 1 && alternate < (ulong)diskSectors) headers.Add((long)alternate * sector);
        }
        // The last sector is added unless the alternate already points there, so one header is
        // never parsed twice.
        if (diskSectors >= 2 && !headers.Contains((diskSectors - 1) * sector))
            headers.Add((diskSectors - 1) * sector);

        List<PartitionEntry>? fallback = null;
        foreach (long at in headers)
        {
            var read = ReadGptHeader(disk, at, sector, out bool checksumsOk);
            if (checksumsOk && read.Count > 0) return read;
            // Only the first checksum-broken layout with entries is kept, and a later valid header
            // still wins over it.
            fallback ??= read.Count > 0 ? read : null; // signature-sane, checksum-broken
        }
        return fallback ?? [];
    }

    /// <summary>UEFI CRC-32/IEEE (reflected, init/xorout 0xFFFFFFFF).</summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }

    /// <summary>The header CRC covers exactly HeaderSize bytes with the CRC field zeroed,
    /// within the first sector (UEFI 2.x §5.3.2).</summary>
    private static bool HeaderChecksumOk(byte[] header)
    {
        uint headerSize = BitConverter.ToUInt32(header, 12);
        // A size below the 92-byte minimum, or larger than the buffer read, fails the check.
        if (headerSize < 92 || headerSize > header.Length) return false;
        var copy = header.AsSpan(0, (int)headerSize).ToArray();
        // Bytes 16–19 hold the stored CRC, so they are zeroed to match how it was computed.
        copy[16] = copy[17] = copy[18] = copy[19] = 0;
        return Crc32(copy) == BitConverter.ToUInt32(header, 16);
    }

    private static bool IsGptHeader(byte[] header) =>
        header.Length >= 92 && System.Text.Encoding.ASCII.GetString(header, 0, 8) == "EFI PART";

    private static List<PartitionEntry> ReadGptHeader(IBlockDevice disk, long headerOffset, int sector, out bool checksumsOk)
    {
        checksumsOk = false;
        var result = new List<PartitionEntry>();
        byte[] header = disk.ReadBytes(headerOffset, sector);
        if (!IsGptHeader(header)) return result;

        ulong entriesLba = BitConverter.ToUInt64(header, 72);
        uint declaredCount = BitConverter.ToUInt32(header, 80);
        // The count is capped at 1024 entries; a capped table can still be parsed but never passes
        // checksumsOk, because declaredCount then differs.
        uint entryCount = Math.Min(declaredCount, 1024);
        uint entrySize = BitConverter.ToUInt32(header, 84);
        if (entrySize is < 128 or > 4096) return result;

        long tableBytes = (long)entryCount * entrySize;
        // A zero entry count makes tableBytes 0, which returns no entries.
        if (tableBytes <= 0 || tableBytes > int.MaxValue) return result;
        // A short read fails the length test in checksumsOk, and the loop below parses only the
        // whole entries that arrived.
        byte[] entries = disk.ReadBytes((long)entriesLba * sector, (int)tableBytes);
        // Both checks must hold before this layout is trusted over another: the header CRC
        // (§5.3.2) and the array CRC.
        checksumsOk = declaredCount == entryCount && entries.Length == tableBytes
            && HeaderChecksumOk(header) && Crc32(entries) == BitConverter.ToUInt32(header, 88);

        int index = 0;
        for (int offset = 0; offset + entrySize <= entries.Length; offset += (int)entrySize)
        {
            var typeGuid = new Guid(entries.AsSpan(offset, 16));
            // An all-zero type GUID marks an unused slot.
            if (typeGuid == Guid.Empty) continue;
            ulong firstLba = BitConverter.ToUInt64(entries, offset + 32);
            ulong lastLba = BitConverter.ToUInt64(entries, offset + 40);
            if (lastLba < firstLba) continue;

            // The name is 72 bytes of UTF-16LE at offset 56, which is up to 36 characters padded
            // with NULs.
            string name = System.Text.Encoding.Unicode.GetString(entries, offset + 56, 72).TrimEnd('\0');
            // The last LBA is inclusive: first 2048 and last 206847 give 204800 sectors.
            result.Add(new PartitionEntry(index++, (long)firstLba * sector,
                ((long)(lastLba - firstLba) + 1) * sector, GptTypeName(typeGuid),
                string.IsNullOrWhiteSpace(name) ? null : name));
        }
        return result;
    }

    /// <summary>
    /// Unlisted codes are shown in hex, e.g. 0x42 becomes "Type 0x42".
    /// </summary>
    private static string MbrTypeName(byte type) => type switch
    {
        0x01 or 0x04 or 0x06 or 0x0E => "FAT",
        0x0B or 0x0C => "FAT32",
        0x07 => "NTFS/exFAT",
        0x27 => "Windows Recovery",
        0x82 => "Linux swap",
        0x83 => "Linux",
        0xAF => "Apple HFS+",
        0xEF => "EFI System",
        _ => $"Type 0x{type:X2}",
    };

    private static string GptTypeName(Guid type)
    {
        if (type == MicrosoftBasicData) return "Basic data";
        if (type == EfiSystem) return "EFI System";
        if (type == MicrosoftReserved) return "Microsoft Reserved";
        if (type == WindowsRecovery) return "Windows Recovery";
        if (type == LinuxFilesystem) return "Linux";
        if (type == AppleHfs) return "Apple HFS+";
        if (type == AppleApfs) return "Apple APFS";
        return "Other";
    }
}
