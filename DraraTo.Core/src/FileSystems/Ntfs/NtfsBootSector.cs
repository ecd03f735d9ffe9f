using System.Text;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// The NTFS boot sector fields the recovery engine needs: geometry (to turn MFT cluster runs
/// into reads) and the record size (to know where records start).
/// </summary>
public sealed class NtfsBootSector
{
    public ushort BytesPerSector          { get; }
    public int    SectorsPerCluster       { get; }
    public long   TotalSectors            { get; }
    /// <summary>Starting cluster of the primary MFT ($MFT at record 0).</summary>
    public long   MftClusterNumber        { get; }
    /// <summary>Starting cluster of the MFT mirror ($MFTMirr) — a copy of the first records.</summary>
    public long   MftMirrClusterNumber    { get; }
    public int    BytesPerFileRecord      { get; }

    /// <summary>
    /// E.g. 512 bytes × 8 sectors = 4096-byte clusters.
    /// </summary>
    public int  BytesPerCluster    => BytesPerSector * SectorsPerCluster;
    /// <summary>
    /// Integer division drops any trailing partial cluster.
    /// </summary>
    public long TotalClusters      => TotalSectors / SectorsPerCluster;
    public long VolumeLengthBytes  => TotalSectors * BytesPerSector;

    private NtfsBootSector(ushort bps, int spc, long totalSectors, long mftCluster, long mftMirrCluster, int bytesPerRecord)
    {
        BytesPerSector       = bps;
        SectorsPerCluster    = spc;
        TotalSectors         = totalSectors;
        MftClusterNumber     = mftCluster;
        MftMirrClusterNumber = mftMirrCluster;
        BytesPerFileRecord   = bytesPerRecord;
    }

    /// <summary>Parses a boot sector (first 512 bytes of an NTFS volume) or throws with a clear reason.</summary>
    public static NtfsBootSector Parse(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < 512)
            throw new InvalidDataException("Boot sector must be at least 512 bytes.");

        var oem = Encoding.ASCII.GetString(sector.Slice(3, 8));
        // The OEM ID is padded with spaces, so only the prefix is compared.
        if (!oem.StartsWith("NTFS", StringComparison.Ordinal))
            throw new InvalidDataException($"Not an NTFS boot sector (OEM ID '{oem.Trim()}').");

        if (sector[510] != 0x55 || sector[511] != 0xAA)
            throw new InvalidDataException("NTFS boot sector signature (0xAA55) is missing. The boot sector is damaged.");

        ushort bps = BitConverter.ToUInt16(sector.Slice(11, 2));
        if (bps is not (512 or 1024 or 2048 or 4096))
            throw new InvalidDataException($"Implausible bytes-per-sector value {bps} in NTFS boot sector.");

        byte spcRaw = sector[13];
        // Values 128 and up encode a power of two as 256 minus the byte, e.g. 0xF4 is 256-244 =
        // 12, so 2^12 = 4096.
        int spc = spcRaw < 128 ? spcRaw : 1 << (256 - spcRaw);   // 0xF4 ⇒ 4096 sectors per cluster
        // The power-of-two test rejects raw bytes 1 to 127 that are not powers of two, such as 3
        // or 6.
        if (spc == 0 || (spc & (spc - 1)) != 0)
            throw new InvalidDataException($"Implausible sectors-per-cluster value {spcRaw} in NTFS boot sector.");

        long totalSectors = BitConverter.ToInt64(sector.Slice(40, 8));
        long mftCluster   = BitConverter.ToInt64(sector.Slice(48, 8));
        long mftMirrCluster = BitConverter.ToInt64(sector.Slice(56, 8));
        // The MFT must start inside the volume; cluster 0 holds the boot sector, so it is rejected
        // too.
        if (totalSectors <= 0 || mftCluster <= 0 || mftCluster >= totalSectors / spc)
            throw new InvalidDataException("NTFS boot sector geometry is out of range. The boot sector is damaged.");

        // Signed byte: positive = clusters per record, negative = 2^|value| bytes per record.
        int rawRecord = (sbyte)sector[64];
        // E.g. raw 0xF6 is -10, giving 2^10 = 1024 bytes; raw 1 at 4096-byte clusters gives 4096
        // bytes.
        int bytesPerRecord = rawRecord > 0 ? rawRecord * bps * spc : 1 << (-rawRecord);
        if (bytesPerRecord is < 256 or > 65536)                   // standard MFT records are 1 KB
            throw new InvalidDataException($"Implausible MFT record size {bytesPerRecord}.");

        return new NtfsBootSector(bps, spc, totalSectors, mftCluster, mftMirrCluster, bytesPerRecord);
    }
}
