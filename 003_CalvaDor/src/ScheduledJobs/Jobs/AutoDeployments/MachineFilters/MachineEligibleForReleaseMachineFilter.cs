/*
 * Decides whether a deployment target should still receive a release for an auto-deploy key. It
 * passes at once when any trigger's auto-deploy action asks to redeploy to machines that were
 * already deployed to. Otherwise it queries, inside a unit of work, the latest successful Deploy
 * actions to the target, and passes only if none of them matches the release, project, environment
 * and tenant. Unlike the filters derived from AutoDeployMachineFilter, it is async and takes a
 * target ID rather than an AutoDeployMachine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Releases;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters
{
    public class MachineEligibleForReleaseMachineFilter
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public MachineEligibleForReleaseMachineFilter(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<bool> MeetsCriteria(string deploymentTargetId, AutoDeployKey key, ReleaseId releaseId, IReadOnlyList<ProjectTrigger> triggers, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Triggers whose action is not an AutoDeployAction become null through 'as' and are
            // dropped. With no triggers, or with none asking to redeploy, this is false and the
            // deployment history check runs.
            var shouldRedeployWhenAlreadyDeployed = triggers.Select(trigger => trigger.Action as AutoDeployAction).Where(action => action != null)
                .Any(action => action.ShouldRedeployWhenMachineHasBeenDeployedTo);
            if (shouldRedeployWhenAlreadyDeployed)
                return true;

            if (await ReleaseIsNotCurrentForMachine(deploymentTargetId, key, releaseId, cancellationToken))
                return true;

            LogFailedMatch(deploymentTargetId, key, "the release is already current for the machine", taskLog);
            return false;
        }

        async Task<bool> ReleaseIsNotCurrentForMachine(string deploymentTargetId, AutoDeployKey key, ReleaseId releaseId, CancellationToken cancellationToken)
        {
            var environmentId = key.EnvironmentId;
            var tenantId = key.TenantId;

            // A null release ID throws rather than producing a result, and it does so before any
            // query is made.
            if (releaseId == null)
                throw new System.Exception($"Machine ({deploymentTargetId}) cannot process an empty release id.");

            return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, bool>(async (queryExecutor, ct) =>
            {
                const LatestSuccessfulDeploymentAction deploymentAction = LatestSuccessfulDeploymentAction.Deploy;
                var deploymentsToMachine =
                    await queryExecutor.ListAsync<LatestSuccessfulDeploymentToMachine>(new LatestSuccessfulDeploymentToMachineSpecification(deploymentTargetId,
                        new IEnvironmentSpecification[1] { environmentId }, new[] { tenantId }, new[] { deploymentAction }), ct);
                // The specification already narrows the query by target, environment, tenant and
                // Deploy action. This predicate re-checks environment and tenant and adds release
                // and project. A matching row means the release is already current on the target,
                // so false is returned and the machine is filtered out.
                var deployment = deploymentsToMachine.FirstOrDefault(deployment =>
                    deployment.ReleaseId == releaseId && deployment.ProjectId == key.ProjectId &&
                    deployment.EnvironmentId == environmentId && deployment.TenantId == tenantId);
                return deployment == null;
            }, cancellationToken, "ReleaseIsNotCurrentForMachine");
        }

        static void LogFailedMatch(string deploymentTargetId, AutoDeployKey key, string because, ITaskLog taskLog)
        {
            taskLog.Verbose($"The machine {deploymentTargetId} has been filtered out of the auto-deployment of ({key}) because {because}.");
        }
    }
}
