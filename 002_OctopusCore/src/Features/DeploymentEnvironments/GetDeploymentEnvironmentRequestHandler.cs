/*
 * Looks up a static deployment environment by its ID and returns it mapped to an environment
 * resource with the canonical tag name mapper. The handler makes no existence check of its own.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.DeploymentEnvironments
{
    public class GetDeploymentEnvironmentRequestHandler : IHandleRequest<GetDeploymentEnvironmentRequest, GetDeploymentEnvironmentResponse>
    {
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironments;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetDeploymentEnvironmentRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironments, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.deploymentEnvironments = deploymentEnvironments;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetDeploymentEnvironmentResponse> Handle(GetDeploymentEnvironmentRequest request, CancellationToken cancellationToken)
        {
            // The result of GetAsync is passed straight to the mapping, so the handler relies on
            // the store either supplying an environment for this ID or failing itself.
            var model = await deploymentEnvironments.GetAsync(request.Id.Value, cancellationToken);
            return new GetDeploymentEnvironmentResponse(model.ToEnvironmentResource(canonicalTagNameMapper));
        }
    }
}
