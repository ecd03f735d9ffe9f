using DraraTo.Core.Disk;

namespace DraraTo.Core.FileSystems.Fat;

/// <summary>
/// Logical geometry of a FAT or exFAT volume, parsed once from its boot sector and
/// expressed in bytes so every caller works offset/length in bytes, never in raw
/// sectors. Pure parsing — no I/O — so it is unit-testable against synthetic sectors.
/// </summary>
public sealed class FatBootSector
{
    public FatKind Kind { get; private init; }
    public int BytesPerSector { get; private init; }
    public int SectorsPerCluster { get; private init; }
    public int NumberOfFats { get; private init; }
    public long TotalSectors { get; private init; }

    /// <summary>Byte offset from the volume start to the first (primary) FAT.</summary>
    public long FatOffsetBytes { get; private init; }

    /// <summary>Byte length of one FAT copy.</summary>
    public long FatLengthBytes { get; private init; }

    /// <summary>FAT32 keeps its root directory as a cluster chain starting at
    /// <see cref="RootDirectoryCluster"/>; FAT12/16 keep it at a fixed region instead,
    /// which <see cref="RootDirectoryOffsetBytes"/> records.</summary>
    public long RootDirectoryOffsetBytes { get; private init; }
    public int RootDirectoryEntries { get; private init; }

    /// <summary>FAT32/exFAT only: cluster number the root directory's own chain starts
    /// at. Zero/unused for FAT12/16, whose root is the fixed region instead.</summary>
    public uint RootDirectoryCluster { get; private init; }

    /// <summary>Byte offset to cluster #2 — the cluster-heap base.</summary>
    public long ClusterHeapOffsetBytes { get; private init; }

    /// <summary>Total data clusters the volume reports owning, per its own header
    /// fields — clusters 2 up to <c>TotalClusters + 2</c> (exclusive) are in range.</summary>
    public long TotalClusters { get; private init; }

    /// <summary>Derived: <c>BytesPerSector × SectorsPerCluster</c>.</summary>
    public int BytesPerCluster => BytesPerSector * SectorsPerCluster;

    /// <summary>Derived: <c>ClusterHeapOffsetBytes − 2 × BytesPerCluster</c> — the
    /// offset cluster #0 would have under the classic cluster→offset mapping.</summary>
    public long ClusterBaseOffset => ClusterHeapOffsetBytes - 2L * BytesPerCluster;

    /// <summary>
    /// Cluster 2 maps to the heap base. This does not check the cluster number, so call
    /// IsValidDataCluster first.
    /// </summary>
    public long ClusterToOffset(long cluster) =>
        ClusterHeapOffsetBytes + (cluster - 2) * BytesPerCluster;

    /// <summary>
    /// The upper bound is exclusive. Example: with 1000 clusters, valid numbers run from 2 to 1001.
    /// </summary>
    public bool IsValidDataCluster(long cluster) =>
        cluster >= 2 && cluster < TotalClusters + 2;

    /// <summary>
    /// Parse a boot sector from its raw bytes. The variant is decided by
    /// <see cref="FileSystemDetector.Detect"/>, which is authoritative — never by a
    /// caller-supplied hint. Throws <see cref="InvalidDataException"/> on a buffer that
    /// is not a FAT12/16/32 or exFAT boot sector, or that is too short to belong to one.
    /// </summary>
    public static FatBootSector Parse(ReadOnlySpan<byte> sector)
    {
        // Every field offset read below is under 512, so this length check makes all later slices
        // in range.
        if (sector.Length < 512)
            throw new InvalidDataException("Boot sector must be at least 512 bytes.");

        var detected = FileSystemDetector.Detect(sector);
        return detected switch
        {
            FileSystemKind.ExFat => ParseExFat(sector),
            FileSystemKind.Fat12 or FileSystemKind.Fat16 or FileSystemKind.Fat32
                => ParseLegacy(sector, detected),
            _ => throw new InvalidDataException("Not a FAT12/16/32 or exFAT boot sector."),
        };
    }

    private static FatBootSector ParseExFat(ReadOnlySpan<byte> sector)
    {
        byte bytesPerSectorShift = sector[108];
        byte sectorsPerClusterShift = sector[109];
        // Bytes per sector are kept between 512 and 4096 (shift 9 to 12), and a cluster is kept at
        // 2^25 bytes or less. Example: a 512-byte sector (shift 9) allows a sector shift of up to
        // 16.
        if (bytesPerSectorShift is < 9 or > 12 || sectorsPerClusterShift > 25 - bytesPerSectorShift)
            throw new InvalidDataException("exFAT boot sector has implausible sector/cluster shifts.");

        int bytesPerSector = 1 << bytesPerSectorShift;
        int sectorsPerCluster = 1 << sectorsPerClusterShift;
        long totalSectors = BitConverter.ToInt64(sector.Slice(72, 8));
        uint fatOffsetSectors = BitConverter.ToUInt32(sector.Slice(80, 4));
        uint fatLengthSectors = BitConverter.ToUInt32(sector.Slice(84, 4));
        uint heapOffsetSectors = BitConverter.ToUInt32(sector.Slice(88, 4));
        uint totalClusters = BitConverter.ToUInt32(sector.Slice(92, 4));
        uint rootCluster = BitConverter.ToUInt32(sector.Slice(96, 4));
        byte numberOfFats = sector[110];

        // Zero FAT or heap offsets, zero clusters, or a root cluster below 2 would put later
        // offsets before the FAT or outside the cluster heap, so they are rejected here.
        if (fatOffsetSectors == 0 || heapOffsetSectors == 0 || totalClusters == 0 || rootCluster < 2)
            throw new InvalidDataException("exFAT boot sector geometry is out of range.");

        return new FatBootSector
        {
            Kind = FatKind.ExFat,
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            NumberOfFats = numberOfFats == 0 ? 1 : numberOfFats,
            TotalSectors = totalSectors,
            FatOffsetBytes = fatOffsetSectors * (long)bytesPerSector,
            FatLengthBytes = fatLengthSectors * (long)bytesPerSector,
            RootDirectoryCluster = rootCluster,
            ClusterHeapOffsetBytes = heapOffsetSectors * (long)bytesPerSector,
            TotalClusters = totalClusters,
        };
    }

    private static FatBootSector ParseLegacy(ReadOnlySpan<byte> sector, FileSystemKind detected)
    {
        int bytesPerSector = BitConverter.ToUInt16(sector.Slice(11, 2));
        int sectorsPerCluster = sector[13];
        int reservedSectors = BitConverter.ToUInt16(sector.Slice(14, 2));
        int numberOfFats = sector[16];
        int rootEntryCount = BitConverter.ToUInt16(sector.Slice(17, 2));
        // A zero 16-bit total means the real count is in the 32-bit field at offset 32.
        long totalSectors = BitConverter.ToUInt16(sector.Slice(19, 2));
        if (totalSectors == 0)
            totalSectors = BitConverter.ToUInt32(sector.Slice(32, 4));

        long fatSize16 = BitConverter.ToUInt16(sector.Slice(22, 2));
        // A zero 16-bit FAT size marks the FAT32 layout, whose FAT size is the 32-bit field at
        // offset 36. This choice is made apart from the detected kind.
        bool fat32 = fatSize16 == 0;
        long fatSize = fat32 ? BitConverter.ToUInt32(sector.Slice(36, 4)) : fatSize16;

        // The root directory is rounded up to whole sectors. Example: 512 entries × 32 = 16384
        // bytes, which is 32 sectors of 512 bytes. For FAT32 the entry count is zero, so this is
        // 0.
        long rootDirSectors = (rootEntryCount * 32L + bytesPerSector - 1) / bytesPerSector;
        long firstDataSector = reservedSectors + numberOfFats * fatSize + rootDirSectors;
        long dataSectors = totalSectors - firstDataSector;
        // A layout with no data sectors is rejected here, so the cluster count below is never zero
        // or negative.
        if (dataSectors <= 0)
            throw new InvalidDataException("FAT boot sector geometry is out of range.");

        return new FatBootSector
        {
            Kind = detected switch
            {
                FileSystemKind.Fat12 => FatKind.Fat12,
                FileSystemKind.Fat16 => FatKind.Fat16,
                _ => FatKind.Fat32,
            },
            BytesPerSector = bytesPerSector,
            SectorsPerCluster = sectorsPerCluster,
            NumberOfFats = numberOfFats,
            TotalSectors = totalSectors,
            FatOffsetBytes = (long)reservedSectors * bytesPerSector,
            FatLengthBytes = fatSize * bytesPerSector,
            RootDirectoryOffsetBytes = fat32 ? 0 : (reservedSectors + numberOfFats * fatSize) * bytesPerSector,
            RootDirectoryEntries = fat32 ? 0 : rootEntryCount,
            RootDirectoryCluster = fat32 ? BitConverter.ToUInt32(sector.Slice(44, 4)) : 0,
            ClusterHeapOffsetBytes = firstDataSector * bytesPerSector,
            TotalClusters = dataSectors / sectorsPerCluster,
        };
    }
}
