/*
 * Returns one page of a release's deployments, newest first, for the public API. Skip and take
 * come from the request, the release is loaded to get its Id, and the store returns both the page
 * and the total number of deployments for that release in one call. The page is mapped to
 * resources and wrapped with the release deployments route and the release Id, so the collection
 * carries the counts and link parameters for further pages.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    public class GetReleaseDeploymentsRequestHandler : IHandleRequest<GetReleaseDeploymentsRequest, GetReleaseDeploymentsResponse>
    {
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;

        public GetReleaseDeploymentsRequestHandler(IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
                                                   IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore)
        {
            this.releaseStore = releaseStore;
            this.deploymentStore = deploymentStore;
        }

        public async Task<GetReleaseDeploymentsResponse> Handle(GetReleaseDeploymentsRequest request, CancellationToken cancellationToken)
        {
            // No per-deployment CanView filter is applied here, so totalCount is exactly the store
            // query's count.
            var (skip, take) = request.GetPaginationValues();

            var release = await releaseStore.GetAsync(request.ReleaseId, cancellationToken);

            // The ordering is applied before ToListWithCountAsync so that skip and take count from
            // the newest deployment.
            var (deploymentPage, totalCount) = await deploymentStore.Query()
                .Where(x => x.ReleaseId == release.Id)
                .OrderByDescending(x => x.Created)
                .ToListWithCountAsync(skip, take, cancellationToken);

            var deploymentResourcePage = deploymentPage.Select(d => d.ToDeploymentResource())
                .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Releases.GetDeployments,
                                       skip,
                                       take,
                                       totalCount,
                                       new { releaseId = release.Id });

            return new GetReleaseDeploymentsResponse(deploymentResourcePage);
        }
    }
}
