namespace DraraTo.Core.FileSystems;

/// <summary>
/// What can be said about one cluster: it is known to be free, known to be
/// allocated, or not covered by the metadata.
/// </summary>
public enum ClusterAllocation
{
    /// <summary>
    /// Allocated is 0 and therefore the default value, not Unknown.
    /// </summary>
    Allocated,
    Free,
    Unknown,
}
