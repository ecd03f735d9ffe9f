using DraraTo.Core.Recovery;

namespace DraraTo.Core.Disk;

/// <summary>
/// Decorator that makes every read wait while the recovery is paused and aborts reads when the
/// cancellation token fires. FAT12/16's root directory is a fixed region with no chain to
/// follow, so it can't otherwise be skipped by cluster traversal — this is the only place the
/// read can be gated generically. Metadata (boot sector/FAT) reads also pass through here;
/// that's an acceptable tradeoff since pause/cancel is rare.
/// </summary>
public sealed class PausingBlockDevice(IBlockDevice inner, PauseGate pause, CancellationToken token) : IBlockDevice
{
    public long Length => inner.Length;
    public int SectorSize => inner.SectorSize;
    public long BadSectorCount => inner.BadSectorCount;

    public int Read(long offset, Span<byte> buffer)
    {
        // Checked before waiting so a cancelled read fails at once even if not paused; Wait also
        // takes the token so a paused read wakes on cancel.
        token.ThrowIfCancellationRequested();
        pause.Wait(token);
        return inner.Read(offset, buffer);
    }
    public bool TryReadOnce(long offset, Span<byte> buffer, out int read)
    {
        token.ThrowIfCancellationRequested();
        pause.Wait(token);
        return inner.TryReadOnce(offset, buffer, out read);
    }

    public void Dispose() => inner.Dispose();
}
