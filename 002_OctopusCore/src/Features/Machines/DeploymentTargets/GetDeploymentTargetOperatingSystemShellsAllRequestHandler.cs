/*
 * Returns the distinct shell names recorded on deployment targets, in ascending order. Duplicates
 * and sorting are handled by the store query, so each name appears once.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.Machines.DeploymentTargets;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class GetDeploymentTargetOperatingSystemShellsAllRequestHandler
    : IHandleRequest<GetDeploymentTargetOperatingSystemShellsAllRequest,
        GetDeploymentTargetOperatingSystemShellsAllResponse>
    {
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public GetDeploymentTargetOperatingSystemShellsAllRequestHandler(
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public async Task<GetDeploymentTargetOperatingSystemShellsAllResponse> Handle(GetDeploymentTargetOperatingSystemShellsAllRequest request, CancellationToken cancellationToken)
        {
            // Only the ShellName column is projected. Two targets using the same shell give a
            // single entry in the response list.
            return new GetDeploymentTargetOperatingSystemShellsAllResponse(await deploymentTargetDocumentStore.Query().Select(deploymentTarget => deploymentTarget.ShellName).Distinct().OrderBy(shellName => shellName).ToListAsync(cancellationToken));
        }

    }
}
