namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// One fixed-up, parsed MFT file record — the metadata slice the recovery walker needs:
/// identity (record # + sequence), parent directory, size, times, data location.
/// </summary>
public sealed class MftRecord
{
    public uint RecordNumber { get; init; }
    public bool InUse { get; init; }
    public bool IsDirectory { get; init; }
    public ushort SequenceNumber { get; init; }

    /// <summary>0 for a base record; low-48-bit reference for an extension record.</summary>
    public ulong BaseRecordReference { get; init; }
    /// <summary>
    /// The low 48 bits hold the record number; the top 16 are a sequence number, so a non-zero
    /// sequence alone does not make this an extension record.
    /// </summary>
    public bool IsExtensionRecord => (BaseRecordReference & 0x0000_FFFF_FFFF_FFFF) != 0;

    /// <summary>Parent directory key from the preferred FILE_NAME attribute.</summary>
    public ulong ParentDirectoryRecord { get; init; }
    /// <summary>
    /// Compared against the parent's SequenceNumber to tell whether the parent record still belongs
    /// to the same directory or has been reused.
    /// </summary>
    public ushort ParentSequence { get; init; }

    /// <summary>Long file name; <c>""</c> when the record had no usable FILE_NAME attribute.</summary>
    public string FileName { get; init; } = "";

    /// <summary>
    /// Never negative: the parser clamps a missing size to 0.
    /// </summary>
    public long RealSize { get; init; }
    public long AllocatedSize { get; init; }
    public DateTime? ModifiedUtc { get; init; }

    /// <summary>
    /// When true, ResidentData holds the whole content and DataRuns stays empty; when false, the
    /// content is read through DataRuns.
    /// </summary>
    public bool DataIsResident { get; init; }
    public byte[]? ResidentData { get; init; }
    public List<Recovery.ClusterRun> DataRuns { get; init; } = new();
    /// <summary>Clusters in one NTFS compression unit (16 = 64K at 4K clusters); only meaningful when IsCompressed.</summary>
    public int CompressionUnitClusters { get; init; } = 16;

    /// <summary>True if the record declares an $ATTRIBUTE_LIST — the companion extension records need their own decoding pass.</summary>
    public bool HasAttributeList { get; init; }

    /// <summary>True when the record's data attribute is NTFS-compressed.</summary>
    public bool IsCompressed { get; init; }

    /// <summary>True when the record's data attribute is NTFS-encrypted (EFS).</summary>
    public bool IsEncrypted { get; init; }

    /// <summary>True when the sector end-words disagreed with the Update Sequence — a torn write.</summary>
    public bool FixupMismatch { get; init; }
}
