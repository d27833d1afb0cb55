/*
 * Answers the release deployments query for the BFF layer. It checks that the caller may view
 * deployments at all, loads the release, then reads that release's deployments newest first and
 * keeps only those the caller may view, up to the requested count. The result is wrapped in a
 * paginated collection whose skip is 0 and whose total is the number of items returned, so callers
 * get a single page with no further pages to ask for.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.Projects.Releases.Deployments.Bff.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases.Deployments.Bff
{
    public class GetUnpaginatedReleaseDeploymentsBffRequestHandler :
        IHandleRequest<GetUnpaginatedReleaseDeploymentsBffRequest, GetUnpaginatedReleaseDeploymentsBffResponse>
    {
        /// <summary>
        /// Used when the request leaves Take null; a request with Take = 0 gives an empty list.
        /// </summary>
        private const int DefaultPageSize = 100;
        private readonly IAccessChecker<Deployment> accessChecker;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;

        public GetUnpaginatedReleaseDeploymentsBffRequestHandler(IAccessChecker<Deployment> accessChecker,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore)
        {
            this.accessChecker = accessChecker;
            this.releaseStore = releaseStore;
            this.deploymentStore = deploymentStore;
        }

        public async Task<GetUnpaginatedReleaseDeploymentsBffResponse> Handle(GetUnpaginatedReleaseDeploymentsBffRequest bffRequest,
                                                                              CancellationToken cancellationToken)
        {
            // Type-level check that throws before any store access; the per-document CanView below
            // still filters individual deployments.
            accessChecker.ThrowIfCannotViewDocumentType();

            // The CanView filter runs before Take, so deployments the caller cannot see never use
            // up any of the take slots.
            var take = bffRequest.Take ?? DefaultPageSize;
            // The loaded release's Id, not the request's ReleaseId, drives both the deployment
            // filter and the link parameter below.
            var release = await releaseStore.GetAsync(bffRequest.ReleaseId, cancellationToken);
            // Note: There aren't very many deployments per release, so don't need to worry about paginating for a first pass.
            var deploymentForRelease = (await deploymentStore.AsSystemRunner().Query()
                .Where(x => x.ReleaseId == release.Id)
                .OrderByDescending(x => x.Created)
                .AsAsyncEnumerable(cancellationToken)
                .Where(deployment => accessChecker.CanView(deployment).IsAllowed)
                .Take(take)
                .ToArrayAsync(cancellationToken))
                .Select(d => d.ToDeploymentResource())
                .ToList();

            // totalItems is the count after filtering and Take, not the number of matching
            // deployments: with 250 viewable deployments and take 100, the collection reports 100
            // items in total.
            var deploymentResource = deploymentForRelease
                .ToPaginatedCollection(
                    Route.Api.ForSpace(bffRequest.SpaceId).Releases.GetDeployments,
                    skip: 0,
                    take: take,
                    totalItems: deploymentForRelease.Count,
                    objectToInspectForAdditionalParameters: new {releaseId = release.Id}
                );

            return new GetUnpaginatedReleaseDeploymentsBffResponse(deploymentResource);
        }
    }
}
