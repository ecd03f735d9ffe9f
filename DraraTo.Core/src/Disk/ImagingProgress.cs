namespace DraraTo.Core.Disk;

/// <summary>Snapshot of imaging progress for the UI and logs.</summary>
public sealed record ImagingProgress(
    ImagingPhase Phase,
    long Position,      // bytes processed so far in the phase
    long Total,         // total bytes for the phase
    long RescuedBytes,
    long BadBytes)
{
    /// <summary>
    /// The fraction counts rescued bytes, not Position, so bad bytes do not add to progress; it
    /// stays between 0 and 1 and is 0 when Total is 0.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)RescuedBytes / Total, 0, 1) : 0;
}

public sealed record ImagingResult(
    string ImagePath,
    long Length,
    long RescuedBytes,
    long BadBytes,
    IReadOnlyList<(long Offset, long Length)> BadRanges);
