/*
 * Finds deleted regular files on an ext volume and yields each as a RecoveredFile. Scan first
 * walks the live folder tree breadth-first from the root, recording each folder's blocks, every
 * live link, and the names left in unlinked entries. It then asks ExtJournal for older copies of
 * folder blocks and inode table blocks, which supply more deleted names and inode versions from
 * before deletion. Last, it walks the inode groups and turns each unallocated inode that still
 * maps blocks, either now or in a journal copy, into a file whose confidence comes from the
 * allocation bitmap. Scan is an iterator, so AllocationMap and the folder table are filled only
 * once enumeration starts, and Summary only once it finishes.
 */
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Ext;

/// <summary>
/// Scans an ext2/ext3/ext4 filesystem for deleted files.
///
/// Deleting a file in ext unlinks it from its folder and frees its inode. Where the inode no
/// longer maps its blocks, older copies of its inode block are taken from the journal. The
/// file's data blocks are returned to the free pool, which means they can be overwritten at
/// any time, so each recovered file is classified against the block allocation map.
/// </summary>
public sealed class ExtScanner : IFileSystemScanner
{
    /// <summary>
    /// Maps a directory inode to its name and parent inode, for live folders and for deleted ones
    /// recovered from names; FolderOf walks it upward to build paths.
    /// </summary>
    private readonly Dictionary<long, (string Name, long Parent)> _directories = new();

    // A name found in a folder block; names from the journal carry the sequence of their transaction.
    private sealed record Name(string Text, long Parent, bool FromJournal, bool IsDirectory = false, uint Sequence = 0);

    /// <summary>
    /// Stays null until a Scan enumeration has started, because the map is built inside the
    /// iterator.
    /// </summary>
    public IAllocationMap? AllocationMap => _allocation;
    public string? Summary { get; private set; }

    private BitmapAllocationMap? _allocation;

    public string? ResolveFolderPath(RecoveredFile file) => file.FolderPath;

    public IEnumerable<RecoveredFile> Scan(IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var volume = new ExtVolume(device);
        _allocation = volume.BuildAllocationMap();
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, 0, "Reading folders", 0));

        // block number -> directory inode, used to ask the journal about directory blocks
        var dirBlocks = new Dictionary<long, long>();
        // entries still linked from a live folder block: (folder, name, inode)
        var linked = new HashSet<(long Directory, string Name, long Inode)>();
        // Deleted names keyed by inode and by whether the entry was a folder, so a file and a
        // folder that share an inode number keep separate names.
        var names = new Dictionary<(long Inode, bool IsDirectory), Name>();
        // Inode 2 is the root folder; it is its own parent, and FolderOf stops the walk there.
        // The table starts empty on each scan, so a rescan reads every folder again.
        _directories.Clear();
        _directories[2] = ("", 2);
        var pending = new Queue<long>();
        pending.Enqueue(2);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            long directory = pending.Dequeue();
            // A folder whose inode maps no blocks is skipped, so folders beneath it are reached
            // only through names recovered later.
            var runs = volume.MapBlocks(volume.ReadInode(directory));
            if (runs is null) continue;
            foreach (long block in Blocks(runs))
            {
                dirBlocks[block] = directory;
                var entries = new List<ExtDirEntry>();
                // ParseDirectoryBlock yields the live entries and fills the entries list with the
                // unlinked ones that remain in the same block.
                foreach (var entry in volume.ParseDirectoryBlock(volume.ReadBlock(block), entries))
                {
                    if (entry.Name is "." or "..") continue;
                    linked.Add((directory, entry.Name, entry.Inode));
                    // File type 2 marks a folder; the ContainsKey check enqueues each folder once,
                    // so hard-linked or looping folders do not recurse forever.
                    if (entry.FileType == 2 && !_directories.ContainsKey(entry.Inode))
                    {
                        _directories[entry.Inode] = (entry.Name, directory);
                        pending.Enqueue(entry.Inode);
                    }
                }
                // Entries that are no longer linked: the names of deleted files and folders.
                foreach (var entry in entries)
                    names.TryAdd((entry.Inode, entry.FileType == 2), new Name(entry.Name, directory, false, entry.FileType == 2));
            }
        }

        // ---------- journal
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, 0, "Reading the filesystem journal", 0));
        // Wanted block numbers are known folder blocks and inode table blocks; the data test also
        // keeps copies of other blocks that look like folder blocks with an owner.
        var copies = ExtJournal.ReadCopies(volume, b => dirBlocks.ContainsKey(b) || volume.FirstInodeInTableBlock(b) is not null,
            ct, data => volume.DirectoryBlockOwner(data) is not null);
        var journalInodes = new Dictionary<long, List<(uint Sequence, ExtInode Inode)>>();
        foreach (var (block, versions) in copies)
        {
            // Known folder blocks and blocks that are not inode table blocks are treated as folder
            // data; only inode table blocks fall through to the inode pass.
            bool isDir = dirBlocks.TryGetValue(block, out var dir);
            if (isDir || volume.FirstInodeInTableBlock(block) is null)
            {
                foreach (var copy in versions)
                {
                    // For a block that is not a known folder block, the owner is read from the
                    // copy's own contents, and a copy with no owner is dropped.
                    long owner = isDir ? dir : volume.DirectoryBlockOwner(copy.Data) ?? 0;
                    if (owner == 0) continue;
                    var fresh = new List<ExtDirEntry>();
                    // The unlinked entries in fresh are added only after the live entries are
                    // enumerated, because Concat reads the list once ParseDirectoryBlock has
                    // finished filling it.
                    foreach (var entry in volume.ParseDirectoryBlock(copy.Data, fresh).Concat(fresh))
                    {
                        if (entry.Name is "." or "..") continue;
                        // Entries still linked from a live block are not deleted.
                        if (linked.Contains((owner, entry.Name, entry.Inode))) continue;
                        (long, bool) key = (entry.Inode, entry.FileType == 2);
                        // Names from live blocks are kept; among journal copies the newest wins.
                        if (!names.TryGetValue(key, out var known) || known.FromJournal && known.Sequence < copy.Sequence)
                            names[key] = new Name(entry.Name, owner, true, entry.FileType == 2, copy.Sequence);
                    }
                }
                // Folder blocks are finished here and never parsed as inodes.
                continue;
            }
            // The value is the number of the first inode in the block, so slot i of the copy holds
            // inode number inodeTableBlock + i.
            if (volume.FirstInodeInTableBlock(block) is not long inodeTableBlock) continue;
            foreach (var copy in versions)
            {
                // A slot is parsed only when at least 128 bytes remain in the copy, and at most
                // 256 bytes of it are read.
                for (int i = 0; i * volume.InodeSize + 128 <= copy.Data.Length; i++)
                {
                    var inode = ExtInode.Parse(inodeTableBlock + i, copy.Data.AsSpan(i * volume.InodeSize, Math.Min(volume.InodeSize, 256)));
                    // Only versions that were still live regular files with data are kept, which
                    // are copies taken before deletion cleared the links and set the deletion
                    // time.
                    if (!inode.IsRegularFile || inode.Links == 0 || inode.DeletedTime != 0 || inode.Size <= 0) continue;
                    if (!journalInodes.TryGetValue(inode.Number, out var list))
                        journalInodes[inode.Number] = list = [];
                    list.Add((copy.Sequence, inode));
                }
            }
        }
        // Deleted folders are added only where no live entry exists, so paths of deleted files can
        // pass through deleted parents.
        foreach (var (key, value) in names)
            if (value.IsDirectory) _directories.TryAdd(key.Inode, (value.Text, value.Parent));
        // ---------- scan
        int found = 0, rebuilt = 0;
        for (int group = 0; group < volume.GroupCount; group++)
        {
            // Groups with no used inodes are reported for progress but not read.
            long count = volume.UsedInodesInGroup(group);
            progress?.Report(new ScanProgress(ScanPhase.FileSystem, group, volume.GroupCount,
                $"Scanning inode group {group:N0}", found));
            if (count == 0) continue;
            var bitmap = volume.ReadInodeBitmap(group);
            var table = volume.ReadInodeTable(group, count);
            for (long index = 0; index < count && (index + 1) * volume.InodeSize <= table.Length; index++)
            {
                ct.ThrowIfCancellationRequested();
                // Inode numbers start at 1; with 8192 inodes per group, group 1 index 0 is inode
                // 8193.
                long number = group * volume.InodesPerGroup + index + 1;
                if (number < 11) continue;        // reserved inodes are never deleted files
                // Index 10 tests bit 2 of byte 1; a set bit means the inode is allocated, so it is
                // not deleted.
                if ((bitmap[index / 8] & (1 << (int)(index % 8))) != 0) continue;
                var inode = ExtInode.Parse(number, table.AsSpan((int)(index * volume.InodeSize), Math.Min(volume.InodeSize, 256)));

                ExtInode? original = null;
                List<ClusterRun>? runs = null;
                bool fromJournal = false;
                // The current inode is preferred when it still maps blocks; otherwise the newest
                // journal version that maps blocks is used.
                if (inode.IsRegularFile && (runs = volume.MapBlocks(inode))?.Count > 0)
                    original = inode;
                else if (journalInodes.TryGetValue(number, out var versions))
                    foreach (var (_, candidate) in versions.OrderByDescending(c => c.Sequence))
                        if ((runs = volume.MapBlocks(candidate))?.Count > 0) { original = candidate; fromJournal = true; break; }

                if (original is null || runs is null || runs.Count == 0) continue;
                // Only names recorded as files are used, so a folder's name is never given to a
                // file with the same inode number.
                yield return ToFile(volume, number, original, runs, names.GetValueOrDefault((number, false)), fromJournal);
                found++;
                if (fromJournal) rebuilt++;
            }
            // Drops the group's buffers before the next group so they can be collected while the
            // caller holds the iterator.
            bitmap = table = null!;
        }

        // Set only once the enumeration runs to the end; an abandoned enumeration leaves the
        // previous value.
        Summary = $"ext: {volume.GroupCount} groups, {volume.BlockSize} B blocks, journal copies of {copies.Count} blocks, {names.Count} deleted names, {found} deleted files ({rebuilt} rebuilt from the journal)";
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, volume.GroupCount, volume.GroupCount, "ext scan complete", found));
    }

    private RecoveredFile ToFile(ExtVolume volume, long number, ExtInode inode, List<ClusterRun> runs, Name? name, bool journalCopy)
    {
        // One allocated block makes the confidence Poor; an Unknown result keeps it Good and only
        // adds a note.
        var use = RunUse(runs);
        string notes = (journalCopy ? "Rebuilt from the filesystem journal. " : "")
                     + (name is null ? "Original name not found. " : "")
                     + (use == ClusterAllocation.Allocated ? "Some of its blocks now belong to other files." : "")
                     + (use == ClusterAllocation.Unknown ? "Allocation bitmap was only partly read, so reuse past that point is unknown." : "");
        // Without a name the file falls back to inode_N under the lost folder, and ParentRecord
        // becomes 0.
        return new RecoveredFile
        {
            Name = name?.Text ?? $"inode_{number}",
            SizeBytes = inode.Size,
            Source = RecoverySource.ExtInode,
            Confidence = use switch { ClusterAllocation.Free => RecoveryConfidence.Good, ClusterAllocation.Unknown => RecoveryConfidence.Good, _ => RecoveryConfidence.Poor },
            FolderPath = name is null ? "\\<lost>" : FolderOf(name.Parent),
            ClusterSize = volume.BlockSize,
            ClusterBaseOffset = 0,          // block numbers are absolute
            DataRuns = runs,
            LastModified = inode.Modified,
            RecordNumber = number,
            ParentRecord = (ulong)(name?.Parent ?? 0),
            Notes = notes.Length == 0 ? null : notes.Trim(),
        };
    }

    /// <summary>Allocation of a file's blocks as recorded in the current allocation bitmaps.</summary>
    private ClusterAllocation RunUse(List<ClusterRun> runs)
    {
        // With no allocation map, all blocks count as free.
        if (_allocation is null) return ClusterAllocation.Free;
        bool unknown = false;
        foreach (var run in runs)
        {
            if (run.IsSparse) continue;
            for (long i = 0; i < run.ClusterCount; i++)
            {
                var allocation = _allocation.AllocationOf(run.StartCluster + i);
                // Returns at the first allocated block, since one reused block is enough to mark
                // the file as damaged.
                if (allocation == ClusterAllocation.Allocated) return ClusterAllocation.Allocated;
                if (allocation == ClusterAllocation.Unknown) unknown = true;
            }
        }
        return unknown ? ClusterAllocation.Unknown : ClusterAllocation.Free;
    }

    private string FolderOf(long directory)
    {
        var parts = new List<string>();
        // Stops at the root or after 256 levels, so a cycle of parent links cannot loop forever.
        for (int depth = 0; depth < 256 && directory != 2; depth++)
        {
            // A parent missing from the table ends the path with a lost marker.
            if (!_directories.TryGetValue(directory, out var entry)) { parts.Add("<lost>"); break; }
            parts.Add(entry.Name);
            directory = entry.Parent;
        }
        parts.Reverse();
        // Names are gathered from child to root, so reversing folder 50 named b inside folder 40
        // named a gives \a\b; the root alone gives a single backslash.
        return "\\" + string.Join('\\', parts);
    }

    private static IEnumerable<long> Blocks(List<ClusterRun> runs)
    {
        foreach (var run in runs)
        {
            // Sparse runs hold no disk blocks, so none are yielded for them.
            if (run.IsSparse) continue;
            for (long i = 0; i < run.ClusterCount; i++) yield return run.StartCluster + i;
        }
    }
}
