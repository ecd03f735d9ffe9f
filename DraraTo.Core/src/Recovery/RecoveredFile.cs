using DraraTo.Core.Carving;

namespace DraraTo.Core.Recovery;

/// <summary>
/// One file a scan found. A single instance is shared by the scanner that made it, the engine
/// (paths, content type), the verifier (confidence) and the writer (notes), so the few settable
/// members are changed in place. Saved scan sessions hold these as JSON.
/// </summary>
public sealed class RecoveredFile
{
    /// <summary>File name with extension; a content check may rename it.</summary>
    public string Name { get; set; } = "";

    /// <summary>Folder the file lived in on the volume, written with backslashes.</summary>
    public string FolderPath { get; set; } = "";

    /// <summary>What the user should know about this file, or null.</summary>
    public string? Notes { get; set; }

    public RecoveryConfidence Confidence { get; set; }

    /// <summary>
    /// Where the file came from before it was moved: the folder a Recycle Bin entry was deleted
    /// from, or the folder inside a restore point that still holds a shadow copy file.
    /// </summary>
    public string? OriginalFolder { get; init; }

    /// <summary>Still inside a Recycle Bin folder, under its $R name.</summary>
    public bool InRecycleBin { get; init; }

    /// <summary>Found in a Recycle Bin and given back its original name and folder.</summary>
    public bool FromRecycleBin { get; init; }

    public bool IsCompressed { get; init; }
    public bool IsEncrypted { get; init; }

    /// <summary>Logical size in bytes.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Byte offset on the device of cluster 0; cluster numbers in <see cref="DataRuns"/> count from here.</summary>
    public long ClusterBaseOffset { get; init; }

    /// <summary>File-table record (MFT record, inode or catalog id) the file was read from.</summary>
    public long RecordNumber { get; init; }

    /// <summary>Device offset of a carved file's first byte.</summary>
    public long CarvedStartOffset { get; init; }

    /// <summary>Length of a carved file's bytes.</summary>
    public long CarvedLength { get; init; }

    public int ClusterSize { get; init; }

    /// <summary>NTFS compression unit, in clusters (0 means the default of 16).</summary>
    public int CompressionUnitClusters { get; init; }

    public RecoverySource Source { get; init; }

    /// <summary>Where the file's bytes lie, in file order.</summary>
    public IReadOnlyList<ClusterRun> DataRuns { get; init; } = [];

    /// <summary>Bytes kept inside the file record itself (NTFS resident data).</summary>
    public byte[]? ResidentData { get; init; }

    /// <summary>Last write time, local.</summary>
    public DateTime? LastModified { get; init; }

    /// <summary>File-table record of the parent folder, for resolving the path later.</summary>
    public ulong ParentRecord { get; init; }

    public ushort ParentSequence { get; init; }

    /// <summary>Set where a carved file is several runs of bytes rather than one.</summary>
    public IReadOnlyList<CarvedExtent>? CarvedExtents { get; init; }

    /// <summary>Extension without the dot, or "" when the name has none.</summary>
    public string Extension => Path.GetExtension(Name).TrimStart('.');

    public FileCategory Category => FileCategories.Classify(Name);

    /// <summary>How the file was found, as the "Found by" column of a report shows it.</summary>
    public string SourceName => Source switch
    {
        RecoverySource.NtfsMftRecord => "NTFS file table",
        RecoverySource.FatDirectoryEntry => "FAT folder entry",
        RecoverySource.ExFatDirectoryEntry => "exFAT folder entry",
        RecoverySource.SignatureCarving => "Deep scan",
        RecoverySource.ShadowCopy => "Restore point",
        RecoverySource.ExtInode => "ext inode",
        RecoverySource.HfsCatalog => "HFS+ catalog",
        RecoverySource.ApfsTree => "APFS file tree",
        _ => Source.ToString(),
    };

    /// <summary>True when any of the file's bytes can still be located.</summary>
    public bool HasData =>
        ResidentData != null
        || DataRuns.Any(run => !run.IsSparse)
        || CarvedLength > 0
        || Source == RecoverySource.ShadowCopy;
}
