using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Hfs;

/// <summary>
/// Scans an HFS+/HFSX volume for deleted files. Deleting a file removes its record from the
/// catalog B-tree, but the record, with its name, size and extents, survives in the slack of
/// catalog nodes and in the copies of catalog nodes the journal keeps. Those copies are searched
/// byte by byte; a file record whose id the live catalog no longer holds is a deleted file.
/// </summary>
public sealed class HfsScanner : IFileSystemScanner
{
    // The journal is searched in chunks of this size; each chunk overlaps the next by one catalog
    // node, so a record cut by a chunk boundary is still whole in one of them.
    private const int JournalChunkBytes = 1024 * 1024;

    // CNID 2 is the root folder; its own parent, CNID 1, is above the volume.
    private const uint RootFolder = 2;

    private readonly Dictionary<uint, (string Name, uint Parent)> _folders = new();
    private BitmapAllocationMap? _allocation;

    public IAllocationMap? AllocationMap => _allocation;

    /// <summary>What the last scan read and found, for the diagnostics log.</summary>
    public string? Summary { get; private set; }

    public string ResolveFolderPath(RecoveredFile file) => file.FolderPath;

    public IEnumerable<RecoveredFile> Scan(IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var volume = new HfsVolume(device);
        _allocation = volume.BuildAllocationMap();
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, 0, "Reading the HFS+ catalog", 0));

        // The live catalog: folder names for paths, and the files that are not deleted. The
        // folder table starts empty on each scan, so a rescan keeps no stale names.
        _folders.Clear();
        var liveFiles = new HashSet<uint>();
        foreach (var record in volume.LiveRecords())
        {
            ct.ThrowIfCancellationRequested();
            if (record.IsFolder) _folders[record.Id] = (record.Name, record.ParentId);
            else liveFiles.Add(record.Id);
        }

        // Records left in catalog nodes (node slack, freed nodes) come first, then the journal's
        // older copies of catalog nodes. The first copy of a file id found is kept.
        var deleted = new Dictionary<uint, HfsRecord>();
        void Take(HfsRecord record)
        {
            // Deleted folders still name the path of the files that were in them.
            if (record.IsFolder) _folders.TryAdd(record.Id, (record.Name, record.ParentId));
            else if (!liveFiles.Contains(record.Id) && record.Size > 0) deleted.TryAdd(record.Id, record);
        }

        for (uint node = 0; node < volume.TotalNodes; node++)
        {
            ct.ThrowIfCancellationRequested();
            if ((node & 1023) == 0)
                progress?.Report(new ScanProgress(ScanPhase.FileSystem, node, volume.TotalNodes, "Searching HFS+ catalog nodes", deleted.Count));
            foreach (var record in volume.RecordsIn(volume.ReadNode(node))) Take(record);
        }
        int inCatalog = deleted.Count;

        var (journalOffset, journalLength) = volume.Journal;
        for (long at = 0; at < journalLength; at += JournalChunkBytes)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new ScanProgress(ScanPhase.FileSystem, at, journalLength, "Searching the HFS+ journal", deleted.Count));
            int length = (int)Math.Min(JournalChunkBytes + volume.NodeSize, journalLength - at);
            foreach (var record in volume.RecordsIn(volume.ReadRaw(journalOffset + at, length))) Take(record);
        }

        int found = 0;
        foreach (var record in deleted.Values)
        {
            ct.ThrowIfCancellationRequested();
            found++;
            yield return ToFile(volume, record);
        }

        Summary = $"hfs+: {volume.BlockSize} B blocks, {volume.TotalNodes} catalog nodes, journal {(journalLength > 0 ? $"{journalLength:N0} bytes" : "none")}; " +
                  $"{liveFiles.Count} live files, {found} deleted files ({inCatalog} from catalog nodes, {found - inCatalog} from the journal)";
        progress?.Report(new ScanProgress(ScanPhase.FileSystem, journalLength, journalLength, "HFS+ scan complete", found));
    }

    private RecoveredFile ToFile(HfsVolume volume, HfsRecord record)
    {
        var runs = HfsVolume.ToRuns(record);
        var notes = new List<string>();
        var confidence = RecoveryConfidence.Good;
        // A block the bitmap now marks in use was handed to another file after the delete.
        if (runs.Any(r => !r.IsSparse && Enumerable.Range(0, (int)r.ClusterCount).Any(i => _allocation!.IsAllocated(r.StartCluster + i))))
        {
            confidence = RecoveryConfidence.Poor;
            notes.Add("Some of its blocks now belong to other files.");
        }
        // Only the record's eight inline extents are known; the rest lived in the extents
        // overflow file and read as zeros.
        if (runs.Any(r => r.IsSparse))
        {
            if (confidence == RecoveryConfidence.Good) confidence = RecoveryConfidence.Partial;
            notes.Add("The file was fragmented beyond its catalog record; the rest of it reads as zeros.");
        }

        return new RecoveredFile
        {
            Name = record.Name,
            SizeBytes = record.Size,
            Source = RecoverySource.HfsCatalog,
            Confidence = confidence,
            FolderPath = FolderOf(record.ParentId),
            ClusterSize = volume.BlockSize,
            ClusterBaseOffset = 0,          // allocation blocks count from the start of the volume
            DataRuns = runs,
            LastModified = record.Modified,
            RecordNumber = record.Id,
            ParentRecord = record.ParentId,
            Notes = notes.Count > 0 ? string.Join(" ", notes) : null,
        };
    }

    private string FolderOf(uint folder)
    {
        var parts = new List<string>();
        // The depth limit stops parent chains that loop back on themselves.
        for (int depth = 0; depth < 256 && folder != RootFolder; depth++)
        {
            // A folder no record names ends the path in "<lost>".
            if (!_folders.TryGetValue(folder, out var entry)) { parts.Add("<lost>"); break; }
            parts.Add(entry.Name);
            folder = entry.Parent;
        }
        parts.Reverse();
        return "\\" + string.Join('\\', parts);
    }
}
