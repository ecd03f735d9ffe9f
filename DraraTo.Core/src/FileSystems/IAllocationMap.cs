namespace DraraTo.Core.FileSystems;

/// <summary>Which clusters a file system has marked in use.</summary>
public interface IAllocationMap
{
    int ClusterSize { get; }
    long ClusterBaseOffset { get; }
    long TotalClusters { get; }

    /// <summary>Whether the cluster is marked in use.</summary>
    bool IsAllocated(long cluster);

    /// <summary>The allocation state of the cluster; the default knows only in use or free.</summary>
    public ClusterAllocation AllocationOf(long cluster) =>
        IsAllocated(cluster) ? ClusterAllocation.Allocated : ClusterAllocation.Free;

    /// <summary>
    /// Whether the cluster holding this byte offset is known to be in use. Offsets outside the
    /// volume's clusters are not.
    /// </summary>
    public bool IsAllocatedAtOffset(long byteOffset)
    {
        // Example: ClusterBaseOffset 0x1000 and ClusterSize 4096 put offset 0x3000 in cluster 2.
        // Offsets below the base count as cluster -1, since integer division would round those
        // less than a cluster below it up to cluster 0.
        long cluster = byteOffset < ClusterBaseOffset ? -1 : (byteOffset - ClusterBaseOffset) / ClusterSize;
        return cluster >= 0 && cluster < TotalClusters && AllocationOf(cluster) == ClusterAllocation.Allocated;
    }

    /// <summary>
    /// The end of the free run starting at <paramref name="byteOffset"/>: the offset itself when its
    /// cluster is not known free, otherwise the start of the first cluster that is not free, at most
    /// <paramref name="limit"/>.
    /// </summary>
    public long NextFreeOffset(long byteOffset, long limit)
    {
        long cluster = byteOffset < ClusterBaseOffset ? -1 : (byteOffset - ClusterBaseOffset) / ClusterSize;
        if (cluster < 0 || AllocationOf(cluster) != ClusterAllocation.Free) return byteOffset;
        // Rounds the limit up to whole clusters so a partial last cluster is still scanned; the
        // result is clamped back to the limit.
        long end = Math.Min(TotalClusters, (limit - ClusterBaseOffset + ClusterSize - 1) / ClusterSize);
        while (cluster < end && AllocationOf(cluster) == ClusterAllocation.Free)
            cluster++;
        return Math.Min(limit, ClusterBaseOffset + cluster * ClusterSize);
    }
}
