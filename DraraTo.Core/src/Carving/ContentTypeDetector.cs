using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.Carving;

/// <summary>
/// Names a recovered file after its actual content. Carved files get a real extension
/// from their signature at carve time, but files recovered through the file system
/// often carry a useless one — <c>.tmp</c>, <c>.dat</c>, <c>.bin</c>, <c>.bak</c> —
/// while their bytes are a perfectly good zip, jpeg or database. Inspects the first
/// bytes for a known signature and, when one matches, retags the file accordingly.
/// </summary>
public static class ContentTypeDetector
{
    /// <summary>
    /// Files up to this large are read whole for identification. Bigger files are
    /// not examined.
    /// </summary>
    private const long MaxBytes = 64 * 1024 * 1024;

    /// <summary>Bytes read first, to check for a known header at all.</summary>
    private const int HeaderProbeBytes = 64 * 1024;

    /// <summary>Extensions too poor to discuss the content: plain data, or none at all.</summary>
    private static readonly HashSet<string> AnonymousExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "tmp", "temp", "chk", "bak", "old", "dat", "bin", "wbk", "asd", "$$$", "~",
        "part", "crdownload", "download"
    };

    /// <summary>Whether <see cref="Apply"/> could change this file's name at all.</summary>
    public static bool NeedsDetection(RecoveredFile file) =>
        file.Source != RecoverySource.SignatureCarving   // already named precisely
        && !file.IsEncrypted                              // its bytes are not decoded
        && file.SizeBytes > 0
        && file.SizeBytes <= MaxBytes
        && AnonymousExtensions.Contains(file.Extension);

    /// <summary>
    /// Detects the file's type from its content and, when a signature's measurer
    /// accepts it, retags its name. Returns whether the name changed.
    /// </summary>
    public static bool Apply(RecoveredFile file, IBlockDevice device)
    {
        // HasData is checked separately because a file can pass NeedsDetection yet have no
        // readable data runs.
        if (!NeedsDetection(file) || !file.HasData) return false;

        string? detected;
        try
        {
            // The 64 KiB probe rejects most files before ReadAll loads up to 64 MiB into memory.
            if (!HeaderMatches(ReadPrefix(file, device, HeaderProbeBytes))) return false;
            // Any read failure, including a partial one, leaves the name unchanged rather than
            // guessing.
            detected = Detect(ReadAll(file, device));
        }
        catch (IOException) { return false; }

        if (detected == null) return false;

        var original = file.Name;
        // With an empty extension the whole name is the stem, so "report" becomes "report.zip" and
        // not a trimmed name.
        var stem = file.Extension.Length > 0 ? Path.GetFileNameWithoutExtension(original) : original;
        file.Name = stem + "." + detected;

        var note = $"Type detected from content (saved as \"{original}\").";
        // The original name is kept in Notes so the rename can be traced; earlier notes are
        // preserved.
        file.Notes = string.IsNullOrEmpty(file.Notes) ? note : file.Notes + " " + note;
        return true;
    }

    /// <summary>
    /// Identifies a buffer. Measuring (not just header-matching) matters: an
    /// extension should only be promised when the bytes behind it really are
    /// whole, so a truncated file keeps its original name.
    /// </summary>
    public static string? Detect(byte[] content)
    {
        // Fewer than four bytes cannot hold a header worth trusting, so nothing is detected.
        if (content.Length < 4) return null;

        // Measurement routines expect block-aligned windows; our buffer can start
        // anywhere, so expose it through a memory device.
        using var device = new MemoryBlockDevice(content, 512);
        var reader = new CarveReader(device);

        foreach (var sig in FileSignatureDatabase.All)
        {
            // Other-category signatures are skipped here as in HeaderMatches, so both checks agree
            // on which formats count.
            if (sig.Category == FileCategory.Other) continue;
            if (sig.HeaderOffset + sig.Header.Length > content.Length) continue;
            if (!content.AsSpan(sig.HeaderOffset, sig.Header.Length).SequenceEqual(sig.Header)) continue;

            var m = sig.Measure(reader, 0);
            // The first signature whose measurer succeeds wins, so database order decides between
            // overlapping headers.
            if (m != null) return m.Extension ?? sig.Extension;
        }
        return null;
    }

    /// <summary>
    /// Whether the bytes at the start match ANY signature. Identification itself
    /// reads the whole file, so this cheap prefix test runs first and the heavy
    /// one only for files that really are known.
    /// </summary>
    private static bool HeaderMatches(byte[] prefix) =>
        FileSignatureDatabase.All.Any(s => s.Category != FileCategory.Other
            && s.HeaderOffset + s.Header.Length <= prefix.Length
            && prefix.AsSpan(s.HeaderOffset, s.Header.Length).SequenceEqual(s.Header));

    private static byte[] ReadPrefix(RecoveredFile file, IBlockDevice device, int bytes)
    {
        using var stream = new RecoveredFileStream(file, device);
        // The probe is capped at the stream length, so short files yield a buffer shorter than 64
        // KiB.
        var buffer = new byte[(int)Math.Min(bytes, stream.Length)];
        int total = 0, read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
        // A short read returns only the bytes actually read, so header checks never see trailing
        // zeros.
        return total == buffer.Length ? buffer : buffer[..total];
    }

    private static byte[] ReadAll(RecoveredFile file, IBlockDevice device)
    {
        using var stream = new RecoveredFileStream(file, device);
        // Allocation in one piece relies on NeedsDetection capping SizeBytes at 64 MiB.
        var buffer = new byte[stream.Length];
        int total = 0, read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
        // A stream that ends early fails the read, so Apply keeps the name instead of judging a
        // truncated buffer.
        if (total < buffer.Length) throw new EndOfStreamException("The file's data ends before its length.");
        return buffer;
    }
}
