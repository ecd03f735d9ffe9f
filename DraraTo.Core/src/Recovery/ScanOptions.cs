namespace DraraTo.Core.Recovery;

/// <summary>What one scan looks for and how thoroughly.</summary>
/// <param name="DeepScan">Also carve the raw sectors by file signature.</param>
/// <param name="Categories">File categories to keep; null keeps every category.</param>
/// <param name="Keyword">Keep only files whose name contains this text (any case); null keeps all.</param>
/// <param name="CarveUnallocatedOnly">Carve only the clusters the file system marks free.</param>
/// <param name="VerifyContent">The source likely erases deleted data (TRIM, or an image of such a
/// drive), so found files are checked for content that is gone.</param>
/// <param name="FilterSystemPaths">Leave out the operating system's own folders.</param>
/// <param name="FolderScope">A folder the user chose to scan; its existing files are listed too.</param>
public sealed record ScanOptions(
    bool DeepScan,
    IReadOnlySet<FileCategory>? Categories = null,
    string? Keyword = null,
    bool CarveUnallocatedOnly = false,
    bool VerifyContent = false,
    bool FilterSystemPaths = false,
    string? FolderScope = null)
{
    /// <summary>Folders of the operating system that hold nothing a user lost.</summary>
    private static readonly string[] SystemFolders =
        [@"\Windows", @"\Program Files", @"\Program Files (x86)", @"\ProgramData", @"\System Volume Information", @"\$Extend"];

    /// <summary>Also list deleted files that Windows restore points still hold (live volumes only).</summary>
    public bool IncludeShadowCopies { get; init; } = true;

    /// <summary>True when <paramref name="file"/> passes the category, name and system-folder filters.</summary>
    public bool Accepts(RecoveredFile file)
    {
        if (Categories != null && !Categories.Contains(file.Category)) return false;
        if (!string.IsNullOrEmpty(Keyword) && !file.Name.Contains(Keyword, StringComparison.OrdinalIgnoreCase)) return false;
        if (FilterSystemPaths && SystemFolders.Any(folder =>
                file.FolderPath.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || file.FolderPath.StartsWith(folder + @"\", StringComparison.OrdinalIgnoreCase)))
            return false;
        return true;
    }
}
