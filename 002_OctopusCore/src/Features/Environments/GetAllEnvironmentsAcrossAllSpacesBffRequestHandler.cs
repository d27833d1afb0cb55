/*
 * Lists static deployment environments from every space partition and maps them to V2 resources.
 * An optional space to keep and an optional space to exclude narrow the query before it runs.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments
{
    public class GetAllEnvironmentsAcrossAllSpacesBffRequestHandler : IHandleRequest<GetAllEnvironmentsAcrossAllSpacesBffRequest, GetAllEnvironmentsAcrossAllSpacesBffResponse>
    {
        private readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

        public GetAllEnvironmentsAcrossAllSpacesBffRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        {
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        public async Task<GetAllEnvironmentsAcrossAllSpacesBffResponse> Handle(GetAllEnvironmentsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            // ForAllSpacePartitions makes the query cover every space rather than only the
            // caller's current one.
            var environments = deploymentEnvironmentDocumentStore
                .ForAllSpacePartitions()
                .Query();

            // A null or empty FilterBySpace applies no space restriction. When it is set, the
            // string is converted with ToSpaceId before being compared.
            if (!string.IsNullOrEmpty(request.FilterBySpace))
            {
                environments = environments.Where(pg => pg.SpaceId == request.FilterBySpace.ToSpaceId());
            }

            // This filter can be combined with the one above; if both name the same space, nothing
            // is returned.
            if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
            {
                environments = environments.Where(pg => pg.SpaceId != request.FilterByExcludedSpace.ToSpaceId());
            }

            // The whole filtered query is loaded here, after both optional Where clauses have been
            // added.
            var paged = await environments.ToListAsync(cancellationToken);

            // Each environment is mapped with ToBaseEnvironmentV2Resource, and the results are
            // returned in the order the store gave them.
            return new GetAllEnvironmentsAcrossAllSpacesBffResponse(
                paged.Select(e => e.ToBaseEnvironmentV2Resource()).ToArray());
        }
    }
}
