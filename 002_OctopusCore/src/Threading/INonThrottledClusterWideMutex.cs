/*
 * A named mutex across the cluster. Acquire returns a disposable handle, while TryAcquire's handle
 * may be null. Keys holds lock names, and each name equals its own identifier through nameof.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Threading
{
    public interface INonThrottledClusterWideMutex
    {
        Task<IDisposable> Acquire(string name, CancellationToken cancellationToken);
        Task<IDisposable?> TryAcquire(string name, CancellationToken cancellationToken);

        public static class Keys
        {
            public const string UserAndTeamCreationAndModification = nameof(UserAndTeamCreationAndModification);
        }
    }
}
