/*
 * Opens an ext2/3/4 volume over a block device by reading the superblock and the group descriptor
 * table once, in the constructor. Per-group bitmap locations, inode-table locations, flags and
 * unused-inode counts are kept in parallel arrays indexed by group. Inode lookups, bitmap reads
 * and the allocation map all go through those arrays, and they treat groups flagged as
 * uninitialised as empty. MapBlocks turns an inode's block area into ClusterRuns by collecting
 * pieces from an extent tree or from indirect pointers, then sorting and checking them. Directory
 * blocks are recognised by their dot entries and parsed record by record; the slack inside each
 * record can optionally be scanned for older entries.
 */
using System.Buffers.Binary;
using System.Text;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Ext;

/// <summary>An ext2/3/4 volume: superblock geometry, group descriptors, inodes and directory blocks.</summary>
public sealed class ExtVolume
{
    /// <summary>
    /// Group descriptor flag bits: inode table and bitmap not initialised, and block bitmap not
    /// initialised.
    /// </summary>
    const ushort EXT4_BG_INODE_UNINIT = 0x0001;
    const ushort EXT4_BG_BLOCK_UNINIT = 0x0002;
    /// <summary>
    /// An extent length above this marks an unwritten extent, whose real length is the value minus
    /// 32768; a stored 32770 means 2 blocks.
    /// </summary>
    const int EXT_INIT_MAX_LEN = 32768;

    public int BlockSize { get; }
    public long BlocksCount { get; }
    public long FirstDataBlock { get; }
    public long BlocksPerGroup { get; }
    public long InodesPerGroup { get; }
    public long InodesCount { get; }
    public int InodeSize { get; }
    /// <summary>
    /// Derived from the descriptor array length, so it equals the group count computed in the
    /// constructor.
    /// </summary>
    public int GroupCount => _inodeTable.Length;
    public long JournalInode { get; }
    public bool HasJournal { get; }
    public bool HasMetadataChecksums { get; }
    public bool HasGroupChecksums { get; }
    public string Label { get; }

    readonly IBlockDevice _device;
    readonly long[] _blockBitmap;
    readonly long[] _inodeBitmap;
    /// <summary>
    /// Parallel arrays with one slot per block group, filled only by the constructor.
    /// </summary>
    readonly long[] _inodeTable;
    readonly ushort[] _groupFlags;
    readonly uint[] _unusedInodes;

    /// <summary>Reads the superblock (byte 1024) and the group descriptor table after it.</summary>
    public ExtVolume(IBlockDevice device)
    {
        _device = device;
        // The superblock sits 1024 bytes into the volume whatever the block size is; offset 0x38
        // holds the magic 0xEF53.
        var sb = device.ReadExact(1024, 1024);
        if (BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(0x38)) != 0xEF53)
            throw new InvalidDataException("No ext superblock at byte 1024: the volume is not ext2/3/4 or its superblock is damaged.");

        uint compat = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x5C));
        uint incompat = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x60));
        uint roCompat = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x64));
        // INCOMPAT_64BIT: block counts and descriptor fields gain a high half.
        bool is64 = (incompat & 0x80) != 0;

        InodesCount = BinaryPrimitives.ReadUInt32LittleEndian(sb);
        BlocksCount = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x04))
                      | (is64 ? (long)BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x150)) << 32 : 0);
        FirstDataBlock = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x14));
        // The stored value is a shift applied to 1024: 0 gives 1024 and 2 gives 4096.
        BlockSize = 1024 << (int)BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x18));
        BlocksPerGroup = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x20));
        InodesPerGroup = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x28));
        // Revision 0 has fixed 128-byte inodes and no inode size field.
        InodeSize = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0x4C)) == 0 ? 128 : BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(0x58));
        HasJournal = (compat & 0x4) != 0;
        JournalInode = BinaryPrimitives.ReadUInt32LittleEndian(sb.AsSpan(0xE0));
        // RO_COMPAT_METADATA_CSUM replaces RO_COMPAT_GDT_CSUM; either one keeps bg_itable_unused.
        HasMetadataChecksums = (roCompat & 0x400) != 0;
        HasGroupChecksums = (roCompat & 0x10) != 0 || HasMetadataChecksums;
        Label = Encoding.UTF8.GetString(sb, 0x78, 16).TrimEnd('\0');

        // The descriptor table starts in the block after the superblock's: block 2 with 1 KiB
        // blocks, block 1 otherwise. Descriptors are 32 bytes, or s_desc_size on 64-bit volumes.
        int groups = (int)((BlocksCount - FirstDataBlock + BlocksPerGroup - 1) / BlocksPerGroup);
        // Clamped to at least 32, so a zero or small field still yields the base layout.
        int descSize = is64 ? Math.Max(32, (int)BinaryPrimitives.ReadUInt16LittleEndian(sb.AsSpan(0xFE))) : 32;
        var table = device.ReadExact((FirstDataBlock + 1) * BlockSize, groups * descSize);
        _blockBitmap = new long[groups];
        _inodeBitmap = new long[groups];
        _inodeTable = new long[groups];
        _groupFlags = new ushort[groups];
        _unusedInodes = new uint[groups];
        for (int g = 0; g < groups; g++)
        {
            var d = table.AsSpan(g * descSize, descSize);
            // Only descriptors of 64 bytes or more carry the high halves at 0x20 and beyond; on
            // narrower ones those halves stay zero.
            bool wide = descSize >= 64;
            _blockBitmap[g] = BinaryPrimitives.ReadUInt32LittleEndian(d) | (wide ? (long)BinaryPrimitives.ReadUInt32LittleEndian(d[0x20..]) << 32 : 0);
            _inodeBitmap[g] = BinaryPrimitives.ReadUInt32LittleEndian(d[0x04..]) | (wide ? (long)BinaryPrimitives.ReadUInt32LittleEndian(d[0x24..]) << 32 : 0);
            _inodeTable[g] = BinaryPrimitives.ReadUInt32LittleEndian(d[0x08..]) | (wide ? (long)BinaryPrimitives.ReadUInt32LittleEndian(d[0x28..]) << 32 : 0);
            _groupFlags[g] = BinaryPrimitives.ReadUInt16LittleEndian(d[0x12..]);
            // The unused-inode count has its low 16 bits at 0x1C and, on wide descriptors, its
            // high 16 bits at 0x32.
            _unusedInodes[g] = BinaryPrimitives.ReadUInt16LittleEndian(d[0x1C..]) | (wide ? (uint)BinaryPrimitives.ReadUInt16LittleEndian(d[0x32..]) << 16 : 0);
        }
    }

    public byte[] ReadBlock(long block)
    {
        // A short read at the end of the device is zero-padded to a full block, so callers can
        // always slice BlockSize bytes.
        var data = _device.ReadBytes(block * BlockSize, BlockSize);
        if (data.Length == BlockSize) return data;
        var full = new byte[BlockSize];
        data.CopyTo(full, 0);
        return full;
    }

    /// <summary>First physical block of a group's inode table.</summary>
    public long InodeTableBlock(int group) => _inodeTable[group];

    /// <summary>Blocks an inode table occupies per group.</summary>
    public int InodeTableBlocks => (int)((InodesPerGroup * InodeSize + BlockSize - 1) / BlockSize);

    /// <summary>Used inodes in a group: the group descriptor decides, since everything past it is unformatted.</summary>
    public long UsedInodesInGroup(int group)
        => (_groupFlags[group] & EXT4_BG_INODE_UNINIT) != 0
            ? 0
            : Math.Max(0, InodesPerGroup - (HasGroupChecksums ? _unusedInodes[group] : 0));

    /// <summary>
    /// A group flagged INODE_UNINIT gets an all-zero bitmap of the right length, which reads as
    /// every inode free. Otherwise the bitmap holds one bit per inode, so 8192 inodes give 1024
    /// bytes.
    /// </summary>
    public byte[] ReadInodeBitmap(int group)
        => (_groupFlags[group] & EXT4_BG_INODE_UNINIT) != 0
            ? new byte[(InodesPerGroup + 7) / 8]
            : _device.ReadBytes(_inodeBitmap[group] * BlockSize, (int)((InodesPerGroup + 7) / 8));

    /// <summary>
    /// Reads count consecutive inode records starting at the beginning of the group's table.
    /// </summary>
    public byte[] ReadInodeTable(int group, long count)
        => _device.ReadBytes(_inodeTable[group] * BlockSize, (int)(count * InodeSize));

    public ExtInode ReadInode(long number)
    {
        // Inode numbers start at 1. The group check also rejects numbers that the descriptor table
        // does not cover, even when InodesCount allows them.
        if (number <= 0 || number > InodesCount || (number - 1) / InodesPerGroup >= GroupCount)
            throw new InvalidDataException("Damaged ext inode reference: outside the inode table.");
        var group = (number - 1) / InodesPerGroup;
        // With 8192 inodes per group, inode 8193 is group 1, index 0.
        var index = (number - 1) % InodesPerGroup;
        // At most 256 bytes are read, and Parse uses nothing beyond that.
        var raw = _device.ReadExact(_inodeTable[group] * BlockSize + index * InodeSize, Math.Min(InodeSize, 256));
        return ExtInode.Parse(number, raw);
    }

    /// <summary>Inode number for a block that lies inside an inode table, so a recognised directory block can name its folder.</summary>
    public long? FirstInodeInTableBlock(long block)
    {
        // A linear scan over all groups that returns for the first table whose block range
        // contains the block.
        for (var group = 0; group < GroupCount; group++)
        {
            var offset = block - _inodeTable[group];
            // Offset in blocks times inodes per block: with 4096-byte blocks and 256-byte inodes,
            // block 3 of group 0's table starts at inode 3*16+1 = 49.
            if (offset >= 0 && offset < InodeTableBlocks) return group * InodesPerGroup + offset * BlockSize / InodeSize + 1;
        }
        return null;
    }

    public bool IsInodeInUse(long number)
    {
        if (number <= 0 || number > InodesCount || (number - 1) / InodesPerGroup >= GroupCount)
            throw new InvalidDataException("Damaged ext inode reference: outside the inode table.");
        var group = (number - 1) / InodesPerGroup;
        var index = (number - 1) % InodesPerGroup;
        // Uninitialised groups have no inodes in use, so their bitmap is not read.
        if ((_groupFlags[group] & EXT4_BG_INODE_UNINIT) != 0) return false;
        // Reads only the byte that holds this inode's bit, least significant bit first; a short
        // read counts as not in use.
        var bit = _device.ReadBytes(_inodeBitmap[group] * BlockSize + index / 8, 1);
        return bit.Length == 1 && (bit[0] & (1 << (int)(index % 8))) != 0;
    }

    /// <summary>Used/free block marks for the whole volume, so a carver can tell overwritten ground from fresh files.</summary>
    public BitmapAllocationMap BuildAllocationMap()
    {
        // Group slices are placed back to back in group order, each bytesPerGroup long.
        var bytesPerGroup = (int)((BlocksPerGroup + 7) / 8);
        var map = new byte[(long)bytesPerGroup * GroupCount];
        for (var group = 0; group < GroupCount; group++)
        {
            // A BLOCK_UNINIT group keeps its slice all zero, which reads as every block free.
            if ((_groupFlags[group] & EXT4_BG_BLOCK_UNINIT) != 0) continue;
            // At most one block of bitmap is read per group.
            _device.ReadBytes(_blockBitmap[group] * BlockSize, Math.Min(BlockSize, bytesPerGroup))
                .CopyTo(map, (long)group * bytesPerGroup);
        }
        return new BitmapAllocationMap(map, BlockSize, 0, BlocksCount, FirstDataBlock, -1);
    }

    /// <summary>Logical→physical block runs for a file's data, or null when they cannot all be trusted.</summary>
    public List<ClusterRun>? MapBlocks(ExtInode inode)
    {
        // Empty files, and files whose data lives inside the inode, have no block runs to map.
        if (inode.Size <= 0 || inode.HasInlineData) return null;
        // Rounds up: a 5000-byte file with 4096-byte blocks needs 2 blocks.
        var needed = (inode.Size + BlockSize - 1) / BlockSize;
        var pieces = new List<(long Logical, long Physical, long Length, bool Sparse)>();
        // The extent walk starts at level 0 for its depth guard; the indirect walk gets needed so
        // that it stops reading pointers past the file end.
        var ok = inode.UsesExtents
            ? WalkExtents(inode.BlockArea, pieces, 0)
            : WalkIndirect(inode.BlockArea, pieces, needed);
        if (!ok || pieces.Count == 0) return null;

        var runs = new List<ClusterRun>();
        long position = 0;
        // Sorting by logical block lets the loop fill gaps with sparse runs. A piece that starts
        // before the current position overlaps an earlier one, and that rejects the whole mapping.
        foreach (var piece in pieces.OrderBy(p => p.Logical))
        {
            if (piece.Logical >= needed) break;
            if (piece.Logical > position) runs.Add(ClusterRun.Sparse(piece.Logical - position));
            else if (piece.Logical < position) return null;
            // Trims a piece to the file size: with needed 10, a piece at 8 of length 5 keeps 2
            // blocks.
            var length = Math.Min(piece.Length, needed - piece.Logical);
            if (piece.Sparse) runs.Add(ClusterRun.Sparse(length));
            else
            {
                // Any physical run outside the data area rejects the whole mapping, so no partial
                // result is returned.
                if (piece.Physical < FirstDataBlock || piece.Physical + length > BlocksCount) return null;
                runs.Add(new ClusterRun(piece.Physical, length, false));
            }
            position = piece.Logical + length;
        }
        // Trailing holes up to the file size become one sparse run.
        if (position < needed) runs.Add(ClusterRun.Sparse(needed - position));
        // A file made only of holes yields null, because there is nothing to read.
        return runs.Any(r => !r.IsSparse) ? runs : null;
    }

    bool WalkExtents(ReadOnlySpan<byte> node, List<(long Logical, long Physical, long Length, bool Sparse)> pieces, int level)
    {
        // 0xF30A is the extent header magic; the level limit stops recursion through looping index
        // blocks.
        if (node.Length < 12 || BinaryPrimitives.ReadUInt16LittleEndian(node) != 0xF30A || level > 5) return false;
        var entries = BinaryPrimitives.ReadUInt16LittleEndian(node[2..]);
        var depth = BinaryPrimitives.ReadUInt16LittleEndian(node[6..]);
        // The header and each entry are 12 bytes, so the inode's 60-byte area holds at most 4
        // entries.
        if (entries == 0 || 12 + entries * 12 > node.Length) return false;

        for (var i = 0; i < entries; i++)
        {
            var entry = node.Slice(12 + i * 12, 12);
            var logical = BinaryPrimitives.ReadUInt32LittleEndian(entry);
            // Depth 0 nodes hold leaf extents; nodes of greater depth hold index entries that
            // point to child node blocks.
            if (depth == 0)
            {
                var length = BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]);
                var sparse = length > EXT_INIT_MAX_LEN;
                if (sparse) length -= EXT_INIT_MAX_LEN;
                // The physical start is 48 bits: the high 16 bits are at offset 6 and the low 32
                // bits at offset 8.
                var start = ((ulong)BinaryPrimitives.ReadUInt16LittleEndian(entry[6..]) << 32)
                            | BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
                pieces.Add(((long)logical, (long)start, length, sparse));
            }
            else
            {
                // An index entry holds the child block's low 32 bits at offset 4 and its high 16
                // bits at offset 8.
                var child = (long)BinaryPrimitives.ReadUInt32LittleEndian(entry[4..])
                            | ((long)BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]) << 32);
                // Out-of-range children are skipped, so their blocks are left as gaps that
                // MapBlocks fills as sparse.
                if (child < FirstDataBlock || child >= BlocksCount) continue;
                WalkExtents(ReadBlock(child), pieces, level + 1);
            }
        }
        return true;
    }

    bool WalkIndirect(byte[] area, List<(long Logical, long Physical, long Length, bool Sparse)> pieces, long needed)
    {
        // Counts file blocks in visiting order, holes included.
        long logical = 0;
        void Emit(long physical)
        {
            // A pointer that continues both the logical and the physical sequence extends the last
            // piece, so contiguous files become one run. A zero pointer is a hole and only
            // advances logical.
            if (physical != 0 && pieces.Count > 0
                && pieces[^1] is { Sparse: false } last && last.Logical + last.Length == logical && last.Physical + last.Length == physical)
                pieces[^1] = (last.Logical, last.Physical, last.Length + 1, false);
            else if (physical != 0) pieces.Add((logical, physical, 1, false));
            logical++;
        }

        bool Leaves(long block, int level)
        {
            // A zero indirect pointer is a hole of (BlockSize/4)^level blocks: with 4096-byte
            // blocks, a null double-indirect pointer skips 1024*1024 = 1048576 blocks.
            if (block == 0) { logical += (long)Math.Pow(BlockSize / 4, level); return true; }
            if (block < FirstDataBlock || block >= BlocksCount) return false;
            var data = ReadBlock(block);
            // Stops once logical reaches needed, so pointers past the file end are neither read
            // nor followed.
            for (var i = 0; i < BlockSize / 4 && logical < needed; i++)
            {
                var pointer = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i * 4));
                if (level == 1) Emit(pointer);
                else if (!Leaves(pointer, level - 1)) return false;
            }
            return true;
        }

        // Slots 0 to 11 of the block area are direct pointers; slots 12, 13 and 14 are single,
        // double and triple indirect, hence the offset (11+i)*4.
        for (var i = 0; i < 12 && logical < needed; i++) Emit(BinaryPrimitives.ReadUInt32LittleEndian(area.AsSpan(i * 4)));
        for (var i = 1; i <= 3 && logical < needed; i++)
            if (!Leaves(BinaryPrimitives.ReadUInt32LittleEndian(area.AsSpan((11 + i) * 4)), i)) return false;
        return true;
    }

    /// <summary>The inode a directory data block belongs to, from its "." entry.</summary>
    public long? DirectoryBlockOwner(byte[] block)
    {
        // The '.' record (12 bytes) plus the header and name of the '..' record need 24 bytes.
        if (block.Length < 24) return null;
        var firstInode = BinaryPrimitives.ReadUInt32LittleEndian(block);
        // The '.' record must have rec_len 12, name length 1 and the name '.' at offset 8.
        if (firstInode == 0 || firstInode > InodesCount || BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(4)) != 12
            || block[6] != 1 || block[8] != '.') return null;
        var dotDot = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(12));
        // The '..' record starts at offset 12, with name length 2 at offset 18 and its name at
        // offset 20.
        if (dotDot == 0 || dotDot > InodesCount || block[18] != 2 || block[20] != '.' || block[21] != '.') return null;
        return firstInode;
    }

    /// <summary>Records of one directory data block; <paramref name="deleted"/> collects entries whose inode was freed.</summary>
    public List<ExtDirEntry> ParseDirectoryBlock(byte[] block, List<ExtDirEntry>? deleted = null)
    {
        var live = new List<ExtDirEntry>();
        var pos = 0;
        while (pos + 8 <= block.Length)
        {
            var recLen = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(pos + 4));
            // An invalid rec_len ends parsing of the block: a record must be at least 8 bytes,
            // 4-byte aligned and end inside the block.
            if (recLen < 8 || recLen % 4 != 0 || pos + recLen > block.Length) break;

            // A record that fails TryEntry is left out, but its rec_len still moves pos on.
            if (TryEntry(block, pos, recLen, out var entry)) live.Add(entry);

            if (deleted != null)
            {
                // The scan for older records starts after this record's own name, rounded up to 4
                // bytes: a name length of 5 gives 13, which rounds to 16.
                var nameEnd = 8 + block[pos + 6];
                // Each 4-byte aligned offset with at least 12 bytes left before the record end is
                // tried as an older record.
                for (var q = pos + ((nameEnd + 3) & ~3); q + 12 <= pos + recLen; q += 4)
                {
                    if (!TryEntry(block, q, pos + recLen - q, out var hidden) || hidden.Inode == 0) continue;
                    deleted.Add(hidden);
                    // After a hit, q skips that record's name, and the loop's own +4 completes the
                    // step; a 5-byte name moves q by 16.
                    q += ((8 + block[q + 6] + 3) & ~3) - 4;
                }
            }
            pos += recLen;
        }
        return live;
    }

    /// <summary>A name readable as a file name and an inode number a volume of this size could hold.</summary>
    bool TryEntry(byte[] block, int pos, int room, out ExtDirEntry entry)
    {
        entry = default;
        var inode = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(pos));
        var nameLength = block[pos + 6];
        var fileType = block[pos + 7];
        // File types 0 to 7 are accepted; a larger type, or a name that would run past room,
        // rejects the record.
        if (inode == 0 || inode > InodesCount || nameLength == 0 || 8 + nameLength > room || fileType > 7) return false;
        var name = block.AsSpan(pos + 8, nameLength);
        // Zero bytes and '/' are not allowed in an ext file name.
        if (name.IndexOfAny((byte)0, (byte)'/') >= 0) return false;
        string text;
        // The throwing UTF-8 decoder rejects invalid byte sequences instead of replacing them.
        try { text = new UTF8Encoding(false, true).GetString(name); }
        catch (DecoderFallbackException) { return false; }
        // Control characters also rule the name out, which filters stray bytes that happen to
        // decode.
        if (text.Any(char.IsControl)) return false;
        entry = new ExtDirEntry(inode, text, fileType);
        return true;
    }
}
