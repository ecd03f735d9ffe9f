namespace DraraTo.Core.Carving;

/// <summary>
/// A candidate recovered from raw content.
/// </summary>
public sealed record CarvedFile(
    FileSignature Signature,
    long StartOffset,
    long Length,
    bool Exact,            // length was measured by walking the format, not just a max size
    string Extension,      // corrected extension, e.g. .mts instead of .ts
    string? Notes)
{
    /// <summary>
    /// The intact pieces of this file when it isn't one stretch. Null
    /// when it's a single run. SourceOffset on these is absolute on the device;
    /// StartOffset is the first of them.
    /// </summary>
    public IReadOnlyList<CarvedExtent>? Extents { get; init; }

    /// <summary>
    /// The length was measured by walking the file, not clipped by a size limit or
    /// stopped at a boundary. A ZIP whose directory doesn't quite close still has
    /// a real length; a photo cut off by the next one doesn't.
    /// </summary>
    public bool FinalLength { get; init; }
}
