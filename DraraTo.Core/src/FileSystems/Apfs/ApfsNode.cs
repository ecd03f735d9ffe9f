using System.Buffers.Binary;
using System.Collections;

namespace DraraTo.Core.FileSystems.Apfs;

/// <summary>
/// An APFS object and its object type. Every block on which APFS stores meaning —
/// a B-tree node, a record container, a snapshot — starts with the same 32-byte header
/// (little-endian): 8 bytes checksum, object identifier, transaction number, object type,
/// subtype.
/// </summary>
internal sealed class ApfsNode
{
    public required byte[] Block { get; init; }
    public ulong Oid { get; init; }
    public ulong Xid { get; init; }
    public uint Type { get; init; }
    public uint Subtype { get; init; }

    public ushort Flags { get; init; }
    public ushort Level { get; init; }
    public uint KeyCount { get; init; }

    public bool IsRoot => (Flags & 0x0001) != 0;
    public bool IsLeaf => (Flags & 0x0002) != 0;
    public bool IsFixed => (Flags & 0x0004) != 0;

    // ------------------------------------------------------------------
    // Checksum
    // ------------------------------------------------------------------

    /// <summary>APFS object checksum (fletcher variant with modulo arithmetic).</summary>
    public static ulong Checksum(ReadOnlySpan<byte> block)
    {
        // Sums are taken modulo 2^32 - 1, not 2^32, as the APFS Fletcher-64 variant requires.
        const uint M = 0xffffffff;
        ulong sum1 = 0, sum2 = 0;
        // The sum starts at byte 8 because the first 8 bytes hold the stored checksum itself.
        for (int i = 8; i + 4 <= block.Length; i += 4)
        {
            sum1 = (sum1 + BinaryPrimitives.ReadUInt32LittleEndian(block[i..])) % M;
            sum2 = (sum2 + sum1) % M;
        }
        // c1 and c2 are chosen so that running the sums over the whole block, checksum included,
        // gives zero modulo M.
        ulong c1 = M - ((sum1 + sum2) % M);
        ulong c2 = M - ((sum1 + c1) % M);
        return (c2 << 32) | c1;
    }

    /// <summary>
    /// The non-zero test matters because a zeroed block would otherwise pass when its computed
    /// checksum happened to be zero.
    /// </summary>
    public static bool ChecksumOk(ReadOnlySpan<byte> block) =>
        block.Length >= 64 && BinaryPrimitives.ReadUInt64LittleEndian(block) == Checksum(block) &&
        BinaryPrimitives.ReadUInt64LittleEndian(block) != 0; // all zero = unused block, not a valid object

    /// <summary>
    /// Only the low 16 bits are the type; the high bits carry storage flags such as physical or
    /// virtual.
    /// </summary>
    public static uint TypeOf(ReadOnlySpan<byte> block) => BinaryPrimitives.ReadUInt32LittleEndian(block[24..]) & ApfsType.TypeMask;

    // ------------------------------------------------------------------
    // B-tree node
    // ------------------------------------------------------------------

    private const int HeaderSize = 56;   // btn_o (32) + flags/level/nkeys + toc_off/len + free_list
    private const int InfoSize = 40;     // btree_info at the end of a root node

    /// <summary>
    /// Parse a B-tree node; null if the block is not a B-tree node (or not valid).
    /// </summary>
    public static ApfsNode? Parse(byte[] block)
    {
        // The 512-byte minimum keeps every fixed header offset read below inside the block.
        if (block.Length < 512 || !ChecksumOk(block)) return null;
        uint type = TypeOf(block);
        if (type is not (ApfsType.BTreeRoot or ApfsType.BTreeNode)) return null; // btree / btree_node

        var n = new ApfsNode
        {
            Block = block,
            Oid = BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(8)),
            Xid = BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(16)),
            Type = type,
            Subtype = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(28)),
            Flags = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(32)),
            Level = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(34)),
            KeyCount = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(36)),
        };
        // A key count larger than a quarter of the block cannot fit even 4-byte TOC entries, so
        // the block is treated as corrupt.
        if (n.KeyCount > block.Length / 4) return null;
        return n;
    }

    /// <summary>The entries with their record segments, in key order.</summary>
    public IEnumerable<(ArraySegment<byte> Key, ArraySegment<byte> Value)> Entries(int fixedKey = 16, int fixedValue = 16)
    {
        int tocOff = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(40));
        int tocLen = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(42));
        // TOC offsets count from the end of the 56-byte node header, and key offsets count from
        // the end of the TOC.
        int toc = HeaderSize + tocOff;
        int keys = toc + tocLen;
        // Values are addressed backward from the end of the node, which in a root node stops
        // before the 40-byte btree_info.
        int valueEnd = Block.Length - (IsRoot ? InfoSize : 0);
        int entrySize = IsFixed ? 4 : 8;

        for (int i = 0; i < KeyCount; i++)
        {
            int e = toc + i * entrySize;
            // The loop stops at the first entry that would overrun the TOC, because the later ones
            // lie even further out.
            if (e + entrySize > keys || e + entrySize > Block.Length) yield break;

            int keyOff, keyLen, valOff, valLen;
            if (IsFixed)
            {
                keyOff = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e));
                valOff = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e + 2));
                keyLen = fixedKey;
                // In fixed-size index nodes the value is always an 8-byte child identifier,
                // whatever the leaf value size is.
                valLen = IsLeaf ? fixedValue : 8; // non-leaf value = child OID
            }
            else
            {
                keyOff = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e));
                keyLen = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e + 2));
                valOff = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e + 4));
                valLen = BinaryPrimitives.ReadUInt16LittleEndian(Block.AsSpan(e + 6));
            }
            int ko = keys + keyOff;
            int vo = valueEnd - valOff;
            // An offset of 0xffff marks a value with no data; an entry whose key or value lies
            // outside its area is skipped and the next is tried.
            if (ko < keys || ko + keyLen > Block.Length || valOff == 0xffff || vo < keys || vo + valLen > valueEnd) continue;
            yield return (new ArraySegment<byte>(Block, ko, keyLen), new ArraySegment<byte>(Block, vo, valLen));
        }
    }
}
