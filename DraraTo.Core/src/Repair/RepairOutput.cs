namespace DraraTo.Core.Repair;

/// <summary>
/// Shared output-handling for the repair tools. Every repair writes a new file
/// next to the original (or to a chosen path) and never touches the original:
/// recovered data is evidence, and a repair that can't be proven correct must
/// not overwrite it.
/// </summary>
internal static class RepairOutput
{
    /// <summary>
    /// Writes via a temporary file and an atomic move, so an interrupted or
    /// disk-full repair can never leave a truncated file in place of the
    /// result. Returns the final path.
    /// </summary>
    public static string Write(string damagedPath, string? requestedPath, string defaultName,
        Action<FileStream> write, CancellationToken ct = default)
    {
        var original = Path.GetFullPath(damagedPath);
        var target = requestedPath != null
            ? Path.GetFullPath(requestedPath)
            : Path.Combine(Path.GetDirectoryName(original)!, defaultName);

        // The comparison ignores case so that on case-insensitive file systems a differently cased
        // path to the original is still refused.
        if (target.Equals(original, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choose a different output path; the original file must be preserved.");

        if (requestedPath == null)
        {
            var dir = Path.GetDirectoryName(target)!;
            var stem = Path.GetFileNameWithoutExtension(target);
            var ext = Path.GetExtension(target);
            var n = 1;
            // Default names get " (1)", " (2)" and so on until free; a chosen path is never
            // renamed but refused when taken.
            while (File.Exists(target) || Directory.Exists(target))
                target = Path.Combine(dir, $"{stem} ({n++}){ext}");
        }
        else if (File.Exists(target) || Directory.Exists(target))
        {
            throw new IOException("The repair destination already exists. Choose a new file name.");
        }

        // A random suffix keeps concurrent repairs to the same target from sharing a temporary
        // file.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            ct.ThrowIfCancellationRequested();
            using (var stream = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                ct.ThrowIfCancellationRequested();
                // Flushing to disk before the move makes sure the renamed file holds the full
                // data, not cached bytes.
                stream.Flush(flushToDisk: true);
            }
            // With overwrite off, a file created at the target since the existence check makes the
            // move fail instead of being replaced.
            File.Move(temp, target, overwrite: false);
            return target;
        }
        finally
        {
            // The temporary file is deleted on every path; after a successful move it no longer
            // exists, and cleanup failures are ignored so they cannot hide the real outcome.
            try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
