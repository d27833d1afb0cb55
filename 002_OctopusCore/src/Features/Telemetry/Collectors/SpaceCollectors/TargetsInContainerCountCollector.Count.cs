using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public partial class TargetsInContainerCountCollector
    {
        /// <summary>
        /// Counts the targets whose last health check found them running in a container. The flag
        /// lives in the target's JSON, so the targets are streamed and tested in memory; a target
        /// never checked counts as not in a container.
        /// </summary>
        static async Task<int> GetTargetsInContainerCount(IDocumentStore<DeploymentTarget, string> scopedStore, CancellationToken cancellationToken)
        {
            var count = 0;
            await foreach (var target in scopedStore.Query().AsAsyncEnumerable(cancellationToken))
            {
                if (target.IsRunningInContainer == true)
                    count++;
            }

            return count;
        }
    }
}
