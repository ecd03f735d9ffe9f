/*
 * Finds deleted files on a FAT12, FAT16, FAT32 or exFAT volume by walking its directory tree
 * breadth-first from the root and turning each deleted file entry into a RecoveredFile with
 * cluster runs, a confidence and notes. Scan must run first: it parses the boot sector and builds
 * the FatTable that the other members read, and on exFAT it loads the allocation bitmap that the
 * root directory points to. Each directory is read into a DirectoryImage that flags which units
 * read cleanly, and that image is handed to the FAT or exFAT entry parser. Everything below a
 * deleted directory is treated as deleted, and live files are returned only under
 * IncludeExistingUnder.
 */
using System.Diagnostics;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Fat;

/// <summary>
/// FAT12/16/32 and exFAT directory-driven scanner. We walk the directory tree
/// and pair deleted entries with the original first-cluster value.
/// </summary>
public sealed class FatScanner : IFileSystemScanner
{
    /// <summary>
    /// Caps on tree depth and on how far one directory's chain is followed (64 MiB), so a looping
    /// or corrupt structure cannot grow the walk without bound.
    /// </summary>
    private const int MaxDepth = 64;
    private const long MaxDirectoryBytes = 64L << 20;

    /// <summary>
    /// Assigned when Scan starts enumerating; BootSector and AllocationMap return nothing useful
    /// before that.
    /// </summary>
    private FatBootSector _boot = null!;
    private FatTable _fat = null!;
    /// <summary>
    /// Set only on exFAT when the root lists a bitmap that LoadExFatBitmap accepts; when set it
    /// replaces the FAT as the allocation map everywhere in this class.
    /// </summary>
    private BitmapAllocationMap? _exFatBitmap;

    public FatBootSector BootSector => _boot;
    public IAllocationMap AllocationMap => (IAllocationMap?)_exFatBitmap ?? _fat;

    /// <summary>When set, live (undamaged) files under this folder are listed too.</summary>
    public string? IncludeExistingUnder { get; set; }

    public string ResolveFolderPath(RecoveredFile file) => file.FolderPath;

    /// <summary>
    /// An iterator: nothing is read until the caller starts enumerating, and cancellation is
    /// checked once per directory.
    /// </summary>
    public IEnumerable<RecoveredFile> Scan(
        IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        _boot = FatBootSector.Parse(device.ReadExact(0, 512));
        _fat = new FatTable(device, _boot);
        var source = _boot.Kind == FatKind.ExFat ? RecoverySource.ExFatDirectoryEntry : RecoverySource.FatDirectoryEntry;

        // Each item carries the directory image, its path, its depth, and whether it was reached
        // through a deleted directory.
        var work = new Queue<(DirectoryImage Data, string Path, int Depth, bool InDeleted)>();
        // First clusters of directories already queued, so a cycle or a shared cluster is not read
        // twice.
        var visited = new HashSet<long>();
        // The bitmap must be loaded before any entry is checked for reuse, which is why this
        // happens before the loop.
        var root = ReadRootDirectory(device, _boot, _fat, out var bitmapLocation);
        if (bitmapLocation is not null)
            LoadExFatBitmap(device, _boot, _fat, bitmapLocation);
        work.Enqueue((root, "\\", 0, false));

        var sw = Stopwatch.StartNew();
        long directoriesScanned = 0;
        int filesFound = 0;
        while (work.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (directory, path, depth, inDeleted) = work.Dequeue();
            directoriesScanned++;
            var entries = _boot.Kind == FatKind.ExFat
                ? ExFatDirectoryParser.Parse(directory.Bytes, out _, directory.Unit, directory.Ok)
                : FatDirectoryEntryParser.Parse(directory.Bytes, directory.Unit, directory.Ok);

            foreach (var entry in entries)
            {
                if (entry.IsVolumeLabel || entry.IsDotEntry || entry.Name.Length == 0) continue;

                // A deleted parent makes every entry below it deleted, even an entry that looks
                // intact.
                bool deleted = entry.IsDeleted || inDeleted;

                if (entry.IsDirectory)
                {
                    // visited is only checked here; it is added to after a child image was
                    // produced, so a failed read does not block a later entry pointing at the same
                    // cluster.
                    if (depth < MaxDepth && _boot.IsValidDataCluster(entry.FirstCluster) && !visited.Contains(entry.FirstCluster))
                    {
                        var child = deleted ? ReadDeletedDirectory(device, _boot, _fat, entry) : ReadDirectory(device, _boot, _fat, entry);
                        if (child is not null && visited.Add(entry.FirstCluster))
                            work.Enqueue((child.Value, CombinePath(path, entry.Name), depth + 1, deleted));
                    }
                    continue;
                }

                // Live files are kept only when their folder lies under IncludeExistingUnder; all
                // other live files are skipped.
                bool live = !deleted && FolderInScope(path, IncludeExistingUnder);
                if (!deleted && !live)
                    continue;

                var file = ToRecoveredFile(entry, path, source, _boot, _fat, live);
                if (file is not null)
                {
                    filesFound++;
                    yield return file;
                }
            }

            // Progress goes out at most every 200 ms; the total is scanned plus still queued, so
            // it grows as subdirectories are found.
            if (sw.ElapsedMilliseconds > 200)
            {
                sw.Restart();
                progress?.Report(new ScanProgress(ScanPhase.FileSystem,
                    directoriesScanned, directoriesScanned + work.Count, "Scanning folder " + path, filesFound));
            }
        }

        progress?.Report(new ScanProgress(ScanPhase.FileSystem,
            directoriesScanned, directoriesScanned, "Directory scan complete", filesFound));
    }

    /// <summary>
    /// Decides whether folder is at or below scope, case-insensitively and on whole path segments.
    /// Scope gets slashes turned to backslashes, a leading backslash and no trailing one; folder
    /// only loses trailing backslashes. Example: scope "docs/" becomes "\docs", matching "\Docs"
    /// and "\Docs\Old" but not "\Docsx". A null or blank scope matches nothing; "\" or "/" matches
    /// everything.
    /// </summary>
    private static bool FolderInScope(string folder, string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) return false;
        static string Norm(string p)
        {
            p = p.Replace('/', '\\').Trim();
            if (!p.StartsWith('\\')) p = "\\" + p;
            p = p.TrimEnd('\\');
            return p.Length == 0 ? "\\" : p;
        }
        var s = Norm(scope);
        if (s == "\\") return true;
        var f = folder.TrimEnd('\\');
        if (f.Length == 0) f = "\\";
        return f.Equals(s, StringComparison.OrdinalIgnoreCase) ||
               f.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when the size does not fit a long or a deleted file is empty. Otherwise
    /// confidence starts from how the runs were found and is lowered by the reuse check at the end.
    /// </summary>
    private RecoveredFile? ToRecoveredFile(FatDirectoryEntry entry, string folder, RecoverySource source, FatBootSector boot, FatTable fat, bool live = false)
    {
        if (entry.SizeBytes > long.MaxValue) return null;
        long size = (long)entry.SizeBytes;
        if (size == 0 && !live) return null;

        int cs = boot.BytesPerCluster;
        if (live && size == 0)
        {
            return new RecoveredFile
            {
                Name = entry.Name,
                SizeBytes = 0,
                Source = source,
                Confidence = RecoveryConfidence.Good,
                FolderPath = folder,
                ClusterSize = cs,
                ClusterBaseOffset = boot.ClusterBaseOffset,
                LastModified = entry.Modified,
                Notes = "Still in this folder. It was not deleted; saving it copies the original and does not change the disk.",
            };
        }

        // Clusters rounded up: 10000 bytes with 4096-byte clusters gives 3.
        long needed = (size + cs - 1) / cs;
        var notes = new List<string>();
        // With no valid start there are no runs, so the result is Poor and carries only the
        // reason.
        if (!boot.IsValidDataCluster(entry.FirstCluster))
        {
            notes.Add(entry.FirstCluster == 0
                ? "First cluster was cleared on delete; the file's location is unknown."
                : "First cluster is outside the volume.");
            return new RecoveredFile
            {
                Name = entry.Name, SizeBytes = size, Source = source, Confidence = RecoveryConfidence.Poor,
                FolderPath = folder, ClusterSize = cs, ClusterBaseOffset = boot.ClusterBaseOffset,
                LastModified = entry.Modified, Notes = string.Join(" ", notes),
            };
        }

        // A fragmented exFAT file keeps its chain in the FAT after delete;
        // follow it when it still reaches an end-of-chain marker.
        RecoveryConfidence confidence;
        List<ClusterRun> runs;
        if (live)
        {
            // A live file's chain is still intact in the FAT, so it is followed as stored; a
            // contiguous exFAT file has no chain and is one run from its first cluster.
            runs = boot.Kind == FatKind.ExFat && entry.IsContiguous
                ? new List<ClusterRun> { new(entry.FirstCluster, needed, false) }
                : ToRuns(fat.FollowChain(entry.FirstCluster, needed));
            confidence = RecoveryConfidence.Good;
            notes.Add("Still in this folder. It was not deleted; saving it copies the original and does not change the disk.");
            return new RecoveredFile
            {
                Name = entry.Name, SizeBytes = size, Source = source, Confidence = confidence,
                FolderPath = folder, ClusterSize = cs, ClusterBaseOffset = boot.ClusterBaseOffset,
                DataRuns = runs, LastModified = entry.Modified, Notes = string.Join(" ", notes),
            };
        }
        // Always false on FAT12/16/32, so deleted files there always take the contiguous guess
        // below.
        bool chainIntact = boot.Kind == FatKind.ExFat && !entry.IsContiguous && fat.ChainIsTerminated(entry.FirstCluster, needed);
        if (chainIntact)
        {
            runs = ToRuns(fat.FollowChain(entry.FirstCluster, needed));
            confidence = RecoveryConfidence.Good;
        }
        else
        {
            // Data clusters are numbered from 2, so the last is TotalClusters + 1. With
            // TotalClusters 1000, first cluster 999 and needed 5, available is 3 (clusters 999 to
            // 1001).
            long available = Math.Min(needed, boot.TotalClusters + 2 - entry.FirstCluster);
            runs = new List<ClusterRun> { new(entry.FirstCluster, available, false) };
            // A contiguous exFAT file really is one run, so it keeps Good.
            confidence = boot.Kind == FatKind.ExFat && entry.IsContiguous ? RecoveryConfidence.Good : RecoveryConfidence.Partial;
            if (available < needed)
            {
                confidence = RecoveryConfidence.Poor;
                notes.Add("File would extend past the end of the volume.");
            }
            if (confidence == RecoveryConfidence.Partial)
                notes.Add("FAT discards the cluster chain on delete; data is assumed contiguous from the first cluster.");
            if (boot.Kind == FatKind.Fat32 && (entry.FirstCluster >> 16) == 0 && boot.TotalClusters > 0xFFFF)
                notes.Add("FAT32 clears the high word of the first cluster on delete; the location may be off.");
        }

        // Any reused cluster drops the result to Poor; clusters beyond what the bitmap read covers
        // only lower Good to Partial.
        long overwritten = CountAllocated(runs, boot, fat, out var unknown);
        if (overwritten > 0)
        {
            confidence = RecoveryConfidence.Poor;
            notes.Add($"{overwritten:N0} of {needed:N0} clusters have been reused by other files.");
        }
        else if (unknown && confidence == RecoveryConfidence.Good)
        {
            confidence = RecoveryConfidence.Partial;
            notes.Add("Allocation bitmap was only partly read, so reuse past that point is unknown.");
        }

        return new RecoveredFile
        {
            Name = entry.Name, SizeBytes = size, Source = source, Confidence = confidence,
            FolderPath = folder, ClusterSize = cs, ClusterBaseOffset = boot.ClusterBaseOffset,
            DataRuns = runs, LastModified = entry.Modified,
            Notes = notes.Count > 0 ? string.Join(" ", notes) : null,
        };
    }

    /// <summary>
    /// Counts clusters in the runs that the map marks as in use, ignoring any past the last
    /// cluster. With the exFAT bitmap, a cluster it does not cover is not counted and sets unknown
    /// instead.
    /// </summary>
    private long CountAllocated(List<ClusterRun> runs, FatBootSector boot, FatTable fat, out bool unknown)
    {
        IAllocationMap map = (IAllocationMap?)_exFatBitmap ?? fat;
        long allocated = 0;
        unknown = false;
        foreach (var run in runs)
            for (long cluster = run.StartCluster; cluster < run.StartCluster + run.ClusterCount && cluster < boot.TotalClusters + 2; cluster++)
            {
                if (map is BitmapAllocationMap bitmap && !bitmap.Covers(cluster)) unknown = true;
                else if (map.IsAllocated(cluster)) allocated++;
            }
        return allocated;
    }

    /// <summary>
    /// Merges adjacent cluster numbers into runs while keeping chain order, so 5,6,7,10,11 becomes
    /// (5,3) and (10,2).
    /// </summary>
    private static List<ClusterRun> ToRuns(List<long> clusters)
    {
        var runs = new List<ClusterRun>();
        foreach (var cluster in clusters)
        {
            if (runs.Count > 0 && runs[^1].StartCluster + runs[^1].ClusterCount == cluster)
                runs[^1] = runs[^1] with { ClusterCount = runs[^1].ClusterCount + 1 };
            else runs.Add(new ClusterRun(cluster, 1, false));
        }
        return runs;
    }

    /// <summary>
    /// FAT12/16 keep the root in a fixed region read in 512-byte units; FAT32 and exFAT keep it in
    /// a cluster chain. A failed chain read gives an empty image rather than null so the scan still
    /// starts, and on exFAT the root is parsed here only to find the bitmap location.
    /// </summary>
    private static DirectoryImage ReadRootDirectory(IBlockDevice device, FatBootSector boot, FatTable fat,
        out ExFatDirectoryParser.BitmapLocation? bitmap)
    {
        bitmap = null;
        switch (boot.Kind)
        {
            case FatKind.Fat12:
            case FatKind.Fat16:
                return ReadTracked(device, boot.RootDirectoryOffsetBytes, (int)(boot.RootDirectoryEntries * 32L), 512);
            default:
                var stub = new FatDirectoryEntry { FirstCluster = boot.RootDirectoryCluster, IsDirectory = true };
                var rootData = ReadDirectory(device, boot, fat, stub)
                    ?? new DirectoryImage(Array.Empty<byte>(), boot.BytesPerCluster, Array.Empty<bool>());
                if (boot.Kind == FatKind.ExFat)
                    ExFatDirectoryParser.Parse(rootData.Bytes, out bitmap, rootData.Unit, rootData.Ok);
                return rootData;
        }
    }

    /// <summary>
    /// Reads a directory's clusters in order into one buffer. Contiguous exFAT directories take
    /// consecutive clusters for their recorded size; others follow the FAT chain, both capped at
    /// MaxDirectoryBytes. Returns null when there is no cluster to read.
    /// </summary>
    private static DirectoryImage? ReadDirectory(IBlockDevice device, FatBootSector boot, FatTable fat, FatDirectoryEntry entry)
    {
        int cs = boot.BytesPerCluster;
        List<long> chain;
        if (boot.Kind == FatKind.ExFat && entry.IsContiguous && entry.SizeBytes > 0)
        {
            // Example: size 10000 with 4096-byte clusters gives 3 clusters, and the cap with those
            // clusters is 16384 clusters.
            long needed = (long)Math.Min((ulong)((long)entry.SizeBytes + cs - 1) / (ulong)cs, (ulong)(MaxDirectoryBytes / cs));
            chain = Enumerable.Range(0, (int)needed).Select(i => entry.FirstCluster + i).ToList();
        }
        else
        {
            chain = fat.FollowChain(entry.FirstCluster, MaxDirectoryBytes / cs);
        }
        if (chain.Count == 0)
            return null;
        var data = new byte[chain.Count * cs];
        var ok = new bool[chain.Count];
        for (int i = 0; i < chain.Count; i++)
        {
            // A cluster counts as ok only if it came back whole and the device's bad-sector count
            // did not rise during that read.
            long before = device.BadSectorCount;
            int got = device.Read(boot.ClusterToOffset(chain[i]), data.AsSpan(i * cs, cs));
            ok[i] = got == cs && device.BadSectorCount == before;
        }
        return new DirectoryImage(data, cs, ok);
    }

    /// <summary>
    /// Reads total bytes in unit-sized pieces, the last possibly shorter, with one ok flag per
    /// piece. Example: total 1000, unit 512 gives pieces of 512 and 488 bytes. A non-positive size
    /// gives an empty image.
    /// </summary>
    private static DirectoryImage ReadTracked(IBlockDevice device, long offset, int total, int unit)
    {
        if (total <= 0 || unit <= 0)
            return new DirectoryImage(Array.Empty<byte>(), unit, Array.Empty<bool>());
        var data = new byte[total];
        int count = (total + unit - 1) / unit;
        var ok = new bool[count];
        for (int i = 0; i < count; i++)
        {
            int want = Math.Min(unit, total - i * unit);
            long before = device.BadSectorCount;
            int got = device.Read(offset + (long)i * unit, data.AsSpan(i * unit, want));
            ok[i] = got == want && device.BadSectorCount == before;
        }
        return new DirectoryImage(data, unit, ok);
    }

    /// <summary>
    /// Reads one cluster at the deleted directory's first cluster, so only entries held in that
    /// cluster are returned.
    /// </summary>
    private DirectoryImage? ReadDeletedDirectory(IBlockDevice device, FatBootSector boot, FatTable fat, FatDirectoryEntry entry)
    {
        IAllocationMap map = (IAllocationMap?)_exFatBitmap ?? fat;
        // A deleted directory whose first cluster is allocated again now
        // holds other data; reading it would not yield the deleted subtree.
        if (map.IsAllocated(entry.FirstCluster))
            return null;
        var data = ReadTracked(device, boot.ClusterToOffset(entry.FirstCluster), boot.BytesPerCluster, boot.BytesPerCluster);
        // Null unless exactly one full-cluster unit came back; that unit's ok flag is passed on to
        // the parser.
        if (data.Ok.Length != 1 || data.Bytes.Length != boot.BytesPerCluster)
            return null;
        return data;
    }

    /// <summary>
    /// One bit per cluster, so TotalClusters 1,000,000 needs 125,000 bytes. An invalid start or a
    /// bitmap over 512 MiB leaves the FAT as the map. Reading stops at the first short read, and
    /// the number of bytes actually read is passed to BitmapAllocationMap.
    /// </summary>
    private void LoadExFatBitmap(IBlockDevice device, FatBootSector boot, FatTable fat, ExFatDirectoryParser.BitmapLocation location)
    {
        long bitmapBytes = (boot.TotalClusters + 7) / 8;
        if (!boot.IsValidDataCluster(location.FirstCluster) || bitmapBytes > 512L << 20)
            return;

        long length = (long)Math.Min(location.Length, (ulong)bitmapBytes);
        var data = new byte[bitmapBytes];
        var clusters = fat.FollowChain(location.FirstCluster, (length + boot.BytesPerCluster - 1) / boot.BytesPerCluster);
        if (clusters.Count == 0)
            clusters.Add(location.FirstCluster);
        long got = 0;
        foreach (long cluster in clusters)
        {
            if (got >= length) break;
            var want = (int)Math.Min(boot.BytesPerCluster, length - got);
            int read = device.Read(boot.ClusterToOffset(cluster), data.AsSpan((int)got, want));
            got += read;
            if (read < want) break;
        }
        // When the chain gave a single cluster, or none and was replaced by the first, the rest of
        // the bitmap is read straight on from there as if contiguous.
        if (got < length && clusters.Count == 1)
            got += device.Read(boot.ClusterToOffset(location.FirstCluster) + got, data.AsSpan((int)got, (int)(length - got)));
        _exFatBitmap = new BitmapAllocationMap(data, boot.BytesPerCluster, boot.ClusterBaseOffset, boot.TotalClusters + 2, 2, got);
    }

    /// <summary>
    /// Raw directory bytes with one ok flag per Unit-sized piece.
    /// </summary>
    private readonly record struct DirectoryImage(byte[] Bytes, int Unit, bool[] Ok);

    /// <summary>
    /// Root "\" plus "Docs" gives "\Docs"; "\Docs" plus "Old" gives "\Docs\Old".
    /// </summary>
    private static string CombinePath(string parent, string name) =>
        parent.EndsWith('\\') ? parent + name : parent + '\\' + name;
}
