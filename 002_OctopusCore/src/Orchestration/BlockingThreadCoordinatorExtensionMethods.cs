/*
 * Convenience overload of the coordinator's Pause that always passes false for
 * removeKeyOnCompletion, so the key's wait handle stays registered after pausing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Orchestration
{
    public static class BlockingThreadCoordinatorExtensionMethods
    {
        public static Task<BlockingThreadCoordinatorResult> Pause(this IBlockingThreadCoordinator coordinator, string key, TimeSpan timeout, CancellationToken cancellationToken)
            => coordinator.Pause(key, timeout, false, cancellationToken);
    }
}
