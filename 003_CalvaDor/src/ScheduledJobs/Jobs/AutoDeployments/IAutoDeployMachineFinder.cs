/*
 * Contract that returns the auto-deploy machines triggered between two event auto-ids; either
 * bound may be null.
 */
using System.Threading.Tasks;
using Octopus.Core.Model.AutoDeploy;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IAutoDeployMachineFinder
{
    Task<IReadOnlyCollection<AutoDeployMachine>> GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(
        long? fromAutoId,
        long? toAutoId,
        CancellationToken cancellationToken);
}
