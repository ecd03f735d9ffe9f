using System.Buffers.Binary;
using DraraTo.Core.Disk;

namespace DraraTo.Core.FileSystems.Hfs;

/// <summary>
/// Read access to an HFS+/HFSX volume: the volume header, the allocation
/// bitmap, and the catalog B-tree as it stands on disk. Catalog records of
/// deleted files can survive in node slack and in the journal, carrying name,
/// size and extent list, which <see cref="RecordsIn"/> scans for.
/// </summary>
public sealed class HfsVolume
{
    private readonly IBlockDevice _device;
    private readonly List<(uint Start, uint Length)> _catalogExtents;
    private readonly List<(uint Start, uint Length)> _allocationExtents;

    public int BlockSize { get; }
    public uint TotalBlocks { get; }
    public int NodeSize { get; }
    public uint FirstLeafNode { get; }
    public uint TotalNodes { get; }
    public long CatalogBytes { get; }
    /// <summary>Offset and length of the journal's data region, or (0, 0) when
    /// the volume has no usable journal.</summary>
    public (long Offset, long Length) Journal { get; }

    public HfsVolume(IBlockDevice device)
    {
        _device = device;

        // The volume header lives 1024 bytes into the volume.
        byte[] vh = device.ReadExact(1024, 512);
        ushort sig = Be16(vh, 0);
        if (sig != 0x482B /* "H+" */ && sig != 0x4858 /* "HX" */)
            throw new InvalidDataException("No HFS+ volume header (an HFS-wrapped volume isn't supported yet).");

        BlockSize = (int)Be32(vh, 40);
        TotalBlocks = Be32(vh, 44);
        // The block size must be a power of two of at least 512; the per-block arithmetic in
        // ReadFork and MapFork relies on that.
        if (BlockSize < 512 || (BlockSize & (BlockSize - 1)) != 0 || TotalBlocks == 0)
            throw new InvalidDataException("Damaged HFS+ volume header.");

        _allocationExtents = ForkExtents(vh, 112);
        _catalogExtents = ForkExtents(vh, 272);
        // The first 8 bytes of the catalog fork data are its logical size.
        CatalogBytes = (long)Be64(vh, 272);

        // Catalog header node: kind 1, size/count at fixed offsets.
        byte[] hdr = ReadCatalog(0, 512);
        if (hdr.Length < 512 || (sbyte)hdr[8] != 1)
            throw new InvalidDataException("HFS+ catalog header node not found.");
        FirstLeafNode = Be32(hdr, 24);
        NodeSize = Be16(hdr, 32);
        TotalNodes = Be32(hdr, 36);
        // The node size comes from the header node, which is why the header is first read as a
        // fixed 512 bytes.
        if (NodeSize < 512 || NodeSize > 32768)
            throw new InvalidDataException("Damaged HFS+ catalog header.");

        // Journal: on a journaled volume the journal info block gives the
        // location and size of the journal's data region.
        const uint kHFSVolumeJournaledBit = 1 << 13;
        if ((Be32(vh, 4) & kHFSVolumeJournaledBit) != 0)
        {
            uint journalBlock = Be32(vh, 12);
            if (journalBlock > 0)
            {
                byte[] jib = device.ReadBytes((long)journalBlock * BlockSize, 52);
                const uint kJIJournalInFSMask = 0x00000001;
                if (jib.Length == 52 && (Be32(jib, 0) & kJIJournalInFSMask) != 0)
                {
                    long jioOffset = (long)Be64(jib, 36);
                    long jioSize = (long)Be64(jib, 44);
                    // The journal is accepted only when its region lies within the volume;
                    // otherwise Journal stays (0, 0).
                    if (jioOffset > 0 && jioSize > 0 &&
                        jioOffset + jioSize <= (long)TotalBlocks * BlockSize)
                        Journal = (jioOffset, jioSize);
                }
            }
        }
    }

    private static List<(uint Start, uint Length)> ForkExtents(byte[] h, int fork)
    {
        var list = new List<(uint, uint)>();
        for (int i = 0; i < 8; i++)
        {
            uint start = Be32(h, fork + 16 + i * 8);
            uint len = Be32(h, fork + 20 + i * 8);
            // A zero-length extent ends the inline list, and anything after it is ignored.
            if (len == 0) break;
            list.Add((start, len));
        }
        return list;
    }

    public byte[] ReadCatalog(long offset, int length) => ReadFork(_catalogExtents, offset, length);

    /// <summary>Device offset of a catalog node, or -1 if it isn't mapped.</summary>
    public long CatalogNodeOffset(uint node) => MapFork(_catalogExtents, node * (long)NodeSize);

    private long MapFork(List<(uint Start, uint Length)> extents, long offset)
    {
        foreach (var (start, len) in extents)
        {
            long ext = (long)len * BlockSize;
            if (offset < ext)
                return (long)start * BlockSize + offset;
            offset -= ext;
        }
        return -1;
    }

    private byte[] ReadFork(List<(uint Start, uint Length)> extents, long offset, int length)
    {
        var outp = new byte[length];
        int written = 0;
        while (written < length)
        {
            long device = MapFork(extents, offset + written);
            if (device < 0) break;
            // Each read is clipped at the next allocation-block boundary, because consecutive
            // blocks of a fork need not be adjacent on the device. Example: with 4096-byte blocks,
            // offset 4000 and length 200, only 96 bytes are read before remapping.
            int inBlock = (int)Math.Min(length - written, BlockSize - (offset + written) % BlockSize);
            int read = _device.Read(device, outp.AsSpan(written, inBlock));
            if (read <= 0) break;
            written += read;
        }
        // A short fork or an unmapped offset gives back a truncated array rather than throwing, so
        // callers must check the returned length.
        return written == length ? outp : outp[..written];
    }

    public byte[] ReadNode(uint node) => ReadCatalog(node * (long)NodeSize, NodeSize);

    /// <summary>Raw bytes inside the journal region (journal block pointers and
    /// live transactions are device offsets, not fork offsets).</summary>
    public byte[] ReadRaw(long offset, int length) => _device.ReadBytes(offset, length);

    /// <summary>Records in use, walked along the catalog leaf node chain.</summary>
    public IEnumerable<HfsRecord> LiveRecords()
    {
        var seen = new HashSet<uint>();
        // The seen set stops a forward-link cycle in a damaged catalog from looping forever, and
        // the TotalNodes bound stops a link that points past the catalog.
        for (uint n = FirstLeafNode; n != 0 && n < TotalNodes && seen.Add(n);)
        {
            byte[] node = ReadNode(n);
            if (node.Length < NodeSize || (sbyte)node[8] != -1)   // -1 = leaf
                yield break;
            // A damaged count is held to the offsets that fit between the 14-byte node descriptor
            // and the end of the node.
            int count = Math.Min(Be16(node, 10), (NodeSize - 14) / 2);
            for (int i = 0; i < count; i++)
            {
                int o = Be16(node, NodeSize - 2 * (i + 1));
                if (TryRecord(node, o, out var rec))
                    yield return rec!;
            }
            n = Be32(node, 0);   // links.fLink
        }
    }

    /// <summary>Records carved out of arbitrary bytes — the journal holds
    /// copies of prior catalog leaf nodes (and node <i>fragments</i>, hence a
    /// byte-granular scan). Plausibility-validated exactly like
    /// <see cref="LiveRecords"/>, so stray byte patterns rarely pass.</summary>
    public IEnumerable<HfsRecord> RecordsIn(byte[] data)
    {
        int i = 0;
        // 6 + 2 + 88 covers the key length field and parent CNID, the name-length field, and the
        // smallest record body TryRecord reads.
        while (i + 6 + 2 + 88 <= data.Length)   // key length + CNID + smallest key body, then the record's type
        {
            if (TryRecord(data, i, out var rec))
            {
                yield return rec!;
                // Together with the step of 2 below, this lands just past the key. Example: a
                // 5-character name skips 6 + 10 + 2 = 18 bytes, which is 2 + keyLength for a
                // keyLength of 16.
                i += 6 + rec!.Name.Length * 2;   // resume past the valid record's key
            }
            i += 2;   // catalog keys are 2-byte aligned
        }
    }

    private bool TryRecord(byte[] data, int at, out HfsRecord? rec)
    {
        rec = null;
        if (at + 8 > data.Length) return false;
        int keyLength = Be16(data, at);   // excludes the length field itself
        int nameChars = Be16(data, at + 6);
        // A real key length is exactly the parent CNID plus the name length field plus the UTF-16
        // name. Any mismatch rejects the candidate, which filters most random bytes.
        if (nameChars > 255 || nameChars == 0 || keyLength != 6 + 2 * nameChars) return false;

        int body = at + 2 + keyLength;
        if (body + 88 > data.Length) return false;
        uint parentCnid = Be32(data, at + 2);
        int type = Be16(data, body);
        // HFS+ record types: 1 folder, 2 file, 3/4 thread records (which carry
        // no name and have no place in the user view).
        if (parentCnid == 0 || type is < 1 or > 2) return false;

        var name = new char[nameChars];
        for (int i = 0; i < nameChars; i++)
        {
            char c = (char)Be16(data, at + 8 + i * 2);
            // A NUL character is still allowed through here.
            if (char.IsControl(c) && c != '\0') return false;   // control characters don't occur in real names
            // The colon becomes a slash, so names show the separator the user saw.
            name[i] = c == ':' ? '/' : c;   // NextStep path separators
        }

        uint cnid = Be32(data, body + 8);
        uint contentModDate = Be32(data, body + 16);   // seconds since 1904 (UTC)
        DateTime? modified = contentModDate > 0 ? new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddSeconds(contentModDate).ToLocalTime() : null;
        if (type == 1)
        {
            // Folder CNIDs below 2 are rejected; CNID 1 is the root's parent.
            if (cnid < 2) return false;   // CNID 1 is the root's parent
            rec = new HfsRecord(true, cnid, parentCnid, new string(name), 0, 0, Array.Empty<(uint, uint)>(), modified);
            return true;
        }

        // HFSPlusCatalogFile — data fork at +88, resource fork at +168.
        if (body + 248 > data.Length || cnid < 16) return false;
        bool hasData = TryFork(data, body + 88, out long size, out uint totalBlocks, out var extents);
        bool hasResource = TryFork(data, body + 168, out long resourceSize, out uint resourceBlocks, out var resourceExtents);
        // A record is kept if either fork validates. A file with only a resource fork gets an
        // empty data extent list and size 0.
        if (!hasData && !hasResource) return false;
        rec = new HfsRecord(false, cnid, parentCnid, new string(name),
            hasData ? size : 0, hasData ? totalBlocks : 0,
            hasData ? (IReadOnlyList<(uint, uint)>)extents : Array.Empty<(uint, uint)>(), modified,
            hasResource ? resourceSize : 0, hasResource ? resourceBlocks : 0,
            hasResource ? resourceExtents : null);
        return true;
    }

    /// <summary>Reads an HFSPlusForkData and accepts it only when its size,
    /// block count and extents agree and stay inside the volume.</summary>
    private bool TryFork(byte[] data, int fork, out long size, out uint totalBlocks, out List<(uint Start, uint Length)> extents)
    {
        size = 0;
        totalBlocks = 0;
        extents = new List<(uint, uint)>();
        if (fork + 80 > data.Length) return false;
        size = (long)Be64(data, fork);
        totalBlocks = Be32(data, fork + 12);
        // The byte size must fit in the blocks claimed, so a size of 10000 with 2 blocks of 4096
        // bytes is rejected.
        if (size <= 0 || totalBlocks == 0 || size > (long)totalBlocks * BlockSize) return false;

        long mapped = 0;
        for (int i = 0; i < 8; i++)
        {
            uint start = Be32(data, fork + 16 + i * 8);
            uint len = Be32(data, fork + 20 + i * 8);
            if (len == 0) break;
            if ((long)start + len > TotalBlocks) return false;   // runs past the end of the volume
            extents.Add((start, len));
            mapped += len;
        }
        // Only the eight inline extents are checked. Mapped blocks may fall short of totalBlocks,
        // and ToRuns fills that gap as a sparse run.
        return extents.Count > 0 && mapped <= totalBlocks && mapped > 0;
    }

    /// <summary>
    /// The allocation bitmap as a <see cref="BitmapAllocationMap"/>: one bit per
    /// allocation block. HFS+ stores bit 0x80 first, so each byte is reversed
    /// before it's stored, which turns an HFS+ bit index into the generic one
    /// 1-for-1.
    /// </summary>
    public BitmapAllocationMap BuildAllocationMap()
    {
        // This rounds up to whole bytes, so 10 blocks need 2 bytes. Bits past TotalBlocks are
        // bounded by the count passed to the map.
        int bytes = (int)((TotalBlocks + 7) / 8);
        byte[] raw = ReadFork(_allocationExtents, 0, bytes);
        for (int i = 0; i < raw.Length; i++) raw[i] = ReverseBits(raw[i]);
        return new BitmapAllocationMap(raw, BlockSize, 0, TotalBlocks);
    }

    /// <summary>A file record's data fork as cluster runs (extents, then a
    /// trailing hole up to <see cref="HfsRecord.TotalBlocks"/>).</summary>
    public static List<Recovery.ClusterRun> ToRuns(HfsRecord file)
    {
        var runs = file.Extents.Select(e => new Recovery.ClusterRun(e.StartBlock, e.BlockCount)).ToList();
        long mapped = file.Extents.Sum(e => (long)e.BlockCount);
        // The blocks beyond the inline extents are unknown here, so they are added as a hole
        // rather than dropped, keeping the run total equal to TotalBlocks.
        if (mapped < file.TotalBlocks)
            runs.Add(Recovery.ClusterRun.Sparse(file.TotalBlocks - mapped));
        return runs;
    }

    private static byte ReverseBits(byte b)
    {
        b = (byte)(((b & 0xF0) >> 4) | ((b & 0x0F) << 4));
        b = (byte)(((b & 0xCC) >> 2) | ((b & 0x33) << 2));
        return (byte)(((b & 0xAA) >> 1) | ((b & 0x55) << 1));
    }

    private static ushort Be16(byte[] b, int o) => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(o));
    private static uint Be32(byte[] b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
    private static ulong Be64(byte[] b, int o) => BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(o));
}
