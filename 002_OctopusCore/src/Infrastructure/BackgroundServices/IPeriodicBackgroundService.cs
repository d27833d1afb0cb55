using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.BackgroundServices;

public interface IPeriodicBackgroundService
{
    /// <summary>
    /// Read after each DoWork call, so a service can change its cadence based on what it just
    /// found.
    /// </summary>
    TimeSpan NextPollInterval { get; }

    Task DoWork(CancellationToken cancellationToken);
    
    /// <summary>
    /// When this service first starts how long should it wait before calling <see cref="DoWork"/>
    /// </summary>
    TimeSpan StartDelay => TimeSpan.Zero;
}
