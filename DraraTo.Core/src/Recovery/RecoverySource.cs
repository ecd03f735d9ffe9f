/*
 * Tags where a recovered file entry came from; NtfsMftRecord is zero, the default value.
 */
namespace DraraTo.Core.Recovery;

public enum RecoverySource
{
    NtfsMftRecord,
    FatDirectoryEntry,
    ExFatDirectoryEntry,
    SignatureCarving,
    ShadowCopy,
    ExtInode,
    HfsCatalog,
    ApfsTree,
}
