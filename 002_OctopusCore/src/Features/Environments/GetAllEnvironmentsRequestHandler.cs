/*
 * Handles a request for environments narrowed by IDs, project or channel. It asks the injected
 * environments filter for the matching environments and sorts them by SortOrder. Each one is then
 * turned into an environment resource, with the canonical tag name mapper supplied for the
 * mapping.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentEnvironments;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments
{
    public class GetAllEnvironmentsRequestHandler : IHandleRequest<GetAllEnvironmentsRequest, GetAllEnvironmentsResponse>
    {
        private readonly IDeploymentEnvironmentsFilter deploymentEnvironmentFilter;
        /// <summary>
        /// This mapper is passed to ToEnvironmentResource when each environment is mapped.
        /// </summary>
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetAllEnvironmentsRequestHandler(IDeploymentEnvironmentsFilter deploymentEnvironmentFilter, 
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.deploymentEnvironmentFilter = deploymentEnvironmentFilter;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetAllEnvironmentsResponse> Handle(GetAllEnvironmentsRequest request, CancellationToken cancellationToken)
        {

            // The filter gets the request's Ids, ProjectId and ChannelId together. The results are
            // ordered by ascending SortOrder before mapping, so the response follows the
            // configured environment order.
            return new GetAllEnvironmentsResponse(
                (await deploymentEnvironmentFilter.FilterByChannelIdOrProjectId(request.Ids, request.ProjectId, request.ChannelId, cancellationToken))
                    .OrderBy(x => x.SortOrder)
                .Select(e => e.ToEnvironmentResource(canonicalTagNameMapper)).ToArray()
            );
        }
    }
}
