/*
 * A persistence concurrency lock. Sync or async acquisition returns an IDisposable handle to
 * dispose when done.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Persistence.Database
{
    public interface IPersistenceConcurrencyLock
    {
        IDisposable Acquire();
        Task<IDisposable> AcquireAsync(CancellationToken cancellationToken);
    }
}
