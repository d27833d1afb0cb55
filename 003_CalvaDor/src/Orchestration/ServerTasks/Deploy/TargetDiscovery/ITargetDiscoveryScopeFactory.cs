/*
 * Builds the target discovery scope for one planned action from an execution plan discovery
 * context, asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;

public interface ITargetDiscoveryScopeFactory
{
    Task<TargetDiscoveryScope> CreateForPlannedAction(IExecutionPlanDiscoveryContext context, PlannedAction plannedAction, CancellationToken cancellationToken);
}
