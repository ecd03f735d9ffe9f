namespace DraraTo.Core.Disk;

/// <summary>
/// Health snapshot of one physical disk: its identity, the status Windows reports for it,
/// and the reliability counters (temperature, wear, power-on hours, error counts) where the
/// drive provides them.
/// </summary>
public sealed record DriveHealth(
    int DiskNumber,
    string Model,
    string Serial,
    string Firmware,
    string Bus,
    string Media,
    long SizeBytes,
    string WindowsStatus,
    bool CountersAvailable,
    int? TemperatureC,
    int? TemperatureMaxC,
    int? WearPercent,
    long? PowerOnHours,
    long? StartStopCycles,
    long? ReadErrorsTotal,
    long? ReadErrorsUncorrected,
    long? WriteErrorsTotal,
    long? WriteErrorsUncorrected)
{
    /// <summary>
    /// Provider-provided life-remaining only: when the drive gives no wear counter,
    /// this stays null rather than being guessed from power-on hours or error counts.
    /// </summary>
    public int? HealthPercent => WearPercent is { } wear ? Math.Clamp(100 - wear, 0, 100) : null;

    public HealthLevel Level
    {
        get
        {
            // Uncorrected read or write errors mark the drive bad whatever Windows reports for it.
            if (WindowsStatus == "Unhealthy"
                || ReadErrorsUncorrected > 0 || WriteErrorsUncorrected > 0)
                return HealthLevel.Bad;
            if (WindowsStatus == "Warning"
                || HealthPercent is <= 10 || TemperatureC is >= 70)
                return HealthLevel.Caution;
            // A status string other than the three checked yields Unknown rather than Good.
            return WindowsStatus == "Healthy" ? HealthLevel.Good : HealthLevel.Unknown;
        }
    }
}
