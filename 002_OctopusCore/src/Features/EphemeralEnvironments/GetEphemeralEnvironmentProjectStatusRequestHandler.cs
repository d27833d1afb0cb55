/*
 * Answers a mediator request for the status of one project within one ephemeral environment.
 * Handle loads the environment and the project by id with GetAsync, with no null checks of its
 * own. It reports NotConnected when the project is not attached to the environment. Otherwise it
 * translates the environment's internal status for that project into the matching message-contract
 * value.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    [UsedImplicitly]
    public class GetEphemeralEnvironmentProjectStatusRequestHandler : IHandleRequest<GetEphemeralEnvironmentProjectStatusRequest, GetEphemeralEnvironmentProjectStatusResponse>
    {
        /// <summary>
        /// Both stores are read-only because this handler only reads.
        /// </summary>
        private readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Environments.EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentStore;
        private readonly IReadOnlyDocumentStore<global::Octopus.Core.Model.Projects.Project, string> projectStore;

        public GetEphemeralEnvironmentProjectStatusRequestHandler(IReadOnlyDocumentStore<global::Octopus.Core.Model.Environments.EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentStore,
            IReadOnlyDocumentStore<global::Octopus.Core.Model.Projects.Project, string> projectStore)
        {
            this.ephemeralDeploymentEnvironmentStore = ephemeralDeploymentEnvironmentStore;
            this.projectStore = projectStore;
        }

        public async Task<GetEphemeralEnvironmentProjectStatusResponse> Handle(GetEphemeralEnvironmentProjectStatusRequest request, CancellationToken cancellationToken)
        {
            // Value unwraps the request's typed ids into the string keys the stores use.
            var ephemeralEnvironment = 
                await ephemeralDeploymentEnvironmentStore.GetAsync(request.Id.Value, cancellationToken);
            var project = 
                await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // Connection is checked first, so a provisioning status is looked up only for projects
            // attached to the environment.
            if (!ephemeralEnvironment.IsProjectConnected(project))
            {
                return new GetEphemeralEnvironmentProjectStatusResponse(
                    EphemeralEnvironmentProjectStatusType.NotConnected);
            } 
            return new GetEphemeralEnvironmentProjectStatusResponse(ConvertProjectStatus(ephemeralEnvironment.GetProvisioningStatusForProject(project)));
        }

        /// <summary>
        /// Maps each of the seven domain statuses one-to-one onto the contract value of the same
        /// name. Any unlisted value throws ArgumentOutOfRangeException, so a new domain status
        /// needs a new arm here before it can be reported.
        /// </summary>
        EphemeralEnvironmentProjectStatusType ConvertProjectStatus(EphemeralEnvironmentProjectStatus status)
        {
            return status switch
            {
                EphemeralEnvironmentProjectStatus.NotProvisioned => EphemeralEnvironmentProjectStatusType.NotProvisioned,
                EphemeralEnvironmentProjectStatus.Provisioning => EphemeralEnvironmentProjectStatusType.Provisioning,
                EphemeralEnvironmentProjectStatus.Provisioned => EphemeralEnvironmentProjectStatusType.Provisioned,
                EphemeralEnvironmentProjectStatus.ProvisioningFailed => EphemeralEnvironmentProjectStatusType.ProvisioningFailed,
                EphemeralEnvironmentProjectStatus.Deprovisioning => EphemeralEnvironmentProjectStatusType.Deprovisioning,
                EphemeralEnvironmentProjectStatus.DeprovisioningFailed => EphemeralEnvironmentProjectStatusType.DeprovisioningFailed,
                EphemeralEnvironmentProjectStatus.Deprovisioned => EphemeralEnvironmentProjectStatusType.Deprovisioned,
                _ => throw new System.ArgumentOutOfRangeException(nameof(status), status, null)
            };
        }

    }
}
