/*
 * Answers a mediator request for a single deployment by loading it from the read-only deployment
 * store by id and mapping it to a deployment resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments
{
    public class GetDeploymentByIdRequestHandler : IHandleRequest<GetDeploymentByIdRequest, GetDeploymentByIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deployments;

        public GetDeploymentByIdRequestHandler(IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deployments)
        {
            this.deployments = deployments;
        }

        public async Task<GetDeploymentByIdResponse> Handle(GetDeploymentByIdRequest request, CancellationToken cancellationToken)
        {
            // Uses GetAsync rather than a null-returning lookup, so the store decides what happens
            // for an unknown id; the loaded document goes straight to the mapper.
            var deployment = await deployments.GetAsync(request.Id, cancellationToken);
            return new GetDeploymentByIdResponse(deployment.ToDeploymentResource());
        }
    }
}
