using System.Buffers.Binary;
using DraraTo.Core.Disk;

namespace DraraTo.Core.FileSystems.Apfs;

/// <summary>
/// The APFS container: the superblock (NXSB), the checkpoint with the most recent consistent
/// state, the container object map, and via it the volume superblocks with their own object maps.
///
/// APFS keeps object identifiers (OIDs) next to the address: a reference is an OID and a
/// transaction number (XID), and it stays valid across checkpoints. Which address it is at right
/// now is looked up in the object map — an OID can be living in several versions, and always the
/// version belonging to exactly this checkpoint counts.
/// </summary>
internal sealed class ApfsContainer
{
    /// <summary>
    /// Bounds both the object-map descent and the file-tree walk, so a corrupt or cyclic child
    /// pointer cannot recurse or loop without end.
    /// </summary>
    private const int MaxDepth = 16;
    private static readonly byte[] Nxsb = "NXSB"u8.ToArray();

    private readonly IBlockDevice _device;
    private readonly byte[] _super;

    public int BlockSize { get; }
    public long BlockCount { get; }

    /// <summary>Transaction number of the superblock in use (= checkpoint).</summary>
    public ulong Xid { get; }

    public ApfsContainer(IBlockDevice device)
    {
        _device = device;

        // Block zero is first read with a fixed 4096 bytes, because the real block size is only
        // known after this superblock has been parsed.
        var block = new byte[4096];
        if (device.Read(0, block) < 4096 || !block.AsSpan(32, 4).SequenceEqual(Nxsb))
            throw new InvalidDataException("This is not an APFS container (no NXSB superblock).");

        BlockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(36));
        // Only powers of two from 4096 to 65536 are accepted; with 16384, for example, the mask
        // check is 16384 & 16383 = 0.
        if (BlockSize is < 4096 or > 65536 || (BlockSize & (BlockSize - 1)) != 0)
            throw new InvalidDataException($"APFS block size {BlockSize} is not valid.");
        BlockCount = (long)BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(40));

        // The checkpoint descriptor area holds the checkpoint copies of the superblock, each with
        // its transaction number. The most recent valid superblock is the state to use.
        var best = ReadBlock(0);
        // A block-zero copy with a bad checksum gets XID 0, so any valid checkpoint copy replaces
        // it, and when none is valid the constructor throws.
        var bestXid = ApfsNode.ChecksumOk(best) ? XidOf(best) : 0UL;

        // The top bit of this field marks a non-contiguous descriptor area, which is skipped here,
        // so only block zero is used in that case.
        uint descBlocks = BinaryPrimitives.ReadUInt32LittleEndian(best.AsSpan(104)) & 0x7fffffff;
        long descBase = (long)BinaryPrimitives.ReadUInt64LittleEndian(best.AsSpan(112));
        bool descContiguous = (BinaryPrimitives.ReadUInt32LittleEndian(best.AsSpan(104)) & 0x80000000) == 0;
        // The cap of 65536 descriptor blocks limits how many reads a garbage count can cause.
        if (descContiguous && descBase > 0 && descBlocks <= 65536)
        {
            for (long i = 0; i < descBlocks; i++)
            {
                var copy = ReadBlock(descBase + i);
                // The descriptor area also holds non-superblock objects, so the type, checksum and
                // magic must all match before a copy can win on XID.
                if (ApfsNode.TypeOf(copy) == ApfsType.ContainerSuperblock && ApfsNode.ChecksumOk(copy)
                    && copy.AsSpan(32, 4).SequenceEqual(Nxsb) && XidOf(copy) > bestXid)
                {
                    best = copy;
                    bestXid = XidOf(copy);
                }
            }
        }
        if (bestXid == 0)
            throw new InvalidDataException("No valid APFS checkpoint was found (the container superblock is damaged).");

        _super = best;
        Xid = bestXid;
    }

    private static ulong XidOf(byte[] block) => BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(16));

    public byte[] ReadBlock(long address)
    {
        var buf = new byte[BlockSize];
        // Addresses beyond the device give an all-zero block, which then fails ChecksumOk instead
        // of throwing.
        if (address < 0 || (BlockCount > 0 && address >= BlockCount)) return buf;
        _device.Read(address * BlockSize, buf); // a read error just leaves zeros within the block
        return buf;
    }

    // ------------------------------------------------------------------
    // Volumes
    // ------------------------------------------------------------------

    /// <summary>The volumes of the container with the most relevant metadata.</summary>
    public IEnumerable<ApfsVolumeInfo> Volumes()
    {
        ulong containerOmap = BinaryPrimitives.ReadUInt64LittleEndian(_super.AsSpan(160));
        // The volume count is capped at 100 so that a damaged field cannot drive reads past the
        // OID array.
        uint max = Math.Min(100, BinaryPrimitives.ReadUInt32LittleEndian(_super.AsSpan(180)));
        for (int i = 0; i < max; i++)
        {
            ulong oid = BinaryPrimitives.ReadUInt64LittleEndian(_super.AsSpan(184 + i * 8));
            if (oid == 0) continue;
            var addr = Lookup(containerOmap, oid, Xid);
            if (addr == null) continue;
            var vsb = ReadBlock((long)addr.Value);
            if (!ApfsNode.ChecksumOk(vsb) || !vsb.AsSpan(32, 4).SequenceEqual("APSB"u8)) continue;

            // The name field is 256 bytes with a NUL terminator; an empty name falls back to a
            // 1-based label such as "Volume 1".
            var name = System.Text.Encoding.UTF8.GetString(vsb, 704, 256);
            int nul = name.IndexOf('\0');
            if (nul >= 0) name = name.Substring(0, nul);
            uint rootTreeType = BinaryPrimitives.ReadUInt32LittleEndian(vsb.AsSpan(116));
            yield return new ApfsVolumeInfo(
                Index: i,
                Name: name.Length == 0 ? $"Volume {i + 1}" : name,
                OmapAddress: BinaryPrimitives.ReadUInt64LittleEndian(vsb.AsSpan(128)),
                RootTreeOid: BinaryPrimitives.ReadUInt64LittleEndian(vsb.AsSpan(136)),
                RootIsPhysical: (rootTreeType & ApfsType.PhysicalFlag) != 0,
                Encrypted: (BinaryPrimitives.ReadUInt64LittleEndian(vsb.AsSpan(264)) & 0x1) == 0,
                FileCount: (long)BinaryPrimitives.ReadUInt64LittleEndian(vsb.AsSpan(184)));
        }
    }

    /// <summary>
    /// Which address the newest version of <paramref name="oid"/> that is not beyond
    /// <paramref name="maxXid"/> has in the object map rooted at <paramref name="omapAddress"/>.
    /// </summary>
    public ulong? Lookup(ulong omapAddress, ulong oid, ulong maxXid)
    {
        var omap = ReadBlock((long)omapAddress);
        if (!ApfsNode.ChecksumOk(omap) || ApfsNode.TypeOf(omap) != ApfsType.ObjectMap) return null;
        // The object map block points to its B-tree root; the entries are keyed by OID first and
        // then by XID.
        ulong tree = BinaryPrimitives.ReadUInt64LittleEndian(omap.AsSpan(48));

        for (int depth = 0; depth < MaxDepth; depth++)
        {
            var node = ApfsNode.Parse(ReadBlock((long)tree));
            if (node == null) return null;

            ulong? down = null;
            ulong? best = null;
            ulong? bestXid = null;
            foreach (var (k, v) in node.Entries())
            {
                ulong koid = BinaryPrimitives.ReadUInt64LittleEndian(k);
                ulong kxid = BinaryPrimitives.ReadUInt64LittleEndian(k.AsSpan(8));
                if (node.IsLeaf)
                {
                    // The >= lets a later entry with the same XID replace an earlier one; the
                    // newest XID that is not above maxXid wins.
                    if (koid == oid && kxid <= maxXid && (bestXid == null || kxid >= bestXid.Value))
                    {
                        // Object deleted at that version → there is no address.
                        best = (BinaryPrimitives.ReadUInt32LittleEndian(v) & 0x1) != 0 ? null : BinaryPrimitives.ReadUInt64LittleEndian(v.AsSpan(8));
                        bestXid = kxid;
                    }
                }
                else
                {
                    // Index keys are in ascending order, so the last child whose key is at most
                    // (oid, maxXid) is the only subtree that can hold the match.
                    if (koid > oid || (koid == oid && kxid > maxXid)) break;
                    down = BinaryPrimitives.ReadUInt64LittleEndian(v);
                }
            }
            if (node.IsLeaf) return best;
            // A key below every separator finds no child, which means the object is not mapped.
            if (down == null) return null;
            tree = down.Value;
        }
        return null;
    }

    /// <summary>Walk the file tree of a volume in pre-order; returns the records as raw key/value segments.</summary>
    public IEnumerable<(ArraySegment<byte> Key, ArraySegment<byte> Value)> WalkTree(
        ApfsVolumeInfo volume, Action<long>? visit, CancellationToken ct)
    {
        // The file tree is normally virtual; a physical root is used as it is.
        ulong? treeAddress = volume.RootIsPhysical ? volume.RootTreeOid : Lookup(volume.OmapAddress, volume.RootTreeOid, Xid);
        if (treeAddress == null)
            throw new InvalidDataException($"The file tree of APFS volume \"{volume.Name}\" could not be found.");

        var stack = new Stack<(ulong Addr, int Depth)>();
        var seen = new HashSet<ulong>();
        stack.Push((treeAddress.Value, 0));

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (addr, depth) = stack.Pop();
            // The seen set drops addresses that were already visited, so a shared or cyclic child
            // block is neither read nor yielded twice.
            if (depth > MaxDepth || !seen.Add(addr)) continue;
            visit?.Invoke((long)addr);

            var node = ApfsNode.Parse(ReadBlock((long)addr));
            if (node == null || node.Subtype != ApfsType.FsTree) continue; // only file-tree B-tree

            if (node.IsLeaf)
            {
                foreach (var entry in node.Entries()) yield return entry;
            }
            else
            {
                var kids = new List<ulong>();
                foreach (var (_, v) in node.Entries())
                {
                    // A value shorter than 8 bytes cannot hold a child pointer, so it is skipped.
                    if (v.Count < 8) continue;
                    ulong child = BinaryPrimitives.ReadUInt64LittleEndian(v);
                    // In a virtual tree a child value is an OID that must go through the volume
                    // object map at the container checkpoint XID.
                    var resolved = volume.RootIsPhysical ? child : Lookup(volume.OmapAddress, child, Xid);
                    if (resolved != null) kids.Add(resolved.Value);
                }
                // In reverse order, so that pop continues in key order.
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push((kids[i], depth + 1));
            }
        }
    }
}
