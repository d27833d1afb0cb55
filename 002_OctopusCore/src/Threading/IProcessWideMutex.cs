/*
 * A named lock within one process, acquired synchronously or asynchronously and returned as a
 * disposable handle. Overloads take a wait message, and every call takes a task log.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Threading
{
    public interface IProcessWideMutex
    {
        IDisposable Acquire(string name, CancellationToken cancellationToken, ITaskLog taskLog);
        IDisposable Acquire(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog);
        Task<IDisposable> AcquireAsync(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog taskLog);
    }
}
