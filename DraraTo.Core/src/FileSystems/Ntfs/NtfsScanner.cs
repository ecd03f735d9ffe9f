using System.Diagnostics;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// Scans an NTFS volume: parses the MFT directly and yields a <see cref="RecoveredFile"/> per
/// deleted file record whose data runs can still be read. Directory records are indexed first
/// so a file's original folder can be resolved afterwards. No files are opened on the volume.
/// </summary>
public sealed class NtfsScanner : IFileSystemScanner
{
    // The record table is read in 1 MiB chunks rather than record by record. Chunked reads
    // still cross every fragment of the MFT, so a fragmented table is still followed exactly.
    private const int MftChunkBytes = 1024 * 1024;

    // The allocation bitmap is loaded whole to answer "is this cluster still free?". On a very
    // large volume that is a lot of memory, so beyond this the scanner keeps no bitmap
    // (unknown, recover anyway) rather than stalling.
    private const long MaxBitmapBytes = 512L * 1024 * 1024;

    // Recycle-Bin progress, surfaced on the Summary line so a verbose log shows whether the
    // emptied-bin recovery found anything.
    private int _binMetadataSeen, _binMetadataParsed, _binDataSeen, _binMatched;

    private int _recordsSeen, _deletedSeen;
    public string Summary => $"file records {_recordsSeen:N0}, deleted {_deletedSeen:N0}, directories {_directories.Count:N0}; " +
        $"recycle-bin $I seen {_binMetadataSeen} parsed {_binMetadataParsed}, $R seen {_binDataSeen} matched {_binMatched}; " +
        $"bitmap {(Bitmap == null ? $"unavailable: {BitmapNote}" : string.IsNullOrEmpty(BitmapNote) ? "loaded" : $"partial: {BitmapNote}")}; notes: " +
        (_noteCounts.Count == 0 ? "none" : string.Join(", ", _noteCounts.OrderByDescending(n => n.Value).Take(6).Select(n => $"{n.Value:N0}x \"{n.Key}\"")));

    /// <summary>When set, files still in use under this folder are yielded as well, after the
    /// deleted ones.</summary>
    public string? IncludeExistingUnder { get; set; }

    private readonly Dictionary<ulong, (string Name, ulong Parent, ushort Sequence, ushort ParentSequence)> _directories = new();
    private readonly Dictionary<(ulong Record, ushort Sequence), string> _pathCache = new();
    private readonly Dictionary<string, RecycleBinMetadata.Entry> _binEntries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _noteCounts = new(StringComparer.Ordinal);

    // FILE_ROOT is the one record whose number and sequence are both fixed, so it is the safe
    // anchor for detecting a recycled parent record.
    private const ulong RootDirectoryRecord = 5;

    public NtfsBootSector? BootSector { get; private set; }
    public BitmapAllocationMap? Bitmap { get; private set; }
    public IAllocationMap? AllocationMap => Bitmap;
    public string? BitmapNote { get; private set; }

    public IEnumerable<RecoveredFile> Scan(IBlockDevice device, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // NTFS's authoritative geometry is in its boot sector.
        var bootBytes = device.ReadExact(0, 512);
        var boot = NtfsBootSector.Parse(bootBytes);
        BootSector = boot;
        // The folder, path and Recycle-Bin tables start empty on each scan, so a rescan or
        // another volume resolves no path or name from the last one.
        _directories.Clear();
        _pathCache.Clear();
        _binEntries.Clear();
        var clusterSize = boot.BytesPerCluster;
        var recordSize = boot.BytesPerFileRecord;

        var mftRuns = LoadMftRuns(device, boot);
        // This is the count of record slots, including sparse ones. It serves as the progress
        // denominator and matches how the loops number records.
        long totalRecords = mftRuns.Sum(r => r.ClusterCount) * clusterSize / recordSize;
        int filesFound = 0;

        progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, totalRecords, "Reading NTFS allocation bitmap"));
        // Cached so deleted files whose clusters NTFS now reports as allocated can be graded
        // down, and so the raw carver can consult the same map.
        LoadBitmap(device, boot, mftRuns);
        var sw = Stopwatch.StartNew();

        // Files are yielded as their MFT record is passed, not in a separate pass over a list.
        // Recycle-Bin payloads are resolved after the walk instead, because the $I record that
        // names one may come later in the table than the payload itself.
        var deferredBinFiles = new List<(MftRecord Record, string BinFileName)>();

        long recordsBeforeRun = 0;
        var chunk = new byte[MftChunkBytes];
        var recordBytes = new byte[recordSize];
        foreach (var run in mftRuns)
        {
            long recordsInRun = run.ClusterCount * clusterSize / recordSize;
            if (run.IsSparse) { recordsBeforeRun += recordsInRun; continue; }

            // Read each fragment of the MFT in large chunks.
            long runStartByte = run.StartCluster * clusterSize;
            long runLengthBytes = run.ClusterCount * clusterSize;
            for (long offset = 0; offset < runLengthBytes; offset += MftChunkBytes)
            {
                ct.ThrowIfCancellationRequested();
                int want = (int)Math.Min(MftChunkBytes, runLengthBytes - offset);
                int got = device.Read(runStartByte + offset, chunk.AsSpan(0, want));
                // Record numbers count positions in the table, not on disk: sparse runs still
                // advance recordsBeforeRun, and offset is always a multiple of MftChunkBytes. With
                // 1024-byte records, the second chunk of a run starts at recordsBeforeRun + 1024.
                uint recordNumber = (uint)(recordsBeforeRun + offset / recordSize);

                // A record cut off at the end of a short read is skipped, not carried into the
                // next chunk. When the chunk size is a multiple of the record size, only the last,
                // short read can leave a partial record.
                for (int p = 0; p + recordSize <= got; p += recordSize, recordNumber++)
                {
                    // Copy the chunk-backed view into a stable per-record buffer so fixup
                    // mutations don't bleed into the next iteration's data.
                    Array.Copy(chunk, p, recordBytes, 0, recordSize);
                    var record = MftRecordParser.Parse(recordBytes, recordNumber, boot.BytesPerSector);
                    if (record is not null && !record.IsExtensionRecord && !string.IsNullOrEmpty(record.FileName))
                    {
                        // Directories are indexed whether or not they are in use, so deleted
                        // folders can still name a path. A later record with the same number
                        // replaces the earlier entry.
                        if (record.IsDirectory)
                            _directories[recordNumber] = (record.FileName, record.ParentDirectoryRecord, record.SequenceNumber, record.ParentSequence);
                        else
                        {
                            _recordsSeen++;
                            // $I files are Recycle-Bin metadata, not deleted payload. We don't yield
                            // them as files but harvest the names they hold. $R files are the
                            // payloads; their display name comes from the matching $I.
                            if (RecycleBinMetadata.TryClassify(record.FileName, out var metaKind, out var binFileName))
                            {
                                if (metaKind == 'I')
                                {
                                    _binMetadataSeen++;
                                    if (record.ResidentData is { } binMeta)
                                    {
                                        var parsed = RecycleBinMetadata.Parse(binMeta);
                                        if (parsed is not null)
                                        {
                                            _binMetadataParsed++;
                                            _binEntries[binFileName!] = parsed;
                                        }
                                    }
                                }
                                else
                                {
                                    _binDataSeen++;
                                    deferredBinFiles.Add((record, binFileName!));
                                }
                                continue;
                            }

                            if (!record.InUse)
                            {
                                _deletedSeen++;
                                var file = ToRecoveredFile(record, boot, device.Length);
                                if (file is not null) { filesFound++; yield return file; }
                            }
                        }
                    }
                }

                if (sw.ElapsedMilliseconds > 200)
                {
                    sw.Restart();
                    long i = recordsBeforeRun + offset / recordSize + got / recordSize;
                    progress?.Report(new ScanProgress(ScanPhase.FileSystem, i, totalRecords,
                        $"Scanning $MFT record {i:N0}", filesFound));
                }

                // Reading the stated length says nothing about running off the end of the
                // partition: on a partition the reader clamps the request and returns what
                // is left, and carrying on from that returns the same tail until the table
                // is consumed, yielding the same records again and again.
                if (got < want) break;
            }
            recordsBeforeRun += recordsInRun;
        }

        foreach (var (record, binFileName) in deferredBinFiles)
        {
            ct.ThrowIfCancellationRequested();
            if (_binEntries.TryGetValue(binFileName, out var bin)) _binMatched++;
            // InUse on a $R record means the payload still sits in the bin. That also skips bitmap
            // grading, because its clusters are allocated to the payload itself.
            var rf = ToRecoveredFile(record, boot, device.Length, bin, stillInBin: record.InUse);
            if (rf is not null) { filesFound++; yield return rf; }
        }

        // A folder the user still has is only now resolvable: its listing may be the very last
        // record on the table.
        if (!string.IsNullOrWhiteSpace(IncludeExistingUnder))
        {
            progress?.Report(new ScanProgress(ScanPhase.FileSystem, totalRecords, totalRecords, "Reading files still in the selected folder", filesFound));
            foreach (var rf in ExistingInFolder(device, boot, mftRuns, IncludeExistingUnder!, ct))
            { filesFound++; yield return rf; }
        }

        progress?.Report(new ScanProgress(ScanPhase.FileSystem, totalRecords, totalRecords, "MFT scan complete", filesFound));
    }

    /// <summary>Resolves a parent-record number to a full path using cached directory names.</summary>
    public string ResolveFolderPath(RecoveredFile file) => file.OriginalFolder ?? ResolveFolderPath(file.ParentRecord, file.ParentSequence);

    public string ResolveFolderPath(ulong parentRecord)
    {
        // When the record is not indexed, sequence 0 disables the check, and the walk then ends at
        // once in the lost folder.
        var current = _directories.TryGetValue(parentRecord, out var e) ? e.Sequence : (ushort)0;
        return ResolveFolderPath(parentRecord, current);
    }

    private string ResolveFolderPath(ulong parentRecord, ushort expectedSequence)
    {
        if (parentRecord == RootDirectoryRecord)
        {
            // A parent reference into the root whose sequence disagrees with the root's own
            // is not the root; it is a file that died with the root it named.
            if (expectedSequence != 0 && _directories.TryGetValue(RootDirectoryRecord, out var root) && root.Sequence != 0 && root.Sequence != expectedSequence)
                return LostFoundFolder;
            return RootFolder;
        }

        // Cache on (record, sequence) rather than record alone: a re-used directory record
        // names a different folder for each sequence number.
        var key = (parentRecord, expectedSequence);
        if (_pathCache.TryGetValue(key, out var cached)) return cached;

        var parts = new List<string>();
        var seen = new HashSet<ulong>();
        var p = parentRecord;
        // 0 means "check nothing".
        var expectedSeq = expectedSequence;
        bool reachedRoot = false, ended = false;
        // The seen set and the 64-level cap end the walk on a parent loop or a corrupt chain. A
        // chain cut off this way, or one reaching an unindexed directory, is placed under the lost
        // folder.
        while (p != RootDirectoryRecord && seen.Add(p) && parts.Count < 64)
        {
            if (!_directories.TryGetValue(p, out var dir)) break; // directory record not indexed
            // A parent reference that names the right record after that record was re-used is
            // worse than an unknown location: the file would end up under a folder it was
            // never in. The sequence in the parent reference is the tell-tale.
            if (expectedSeq != 0 && dir.Sequence != 0 && dir.Sequence != expectedSeq)
            { ended = true; break; }
            parts.Add(dir.Name);
            expectedSeq = dir.ParentSequence;
            p = dir.Parent;
            if (p == RootDirectoryRecord) reachedRoot = true;
        }
        parts.Reverse();
        // The ended flag wins over any parts already collected, so a mismatch anywhere in the
        // chain puts the file directly in the lost folder, not in a partial path. A chain that
        // stops short of the root keeps its parts under the lost folder, for example "\<lost>\" +
        // "a\b".
        var path = !ended && (reachedRoot || parts.Count > 0)
            ? (reachedRoot ? RootFolder : LostFoundFolder + RootFolder) + string.Join(RootFolder, parts)
            : LostFoundFolder;
        // Both results are cached, including the lost folder, so later files with the same parent
        // reference skip the walk.
        return _pathCache[key] = path;
    }

    /// <summary>
    /// Yields the records still in use under the given folder, in the same shape as recovered
    /// files. The scope is resolved to the directory records whose path equals it or lies
    /// beneath it; system files and Recycle-Bin files are skipped.
    /// </summary>
    private IEnumerable<RecoveredFile> ExistingInFolder(IBlockDevice device, NtfsBootSector boot, List<ClusterRun> mftRuns, string scope, CancellationToken ct)
    {
        // The scope is normalised to backslashes with one leading separator and no trailing one.
        // For example, "docs/" becomes "\docs", and an empty or "/" scope becomes the root.
        var want = scope.Replace('/', '\\').Trim();
        if (!want.StartsWith('\\')) want = "\\" + want;
        want = want.TrimEnd('\\');
        if (want.Length == 0) want = RootFolder;

        var parents = new HashSet<ulong>();
        // The root is added by number because it is always resolved specially and never goes
        // through the prefix match.
        if (want == RootFolder) parents.Add(RootDirectoryRecord);
        foreach (var rec in _directories.Keys)
        {
            var p = ResolveFolderPath(rec);
            // The prefix test adds a separator so that "\doc" does not match "\docs". With the
            // root scope, every indexed directory, including ones in the lost folder, is accepted.
            if (want == RootFolder || p.Equals(want, StringComparison.OrdinalIgnoreCase) || p.StartsWith(want + RootFolder, StringComparison.OrdinalIgnoreCase))
                parents.Add(rec);
        }
        if (parents.Count == 0) yield break;

        int clusterSize = boot.BytesPerCluster, recordSize = boot.BytesPerFileRecord;
        var chunk = new byte[MftChunkBytes];
        var recordBytes = new byte[recordSize];
        long recordsBeforeRun = 0;

        foreach (var run in mftRuns)
        {
            long recordsInRun = run.ClusterCount * clusterSize / recordSize;
            if (run.IsSparse) { recordsBeforeRun += recordsInRun; continue; }

            long runStartByte = run.StartCluster * clusterSize;
            long runLengthBytes = run.ClusterCount * clusterSize;
            for (long offset = 0; offset < runLengthBytes; offset += MftChunkBytes)
            {
                ct.ThrowIfCancellationRequested();
                int wantBytes = (int)Math.Min(MftChunkBytes, runLengthBytes - offset);
                int got = device.Read(runStartByte + offset, chunk.AsSpan(0, wantBytes));
                uint recordNumber = (uint)(recordsBeforeRun + offset / recordSize);

                for (int p = 0; p + recordSize <= got; p += recordSize, recordNumber++)
                {
                    Array.Copy(chunk, p, recordBytes, 0, recordSize);
                    var record = MftRecordParser.Parse(recordBytes, recordNumber, boot.BytesPerSector);
                    if (record is null || !record.InUse || record.IsDirectory || record.IsExtensionRecord ||
                        string.IsNullOrEmpty(record.FileName) || record.FileName.StartsWith('$') ||
                        RecycleBinMetadata.TryClassify(record.FileName, out _, out _)) continue;
                    // Only the direct parent number is checked, not its sequence, so a file whose
                    // parent record was reused still matches the folder indexed under that number.
                    if (!parents.Contains(record.ParentDirectoryRecord)) continue;

                    var rf = ToRecoveredFile(record, boot, device.Length, bin: null, live: true);
                    if (rf is not null) yield return rf;
                }

                // This mirrors Scan: a read that comes back short means the partition is
                // exhausted.
                if (got < wantBytes) break; // see the note in Scan's read loop
            }
            recordsBeforeRun += recordsInRun;
        }
    }

    /// <summary>Folder for files whose original location cannot be resolved.</summary>
    private const string LostFoundFolder = RootFolder + "<lost>";
    private const string RootFolder = "\\";

    private RecoveredFile? ToRecoveredFile(MftRecord record, NtfsBootSector boot, long deviceLength,
        RecycleBinMetadata.Entry? bin = null, bool stillInBin = false, bool live = false)
    {
        var notes = new List<string>();
        RecoveryConfidence confidence = RecoveryConfidence.Good;

        var dataRuns = record.DataRuns;

        // A file came through the Recycle Bin when its $I metadata was found, when its payload
        // is still in the bin, or when its name is a bin payload name.
        bool fromBin = bin is not null || stillInBin || RecycleBinMetadata.TryClassify(record.FileName, out _, out _);
        if (fromBin)
            notes.Add(stillInBin
                ? $"Still in the Windows Recycle Bin (deleted{(bin?.DeletedUtc is { } d ? $" on {d.ToLocalTime():yyyy-MM-dd HH:mm}" : "")}); it can also be restored from Explorer."
                : bin is not null
                    ? $"Emptied from the Recycle Bin{(bin.DeletedUtc is { } e ? $" on {e.ToLocalTime():yyyy-MM-dd HH:mm}" : "")}."
                    : "Deleted through the Recycle Bin; its original name is no longer recorded.");

        // A non-resident file with no runs and a real size of 0 is an empty file and stays Good.
        // Any nonzero size means the location of the data is lost.
        if (!record.DataIsResident && dataRuns.Count == 0)
        {
            if (record.RealSize == 0)
                confidence = RecoveryConfidence.Good;
            else
            {
                confidence = RecoveryConfidence.Poor;
                notes.Add(record.HasAttributeList
                    ? "Data runs live in an extension record that is no longer reachable."
                    : "The record no longer lists where the data was stored.");
            }
        }

        long totalClusters = boot.TotalClusters;
        foreach (var run in dataRuns)
        {
            if (run.IsSparse) continue;
            // The second bound is written as a subtraction so that StartCluster + ClusterCount
            // cannot overflow on a corrupt run.
            if (run.StartCluster < 0 || run.ClusterCount <= 0 || run.StartCluster >= totalClusters ||
                run.ClusterCount > totalClusters - run.StartCluster)
            {
                confidence = RecoveryConfidence.Poor;
                notes.Add("Data runs point outside the volume (record is corrupt).");
                break;
            }
        }

        if (live) notes.Add("Still in this folder. It was not deleted; saving it copies the original and does not change the disk.");

        // The $Bitmap tells which of a deleted file's clusters have since been handed to
        // something else, so a file whose data was overwritten is not reported as intact.
        if (!live && Bitmap is not null && confidence == RecoveryConfidence.Good && !record.DataIsResident && !stillInBin)
        {
            long clusters = 0, owned = 0;
            bool incomplete = false;
            foreach (var run in dataRuns)
            {
                if (run.IsSparse) continue;
                clusters += run.ClusterCount;
                for (long c = run.StartCluster; c < run.StartCluster + run.ClusterCount; c++)
                {
                    // Clusters past the bytes that were read are unknown, not free. They can lower
                    // the grade only to Partial, and only when no reused cluster was found.
                    if (!Bitmap.Covers(c)) incomplete = true;
                    else if (Bitmap.IsAllocated(c)) owned++;
                }
            }
            if (owned > 0)
            {
                // Something now owns some of those clusters, so the bytes at those addresses
                // belong to another file, not the deleted one.
                confidence = RecoveryConfidence.Poor;
                notes.Add($"{owned:N0} of {clusters:N0} clusters have been reused by other files.");
            }
            else if (incomplete)
            {
                confidence = RecoveryConfidence.Partial;
                notes.Add("Allocation bitmap was only partly read, so reuse past that point is unknown.");
            }
        }

        // Partial record-fixup mismatch means one of the data-runs sectors was overwritten and we
        // can't trust the runs themselves. Recovered bytes may be interleaved with random data.
        if (record.FixupMismatch)
        {
            // Downgrade only turns Good into Partial. Poor and Partial are left as they are, so
            // several problems never push a file below Poor.
            confidence = Downgrade(confidence);
            notes.Add("MFT record is partially overwritten.");
        }

        // Attribute list with data runs parked in an extension record we haven't followed: we
        // can recover what's in the base record, but we may not see every cluster of the file.
        if (record.HasAttributeList && confidence == RecoveryConfidence.Good)
        {
            confidence = RecoveryConfidence.Partial;
            notes.Add("File was heavily fragmented; only the runs in the base record are recoverable.");
        }

        if (record.IsCompressed && !record.DataIsResident)
            notes.Add("NTFS-compressed; decompressed during recovery.");
        if (record.IsEncrypted)
        {
            confidence = Downgrade(confidence);
            notes.Add("EFS-encrypted: recovered bytes stay encrypted.");
        }

        // A note names its culprit ("104,000 of 1,302,035 clusters have been reused"), so
        // counting them verbatim would surface the same problem once per record. Fold to the
        // stable prefix: the count per category is what explains how a review scored.
        foreach (var note in notes)
        {
            // The category is the text before the first digit. A note that starts with a number,
            // such as the reuse count, folds to an empty category.
            var category = new string(note.TakeWhile(c => !char.IsDigit(c)).ToArray()).Trim();
            _noteCounts[category] = _noteCounts.GetValueOrDefault(category) + 1;
        }

        return new RecoveredFile
        {
            // The bin's $I record holds the user's original name for a payload that only
            // carries its bin name in the MFT.
            Name = bin?.OriginalName is { Length: > 0 } u ? u : record.FileName,
            // The bin's $I path names the folder the file was deleted from.
            OriginalFolder = bin?.OriginalFolder,
            InRecycleBin = stillInBin,
            FromRecycleBin = fromBin,
            SizeBytes = record.RealSize,
            Source = RecoverySource.NtfsMftRecord,
            Confidence = confidence,
            ClusterSize = boot.BytesPerCluster,
            ClusterBaseOffset = 0, // whole-disk scan: VCN == device byte offset (already adjusted for partition)
            DataRuns = record.DataRuns,
            ResidentData = record.ResidentData,
            LastModified = record.ModifiedUtc?.ToLocalTime(),
            IsCompressed = record.IsCompressed,
            CompressionUnitClusters = record.CompressionUnitClusters,
            IsEncrypted = record.IsEncrypted,
            ParentRecord = record.ParentDirectoryRecord,
            ParentSequence = record.ParentSequence,
            RecordNumber = record.RecordNumber,
            Notes = notes.Count > 0 ? string.Join(" ", notes) : null,
        };
    }

    private static RecoveryConfidence Downgrade(RecoveryConfidence c) => c == RecoveryConfidence.Good ? RecoveryConfidence.Partial : c;

    private static List<ClusterRun> LoadMftRuns(IBlockDevice device, NtfsBootSector boot)
    {
        // The table's own runs come from $MFT's file record; $MFTMirr is tried when the primary
        // copy is unreadable or lists no data runs.
        int clusterSize = boot.BytesPerCluster;
        int recordSize = boot.BytesPerFileRecord;
        // Both the primary and the mirror are read at cluster number times cluster size, which is
        // a byte offset from the start of the device.
        var primary = ParseRecordAt(device, boot.MftClusterNumber * clusterSize, recordSize, boot.BytesPerSector);
        if (primary is null || primary.DataRuns.Count == 0)
        {
            var mirror = ParseRecordAt(device, boot.MftMirrClusterNumber * clusterSize, recordSize, boot.BytesPerSector);
            if (mirror is not null && mirror.DataRuns.Count > 0) return mirror.DataRuns.ToList();
        }
        if (primary is null || primary.DataRuns.Count == 0)
            throw new InvalidDataException("Could not read the $MFT's own file record from $MFT or $MFTMirr. The volume's master file table is damaged. Try a deep scan instead.");
        return primary.DataRuns.ToList();
    }

    private void LoadBitmap(IBlockDevice device, NtfsBootSector boot, List<ClusterRun> mftRuns)
    {
        // $Bitmap is system record 6. Its size is (total clusters + 7) / 8 bytes. An unreachable
        // or unreadable table is recorded rather than raised: without it we cannot tell whether a
        // deleted file's clusters have been handed to something else, so every file would score
        // Good on data-run sanity alone and a few of them would in fact be garbage.
        long? offset = RecordOffset(mftRuns, boot, 6u);
        if (offset is null) { BitmapNote = "$Bitmap record not reachable."; return; }
        var record = ParseRecordAt(device, offset.Value, boot.BytesPerFileRecord, boot.BytesPerSector);
        if (record is null || record.DataRuns.Count == 0) { BitmapNote = "$Bitmap record unreadable."; return; }

        // Each bit covers one cluster, rounded up to whole bytes. For example, 1,000,001 clusters
        // need 125,001 bytes.
        long byteLength = (boot.TotalClusters + 7) / 8;
        // This is checked before allocating, so a huge volume is noted without trying a
        // multi-gigabyte array.
        if (byteLength > MaxBitmapBytes) { BitmapNote = "Volume too large to grade cluster reuse."; return; }

        var table = new byte[byteLength];
        long filled = 0;
        foreach (var run in record.DataRuns)
        {
            if (filled >= byteLength) break;
            var take = Math.Min(run.ClusterCount * boot.BytesPerCluster, byteLength - filled);
            // Sparse runs count as filled but leave zeros, which read as free clusters.
            if (run.IsSparse) { filled += take; continue; }
            // The casts are bounded by MaxBitmapBytes, which is below int.MaxValue.
            var got = device.Read(run.StartCluster * boot.BytesPerCluster, table.AsSpan((int)filled, (int)take));
            filled += got;
            if (got < take) break;
        }
        if (filled < byteLength) BitmapNote = $"short read: {filled:N0} of {byteLength:N0} bytes";
        // A short read still produces a map. Only the first filled bytes are covered, and Covers
        // reports the rest as unknown.
        Bitmap = new BitmapAllocationMap(table, boot.BytesPerCluster, 0, boot.TotalClusters, 0, filled);
    }

    /// <summary>
    /// Byte offset of an MFT record on the volume, found through the table itself. Records are
    /// numbered by position in the table rather than by where they sit, and the table can be
    /// split into several runs, so this has to walk them.
    /// </summary>
    private static long? RecordOffset(List<ClusterRun> mftRuns, NtfsBootSector boot, uint recordNumber)
    {
        // Record 6 with 1024-byte records is 6,144 bytes into the table. This is resolved across
        // the runs, because the table may be fragmented.
        long skip = recordNumber * (long)boot.BytesPerFileRecord;
        foreach (var run in mftRuns)
        {
            long bytes = run.ClusterCount * boot.BytesPerCluster;
            // A record inside a sparse run has no location on the disk, so null is returned as if
            // it were unreachable.
            if (skip < bytes) return run.IsSparse ? null : run.StartCluster * boot.BytesPerCluster + skip;
            skip -= bytes;
        }
        return null;
    }

    private static MftRecord? ParseRecordAt(IBlockDevice device, long offset, int recordSize, int bytesPerSector)
    {
        try
        {
            var bytes = device.ReadBytes(offset, recordSize);
            // The parser is given record number 0 because only the data runs of these system
            // records are used.
            return bytes.Length == recordSize ? MftRecordParser.Parse(bytes, 0, bytesPerSector) : null;
        }
        catch (IOException) { return null; }
    }
}
