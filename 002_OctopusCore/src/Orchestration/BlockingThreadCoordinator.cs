using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Orchestration
{
    /// <summary>
    /// Lets callers wait on a string key until it is pulsed, times out, is cancelled or the
    /// coordinator is disposed.
    /// </summary>
    sealed class BlockingThreadCoordinator : IBlockingThreadCoordinator
    {
        readonly TimeProvider timeProvider;
        readonly ConcurrentDictionary<string, AutoResetEvent> waitHandles;
        readonly TaskCompletionSource finishedTaskCompletionSource;
        /// <summary>
        /// Kept as an int so Dispose can flip it once through Interlocked.Exchange.
        /// </summary>
        volatile int isDisposed;

        public BlockingThreadCoordinator(TimeProvider timeProvider)
        {
            this.timeProvider = timeProvider;
            waitHandles = new ConcurrentDictionary<string, AutoResetEvent>();
            finishedTaskCompletionSource = new TaskCompletionSource();
        }

        public void Pulse(string key)
        {
            if (isDisposed != 0)
                throw new ObjectDisposedException(nameof(BlockingThreadCoordinator));

            // A pulse for a key with no handle is dropped; AutoResetEvent releases only one waiter
            // per Set.
            if (waitHandles.TryGetValue(key, out var waitHandle)) 
                waitHandle.Set();
        }

        public async Task<BlockingThreadCoordinatorResult> Pause(string key, TimeSpan timeout, bool removeKeyOnCompletion, CancellationToken cancellationToken)
        {
            if (isDisposed != 0)
                throw new ObjectDisposedException(nameof(BlockingThreadCoordinator));

            // Waiters on the same key share one event, so each pulse wakes just one of them.
            var waitHandle = waitHandles.GetOrAdd(key, _ => new AutoResetEvent(false));
            var timeoutCompletionSource = new TaskCompletionSource<BlockingThreadCoordinatorResult>();

            // This timer field gets set to null as a form of race-safe double-dispose protection
            ITimer? timedOutTimer = null;

            // Create a ThreadPool.RegisterWaitForSingleObject handle, which will trigger a callback whenever either this key is
            // pulsed, or the optional timeout timer is triggered
            var waitRegistration = ThreadPool.RegisterWaitForSingleObject(waitHandle, (state, _) =>
            {
                // Dispose the timer we've created to cancel it, but clear the local variable in case we're called more than once.
                Interlocked.Exchange(ref timedOutTimer, null)?.Dispose();
                // Now we've disposed of everything, we're safe to tell the awaiting code that everything else is done
                ((TaskCompletionSource<BlockingThreadCoordinatorResult>)state!).TrySetResult(BlockingThreadCoordinatorResult.Pulsed);
            }, timeoutCompletionSource, -1, true);

            // The timer fires once and unregisters the wait so a later pulse cannot complete this
            // call.
            timedOutTimer = timeProvider.CreateTimer(state =>
            {
                Interlocked.Exchange(ref timedOutTimer, null)?.Dispose();
                // Whichever of pulse, timeout or cancel comes first wins; TrySetResult makes the
                // later ones no-ops.
                waitRegistration.Unregister(null);
                ((TaskCompletionSource<BlockingThreadCoordinatorResult>)state!).TrySetResult(BlockingThreadCoordinatorResult.TimedOut);
            }, timeoutCompletionSource, timeout, Timeout.InfiniteTimeSpan);

            await using var cancellationTokenRegistration = cancellationToken.Register(() =>
            {
                //If our callback gets called then disable the timeout (if there is one)
                Interlocked.Exchange(ref timedOutTimer, null)?.Dispose();
                //try to unregister our waitHandle CALLBACK
                //If successfull then set the cancellationcompletionSource as cancelled else (if the unregister attempt fails)
                // the coordinator has gotten triggered i.e. the pulse has been sent and we should not cancel our outer continuation
                if (waitRegistration.Unregister(null))
                {
                    timeoutCompletionSource.TrySetCanceled(cancellationToken);
                }
            });

            try
            {
                // Dispose finishes every pending pause with Disposed, even when its own source has
                // not completed.
                var completedTask = await Task.WhenAny(timeoutCompletionSource.Task, finishedTaskCompletionSource.Task);
                if (completedTask == timeoutCompletionSource.Task)
                    return await timeoutCompletionSource.Task;

                return BlockingThreadCoordinatorResult.Disposed;
            }
            finally
            {
                // Unregisters again so the wait callback cannot fire after we return; repeated
                // calls do no harm.
                waitRegistration.Unregister(null);

                // Removing the key drops the shared handle, so a pulse arriving before the next
                // Pause on this key is lost.
                if (removeKeyOnCompletion) 
                    waitHandles.TryRemove(key, out _);
            }
        }

        public void Dispose()
        {
            // Only the first call completes the finished source; the wait handles are not disposed
            // here.
            if (Interlocked.Exchange(ref isDisposed, 1) != 0)
                return;

            finishedTaskCompletionSource.TrySetResult();
        }
    }
}
