/*
 * Recovers files from an APFS container in two passes. First it reads the live tree of each
 * unencrypted volume into a catalog, yields its files, and records every tree node and data extent
 * as used blocks in an allocation map. Then it sweeps the unreferenced blocks for old
 * file-system-tree leaf nodes and yields files that only those leaves still describe. Scan is a
 * lazy iterator, so the allocation map exists only once enumeration reaches it, and Summary is set
 * only after enumeration finishes. ToRecovered turns extents into cluster runs and grades
 * confidence against the map, and FolderOf rebuilds paths from both catalogs.
 */
using System.IO;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Apfs;

/// <summary>
/// Recovers files from an APFS volume.
/// The live catalog answers "what is on this volume"; the checkpoint old trees answer
/// "what used to be there", and the blocks nothing references still hold that data
/// until something is written over them.
/// </summary>
public sealed class ApfsScanner : IFileSystemScanner
{
    /// <summary>
    /// This is how many bytes the free-space sweep reads per device call; with 4096-byte blocks one
    /// chunk is 1024 blocks.
    /// </summary>
    private const int ChunkBytes = 4194304;
    /// <summary>
    /// FolderOf stops walking parents once it reaches an id at or below this one.
    /// </summary>
    private const ulong RootFolder = 2UL;

    /// <summary>
    /// It stays null until Scan's enumeration has read every live volume.
    /// </summary>
    private ExtentAllocationMap? _allocation;

    public IAllocationMap? AllocationMap => _allocation;
    public string? Summary { get; private set; }

    public string? ResolveFolderPath(RecoveredFile file) => file.FolderPath;

    public IEnumerable<RecoveredFile> Scan(IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        ApfsContainer container = new ApfsContainer(device);
        int bs = container.BlockSize;
        var volumes = container.Volumes().ToList();
        var readable = volumes.Where(v => !v.Encrypted).ToList();
        // An empty volume list is reported before the encryption check, so a damaged object map is
        // not mistaken for FileVault.
        if (volumes.Count == 0)
            throw new InvalidDataException("The APFS container has no readable volumes (its object map is damaged).");
        if (readable.Count == 0)
            throw new InvalidDataException("Every volume on this Mac drive is encrypted (FileVault). " +
                "Encrypted APFS volumes can't be read on Windows; unlock the drive on its Mac and copy the files from there.");

        // live catalog of every volume, and everything currently referenced
        var used = new List<(long start, long blocks)>();
        var liveNodes = new HashSet<long>();
        var live = new Dictionary<ApfsVolumeInfo, ApfsCatalog>();
        foreach (var volume in readable)
        {
            progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, 0, $"Reading APFS volume \"{volume.Name}\"", 0));
            var catalog = new ApfsCatalog();
            // The callback receives each tree node's block address, and each one is recorded as a
            // one-block used range so the sweep skips it.
            foreach (var (key, value) in container.WalkTree(volume, a => { liveNodes.Add(a); used.Add((a, 1)); }, ct))
                catalog.Add(key, value, container.Xid);
            // Extents with physical address 0 hold no blocks. Lengths round up to whole blocks, so
            // 5000 bytes at bs 4096 counts as 2 blocks.
            foreach (var span in catalog.Extents.Values.SelectMany(e => e.Values))
                if (span.Extent.Physical != 0)
                    used.Add(((long)span.Extent.Physical, ((long)span.Extent.Length + bs - 1) / bs));
            live[volume] = catalog;
        }
        _allocation = new ExtentAllocationMap(used, bs, container.BlockCount);

        int found = 0, compressed = 0;
        foreach (var (volume, catalog) in live)
            foreach (var inode in catalog.Inodes.Values.Where(i => !i.IsFolder))
            {
                ct.ThrowIfCancellationRequested();
                // Only compressed files that have no extents are skipped; compressed files with
                // extents are still yielded.
                if (inode.Compressed && catalog.ExtentsOf(inode.DataStreamId).Count == 0)
                    compressed++;
                else
                {
                    found++;
                    yield return ToRecovered(volume, catalog, null, inode, catalog.ExtentsOf(inode.DataStreamId), bs, true);
                }
            }

        // old catalog tree leaves left in free blocks hold files that were deleted
        var orphans = new ApfsCatalog();
        long total = container.BlockCount;
        // Max keeps the chunk at one block or more when the block size exceeds 4 MiB.
        long chunk = Math.Max(1, ChunkBytes / bs);
        long nodes = 0;
        var buffer = new byte[chunk * bs];
        for (long block = 0; block < total; block += chunk)
        {
            ct.ThrowIfCancellationRequested();
            // Progress is reported once every 16 chunks.
            if ((block / chunk & 15) == 0)
                progress?.Report(new ScanProgress(ScanPhase.FileSystem, block, total,
                    "Searching free space for older APFS records", found));
            // NextFreeBlock returns the first unreferenced block in the range; a result at or
            // beyond block + chunk means a full chunk is entirely referenced, so its read is
            // skipped.
            if (_allocation.NextFreeBlock(block, Math.Min(total, block + chunk)) >= block + chunk) continue;

            int n = (int)Math.Min(chunk, total - block);
            // A short read leaves got below n * bs, and only the whole blocks it covers are
            // examined.
            int got = device.Read(block * bs, buffer.AsSpan(0, n * bs));
            for (int i = 0; i < got / bs; i++)
            {
                long here = block + i;
                if (liveNodes.Contains(here) || _allocation.IsAllocated(here)) continue;
                var span = buffer.AsSpan(i * bs, bs);
                uint type = ApfsNode.TypeOf(span);
                if (type is not (ApfsType.BTreeRoot or ApfsType.BTreeNode)) continue;   // b-tree root or b-tree node
                // The 32-bit value at offset 28 is compared with the file-system tree subtype;
                // other trees are ignored.
                if (BitConverter.ToUInt32(span[28..]) != ApfsType.FsTree) continue;   // file-system tree
                var node = ApfsNode.Parse(span.ToArray());
                if (node is not { IsLeaf: true }) continue;
                nodes++;
                // Each leaf's own transaction id is passed to Add, whereas live entries get the
                // container's id.
                foreach (var (key, value) in node.Entries(fixedKey: 16, fixedValue: 16))
                    orphans.Add(key, value, node.Xid);
            }
        }

        int deleted = 0;
        foreach (var inode in orphans.Inodes.Values.Where(i => !i.IsFolder))
        {
            ct.ThrowIfCancellationRequested();
            var volume = VolumeFor(inode, live);
            // An orphan inode counts as deleted only when its id is absent from the live inodes of
            // the chosen volume.
            if (live[volume].Inodes.ContainsKey(inode.Id)) continue;   // still present in the live tree
            var extents = orphans.ExtentsOf(inode.DataStreamId);
            if (extents.Count == 0) continue;
            deleted++;
            yield return ToRecovered(volume, live[volume], orphans, inode, extents, bs, false);
        }

        Summary = $"apfs: block {bs} B, {volumes.Count} volume(s) ({volumes.Count - readable.Count} encrypted), " +
                  $"{found} existing files, {deleted} deleted files from {nodes} old tree nodes, " +
                  $"{compressed} compressed files skipped";
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, total, total, "APFS scan complete", found + deleted));
    }

    /// <summary>Which volume of a container an inode belongs to (its folder hierarchy is per volume).</summary>
    private static ApfsVolumeInfo VolumeFor(ApfsInode inode, Dictionary<ApfsVolumeInfo, ApfsCatalog> live) =>
        live.Where(v => v.Value.Inodes.TryGetValue(inode.Parent, out var parent) && parent.IsFolder)
            .Select(v => v.Key)
            .MaxBy(v => v.FileCount)
        ?? live.Keys.MaxBy(v => v.FileCount)!;

    /// <summary>
    /// Extents become runs in list order, with gaps becoming sparse runs. Example at bs 4096:
    /// extents (logical 0, length 8192) and (logical 16384, length 4096) give 2 blocks, then 2
    /// sparse, then 1 block, and logical ends at 20480.
    /// </summary>
    private RecoveredFile ToRecovered(ApfsVolumeInfo volume, ApfsCatalog catalog, ApfsCatalog? old, ApfsInode inode,
                                      List<ApfsExtent> extents, int bs, bool liveFile)
    {
        var runs = new List<ClusterRun>();
        ulong logical = 0;
        foreach (var e in extents)
        {
            if (e.Logical > logical)
                runs.Add(ClusterRun.Sparse(((long)(e.Logical - logical) + bs - 1) / bs));      // hole
            long blocks = ((long)e.Length + bs - 1) / bs;
            runs.Add(e.Physical == 0 ? ClusterRun.Sparse(blocks) : new ClusterRun((long)e.Physical, blocks, false));
            logical = Math.Max(logical, e.Logical + e.Length);
        }

        // An inode size of 0 falls back to the end of the last extent.
        long size = inode.Size > 0 ? inode.Size : (long)logical;
        var notes = new List<string>();
        var confidence = RecoveryConfidence.Good;
        // For a deleted file, each block of every non-sparse run, up to 1<<20 blocks per run, is
        // checked. Any block the live map now holds makes the result Poor.
        if (liveFile)
            notes.Add("Still on the Mac drive. Saving it copies the file and does not change the drive.");
        else if (runs.Any(r => !r.IsSparse && Enumerable.Range(0, (int)Math.Min(r.ClusterCount, 1 << 20))
                                .Any(i => _allocation!.IsAllocated(r.StartCluster + i))))
        {
            confidence = RecoveryConfidence.Poor;
            notes.Add("Some of its blocks now belong to other files.");
        }
        // A deleted file whose size goes past its known extents drops to Partial; live files keep
        // their confidence.
        if ((ulong)size > logical)
        {
            confidence = liveFile ? confidence : RecoveryConfidence.Partial;
            notes.Add("Part of the file's data location is unknown; that part reads as zeros.");
        }
        if (inode.Compressed)
        {
            // Compression sets Partial even when the result was already Poor.
            confidence = RecoveryConfidence.Partial;
            notes.Add("macOS compressed this file; it may need to be opened on a Mac.");
        }

        // RecordNumber clamps ids above long.MaxValue.
        return new RecoveredFile
        {
            Name = old?.NameOf(inode.Id) ?? catalog.NameOf(inode.Id),     // old inodes reused for other files have new names
            SizeBytes = size,
            Source = RecoverySource.ApfsTree,
            Confidence = confidence,
            FolderPath = FolderOf(volume, catalog, old, inode.Parent),
            ClusterSize = bs,
            ClusterBaseOffset = 0,
            DataRuns = runs,
            LastModified = inode.Modified,
            RecordNumber = (long)Math.Min(inode.Id, long.MaxValue),
            ParentRecord = inode.Parent,
            Notes = notes.Count > 0 ? string.Join(" ", notes) : null
        };
    }

    /// <summary>
    /// Each step resolves an id in the live catalog first, then the old one, and an unknown id
    /// appends "&lt;lost&gt;" and stops. Example: the chain 17 -&gt; 5 -&gt; 2 yields
    /// \Volume\name5\name17 after the reverse.
    /// </summary>
    private static string FolderOf(ApfsVolumeInfo volume, ApfsCatalog live, ApfsCatalog? old, ulong folder)
    {
        var parts = new List<string>();
        // The 256-step guard ends the walk if parent links form a cycle.
        for (int guard = 0; guard < 256 && folder > RootFolder; guard++)
        {
            var catalog = live.Inodes.ContainsKey(folder) || live.Entries.ContainsKey(folder) ? live
                        : old != null && (old.Inodes.ContainsKey(folder) || old.Entries.ContainsKey(folder)) ? old : null;
            if (catalog == null) { parts.Add("<lost>"); break; }
            parts.Add(catalog.NameOf(folder));
            folder = catalog.ParentOf(folder);
        }
        parts.Add(volume.Name);
        parts.Reverse();
        return @"\" + string.Join(@"\", parts);
    }

    /// <summary>
    /// This map holds the referenced blocks as sorted, merged half-open ranges, so a lookup is a
    /// binary search.
    /// </summary>
    private sealed class ExtentAllocationMap : IAllocationMap
    {
        private readonly long[] _starts, _ends;   // merged used ranges, sorted

        public ExtentAllocationMap(List<(long start, long blocks)> ranges, int blockSize, long totalBlocks)
        {
            ClusterSize = blockSize;
            TotalClusters = totalBlocks;
            var merged = new List<(long a, long b)>();
            // Ranges are merged after sorting. Example: (10,5), (12,6), (20,1) become [10,18) and
            // [20,21). Ranges that only touch are merged as well.
            foreach (var (s, b) in ranges.Where(r => r.blocks > 0).OrderBy(r => r.start))
            {
                long a = s, c = s + b;
                if (merged.Count > 0 && a <= merged[^1].b)
                    merged[^1] = (merged[^1].a, Math.Max(merged[^1].b, c));
                else merged.Add((a, c));
            }
            _starts = merged.Select(m => m.a).ToArray();
            _ends = merged.Select(m => m.b).ToArray();
        }

        public int ClusterSize { get; }
        public long ClusterBaseOffset => 0;
        public long TotalClusters { get; }

        private int RangeAt(long block)
        {
            // A miss gives the complement of the insertion point, and ~i - 1 is the last range
            // starting before the block. Example: with starts [10,20] and ends [18,21], block 16
            // maps to range 0, while block 19 returns -1.
            int i = Array.BinarySearch(_starts, block);
            if (i < 0) i = ~i - 1;
            return i < 0 || block >= _ends[i] ? -1 : i;
        }

        public bool IsAllocated(long cluster) => RangeAt(cluster) >= 0;

        /// <summary>
        /// The scan jumps to the end of each covering range, so it advances by at least one range
        /// per loop. It returns limit when no block before it is free.
        /// </summary>
        public long NextFreeBlock(long block, long limit)
        {
            while (block < limit)
            {
                int i = RangeAt(block);
                if (i < 0) return block;
                block = _ends[i];
            }
            return limit;
        }
    }
}
