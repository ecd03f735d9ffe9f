namespace DraraTo.App.Services;

/// <summary>
/// What the Home page's "Recent scans" cards show of a saved scan, read from the head of its
/// .tpscan file without loading the file list.
/// </summary>
/// <param name="TargetName">Display name of the drive or image that was scanned.</param>
/// <param name="CreatedUtc">When the scan finished.</param>
/// <param name="DeepScan">Whether it was a deep scan.</param>
/// <param name="FileCount">Number of files found.</param>
/// <param name="TotalBytes">Their combined size.</param>
/// <param name="SessionPath">Full path of the .tpscan file.</param>
public sealed record SessionInfo(
    string TargetName,
    DateTime CreatedUtc,
    bool DeepScan,
    int FileCount,
    long TotalBytes,
    string SessionPath);
