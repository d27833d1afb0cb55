using CalvaDor.Extensibility.HostServices.Diagnostics;
using Nito.Disposables;

namespace Octopus.Core.Threading
{
    /// <summary>
    /// Named locks shared by every instance in this process (the container gives a new instance per
    /// dependency, so the names live in one static provider). When a name is already held, the wait
    /// message goes to the task log before waiting.
    /// </summary>
    public class ProcessWideMutex : IProcessWideMutex
    {
#pragma warning disable CS0618 // the one instance of this process
        static readonly NodeWideNamedMutexProvider Mutexes = new();
#pragma warning restore CS0618

        public IDisposable Acquire(string name, CancellationToken cancellationToken, ITaskLog taskLog)
            => Acquire(name, $"Waiting for another operation holding '{name}' to finish.", cancellationToken, taskLog);

        public IDisposable Acquire(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog)
        {
            var held = Mutexes.TryAcquire(name, TimeSpan.Zero, cancellationToken);
            if (held == null)
            {
                taskLog?.Info(waitMessage);
                held = Mutexes.TryAcquire(name, Timeout.InfiniteTimeSpan, cancellationToken);
            }

            return new AnonymousDisposable(held!.Release);
        }

        public async Task<IDisposable> AcquireAsync(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog)
        {
            var held = await Mutexes.TryAcquireAsync(name, TimeSpan.Zero, cancellationToken);
            if (held == null)
            {
                taskLog?.Info(waitMessage);
                held = await Mutexes.TryAcquireAsync(name, Timeout.InfiniteTimeSpan, cancellationToken);
            }

            return new AnonymousDisposable(held!.Release);
        }
    }
}
