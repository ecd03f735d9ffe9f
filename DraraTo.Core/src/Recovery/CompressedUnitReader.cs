namespace DraraTo.Core.Recovery;

/// <summary>
/// Reads a file whose clusters are stored compressed (NTFS LZNT1).
///
/// The file is split into compression units of a fixed number of clusters (16 unless told
/// otherwise), and a unit is compressed when it has both allocated and sparse clusters.
///
/// This reader groups the run list into those units itself, inflates each compressed one
/// with LZNT1, and serves the logical bytes back.
/// </summary>
public sealed class CompressedUnitReader
{
    private readonly Disk.IBlockDevice _device;
    private readonly int _clusterSize;
    private readonly long _clusterBase;
    private readonly int _unitClusters;

    private readonly byte[] _unitBuffer;   // decompressed unit (logical contents)
    private readonly byte[] _rawBuffer;    // raw, pre-inflate read target (sized for the largest unit)

    /// <summary>Returns the uncompressed unit size in bytes: the configured unit cluster count multiplied by the cluster size.</summary>
    public int UnitBytes => _unitClusters * _clusterSize;

    private sealed class Unit
    {
        /// <summary>Clusters that have disk backing (the rest are sparse zeros within the unit).</summary>
        public long AllocatedClusters;
        public long SparseClusters;
        public readonly List<(long Cluster, int Count)> Pieces = new();
        /// <summary>
        /// A unit with every cluster allocated was stored uncompressed; sparse clusters inside a
        /// unit mark the space LZNT1 saved.
        /// </summary>
        public bool IsCompressed => SparseClusters > 0 && AllocatedClusters > 0;
        /// <summary>
        /// A unit with no allocated clusters is a hole and reads back entirely as zeros.
        /// </summary>
        public bool IsZero => AllocatedClusters == 0;
    }

    /// <summary>Constructs a CompressedUnitReader from an ordered list of ClusterRun values, regrouping them into fixed-size NTFS compression units and allocating the decompression buffers.</summary>
    public CompressedUnitReader(Disk.IBlockDevice device, IReadOnlyList<ClusterRun> runs,
        int clusterSize, long clusterBase, int unitClusters)
    {
        _device = device;
        _clusterSize = clusterSize;
        _clusterBase = clusterBase;
        // Zero or negative unit sizes fall back to 16 clusters, so the divisions below never
        // divide by zero.
        _unitClusters = unitClusters > 0 ? unitClusters : 16;
        _unitBuffer = new byte[UnitBytes];
        // Both buffers are one unit long because a unit's allocated clusters never exceed the
        // unit's cluster count.
        _rawBuffer = new byte[UnitBytes];

        // Rebuild the unit list from the flat VCN run list.
        long vcn = 0;
        foreach (var run in runs)
        {
            long remaining = run.ClusterCount;
            long cluster = run.StartCluster;
            while (remaining > 0)
            {
                // VCN counts logical clusters; for example, with 16-cluster units, VCN 37 is unit
                // 2, cluster 5 within it.
                int unitIdx = (int)(vcn / _unitClusters);
                int within = (int)(vcn % _unitClusters);
                // A run that crosses a unit boundary is split, so each piece stays inside one
                // unit.
                long take = Math.Min(remaining, _unitClusters - within);
                while (_units.Count <= unitIdx) _units.Add(new Unit());
                var u = _units[unitIdx];
                if (run.IsSparse) u.SparseClusters += take;
                else
                {
                    u.Pieces.Add((cluster, (int)take));
                    u.AllocatedClusters += take;
                    // Sparse runs do not advance the disk cluster; they have no backing.
                    cluster += take;
                }
                vcn += take;
                remaining -= take;
            }
        }
    }

    private readonly List<Unit> _units = new();

    /// <summary>
    /// -1 matches no unit, so the first read always fills the buffer.
    /// </summary>
    private int _cachedUnit = -1;

    /// <summary>Reads bytes from the uncompressed logical stream at the given byte position and fills the destination span, inflating NTFS compression units on demand and returning the number of bytes read.</summary>
    public int Read(long position, Span<byte> destination)
    {
        int total = 0;
        while (total < destination.Length)
        {
            // Reads past the last unit come back as zeros; the loop always fills the whole
            // destination.
            int unitIdx = (int)(position / UnitBytes);
            int within = (int)(position % UnitBytes);
            EnsureUnit(unitIdx);
            int take = Math.Min(destination.Length - total, UnitBytes - within);
            _unitBuffer.AsSpan(within, take).CopyTo(destination[total..]);
            total += take;
            position += take;
        }
        return total;
    }

    /// <summary>Ensures the decompressed buffer contents correspond to the requested unit index, reading raw pieces from the device and inflating them with LZNT1 unless the unit is sparse.</summary>
    private void EnsureUnit(int unitIndex)
    {
        if (unitIndex == _cachedUnit) return;
        // The index is recorded before reading; while the pieces are read and inflated it is
        // withdrawn (below), so a read that throws partway leaves the unit to be loaded again.
        _cachedUnit = unitIndex;

        // Cleared first so sparse holes and a short decompression output read as zeros, not stale
        // bytes from the previous unit.
        Array.Clear(_unitBuffer);
        if (unitIndex >= _units.Count) return;
        var unit = _units[unitIndex];
        if (unit.IsZero) return;

        // The unit's data pieces are read back to back; a compressed unit is then inflated
        // with LZNT1, any other unit is copied as it is.
        int rawLen = 0;
        _cachedUnit = -1;
        foreach (var p in unit.Pieces)
        {
            int bytes = p.Count * _clusterSize;
            long offset = _clusterBase + p.Cluster * _clusterSize;
            int n = _device.Read(offset, _rawBuffer.AsSpan(rawLen, bytes));
            // A short device read is zero-filled so the inflate sees a full-length input.
            if (n < bytes) _rawBuffer.AsSpan(rawLen + n, bytes - n).Clear();
            rawLen += bytes;
        }

        if (unit.IsCompressed)
        {
            FileSystems.Ntfs.Lznt1.Decompress(_rawBuffer.AsSpan(0, rawLen), _unitBuffer);
        }
        else
        {
            _rawBuffer.AsSpan(0, rawLen).CopyTo(_unitBuffer);
        }
        _cachedUnit = unitIndex;
    }
}
