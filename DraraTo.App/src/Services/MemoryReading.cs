namespace DraraTo.App.Services;

/// <summary>
/// One snapshot of the machine's memory, in bytes, as <see cref="SystemMemory.TryRead"/> takes
/// it. The scan page compares it with the memory-pressure policy; the low-memory dialog shows it.
/// </summary>
/// <param name="Total">Physical memory installed and usable by Windows.</param>
/// <param name="Available">Physical memory free for new use now.</param>
/// <param name="CommitAvailable">What this process can still commit (RAM plus page file).</param>
public readonly record struct MemoryReading(long Total, long Available, long CommitAvailable)
{
    /// <summary>Physical memory in use: total minus available.</summary>
    public long Used => Total - Available;
}
