using DraraTo.Core.Recovery;

namespace DraraTo.Core.Carving;

/// <summary>
/// One carvable format: the header bytes that mark its start (at <paramref name="HeaderOffset"/>
/// from the file start), the largest size it may take, and the measurer that finds its length.
/// </summary>
public sealed record FileSignature(
    FileCategory Category,
    string Extension,
    byte[] Header,
    int HeaderOffset,
    long MaxSizeBytes,
    Func<CarveReader, long, MeasureResult?> Measure)
{
    /// <summary>What the format is, in words, for lists of the formats the carver knows.</summary>
    public string Description { get; init; } = "";
}
