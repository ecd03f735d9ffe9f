/*
 * Decodes a raw on-disk ext inode record into an immutable value and offers mode, flag and
 * timestamp tests over it. Parse reads little-endian fields at fixed offsets. It copies the
 * 60-byte block area at offset 40, which ExtVolume.MapBlocks later walks either as an extent tree
 * or as block pointers.
 */
using System.Buffers.Binary;

namespace DraraTo.Core.FileSystems.Ext;

/// <summary>One inode: the file's mode, size and deletion time, plus the raw block-area the mapper reads.</summary>
public sealed record ExtInode(
    long Number, ushort Mode, long Size, uint ModifiedTime, uint DeletedTime, ushort Links, uint Flags, byte[] BlockArea)
{
    const uint EXT4_EXTENTS_FL = 0x80000;
    const uint EXT4_INLINE_DATA_FL = 0x10000000;

    /// <summary>
    /// The 0xF000 mask keeps only the file-type bits of the mode.
    /// </summary>
    public bool IsRegularFile => (Mode & 0xF000) == 0x8000;
    public bool IsDirectory => (Mode & 0xF000) == 0x4000;
    public bool UsesExtents => (Flags & EXT4_EXTENTS_FL) != 0;
    public bool HasInlineData => (Flags & EXT4_INLINE_DATA_FL) != 0;
    /// <summary>
    /// Zero means unset and yields null; any other value is Unix seconds shown as local time.
    /// </summary>
    public DateTime? Modified => ModifiedTime == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(ModifiedTime).LocalDateTime;

    public static ExtInode Parse(long number, ReadOnlySpan<byte> raw) => new(
        number,
        BinaryPrimitives.ReadUInt16LittleEndian(raw),
        (long)((ulong)BinaryPrimitives.ReadUInt32LittleEndian(raw[4..]) | ((ulong)BinaryPrimitives.ReadUInt32LittleEndian(raw[108..]) << 32)),
        BinaryPrimitives.ReadUInt32LittleEndian(raw[16..]),
        BinaryPrimitives.ReadUInt32LittleEndian(raw[20..]),
        BinaryPrimitives.ReadUInt16LittleEndian(raw[26..]),
        BinaryPrimitives.ReadUInt32LittleEndian(raw[32..]),
        raw.Slice(40, 60).ToArray());
}
