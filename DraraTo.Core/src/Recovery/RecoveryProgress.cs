namespace DraraTo.Core.Recovery;

/// <summary>
/// Progress of a recovery run, counted in files and in bytes, with the file currently being saved.
/// </summary>
public sealed record RecoveryProgress(
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    string CurrentFile);
