/*
 * Builds the TargetDiscoveryScope for one planned action asynchronously, reading plan-level
 * details from the discovery context the caller supplies.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface IFROZEN_TargetDiscoveryScopeFactory
    {
        Task<TargetDiscoveryScope> CreateForPlannedAction(
            IExecutionPlanDiscoveryContext context,
            PlannedAction plannedAction,
            CancellationToken cancellationToken);
    }
}
