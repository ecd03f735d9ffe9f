using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.App.Services;

/// <summary>
/// Everything the Scan button commits to: which source to read, how thorough to be, and which
/// <see cref="FileCategory"/>s to include.
/// </summary>
/// <param name="Categories">The categories to include; null includes every category.</param>
/// <param name="Keyword">Part of a file name to look for; null looks for every name.</param>
/// <param name="FolderFilter">Optional folder the scan is restricted to.</param>
public sealed record ScanRequest(
    ScanTarget Target,
    bool DeepScan,
    bool CarveUnallocatedOnly,
    IReadOnlySet<FileCategory>? Categories,
    string? Keyword,
    string? FolderFilter = null);
