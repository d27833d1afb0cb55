/*
 * Loads one deployment document by id from the read-only store and returns it mapped to a
 * deployment resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class GetDeploymentRequestHandler : IHandleRequest<GetDeploymentRequest, GetDeploymentResponse>
    {
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deployments;

        public GetDeploymentRequestHandler(IReadOnlyDocumentStore<Deployment, DeploymentId> deployments)
        {
            this.deployments = deployments;
        }

        public async Task<GetDeploymentResponse> Handle(GetDeploymentRequest request, CancellationToken cancellationToken)
        {
            // The handler makes no existence check of its own; the result of GetAsync is passed
            // straight to ToDeploymentResource.
            var deployment = await deployments.GetAsync(request.Id, cancellationToken);

            return new(deployment.ToDeploymentResource());
        }
    }
}
