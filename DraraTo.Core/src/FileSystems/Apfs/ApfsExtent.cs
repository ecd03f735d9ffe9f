/*
 * A mapping of a logical range of given length to a physical start.
 */
namespace DraraTo.Core.FileSystems.Apfs;

internal readonly record struct ApfsExtent(ulong Logical, ulong Length, ulong Physical);
