namespace DraraTo.Core.Recovery;

/// <summary>
/// Files that failed are listed by name so one failure does not end the whole rescue.
/// </summary>
public sealed record RescueResult(int FilesCopied, long BytesCopied, IReadOnlyList<string> Failed);
