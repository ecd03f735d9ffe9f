namespace DraraTo.Core.Disk;

/// <summary>A partition found on a disk: where it starts, how big it is, and what's in it.</summary>
public sealed record FoundPartition(long StartOffset, long Length, FileSystemKind FileSystem, string? Label);
