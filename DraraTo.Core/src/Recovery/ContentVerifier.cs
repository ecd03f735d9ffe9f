using System.IO;

namespace DraraTo.Core.Recovery;

/// <summary>
/// Decides whether a file still has real content behind it.
///
/// A file can survive deletion as metadata only: its MFT record, its path, its timestamps -
/// everything a recovery tool lists - while its sectors have already been returned to the
/// drive for reuse. Drives that honour the delete command (TRIM on SSDs) erase those sectors,
/// so the listing can hold files that can no longer be got back.
///
/// Reading the start of the file's data settles it: a file whose data reads back as all
/// zeros is marked as erased, so the list shows which records are actually recoverable.
/// </summary>
public static class ContentVerifier
{
    /// <summary>Put in front of a file's notes, so a user understands what they are looking at.</summary>
    public const string ErasedNote =
        "Content erased: the drive has already cleared this file's blocks (SSD TRIM). Nothing is left to recover.";

    /// <summary>
    /// Reads the start of every verifiable file and downgrades anything that is now
    /// all-zero to <see cref="RecoveryConfidence.Poor"/>.
    ///
    /// Marking beats hiding: the files stay in the list, with the reason in their notes.
    /// </summary>
    public static int Verify(Disk.IBlockDevice device, IReadOnlyList<RecoveredFile> files,
        IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        int marked = 0;
        var block = new byte[4096];

        for (int i = 0; i < files.Count; i++)
        {
            // Every 1024 files, cancellation is checked and progress is reported, to keep the
            // per-file cost low.
            if ((i & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(new ScanProgress(ScanPhase.ResolvingPaths, i, files.Count,
                    "Checking which files still have their content", files.Count));
            }

            var file = files[i];
            // Carved files have no in-volume clusters to check. Anything already flagged Poor
            // is out of reach for another reason; leave that reason intact.
            if (file.Source == RecoverySource.SignatureCarving) continue;
            if (file.SizeBytes <= 0 || file.ClusterSize <= 0) continue;
            // A file already at Poor keeps its existing reason; it is also never counted twice.
            if (file.Confidence == RecoveryConfidence.Poor) continue;

            // The first cluster of the first real data run is where the content starts.
            ClusterRun first = default, last = default;
            bool hasFirst = false;
            foreach (var run in file.DataRuns)
            {
                if (run.IsSparse || run.ClusterCount <= 0) continue;
                if (!hasFirst) { first = run; hasFirst = true; }
                last = run;
            }
            // With no non-sparse run there is nothing on disk to test, so the file is left
            // unmarked.
            if (!hasFirst || !IsZero(device, file, first, block))
                continue;   // content still there, or layout unknown

            // A fragmented file can have its first fragment cleared while a later one still
            // carries data; such a file is left as it is.
            if (last != first && !IsZero(device, file, last, block))
                continue;

            file.Confidence = RecoveryConfidence.Poor;
            // The erased note goes first so it is what a user reads before any older note.
            file.Notes = string.IsNullOrEmpty(file.Notes)
                ? ErasedNote
                : ErasedNote + " " + file.Notes;
            marked++;
        }

        progress?.Report(new ScanProgress(ScanPhase.ResolvingPaths, files.Count, files.Count,
            "Checking which files still have their content", files.Count));
        return marked;
    }

    /// <summary>Reads the start of a cluster run (at most 4096 bytes, one cluster or the file size) from the device and returns true if the bytes read are all zero; returns false on IO errors, on an empty read or if any non-zero byte is seen.</summary>
    private static bool IsZero(Disk.IBlockDevice device, RecoveredFile file, ClusterRun run, byte[] block)
    {
        // The start of the run is enough to decide whether its content is gone.
        int len = (int)Math.Min(block.Length, Math.Min(file.ClusterSize, Math.Max(1, file.SizeBytes)));
        int n;
        try
        {
            n = device.Read(file.ClusterBaseOffset + run.StartCluster * file.ClusterSize,
                block.AsSpan(0, len));
        }
        catch (IOException)
        {
            return false;   // could not read the cluster: leave the file untouched
        }
        // An empty read counts as not zero, so a read that returns nothing never marks a file
        // erased.
        return n > 0 && block.AsSpan(0, n).IndexOfAnyExcept((byte)0) < 0;
    }
}
