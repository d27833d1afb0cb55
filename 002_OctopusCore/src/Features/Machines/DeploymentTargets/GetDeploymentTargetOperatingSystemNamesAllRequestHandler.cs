/*
 * Returns the distinct operating system values recorded on deployment targets, in ascending order.
 * Duplicates and sorting are handled by the store query, so each value appears once.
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
    public class GetDeploymentTargetOperatingSystemNamesAllRequestHandler
    : IHandleRequest<GetDeploymentTargetOperatingSystemNamesAllRequest,
        GetDeploymentTargetOperatingSystemNamesAllResponse>
    {
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;

        public GetDeploymentTargetOperatingSystemNamesAllRequestHandler(
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        }

        public async Task<GetDeploymentTargetOperatingSystemNamesAllResponse> Handle(GetDeploymentTargetOperatingSystemNamesAllRequest request, CancellationToken cancellationToken)
        {
            // Only the OperatingSystem column is projected. If two targets share a value, such as
            // "Linux", the response holds it once.
            return new GetDeploymentTargetOperatingSystemNamesAllResponse(await deploymentTargetDocumentStore.Query().Select(deploymentTarget => deploymentTarget.OperatingSystem).Distinct().OrderBy(operatingSystem => operatingSystem).ToListAsync(cancellationToken));
        }

    }
}
