namespace DraraTo.Core.Recovery;

/// <summary>What is worth saving out of a reinstalled Windows' C:\Users.</summary>
public sealed record RescueProfile(
    string UserName,
    string ProfilePath,
    IReadOnlyList<string> Folders,
    long Bytes,
    int Files);

/// <summary>
/// The totals are carried beside the running counts so a caller can show a fraction, e.g. 512 of
/// 2048 bytes is 25%.
/// </summary>
public sealed record RescueProgress(
    long BytesCopied,
    long BytesTotal,
    int FilesCopied,
    int FilesTotal,
    string CurrentFile);

/// <summary>
/// Files that failed are listed by name so one failure does not end the whole rescue.
/// </summary>
public sealed record RescueResult(int FilesCopied, long BytesCopied, IReadOnlyList<string> Failed);
