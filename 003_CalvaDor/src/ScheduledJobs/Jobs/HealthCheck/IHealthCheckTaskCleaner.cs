/*
 * Contract for pruning health check tasks. Two methods keep a given number of tasks and report
 * whether a check is running or recently ran. One is scoped to a machine policy, the other to
 * cloud targets in a space. A third takes no scope and returns no result.
 */
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.Policies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ScheduledJobs.Jobs.HealthCheck;

public interface IHealthCheckTaskCleaner
{
    Task<CleanupResult> DeleteOldHealthChecksForPolicyAndFindWhetherItIsRunningOrRecentlyRan(
        MachinePolicy machinePolicy,
        int numberToKeep,
        CancellationToken cancellationToken);

    Task<CleanupResult> DeleteOldHealthChecksForCloudTargetsAndFindWhetherItIsRunningOrRecentlyRan(
        SpaceId spaceId,
        int numberToKeep,
        CancellationToken cancellationToken);

    Task Delete10ChecksOlderThan30Days(CancellationToken cancellationToken);
}
