namespace DraraTo.Core.Recovery;

/// <summary>What is worth saving out of a reinstalled Windows' C:\Users.</summary>
public sealed record RescueProfile(
    string UserName,
    string ProfilePath,
    IReadOnlyList<string> Folders,
    long Bytes,
    int Files);
