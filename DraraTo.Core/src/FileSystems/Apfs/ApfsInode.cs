/*
 * One catalog entry: ids, name, folder flag, size, compression, modification time and Xid.
 */
namespace DraraTo.Core.FileSystems.Apfs;

internal sealed record ApfsInode(ulong Id, ulong Parent, ulong DataStreamId, string Name, bool IsFolder,
    long Size, bool Compressed, DateTime? Modified, ulong Xid);
