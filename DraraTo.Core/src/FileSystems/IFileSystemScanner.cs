using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems;

/// <summary>
/// The contract every filesystem backend fulfils.
/// Lets RecoveryEngine drive any volume the same way: scan it into a flat list of
/// recoverable files.
/// </summary>
public interface IFileSystemScanner
{
    /// <summary>
    /// Walk the volume and return every file the filesystem still knows about,
    /// including deleted ones it can still describe (NTFS MFT records with the
    /// in-use flag cleared, FAT directory entries starting with 0xE5, etc).
    /// </summary>
    IEnumerable<RecoveredFile> Scan(IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct);

    /// <summary>Which clusters of the scanned volume are allocated or free.</summary>
    IAllocationMap? AllocationMap { get; }

    /// <summary>The folder path a file this scanner produced lives in.</summary>
    string ResolveFolderPath(RecoveredFile file);
}
