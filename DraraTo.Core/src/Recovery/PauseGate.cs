/*
 * Lets a controller pause worker threads that call Wait at checkpoints. Pause creates a pending
 * completion source, and Wait blocks on it until Resume completes it or the token is cancelled.
 * Repeated Pause calls keep the same source, and IsPaused reports whether one is pending.
 */
namespace DraraTo.Core.Recovery;

public sealed class PauseGate
{
    private readonly object _sync = new();
    private TaskCompletionSource? _resume;

    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _resume is not null;
            }
        }
    }

    public void Pause()
    {
        lock (_sync)
        {
            _resume ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        TaskCompletionSource? resume;
        lock (_sync)
        {
            resume = _resume;
            _resume = null;
        }
        resume?.TrySetResult();
    }

    public void Wait(CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task? resume;
            lock (_sync)
            {
                resume = _resume?.Task;
            }
            if (resume is null)
            {
                return;
            }
            // After waking, the loop checks again, because another Pause may start before this
            // waiter runs.
            resume.WaitAsync(cancellationToken).GetAwaiter().GetResult();
        }
    }
}
