namespace DraraTo.Core.FileSystems.Ext;

/// <summary>One directory record: the name, the inode it points at and the file type it names it as.</summary>
public readonly record struct ExtDirEntry(long Inode, string Name, byte FileType);
