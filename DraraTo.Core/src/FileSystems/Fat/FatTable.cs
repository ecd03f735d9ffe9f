/*
 * Reads FAT entries for one volume to tell whether a cluster is in use and to follow cluster
 * chains, decoding 12-, 16- and 32-bit entries by the boot sector's kind. Every read goes through
 * Fetch, which keeps one window of the table and refills it whenever a request falls outside it.
 * That window is mutable state shared by all calls on an instance.
 */
using DraraTo.Core.Disk;

namespace DraraTo.Core.FileSystems.Fat;

/// <summary>
/// FAT cluster-allocation table. Reads the table on demand through a small
/// sliding window so multi-GB tables don't get loaded into memory.
/// </summary>
public sealed class FatTable : IAllocationMap
{
    private const int WindowBytes = 256 * 1024;
    private readonly IBlockDevice _device;
    private readonly FatBootSector _boot;
    private readonly byte[] _window = new byte[WindowBytes + 4];
    /// <summary>
    /// -1 means no window has been loaded yet.
    /// </summary>
    private long _windowStart = -1;
    private int _windowLength;

    public FatTable(IBlockDevice device, FatBootSector boot)
    {
        _device = device;
        _boot = boot;
    }

    public int ClusterSize => _boot.BytesPerCluster;
    public long ClusterBaseOffset => _boot.ClusterBaseOffset;
    /// <summary>
    /// Includes the two reserved entries 0 and 1, so this is one past the highest cluster number.
    /// </summary>
    public long TotalClusters => _boot.TotalClusters + 2;

    /// <summary>
    /// Entries 0 and 1 are reserved and treated as allocated; otherwise any nonzero entry, whether
    /// a next cluster, end marker or bad marker, counts as in use.
    /// </summary>
    public bool IsAllocated(long cluster) =>
        cluster < 2 || ReadEntry(cluster) != 0;

    public uint ReadEntry(long cluster)
    {
        if (cluster < 0 || cluster >= TotalClusters) return 0;
        switch (_boot.Kind)
        {
            case FatKind.Fat12:
            {
                // FAT12 packs two 12-bit entries into three bytes. Cluster 5 starts at byte 7, and
                // being odd its value is the high 12 bits of that 16-bit read.
                long byteIndex = cluster + cluster / 2;
                var bytes = Fetch(byteIndex, 2);
                ushort value = BitConverter.ToUInt16(bytes);
                return (cluster & 1) == 0 ? (uint)(value & 0x0FFF) : (uint)(value >> 4);
            }
            case FatKind.Fat16:
            {
                var bytes = Fetch(cluster * 2, 2);
                return BitConverter.ToUInt16(bytes);
            }
            case FatKind.Fat32:
            {
                var bytes = Fetch(cluster * 4, 4);
                // The top 4 bits of a FAT32 entry are not part of the cluster number, so they are
                // masked off.
                return BitConverter.ToUInt32(bytes) & 0x0FFFFFFF;
            }
            default:
                return BitConverter.ToUInt32(Fetch(cluster * 4, 4));
        }
    }

    public bool IsEndOfChain(uint entry) => _boot.Kind switch
    {
        FatKind.Fat12 => entry >= 0xFF8,
        FatKind.Fat16 => entry >= 0xFFF8,
        FatKind.Fat32 => entry >= 0x0FFFFFF8,
        _ => entry == 0xFFFFFFFF,
    };

    public bool IsBadCluster(uint entry) => _boot.Kind switch
    {
        FatKind.Fat12 => entry == 0xFF7,
        FatKind.Fat16 => entry == 0xFFF7,
        FatKind.Fat32 => entry == 0x0FFFFFF7,
        _ => entry == 0xFFFFFFF7,
    };

    /// <summary>
    /// Walks a cluster chain from <paramref name="firstCluster"/> and returns the clusters
    /// until end-of-chain, a free or bad cluster, a loop, or <paramref name="maxClusters"/>.
    /// </summary>
    public List<long> FollowChain(long firstCluster, long maxClusters)
    {
        var chain = new List<long>();
        var seen = new HashSet<long>();
        long cluster = firstCluster;
        while (chain.Count < maxClusters && _boot.IsValidDataCluster(cluster) && seen.Add(cluster))
        {
            chain.Add(cluster);
            uint entry = ReadEntry(cluster);
            // The cluster holding a free, end or bad marker is still in the result; the walk stops
            // after it.
            if (entry == 0 || IsEndOfChain(entry) || IsBadCluster(entry)) break;
            cluster = entry;
        }
        return chain;
    }

    /// <summary>
    /// True when the chain from <paramref name="firstCluster"/> reaches an
    /// end-of-chain marker within <paramref name="maxClusters"/> steps, so
    /// callers can fall back to a contiguous run instead of trusting a short
    /// chain.
    /// </summary>
    public bool ChainIsTerminated(long firstCluster, long maxClusters)
    {
        var seen = new HashSet<long>();
        long cluster = firstCluster;
        // Running out of steps, leaving the data area or looping back all count as not terminated.
        for (long step = 0; step < maxClusters && _boot.IsValidDataCluster(cluster) && seen.Add(cluster); step++)
        {
            uint entry = ReadEntry(cluster);
            if (IsEndOfChain(entry)) return true;
            if (entry == 0 || IsBadCluster(entry)) return false;
            cluster = entry;
        }
        return false;
    }

    /// <summary>
    /// Returns count table bytes at byteIndex, zero-filled when past FatLengthBytes or past what
    /// the device returned. The span points into _window, so it holds only until the next Fetch.
    /// </summary>
    private ReadOnlySpan<byte> Fetch(long byteIndex, int count)
    {
        if (byteIndex + count > _boot.FatLengthBytes)
            return new byte[count];
        if (_windowStart < 0 || byteIndex < _windowStart || byteIndex + count > _windowStart + _windowLength)
        {
            // Aligned down to 4096 so nearby entries share a window; byteIndex 10000 starts it at
            // 8192.
            _windowStart = byteIndex - (byteIndex % 4096);
            long remaining = _boot.FatLengthBytes - _windowStart;
            int want = (int)Math.Min(WindowBytes, remaining);
            _windowLength = _device.Read(_boot.FatOffsetBytes + _windowStart, _window.AsSpan(0, want));
            if (byteIndex + count > _windowStart + _windowLength)
                return new byte[count];
        }
        return _window.AsSpan((int)(byteIndex - _windowStart), count);
    }
}
