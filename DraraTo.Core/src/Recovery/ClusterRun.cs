namespace DraraTo.Core.Recovery;

/// <summary>
/// One contiguous run of clusters. A file's bytes live in an ordered list of runs.
///
/// Sparse runs (no disk backing) read back as zeros. This matters for compressed and
/// sparse files: their stored size is much smaller than their logical size, and the
/// logical size is what you get back - holes made of zeros included.
/// </summary>
public readonly record struct ClusterRun(long StartCluster, long ClusterCount, bool IsSparse = false)
{
    /// <summary>Creates a sparse ClusterRun that has no on-disk cluster backing (reads back as zeros).</summary>
    public static ClusterRun Sparse(long clusterCount) => new(0, clusterCount, true);
}
