/*
 * Looks up a single environment by its ID through a store typed on the environment base type, and
 * returns it mapped to a V2 resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments
{
    internal class GetDeploymentEnvironmentRequestV2Handler : IHandleRequest<GetDeploymentEnvironmentRequestV2, GetDeploymentEnvironmentResponseV2>
    {
        /// <summary>
        /// This store is typed on DeploymentEnvironmentBase, unlike the StaticDeploymentEnvironment
        /// store used for the cross-space listing.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore;

        public GetDeploymentEnvironmentRequestV2Handler(IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore)
        {
            this.baseEnvironmentStore = baseEnvironmentStore;
        }

        public async Task<GetDeploymentEnvironmentResponseV2> Handle(GetDeploymentEnvironmentRequestV2 request, CancellationToken cancellationToken)
        {
            // The store is keyed by the plain string inside request.Id. Whatever GetAsync returns
            // is mapped with ToBaseEnvironmentV2Resource.
            return new GetDeploymentEnvironmentResponseV2((await baseEnvironmentStore.GetAsync(request.Id.Value, cancellationToken)).ToBaseEnvironmentV2Resource());
        }
    }
}
