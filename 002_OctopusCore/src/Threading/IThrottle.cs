/*
 * Contracts for a throttle and a named cluster-wide mutex, each in sync and async form. Every call
 * returns an IDisposable handle, takes a cancellation token, and accepts an optional task log that
 * defaults to null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Threading
{
    public interface IThrottle
    {
        IDisposable Wait(CancellationToken cancellationToken, ITaskLog? taskLog = null);
        Task<IDisposable> WaitAsync(CancellationToken cancellationToken, ITaskLog? taskLog = null);
    }

    public interface IThrottledClusterWideMutex
    {
        IDisposable Acquire(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog? taskLog = null);
        Task<IDisposable> AcquireAsync(string name, string waitMessage, CancellationToken cancellationToken, ITaskLog? taskLog = null);
    }
}
