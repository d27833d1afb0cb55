/*
 * A named rate-limiting bucket reporting available and total slots. One bucket may be marked as
 * the default. Wait is cancellable and completes with an IDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Web.Infrastructure.RateLimiting
{
    public interface IRateLimitingBucket
    {
        string Name { get; }
        bool IsDefaultBucket { get; }
        int AvailableSlots { get; }
        int TotalSlots { get; }

        Task<IDisposable> Wait(CancellationToken cancellationToken);
    }
}
