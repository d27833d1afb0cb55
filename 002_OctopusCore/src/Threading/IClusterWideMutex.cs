/*
 * Acquire takes a name, a wait message and a cancellation token, and returns an IDisposable.
 */
using System;

namespace Octopus.Core.Threading
{
    public interface IClusterWideMutex
    {
        IDisposable Acquire(string name, string waitMessage, System.Threading.CancellationToken cancellationToken);
    }
}
