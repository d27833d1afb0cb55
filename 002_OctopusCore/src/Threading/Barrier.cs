namespace Octopus.Core.Threading;

/// <summary>
/// A barrier represents a state that some code may need to wait for before continuing execution.
/// </summary>
public abstract class Barrier : IDisposable
{
    private readonly object barrierLock = new();
    private TaskCompletionSource barrierTaskSource = CreateTaskCompletionSource();

    /// <summary>
    /// Asynchronously waits for the barrier to be released.
    /// </summary>
    public async Task Wait(CancellationToken cancellationToken)
    {
        // Waits for the next Release after this source is read; earlier releases are not
        // remembered.
        await barrierTaskSource.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Releases all waiters immediately.
    /// </summary>
    public void Release()
    {
        lock (barrierLock)
        {
            // Swapping first means a woken waiter that calls Wait again blocks on the new source
            // instead of passing straight through.
            var oldBarrier = barrierTaskSource;
            barrierTaskSource = CreateTaskCompletionSource(); // create the new barrier BEFORE releasing waiters
            oldBarrier.SetResult();
        }
    }

    private static TaskCompletionSource CreateTaskCompletionSource()
    {
        // Waiters resume on the thread pool, not inside SetResult while the lock is held.
        return new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Releases any waiters on this barrier
    /// </summary>
    public void Dispose()
    {
        // Only releases waiters; the barrier can still be used afterwards.
        Release();
    }

    public sealed class NewEventsMightExist : Barrier;
    public sealed class NewEventsAreKnownToExist : Barrier;
}
