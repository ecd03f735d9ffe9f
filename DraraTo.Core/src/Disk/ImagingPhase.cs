namespace DraraTo.Core.Disk;

/// <summary>
/// Where a disk imaging run is in its phases.
/// </summary>
public enum ImagingPhase
{
    /// <summary>First pass: copy everything readable, skip anything that fails.</summary>
    Copying,

    /// <summary>Second pass: revisit what was skipped with smaller reads and retries.</summary>
    RetryingSkipped,

    /// <summary>Third pass: zero-fill whatever's genuinely unreadable, keep going.</summary>
    ScrapingBadAreas,

    /// <summary>Done - destination is as good a copy as the source allows.</summary>
    Completed,
}
