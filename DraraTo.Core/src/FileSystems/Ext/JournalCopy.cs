namespace DraraTo.Core.FileSystems.Ext;

/// <summary>
/// A copy of a block held in the journal, with the sequence number of the
/// transaction that wrote it.
/// </summary>
public readonly record struct JournalCopy(uint Sequence, byte[] Data);
