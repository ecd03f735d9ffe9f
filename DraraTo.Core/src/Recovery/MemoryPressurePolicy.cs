using System;

namespace DraraTo.Core.Recovery;

/// <summary>Decides when low physical or commit memory should pause background work,
/// and when there is enough headroom to resume.</summary>
public sealed class MemoryPressurePolicy
{
    private const long MiB = 1024 * 1024;
    private int _lowSamples;
    /// <summary>
    /// One thirty-third of total memory, kept within 512 to 1024 MiB; 16 GiB gives about 496 MiB,
    /// raised to 512.
    /// </summary>
    public static long Threshold(long total) => Math.Clamp(total / 33, 512 * MiB, 1024 * MiB);
    public static bool CanResume(long total, long available, long commitAvailable)
        => total > 0 && available >= Threshold(total) * 3 / 2 && commitAvailable >= 384 * MiB;
    public bool Observe(long total, long available, long commitAvailable)
    {
        // Inconsistent readings reset the streak and never pause.
        if (total <= 0 || available < 0 || available > total || commitAvailable < 0) { _lowSamples = 0; return false; }
        var low = available < Threshold(total) || commitAvailable < 256 * MiB;
        _lowSamples = low ? Math.Min(2, _lowSamples + 1) : 0;
        // Below 128 MiB pauses at once; otherwise two low samples in a row are needed.
        return available < 128 * MiB || commitAvailable < 128 * MiB || _lowSamples >= 2;
    }
}
