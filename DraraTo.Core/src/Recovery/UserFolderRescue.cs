using System.IO;
using System.Security.Cryptography;

namespace DraraTo.Core.Recovery;

/// <summary>Finds the personal folders of Windows user profiles on a volume and copies them elsewhere.</summary>
public static class UserFolderRescue
{
    /// <summary>The folders every Windows profile carries.</summary>
    public static readonly string[] PersonalFolders =
        ["Desktop", "Documents", "Pictures", "Videos", "Music", "Downloads", "Favorites", "OneDrive"];

    /// <summary>
    /// Matched case-insensitively, as Windows folder names are; these profiles hold no personal
    /// documents and are never offered.
    /// </summary>
    private static readonly HashSet<string> SystemProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default", "Default User", "Public", "All Users", "defaultuser0", "WDAGUtilityAccount",
    };

    /// <summary>
    /// Returns an empty list when the volume has no Users folder; profiles with none of the
    /// personal folders present are left out.
    /// </summary>
    public static IReadOnlyList<RescueProfile> FindProfiles(string volumeRoot)
    {
        string usersPath = Path.Combine(volumeRoot, "Users");
        var profiles = new List<RescueProfile>();
        if (!Directory.Exists(usersPath)) return profiles;

        foreach (string profile in SafeDirectories(usersPath))
        {
            string name = Path.GetFileName(profile);
            if (SystemProfiles.Contains(name)) continue;
            var folders = PersonalFolders.Select(f => Path.Combine(profile, f))
                                         .Where(Directory.Exists).ToList();
            if (folders.Count == 0) continue;

            // Sizes are a snapshot taken at scan time; an unreadable file counts but adds zero
            // bytes.
            long bytes = 0; int count = 0;
            // Enumerate once; sizing and counting walk the same tree with the same options.
            foreach (string file in folders.SelectMany(SafeFiles))
            {
                count++;
                bytes += SafeLength(file);
            }
            profiles.Add(new RescueProfile(name, profile, folders, bytes, count));
        }
        return profiles;
    }

    /// <summary>
    /// Copies the selected profile to <paramref name="destination"/>, preserving the tree.
    /// Existing files are never overwritten: a changed file gets a numbered name, so two
    /// snapshots of the same document both survive instead of one silently clobbering the other.
    /// </summary>
    public static RescueResult Copy(RescueProfile profile, string destination,
        IProgress<RescueProgress>? progress = null, CancellationToken ct = default,
        bool requireDifferentDisk = true)
    {
        // Copying a profile onto its own disk is the single worst thing this tool can do: it
        // writes fresh files across exactly the clusters deleted photos and documents still
        // occupy, permanently destroying the only data that was recoverable.
        string source = Path.GetFullPath(profile.ProfilePath).TrimEnd(Path.DirectorySeparatorChar);
        // Trimming the trailing separator lets "D:\Rescue\" and "D:\Rescue" compare equal and
        // keeps the prefix test below from missing nested paths.
        string destinationRoot = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        // The separator appended to the source stops "C:\Users\Ann2" from matching as a child of
        // "C:\Users\Ann".
        if (destinationRoot.Equals(source, StringComparison.OrdinalIgnoreCase)
            || destinationRoot.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The rescue destination must be outside the source profile.");

        if (requireDifferentDisk)
        {
            string? sourceDrive = SourceDriveGuard.VolumeLetterOf(source);
            string? targetDrive = SourceDriveGuard.VolumeLetterOf(destinationRoot);
            // An unresolvable drive on either side is refused too, so an unknown volume can never
            // pass as a different disk.
            if (sourceDrive == null || targetDrive == null
                || sourceDrive.Equals(targetDrive, StringComparison.OrdinalIgnoreCase))
                throw new IOException(
                    "Save the rescued files to a different physical disk. Copying onto the "
                    + "source disk overwrites deleted data that is still recoverable.");
        }

        // The file list is fixed up front so the total and the count reported in progress stay
        // stable while copying.
        var files = profile.Folders
            .SelectMany(folder => SafeFiles(folder).Select(file => (Folder: folder, File: file))).ToList();
        long total = files.Sum(p => SafeLength(p.File));
        long copied = 0;
        int done = 0;
        var failures = new List<string>();
        var buffer = new byte[1024 * 1024];

        foreach (var (_, file) in files)
        {
            ct.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(profile.ProfilePath, file);
            // Guards against a relative path that climbs out of the profile, which would let the
            // combined target land outside the destination folder.
            if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar))
                throw new IOException("The selected file lies outside the source profile.");
            // The user name is sanitised because it becomes a directory name under the
            // destination.
            string target = Path.Combine(destination, FileRecoveryWriter.SanitizeName(profile.UserName), relative);
            progress?.Report(new RescueProgress(copied, total, done, files.Count, relative));

            string? temp = null;
            try
            {
                long length = SafeLength(file);
                // An identical copy already present counts as done, so rerunning a rescue resumes
                // rather than duplicating every file.
                if (File.Exists(target) && new FileInfo(target).Length == length
                    && SameContent(file, target, ct))
                {
                    copied += length;
                    done++;
                    continue;
                }
                if (File.Exists(target) || Directory.Exists(target))
                {
                    string original = target;
                    int n = 1;
                    // Probes "name (1).ext", "name (2).ext" and so on until a free name is found;
                    // a directory of the same name also forces a new name.
                    while (File.Exists(target) || Directory.Exists(target))
                    {
                        target = Path.Combine(Path.GetDirectoryName(original)!,
                            $"{Path.GetFileNameWithoutExtension(original)} ({n}){Path.GetExtension(original)}");
                        n++;
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                // The random suffix keeps concurrent or retried copies of the same target from
                // sharing a temporary file.
                temp = $"{target}.{Guid.NewGuid():N}.tmp";
                long fileWritten = 0;
                // Sharing read, write and delete lets files that other applications hold open
                // still be copied.
                using (var input = new FileStream(file, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, buffer.Length))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, buffer.Length))
                {
                    long expected = input.Length;
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, n);
                        fileWritten += n;
                        progress?.Report(new RescueProgress(copied + fileWritten, total, done, files.Count, relative));
                    }
                    // A busy file can change mid-copy; an under-read would otherwise be silent truncation.
                    if (fileWritten != expected)
                        throw new IOException("The source file changed length during copying; retry after closing applications using it.");
                    // Flushing to disk before the rename means a visible target is never backed by
                    // unwritten data.
                    output.Flush(true);
                }
                ct.ThrowIfCancellationRequested();
                File.SetLastWriteTime(temp, File.GetLastWriteTime(file));
                // Fails rather than replaces if another process touched the name meanwhile.
                File.Move(temp, target, overwrite: false);
                // Cleared only after the move succeeds, so the finally block deletes the temporary
                // file on every failure path.
                temp = null;
                copied += fileWritten;
                done++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Per-file failures are collected and the loop continues; cancellation is not
                // caught here and ends the whole copy.
                failures.Add(relative + ": " + ex.Message);
            }
            finally
            {
                // A locked source or a read error must not strand a partial clone at the
                // destination as though it were a recovered file.
                if (temp != null) { try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
            }
        }

        progress?.Report(new RescueProgress(copied, total, done, files.Count, ""));
        return new RescueResult(done, copied, failures);
    }

    private static bool SameContent(string source, string target, CancellationToken ct)
    {
        byte[] Hash(string path)
        {
            using var stream = File.OpenRead(path);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 1024];
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                hash.AppendData(buffer, 0, n);
            }
            return hash.GetHashAndReset();
        }
        // Both files are hashed in full with SHA-256; called only when the lengths already match.
        return CryptographicOperations.FixedTimeEquals(Hash(source), Hash(target));
    }

    private static IEnumerable<string> SafeDirectories(string path)
    {
        // Lists only the top level; an unreadable Users folder yields no profiles instead of
        // throwing.
        try { return Directory.GetDirectories(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>Files under a root, skipping reparse points so a junction loop cannot hang the scan.</summary>
    private static IEnumerable<string> SafeFiles(string root)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline,
        };
        return new DirectoryInfo(root).EnumerateFiles("*", options).Select(f => f.FullName);
    }

    private static long SafeLength(string file)
    {
        // An unreadable file reports zero length instead of aborting the scan or the copy.
        try { return new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }
}
