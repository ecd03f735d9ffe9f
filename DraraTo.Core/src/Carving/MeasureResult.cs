namespace DraraTo.Core.Carving;

/// <summary>
/// The result of one format's measurer.
/// </summary>
/// <param name="Length">Bytes occupied by the measured object.</param>
/// <param name="Exact">Derived from the format's own length field rather than measured by walking to a trailer.</param>
/// <param name="Extension">Some formats name their own file type; the extension is part of the definition.</param>
/// <param name="Notes">Where lengths are approximate, this says so.</param>
public sealed record MeasureResult(long Length, bool Exact = true, string? Extension = null, string? Notes = null)
{
    /// <summary>
    /// Null for a contiguous file. Set where one signature match is really several
    /// runs of bytes.
    /// </summary>
    public IReadOnlyList<CarvedExtent>? Extents { get; init; }

    /// <summary>
    /// A point a stream's own end marker verifiably proves: its exact length. A
    /// parser that misses or fails its marker gets only a bounded window, which
    /// must never be read as a length the file proves.
    /// </summary>
    public bool FinalLength { get; init; }
}
