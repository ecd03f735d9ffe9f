/*
 * Bits of an NTFS attribute's flags field, which can be combined.
 */
namespace DraraTo.Core.FileSystems.Ntfs;

[Flags]
public enum MftAttributeFlags : ushort
{
    None = 0,
    Compressed = 0x0001,
    Encrypted = 0x4000,
    Sparse = 0x8000,
}
