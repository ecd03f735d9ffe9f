namespace DraraTo.Core.FileSystems;

/// <summary>An allocation map backed by the file system's own bitmap.</summary>
public sealed class BitmapAllocationMap : IAllocationMap
{
    private readonly byte[] _bits;
    // FAT data clusters start at 2; NTFS at 0.
    public long FirstCluster { get; }
    public int ClusterSize { get; }
    public long ClusterBaseOffset { get; }
    public long TotalClusters { get; }

    /// <summary><paramref name="knownBytes"/> of the <paramref name="bits"/> array hold real state, not a buffer.</summary>
    public BitmapAllocationMap(byte[] bits, int clusterSize, long clusterBaseOffset,
        long totalClusters, long firstCluster = 0, long knownBytes = -1)
    {
        _bits = bits;
        ClusterSize = clusterSize;
        ClusterBaseOffset = clusterBaseOffset;
        TotalClusters = totalClusters;
        FirstCluster = firstCluster;
        KnownBytes = knownBytes < 0 ? bits.Length : knownBytes;
    }

    public long KnownBytes { get; }

    /// <summary>Whether this cluster is covered by the bitmap bytes actually read.</summary>
    public bool Covers(long cluster)
    {
        long index = cluster - FirstCluster;
        if (index < 0) return false;
        // Each bitmap byte covers eight clusters, so cluster index 17 lies in byte 2.
        return index >> 3 < KnownBytes;
    }

    public bool IsAllocated(long cluster)
    {
        long index = cluster - FirstCluster;
        // Clusters below the first numbered one, such as FAT's reserved 0 and 1, are reported as
        // in use so they are never offered as free.
        if (index < 0) return true;
        long b = index >> 3;
        if (b >= _bits.Length) return false;        // outside what this bitmap covers
        // Bits are little-endian within each byte: index 9 is bit 1 of byte 1.
        return (_bits[b] & (1 << (int)(index & 7))) != 0;
    }

    // Clusters past the bytes actually read are neither known-free nor known-used; presenting
    // them as free would license overwriting state that was never looked at.
    public ClusterAllocation AllocationOf(long cluster)
    {
        long index = cluster - FirstCluster;
        if (index < 0) return ClusterAllocation.Allocated;          // below the numbering
        if (index >> 3 >= KnownBytes) return ClusterAllocation.Unknown;
        return IsAllocated(cluster) ? ClusterAllocation.Allocated : ClusterAllocation.Free;
    }

    /// <summary>Number of bits set across the whole bitmap (a sanity figure).</summary>
    public long CountAllocated()
    {
        long n = 0;
        foreach (byte b in _bits)
            n += System.Numerics.BitOperations.PopCount(b);
        return n;
    }
}
