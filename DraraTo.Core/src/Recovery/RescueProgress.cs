namespace DraraTo.Core.Recovery;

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
