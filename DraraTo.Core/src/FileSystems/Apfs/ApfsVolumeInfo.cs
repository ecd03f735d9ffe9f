/*
 * Immutable record describing one volume: index, name, tree addresses, encryption and file count.
 */
namespace DraraTo.Core.FileSystems.Apfs;

internal sealed record ApfsVolumeInfo(int Index, string Name, ulong OmapAddress, ulong RootTreeOid, bool RootIsPhysical,
    bool Encrypted, long FileCount);
