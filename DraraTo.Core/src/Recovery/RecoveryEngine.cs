using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DraraTo.Core.Carving;
using DraraTo.Core.Disk;
using DraraTo.Core.FileSystems;
using DraraTo.Core.FileSystems.Apfs;
using DraraTo.Core.FileSystems.Ext;
using DraraTo.Core.FileSystems.Fat;
using DraraTo.Core.FileSystems.Hfs;
using DraraTo.Core.FileSystems.Ntfs;

namespace DraraTo.Core.Recovery;

/// <summary>Orchestrates a recovery scan over a block device, yielding results as they are found.</summary>
public sealed class RecoveryEngine
{
    public PauseGate Pause { get; } = new();

    /// <summary>Called from the scan thread when folder paths for the whole result set
    /// have been resolved. Subscribers must adopt the collection: it is this engine's
    /// own result list.</summary>
    public event Action<IReadOnlyList<RecoveredFile>>? PathsResolved;

    /// <summary>Filesystem diagnostic from the last scan (null where not applicable).</summary>
    public string? LastDiagnostics { get; private set; }

    /// <summary>How many verified files lost their content (erased flag) in the last scan.</summary>
    public int LastErasedCount { get; private set; }

    /// <remarks>
    /// The synchronous scanner runs several seconds of blocking reads before its first
    /// result, and scanning straight from iterator code made the calling context wait on
    /// all of it. It now runs on its own thread, handing files over a bounded channel, so
    /// every caller, UI or console, consumes results asynchronously and can stop early.
    /// </remarks>
    public async IAsyncEnumerable<RecoveredFile> ScanAsync(ScanTarget target, ScanOptions options,
        IProgress<ScanProgress>? progress = null, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The producer gets this linked token, not the caller's, so leaving the loop early can
        // stop it too.
        using var scanCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var scanToken = scanCts.Token;
        LastDiagnostics = null;
        LastErasedCount = 0;

        // With a capacity of 4096 and Wait mode, a slow consumer holds the producer back at
        // WriteAsync. Memory then stays bounded instead of the whole result set piling up.
        var channel = Channel.CreateBounded<RecoveredFile>(new BoundedChannelOptions(4096)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });

        // Task.Run rather than `new Thread`: thread creation fails outright on Android
        // and on some iOS configurations, while the thread pool works everywhere.
        var producer = Task.Run(async () =>
        {
            try
            {
                await RunScanAsync(target, options, progress, channel.Writer, scanToken).ConfigureAwait(false);
                channel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // TryComplete is used because the writer may already have been completed.
                channel.Writer.TryComplete(ex);
            }
        }, CancellationToken.None);

        try
        {
            // The caller's token stops the wait on the reader. An exception from the producer is
            // passed to TryComplete and rethrown here, ending the enumeration.
            await foreach (var item in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return item;
        }
        finally
        {
            // Cancelling the linked source stops the producer when the consumer breaks out early
            // or the caller cancels. Without it the producer would block forever on a full
            // channel.
            scanCts.Cancel();
            // Awaiting the producer means the device is disposed and all writes have ended before
            // enumeration returns. Its errors already reached the reader through the channel, so
            // this await never throws them a second time.
            await producer.ConfigureAwait(false);
        }
    }

    private async Task RunScanAsync(ScanTarget target, ScanOptions options,
        IProgress<ScanProgress>? progress, ChannelWriter<RecoveredFile> writer, CancellationToken ct)
    {
        // Every read goes through the pause gate and the token, so a paused scan blocks even
        // inside a scanner's own loops. The device is disposed only when this method returns.
        using var device = new PausingBlockDevice(target.Open(), Pause, ct);

        var fsKind = target.FileSystem != FileSystemKind.Unknown ? target.FileSystem : FileSystemDetector.Detect(device);
        progress?.Report(new ScanProgress(ScanPhase.Starting, 0, 0, $"Opening {target.DisplayName}"));
        // The start is reported before this check, so the caller sees the volume name before the
        // error.
        if (fsKind == FileSystemKind.BitLocker)
            throw new InvalidDataException($"{target.DisplayName} is encrypted with BitLocker, so its raw sectors hold only encrypted data and nothing can be found in them. " +
                "Unlock it in Windows (it usually already is) and scan its drive letter, for example C:, instead; Windows then decrypts the data for the scan.");
        IFileSystemScanner? scanner = fsKind switch
        {
            FileSystemKind.Ntfs => new NtfsScanner(),
            FileSystemKind.Fat12 or FileSystemKind.Fat16 or FileSystemKind.Fat32 or FileSystemKind.ExFat => new FatScanner(),
            FileSystemKind.Ext => new ExtScanner(),
            FileSystemKind.HfsPlus => new HfsScanner(),
            FileSystemKind.Apfs => new ApfsScanner(),
            _ => null,
        };

        var foundFiles = new List<RecoveredFile>();
        Exception? structuredError = null;
        if (scanner != null)
        {
            // A corrupt record or a truncated volume can make the structured scanner throw;
            // when Deep scan is selected that must not abort the whole recovery.
            if (scanner is NtfsScanner ntfs) ntfs.IncludeExistingUnder = options.FolderScope;
            if (scanner is FatScanner fat) fat.IncludeExistingUnder = options.FolderScope;
            try
            {
                foreach (var file in scanner.Scan(device, progress, ct))
                {
                    // A pause takes effect between files even when the scanner itself reads
                    // nothing from the device.
                    Pause.Wait(ct);
                    ContentTypeDetector.Apply(file, device);
                    if (FileCategories.IsOfficeLockFile(file.Name))
                        file.Notes = (file.Notes == null ? "" : file.Notes + " ")
                            + "Office lock file (supporting metadata): it holds the name of the user who had the document open, not the document's content.";
                    // Files the options reject never enter foundFiles. Their start offsets are
                    // therefore not known to the deep scan, and carving may return them.
                    if (!options.Accepts(file)) continue;
                    foundFiles.Add(file);
                    await writer.WriteAsync(file, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (options.DeepScan && ex is not OperationCanceledException and not OutOfMemoryException)
            {
                structuredError = ex;
                progress?.Report(new ScanProgress(ScanPhase.FileSystem, 0, 0, $"Filesystem metadata damaged ({ex.Message}); continuing with deep scan", foundFiles.Count));
            }
            if (scanner is NtfsScanner nf && foundFiles.Count > 0)
            {
                // The main enumeration above is metadata-only and fast; resolving full paths
                // reads the media (the directory tree, or each file's own record), so it runs
                // after the results have been handed over.
                progress?.Report(new ScanProgress(ScanPhase.ResolvingPaths, 0, foundFiles.Count, "Organizing found files", foundFiles.Count));
                for (int i = 0; i < foundFiles.Count; i++)
                {
                    // Pausing is checked once every 64 files, which keeps the gate off the hot
                    // path.
                    if ((i & 63) == 0) Pause.Wait(ct);
                    foundFiles[i].FolderPath = nf.ResolveFolderPath(foundFiles[i]);
                    // This is true once every 4096 files, at i = 4095, 8191 and so on. The report
                    // for i = 4095 shows 4096 done.
                    if ((i & 0xFFF) == 0xFFF)
                    {
                        ct.ThrowIfCancellationRequested();
                        progress?.Report(new ScanProgress(ScanPhase.ResolvingPaths, i + 1, foundFiles.Count, "Organizing found files", foundFiles.Count));
                    }
                }
                progress?.Report(new ScanProgress(ScanPhase.ResolvingPaths, foundFiles.Count, foundFiles.Count, "Organizing found files", foundFiles.Count));
                // This is the engine's own list, not a copy. Subscribers adopt it, so it must not
                // be changed after this call.
                PathsResolved?.Invoke(foundFiles);
                LastDiagnostics = nf.Summary;
            }
            else if (scanner is ExtScanner || scanner is HfsScanner || scanner is ApfsScanner || scanner is FatScanner)
            {
                // FatScanner gives no summary here, so for FAT and exFAT this yields null.
                LastDiagnostics = (scanner as ExtScanner)?.Summary ?? (scanner as HfsScanner)?.Summary ?? (scanner as ApfsScanner)?.Summary;
            }
            if (options.VerifyContent && foundFiles.Count > 0)
            {
                // Pass the concrete PausingBlockDevice (not the IBlockDevice interface) so
                // the verifier's own scan of the device can honour pause/cancel.
                LastErasedCount = ContentVerifier.Verify(device, foundFiles, progress, ct);
            }
        }
        else if (!options.DeepScan)
        {
            var kind = FileSystemDetector.DisplayName(fsKind);
            throw new InvalidDataException(fsKind == FileSystemKind.Unknown
                ? $"No supported filesystem was found on {target.DisplayName} (quick scan supports NTFS, FAT12/16/32, exFAT, ext, HFS+ and APFS). Use Deep scan to carve files from the raw sectors."
                : $"{kind} volumes are recovered with Deep scan (file names and folders are not available on {kind}). Switch to Deep scan and start again.");
        }

        // Deleted files that Windows restore points (shadow copies) still hold.
        var shadowCount = 0;
        // Shadow copies are read only for a live Windows volume that has a drive letter. Images
        // and unlettered volumes are skipped.
        if (OperatingSystem.IsWindows() && options.IncludeShadowCopies && !target.IsImage && !string.IsNullOrEmpty(target.DriveLetter))
            shadowCount = await ScanShadowCopiesAsync(target.DriveLetter, options, progress, writer, foundFiles.Count, Pause, ct).ConfigureAwait(false);

        // A quick scan ends here. Shadow copy results are already included in the final count.
        if (!options.DeepScan)
        {
            progress?.Report(new ScanProgress(ScanPhase.Completed, 1, 1, "Scan complete", foundFiles.Count + shadowCount));
            return;
        }

        // The map is used only when the structured scan finished without error, because a partial
        // map would mark regions wrongly. Without a map the carver covers the whole range.
        var allocationMap = options.CarveUnallocatedOnly && structuredError == null ? scanner?.AllocationMap : null;
        // Some devices report a length of 0, so the target's length is used instead.
        var totalLength = device.Length > 0 ? device.Length : target.Length;
        var carver = new SignatureCarver();
        var carved = 0;
        var duplicates = 0;
        // Resident NTFS files and sparse runs keep a zero sentinel offset; including
        // it would make every legitimate "start of data" skip a real carved file.
        var known = KnownStartOffsets(foundFiles);
        var offsetProgress = progress == null ? null : new OffsetFoundProgress(progress, foundFiles.Count + shadowCount);
        foreach (var c in carver.Carve(device, 0, totalLength, allocationMap, offsetProgress, ct, Pause))
        {
            // Zero-length candidates have nothing to recover.
            if (c.Length <= 0) continue;
            // A file a filesystem scan already named is the same data twice (the raw
            // signature scan finds every intact file again); only bytes nothing named belong here.
            if (known.Contains(c.StartOffset)) { duplicates++; continue; }
            // For extension "jpg" at offset 1048576, the sector is 1048576 / 512 = 2048, giving
            // JPG_0000002048.jpg. Ten digits keep names sortable and unique per start sector.
            var name = $"{c.Extension.ToUpperInvariant()}_{c.StartOffset / 512:D10}.{c.Extension}";
            var file = new RecoveredFile
            {
                Name = name,
                FolderPath = "\\Deep scan\\" + FileCategories.DisplayName(FileCategories.Classify(name)),
                SizeBytes = c.Length,
                Source = RecoverySource.SignatureCarving,
                Confidence = c.Exact ? RecoveryConfidence.Good : RecoveryConfidence.Partial,
                CarvedStartOffset = c.StartOffset,
                CarvedLength = c.Length,
                CarvedExtents = c.Extents,
                Notes = c.Notes ?? (c.Exact ? null : "Length is an estimate: the format has no end marker."),
            };
            if (!options.Accepts(file)) continue;
            carved++;
            await writer.WriteAsync(file, ct).ConfigureAwait(false);
        }

        // The note is appended to any filesystem summary, separated by "; ".
        if (duplicates > 0)
            LastDiagnostics = (LastDiagnostics == null ? "" : LastDiagnostics + "; ")
                + $"deep scan skipped {duplicates} copies of files the filesystem scan already named";
        progress?.Report(new ScanProgress(ScanPhase.Completed, 1, 1, "Scan complete", foundFiles.Count + shadowCount + carved));
    }

    /// <summary>Start offsets of every file the filesystem scan already found; deep scan
    /// skips carved files at these offsets so files are not offered twice under different names.</summary>
    internal static HashSet<long> KnownStartOffsets(IEnumerable<RecoveredFile> files)
    {
        var set = new HashSet<long>();
        foreach (var f in files)
        {
            // Files without a cluster size, and resident files, have no on-disk start to compare
            // against.
            if (f.ClusterSize <= 0 || f.ResidentData != null) continue;
            foreach (var run in f.DataRuns)
            {
                if (run.IsSparse) continue;
                // With a base of 1048576, StartCluster 100 and a cluster size of 4096, the start
                // is 1048576 + 409600 = 1458176.
                set.Add(f.ClusterBaseOffset + run.StartCluster * f.ClusterSize);
                break; // the first real run is where the data starts
            }
        }
        return set;
    }

    /// <summary>
    /// Adds the files already found to the carver's count so the result count never decreases.
    /// </summary>
    private sealed class OffsetFoundProgress : IProgress<ScanProgress>
    {
        private readonly IProgress<ScanProgress> _inner;
        private readonly int _offset;

        public OffsetFoundProgress(IProgress<ScanProgress> inner, int offset)
        {
            _inner = inner;
            _offset = offset;
        }

        public void Report(ScanProgress value)
            => _inner.Report(value with { FilesFound = value.FilesFound + _offset });
    }

    /// <summary>Merges Volume Shadow Copy snapshots into the structured scan; files also present on the live volume are left out.</summary>
    private static async Task<int> ScanShadowCopiesAsync(string driveLetter, ScanOptions options,
        IProgress<ScanProgress>? progress, ChannelWriter<RecoveredFile> writer, int found, PauseGate pause, CancellationToken ct)
    {
        var shadows = ShadowCopyScanner.List(driveLetter);
        // With no restore points, nothing is scanned and nothing is added to the count.
        if (shadows.Count == 0) return 0;
        int added = 0;
        // Both "E:" and "E:\" become "E:\".
        string liveRoot = driveLetter.TrimEnd(':', '\\') + ":\\";
        // A moved file keeps its old path in every restore point captured before the move too;
        // scanning both points would offer the same deleted file twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < shadows.Count; i++)
        {
            progress?.Report(new ScanProgress(ScanPhase.FileSystem, i, shadows.Count, $"Searching restore point of {shadows[i].CreatedLocal:g}", found));
            // The shared seen set keeps a path that appears in several restore points from being
            // returned more than once.
            foreach (var file in ShadowCopyScanner.MissingFiles(shadows[i].DeviceRoot, liveRoot, shadows[i].CreatedLocal, seen, ct))
            {
                if (!options.Accepts(file)) continue;
                pause.Wait(ct);
                // found tracks the running total shown in progress; added is the count this method
                // returns.
                found++; added++;
                await writer.WriteAsync(file, ct).ConfigureAwait(false);
            }
        }
        return added;
    }
}
