/*
 * Exposes a worker and can be disposed either synchronously or asynchronously.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines;

namespace CalvaDor.Orchestration.Workers
{
    public interface IReleaseWorkersIfILeaseThem : IAsyncDisposable, IDisposable
    {
        ExecutionsWorker Worker { get; }
    }
}
