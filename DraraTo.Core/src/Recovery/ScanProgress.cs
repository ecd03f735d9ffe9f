namespace DraraTo.Core.Recovery;

/// <summary>Where a scan stands: its phase, a position within that phase and the files found so far.</summary>
public sealed record ScanProgress(ScanPhase Phase, long Current, long Total, string Message, int FilesFound = 0)
{
    /// <summary>Share of the phase done, or null when the phase has no known total.</summary>
    public double? Fraction => Total > 0 ? (double)Current / Total : null;
}
