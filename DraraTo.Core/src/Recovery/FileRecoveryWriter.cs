using System.Security.Cryptography;

using DraraTo.Core.Disk;

namespace DraraTo.Core.Recovery;

/// <summary>The recovery half of "recover what Windows deleted": take the files the
/// scanner found — whose bytes live on the disk, not in any file — and write each one
/// to an ordinary file under a destination the shell can browse, with its original name,
/// folder structure and timestamps.
/// <para>
/// A <see cref="RecoveredFile"/> knows where its bytes are; bytes that cannot be read
/// are counted as missing and mark the result partial, and a file whose data location
/// is gone is reported instead of written as an empty file.
/// </para>
/// <para>Read-only against the source, always. The destination must never be the same
/// physical disk — a recovery written onto the same drive it is recovering from would
/// destroy exactly the blocks still waiting to be recovered
/// (<see cref="SourceDriveGuard"/>). Progress is reported per file and every 16 MB so
/// a multi-gigabyte file does not look like a frozen program.</para></summary>
public static class FileRecoveryWriter
{
    /// <summary>
    /// One buffer of this size is shared by the copy loop and the verification re-read, so both
    /// passes read in 1 MB steps.
    /// </summary>
    private const int BufferSize = 1 << 20; // 1 MB

    /// <summary>Recover <paramref name="files"/> from <paramref name="source"/> into
    /// <paramref name="destinationRoot"/>. One file failing never stops the rest — each
    /// outcome is reported on its own. Cancellation throws a
    /// <see cref="RecoveryCanceledException"/> carrying the outcomes that already finished.
    /// A write or read fault is reported on that file; it carries on with the
    /// next one too.</summary>
    public static async Task<IReadOnlyList<FileRecoveryOutcome>> RecoverAsync(
        IReadOnlyList<RecoveredFile> files,
        ScanTarget source,
        string destinationRoot,
        RecoveryOptions? options = null,
        IProgress<RecoveryProgress>? progress = null,
        CancellationToken ct = default)
    {
        options ??= new RecoveryOptions();

        // The guard runs before anything is created, so a rejected destination leaves no folder
        // behind.
        SourceDriveGuard.EnsureSafeDestination(source, destinationRoot);
        Directory.CreateDirectory(destinationRoot);

        var outcomes = new List<FileRecoveryOutcome>(files.Count);
        // Negative sizes count as zero so one bad record cannot shrink the total the progress bar
        // divides by.
        var bytesTotal = files.Sum(f => Math.Max(0L, f.SizeBytes));
        var bytesDone = 0L;
        // A token already cancelled reports an empty outcome list rather than opening the device.
        if (ct.IsCancellationRequested)
            throw new RecoveryCanceledException(Array.Empty<FileRecoveryOutcome>(), ct);

        // Reads are synchronous, so the whole run goes to a worker thread.
        await Task.Run(() =>
        {
            // One device handle and one buffer serve the whole batch, so the files are always
            // processed one after another and never in parallel.
            using var device = source.Open();
            var buffer = new byte[BufferSize];
            try
            {
                for (var i = 0; i < files.Count; i++)
                {
                    // Checked before each file, so a cancel between files leaves no partial file
                    // behind.
                    ct.ThrowIfCancellationRequested();
                    var file = files[i];
                    progress?.Report(new RecoveryProgress(i, files.Count, bytesDone, bytesTotal, file.Name));

                    // stopBatch is set when verification is cancelled after a complete write; that
                    // outcome is kept and the loop is then ended as a cancellation.
                    var outcome = RecoverOne(file, device, destinationRoot, options, buffer, ref bytesDone, bytesTotal, i, files.Count, progress, ct, out var stopBatch);
                    outcomes.Add(outcome);
                    if (stopBatch)
                        throw new OperationCanceledException(ct);
                }
            }
            catch (OperationCanceledException) { throw new RecoveryCanceledException(outcomes.ToArray(), ct); }

            // The final report has index equal to count and an empty name, marking the batch as
            // finished.
            progress?.Report(new RecoveryProgress(files.Count, files.Count, bytesDone, bytesTotal, ""));
        }, CancellationToken.None).ConfigureAwait(false);

        return outcomes;
    }

    private static FileRecoveryOutcome RecoverOne(
        RecoveredFile file,
        IBlockDevice device,
        string root,
        RecoveryOptions options,
        byte[] buffer,
        ref long bytesDone,
        long bytesTotal,
        int index,
        int count,
        IProgress<RecoveryProgress>? progress,
        CancellationToken ct,
        out bool stopBatch)
    {
        stopBatch = false;
        string? destination = null;
        var destinationCreated = false;
        var complete = false;
        long written = 0;

        try
        {
            // Zero-byte files with no data location still pass and become empty files; only a file
            // that claims size but has no location is reported unwritten.
            if (!file.HasData && file.SizeBytes > 0)
                return new FileRecoveryOutcome(file, null, 0, "The file's data location is no longer known.");

            var folder = options.PreserveFolderStructure
                ? Path.Combine(root, SanitizeFolder(file.FolderPath))
                : root;
            Directory.CreateDirectory(folder);
            // Contain throws IOException if the joined path escapes root, which the catch below
            // turns into a per-file error.
            destination = Contain(root, UniquePath(folder, SanitizeName(file.Name)));

            var sinceReport = 0L;
            var missingBefore = 0L;
            // The device counter is shared by the whole run, so only the increase during this file
            // marks it partial.
            var badSectorsBefore = device.BadSectorCount;
            var verificationFailed = false;

            var hash = options.VerifyWrittenFiles ? IncrementalHash.CreateHash(HashAlgorithmName.SHA256) : null;
            try
            {
                using (var reader = new RecoveredFileStream(file, device))
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize))
                {
                    // Set only once the file exists, so cleanup never deletes a file this run did
                    // not create.
                    destinationCreated = true;
                    int n;
                    while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, n);
                        hash?.AppendData(buffer, 0, n);
                        written += n;
                        bytesDone += n;
                        sinceReport += n;
                        // 16L << 20 is 16 MB; a 100 MB file gives six mid-file reports besides the
                        // per-file one.
                        if (sinceReport >= 16L << 20 && progress != null)
                        {
                            sinceReport = 0;
                            progress.Report(new RecoveryProgress(index, count, bytesDone, bytesTotal, file.Name));
                        }
                    }
                    // Read after the copy loop ends, so it covers every byte the reader skipped.
                    missingBefore = reader.MissingBytes;
                }

                // From here the file is fully written; cancellation no longer deletes it.
                complete = true;

                // Independent pass: re-read what was written and compare against
                // the incremental hash of what was copied. NTFS uses no file-level checksum.
                string? sha256 = null;
                if (hash != null)
                {
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        // GetHashAndReset is the only finalisation, so the hash of the copied
                        // bytes is taken exactly once.
                        var expected = hash.GetHashAndReset();
                        using var check = File.OpenRead(destination);
                        using var rehash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        int n;
                        while ((n = check.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            rehash.AppendData(buffer, 0, n);
                        }

                        // Returns false both on mismatch and on differing lengths, so a truncated
                        // destination also fails verification.
                        if (!CryptographicOperations.FixedTimeEquals(expected, rehash.GetHashAndReset()))
                            verificationFailed = true;
                        else
                            sha256 = Convert.ToHexString(expected);
                    }
                    catch (OperationCanceledException)
                    {
                        // The written file is kept and returned, and the caller stops the batch
                        // afterwards.
                        stopBatch = true;
                        return new FileRecoveryOutcome(file, destination, written, null)
                        {
                            WriteVerified = false,
                            Warning = "Write verification was cancelled. The saved file was kept.",
                        };
                    }
                }

                if (file.LastModified is { } modified)
                {
                    // Only the last-write time is set; a failure here never downgrades the
                    // outcome.
                    try { File.SetLastWriteTime(destination, modified); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { /* best-effort timestamps */ }
                }

                var badDelta = device.BadSectorCount - badSectorsBefore;
                // A short read, reader-reported gaps or new bad sectors each mark the file partial
                // on their own.
                var partial = written < file.SizeBytes || missingBefore > 0 || badDelta > 0;
                return new FileRecoveryOutcome(file, destination, written, null)
                {
                    SalvagedPaths = Salvage(destination, file),
                    Sha256 = sha256,
                    WriteVerified = hash != null && !verificationFailed,
                    IsPartial = partial,
                    Warning = verificationFailed
                        ? "Write verification failed: the saved file does not match what was read. It was kept; check the destination drive and save it again."
                        : partial
                            ? "Partial output: some source bytes were unavailable, unreadable, or outside the known data runs. Missing sectors may be zero-filled."
                            : null,
                };
            }
            finally
            {
                hash?.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            // A half-written file with a good name would be mistaken for a recovery.
            if (destinationCreated && !complete) TryDelete(destination);
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            // Any bytes written are kept as a partial result with no Error set, so Succeeded stays
            // true.
            if (written > 0)
                return new FileRecoveryOutcome(file, destination, written, null) { IsPartial = true, Warning = ex.Message + " The bytes already saved were kept." };
            // With nothing written the empty file is removed and the error is reported with no
            // bytes.
            if (destinationCreated) TryDelete(destination); // never leave a 0-byte placeholder
            return new FileRecoveryOutcome(file, destination, 0, ex.Message);
        }
    }

    /// <summary>Rebuild a damaged Office document so the user gets a working file,
    /// never just an error. Failures are swallowed — the plain file the user already
    /// has stands on its own. A note on the rebuild is appended to the file's notes.</summary>
    private static IReadOnlyList<string> Salvage(string destination, RecoveredFile file)
    {
        // Files whose extension Handles rejects skip salvage entirely and leave the notes untouched.
        if (!DocumentSalvage.Handles(destination)) return Array.Empty<string>();
        try
        {
            var result = DocumentSalvage.TrySalvage(destination);
            if (result is null) return Array.Empty<string>();
            var note = $"Damaged document: {result.IntactParts} intact part(s) rebuilt into a repaired copy"
                + (result.DamagedParts > 0 ? $", {result.DamagedParts} damaged" : "")
                + "; plain content saved alongside.";
            // Notes are appended, so earlier notes on the same RecoveredFile survive.
            file.Notes = string.IsNullOrEmpty(file.Notes) ? note : file.Notes + " " + note;
            return result.AllPaths.ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return Array.Empty<string>(); }
    }

    /// <summary>A recovered name becomes a path on the destination drive, and on a
    /// half-decayed disk a name can carry anything — reserved device names, control
    /// bytes, names too long to create. Sanitising is cosmetic; <see cref="Contain"/> is
    /// the real boundary check.</summary>
    public static string SanitizeName(string name)
    {
        // Characters below space are replaced too, since a damaged name can carry any control
        // byte.
        var chars = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Trim()
            .Select(c => chars.Contains(c) || c < ' ' ? '_' : c)
            .ToArray()).TrimEnd('.', ' ');
        // An all-invalid or all-dot name such as "..." trims to empty and becomes "recovered".
        if (cleaned.Length == 0) cleaned = "recovered";

        // COM1/NUL/… refuse to be created as ordinary names, on every volume, whatever
        // extension follows them.
        var stem = cleaned.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3])))
            cleaned = "_" + cleaned;

        // 200 leaves room for the folder path and a " (n)" suffix from UniquePath.
        if (cleaned.Length <= 200) return cleaned;
        // Cut to 200 characters, keeping a short extension.
        var extension = Path.GetExtension(cleaned);
        // A missing or over-16-character extension is cut as plain text; with a 4-character ".jpg"
        // the stem keeps 196 characters.
        if (extension.Length == 0 || extension.Length > 16)
            return cleaned[..200].TrimEnd('.', ' ');
        var cutStem = cleaned[..(200 - extension.Length)].TrimEnd('.', ' ');
        return (cutStem.Length == 0 ? "recovered" : cutStem) + extension;
    }

    /// <summary>Disk-supplied folder text is not a path authority. Split it into
    /// single sanitized components, then let <see cref="Contain"/> remain the final
    /// write boundary.</summary>
    private static string SanitizeFolder(string? folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return "";

        var parts = folderPath
            .Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p != "." && p != "..")
            .Select(p => p == "<lost>" ? "_lost_" : SanitizeName(p))
            .Where(p => p.Length > 0 && p != "." && p != "..")
            .ToArray();

        // With no parts left this returns "" and the file lands in the root.
        return Path.Combine(parts);
    }

    /// <summary>True containment check, separator-aware — a sibling such as
    /// <c>RecoveredFiles2</c> must not pass a naive prefix test.</summary>
    private static string Contain(string root, string destination)
    {
        var fullRoot = Path.GetFullPath(root);
        // The trailing separator makes "C:\Out2\x" fail the prefix test against "C:\Out\".
        if (!fullRoot.EndsWith(Path.DirectorySeparatorChar)) fullRoot += Path.DirectorySeparatorChar;
        var fullDestination = Path.GetFullPath(destination);
        if (!fullDestination.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The recovered path would leave the destination folder.");
        return fullDestination;
    }

    /// <summary>Recovering the same deleted folder twice must not overwrite the first
    /// run's work. Suffixes follow the shell's own convention.</summary>
    private static string UniquePath(string folder, string fileName)
    {
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Numbering starts at 1, so "a.txt" becomes "a (1).txt"; after 99,999 taken names a GUID
        // suffix is used instead.
        for (var n = 1; n < 100_000; n++)
        {
            candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return Path.Combine(folder, $"{stem}_{Guid.NewGuid():N}{extension}");
    }

    private static void TryDelete(string? path)
    {
        if (path == null) return;
        // Best-effort cleanup must never mask the real error that triggered it.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* nothing more to do */ }
    }
}
